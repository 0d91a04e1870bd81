/*
 * Keeps a wall-clock reading made of an anchor UTC time plus the monotonic stopwatch time elapsed
 * since that anchor was set, so readings advance steadily between syncs. StartSync runs one
 * background task at a time that asks each listed server in turn over UDP port 123, replaces the
 * anchor with the first valid reply, sets the event that WaitForSync blocks on, and writes a state
 * file. Initialize loads that file once to seed the anchor before the first reply. GetCurrentUtc
 * starts a new sync once a synced anchor is older than the resync interval. Anchor fields and the
 * in-progress flag are shared under syncLock, and counters are incremented with Interlocked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

public static class NtpClock {
	private static readonly TimeSpan resyncInterval = TimeSpan.FromMinutes(30);
	private static readonly Stopwatch uptimeWatch = Stopwatch.StartNew();
	private static readonly object syncLock = new object();
	private static DateTime anchorUtc = DateTime.UtcNow;
	private static long anchorElapsedMs = 0L;
	private static bool synced = false;
	private static bool syncInProgress = false;
	private static long successCount = 0L;
	private static long failureCount = 0L;
	private static long saveFailureCount = 0L;
	private static long fileErrorCount = 0L;
	private static string stateFilePath = null;
	private static readonly ManualResetEventSlim syncedEvent = new ManualResetEventSlim(false);
	private static int initState = 0;

	public static void Initialize(string statePath) {
		// Only the first caller gets past; later calls return at once, even while that first load
		// is still running.
		if (Interlocked.CompareExchange(ref initState, 1, 0) != 0) return;
		try {
			stateFilePath=statePath;
			LoadState();
		} catch (Exception ex) {
			Trace.WriteLine(StringDecoder2.ResolveString(1901881162) + ex.Message);
		} finally {
			Interlocked.Exchange(ref initState, 2);
		}
		StartSync();
	}

	public static void SaveState() {
		try {
			WriteState();
		} catch(Exception ex) {
			Trace.WriteLine(StringDecoder2.ResolveString(1901881188) + ex.Message);
		}
	}

	public static DateTime GetCurrentUtc() {
		long elapsed = uptimeWatch.ElapsedMilliseconds;
		bool needSync=false;
		DateTime result;
		lock(syncLock) {
			long deltaMs = elapsed - anchorElapsedMs;
			// A sync can move anchorElapsedMs past the stopwatch value read before the lock, so a
			// negative delta is clamped to 0 and the reading equals the new anchor.
			if (deltaMs < 0) deltaMs = 0;
			result = anchorUtc.AddMilliseconds(deltaMs);
			// A timed resync only follows an earlier success. With the 30-minute interval, a read
			// 1,800,001 ms after the anchor starts one, and StartSync rechecks its flag so racing
			// readers start a single task.
			if (synced && deltaMs > resyncInterval.TotalMilliseconds && !syncInProgress) needSync = true;
		}
		if (needSync) StartSync();
		return result;
	}

	public static DateTime GetCurrentLocalTime() {
		return GetCurrentUtc().ToLocalTime();
	}

	public static long GetUptimeMilliseconds() {
		return uptimeWatch.ElapsedMilliseconds;
	}

	public static TimeSpan GetUptime() {
		return uptimeWatch.Elapsed;
	}

	public static DateTime GetStartLocalTime() {
		DateTime startUtc=GetCurrentUtc();
		startUtc = startUtc.AddMilliseconds(-uptimeWatch.ElapsedMilliseconds);
		return startUtc.ToLocalTime();
	}

	public static bool IsSynced() {
		lock(syncLock) return synced;
	}

	public static bool WaitForSync(int timeoutMs) {
		if (syncedEvent.IsSet) return true;
		StartSync();
		try {
			// On timeout this returns false while the started sync keeps running and may still set
			// the event.
			return syncedEvent.Wait(timeoutMs);
		} catch(Exception ex) {
			Trace.WriteLine(StringDecoder2.ResolveString(1901880472) + ex.Message);
			return false;
		}
	}

	public static void StartSyncInBackground() {
		StartSync();
	}

	public static long GetSuccessCount() {
		return Interlocked.Read(ref successCount);
	}

	public static long GetFailureCount() {
		return Interlocked.Read(ref failureCount);
	}

	public static long GetSaveFailureCount() {
		return Interlocked.Read(ref saveFailureCount);
	}

	public static long GetFileErrorCount() {
		return Interlocked.Read(ref fileErrorCount);
	}

	public static string GetDiagnostics() {
		lock(syncLock) {
			long elapsedMs = uptimeWatch.ElapsedMilliseconds - anchorElapsedMs;
			return StringDecoder2.ResolveString(1901880521)
				+ string.Format(StringDecoder2.ResolveString(1901880541), synced)
				+ string.Format(StringDecoder2.ResolveString(1901880544), syncInProgress)
				+ string.Format(StringDecoder2.ResolveString(1901880329), elapsedMs)
				+ string.Format(StringDecoder2.ResolveString(1901880338), anchorUtc)
				+ string.Format(StringDecoder2.ResolveString(1901880377), successCount)
				+ string.Format(StringDecoder2.ResolveString(1901880397), failureCount)
				+ string.Format(StringDecoder2.ResolveString(1901880412), saveFailureCount)
				+ string.Format(StringDecoder2.ResolveString(1901880423), fileErrorCount);
		}
	}

	
	/// <summary>
	/// The flag is claimed under the lock, the work runs on a pool task, and the finally block
	/// releases the flag whether the query succeeded or threw, so a later call can retry.
	/// </summary>
	private static void StartSync() {
		lock(syncLock) {
			if (syncInProgress) return;
			syncInProgress=true;
		}
		Task.Run(delegate {
			try {
				DateTime authUtc=QueryTimeServers();
				// The server time is paired with the stopwatch value taken right after the reply,
				// so later readings count forward from this moment.
				long elapsedMs=uptimeWatch.ElapsedMilliseconds;
				lock(syncLock) {
					// The gap between the system clock and the server time is only logged when
					// above 5 minutes; the anchor is replaced either way.
					TimeSpan driftMemSync=(DateTime.UtcNow-authUtc).Duration();
					if(driftMemSync.TotalMinutes>5) Trace.WriteLine(StringDecoder2.ResolveString(1901881242)+string.Format(StringDecoder2.ResolveString(1901881277),driftMemSync.TotalMinutes));
					anchorUtc=authUtc;
					anchorElapsedMs=elapsedMs;
					synced=true;
				}
				Interlocked.Increment(ref successCount);
				syncedEvent.Set();
				try {
					// A save failure is counted and logged here without undoing the sync, so
					// synced stays true.
					WriteState();
				} catch(Exception exSave) {
					Interlocked.Increment(ref saveFailureCount);
					Trace.WriteLine(StringDecoder2.ResolveString(1901881319)+exSave.Message);
				}
			} catch(Exception ex) {
				Interlocked.Increment(ref failureCount);
				Trace.WriteLine(StringDecoder2.ResolveString(1901881106)+ex.Message);
			} finally {
				lock(syncLock) syncInProgress=false;
			}
		});
	}

	
	/// <summary>
	/// Tries the servers in order and returns the first valid reply as a Utc-kind value; if every
	/// server fails it throws with the last failure as inner exception.
	/// </summary>
	private static DateTime QueryTimeServers() {
		string[] servers = new string[]{
			StringDecoder2.ResolveString(1901880715),
			StringDecoder2.ResolveString(1901880721),
			StringDecoder2.ResolveString(1901880762)
		};
		Exception lastExc = null;
		foreach(string server in servers) {
			try {
				DateTime dt = QueryServer(server);
				if(dt.Kind==DateTimeKind.Utc) return dt;
				if(dt.Kind==DateTimeKind.Local) return dt.ToUniversalTime();
				return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
			} catch(Exception ex) {
				lastExc=ex;
				continue;
			}
		}
		throw new InvalidOperationException(StringDecoder2.ResolveString(1901880780),lastExc);
	}

	
	private static DateTime QueryServer(string server) {
		byte[] request = new byte[48];
		request[0]=0x1B;
		// The DNS lookup is capped at 2000 ms; a timeout returns null and fails like an empty
		// result.
		IPAddress[] addresses=ResolveHost(server,2000);
		if(addresses==null||addresses.Length==0)
			throw new Exception(StringDecoder2.ResolveString(1901880617)+server+StringDecoder2.ResolveString(1901880626));
		IPAddress ip=addresses.FirstOrDefault(a=>a.AddressFamily==AddressFamily.InterNetwork)??addresses.FirstOrDefault(a=>a.AddressFamily==AddressFamily.InterNetworkV6)??addresses[0];
		IPEndPoint endpoint=new IPEndPoint(ip,123);
		byte[] response;
		using(Socket sock=new Socket(ip.AddressFamily,SocketType.Dgram,ProtocolType.Udp)) {
			sock.SendTimeout=3000;
			sock.ReceiveTimeout=3000;
			// Connecting the UDP socket fixes the peer for Send and Receive, each of which blocks
			// for up to 3000 ms before throwing.
			sock.Connect(endpoint);
			int sent=sock.Send(request);
			if(sent!=48) {
				throw new Exception(string.Format(StringDecoder2.ResolveString(1901880666),sent,48));
			}
			response=new byte[48];
			int got=sock.Receive(response);
			if(got<48) {
				throw new Exception(string.Format(StringDecoder2.ResolveString(1901880703),got,48));
			}
			Buffer.BlockCopy(response,0,request,0,48);
		}
		// The leap indicator is the top two bits and the mode the low three; a reply needs a leap
		// indicator other than 3, mode 4 and stratum 1 to 15.
		byte li=(byte)((request[0]>>6)&0x03);
		byte mode=(byte)(request[0]&0x07);
		byte stratum=request[1];
		if(li==3) {
			throw new Exception(StringDecoder2.ResolveString(1901882001));
		}
		if(mode!=4) {
			throw new Exception(string.Format(StringDecoder2.ResolveString(1901882050),mode));
		}
		if(stratum<1||stratum>15) {
			throw new Exception(string.Format(StringDecoder2.ResolveString(1901881867),stratum));
		}
		if(request.Length<48) {
			throw new Exception(StringDecoder2.ResolveString(1901881892));
		}
		int sec=(request[40]<<24)|(request[41]<<16)|(request[42]<<8)|request[43];
		uint frac=((uint)request[44]<<24)|((uint)request[45]<<16)|((uint)request[46]<<8)|(uint)request[47];
		if(sec==0&&frac==0) {
			throw new Exception(StringDecoder2.ResolveString(1901881962));
		}
		// The uint cast keeps seconds above int.MaxValue positive. The fraction becomes
		// milliseconds as frac*1000/2^32, so a fraction of 0x80000000 adds 500 ms.
		ulong shHigh=((ulong)(uint)sec)*1000UL;
		ulong shLow=(((ulong)frac)*1000UL)>>32;
		ulong millisUint64=shHigh+shLow;
		if(millisUint64>(ulong)long.MaxValue) {
			throw new Exception(StringDecoder2.ResolveString(1901882253));
		}
		DateTime result=new DateTime(1900,1,1,0,0,0,DateTimeKind.Utc).AddMilliseconds((long)millisUint64);
		int year=result.Year;
		if(year<2020||year>2050) {
			throw new Exception(string.Format(StringDecoder2.ResolveString(1901882278),year));
		}
		return result;
	}

	
	/// <summary>
	/// Runs the blocking lookup on a pool task and waits up to timeoutMs. On timeout it returns
	/// null and the lookup keeps running unobserved, while a lookup error is rethrown wrapped with
	/// the host name.
	/// </summary>
	private static IPAddress[] ResolveHost(string hostName, int timeoutMs) {
		IPAddress[] result=null;
		Exception failure=null;
		Task lookupTask=Task.Run(delegate {
			try {
				result=Dns.GetHostAddresses(hostName);
			} catch(Exception ex) {
				failure=ex;
			}
		});
		if(!lookupTask.Wait(timeoutMs)) {
			return null;
		}
		if(failure!=null) {
			throw new Exception(StringDecoder2.ResolveString(1901882333)+hostName,failure);
		}
		return result;
	}

	
	/// <summary>
	/// Reads three pipe-separated fields: a marker, the saved server-based UTC ticks, and the
	/// system UTC ticks at save time. A wrong field count or marker is skipped silently, while a
	/// parse or other error counts a file error and deletes the file.
	/// </summary>
	private static void LoadState() {
		if(string.IsNullOrEmpty(stateFilePath)) return;
		if(!File.Exists(stateFilePath)) return;
		try {
			string content=File.ReadAllText(stateFilePath).Trim();
			string[] parts=content.Split('|');
			if(parts.Length!=3) return;
			if(parts[0]!=StringDecoder2.ResolveString(1901882367)) return;
			long authTicks=long.Parse(parts[1]);
			long saveTicks=long.Parse(parts[2]);
			DateTime authUtc;
			DateTime saveUtc;
			DateTime nowUtc;
			TimeSpan authAge;
			TimeSpan saveAge;
			TimeSpan drift;
			authUtc=new DateTime(authTicks,DateTimeKind.Utc);
			saveUtc=new DateTime(saveTicks,DateTimeKind.Utc);
			nowUtc=DateTime.UtcNow;
			authAge=nowUtc-authUtc;
			if(authAge.Duration()>TimeSpan.FromDays(1825)) return;
			saveAge=nowUtc-saveUtc;
			if(saveAge.Duration()>TimeSpan.FromDays(1825)) return;
			// The anchor advances by the system time passed since the save, clamped at zero: saved
			// server time 12:00:00, written at system 12:00:05 and loaded at 12:10:05, gives
			// 12:10:00.
			drift=nowUtc-saveUtc;
			if(drift.TotalSeconds<0) drift=TimeSpan.Zero;
			lock(syncLock) {
				anchorUtc=authUtc.Add(drift);
				// synced stays false, so this anchor never triggers a timed resync or gets written
				// back.
				anchorElapsedMs=uptimeWatch.ElapsedMilliseconds;
			}
		} catch(Exception ex) {
			Interlocked.Increment(ref fileErrorCount);
			Trace.WriteLine(StringDecoder2.ResolveString(1901882358)+ex.Message);
			try { if(File.Exists(stateFilePath)) File.Delete(stateFilePath); } catch{}
		}
	}

	
	/// <summary>
	/// Returns early until a sync has succeeded. It saves the current clock reading rather than the
	/// raw anchor, with the system time of the save, so LoadState can carry it forward.
	/// </summary>
	private static void WriteState() {
		if(string.IsNullOrEmpty(stateFilePath)) return;
		if(!synced) return;
		try {
			long driftMs;
			DateTime currentAuthUtc;
			lock(syncLock) {
				driftMs=uptimeWatch.ElapsedMilliseconds-anchorElapsedMs;
				if(driftMs<0) driftMs=0;
				currentAuthUtc=anchorUtc.AddMilliseconds(driftMs);
			}
			long authTicksUtc=currentAuthUtc.Ticks;
			long saveTicksUtc=DateTime.UtcNow.Ticks;
			string content=string.Format(StringDecoder2.ResolveString(1901882144),authTicksUtc,saveTicksUtc);
			string tempPath=stateFilePath+StringDecoder2.ResolveString(1901927391);
			// The text goes to a temporary file first and is then swapped in by Replace, or by
			// Move on the first write.
			File.WriteAllText(tempPath,content);
			if(File.Exists(stateFilePath))
				File.Replace(tempPath,stateFilePath,null);
			else
				File.Move(tempPath,stateFilePath);
		} catch(Exception ex) {
			Interlocked.Increment(ref saveFailureCount);
			Trace.WriteLine(StringDecoder2.ResolveString(1901882167)+ex.Message);
			try {
				string tmp=stateFilePath+StringDecoder2.ResolveString(1901927391);
				if(File.Exists(tmp)) File.Delete(tmp);
			} catch (Exception cleanEx) { Trace.WriteLine(StringDecoder2.ResolveString(1901882223) + cleanEx.Message); }
		}
	}

	public static string GetStateFilePath() {
		try {
			// If the install directory lookup throws, the bare file name is used, relative to the
			// working directory.
			return Path.Combine(ProgramHelpers.GetOpenVpnInstallDir(),StringDecoder2.ResolveString(1901881503));
		} catch {
			return StringDecoder2.ResolveString(1901881503);
		}
	}
}
