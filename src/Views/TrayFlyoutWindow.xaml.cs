/*
 * Shows a small tray window that mirrors the VPN connection and lets the user connect, pick a
 * server, change the proxy mode and toggle a setting. The constructor subscribes to the connection
 * manager's state and speed callbacks; when these arrive off the UI thread they are re-posted to
 * the dispatcher before RefreshView or UpdateTransfer touch controls. ShowFlyout places the window
 * at the bottom-right of the work area, loads settings into the controls while suppressEvents is
 * set, and starts a one-second timer that redraws the elapsed time. userMoved decides whether
 * later size changes re-anchor the window to the corner or only keep it on screen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Views;

public sealed partial class TrayFlyoutWindow : Window
{
    /// <summary>
    /// Receives the open-main action and the version-info request from the info panel.
    /// </summary>
    private readonly MainWindow mainWindow;

    /// <summary>
    /// Supplies selected server, state and connected duration, and runs the connection; listeners
    /// are added in the constructor and removed in OnClosed.
    /// </summary>
    private readonly VpnConnectionManager2 connectionManager;

    /// <summary>
    /// Runs only between ShowFlyout and HideFlyout or OnClosed, and only redraws the duration text.
    /// </summary>
    private readonly DispatcherTimer durationTimer;

    /// <summary>
    /// Created on the first picker click and reused afterwards, so its change handler is attached
    /// once.
    /// </summary>
    private ServerListView? serverListView;

    /// <summary>
    /// Sum of sent and received bytes from the latest speed callback; written on the callback's
    /// thread and read by UpdateTransfer on the UI thread.
    /// </summary>
    private long transferredBytes;

    /// <summary>
    /// Set while ShowFlyout writes stored settings into the controls, so the change handlers do not
    /// write those same values back to NetworkHelper.
    /// </summary>
    private bool suppressEvents;

    /// <summary>
    /// Cleared by each ShowFlyout and set only by a header drag that really moves the window.
    /// </summary>
    private bool userMoved;

    public TrayFlyoutWindow(MainWindow mainWindow, VpnConnectionManager2 connectionManager)
    {
        InitializeComponent();
        // When the image cannot be loaded, the image is collapsed and fallback text shown instead.
        ImageSource? imageSource = ImageLoader.LoadImage(StringDecoder2.ResolveString(1901878063));
        if (imageSource != null)
        {
            flagImage.Source = imageSource;
        }
        else
        {
            flagImage.Visibility = Visibility.Collapsed;
            flagFallbackText.Visibility = Visibility.Visible;
        }
        this.mainWindow = mainWindow;
        this.connectionManager = connectionManager;
        durationTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1.0)
        };
        durationTimer.Tick += OnTimerTick;
        this.connectionManager.AddStateChangedListener(OnStateChanged);
        this.connectionManager.AddSpeedListener(OnSpeedChanged);
    }

    /// <summary>
    /// Maps combo index to proxy mode: index 0 to 0, 1 to 1, 2 to 3.
    /// </summary>
    private static readonly int[] proxyModeValues = new int[3] { 0, 1, 3 };

    public void ShowFlyout()
    {
        userMoved = false;
        PositionAtCorner();
        suppressEvents = true;
        // A stored mode with no entry in the table selects index 0.
        modeCombo.SelectedIndex = ModeToIndex(NetworkHelper.GetProxyMode());
        autoConnectToggle.IsChecked = NetworkHelper.GetNotifyEnabled();
        suppressEvents = false;
        infoPanel.Visibility = Visibility.Collapsed;
        // Removes a server list overlay left open from the previous showing.
        CloseOverlay();
        RefreshView();
        Show();
        Activate();
        durationTimer.Start();
    }

    private void PositionAtCorner()
    {
        Rect workArea = SystemParameters.WorkArea;
        // Before the first layout ActualWidth is 0, so the set Width is used, or 430 when none is
        // set; height falls back to MaxHeight or 700. Example: work-area right 1920 and width 430
        // give Left = 1920 − 430 − 12 = 1478.
        double num = ((ActualWidth > 0.0) ? ActualWidth : (double.IsNaN(base.Width) ? 430.0 : base.Width));
        double num2 = ((ActualHeight > 0.0) ? ActualHeight : (double.IsNaN(base.MaxHeight) ? 700.0 : base.MaxHeight));
        base.Left = workArea.Right - num - 12.0;
        base.Top = workArea.Bottom - num2 - 12.0;
    }

    private void OnFrameSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        double actualWidth = frameBorder.ActualWidth;
        double actualHeight = frameBorder.ActualHeight;
        if (actualWidth > 0.0 && actualHeight > 0.0)
        {
            // Clips the frame to rounded corners of radius 10; skipped while it has no size.
            frameBorder.Clip = new RectangleGeometry(
                new Rect(0.0, 0.0, actualWidth, actualHeight), 10.0, 10.0);
        }
        if (!userMoved)
        {
            PositionAtCorner();
            return;
        }
        // For a moved window, a height change shifts Top by old minus new height so the bottom
        // edge stays put: shrinking from 600 to 500 moves Top down by 100.
        if (e.HeightChanged && e.PreviousSize.Height > 0.0)
        {
            base.Top += e.PreviousSize.Height - e.NewSize.Height;
        }
        Rect workArea = SystemParameters.WorkArea;
        double num = ((ActualWidth > 0.0) ? ActualWidth : actualWidth);
        double num2 = ((ActualHeight > 0.0) ? ActualHeight : actualHeight);
        // Right and bottom are clamped before left and top, so a window larger than the work area
        // keeps its top-left corner visible.
        if (base.Left + num > workArea.Right)
        {
            base.Left = workArea.Right - num;
        }
        if (base.Top + num2 > workArea.Bottom)
        {
            base.Top = workArea.Bottom - num2;
        }
        if (base.Left < workArea.Left)
        {
            base.Left = workArea.Left;
        }
        if (base.Top < workArea.Top)
        {
            base.Top = workArea.Top;
        }
    }

    private void HideFlyout()
    {
        // Each step has its own try so a failure stopping the timer still lets the window hide.
        try
        {
            durationTimer.Stop();
        }
        catch { }
        try
        {
            Hide();
        }
        catch { }
    }

    private void OnStateChanged(ConnectionState2 state)
    {
        // Re-posts itself to the dispatcher when called off the UI thread, so RefreshView runs on
        // the UI thread.
        if (!base.Dispatcher.CheckAccess())
        {
            base.Dispatcher.BeginInvoke(new Action(delegate
            {
                OnStateChanged(state);
            }));
        }
        else
        {
            RefreshView();
        }
    }

    private void OnSpeedChanged(long sentBytes, long receivedBytes)
    {
        // Stored before marshalling, so the queued UpdateTransfer reads whatever value is newest
        // when it runs.
        transferredBytes = sentBytes + receivedBytes;
        if (!base.Dispatcher.CheckAccess())
        {
            base.Dispatcher.BeginInvoke(new Action(UpdateTransfer));
        }
        else
        {
            UpdateTransfer();
        }
    }

    private void RefreshView()
    {
        // Exceptions are swallowed, so a failure partway leaves later controls showing their
        // previous values.
        try
        {
            ServerEntry2 server = connectionManager.GetSelectedServer();
            serverNameText.Text = server != null ? server.mName : StringDecoder2.ResolveString(1901872786);
            serverFlag.Source = ((server != null) ? CountryFlags.GetFlag(server.mCountry) : null);
            bool connected = connectionManager.GetState() == ConnectionState2.Connected;
            switch (connectionManager.GetState())
            {
                case ConnectionState2.Connected:
                    // Each case passes a brush resource key, a main label and a sub label;
                    // Connecting and Disconnecting differ only in the sub label.
                    ApplyStatusStyle(StringDecoder2.ResolveString(1901871435), StringDecoder2.ResolveString(1901873027), StringDecoder2.ResolveString(1901937863));
                    break;
                case ConnectionState2.Connecting:
                    ApplyStatusStyle(StringDecoder2.ResolveString(1901878477), StringDecoder2.ResolveString(1901872760), StringDecoder2.ResolveString(1901961639));
                    break;
                case ConnectionState2.Disconnecting:
                    ApplyStatusStyle(StringDecoder2.ResolveString(1901878477), StringDecoder2.ResolveString(1901872760), StringDecoder2.ResolveString(1901873068));
                    break;
                case ConnectionState2.Failed:
                    ApplyStatusStyle(StringDecoder2.ResolveString(1901872684), StringDecoder2.ResolveString(1901872760), StringDecoder2.ResolveString(1901981746));
                    break;
                default:
                    ApplyStatusStyle(StringDecoder2.ResolveString(1901878455), StringDecoder2.ResolveString(1901872760), StringDecoder2.ResolveString(1901873099));
                    break;
            }
            // The mode can be changed only while Disconnected or Failed.
            modeCombo.IsEnabled = connectionManager.GetState() == ConnectionState2.Disconnected || connectionManager.GetState() == ConnectionState2.Failed;
            // The hint is shown only for proxy mode 0.
            modeHintGrid.Visibility = ((NetworkHelper.GetProxyMode() != 0) ? Visibility.Collapsed : Visibility.Visible);
            detailLabel.Text = ((connected && server != null) ? server.mName : StringDecoder2.ResolveString(1901878489));
            UpdateDuration();
            UpdateTransfer();
        }
        catch { }
    }

    private void ApplyStatusStyle(string brushKey, string text, string subText)
    {
        // FindResource throws for an unknown key; RefreshView's catch absorbs that.
        Brush brush = (Brush)FindResource((object)brushKey);
        statusRing.Stroke = brush;
        statusIcon.Stroke = brush;
        statusText.Text = text;
        statusText.Foreground = brush;
        statusSubText.Text = subText;
        statusSubText.Foreground = brush;
    }

    private void UpdateDuration()
    {
        try
        {
            if (connectionManager.GetState() == ConnectionState2.Connected)
            {
                TimeSpan duration = connectionManager.GetConnectedDuration();
                // Hours come from truncated TotalHours so they do not wrap at a day: 1 day 2 h 3
                // min 4 s gives 26, 3, 4.
                durationText.Text = string.Format(StringDecoder2.ResolveString(1901873136), (int)duration.TotalHours, duration.Minutes, duration.Seconds);
            }
            else
            {
                durationText.Text = StringDecoder2.ResolveString(1901878489);
            }
        }
        catch { }
    }

    private void UpdateTransfer()
    {
        try
        {
            // Shows the byte total only when connected and above zero; otherwise the same
            // placeholder used for duration and the detail label.
            transferText.Text = ((connectionManager.GetState() == ConnectionState2.Connected && transferredBytes > 0) ? ByteFormatter.FormatBytes(transferredBytes) : StringDecoder2.ResolveString(1901878489));
        }
        catch { }
    }

    private static int ModeToIndex(int mode)
    {
        // Linear search over the three table entries.
        for (int i = 0; i < proxyModeValues.Length; i++)
        {
            if (proxyModeValues[i] == mode) return i;
        }
        return 0;
    }

    /// <summary>
    /// async void handler, so the catch also absorbs exceptions thrown by the awaited connection
    /// loop.
    /// </summary>
    private async void OnConnectAreaClicked(object? sender, MouseButtonEventArgs e)
    {
        try
        {
            var state = connectionManager.GetState();
            // Clicks are ignored while a disconnect is in progress.
            if (state == ConnectionState2.Disconnecting) return;
            var account = AccountService.GetCurrentAccount();
            // The licence check runs only when starting from Disconnected or Failed with a current
            // account; on failure one of two message pairs is reported, chosen by account.Game,
            // and no connection starts. Other states go straight to RunConnectionLoop.
            if ((state == ConnectionState2.Disconnected || state == ConnectionState2.Failed) && account != null && !LicenseValidator.CanUseFeature(account, connectionManager.GetSelectedServer()))
            {
                if (account.Game != 1)
                    EventReporter.ReportErrorOnly(StringDecoder2.ResolveString(1901871887), StringDecoder2.ResolveString(1901871928));
                else
                    EventReporter.ReportErrorOnly(StringDecoder2.ResolveString(1901871347), StringDecoder2.ResolveString(1901871146));
                return;
            }
            await connectionManager.RunConnectionLoop();
        }
        catch { }
    }

    private void OnModeChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!suppressEvents)
        {
            int selectedIndex = modeCombo.SelectedIndex;
            // SelectedIndex is −1 when nothing is selected; no mode is written then.
            if (selectedIndex >= 0)
            {
                NetworkHelper.SetProxyMode(proxyModeValues[selectedIndex]);
                // Refreshes so the hint grid follows the new mode.
                RefreshView();
            }
        }
    }

    private void OnAutoConnectChanged(object? sender, RoutedEventArgs e)
    {
        if (!suppressEvents)
        {
            // An indeterminate (null) toggle is saved as false.
            NetworkHelper.SetNotifyEnabled(autoConnectToggle.IsChecked.GetValueOrDefault());
        }
    }

    private void OnServerPickerClicked(object? sender, MouseButtonEventArgs e)
    {
        if (serverListView == null)
        {
            serverListView = new ServerListView();
            serverListView.AddChangeHandler(OnServerChanged);
        }
        overlayHost.Visibility = Visibility.Visible;
        // The Contains check keeps the shared list from being added twice.
        if (!overlayChildren.Children.Contains(serverListView))
        {
            overlayChildren.Children.Add(serverListView);
        }
    }

    private void OnServerChanged()
    {
        if (!base.Dispatcher.CheckAccess())
        {
            base.Dispatcher.BeginInvoke(new Action(OnServerChanged));
        }
        else
        {
            // Picking a server closes the overlay and redraws the server name and flag.
            CloseOverlay();
            RefreshView();
        }
    }

    private void OnCloseOverlayClicked(object? sender, RoutedEventArgs e)
    {
        CloseOverlay();
    }

    private void CloseOverlay()
    {
        overlayHost.Visibility = Visibility.Collapsed;
        try
        {
            // Only detaches the list from the overlay; the instance and its handler stay for
            // reuse.
            if (serverListView != null && overlayChildren.Children.Contains(serverListView))
            {
                overlayChildren.Children.Remove(serverListView);
            }
        }
        catch { }
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        HideFlyout();
    }

    private void OnOpenMainClicked(object? sender, RoutedEventArgs e)
    {
        // Hides the flyout before bringing the main window forward.
        HideFlyout();
        mainWindow.ShowInFront();
    }

    private void OnInfoClicked(object? sender, RoutedEventArgs e)
    {
        infoPanel.Visibility = Visibility.Visible;
    }

    private void OnInfoCloseClicked(object? sender, RoutedEventArgs e)
    {
        infoPanel.Visibility = Visibility.Collapsed;
    }

    private void OnInfoActionClicked(object? sender, RoutedEventArgs e)
    {
        infoPanel.Visibility = Visibility.Collapsed;
        try
        {
            mainWindow.ShowVersionInfo();
        }
        catch { }
    }

    private void OnHeaderMouseDown(object? sender, MouseButtonEventArgs e)
    {
        // Only the left button starts a drag.
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }
        double left = base.Left;
        double top = base.Top;
        try
        {
            // DragMove returns after the button is released; it throws if the button is no longer
            // down, which is swallowed.
            DragMove();
        }
        catch { }
        // Moves of more than half a unit mark the window as placed by the user, so size changes
        // stop snapping it back to the corner.
        if (Math.Abs(base.Left - left) > 0.5 || Math.Abs(base.Top - top) > 0.5)
        {
            userMoved = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        try
        {
            // Unsubscribing stops the manager from calling into the closed window and from holding
            // a reference to it.
            connectionManager.RemoveStateChangedListener(OnStateChanged);
            connectionManager.RemoveSpeedListener(OnSpeedChanged);
            durationTimer.Stop();
        }
        catch { }
        try
        {
            // Detaches the handler from the reused server list.
            serverListView?.RemoveChangeHandler(OnServerChanged);
        }
        catch { }
        base.OnClosed(e);
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        // Only the duration changes each tick; transfer text is redrawn from the speed callback.
        UpdateDuration();
    }
}
