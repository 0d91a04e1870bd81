/*
 * Watches a VPN connection and runs a bounded series of reconnect attempts when it drops or its
 * gateway stops answering pings. Disconnect and state-change callbacks from the connection manager
 * are re-posted to the dispatcher that owns the timers, so the flags are updated on that thread.
 * Arm starts a one-second tick. Each tick either launches AttemptReconnect once the scheduled time
 * arrives, or ends an attempt that has passed its 120-second deadline. An attempt tears down
 * processes, routing and adapters, then asks the manager to connect. A Connected state disarms the
 * watchdog, while EndAttempt either reschedules or gives up after the configured retry count.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

internal sealed class ConnectionWatchdog
{
	private readonly VpnConnectionManager2 connectionManager;

	/// <summary>
	/// Fires every second while armed and drives both the attempt schedule and the attempt
	/// deadline.
	/// </summary>
	private readonly DispatcherTimer tickTimer;

	/// <summary>
	/// Pings the gateway every 15 seconds while the conditions in UpdateGatewayMonitor hold.
	/// </summary>
	private readonly DispatcherTimer gatewayTimer;

	/// <summary>
	/// True from Arm until Disarm; CanArm refuses while it is set, so a second disconnect or
	/// gateway loss cannot restart the attempt count.
	/// </summary>
	private bool isArmed;

	/// <summary>
	/// True while an attempt is in flight; ticks then only check recoveryDeadline instead of
	/// starting another attempt.
	/// </summary>
	private bool isRecovering;

	private int attemptCount;

	/// <summary>
	/// This and recoveryDeadline use the millisecond scale returned by
	/// NtpClock.GetUptimeMilliseconds and are compared against it on each tick.
	/// </summary>
	private long nextAttemptTime;

	private long recoveryDeadline;

	private bool isPinging;

	private int failedPings;

	/// <summary>
	/// Set while this class tears down and rebuilds the connection itself, so the state changes
	/// that produces are not read as recovery or cancellation.
	/// </summary>
	private bool isReconnecting;

	/// <summary>
	/// Receives status text; a null argument means clear the status.
	/// </summary>
	private Action<string> statusChanged;

	private Action<string> failureReported;

	private Action retrying;

	public ConnectionWatchdog(VpnConnectionManager2 manager)
	{
		connectionManager = manager;
		connectionManager.AddDisconnectedListener(OnDisconnected);
		connectionManager.AddStateChangedListener(OnStateChanged);
		// DispatcherTimer binds to the dispatcher of the constructing thread, and the callbacks
		// marshal to that dispatcher, so the watchdog runs on whichever thread creates it.
		tickTimer = new DispatcherTimer
		{
			Interval = TimeSpan.FromMilliseconds(1000.0)
		};
		tickTimer.Tick += TickTimer_Tick;
		gatewayTimer = new DispatcherTimer
		{
			Interval = TimeSpan.FromMilliseconds(15000.0)
		};
		gatewayTimer.Tick += GatewayTimer_Tick;
	}

	/// <summary>
	/// Adds the handler without a lock: the loop retries the compare-exchange until no other thread
	/// has replaced the delegate between the read and the write. The other Add and Remove methods
	/// follow the same pattern.
	/// </summary>
	public void AddStatusChanged(Action<string> handler)
	{
		Action<string> action = statusChanged;
		Action<string> action2;
		do
		{
			action2 = action;
			Action<string> value = (Action<string>)Delegate.Combine(action2, handler);
			action = Interlocked.CompareExchange(ref statusChanged, value, action2);
		}
		while (action != action2);
	}

	public void RemoveStatusChanged(Action<string> handler)
	{
		Action<string> action = statusChanged;
		Action<string> action2;
		do
		{
			action2 = action;
			Action<string> value = (Action<string>)Delegate.Remove(action2, handler);
			action = Interlocked.CompareExchange(ref statusChanged, value, action2);
		}
		while (action != action2);
	}

	public void AddFailureReported(Action<string> handler)
	{
		Action<string> action = failureReported;
		Action<string> action2;
		do
		{
			action2 = action;
			Action<string> value = (Action<string>)Delegate.Combine(action2, handler);
			action = Interlocked.CompareExchange(ref failureReported, value, action2);
		}
		while (action != action2);
	}

	public void RemoveFailureReported(Action<string> handler)
	{
		Action<string> action = failureReported;
		Action<string> action2;
		do
		{
			action2 = action;
			Action<string> value = (Action<string>)Delegate.Remove(action2, handler);
			action = Interlocked.CompareExchange(ref failureReported, value, action2);
		}
		while (action != action2);
	}

	public void AddRetrying(Action handler)
	{
		Action action = retrying;
		Action action2;
		do
		{
			action2 = action;
			Action value = (Action)Delegate.Combine(action2, handler);
			action = Interlocked.CompareExchange(ref retrying, value, action2);
		}
		while (action != action2);
	}

	public void RemoveRetrying(Action handler)
	{
		Action action = retrying;
		Action action2;
		do
		{
			action2 = action;
			Action value = (Action)Delegate.Remove(action2, handler);
			action = Interlocked.CompareExchange(ref retrying, value, action2);
		}
		while (action != action2);
	}

	private void OnDisconnected()
	{
		// The manager may call from any thread; re-posting keeps all state handling on the timers'
		// dispatcher thread.
		if (!tickTimer.Dispatcher.CheckAccess())
		{
			tickTimer.Dispatcher.BeginInvoke((Action)OnDisconnected);
			return;
		}
		try
		{
			// A disconnect during an attempt counts as that attempt failing; otherwise a fresh
			// disconnect starts recovery after the configured delay.
			if (isRecovering)
			{
				EndAttempt();
			}
			else if (CanArm())
			{
				Arm(immediate: false);
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Called after three missed gateway pings; unlike a disconnect, it makes the first attempt due
	/// on the next tick.
	/// </summary>
	private void OnGatewayLost()
	{
		try
		{
			if (CanArm())
			{
				Arm(immediate: true);
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Recovery may start only when not already armed, the notify setting is on, the current
	/// account's license is valid beyond today, proxy mode is 0 and a server is selected.
	/// </summary>
	private bool CanArm()
	{
		if (isArmed)
		{
			return false;
		}
		if (!NetworkHelper.GetNotifyEnabled())
		{
			return false;
		}
		if (!LicenseValidator.IsValidBeyondToday(AccountService.GetCurrentAccount()))
		{
			return false;
		}
		if (NetworkHelper.GetProxyMode() != 0)
		{
			return false;
		}
		if (connectionManager.GetSelectedServer() == null)
		{
			return false;
		}
		return true;
	}

	private void OnStateChanged(ConnectionState2 state)
	{
		if (!tickTimer.Dispatcher.CheckAccess())
		{
			tickTimer.Dispatcher.BeginInvoke((Action)delegate
			{
				OnStateChanged(state);
			});
		}
		else
		{
			try
			{
				// Runs before the armed check, so the gateway monitor follows every state change
				// whether or not recovery is active.
				UpdateGatewayMonitor(state);
				if (!isArmed)
				{
					return;
				}
				if (isRecovering)
				{
					if (!isReconnecting)
					{
						if (state == ConnectionState2.Connected)
						{
							OnRecovered();
						}
						else if (state == ConnectionState2.Disconnecting)
						{
							Cancel();
						}
					}
				}
				else if (state == ConnectionState2.Connecting || state == ConnectionState2.Connected || state == ConnectionState2.Disconnecting)
				{
					// While only waiting for the next attempt, any connect or disconnect activity
					// from elsewhere takes over, so the watchdog stands down.
					Cancel();
				}
			}
			catch
			{
			}
		}
	}

	private void Arm(bool immediate)
	{
		isArmed = true;
		isRecovering = false;
		isReconnecting = false;
		attemptCount = 0;
		if (immediate)
		{
			// Due now, so the next one-second tick runs the first attempt.
			nextAttemptTime = NtpClock.GetUptimeMilliseconds();
			try
			{
				statusChanged?.Invoke(StringDecoder2.ResolveString(1901864911));
			}
			catch
			{
			}
		}
		else
		{
			ScheduleNextAttempt();
		}
		tickTimer.Start();
	}

	private void ScheduleNextAttempt()
	{
		// The setting is in seconds, so a value of 2 waits 2000 ms.
		nextAttemptTime = NtpClock.GetUptimeMilliseconds() + NetworkHelper.GetTimeoutSeconds() * 1000L;
		try
		{
			statusChanged?.Invoke(StringDecoder2.ResolveString(1901864706) + NetworkHelper.GetTimeoutSeconds().ToString() + StringDecoder2.ResolveString(1901864759));
		}
		catch
		{
		}
	}

	private void OnTick()
	{
		if (!isArmed)
		{
			tickTimer.Stop();
		}
		else if (isRecovering)
		{
			// An attempt that has not reached Connected within 120 s is ended as a failure.
			if (NtpClock.GetUptimeMilliseconds() >= recoveryDeadline)
			{
				EndAttempt();
			}
		}
		else if (NtpClock.GetUptimeMilliseconds() >= nextAttemptTime)
		{
			AttemptReconnect();
		}
	}

	private async void AttemptReconnect()
	{
		// A connect or disconnect already under way, an expired license or a non-zero proxy mode
		// stops recovery entirely rather than counting as a failed attempt.
		ConnectionState2 state = connectionManager.GetState();
		if (state == ConnectionState2.Connecting || state == ConnectionState2.Disconnecting)
		{
			Cancel();
			return;
		}
		if (!LicenseValidator.IsValidBeyondToday(AccountService.GetCurrentAccount()))
		{
			Cancel();
			return;
		}
		if (NetworkHelper.GetProxyMode() != 0)
		{
			Cancel();
			return;
		}
		attemptCount++;
		try
		{
			retrying?.Invoke();
		}
		catch
		{
		}
		// When this setting is on, each attempt moves the active server to the next one in the
		// selected server's country; errors leave the server unchanged.
		if (NetworkHelper.GetVerboseLogging())
		{
			try
			{
				ServerEntry2 next = ServerService.GetNextInCountry(NetworkHelper.GetProxyMode(), connectionManager.GetSelectedServer());
				if (next != null)
				{
					ServerService.SetActiveServer(NetworkHelper.GetProxyMode(), next);
				}
			}
			catch
			{
			}
		}
		// Set before the first await, so ticks arriving while the attempt runs only check the
		// deadline and never start a second attempt.
		isRecovering = true;
		recoveryDeadline = NtpClock.GetUptimeMilliseconds() + 120000;
		try
		{
			statusChanged?.Invoke(StringDecoder2.ResolveString(1901864837) + attemptCount.ToString() + StringDecoder2.ResolveString(1901983316) + NetworkHelper.GetRetryCount().ToString() + StringDecoder2.ResolveString(1901864882));
		}
		catch
		{
		}
		try
		{
			isReconnecting = true;
			// ConnectAsync is not awaited; success arrives later as a Connected state in
			// OnStateChanged.
			await connectionManager.RequestReconnect();
			await RecoverAsync(NetworkHelper.GetProxyMode());
			isReconnecting = false;
			// If the deadline or a disconnect ended the attempt during teardown, no new connection
			// is started.
			if (isArmed && isRecovering)
			{
				connectionManager.ConnectAsync();
			}
		}
		catch
		{
			isReconnecting = false;
			EndAttempt();
		}
	}

	private static async Task RecoverAsync(int mode)
	{
		// Waits up to 8 s, polling every 250 ms, for the named process to exit before forcing
		// cleanup. Each later step swallows its own errors so that the remaining steps still run.
		long deadline = NtpClock.GetUptimeMilliseconds() + 8000;
		while (NtpClock.GetUptimeMilliseconds() < deadline && IsProcessRunning(StringDecoder2.ResolveString(1901945565)))
		{
			await Task.Delay(250);
		}
		try
		{
			ProgramHelpers.KillVpnProcessesIfRunning();
		}
		catch
		{
		}
		try
		{
			ProgramHelpers.KillProcessByPath(StringDecoder2.ResolveString(1901899226));
		}
		catch
		{
		}
		try
		{
			await Task.Run(delegate
			{
				RouteController.StopRouting();
			});
		}
		catch
		{
		}
		if (mode == 3)
		{
			try
			{
				await Task.Run(delegate
				{
					OpenVpnServiceManager.RemoveStaleServices();
				});
			}
			catch
			{
			}
		}
		// The fixed 600 ms and 1500 ms pauses add at least 2.1 s to every attempt.
		await Task.Delay(600);
		try
		{
			await Task.Run(() => TapAdapterRepair.RepairAdapters());
		}
		catch
		{
		}
		await Task.Delay(1500);
	}

	private static bool IsProcessRunning(string path)
	{
		try
		{
			// GetProcessesByName expects a bare name, so the directory and extension are removed
			// first; any error reports the process as not running, which ends the wait loop.
			return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)).Length != 0;
		}
		catch
		{
			return false;
		}
	}

	private void EndAttempt()
	{
		isRecovering = false;
		isReconnecting = false;
		// With a retry count of 3, failures after attempts 1 and 2 reschedule and the failure
		// after attempt 3 gives up; a count of 0 or less gives up after the first failure.
		if (attemptCount >= NetworkHelper.GetRetryCount())
		{
			GiveUp();
		}
		else
		{
			ScheduleNextAttempt();
		}
	}

	private void OnRecovered()
	{
		Disarm();
		try
		{
			statusChanged?.Invoke(null);
		}
		catch
		{
		}
	}

	private void Cancel()
	{
		Disarm();
		try
		{
			statusChanged?.Invoke(null);
		}
		catch
		{
		}
	}

	private void GiveUp()
	{
		Disarm();
		try
		{
			statusChanged?.Invoke(null);
		}
		catch
		{
		}
		try
		{
			failureReported?.Invoke(StringDecoder2.ResolveString(1901864772) + NetworkHelper.GetRetryCount().ToString() + StringDecoder2.ResolveString(1901864089));
		}
		catch
		{
		}
	}

	/// <summary>
	/// Stops only the tick timer; the gateway timer is governed separately by UpdateGatewayMonitor.
	/// </summary>
	private void Disarm()
	{
		isArmed = false;
		isRecovering = false;
		isReconnecting = false;
		tickTimer.Stop();
	}

	private void UpdateGatewayMonitor(ConnectionState2 state)
	{
		if (state == ConnectionState2.Connected && NetworkHelper.GetProxyMode() == 0 && NetworkHelper.GetNotifyEnabled() && NetworkHelper.GetDebugLogging())
		{
			// Counters reset only when the timer starts, so repeated Connected events do not wipe
			// a miss count that is already running.
			if (!gatewayTimer.IsEnabled)
			{
				failedPings = 0;
				isPinging = false;
				gatewayTimer.Start();
			}
		}
		else
		{
			if (gatewayTimer.IsEnabled)
			{
				gatewayTimer.Stop();
			}
			failedPings = 0;
		}
	}

	private async void CheckGateway()
	{
		if (isPinging)
		{
			return;
		}
		isPinging = true;
		try
		{
			// If the connection is no longer up, the timer stops; the next Connected state
			// restarts it through UpdateGatewayMonitor.
			if (connectionManager.GetState() != ConnectionState2.Connected)
			{
				gatewayTimer.Stop();
				return;
			}
			if (await PingGatewayAsync())
			{
				failedPings = 0;
				return;
			}
			failedPings++;
			// Three misses in a row, about 45 s at the 15 s interval, count as losing the gateway.
			// The timer stops before arming, so no further checks pile up.
			if (failedPings >= 3)
			{
				failedPings = 0;
				gatewayTimer.Stop();
				OnGatewayLost();
			}
		}
		catch
		{
		}
		finally
		{
			isPinging = false;
		}
	}

	private static async Task<bool> PingGatewayAsync()
	{
		// Finding no gateway counts as a failed ping.
		string text = FindGateway();
		if (string.IsNullOrEmpty(text))
		{
			return false;
		}
		try
		{
			Ping ping = new Ping();
			try
			{
				PingReply pingReply = await ping.SendPingAsync(text, 3000);
				return pingReply != null && pingReply.Status == IPStatus.Success;
			}
			finally
			{
				((IDisposable)ping)?.Dispose();
			}
		}
		catch
		{
			return false;
		}
	}

	private static string FindGateway()
	{
		// Tries three description patterns in order and uses the first one that yields a gateway.
		return FindGatewayByDescription(StringDecoder2.ResolveString(1901920935)) ?? FindGatewayByDescription(StringDecoder2.ResolveString(1901975068)) ?? FindGatewayByDescription(StringDecoder2.ResolveString(1901970223));
	}

	/// <summary>
	/// Scans interfaces that are up and whose description contains the text, ignoring case. It
	/// returns the first IPv4 gateway address other than one excluded value; finding none, or any
	/// error, gives null.
	/// </summary>
	private static string FindGatewayByDescription(string description)
	{
		try
		{
			NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
			foreach (NetworkInterface networkInterface in allNetworkInterfaces)
			{
				if (networkInterface == null || networkInterface.OperationalStatus != OperationalStatus.Up)
				{
					continue;
				}
				if ((networkInterface.Description ?? string.Empty).IndexOf(description, StringComparison.OrdinalIgnoreCase) < 0)
				{
					continue;
				}
				IPInterfaceProperties iPProperties = networkInterface.GetIPProperties();
				if (iPProperties == null)
				{
					continue;
				}
				foreach (GatewayIPAddressInformation item in iPProperties.GatewayAddresses)
				{
					if (item != null && item.Address != null && item.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
					{
						string text = item.Address.ToString();
						if (!string.IsNullOrEmpty(text) && !(text == StringDecoder2.ResolveString(1901985472)))
						{
							return text;
						}
					}
				}
			}
		}
		catch
		{
		}
		return null;
	}

	private void TickTimer_Tick(object sender, EventArgs e)
	{
		try
		{
			// Exceptions are swallowed so that one failing tick neither escapes to the dispatcher
			// nor stops the timer.
			OnTick();
		}
		catch
		{
		}
	}

	private void GatewayTimer_Tick(object sender, EventArgs e)
	{
		CheckGateway();
	}
}
