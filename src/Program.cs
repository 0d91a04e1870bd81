using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>The loopback port a running copy listens on for a second start's arguments.</summary>
    private const int MessengerPort = 47213;

    /// <summary>
    /// Starts the pieces nothing else starts, then runs the main window, which must be the first
    /// form opened.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // The console check of the virtual-LAN frames and hashing; its result is the exit code.
        if (args.Length > 0 && args[0] == "selftest")
        {
            Environment.ExitCode = SelfTest.Run();
            return;
        }
        // A second start hands its arguments to the running copy and ends.
        LocalMessenger messenger = new LocalMessenger(MessengerPort);
        if (messenger.TrySend(args))
        {
            return;
        }
        CrashLogger.InstallHandlers();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Requests post their callbacks back to this thread through the captured context.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        WebRequestClient.CaptureSyncContext();
        string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VpnClient");
        Directory.CreateDirectory(dataDir);
        NtpClock.Initialize(Path.Combine(dataDir, "ntpclock.dat"));
        // Helper processes added to this job end when this process does.
        ChildProcessJob.InitializeKillOnCloseJob();
        // The store is loaded before anything can save it, so the first save keeps what was there.
        try
        {
            AppSettings.GetInstance().LoadStore();
        }
        catch (TypeInitializationException ex)
        {
            // The store's folder comes from ProgramHelpers, whose secrets are not on this machine.
            Console.Error.WriteLine("Settings store not loaded: " + ex.InnerException?.Message);
        }
        if (args.Length > 0 && args[0] == "wpf")
        {
            RunWpfShell(messenger);
            return;
        }
        messenger.AddMessageHandler((sender, e) =>
        {
            MainForm form = MainForm.GetCurrent();
            form?.BeginInvoke(new Action(form.Activate));
        });
        messenger.StartListening();
        Application.Run(new MainForm());
        messenger.StopListening();
    }

    /// <summary>
    /// The WPF shell: its own application and main window, watched for hangs. Kept out of Main so
    /// that Main compiles where WPF's assemblies are absent.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunWpfShell(LocalMessenger messenger)
    {
        Views.App app = new Views.App();
        WatchdogStarter.StartWatchdog(app.Dispatcher);
        Views.MainWindow window = new Views.MainWindow(new VpnConnectionManager2());
        messenger.AddMessageHandler((sender, e) => window.Dispatcher.BeginInvoke(new Action(window.ShowInFront)));
        messenger.StartListening();
        app.Run(window);
        messenger.StopListening();
    }
}
