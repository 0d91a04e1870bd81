/*
 * Starts one background thread that checks a WPF Dispatcher stays responsive. Every 2 seconds it
 * queues a Background-priority callback that sets an event. If the event is not set within 6000
 * ms, it reports once and then blocks until the callback runs before starting the next round.
 */
using System;
using System.Threading;

internal static class WatchdogStarter
{
    private sealed class PingSignal
    {
        public ManualResetEventSlim signal;

        internal void Signal()
        {
            signal.Set();
        }
    }

    private sealed class PingLoop
    {
        public System.Windows.Threading.Dispatcher dispatcher;

        internal void RunPingLoop()
        {
            while (true)
            {
                try
                {
                    PingSignal ping = new PingSignal();
                    Thread.Sleep(2000);
                    ping.signal = new ManualResetEventSlim(initialState: false);
                    try
                    {
                        // Background priority runs after pending input and rendering work, so the
                        // delay reflects how backed up the dispatcher is. If queuing throws, the
                        // loop moves on to the next round.
                        dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(ping.Signal));
                    }
                    catch
                    {
                        continue;
                    }
                    if (!ping.signal.Wait(6000))
                    {
                        try
                        {
                            ErrorReporter.Report(StringDecoder2.ResolveString(1902112738), StringDecoder2.ResolveString(1902112550) + 6000 + StringDecoder2.ResolveString(1902112599));
                        }
                        catch
                        {
                        }
                        try
                        {
                            // Waiting with no timeout means a single stall is reported at most
                            // once.
                            ping.signal.Wait();
                        }
                        catch
                        {
                        }
                    }
                    ping.signal.Dispose();
                }
                catch
                {
                }
            }
        }
    }

    private static int watchdogStarted;

    public static void StartWatchdog(System.Windows.Threading.Dispatcher dispatcher)
    {
        PingLoop loop = new PingLoop();
        loop.dispatcher = dispatcher;
        // A null dispatcher returns before the flag is set, so a later call with a real dispatcher
        // can still start the thread.
        if (loop.dispatcher == null)
        {
            return;
        }
        // Exchange returns the previous value, so only the first caller sees 0; nothing resets the
        // flag.
        if (Interlocked.Exchange(ref watchdogStarted, 1) != 0)
        {
            return;
        }
        new Thread(loop.RunPingLoop)
        {
            IsBackground = true,
            Name = StringDecoder2.ResolveString(1902112636)
        }.Start();
    }
}
