/*
 * Keeps the application's settings in one process-wide instance backed by two string-keyed
 * dictionaries. localStore is read and written by LoadStore and SaveStore at a fixed path under
 * the install directory. sharedStore is filled by LoadFromFile and written by SaveSharedStore.
 * Typed getters read a key, turn the stored text into an object, cache it in a field and return
 * that cache on later calls; setters update both the cache and the dictionary, and only some of
 * them write the file. Server lists are AES-encrypted when license activation succeeds and
 * announce changes through SettingChanged, while routing choices live in their own JSON file
 * guarded by routingLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static System.IO.File;

/// <summary>
/// Only one instance exists, because the constructor is private and the static field creates it
/// when the type initializes. Callers reach it through GetInstance. The slot helpers also call
/// GetInstance, which returns this same object.
/// </summary>
public sealed class AppSettings
{
	/// <summary>
	/// Carries the name that OnSettingChanged was given and the diff between the previously cached
	/// server list and the new one. It is raised only when that diff reports changes.
	/// </summary>
	public sealed class SettingChangedEventArgs : EventArgs
	{
		public string SettingName;

		public ServerDiffer.DiffResult SettingResult;
	}

	/// <summary>
	/// Passes through to NtpClock.GetCurrentLocalTime and adds no caching or fallback of its own.
	/// </summary>
	public static class TimeSource
	{
		public static DateTime GetNow()
		{
			return NtpClock.GetCurrentLocalTime();
		}
	}

	/// <summary>
	/// Serialized as a whole into the routing file. Slots 1 and 2 are held twice, in the numbered
	/// fields and in the dictionaries, and GetSlotServerId and GetSlotAppItems fall back to the
	/// numbered fields when a dictionary lacks the slot. Slot 3 lives only in the dictionaries.
	/// </summary>
	private sealed class RoutingState
	{
		private int mode;

		private List<ServerProfile> apps;

		private string slot1ServerId;

		private List<ServerProfile> slot1Apps;

		private string slot2ServerId;

		private List<ServerProfile> slot2Apps;

		private Dictionary<int, string> slotServerIds;

		private Dictionary<int, List<ServerProfile>> slotApps;

		private bool multiHopEnabled;

		/// <summary>
		/// Only Mode and Apps carry explicit JsonProperty names. The other properties are
		/// serialized under their own snake_case names, so renaming any of them changes the file
		/// format and stops existing files from loading those values.
		/// </summary>
		[JsonProperty("mode")]
		public int Mode
		{
			get
			{
				return mode;
			}
			set
			{
				mode = value;
			}
		}

		[JsonProperty("apps")]
		public List<ServerProfile> Apps
		{
			get
			{
				return apps;
			}
			set
			{
				apps = value;
			}
		}

		public string slot1_server_id
		{
			get
			{
				return slot1ServerId;
			}
			set
			{
				slot1ServerId = value;
			}
		}

		public List<ServerProfile> slot1_apps
		{
			get
			{
				return slot1Apps;
			}
			set
			{
				slot1Apps = value;
			}
		}

		public string slot2_server_id
		{
			get
			{
				return slot2ServerId;
			}
			set
			{
				slot2ServerId = value;
			}
		}

		public List<ServerProfile> slot2_apps
		{
			get
			{
				return slot2Apps;
			}
			set
			{
				slot2Apps = value;
			}
		}

		public Dictionary<int, string> slot_server_ids
		{
			get
			{
				return slotServerIds;
			}
			set
			{
				slotServerIds = value;
			}
		}

		public Dictionary<int, List<ServerProfile>> slot_apps
		{
			get
			{
				return slotApps;
			}
			set
			{
				slotApps = value;
			}
		}

		public bool multi_hop_enabled
		{
			get
			{
				return multiHopEnabled;
			}
			set
			{
				multiHopEnabled = value;
			}
		}

		/// <summary>
		/// Gives every collection an empty instance so that a state created from scratch can be
		/// written into at once. A file that stores null for a collection still overwrites it with
		/// null during deserialization, which is why the slot setters check for null before
		/// writing.
		/// </summary>
		public RoutingState()
		{
			Mode = 0;
			Apps = new List<ServerProfile>();
			slot1_server_id = null;
			slot1_apps = new List<ServerProfile>();
			slot2_server_id = null;
			slot2_apps = new List<ServerProfile>();
			slot_server_ids = new Dictionary<int, string>();
			slot_apps = new Dictionary<int, List<ServerProfile>>();
			multi_hop_enabled = false;
		}
	}

	/// <summary>
	/// Cache for the list at slot 4 of GetSlotServers. Null means it has not been read yet, so
	/// GetVpnServers goes to localStore.
	/// </summary>
	private List<ServerEntry2> vpnServers;

	private ServerEntry2 vpnServer;

	/// <summary>
	/// Guards packSnapshot, packSnapshotJson and packSnapshotLoaded. EnsurePackSnapshotLoaded
	/// expects the caller to hold it already. Where both locks are needed, take packLock before
	/// localStoreLock, as SavePackSnapshot does.
	/// </summary>
	private readonly object packLock = new object();

	private PackSnapshot packSnapshot;

	/// <summary>
	/// Holds the JSON of the current snapshot, as last loaded or saved. SavePackSnapshot compares
	/// new text against it to skip storing and writing an unchanged snapshot.
	/// </summary>
	private string packSnapshotJson;

	/// <summary>
	/// Set before the load is attempted, so a missing key, failed activation or unreadable value is
	/// not retried for the rest of the process.
	/// </summary>
	private bool packSnapshotLoaded;

	private static readonly AppSettings instance = new AppSettings();

	/// <summary>
	/// When true, the single-object setters store their JSON through ToProtectedString instead of
	/// as plain text. The matching getters accept either form, so flipping this flag does not make
	/// existing values unreadable.
	/// </summary>
	private static bool protectValues = true;

	private List<ServerEntry2> regionServers;

	private List<ServerEntry2> relayServers;

	private List<ServerEntry2> streamingServers;

	/// <summary>
	/// appList is stored as plain JSON. sortedAppList goes through the protected-string form and is
	/// sorted on every load and save.
	/// </summary>
	private List<ServerProfile> appList;

	private List<ServerProfile> sortedAppList;

	private VpnAccount account;

	private Credentials routingConfig;

	private ServerEntry2 activeServer;

	private ServerEntry2 secondaryServer;

	private ServerEntry2 backupServer;

	private ServerEntry2 premiumServer;

	private ServerProfile storedApp;

	private ServerProfile selectedApp;

	/// <summary>
	/// Holds at most 1024 records, because AddRecentEvent drops the oldest entries before adding a
	/// new one.
	/// </summary>
	private List<EventRecord> recentEvents;

	private Dictionary<string, int> nameCounts;

	public bool autoStartEnabled;

	public bool proxyEnabled;

	/// <summary>
	/// These timestamps start at DateTime.MinValue. Apart from lastSyncTime, which is mirrored into
	/// sharedStore, they live only in memory, so a restart resets them.
	/// </summary>
	public DateTime lastCheckTime = DateTime.MinValue;

	public DateTime lastSyncTime = DateTime.MinValue;

	public DateTime lastUsageTime = DateTime.MinValue;

	public DateTime lastLoginTime = DateTime.MinValue;

	public DateTime lastRenewTime = DateTime.MinValue;

	public DateTime lastStartTime = DateTime.MinValue;

	public DateTime lastStopTime = DateTime.MinValue;

	private DateTime? pauseTime = null;

	private EventHandler<SettingChangedEventArgs> settingChanged;

	/// <summary>
	/// Both stores are public and static. The only code here that takes localStoreLock is
	/// LoadFromFile, SaveToFile, LoadStore, SaveStore and the pack snapshot code; every other
	/// getter and setter reads and writes the dictionaries directly.
	/// </summary>
	public static Dictionary<string, object> sharedStore = new Dictionary<string, object>();

	public static Dictionary<string, object> localStore = new Dictionary<string, object>();

	private static readonly object localStoreLock = new object();

	private static readonly object sharedStoreLock = new object();

	private List<ServerEntry2> namedServers;

	private string namedServersKey;

	private string sessionToken;

	/// <summary>
	/// Once this is true, LoadRoutingStateUnlocked returns routingState without touching the file,
	/// even when that state is null after a missing or unreadable file.
	/// </summary>
	private static bool routingStateLoaded;

	/// <summary>
	/// GetLatency returns double.MinValue until SetLatency is called.
	/// </summary>
	private double latency = double.MinValue;

	/// <summary>
	/// Static lock for routingState, routingStateLoaded and the routing file. Each routing setter
	/// performs its load, change, save and cache steps inside one hold of it, so two setters cannot
	/// interleave their read-modify-write.
	/// </summary>
	private static readonly object routingLock = new object();

	private static RoutingState routingState;

	private AppSettings()
	{
	}

	/// <summary>
	/// Returns the cached list if there is one. Otherwise it reads localStore, decrypts the value
	/// with the license secret and key, sorts it and caches it. The number passed to
	/// ConnectToServer on a bad value is this list's slot in GetSlotServers.
	/// </summary>
	public List<ServerEntry2> GetVpnServers()
	{
		try
		{
			if (vpnServers != null)
			{
				return vpnServers;
			}
			// An empty dictionary is treated as not yet loaded. A store that really has no keys is
			// therefore reread from disk on every such call.
			if (localStore == null || localStore.Count == 0)
			{
				LoadStore();
			}
			List<ServerEntry2> list = null;
			if (localStore.ContainsKey(StringDecoder2.ResolveString(1901978097)))
			{
				try
				{
					string text = localStore[StringDecoder2.ResolveString(1901978097)] as string;
					// Without activation there is nothing to decrypt with. The list stays null,
					// and an empty list is cached below.
					if (LicenseValidator2.Activate())
					{
						try
						{
							list = JsonConvert.DeserializeObject<List<ServerEntry2>>(ProgramHelpers.AesDecryptFromBase64(text, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey()));
						}
						catch (Exception)
						{
							localStore.Remove(StringDecoder2.ResolveString(1901978097));
							vpnServers = null;
							// Drops the unreadable entry, which is not saved to disk here, and
							// returns an empty list without caching it. The next call finds no key
							// and caches an empty list instead.
							ProgramHelpers.ConnectToServer(4, true);
							return new List<ServerEntry2>();
						}
					}
				}
				catch (Exception)
				{
				}
			}
			if (list == null)
			{
				list = new List<ServerEntry2>();
			}
			// Sorts with the default comparer of ServerEntry2. SetVpnServers sorts the same way,
			// so a cached list is in that order whichever path filled it.
			list.Sort();
			vpnServers = list;
			return list;
		}
		catch (Exception)
		{
			return new List<ServerEntry2>();
		}
	}

	/// <summary>
	/// Rejects null or empty input by returning false. If something was cached and the diff finds
	/// no changes, it returns true without writing. Because the cache is not loaded first, a call
	/// made before any GetVpnServers always writes, even when the file already holds the same list.
	/// </summary>
	public bool SetVpnServers(List<ServerEntry2> servers)
	{
		try
		{
			if (servers == null || servers.Count == 0)
			{
				return false;
			}
			ServerDiffer.DiffResult diff = ServerDiffer.Diff(vpnServers, servers);
			if (vpnServers != null && !diff.HasChanges())
			{
				return true;
			}
			// Sorting happens after the diff, so the diff sees the caller's original order. The
			// caller's list is reordered in place and becomes the cached instance itself.
			servers.Sort();
			string text = JsonConvert.SerializeObject(servers);
			vpnServers = servers;
			string value = text;
			if (LicenseValidator2.Activate())
			{
				value = ProgramHelpers.AesEncryptToBase64(text, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey());
			}
			localStore[StringDecoder2.ResolveString(1901978097)] = value;
			SaveStore();
			// Handlers run on this thread after the store file is written. OnSettingChanged
			// swallows any exception a handler throws.
			OnSettingChanged(StringDecoder2.ResolveString(1901977856), diff);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Single-object getters share one decoding rule. A stored value that starts and ends with the
	/// two marker strings is parsed as JSON directly; anything else first goes through
	/// ToSecureProtectedString and ToPlainString. An empty value returns null and caches nothing.
	/// </summary>
	public ServerEntry2 GetVpnServer()
	{
		try
		{
			if (vpnServer != null)
			{
				return vpnServer;
			}
			if (localStore != null && localStore.ContainsKey(StringDecoder2.ResolveString(1901977886)))
			{
				string text = localStore[StringDecoder2.ResolveString(1901977886)] as string;
				if (string.IsNullOrEmpty(text))
				{
					return null;
				}
				string value = (text.StartsWith(StringDecoder2.ResolveString(1901977894)) && text.EndsWith(StringDecoder2.ResolveString(1901977918))) ? text : ProgramHelpers.ToPlainString(ProgramHelpers.ToSecureProtectedString(text));
				vpnServer = JsonConvert.DeserializeObject<ServerEntry2>(value);
				return vpnServer;
			}
			return null;
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// Caches the server and stores it in protected or plain form according to protectValues. It
	/// does not call SaveStore, so the value reaches disk only with the next call that saves the
	/// store.
	/// </summary>
	public bool SetVpnServer(ServerEntry2 server)
	{
		try
		{
			if (server == null)
			{
				return false;
			}
			string text = JsonConvert.SerializeObject(server);
			vpnServer = server;
			string value = (protectValues ? ProgramHelpers.ToProtectedString(ProgramHelpers.ToSecureString(text)) : text);
			localStore[StringDecoder2.ResolveString(1901977886)] = value;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// EnsurePackSnapshotLoaded puts an empty snapshot in place before reading, so the result is
	/// not null. This returns the cached object itself, and changes the caller makes to it are seen
	/// by later calls.
	/// </summary>
	public PackSnapshot GetPackSnapshot()
	{
		lock (packLock)
		{
			EnsurePackSnapshotLoaded();
			return packSnapshot;
		}
	}

	/// <summary>
	/// Looks up the pack by a linear scan under packLock. It returns false and leaves pack null for
	/// a null server, a missing GameServers list or no match. For example, a server whose mPack is
	/// 7 gets the first item whose i_code is 7.
	/// </summary>
	public bool TryFindPack(ServerEntry2 server, out PackItem pack)
	{
		pack = null;
		if (server == null)
		{
			return false;
		}
		lock (packLock)
		{
			EnsurePackSnapshotLoaded();
			if (packSnapshot == null || packSnapshot.GameServers == null)
			{
				return false;
			}
			int packId = server.mPack;
			List<PackItem> items = packSnapshot.GameServers;
			foreach (PackItem item in items)
			{
				// The first item whose i_code equals the server's mPack wins. Null entries are
				// skipped.
				if (item != null && item.i_code == packId)
				{
					pack = item;
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Compares serialized text rather than objects. A snapshot that serializes to exactly the last
	/// loaded or saved JSON changes nothing and returns true. Otherwise it caches the snapshot,
	/// stores it encrypted (or as plain JSON when activation fails) under localStoreLock, and
	/// writes the store file.
	/// </summary>
	public bool SavePackSnapshot(PackSnapshot snapshot)
	{
		if (snapshot == null)
		{
			return false;
		}
		try
		{
			lock (packLock)
			{
				// Loading first fills packSnapshotJson. Saving an unchanged snapshot right after
				// startup is therefore skipped instead of rewriting the file.
				EnsurePackSnapshotLoaded();
				string text = JsonConvert.SerializeObject(snapshot);
				if (packSnapshotJson != null && packSnapshotJson == text)
				{
					return true;
				}
				packSnapshot = snapshot;
				packSnapshotJson = text;
				string value = text;
				if (LicenseValidator2.Activate())
				{
					value = ProgramHelpers.AesEncryptToBase64(text, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey());
				}
				lock (localStoreLock)
				{
					localStore[StringDecoder2.ResolveString(1901977910)] = value;
				}
				SaveStore();
			}
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// The caller must hold packLock. The body runs once per process. A value that fails to decrypt
	/// is removed from the store in memory. A value that decrypts but fails to parse is left in the
	/// store, and the outer catch keeps the empty snapshot.
	/// </summary>
	private void EnsurePackSnapshotLoaded()
	{
		if (packSnapshotLoaded)
		{
			return;
		}
		packSnapshotLoaded = true;
		packSnapshot = new PackSnapshot();
		try
		{
			string stored;
			lock (localStoreLock)
			{
				if (localStore == null || localStore.Count == 0)
				{
					LoadStore();
				}
				if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901977910)))
				{
					return;
				}
				stored = localStore[StringDecoder2.ResolveString(1901977910)] as string;
			}
			// Stored text is read only when activation succeeds, even if it was saved as plain
			// JSON during a run in which activation failed.
			if (string.IsNullOrEmpty(stored) || !LicenseValidator2.Activate())
			{
				return;
			}
			string json;
			try
			{
				json = ProgramHelpers.AesDecryptFromBase64(stored, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey());
			}
			catch (Exception)
			{
				lock (localStoreLock)
				{
					localStore.Remove(StringDecoder2.ResolveString(1901977910));
				}
				return;
			}
			PackSnapshot snapshot = JsonConvert.DeserializeObject<PackSnapshot>(json);
			if (snapshot != null)
			{
				packSnapshot = snapshot;
				packSnapshotJson = json;
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Adds the handler without a lock. It combines the new handler with a snapshot of the current
	/// delegate and publishes the result with CompareExchange. If another thread changed the field
	/// in between, it retries with the value CompareExchange returned.
	/// </summary>
	public void AddSettingChanged(EventHandler<SettingChangedEventArgs> handler)
	{
		EventHandler<SettingChangedEventArgs> eventHandler = settingChanged;
		EventHandler<SettingChangedEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<SettingChangedEventArgs> value = (EventHandler<SettingChangedEventArgs>)Delegate.Combine(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref settingChanged, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Uses the same retry loop as AddSettingChanged. Removing a handler that was never added
	/// leaves the delegate unchanged, and the loop ends after one pass.
	/// </summary>
	public void RemoveSettingChanged(EventHandler<SettingChangedEventArgs> handler)
	{
		EventHandler<SettingChangedEventArgs> eventHandler = settingChanged;
		EventHandler<SettingChangedEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<SettingChangedEventArgs> value = (EventHandler<SettingChangedEventArgs>)Delegate.Remove(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref settingChanged, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// The ?. operator reads the field once, so a concurrent removal cannot null it between the
	/// check and the call. An exception from one handler is swallowed and also stops the handlers
	/// after it in the invocation list.
	/// </summary>
	private void OnSettingChanged(string settingName, ServerDiffer.DiffResult diff)
	{
		if (diff == null || !diff.HasChanges())
		{
			return;
		}
		try
		{
			settingChanged?.Invoke(this, new SettingChangedEventArgs
			{
				SettingName = settingName,
				SettingResult = diff
			});
		}
		catch (Exception)
		{
		}
	}

	public static AppSettings GetInstance()
	{
		return instance;
	}

	/// <summary>
	/// Parses the text twice, so sharedStore and localStore become separate dictionaries with the
	/// same starting contents, and a write to one does not appear in the other. Any failure,
	/// including a missing file, leaves both stores unchanged. Cached fields are not cleared, so
	/// getters keep returning values read earlier.
	/// </summary>
	public void LoadFromFile(string path)
	{
		try
		{
			string text = ReadAllText(path);
			lock (localStoreLock)
			{
				sharedStore = JsonConvert.DeserializeObject<Dictionary<string, object>>(text);
				localStore = JsonConvert.DeserializeObject<Dictionary<string, object>>(text);
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Serializes localStore under its lock, then writes outside it. The hidden flag chooses
	/// WriteHiddenFile over File.WriteAllText. Errors are ignored, so callers cannot tell whether
	/// the file was written.
	/// </summary>
	public void SaveToFile(string path, bool hidden)
	{
		try
		{
			string value;
			lock (localStoreLock)
			{
				value = JsonConvert.SerializeObject(localStore);
			}
			if (hidden)
			{
				ProgramHelpers.WriteHiddenFile(path, value);
			}
			else
			{
				WriteAllText(path, value);
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Serializes and writes while holding sharedStoreLock. Setters that put values into
	/// sharedStore need this call, or a caller that writes it, for those values to reach disk.
	/// </summary>
	public void SaveSharedStore(string path)
	{
		try
		{
			lock (sharedStoreLock)
			{
				string contents = JsonConvert.SerializeObject(sharedStore);
				WriteAllText(path, contents);
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Replaces only the cached field and leaves the stored value unchanged. After a restart,
	/// GetAccount reads whatever was last saved.
	/// </summary>
	public void SetAccountCache(VpnAccount value)
	{
		account = value;
	}

	/// <summary>
	/// Returns the cached account first. A value placed into localStore by other code is not seen
	/// while an account is cached. A null localStore throws inside the try block and is reported as
	/// null.
	/// </summary>
	public VpnAccount GetAccount()
	{
		try
		{
			if (account != null)
			{
				return account;
			}
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901977920)))
			{
				return null;
			}
			string value = string.Empty;
			string text = localStore[StringDecoder2.ResolveString(1901977920)] as string;
			value = ((text.StartsWith(StringDecoder2.ResolveString(1901977894)) && text.EndsWith(StringDecoder2.ResolveString(1901977918))) ? text : ProgramHelpers.ToPlainString(ProgramHelpers.ToSecureProtectedString(text)));
			account = JsonConvert.DeserializeObject<VpnAccount>(value);
			return account;
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// Caches the account and stores it in protected or plain form, but only in memory; it reaches
	/// disk with the next SaveStore.
	/// </summary>
	public bool SaveAccount(VpnAccount value)
	{
		try
		{
			if (value == null)
			{
				return false;
			}
			string text = JsonConvert.SerializeObject(value);
			account = value;
			string stored = (protectValues ? ProgramHelpers.ToProtectedString(ProgramHelpers.ToSecureString(text)) : text);
			localStore[StringDecoder2.ResolveString(1901977920)] = stored;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Keeps the key but stores empty text in it instead of removing it. The change stays in memory
	/// until the next SaveStore.
	/// </summary>
	public bool ClearAccount()
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901977920)] = string.Empty;
			account = null;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Unlike the other cached getters, this checks for the key before the cache. Once the key
	/// disappears, for example after LoadStore replaces the store with one lacking it, null is
	/// returned even if a config is still cached.
	/// </summary>
	public Credentials GetRoutingConfig()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901977937)))
			{
				return null;
			}
			if (routingConfig != null)
			{
				return routingConfig;
			}
			string text = localStore[StringDecoder2.ResolveString(1901977937)] as string;
			string value = string.Empty;
			value = ((text.StartsWith(StringDecoder2.ResolveString(1901977894)) && text.EndsWith(StringDecoder2.ResolveString(1901977918))) ? text : ProgramHelpers.ToPlainString(ProgramHelpers.ToSecureProtectedString(text)));
			routingConfig = JsonConvert.DeserializeObject<Credentials>(value);
			return routingConfig;
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// Caches the value and stores it protected or plain according to protectValues. It does not
	/// save the store file.
	/// </summary>
	public bool SaveRoutingConfig(Credentials value)
	{
		try
		{
			if (value == null)
			{
				return false;
			}
			string text = JsonConvert.SerializeObject(value);
			routingConfig = value;
			string stored = (protectValues ? ProgramHelpers.ToProtectedString(ProgramHelpers.ToSecureString(text)) : text);
			localStore[StringDecoder2.ResolveString(1901977937)] = stored;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Follows the same steps as GetVpnServers for the list at slot 0. A value that fails to
	/// decrypt or parse is removed, and ConnectToServer is called with 0.
	/// </summary>
	public List<ServerEntry2> GetRegionServers()
	{
		try
		{
			if (regionServers != null)
			{
				return regionServers;
			}
			if (localStore == null || localStore.Count == 0)
			{
				LoadStore();
			}
			List<ServerEntry2> list = null;
			if (localStore.ContainsKey(StringDecoder2.ResolveString(1901977952)))
			{
				try
				{
					string text = localStore[StringDecoder2.ResolveString(1901977952)] as string;
					if (LicenseValidator2.Activate())
					{
						try
						{
							list = JsonConvert.DeserializeObject<List<ServerEntry2>>(ProgramHelpers.AesDecryptFromBase64(text, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey()));
						}
						catch (Exception)
						{
							localStore.Remove(StringDecoder2.ResolveString(1901977952));
							regionServers = null;
							ProgramHelpers.ConnectToServer(0, true);
							return new List<ServerEntry2>();
						}
					}
				}
				catch (Exception)
				{
				}
			}
			if (list == null)
			{
				list = new List<ServerEntry2>();
			}
			list.Sort();
			regionServers = list;
			return list;
		}
		catch (Exception)
		{
			return new List<ServerEntry2>();
		}
	}

	/// <summary>
	/// Follows the same steps as GetVpnServers for the list at slot 1. A value that cannot be
	/// decrypted or parsed leads to ConnectToServer with 1.
	/// </summary>
	public List<ServerEntry2> GetRelayServers()
	{
		try
		{
			if (relayServers != null)
			{
				return relayServers;
			}
			if (localStore == null || localStore.Count == 0)
			{
				LoadStore();
			}
			List<ServerEntry2> list = null;
			if (localStore.ContainsKey(StringDecoder2.ResolveString(1901977975)))
			{
				try
				{
					string text = localStore[StringDecoder2.ResolveString(1901977975)] as string;
					if (LicenseValidator2.Activate())
					{
						try
						{
							list = JsonConvert.DeserializeObject<List<ServerEntry2>>(ProgramHelpers.AesDecryptFromBase64(text, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey()));
						}
						catch (Exception)
						{
							localStore.Remove(StringDecoder2.ResolveString(1901977975));
							relayServers = null;
							ProgramHelpers.ConnectToServer(1, true);
							return new List<ServerEntry2>();
						}
					}
				}
				catch (Exception)
				{
				}
			}
			if (list == null)
			{
				list = new List<ServerEntry2>();
			}
			list.Sort();
			relayServers = list;
			return list;
		}
		catch (Exception)
		{
			return new List<ServerEntry2>();
		}
	}

	/// <summary>
	/// Follows the same rules as SetVpnServers: it rejects empty input, skips unchanged lists once
	/// something is cached, sorts the caller's list in place, encrypts when activated, writes the
	/// file and raises SettingChanged.
	/// </summary>
	public bool SetRegionServers(List<ServerEntry2> servers)
	{
		try
		{
			if (servers == null || servers.Count == 0)
			{
				return false;
			}
			ServerDiffer.DiffResult diff = ServerDiffer.Diff(regionServers, servers);
			if (regionServers != null && !diff.HasChanges())
			{
				return true;
			}
			servers.Sort();
			string text = JsonConvert.SerializeObject(servers);
			regionServers = servers;
			string value = text;
			if (LicenseValidator2.Activate())
			{
				value = ProgramHelpers.AesEncryptToBase64(text, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey());
			}
			localStore[StringDecoder2.ResolveString(1901977952)] = value;
			SaveStore();
			OnSettingChanged(StringDecoder2.ResolveString(1901979269), diff);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Follows the same rules as SetVpnServers, applied to the relay cache and its key.
	/// </summary>
	public bool SetRelayServers(List<ServerEntry2> servers)
	{
		try
		{
			if (servers == null || servers.Count == 0)
			{
				return false;
			}
			ServerDiffer.DiffResult diff = ServerDiffer.Diff(relayServers, servers);
			if (relayServers != null && !diff.HasChanges())
			{
				return true;
			}
			servers.Sort();
			string text = JsonConvert.SerializeObject(servers);
			relayServers = servers;
			string value = text;
			if (LicenseValidator2.Activate())
			{
				value = ProgramHelpers.AesEncryptToBase64(text, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey());
			}
			localStore[StringDecoder2.ResolveString(1901977975)] = value;
			SaveStore();
			OnSettingChanged(StringDecoder2.ResolveString(1901979283), diff);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Follows the same steps as GetVpnServers for the list at slot 3. A value that cannot be
	/// decrypted or parsed leads to ConnectToServer with 3.
	/// </summary>
	public List<ServerEntry2> GetStreamingServers()
	{
		try
		{
			if (streamingServers != null)
			{
				return streamingServers;
			}
			if (localStore == null || localStore.Count == 0)
			{
				LoadStore();
			}
			List<ServerEntry2> list = null;
			if (localStore.ContainsKey(StringDecoder2.ResolveString(1901979297)))
			{
				try
				{
					string text = localStore[StringDecoder2.ResolveString(1901979297)] as string;
					if (LicenseValidator2.Activate())
					{
						try
						{
							list = JsonConvert.DeserializeObject<List<ServerEntry2>>(ProgramHelpers.AesDecryptFromBase64(text, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey()));
						}
						catch (Exception)
						{
							localStore.Remove(StringDecoder2.ResolveString(1901979297));
							streamingServers = null;
							ProgramHelpers.ConnectToServer(3, true);
							return new List<ServerEntry2>();
						}
					}
				}
				catch (Exception)
				{
				}
			}
			if (list == null)
			{
				list = new List<ServerEntry2>();
			}
			list.Sort();
			streamingServers = list;
			return list;
		}
		catch (Exception)
		{
			return new List<ServerEntry2>();
		}
	}

	/// <summary>
	/// Follows the same rules as SetVpnServers, applied to the streaming cache and its key.
	/// </summary>
	public bool SetStreamingServers(List<ServerEntry2> servers)
	{
		try
		{
			if (servers == null || servers.Count == 0)
			{
				return false;
			}
			ServerDiffer.DiffResult diff = ServerDiffer.Diff(streamingServers, servers);
			if (streamingServers != null && !diff.HasChanges())
			{
				return true;
			}
			servers.Sort();
			string text = JsonConvert.SerializeObject(servers);
			streamingServers = servers;
			string value = text;
			if (LicenseValidator2.Activate())
			{
				value = ProgramHelpers.AesEncryptToBase64(text, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey());
			}
			localStore[StringDecoder2.ResolveString(1901979297)] = value;
			SaveStore();
			OnSettingChanged(StringDecoder2.ResolveString(1901979313), diff);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Falls back to a built-in default when the key is missing, holds a non-string, or holds blank
	/// text. Since SetLoginName stores null as empty text, a null name reads back as that default.
	/// </summary>
	public string GetLoginName()
	{
		try
		{
			if (localStore != null && localStore.ContainsKey(StringDecoder2.ResolveString(1901979336)))
			{
				string text = localStore[StringDecoder2.ResolveString(1901979336)] as string;
				if (!string.IsNullOrWhiteSpace(text))
				{
					return text;
				}
			}
		}
		catch (Exception)
		{
		}
		return StringDecoder2.ResolveString(1901979347);
	}

	/// <summary>
	/// Saves the store file at once, unlike most string setters here.
	/// </summary>
	public bool SetLoginName(string value)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901979336)] = value ?? string.Empty;
			SaveStore();
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public string GetDeviceName()
	{
		try
		{
			if (localStore != null && localStore.ContainsKey(StringDecoder2.ResolveString(1901979365)))
			{
				string text = localStore[StringDecoder2.ResolveString(1901979365)] as string;
				if (!string.IsNullOrWhiteSpace(text))
				{
					return text;
				}
			}
		}
		catch (Exception)
		{
		}
		return StringDecoder2.ResolveString(1901979376);
	}

	public bool SetDeviceName(string value)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901979365)] = value ?? string.Empty;
			SaveStore();
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Accepts an int placed in memory by other code, or a string as SetLocalPort writes it. A
	/// whole number that Json.NET reads from the file arrives as long, matches neither test, and
	/// yields 1420.
	/// </summary>
	public int GetLocalPort()
	{
		try
		{
			if (localStore != null && localStore.ContainsKey(StringDecoder2.ResolveString(1901979161)))
			{
				object obj = localStore[StringDecoder2.ResolveString(1901979161)];
				if (obj is int num)
				{
					return num;
				}
				if (obj is string s && int.TryParse(s, out var result))
				{
					return result;
				}
			}
		}
		catch (Exception)
		{
		}
		return 1420;
	}

	public bool SetLocalPort(int value)
	{
		try
		{
			// Out-of-range values are replaced rather than rejected. For example, 500 or 9001
			// stores 1420, while 576 and 9000 are kept as given.
			if (value < 576 || value > 9000)
			{
				value = 1420;
			}
			localStore[StringDecoder2.ResolveString(1901979161)] = value.ToString();
			SaveStore();
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Uses the same int-or-string reading as GetLocalPort, with 25 as the fallback when the key is
	/// missing or unreadable.
	/// </summary>
	public int GetDelaySeconds()
	{
		try
		{
			if (localStore != null && localStore.ContainsKey(StringDecoder2.ResolveString(1901979156)))
			{
				object obj = localStore[StringDecoder2.ResolveString(1901979156)];
				if (obj is int num)
				{
					return num;
				}
				if (obj is string s && int.TryParse(s, out var result))
				{
					return result;
				}
			}
		}
		catch (Exception)
		{
		}
		return 25;
	}

	public bool SetDelaySeconds(int value)
	{
		try
		{
			// The limits are inclusive. For example, -1 or 601 stores 25, while 0 and 600 are
			// kept.
			if (value < 0 || value > 600)
			{
				value = 25;
			}
			localStore[StringDecoder2.ResolveString(1901979156)] = value.ToString();
			SaveStore();
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Requires both username and password to be non-null and non-empty. Text made only of
	/// whitespace counts as present.
	/// </summary>
	public bool HasCredentials()
	{
		VpnAccount currentAccount = GetAccount();
		if (currentAccount != null && currentAccount.username != null && currentAccount.username.Length > 0 && currentAccount.password != null && currentAccount.password.Length > 0)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns 0 without complete credentials. With Vip equal to 1, it returns 3 when Game is also
	/// 1 and 2 otherwise. Without Vip, Game equal to 1 gives 0. Otherwise enddate decides: one
	/// special value gives 1, and any other value is parsed with a fixed format and the current
	/// culture.
	/// </summary>
	public int GetAccountStatus(VpnAccount value)
	{
		int result = 0;
		if (value == null || value.username == null || value.username.Length == 0 || value.password == null || value.password.Length == 0)
		{
			return 0;
		}
		string text = value.enddate;
		// Vip is checked before Game, so a Game value of 1 yields 0 only for accounts without Vip.
		if (value.Vip == 1)
		{
			result = ((value.Game == 1) ? 3 : 2);
		}
		else if (value.Game == 1)
		{
			result = 0;
		}
		else
		{
			try
			{
				// A null enddate throws a NullReferenceException on this call, and the catch turns
				// it into 0, the same result as text that does not match the format.
				if (text.Equals(StringDecoder2.ResolveString(1901979193)))
				{
					result = 1;
				}
				else if (NtpClock.GetCurrentLocalTime().CompareTo(DateTime.ParseExact(text, StringDecoder2.ResolveString(1901979208), null)) > 0)
				{
					// CompareTo is positive only when the current NTP-based time is after the end
					// date, which gives 0. The exact same instant still gives 1. For example, an
					// end date one day ahead gives 1, and one day behind gives 0.
					result = 0;
				}
				else
				{
					result = 1;
				}
			}
			catch (Exception)
			{
				result = 0;
			}
		}
		return result;
	}

	/// <summary>
	/// Uses the shared marker rule but, unlike GetVpnServer and GetPremiumServer, does not check
	/// for empty text first. Any failure while decoding, including a null localStore, returns null.
	/// </summary>
	public ServerEntry2 GetActiveServer()
	{
		try
		{
			if (activeServer != null)
			{
				return activeServer;
			}
			if (localStore.ContainsKey(StringDecoder2.ResolveString(1901979231)))
			{
				string text = localStore[StringDecoder2.ResolveString(1901979231)] as string;
				string value = string.Empty;
				value = ((text.StartsWith(StringDecoder2.ResolveString(1901977894)) && text.EndsWith(StringDecoder2.ResolveString(1901977918))) ? text : ProgramHelpers.ToPlainString(ProgramHelpers.ToSecureProtectedString(text)));
				activeServer = JsonConvert.DeserializeObject<ServerEntry2>(value);
				return activeServer;
			}
			return null;
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// Caches the server and stores it protected or plain, in memory only. It is the slot 0 server
	/// for SetSlotServer.
	/// </summary>
	public bool SetActiveServer(ServerEntry2 server)
	{
		try
		{
			if (server == null)
			{
				return false;
			}
			string text = JsonConvert.SerializeObject(server);
			activeServer = server;
			string value = (protectValues ? ProgramHelpers.ToProtectedString(ProgramHelpers.ToSecureString(text)) : text);
			localStore[StringDecoder2.ResolveString(1901979231)] = value;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Uses the same decoding as GetActiveServer for the slot 1 server.
	/// </summary>
	public ServerEntry2 GetBackupServer()
	{
		try
		{
			if (backupServer != null)
			{
				return backupServer;
			}
			if (localStore.ContainsKey(StringDecoder2.ResolveString(1901979234)))
			{
				string text = localStore[StringDecoder2.ResolveString(1901979234)] as string;
				string value = string.Empty;
				value = ((text.StartsWith(StringDecoder2.ResolveString(1901977894)) && text.EndsWith(StringDecoder2.ResolveString(1901977918))) ? text : ProgramHelpers.ToPlainString(ProgramHelpers.ToSecureProtectedString(text)));
				backupServer = JsonConvert.DeserializeObject<ServerEntry2>(value);
				return backupServer;
			}
			return null;
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// Caches the backup server and stores it protected or plain. It does not save the store file.
	/// </summary>
	public bool SetBackupServer(ServerEntry2 server)
	{
		try
		{
			if (server == null)
			{
				return false;
			}
			string text = JsonConvert.SerializeObject(server);
			backupServer = server;
			string value = (protectValues ? ProgramHelpers.ToProtectedString(ProgramHelpers.ToSecureString(text)) : text);
			localStore[StringDecoder2.ResolveString(1901979234)] = value;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// The slot 3 server. An empty stored value returns null before any decoding is attempted.
	/// </summary>
	public ServerEntry2 GetPremiumServer()
	{
		try
		{
			if (premiumServer != null)
			{
				return premiumServer;
			}
			if (localStore != null && localStore.ContainsKey(StringDecoder2.ResolveString(1901979529)))
			{
				string text = localStore[StringDecoder2.ResolveString(1901979529)] as string;
				if (string.IsNullOrEmpty(text))
				{
					return null;
				}
				string value = (text.StartsWith(StringDecoder2.ResolveString(1901977894)) && text.EndsWith(StringDecoder2.ResolveString(1901977918))) ? text : ProgramHelpers.ToPlainString(ProgramHelpers.ToSecureProtectedString(text));
				premiumServer = JsonConvert.DeserializeObject<ServerEntry2>(value);
				return premiumServer;
			}
			return null;
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// Caches and stores the premium server in memory. The next SaveStore from any setter persists
	/// it.
	/// </summary>
	public bool SetPremiumServer(ServerEntry2 server)
	{
		try
		{
			if (server == null)
			{
				return false;
			}
			string text = JsonConvert.SerializeObject(server);
			premiumServer = server;
			string value = (protectValues ? ProgramHelpers.ToProtectedString(ProgramHelpers.ToSecureString(text)) : text);
			localStore[StringDecoder2.ResolveString(1901979529)] = value;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Convert.ToInt32 on a null string returns 0, so a value that is not a string also reads as 0.
	/// Text that is not a number throws, which also gives 0.
	/// </summary>
	public int GetMaxConnections()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901979538)))
			{
				return 0;
			}
			return Convert.ToInt32(localStore[StringDecoder2.ResolveString(1901979538)] as string);
		}
		catch (Exception)
		{
			return 0;
		}
	}

	/// <summary>
	/// Stored as text so the getter's string cast matches. It does not save the store file.
	/// </summary>
	public bool SetMaxConnections(int value)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901979538)] = Convert.ToString(value);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Uses the same string-to-int reading as GetMaxConnections; a missing, non-string or
	/// non-numeric value gives 0.
	/// </summary>
	public int GetConnectCount()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901979578)))
			{
				return 0;
			}
			return Convert.ToInt32(localStore[StringDecoder2.ResolveString(1901979578)] as string);
		}
		catch (Exception)
		{
			return 0;
		}
	}

	public bool SetConnectCount(int value)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901979578)] = Convert.ToString(value);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// The default is returned only when the key is missing. A key holding null or a non-string
	/// returns null instead of the default.
	/// </summary>
	public string GetLanguage()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901979587)))
			{
				return StringDecoder2.ResolveString(1901979600);
			}
			return localStore[StringDecoder2.ResolveString(1901979587)] as string;
		}
		catch (Exception)
		{
			return StringDecoder2.ResolveString(1901979600);
		}
	}

	public bool SetLanguage(string value)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901979587)] = value;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Convert.ToBoolean on a null string returns false. Text other than a case-insensitive true or
	/// false throws, and the catch reads it as false.
	/// </summary>
	public bool GetAutoConnect()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901979631)))
			{
				return false;
			}
			return Convert.ToBoolean(localStore[StringDecoder2.ResolveString(1901979631)] as string);
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Saves the store file at once, unlike SetShowTips and SetStartWithSystem, which change memory
	/// only.
	/// </summary>
	public bool SetAutoConnect(bool value)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901979631)] = Convert.ToString(value);
			SaveStore();
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public bool GetShowTips()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901979635)))
			{
				return false;
			}
			return Convert.ToBoolean(localStore[StringDecoder2.ResolveString(1901979635)] as string);
		}
		catch (Exception)
		{
			return false;
		}
	}

	public bool SetShowTips(bool value)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901979635)] = Convert.ToString(value);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public bool GetStartWithSystem()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901979394)))
			{
				return false;
			}
			return Convert.ToBoolean(localStore[StringDecoder2.ResolveString(1901979394)] as string);
		}
		catch (Exception)
		{
			return false;
		}
	}

	public bool SetStartWithSystem(bool value)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901979394)] = Convert.ToString(value);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Like GetLanguage, it returns string.Empty only for a missing key; a stored null or
	/// non-string returns null.
	/// </summary>
	public string GetProxyHost()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901979435)))
			{
				return string.Empty;
			}
			return localStore[StringDecoder2.ResolveString(1901979435)] as string;
		}
		catch (Exception)
		{
			return string.Empty;
		}
	}

	public bool SetProxyHost(string value)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901979435)] = value;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public string GetProxyUser()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901979451)))
			{
				return string.Empty;
			}
			return localStore[StringDecoder2.ResolveString(1901979451)] as string;
		}
		catch (Exception)
		{
			return string.Empty;
		}
	}

	public bool SetProxyUser(string value)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901979451)] = value;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Reads sharedStore rather than localStore and uses plain JSON with no protection. The value
	/// persists only through SaveSharedStore.
	/// </summary>
	public ServerProfile GetStoredApp()
	{
		try
		{
			if (storedApp != null)
			{
				return storedApp;
			}
			if (!sharedStore.ContainsKey(StringDecoder2.ResolveString(1901979467)))
			{
				return null;
			}
			storedApp = JsonConvert.DeserializeObject<ServerProfile>(sharedStore[StringDecoder2.ResolveString(1901979467)] as string);
			return storedApp;
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// Accepts null. The cache becomes null and the stored text is the JSON null literal, so
	/// GetStoredApp later deserializes it to null.
	/// </summary>
	public bool SetStoredApp(ServerProfile app)
	{
		try
		{
			storedApp = app;
			sharedStore[StringDecoder2.ResolveString(1901979467)] = JsonConvert.SerializeObject(app);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Removes the key from sharedStore in memory; SaveSharedStore must run for the file to lose
	/// it.
	/// </summary>
	public bool ClearStoredApp()
	{
		try
		{
			storedApp = null;
			sharedStore.Remove(StringDecoder2.ResolveString(1901979467));
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Uses the shared marker rule. It is the slot 0 app for GetSlotApp and SetSlotApp.
	/// </summary>
	public ServerProfile GetSelectedApp()
	{
		try
		{
			if (selectedApp != null)
			{
				return selectedApp;
			}
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901979480)))
			{
				return null;
			}
			string text = localStore[StringDecoder2.ResolveString(1901979480)] as string;
			string value = string.Empty;
			value = ((text.StartsWith(StringDecoder2.ResolveString(1901977894)) && text.EndsWith(StringDecoder2.ResolveString(1901977918))) ? text : ProgramHelpers.ToPlainString(ProgramHelpers.ToSecureProtectedString(text)));
			selectedApp = JsonConvert.DeserializeObject<ServerProfile>(value);
			return selectedApp;
		}
		catch (Exception)
		{
			return null;
		}
	}

	public bool SetSelectedApp(ServerProfile app)
	{
		try
		{
			if (app == null)
			{
				return false;
			}
			string text = JsonConvert.SerializeObject(app);
			selectedApp = app;
			string value = (protectValues ? ProgramHelpers.ToProtectedString(ProgramHelpers.ToSecureString(text)) : text);
			localStore[StringDecoder2.ResolveString(1901979480)] = value;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Removes the key entirely, unlike ClearAccount, which stores empty text. Neither change is
	/// saved here.
	/// </summary>
	public bool ClearSelectedApp()
	{
		try
		{
			selectedApp = null;
			localStore.Remove(StringDecoder2.ResolveString(1901979480));
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Only slot 0 is handled here, and other slots return null. The routing slots 1 to 3 go
	/// through GetSlotAppItems instead.
	/// </summary>
	public List<ServerProfile> GetSlotAppList(int slot)
	{
		if (slot == 0)
		{
			return GetSortedAppList();
		}
		return null;
	}

	public void SetSlotAppList(int slot, List<ServerProfile> apps)
	{
		if (slot == 0)
		{
			SetSortedAppList(apps);
		}
	}

	public bool IsUpdateEnabled()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901979491)))
			{
				return false;
			}
			// Uses Convert.ToBoolean on the object rather than a string cast, because
			// SetUpdateEnabled stores a bool. Both a bool and the text true or false convert
			// correctly.
			return Convert.ToBoolean(localStore[StringDecoder2.ResolveString(1901979491)]);
		}
		catch (Exception)
		{
			return false;
		}
	}

	public bool SetUpdateEnabled(bool value)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901979491)] = value;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Returns string.Empty only when the key is missing; a stored non-string returns null.
	/// </summary>
	public string GetCustomerId()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901978762)))
			{
				return string.Empty;
			}
			return localStore[StringDecoder2.ResolveString(1901978762)] as string;
		}
		catch (Exception)
		{
			return string.Empty;
		}
	}

	public bool SetCustomerId(string value)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901978762)] = value;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public DateTime GetLastLoginTime()
	{
		return lastLoginTime;
	}

	public bool SetLastLoginTime(DateTime value)
	{
		lastLoginTime = value;
		return true;
	}

	public DateTime GetLastCheckTime()
	{
		return lastCheckTime;
	}

	public bool SetLastCheckTime(DateTime value)
	{
		lastCheckTime = value;
		return true;
	}

	/// <summary>
	/// DateTime.MinValue means the value is not yet known. In that case the method tries
	/// sharedStore, parsing with RoundtripKind so a stored offset or Z marker keeps its kind, and
	/// caches the result. Missing or unparsable text leaves the value at MinValue.
	/// </summary>
	public DateTime GetLastSyncTime()
	{
		try
		{
			if (lastSyncTime > DateTime.MinValue)
			{
				return lastSyncTime;
			}
			if (sharedStore != null && sharedStore.ContainsKey(StringDecoder2.ResolveString(1901978779)))
			{
				string text = sharedStore[StringDecoder2.ResolveString(1901978779)] as string;
				if (!string.IsNullOrEmpty(text) && DateTime.TryParse(text, null, DateTimeStyles.RoundtripKind, out var result))
				{
					lastSyncTime = result;
					return result;
				}
			}
		}
		catch (Exception)
		{
		}
		return lastSyncTime;
	}

	/// <summary>
	/// Formats with the invariant culture into sharedStore. SaveSharedStore is still needed for the
	/// value to reach disk. Setting MinValue makes the next GetLastSyncTime read the store again.
	/// </summary>
	public bool SetLastSyncTime(DateTime value)
	{
		try
		{
			lastSyncTime = value;
			if (sharedStore != null)
			{
				sharedStore[StringDecoder2.ResolveString(1901978779)] = value.ToString(StringDecoder2.ResolveString(1901978772), CultureInfo.InvariantCulture);
			}
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public void SetLatency(double value)
	{
		latency = value;
	}

	public DateTime GetLastUsageTime()
	{
		return lastUsageTime;
	}

	public bool SetLastUsageTime(DateTime value)
	{
		lastUsageTime = value;
		return true;
	}

	public DateTime GetLastRenewTime()
	{
		return lastRenewTime;
	}

	public bool SetLastRenewTime(DateTime value)
	{
		lastRenewTime = value;
		return true;
	}

	/// <summary>
	/// Returns the raw tick count that SetLastPingTicks wrote. Zero means the value was never set
	/// or could not be read.
	/// </summary>
	public long GetLastPingTicks()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901978796)))
			{
				return 0L;
			}
			return Convert.ToInt64(localStore[StringDecoder2.ResolveString(1901978796)] as string);
		}
		catch (Exception)
		{
			return 0L;
		}
	}

	public bool SetLastPingTicks(DateTime value)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901978796)] = Convert.ToString(value.Ticks);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public double GetLatency()
	{
		return latency;
	}

	public DateTime GetLastStartTime()
	{
		return lastStartTime;
	}

	public bool SetLastStartTime(DateTime value)
	{
		lastStartTime = value;
		return true;
	}

	public DateTime GetLastStopTime()
	{
		return lastStopTime;
	}

	public bool SetLastStopTime(DateTime value)
	{
		lastStopTime = value;
		return true;
	}

	/// <summary>
	/// After ClearRecentEvents, the key holds empty text, which Json.NET deserializes to null. The
	/// method then returns null and the cache stays null.
	/// </summary>
	public List<EventRecord> GetRecentEvents()
	{
		try
		{
			if (recentEvents != null)
			{
				return recentEvents;
			}
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901978800)))
			{
				return null;
			}
			string value = localStore[StringDecoder2.ResolveString(1901978800)] as string;
			recentEvents = JsonConvert.DeserializeObject<List<EventRecord>>(value);
			return recentEvents;
		}
		catch (Exception)
		{
			return null;
		}
	}

	public void ClearRecentEvents()
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901978800)] = string.Empty;
			recentEvents = null;
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Works on the cached list itself, so callers already holding it see the new record. The store
	/// is updated in memory only.
	/// </summary>
	public void AddRecentEvent(EventRecord record)
	{
		try
		{
			if (record == null)
			{
				return;
			}
			List<EventRecord> list = GetRecentEvents();
			if (list == null)
			{
				list = new List<EventRecord>();
			}
			// The cap is 1024. With 1024 records stored, the oldest is removed and the count
			// returns to 1024 after the add.
			while (list.Count >= 1024)
			{
				list.RemoveAt(0);
			}
			list.Add(record);
			localStore[StringDecoder2.ResolveString(1901978800)] = JsonConvert.SerializeObject(list);
			recentEvents = list;
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Reads sharedStore as plain JSON and caches the result. SetNameCounts replaces that cache
	/// with the caller's dictionary.
	/// </summary>
	public Dictionary<string, int> GetNameCounts()
	{
		try
		{
			if (nameCounts != null)
			{
				return nameCounts;
			}
			if (!sharedStore.ContainsKey(StringDecoder2.ResolveString(1901978818)))
			{
				return null;
			}
			string value = sharedStore[StringDecoder2.ResolveString(1901978818)] as string;
			nameCounts = JsonConvert.DeserializeObject<Dictionary<string, int>>(value);
			return nameCounts;
		}
		catch (Exception)
		{
			return null;
		}
	}

	public bool SetNameCounts(Dictionary<string, int> counts)
	{
		try
		{
			nameCounts = counts;
			sharedStore[StringDecoder2.ResolveString(1901978818)] = JsonConvert.SerializeObject(counts);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Has no cache, so each call deserializes a new list. Changes to it have no effect until
	/// SetPendingItems is called.
	/// </summary>
	public List<PendingItem> GetPendingItems()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901978833)))
			{
				return null;
			}
			return JsonConvert.DeserializeObject<List<PendingItem>>(localStore[StringDecoder2.ResolveString(1901978833)] as string);
		}
		catch (Exception)
		{
			return null;
		}
	}

	public bool SetPendingItems(List<PendingItem> items)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901978833)] = JsonConvert.SerializeObject(items);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public string GetDnsAddress()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901978849)))
			{
				return string.Empty;
			}
			return localStore[StringDecoder2.ResolveString(1901978849)] as string;
		}
		catch (Exception)
		{
			return string.Empty;
		}
	}

	public bool SetDnsAddress(string value)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901978849)] = value;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public bool GetUseTcp()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901978871)))
			{
				return false;
			}
			return Convert.ToBoolean(localStore[StringDecoder2.ResolveString(1901978871)] as string);
		}
		catch (Exception)
		{
			return false;
		}
	}

	public bool SetUseTcp(bool value)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901978871)] = Convert.ToString(value);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// A missing key reads as false, but stored text that fails to convert reads as true.
	/// </summary>
	public bool GetUseUdp()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901978624)))
			{
				return false;
			}
			return Convert.ToBoolean(localStore[StringDecoder2.ResolveString(1901978624)] as string);
		}
		catch (Exception)
		{
			return true;
		}
	}

	public bool SetUseUdp(bool value)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901978624)] = Convert.ToString(value);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public List<ServerProfile> GetAppList()
	{
		try
		{
			if (appList != null)
			{
				return appList;
			}
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901978647)))
			{
				return null;
			}
			string value = localStore[StringDecoder2.ResolveString(1901978647)] as string;
			appList = JsonConvert.DeserializeObject<List<ServerProfile>>(value);
			return appList;
		}
		catch (Exception)
		{
			return null;
		}
	}

	public bool SetAppList(List<ServerProfile> apps)
	{
		try
		{
			appList = apps;
			localStore[StringDecoder2.ResolveString(1901978647)] = JsonConvert.SerializeObject(apps);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Removes only the first entry whose id equals the given id. It returns true and rewrites the
	/// stored list even when nothing matched. An entry with a null id throws, and the method
	/// returns false.
	/// </summary>
	public bool RemoveApp(ServerProfile app)
	{
		try
		{
			if (app == null)
			{
				return false;
			}
			if (appList == null)
			{
				return false;
			}
			foreach (ServerProfile item in appList)
			{
				if (item.id.Equals(app.id))
				{
					appList.Remove(item);
					// Leaving the loop right after Remove is required. Continuing a foreach over a
					// list that has just changed throws on the next step.
					break;
				}
			}
			localStore[StringDecoder2.ResolveString(1901978647)] = JsonConvert.SerializeObject(appList);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Uses the shared marker rule, then sorts the loaded list so the cache is in the same order
	/// SetSortedAppList produces.
	/// </summary>
	public List<ServerProfile> GetSortedAppList()
	{
		try
		{
			if (sortedAppList != null)
			{
				return sortedAppList;
			}
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901978656)))
			{
				return null;
			}
			string text = localStore[StringDecoder2.ResolveString(1901978656)] as string;
			string value = string.Empty;
			value = ((text.StartsWith(StringDecoder2.ResolveString(1901977894)) && text.EndsWith(StringDecoder2.ResolveString(1901977918))) ? text : ProgramHelpers.ToPlainString(ProgramHelpers.ToSecureProtectedString(text)));
			sortedAppList = JsonConvert.DeserializeObject<List<ServerProfile>>(value);
			sortedAppList?.Sort();
			return sortedAppList;
		}
		catch (Exception)
		{
			return null;
		}
	}

	public bool SetSortedAppList(List<ServerProfile> apps)
	{
		try
		{
			// A null list throws here and the method returns false. Otherwise the caller's list is
			// sorted in place and becomes the cached instance.
			apps.Sort();
			string text = JsonConvert.SerializeObject(apps);
			sortedAppList = apps;
			string value = (protectValues ? ProgramHelpers.ToProtectedString(ProgramHelpers.ToSecureString(text)) : text);
			localStore[StringDecoder2.ResolveString(1901978656)] = value;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Like GetLanguage, it uses the default only for a missing key.
	/// </summary>
	public string GetHomeRegion()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901978679)))
			{
				return StringDecoder2.ResolveString(1901978713);
			}
			return localStore[StringDecoder2.ResolveString(1901978679)] as string;
		}
		catch (Exception)
		{
			return StringDecoder2.ResolveString(1901978713);
		}
	}

	public bool SetHomeRegion(string value)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901978679)] = value;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public List<string> GetBypassList()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901978709)))
			{
				return null;
			}
			return JsonConvert.DeserializeObject<List<string>>(localStore[StringDecoder2.ResolveString(1901978709)] as string);
		}
		catch (Exception)
		{
			return null;
		}
	}

	public bool SetBypassList(List<string> entries)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901978709)] = JsonConvert.SerializeObject(entries);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public List<string> GetAllowList()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901978724)))
			{
				return null;
			}
			return JsonConvert.DeserializeObject<List<string>>(localStore[StringDecoder2.ResolveString(1901978724)] as string);
		}
		catch (Exception)
		{
			return null;
		}
	}

	public bool SetAllowList(List<string> entries)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901978724)] = JsonConvert.SerializeObject(entries);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public ServerProfile GetSlotApp(int slot)
	{
		if (slot == 0)
		{
			return GetInstance().GetSelectedApp();
		}
		return null;
	}

	public void SetSlotApp(int slot, ServerProfile app)
	{
		if (slot == 0)
		{
			GetInstance().SetSelectedApp(app);
		}
	}

	public void ClearSlotApp(int slot)
	{
		if (slot == 0)
		{
			GetInstance().ClearSelectedApp();
		}
	}

	/// <summary>
	/// Slots 0, 1, 3 and 4 map to the active, backup, premium and VPN server; slot 2 and any other
	/// number return null. The same numbers are used by GetSlotServers and passed to
	/// ConnectToServer when a stored list fails to decrypt.
	/// </summary>
	public ServerEntry2 GetSlotServer(int slot)
	{
		switch (slot)
		{
		case 0:
			return GetInstance().GetActiveServer();
		case 1:
			return GetInstance().GetBackupServer();
		case 3:
			return GetInstance().GetPremiumServer();
		case 4:
			return GetInstance().GetVpnServer();
		default:
			return null;
		}
	}

	/// <summary>
	/// Unknown slots are ignored without notice. None of the four setters saves the store file.
	/// </summary>
	public void SetSlotServer(int slot, ServerEntry2 server)
	{
		switch (slot)
		{
		case 0:
			GetInstance().SetActiveServer(server);
			break;
		case 1:
			GetInstance().SetBackupServer(server);
			break;
		case 3:
			GetInstance().SetPremiumServer(server);
			break;
		case 4:
			GetInstance().SetVpnServer(server);
			break;
		}
	}

	/// <summary>
	/// Slot numbers match GetSlotServer; each list getter caches its result and never returns null,
	/// but slot 2 and unknown slots return null here.
	/// </summary>
	public List<ServerEntry2> GetSlotServers(int slot)
	{
		switch (slot)
		{
		case 0:
			return GetInstance().GetRegionServers();
		case 1:
			return GetInstance().GetRelayServers();
		case 3:
			return GetInstance().GetStreamingServers();
		case 4:
			return GetInstance().GetVpnServers();
		default:
			return null;
		}
	}

	/// <summary>
	/// Ignores the boolean each list setter returns, so a caller cannot tell whether an empty list
	/// was rejected.
	/// </summary>
	public void SetSlotServers(int slot, List<ServerEntry2> servers)
	{
		switch (slot)
		{
		case 0:
			GetInstance().SetRegionServers(servers);
			break;
		case 1:
			GetInstance().SetRelayServers(servers);
			break;
		case 3:
			GetInstance().SetStreamingServers(servers);
			break;
		case 4:
			GetInstance().SetVpnServers(servers);
			break;
		}
	}

	public bool GetDebugMode()
	{
		try
		{
			if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901979017)))
			{
				return false;
			}
			return Convert.ToBoolean(localStore[StringDecoder2.ResolveString(1901979017)] as string);
		}
		catch (Exception)
		{
			return false;
		}
	}

	public bool SetDebugMode(bool value)
	{
		try
		{
			localStore[StringDecoder2.ResolveString(1901979017)] = Convert.ToString(value);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Replaces localStore with a new dictionary read from the store file under the install
	/// directory. A missing file, unreadable JSON or a file holding null gives an empty dictionary.
	/// Only the assignment is locked, and cached fields are not reset.
	/// </summary>
	public void LoadStore()
	{
		string text = ProgramHelpers.GetOpenVpnInstallDir() + StringDecoder2.ResolveString(1901979032);
		if (!Exists(text))
		{
			lock (localStoreLock)
			{
				localStore = new Dictionary<string, object>();
				return;
			}
		}
		try
		{
			Dictionary<string, object> dictionary = JsonConvert.DeserializeObject<Dictionary<string, object>>(ReadAllText(text));
			lock (localStoreLock)
			{
				localStore = dictionary ?? new Dictionary<string, object>();
			}
		}
		catch (Exception)
		{
			lock (localStoreLock)
			{
				localStore = new Dictionary<string, object>();
			}
		}
	}

	/// <summary>
	/// Takes a JSON snapshot of localStore under the lock, then writes it outside the lock.
	/// Failures are ignored, so setters that call this still return true when the write failed.
	/// </summary>
	public void SaveStore()
	{
		try
		{
			string text;
			lock (localStoreLock)
			{
				text = JsonConvert.SerializeObject(localStore);
			}
			ProgramHelpers.WriteHiddenFile(ProgramHelpers.GetOpenVpnInstallDir() + StringDecoder2.ResolveString(1901979032), text);
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Reads the same key that SetPauseState writes, and a missing key means true. There is no
	/// catch here, so a null store or a value that cannot convert throws to the caller.
	/// </summary>
	public bool ShouldShowWelcome()
	{
		if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901979053)))
		{
			return true;
		}
		return Convert.ToBoolean(localStore[StringDecoder2.ResolveString(1901979053)]);
	}

	/// <summary>
	/// Storing false records the current NTP-based local time in a companion key, using the same
	/// date format GetAccountStatus parses. Storing true removes that key. Both paths save the
	/// store file at once.
	/// </summary>
	public void SetPauseState(bool value)
	{
		localStore[StringDecoder2.ResolveString(1901979053)] = value;
		if (!value)
		{
			pauseTime = NtpClock.GetCurrentLocalTime();
			localStore[StringDecoder2.ResolveString(1901979063)] = pauseTime.Value.ToString(StringDecoder2.ResolveString(1901979208));
		}
		else
		{
			pauseTime = null;
			localStore.Remove(StringDecoder2.ResolveString(1901979063));
		}
		SaveStore();
	}

	/// <summary>
	/// Reads the store rather than the pauseTime field. A string or a JValue token is parsed with
	/// the current culture. Any other value, or text that does not parse, returns null.
	/// </summary>
	public DateTime? GetPauseTime()
	{
		if (localStore.TryGetValue(StringDecoder2.ResolveString(1901979063), out var value))
		{
			if (value == null)
			{
				return null;
			}
			string input = value as string;
			if (input == null && value is JValue jValue)
			{
				input = jValue.ToString();
			}
			if (DateTime.TryParse(input, out var result))
			{
				return result;
			}
		}
		return null;
	}

	/// <summary>
	/// Uses the same format key as SetLastSyncTime but the current culture instead of the invariant
	/// one. The store file is saved at once.
	/// </summary>
	public void SetPauseTime(DateTime? value)
	{
		pauseTime = value;
		if (value.HasValue)
		{
			string text = value.Value.ToString(StringDecoder2.ResolveString(1901978772));
			localStore[StringDecoder2.ResolveString(1901979063)] = text;
		}
		else
		{
			localStore.Remove(StringDecoder2.ResolveString(1901979063));
		}
		SaveStore();
	}

	/// <summary>
	/// Only one named list is kept: a new name replaces both the list and the stored name. Null
	/// servers become an empty list. The values go to sharedStore in memory only.
	/// </summary>
	public void SetNamedServers(List<ServerEntry2> servers, string name)
	{
		namedServers = servers ?? new List<ServerEntry2>();
		namedServersKey = name;
		sharedStore[StringDecoder2.ResolveString(1901979093)] = JsonConvert.SerializeObject(namedServers);
		sharedStore[StringDecoder2.ResolveString(1901979130)] = name;
	}

	/// <summary>
	/// Serves the cache when the name matches. Otherwise it reads sharedStore only if the stored
	/// name matches. A different name returns a new empty list and leaves the cache unchanged.
	/// </summary>
	public List<ServerEntry2> GetNamedServers(string name)
	{
		if (namedServers != null && namedServersKey == name)
		{
			return namedServers;
		}
		if (sharedStore.ContainsKey(StringDecoder2.ResolveString(1901979130)) && sharedStore[StringDecoder2.ResolveString(1901979130)] as string == name && sharedStore.ContainsKey(StringDecoder2.ResolveString(1901979093)))
		{
			string text = sharedStore[StringDecoder2.ResolveString(1901979093)] as string;
			if (!string.IsNullOrEmpty(text))
			{
				namedServers = JsonConvert.DeserializeObject<List<ServerEntry2>>(text);
				namedServersKey = name;
				return namedServers;
			}
		}
		return new List<ServerEntry2>();
	}

	/// <summary>
	/// Clears the cached server fields and removes the matching keys from localStore in memory. The
	/// store file keeps those keys until the next SaveStore.
	/// </summary>
	public void ClearServerCaches()
	{
		activeServer = null;
		backupServer = null;
		secondaryServer = null;
		premiumServer = null;
		vpnServer = null;
		localStore.Remove(StringDecoder2.ResolveString(1901979231));
		localStore.Remove(StringDecoder2.ResolveString(1901979234));
		localStore.Remove(StringDecoder2.ResolveString(1901978889));
		localStore.Remove(StringDecoder2.ResolveString(1901979529));
		localStore.Remove(StringDecoder2.ResolveString(1901977886));
	}

	/// <summary>
	/// Once the token is non-null it stays cached. A missing key leaves it null, so each call
	/// checks the store again.
	/// </summary>
	public string GetSessionToken()
	{
		if (sessionToken != null)
		{
			return sessionToken;
		}
		if (localStore.ContainsKey(StringDecoder2.ResolveString(1901978897)))
		{
			sessionToken = localStore[StringDecoder2.ResolveString(1901978897)] as string;
		}
		return sessionToken;
	}

	public void SetSessionToken(string value)
	{
		sessionToken = value;
		localStore[StringDecoder2.ResolveString(1901978897)] = value;
		SaveStore();
	}

	/// <summary>
	/// Defaults to true when the key is missing or its text does not parse. ToString covers both
	/// stored strings and bools, but a stored null throws to the caller.
	/// </summary>
	public bool GetVerboseLogging()
	{
		if (!localStore.ContainsKey(StringDecoder2.ResolveString(1901978919)))
		{
			return true;
		}
		bool result;
		return bool.TryParse(localStore[StringDecoder2.ResolveString(1901978919)].ToString(), out result) ? result : true;
	}

	public void SetVerboseLogging(bool value)
	{
		localStore[StringDecoder2.ResolveString(1901978919)] = value.ToString();
		SaveStore();
	}

	/// <summary>
	/// Performs one SNTP query to UDP port 123 on the host's first IPv4 address and reads the
	/// server's transmit timestamp. Any failure, including DNS errors and timeouts, returns the
	/// local DateTime.Now instead.
	/// </summary>
	public static DateTime GetNetworkTime(string host)
	{
		byte[] buffer;
		DateTime result;
		try
		{
			buffer = new byte[48];
			// The value 27 is the SNTP client header byte 0x1B: leap indicator 0, version 3 and
			// mode 3. The rest of the 48-byte request stays zero.
			buffer[0] = 27;
			// Array.Find returns null when the host has no IPv4 address. The IPEndPoint
			// constructor then throws, and the catch supplies DateTime.Now.
			IPEndPoint remoteEP = new IPEndPoint(Array.Find(Dns.GetHostEntry(host).AddressList, a => a.AddressFamily == AddressFamily.InterNetwork), 123);
			using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
			{
				socket.Connect(remoteEP);
				socket.Send(buffer);
				// The timeout is set after Send but before Receive, which is the only call it
				// affects. No reply within 3000 ms throws and falls back to the local clock.
				socket.ReceiveTimeout = 3000;
				socket.Receive(buffer);
			}
			// NTP timestamps are big-endian, so the bytes at offsets 40 to 43 (seconds) and 44 to
			// 47 (fraction) are reversed before BitConverter reads them on a little-endian
			// machine.
			ulong seconds = BitConverter.ToUInt32(buffer.Skip(40).Take(4).Reverse()
				.ToArray(), 0);
			ulong fraction = BitConverter.ToUInt32(buffer.Skip(44).Take(4).Reverse()
				.ToArray(), 0);
			// The fraction counts units of 2 to the power of -32 seconds. Multiplying by 1000 and
			// then dividing by 2 to the power of 32 gives milliseconds; for example, a fraction of
			// 2147483648 adds 500 ms. The product stays well within the range of ulong.
			ulong milliseconds = seconds * 1000 + fraction * 1000 / 4294967296uL;
			// This is the NTP epoch. The DateTime has Unspecified kind, which ToLocalTime treats
			// as UTC before converting to local time.
			result = new DateTime(1900, 1, 1);
			result = result.AddMilliseconds((long)milliseconds).ToLocalTime();
		}
		catch
		{
			result = DateTime.Now;
		}
		return result;
	}

	/// <summary>
	/// Returns 0 when there is no routing state or when loading fails.
	/// </summary>
	public int GetRoutingMode()
	{
		try
		{
			RoutingState state = LoadRoutingState();
			return state?.Mode ?? 0;
		}
		catch (Exception)
		{
			return 0;
		}
	}

	/// <summary>
	/// Only 0, 1 and 2 are kept; for example, 3 or -1 is stored as 0. The load, change, save and
	/// cache steps all run under routingLock.
	/// </summary>
	public void SetRoutingMode(int mode)
	{
		if (mode < 0 || mode > 2)
		{
			mode = 0;
		}
		try
		{
			lock (routingLock)
			{
				RoutingState state = LoadRoutingStateUnlocked() ?? new RoutingState();
				state.Mode = mode;
				// The file is written before the cache is updated. SaveRoutingState swallows
				// errors, so the cache can hold a value the file lacks.
				SaveRoutingState(state);
				routingState = state;
				routingStateLoaded = true;
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Returns a copy, so callers can change it without affecting the cached state. SetRoutingApps
	/// is the way to store changes.
	/// </summary>
	public List<ServerProfile> GetRoutingApps()
	{
		try
		{
			RoutingState state = LoadRoutingState();
			if (state?.Apps == null)
			{
				return new List<ServerProfile>();
			}
			return new List<ServerProfile>(state.Apps);
		}
		catch (Exception)
		{
			return new List<ServerProfile>();
		}
	}

	public void SetRoutingApps(List<ServerProfile> apps)
	{
		try
		{
			lock (routingLock)
			{
				RoutingState state = LoadRoutingStateUnlocked() ?? new RoutingState();
				// Stores the caller's list instance rather than a copy, so later changes made by
				// the caller show up in the cached state.
				state.Apps = apps ?? new List<ServerProfile>();
				SaveRoutingState(state);
				routingState = state;
				routingStateLoaded = true;
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Returns false both when the flag is unset and when there is no routing state at all.
	/// </summary>
	public bool IsMultiHopEnabled()
	{
		try
		{
			RoutingState state = LoadRoutingState();
			return state != null && state.multi_hop_enabled;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public void SetMultiHopEnabled(bool enabled)
	{
		try
		{
			lock (routingLock)
			{
				RoutingState state = LoadRoutingStateUnlocked() ?? new RoutingState();
				state.multi_hop_enabled = enabled;
				SaveRoutingState(state);
				routingState = state;
				routingStateLoaded = true;
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Valid slots are 1 to 3. The dictionary entry wins, even when it holds null. A slot absent
	/// from the dictionary falls back to slot1_server_id or slot2_server_id, and slot 3 has no
	/// fallback.
	/// </summary>
	public string GetSlotServerId(int slot)
	{
		if (slot < 1 || slot > 3)
		{
			return null;
		}
		try
		{
			RoutingState state = LoadRoutingState();
			if (state == null)
			{
				return null;
			}
			if (state.slot_server_ids != null && state.slot_server_ids.TryGetValue(slot, out var value))
			{
				return value;
			}
			if (slot != 1)
			{
				if (slot == 2)
				{
					return state.slot2_server_id;
				}
				return null;
			}
			return state.slot1_server_id;
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// Empty text is stored as null. Slots 1 and 2 also update their numbered fields, so both forms
	/// stay in step for GetSlotServerId.
	/// </summary>
	public void SetSlotServerId(int slot, string serverId)
	{
		if (slot < 1 || slot > 3)
		{
			return;
		}
		try
		{
			lock (routingLock)
			{
				RoutingState state = LoadRoutingStateUnlocked() ?? new RoutingState();
				string value = (string.IsNullOrEmpty(serverId) ? null : serverId);
				if (state.slot_server_ids == null)
				{
					state.slot_server_ids = new Dictionary<int, string>();
				}
				state.slot_server_ids[slot] = value;
				if (slot == 1)
				{
					state.slot1_server_id = value;
				}
				else if (slot == 2)
				{
					state.slot2_server_id = value;
				}
				SaveRoutingState(state);
				routingState = state;
				routingStateLoaded = true;
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Returns a copy. Unlike GetSlotServerId, a dictionary entry holding null falls through to the
	/// numbered field for slots 1 and 2.
	/// </summary>
	public List<ServerProfile> GetSlotAppItems(int slot)
	{
		if (slot < 1 || slot > 3)
		{
			return new List<ServerProfile>();
		}
		try
		{
			RoutingState state = LoadRoutingState();
			if (state == null)
			{
				return new List<ServerProfile>();
			}
			if (state.slot_apps != null && state.slot_apps.TryGetValue(slot, out var value) && value != null)
			{
				return new List<ServerProfile>(value);
			}
			List<ServerProfile> list = null;
			if (slot == 1)
			{
				list = state.slot1_apps;
			}
			else if (slot == 2)
			{
				list = state.slot2_apps;
			}
			if (list == null)
			{
				return new List<ServerProfile>();
			}
			return new List<ServerProfile>(list);
		}
		catch (Exception)
		{
			return new List<ServerProfile>();
		}
	}

	/// <summary>
	/// Invalid slots are ignored. A null list is stored as an empty one, and the same list instance
	/// is shared by the dictionary and, for slots 1 and 2, the numbered field.
	/// </summary>
	public void SetSlotAppItems(int slot, List<ServerProfile> apps)
	{
		if (slot < 1 || slot > 3)
		{
			return;
		}
		try
		{
			lock (routingLock)
			{
				RoutingState state = LoadRoutingStateUnlocked() ?? new RoutingState();
				List<ServerProfile> list = apps ?? new List<ServerProfile>();
				if (state.slot_apps == null)
				{
					state.slot_apps = new Dictionary<int, List<ServerProfile>>();
				}
				state.slot_apps[slot] = list;
				if (slot == 1)
				{
					state.slot1_apps = list;
				}
				else if (slot == 2)
				{
					state.slot2_apps = list;
				}
				SaveRoutingState(state);
				routingState = state;
				routingStateLoaded = true;
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Uses the install directory when it can be read and is not empty. Otherwise it uses the
	/// application base directory, so the routing file can end up in either place.
	/// </summary>
	private static string GetRoutingFilePath()
	{
		string text = null;
		try
		{
			text = ProgramHelpers.GetOpenVpnInstallDir();
		}
		catch
		{
		}
		if (string.IsNullOrEmpty(text))
		{
			text = AppDomain.CurrentDomain.BaseDirectory;
		}
		return Path.Combine(text, StringDecoder2.ResolveString(1901978928));
	}

	/// <summary>
	/// Locks, then defers to LoadRoutingStateUnlocked. The state it returns is the shared cached
	/// object, which readers use after the lock is released.
	/// </summary>
	private static RoutingState LoadRoutingState()
	{
		lock (routingLock)
		{
			return LoadRoutingStateUnlocked();
		}
	}

	/// <summary>
	/// The caller must hold routingLock. The file is read once per process, and later changes to it
	/// are not seen. A missing or empty file leaves routingState unchanged, an unreadable one sets
	/// it to null, and setters then start from a new RoutingState.
	/// </summary>
	private static RoutingState LoadRoutingStateUnlocked()
	{
		if (routingStateLoaded)
		{
			return routingState;
		}
		try
		{
			string path = GetRoutingFilePath();
			if (Exists(path))
			{
				string text = ReadAllText(path);
				if (!string.IsNullOrEmpty(text))
				{
					routingState = JsonConvert.DeserializeObject<RoutingState>(text);
				}
			}
		}
		catch (Exception)
		{
			routingState = null;
		}
		// Marks the state as loaded even after a failure, so a bad file is not read again until a
		// setter replaces the cache.
		routingStateLoaded = true;
		return routingState;
	}

	/// <summary>
	/// Replaces the whole file with the serialized state. Errors are dropped, and callers update
	/// their cache regardless.
	/// </summary>
	private static void SaveRoutingState(RoutingState state)
	{
		try
		{
			string path = GetRoutingFilePath();
			string contents = JsonConvert.SerializeObject(state);
			WriteAllText(path, contents);
		}
		catch (Exception)
		{
		}
	}
}
