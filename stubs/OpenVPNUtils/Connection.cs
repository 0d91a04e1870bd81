// Stand-in for the OpenVPN client library (OpenVPNUtils), which can't be had here. Written from
// its callers and OpenVPN's documented management interface: it starts the openvpn program with a
// profile and a loopback management port, reads >STATE:, >LOG:, >BYTECOUNT: and >PASSWORD:
// lines, raises the events its callers subscribe to, and stops it with "signal SIGTERM".
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using OpenVPNUtils.States;

namespace OpenVPNUtils
{
    public sealed class LogEventArgs : EventArgs
    {
        public LogType MessageType { get; }

        public string Message { get; }

        public LogEventArgs(LogType type, string message)
        {
            MessageType = type;
            Message = message;
        }
    }

    public sealed class ByteCountEventArgs : EventArgs
    {
        public long m_recv;

        public long m_sent;
    }

    public sealed class NeedPasswordEventArgs : EventArgs
    {
        public string Password { get; set; }
    }

    public sealed class NeedLoginAndPasswordEventArgs : EventArgs
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }

    public sealed class NeedCardIdEventArgs : EventArgs
    {
        public sealed class CardDetail
        {
            public int Number { get; set; }

            public string Name { get; set; }
        }

        public List<CardDetail> CardDetails { get; } = new List<CardDetail>();

        public int SelectedId { get; set; } = -1;
    }

    /// <summary>The log settings of a connection: OpenVPN's --verb level.</summary>
    public sealed class LogSettings
    {
        public int DebugLevel { get; set; }
    }

    /// <summary>One OpenVPN process and its management connection.</summary>
    public abstract class Connection : IDisposable
    {
        private readonly string program;
        private readonly string config;
        private readonly EventHandler<LogEventArgs> logHandler;
        private readonly EventHandler<ByteCountEventArgs> byteCountHandler;
        private readonly object sync = new object();
        private Process process;
        private TcpClient management;
        private StreamWriter writer;

        public LogSettings Logs { get; } = new LogSettings();

        public State State { get; } = new State();

        /// <summary>The tunnel address OpenVPN reported when it connected.</summary>
        public string IP { get; private set; }

        public event EventHandler<NeedCardIdEventArgs> NeedCardId;

        public event EventHandler<NeedPasswordEventArgs> NeedPassword;

        public event EventHandler<NeedLoginAndPasswordEventArgs> NeedLoginAndPassword;

        protected Connection(string program, string config, EventHandler<LogEventArgs> logHandler, EventHandler<ByteCountEventArgs> byteCountHandler, int debugLevel)
        {
            if (string.IsNullOrEmpty(program) || !File.Exists(program))
            {
                throw new ApplicationException("OpenVPN program not found: " + program);
            }
            if (string.IsNullOrEmpty(config) || !File.Exists(config))
            {
                throw new ApplicationException("OpenVPN profile not found: " + config);
            }
            this.program = program;
            this.config = config;
            this.logHandler = logHandler;
            this.byteCountHandler = byteCountHandler;
            Logs.DebugLevel = debugLevel;
        }

        /// <summary>Starts OpenVPN; the state then follows its management interface.</summary>
        public void Connect()
        {
            lock (sync)
            {
                if (process != null)
                {
                    throw new InvalidOperationException("The connection is already running.");
                }
                int port = FreeLoopbackPort();
                ProcessStartInfo start = new ProcessStartInfo(program, string.Format("--config \"{0}\" --management 127.0.0.1 {1} --management-hold --management-query-passwords --verb {2}", config, port, Logs.DebugLevel))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(config))
                };
                State.Change(VPNConnectionState.Initializing);
                process = new Process { StartInfo = start, EnableRaisingEvents = true };
                Process started = process;
                process.Exited += (sender, e) => OnExited(started);
                process.OutputDataReceived += (sender, e) => { };
                process.Start();
                process.BeginOutputReadLine();
                new Thread(() => Manage(port, started)) { IsBackground = true, Name = "OpenVPN management" }.Start();
            }
        }

        /// <summary>Asks OpenVPN to stop.</summary>
        public void Disconnect()
        {
            if (process == null)
            {
                throw new InvalidOperationException("The connection is not running.");
            }
            State.Change(VPNConnectionState.Stopping);
            if (!Send("signal SIGTERM"))
            {
                Kill();
            }
        }

        /// <summary>Asks OpenVPN for its byte counts every second.</summary>
        public void SendByteCount()
        {
            Send("bytecount 1");
        }

        public void Dispose()
        {
            if (process != null && State.CreateSnapshot().ConnectionState != VPNConnectionState.Stopped)
            {
                Send("signal SIGTERM");
                if (!process.WaitForExit(3000))
                {
                    Kill();
                }
            }
            management?.Close();
        }

        private static int FreeLoopbackPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void Manage(int port, Process owner)
        {
            TcpClient client = null;
            for (int i = 0; i < 100 && client == null && !owner.HasExited; i++)
            {
                try
                {
                    client = new TcpClient("127.0.0.1", port);
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            if (client == null)
            {
                return;
            }
            StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            lock (sync)
            {
                management = client;
                writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            }
            Send("state on");
            Send("log on");
            Send("bytecount 1");
            Send("hold release");
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // A failing event handler must not end the reading of OpenVPN's lines.
                    try
                    {
                        Handle(line);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Handle(string line)
        {
            if (line.StartsWith(">STATE:"))
            {
                // >STATE:time,name,description,local tunnel address,remote address,...
                string[] parts = line.Substring(7).Split(',');
                if (parts.Length > 1 && parts[1] == "CONNECTED")
                {
                    if (parts.Length > 3)
                    {
                        IP = parts[3];
                    }
                    State.Change(VPNConnectionState.Running);
                }
                else if (parts.Length > 1 && parts[1] != "EXITING")
                {
                    State.Change(VPNConnectionState.Connecting);
                }
            }
            else if (line.StartsWith(">LOG:"))
            {
                // >LOG:time,flags,message; F fatal, N and W warnings, D debug.
                string[] parts = line.Substring(5).Split(new[] { ',' }, 3);
                if (parts.Length == 3)
                {
                    LogType type = parts[1].Contains("F") ? LogType.Error : parts[1].Contains("N") || parts[1].Contains("W") ? LogType.Warning : parts[1].Contains("D") ? LogType.Debug : LogType.Log;
                    logHandler?.Invoke(this, new LogEventArgs(type, parts[2]));
                }
            }
            else if (line.StartsWith(">BYTECOUNT:"))
            {
                string[] parts = line.Substring(11).Split(',');
                long received;
                long sent;
                if (parts.Length == 2 && long.TryParse(parts[0], out received) && long.TryParse(parts[1], out sent))
                {
                    byteCountHandler?.Invoke(this, new ByteCountEventArgs { m_recv = received, m_sent = sent });
                }
            }
            else if (line.StartsWith(">PASSWORD:Need '"))
            {
                // >PASSWORD:Need 'Auth' username/password, or >PASSWORD:Need 'Private Key' password
                int end = line.IndexOf('\'', 16);
                string kind = line.Substring(16, end - 16);
                if (line.IndexOf("username/password", end, StringComparison.Ordinal) > 0)
                {
                    NeedLoginAndPasswordEventArgs args = new NeedLoginAndPasswordEventArgs();
                    NeedLoginAndPassword?.Invoke(this, args);
                    Send(string.Format("username \"{0}\" {1}", kind, Quote(args.UserName)));
                    Send(string.Format("password \"{0}\" {1}", kind, Quote(args.Password)));
                }
                else
                {
                    NeedPasswordEventArgs args = new NeedPasswordEventArgs();
                    NeedPassword?.Invoke(this, args);
                    Send(string.Format("password \"{0}\" {1}", kind, Quote(args.Password)));
                }
            }
            else if (line.StartsWith(">FATAL:"))
            {
                logHandler?.Invoke(this, new LogEventArgs(LogType.Error, line.Substring(7)));
            }
        }

        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private bool Send(string command)
        {
            lock (sync)
            {
                if (writer == null)
                {
                    return false;
                }
                try
                {
                    writer.WriteLine(command);
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            }
        }

        private void Kill()
        {
            try
            {
                process?.Kill();
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void OnExited(Process exited)
        {
            lock (sync)
            {
                if (process != exited)
                {
                    return;
                }
                process = null;
                writer = null;
                management?.Close();
                management = null;
            }
            VPNConnectionState before = State.CreateSnapshot().ConnectionState;
            State.Change(before == VPNConnectionState.Stopping || exited.ExitCode == 0 ? VPNConnectionState.Stopped : VPNConnectionState.Error);
        }
    }

    /// <summary>OpenVPN run as the user's own process.</summary>
    public sealed class UserSpaceConnection : Connection
    {
        public UserSpaceConnection(string program, string config, EventHandler<LogEventArgs> logHandler, EventHandler<ByteCountEventArgs> byteCountHandler, int debugLevel, bool smartCard)
            : base(program, config, logHandler, byteCountHandler, debugLevel)
        {
        }
    }
}

namespace OpenVPNUtils.States
{
    public sealed class StateSnapshot
    {
        public VPNConnectionState ConnectionState { get; }

        public StateSnapshot(VPNConnectionState state)
        {
            ConnectionState = state;
        }
    }

    public sealed class StateChangedEventArgs : EventArgs
    {
        public StateSnapshot NewState { get; }

        public StateChangedEventArgs(StateSnapshot state)
        {
            NewState = state;
        }
    }

    /// <summary>A connection's state, with an event for each change.</summary>
    public sealed class State
    {
        private VPNConnectionState current = VPNConnectionState.Stopped;

        public event EventHandler<StateChangedEventArgs> StateChanged;

        public StateSnapshot CreateSnapshot()
        {
            return new StateSnapshot(current);
        }

        internal void Change(VPNConnectionState state)
        {
            if (current == state)
            {
                return;
            }
            current = state;
            StateChanged?.Invoke(this, new StateChangedEventArgs(new StateSnapshot(state)));
        }
    }
}
