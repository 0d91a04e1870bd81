using System;
using System.Collections.Generic;
using System.Windows;

namespace Views
{
    /// <summary>
    /// The WPF shell's window: one page at a time (sign-in until it succeeds, then the account
    /// card, the server view and the settings), the message and update overlays, and a tray icon
    /// that opens the quick-connect flyout.
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>The page ServerListView returns to after a pick: the account card.</summary>
        private static readonly string HomePage = StringDecoder2.ResolveString(1901909834);

        private readonly Dictionary<string, Func<UIElement>> pageFactories = new Dictionary<string, Func<UIElement>>();
        private readonly Dictionary<string, UIElement> pages = new Dictionary<string, UIElement>();
        private readonly VpnConnectionManager2 connectionManager;
        private readonly System.Windows.Forms.NotifyIcon trayIcon = new System.Windows.Forms.NotifyIcon();

        public MainWindow(VpnConnectionManager2 connectionManager)
        {
            InitializeComponent();
            this.connectionManager = connectionManager;
            // Usage is reported while a connection is up; the server's answer can end it, sign out or show a code.
            UsageReporter2 usageReporter = new UsageReporter2(
                byServer => connectionManager.RequestReconnect(),
                () => { AppSettings.GetInstance().ClearAccount(); connectionManager.RequestReconnect(); },
                DispatchHelper.Dispatch);
            connectionManager.AddStateChangedListener(state =>
            {
                if (state == ConnectionState2.Connected) usageReporter.Start();
                else if (state == ConnectionState2.Disconnected || state == ConnectionState2.Error) usageReporter.Stop();
            });
            connectionManager.AddSpeedListener((sent, received) => usageReporter.RecordTraffic(received, sent));
            EventReporter.Reporter = messageOverlay;
            // Pages are made when first shown, so one that can't load leaves the others usable.
            pageFactories[HomePage] = () => new AccountPanel();
            pageFactories[nameof(ServerListView)] = () => new ServerListView();
            pageFactories[nameof(SettingsPanel)] = () => new SettingsPanel();
            trayIcon.Icon = System.Drawing.SystemIcons.Application;
            trayIcon.Text = Title;
            trayIcon.Click += (sender, e) => new TrayFlyoutWindow(this, this.connectionManager).ShowFlyout();
            trayIcon.Visible = true;
            Closed += (sender, e) => trayIcon.Dispose();
            if (AccountService.GetCurrentAccount() == null)
            {
                LoginView login = new LoginView();
                login.AddSucceeded((sender, e) => Dispatcher.BeginInvoke(new Action(() => ShowPage(HomePage))));
                navigation.IsEnabled = false;
                pageHost.Content = login;
            }
            else
            {
                ShowPage(HomePage);
            }
        }

        public void ShowPage(string name)
        {
            UIElement page;
            Func<UIElement> factory;
            if (!pages.TryGetValue(name, out page) && pageFactories.TryGetValue(name, out factory))
            {
                page = pages[name] = factory();
            }
            if (page != null)
            {
                navigation.IsEnabled = true;
                pageHost.Content = page;
            }
        }

        /// <summary>Shows the window in front.</summary>
        public void ShowInFront()
        {
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }

        /// <summary>The flyout's info action: shows the window with the update manifest, or the running version.</summary>
        public async void ShowVersionInfo()
        {
            ShowInFront();
            Session2 update = await SessionLoader.LoadSessionAsync();
            if (update != null && !string.IsNullOrEmpty(update.mcj) && update.mcj != Session2.RunningVersion)
            {
                updateOverlay.ShowUpdate(update);
            }
            else
            {
                EventReporter.ReportInfo(Title, Session2.RunningVersion);
            }
        }

        private void OnAccountClick(object sender, RoutedEventArgs e)
        {
            ShowPage(HomePage);
        }

        private void OnServersClick(object sender, RoutedEventArgs e)
        {
            ShowPage(nameof(ServerListView));
        }

        private void OnSettingsClick(object sender, RoutedEventArgs e)
        {
            ShowPage(nameof(SettingsPanel));
        }

        private void OnCheckClick(object sender, RoutedEventArgs e)
        {
            new LogWindow { Owner = this }.Show();
        }
    }
}
