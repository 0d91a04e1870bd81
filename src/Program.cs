using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Starts the pieces nothing else starts, then runs the main window, which must be the first
    /// form opened.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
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
        Application.Run(new MainForm());
    }
}
