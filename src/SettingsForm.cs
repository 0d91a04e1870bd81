/*
 * Builds a fixed-size settings dialog with login name, device name, local port and delay inputs,
 * then fills them from the AppSettings singleton. Save validates the login name, writes all four
 * values back and closes with OK. Reset only restores the defaults in the controls. Display
 * strings are resolved at run time from numeric ids through StringDecoder2, and some of them are
 * passed through TextResources2.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public sealed class SettingsForm : Form
{
    private TextBox txtLoginName;
    private TextBox txtDeviceName;
    private NumericUpDown numLocalPort;
    private NumericUpDown numDelaySeconds;
    private Button btnSave;
    private Button btnCancel;
    private Button btnReset;
    private Label lblStatus;

    public SettingsForm()
    {
        // The order matters. LoadSettings writes into controls that only exist after InitializeUI
        // has run.
        InitializeUI();
        LoadSettings();
    }

    private void InitializeUI()
    {
        // The same title id is reused as the caption of the empty-login warning.
        this.Text = StringDecoder2.ResolveString(1901954271);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.StartPosition = FormStartPosition.CenterParent;
        this.ClientSize = new Size(460, 280);
        this.Font = new Font("Segoe UI", 9F);

        // Controls are placed at fixed pixel positions. Each input row advances y by rowH, and its
        // hint sits 8px above the new y. The row then adds 14 more. For the first row, the textbox
        // is at 14, the hint at 40, and the next row starts at 62.
        int x = 16;
        int inputX = 160;
        int inputW = 280;
        int rowH = 32;
        int y = 16;

        // Login name
        AddRowLabel(StringDecoder2.ResolveString(1901954278), x, y);
        // This default text id is the same one OnResetClick restores.
        txtLoginName = new TextBox() { Location = new Point(inputX, y - 2), Width = inputW, Text = StringDecoder2.ResolveString(1901979347) };
        this.Controls.Add(txtLoginName);
        y += rowH;
        AddHintLabel(StringDecoder2.ResolveString(1901954059), inputX, y - 8);
        y += 14;

        // Device name
        AddRowLabel(StringDecoder2.ResolveString(1901954082), x, y);
        txtDeviceName = new TextBox() { Location = new Point(inputX, y - 2), Width = inputW, Text = StringDecoder2.ResolveString(1901979376) };
        this.Controls.Add(txtDeviceName);
        y += rowH;
        AddHintLabel(TextResources2.GetText(StringDecoder2.ResolveString(1901954103)), inputX, y - 8);
        y += 14;

        // Local port
        AddRowLabel(StringDecoder2.ResolveString(1901954141), x, y);
        // Accepts 576–9000 in steps of 10, defaulting to 1420. OnResetClick and LoadSettings's
        // clamping depend on these bounds.
        numLocalPort = new NumericUpDown()
        {
            Location = new Point(inputX, y - 2),
            Width = 100,
            Minimum = 576,
            Maximum = 9000,
            Value = 1420,
            Increment = 10
        };
        this.Controls.Add(numLocalPort);
        y += rowH;
        AddHintLabel(TextResources2.GetText(StringDecoder2.ResolveString(1901954154)), inputX, y - 8);
        y += 14;

        // Delay
        AddRowLabel(TextResources2.GetText(StringDecoder2.ResolveString(1901954160)), x, y);
        // Accepts 0–600 with the default step of 1, defaulting to 25.
        numDelaySeconds = new NumericUpDown()
        {
            Location = new Point(inputX, y - 2),
            Width = 100,
            Minimum = 0,
            Maximum = 600,
            Value = 25
        };
        this.Controls.Add(numDelaySeconds);
        y += rowH;
        AddHintLabel(TextResources2.GetText(StringDecoder2.ResolveString(1901954455)), inputX, y - 8);
        // The gap is 18 rather than 14, leaving extra space above the status line.
        y += 18;

        // Status label
        lblStatus = new Label()
        {
            Location = new Point(x, y),
            Size = new Size(this.ClientSize.Width - 2 * x, 16),
            Text = TextResources2.GetText(StringDecoder2.ResolveString(1901954487)),
            ForeColor = Color.DarkOrange,
            Font = new Font("Segoe UI", 8.25F, FontStyle.Italic)
        };
        this.Controls.Add(lblStatus);
        y += 22;

        // Buttons row
        int by = y + 4;
        btnReset = new Button()
        {
            Location = new Point(x, by),
            Size = new Size(100, 26),
            Text = StringDecoder2.ResolveString(1901954515)
        };
        btnReset.Click += OnResetClick;
        this.Controls.Add(btnReset);

        // Cancel sits at x 260 and ends at 345. Save starts at 355 and ends at 440, leaving a 10px
        // gap and a 20px right margin.
        btnCancel = new Button()
        {
            Location = new Point(this.ClientSize.Width - 200, by),
            Size = new Size(85, 26),
            Text = TextResources2.GetText(StringDecoder2.ResolveString(1901954535)),
            DialogResult = DialogResult.Cancel
        };
        this.Controls.Add(btnCancel);
        // Esc triggers this button. Its DialogResult closes the form as Cancel without any
        // handler.
        this.CancelButton = btnCancel;

        btnSave = new Button()
        {
            Location = new Point(this.ClientSize.Width - 105, by),
            Size = new Size(85, 26),
            Text = TextResources2.GetText(StringDecoder2.ResolveString(1901954319))
        };
        btnSave.Click += (s, e) =>
        {
            // The name is trimmed first, so a name of only spaces counts as empty. It keeps the
            // dialog open and refocuses the box.
            string loginName = (txtLoginName.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(loginName))
            {
                MessageBox.Show(this, TextResources2.GetText(StringDecoder2.ResolveString(1901954333)), StringDecoder2.ResolveString(1901954271),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtLoginName.Focus();
                return;
            }
            try
            {
                // Values are written one at a time. If a later setter throws, the earlier ones
                // stay written, the error box shows the exception message, and the dialog stays
                // open.
                AppSettings.GetInstance().SetLoginName(loginName);
                AppSettings.GetInstance().SetDeviceName((txtDeviceName.Text ?? string.Empty).Trim());
                AppSettings.GetInstance().SetLocalPort((int)numLocalPort.Value);
                AppSettings.GetInstance().SetDelaySeconds((int)numDelaySeconds.Value);

                // DialogResult is set before Close, so ShowDialog callers see OK.
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, TextResources2.GetFormattedText(StringDecoder2.ResolveString(1901954354), new object[] { ex.Message }),
                    TextResources2.GetText(StringDecoder2.ResolveString(1901975136)),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        this.Controls.Add(btnSave);
        // Enter runs the same Save handler, including the login-name check.
        this.AcceptButton = btnSave;
    }

    /// <summary>
    /// Places a 140×22 left-column caption, vertically centred against the input beside it.
    /// </summary>
    private void AddRowLabel(string text, int x, int y)
    {
        this.Controls.Add(new Label()
        {
            Text = text,
            Location = new Point(x, y),
            Size = new Size(140, 22),
            TextAlign = ContentAlignment.MiddleLeft
        });
    }

    /// <summary>
    /// Places a 290×14 gray hint in a smaller font under an input.
    /// </summary>
    private void AddHintLabel(string text, int x, int y)
    {
        this.Controls.Add(new Label()
        {
            Text = text,
            Location = new Point(x, y),
            Size = new Size(290, 14),
            ForeColor = Color.Gray,
            Font = new Font("Segoe UI", 8.25F)
        });
    }

    private void LoadSettings()
    {
        // The stored port and delay are clamped into each control's range because NumericUpDown
        // rejects values outside Minimum..Maximum. A stored port of 100 shows as 576, and 20000
        // shows as 9000. Any exception ends loading silently, so fields not yet filled keep their
        // defaults.
        try
        {
            txtLoginName.Text = AppSettings.GetInstance().GetLoginName();
            txtDeviceName.Text = AppSettings.GetInstance().GetDeviceName();

            int localPort = AppSettings.GetInstance().GetLocalPort();
            numLocalPort.Value = Math.Min(Math.Max(localPort, (int)numLocalPort.Minimum), (int)numLocalPort.Maximum);

            int delaySeconds = AppSettings.GetInstance().GetDelaySeconds();
            numDelaySeconds.Value = Math.Min(Math.Max(delaySeconds, (int)numDelaySeconds.Minimum), (int)numDelaySeconds.Maximum);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Only resets the controls. Nothing reaches AppSettings until Save succeeds.
    /// </summary>
    private void OnResetClick(object sender, EventArgs e)
    {
        txtLoginName.Text = StringDecoder2.ResolveString(1901979347);
        txtDeviceName.Text = StringDecoder2.ResolveString(1901979376);
        numLocalPort.Value = 1420;
        numDelaySeconds.Value = 25;
    }
}
