using OpenVPNUtils;
using OpenVPNUtils.States;
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Hiển thị thông tin 1 kết nối VPN: nút kết nối / ngắt + và liên kết tài khoản.</summary>
public sealed class VpnConnectionControl : UserControl
{
    // Quản lí kết nối VPN và tài khoản tương ứng
    private readonly VpnConnection connection;
    private System.ComponentModel.IContainer components;
    private Label nameLabel;
    private Button connectButton;
    private Button logsButton;
    private Button editButton;
    private LinkLabel accountLink;
    private ToolTip toolTip;
    private PictureBox stateIcon;

    public VpnConnectionControl(VpnConnection connection)
    {
        InitializeComponent();
        this.connection = connection;
    }

    // Hiển thị thông tin 1 kết nối VPN
    public void RefreshView()
    {
        // Calls may come from worker threads, so this re-enters itself on the UI thread and
        // returns. A control that is already disposed makes Invoke throw, and that case is
        // ignored.
        if (this.InvokeRequired)
        {
            try
            {
                this.Invoke(new UtilsHelper.Action(RefreshView));
            }
            catch (ObjectDisposedException) { }
            return;
        }
        nameLabel.Text = connection.Name;
        // Editing is disabled for connections that come from a file.
        editButton.Enabled = !connection.IsFileConnection();
        // With no underlying connection only the account link is shown. Connect, logs and the
        // state icon stay hidden until a connection exists.
        if (connection.GetConnection() == null)
        {
            connectButton.Visible = false;
            logsButton.Visible = false;
            stateIcon.Visible = false;
            accountLink.Visible = true;
            return;
        }
        connectButton.Visible = true;
        logsButton.Visible = true;
        stateIcon.Visible = true;
        accountLink.Visible = false;
        // Sự kiện xảy ra khi kết nối thay đổi trạng thái. Ví dụ như ngắt kết nối.
        connection.GetConnection().State.StateChanged -= new EventHandler<StateChangedEventArgs>(OnStateChanged);
        connection.GetConnection().State.StateChanged += new EventHandler<StateChangedEventArgs>(OnStateChanged);
        // The current snapshot is applied at once, so the icon and button are correct before the
        // next StateChanged event arrives.
        UpdateState(connection.GetConnection().State.CreateSnapshot());
    }

    // Xử lí sự kiện kết nối thay đổi trạng thái
    private void OnStateChanged(object sender, StateChangedEventArgs args)
    {
        if (this.InvokeRequired)
        {
            try
            {
                // BeginInvoke queues the update without blocking the thread that raised the event.
                // The two caught exceptions cover a disposed control and a UI thread that has gone
                // away.
                this.BeginInvoke(new UtilsHelper.Action<StateSnapshot>(UpdateState), new object[] { args.NewState });
            }
            catch (ObjectDisposedException) { }
            catch (System.ComponentModel.InvalidAsynchronousStateException) { }
            return;
        }
        UpdateState(args.NewState);
    }

    // Phương thức cập nhật lại giao diện theo trạng thái mới.
    private void UpdateState(StateSnapshot snapshot)
    {
        // value set to true means the button offers "connect". Initializing and Running switch it
        // to "disconnect". The button is disabled only while Stopping.
        bool value = true;
        bool enabled = true;
        switch (snapshot.ConnectionState)
        {
            case VPNConnectionState.Initializing:
                stateIcon.Image = AppResources.ConnectingIcon();
                value = false;
                break;
            case VPNConnectionState.Running:
                stateIcon.Image = AppResources.ConnectedIcon();
                value = false;
                string text = connection.GetConnection().IP;
                break;
            case VPNConnectionState.Error:
                stateIcon.Image = AppResources.ErrorIcon();
                break;
            case VPNConnectionState.Stopping:
                enabled = false;
                stateIcon.Image = AppResources.DisconnectingIcon();
                break;
            default:
                stateIcon.Image = AppResources.DisconnectedIcon();
                break;
        }
        if (value)
        {
            connectButton.Image = AppResources.ConnectButtonImage();
            toolTip.SetToolTip(connectButton, TextResources.Encoding2.GetString("button_connect_tooltip"));
        }
        else
        {
            toolTip.SetToolTip(connectButton, TextResources.Encoding2.GetString("button_disconnect_tooltip"));
            connectButton.Image = AppResources.DisconnectButtonImage();
        }
        connectButton.Enabled = enabled;
    }

    // Sự kiện khi nhấn nút ngắt/kết nối VPN
    private void OnConnectButtonClick(object sender, EventArgs args)
    {
        // The state is read fresh at click time. Stopping and any other state fall through and do
        // nothing. The button is hidden when GetConnection() is null, so a click only arrives
        // while a connection exists.
        VPNConnectionState vPNConnectionState = connection.GetConnection().State.CreateSnapshot().ConnectionState;
        if (vPNConnectionState == VPNConnectionState.Error || vPNConnectionState == VPNConnectionState.Stopped)
        {
            connection.Connect();
        }
        else if (vPNConnectionState == VPNConnectionState.Initializing || vPNConnectionState == VPNConnectionState.Running)
        {
            connection.Disconnect();
        }
    }

    // Sự kiện khi nhấn vào liên kết chuyển tới cài đặt để chọn tài khoản
    private void OnAccountLinkClicked(object sender, LinkLabelLinkClickedEventArgs args)
    {
        // This link is visible only when no connection is set, as arranged in RefreshView.
        connection.ShowError();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        if (disposing && connection.GetConnection() != null)
        {
            connection.GetConnection().State.StateChanged -= new EventHandler<StateChangedEventArgs>(OnStateChanged);
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager componentResourceManager = new System.ComponentModel.ComponentResourceManager(typeof(VpnConnectionControl));
        nameLabel = new Label();
        accountLink = new LinkLabel();
        toolTip = new ToolTip(components);
        editButton = new Button();
        logsButton = new Button();
        connectButton = new Button();
        stateIcon = new PictureBox();
        ((System.ComponentModel.ISupportInitialize)stateIcon).BeginInit();
        this.SuspendLayout();

        componentResourceManager.ApplyResources(nameLabel, "connection_card_name_label");
        nameLabel.Name = "connection_card_name_label";

        componentResourceManager.ApplyResources(accountLink, "connect_card_account_not_set");
        accountLink.Name = "connect_card_account_not_set";
        accountLink.TabStop = true;
        accountLink.LinkClicked += new LinkLabelLinkClickedEventHandler(OnAccountLinkClicked);

        componentResourceManager.ApplyResources(editButton, "button_edit_connection");
        editButton.Image = AppResources.EditButtonImage();
        editButton.Name = "button_edit_connection";
        toolTip.SetToolTip(editButton, componentResourceManager.GetString("button_edit_connection_tooltip"));
        editButton.UseVisualStyleBackColor = true;

        componentResourceManager.ApplyResources(logsButton, "connection_card_connection_logs_button");
        logsButton.Image = AppResources.LogButtonImage();
        logsButton.Name = "connection_card_connection_logs_button";
        toolTip.SetToolTip(logsButton, componentResourceManager.GetString("connection_card_connection_logs_button_tooltip"));
        logsButton.UseVisualStyleBackColor = true;
        logsButton.Click += delegate
        {
            connection.ShowLog();
        };

        componentResourceManager.ApplyResources(connectButton, "connection_card_connect_button");
        connectButton.Image = AppResources.ConnectButtonImage();
        connectButton.Name = "connection_card_connect_button";
        toolTip.SetToolTip(connectButton, componentResourceManager.GetString("button_connect_tooltip"));
        connectButton.UseVisualStyleBackColor = true;
        connectButton.Click += new EventHandler(OnConnectButtonClick);

        componentResourceManager.ApplyResources(stateIcon, "connection_card_icon");
        stateIcon.Name = "connection_card_icon";
        stateIcon.TabStop = false;

        componentResourceManager.ApplyResources(this, "$this");
        this.AutoScaleMode = AutoScaleMode.Font;
        this.BackColor = System.Drawing.SystemColors.Control;
        this.Controls.Add(accountLink);
        this.Controls.Add(nameLabel);
        this.Controls.Add(stateIcon);
        this.Controls.Add(editButton);
        this.Controls.Add(logsButton);
        this.Controls.Add(connectButton);
        this.MinimumSize = new System.Drawing.Size(470, 29);
        this.Name = "connection_card";
        ((System.ComponentModel.ISupportInitialize)stateIcon).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
