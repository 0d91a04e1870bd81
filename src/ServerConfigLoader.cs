/*
 * Fetches a server list as JSON and parses it into a PackSnapshot of game servers and relay link
 * statistics. The snapshot is stored, and its servers are turned into ServerEntry2 profiles saved
 * through AppSettings. LoadRemoteServers gets the JSON from a POST to an address derived from
 * HostSelector.EndpointUrl4, and ImportServers does the same from a built-in string. PickNodes
 * later reads the stored snapshot back and ranks relay links from a given source to choose server
 * endpoints. Profile countries come from the server name, falling back to the country code, and
 * are normalized through an alias table.
 */
using System;
using System.Collections.Generic;
using System.Threading;

public static class ServerConfigLoader
{
	/// <summary>
	/// Keys match case-insensitively, and several keys may map to one value. NameToTunnelCountry
	/// lowercases its input before the lookup, and a match here takes precedence over the
	/// two-letter truncation.
	/// </summary>
	private static readonly Dictionary<string, string> countryAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		{StringDecoder2.ResolveString(1901976413), StringDecoder2.ResolveString(1901976413)},
		{StringDecoder2.ResolveString(1901955788), StringDecoder2.ResolveString(1901976445)},
		{StringDecoder2.ResolveString(1901955802), StringDecoder2.ResolveString(1901975684)},
		{StringDecoder2.ResolveString(1901955792), StringDecoder2.ResolveString(1901958171)},
		{StringDecoder2.ResolveString(1901955822), StringDecoder2.ResolveString(1901958472)},
		{StringDecoder2.ResolveString(1901955812), StringDecoder2.ResolveString(1901958560)},
		{StringDecoder2.ResolveString(1901955826), StringDecoder2.ResolveString(1901958194)},
		{StringDecoder2.ResolveString(1901955592), StringDecoder2.ResolveString(1901955590)},
		{StringDecoder2.ResolveString(1901955613), StringDecoder2.ResolveString(1901975940)},
		{StringDecoder2.ResolveString(1901955627), StringDecoder2.ResolveString(1901958618)},
		{StringDecoder2.ResolveString(1901955617), StringDecoder2.ResolveString(1901975762)},
		{StringDecoder2.ResolveString(1901955647), StringDecoder2.ResolveString(1901975762)}
	};
	/// <summary>
	/// onComplete is called from the response callback's finally block, including after early
	/// returns for empty or unparsable data. It is also called from the outer catch when starting
	/// the request throws.
	/// </summary>
	public static void LoadRemoteServers(Action onComplete)
	{
		int executed = 0;
		Action finish = () =>
		{
			// Interlocked.Exchange lets only the first caller through, so onComplete runs at most
			// once even if both the callback and the outer catch reach finish. Exceptions thrown
			// by onComplete are swallowed.
			if (Interlocked.Exchange(ref executed, 1) == 0)
			{
				try
				{
					if (onComplete != null)
					{
						onComplete();
					}
				}
				catch
				{
				}
			}
		};
		try
		{
			string text = ServerConfigLoader.ResolveExpectedBasename();
			string text2 = string.Empty;
			new WebRequestClient().StartPost(text, true, text2, new Action<string, bool>((jsonText, usedBypass) =>
			{
				try
				{
					if ((jsonText == null ? 0 : jsonText.Length) == 0)
					{
						return;
					}
					PackSnapshot snapshot = ServerConfigLoader.ParseServerList(jsonText);
					if (snapshot == null)
					{
						return;
					}
					// The snapshot is saved before the profiles are built so PickNodes can read it
					// back later. The stored allow list marks favorites among the new profiles.
					AppSettings.GetInstance().SavePackSnapshot(snapshot);
					List<string> favoriteIds = AppSettings.GetInstance().GetAllowList();
					List<ServerEntry2> accounts = ServerConfigLoader.ToServerProfiles(snapshot, favoriteIds);
					AppSettings.GetInstance().SetVpnServers(accounts);
				}
				catch (Exception)
				{
				}
				finally
				{
					finish();
				}
			}));
		}
		catch (Exception)
		{
			finish();
		}
	}
	/// <summary>
	/// Returns null for empty input or when the top level fails to parse. Entries that fail to
	/// convert are skipped. A game server is kept only with i_code above zero, and a link only when
	/// both relay ids are above zero. An array element that is not an object fails the foreach cast
	/// outside the per-entry try, which makes the whole result null.
	/// </summary>
	public static PackSnapshot ParseServerList(string jsonText)
	{
		PackSnapshot result;
		if (string.IsNullOrEmpty(jsonText))
		{
			result = null;
		}
		else
		{
			try
			{
				Newtonsoft.Json.Linq.JObject @object = Newtonsoft.Json.Linq.JObject.Parse(jsonText);
				PackSnapshot snapshot = new PackSnapshot();
				snapshot.AllowAll = (string)@object[StringDecoder2.ResolveString(1901955638)];
				Newtonsoft.Json.Linq.JArray jArray = @object[StringDecoder2.ResolveString(1901955675)] as Newtonsoft.Json.Linq.JArray;
				if (jArray != null)
				{
					foreach (Newtonsoft.Json.Linq.JObject current in jArray)
					{
						try
						{
							PackItem packItem = current.ToObject<PackItem>();
							if (packItem != null && packItem.i_code > 0)
							{
								snapshot.GameServers.Add(packItem);
							}
						}
						catch (Exception)
						{
						}
					}
				}
				Newtonsoft.Json.Linq.JArray jArray2 = @object[StringDecoder2.ResolveString(1901955670)] as Newtonsoft.Json.Linq.JArray;
				if (jArray2 != null)
				{
					foreach (Newtonsoft.Json.Linq.JObject current2 in jArray2)
					{
						try
						{
							RelayLinkStats linkStats = current2.ToObject<RelayLinkStats>();
							if (linkStats != null && linkStats.SrcRelay > 0 && linkStats.DstRelay > 0)
							{
								snapshot.DontPingServers.Add(linkStats);
							}
						}
						catch
						{
						}
					}
				}
				result = snapshot;
			}
			catch (Exception)
			{
				result = null;
			}
		}
		return result;
	}
	/// <summary>
	/// Returns an empty list when the snapshot or its server list is null. Entries with a
	/// non-positive i_code, an empty address or a port outside 1 to 65535 are dropped, and an
	/// exception on one entry skips only that entry.
	/// </summary>
	public static List<ServerEntry2> ToServerProfiles(PackSnapshot snapshot, List<string> favoriteIds)
	{
		List<ServerEntry2> list = new List<ServerEntry2>();
		if (snapshot == null || snapshot.GameServers == null)
		{
			return list;
		}
		foreach (PackItem current in snapshot.GameServers)
		{
			try
			{
				if (current.i_code <= 0)
				{
					continue;
				}
				if (string.IsNullOrEmpty(current.r_ip) || current.r_port <= 0 || current.r_port > 65535)
				{
					continue;
				}
				ServerEntry2 account = new ServerEntry2();
				// A server without a name gets a fixed prefix followed by its i_code.
				account.mName = ((!string.IsNullOrEmpty(current.s_name)) ? current.s_name : (StringDecoder2.ResolveString(1901955682) + current.i_code));
				account.mAddress = current.r_ip.Trim();
				account.port = 31820;
				account.gateway_ip = current.r_ip.Trim();
				account.mCountry = ServerConfigLoader.NameToTunnelCountry(current.s_name, current.country_code);
				account.mNote = ((current.country_code != null) ? current.country_code : string.Empty);
				account.mPack = current.i_code;
				account.localport = 0;
				account.method = string.Empty;
				account.svNotEncryptSS = string.Empty;
				account.password = string.Empty;
				account.game_only = false;
				// favor is 1 when the allow list contains the name returned by GetName, and 0
				// otherwise; a null list marks nothing.
				account.favor = ((favoriteIds != null && favoriteIds.Contains(account.GetName())) ? 1 : 0);
				account.blocked = current.is_block;
				list.Add(account);
			}
			catch (Exception)
			{
			}
		}
		return list;
	}
	/// <summary>
	/// Runs the same parse, save and conversion steps as the remote callback, using a built-in JSON
	/// string. Exceptions are swallowed, so a failure after SavePackSnapshot leaves the new
	/// snapshot stored without updated profiles.
	/// </summary>
	public static void ImportServers()
	{
		try
		{
			PackSnapshot snapshot = ServerConfigLoader.ParseServerList(StringDecoder2.ResolveString(1901955709));
			if (snapshot == null)
			{
				return;
			}
			AppSettings.GetInstance().SavePackSnapshot(snapshot);
			List<string> favoriteIds = AppSettings.GetInstance().GetAllowList();
			List<ServerEntry2> accounts = ServerConfigLoader.ToServerProfiles(snapshot, favoriteIds);
			AppSettings.GetInstance().SetVpnServers(accounts);
		}
		catch (Exception)
		{
		}
	}
	/// <summary>
	/// Returns an empty array when limit is not positive, or when no stored snapshot has both lists
	/// non-empty.
	/// </summary>
	public static ServerConfigLoader.ServerOption[] PickNodes(byte countryCode, int limit)
	{
		if (limit <= 0)
		{
			return new ServerConfigLoader.ServerOption[0];
		}
		PackSnapshot snapshot = AppSettings.GetInstance().GetPackSnapshot();
		if (snapshot == null || snapshot.DontPingServers == null || snapshot.GameServers == null || snapshot.DontPingServers.Count == 0 || snapshot.GameServers.Count == 0)
		{
			return new ServerConfigLoader.ServerOption[0];
		}
		List<RelayLinkStats> list = new List<RelayLinkStats>();
		foreach (RelayLinkStats current in snapshot.DontPingServers)
		{
			// Keeps links leaving the given source that do not point back to the same id, have a
			// measured RTT and show loss below 50 percent.
			if (current != null && current.SrcRelay == countryCode && current.DstRelay != countryCode && current.RttEwmaMs.HasValue && !(current.LossPct >= 50.0))
			{
				list.Add(current);
			}
		}
		// Sorts by loss ascending, then by RTT. For example, links (loss 0, 80 ms), (0, 40 ms) and
		// (5, 10 ms) end up ordered 40 ms, then 80 ms, then the 5 percent link, because loss is
		// compared first.
		list.Sort((RelayLinkStats a, RelayLinkStats b) =>
		{
			int num = a.LossPct.CompareTo(b.LossPct);
			if (num != 0)
			{
				return num;
			}
			double valueOrDefault = a.RttEwmaMs.GetValueOrDefault(double.MaxValue);
			double valueOrDefault2 = b.RttEwmaMs.GetValueOrDefault(double.MaxValue);
			return valueOrDefault.CompareTo(valueOrDefault2);
		});
		List<ServerConfigLoader.ServerOption> list2 = new List<ServerConfigLoader.ServerOption>(limit);
		using (List<RelayLinkStats>.Enumerator enumerator2 = list.GetEnumerator())
		{
			while (enumerator2.MoveNext())
			{
				RelayLinkStats linkStats = enumerator2.Current;
				// The limit is checked before each candidate, so at most limit options are
				// returned even when more links qualify.
				if (list2.Count >= limit)
				{
					break;
				}
				PackItem packItem = null;
				// The destination relay id is matched to the first game server with the same
				// i_code. A link with no matching server, no address or a non-positive port is
				// skipped and does not count toward the limit.
				foreach (PackItem current2 in snapshot.GameServers)
				{
					if (current2 != null && current2.i_code == linkStats.DstRelay)
					{
						packItem = current2;
						break;
					}
				}
				if (packItem != null && !string.IsNullOrEmpty(packItem.r_ip) && packItem.r_port > 0)
				{
					// Score carries the link's loss and Latency its RTT, so the returned array
					// keeps the order the sort produced.
					list2.Add(new ServerConfigLoader.ServerOption
					{
						GroupId = (byte)packItem.i_code,
						Endpoint = packItem.r_ip + StringDecoder2.ResolveString(1901984026) + 31820.ToString(),
						Score = linkStats.LossPct,
						Latency = linkStats.RttEwmaMs.GetValueOrDefault(0.0)
					});
				}
			}
			return list2.ToArray();
		}
	}
	/// <summary>
	/// If EndpointUrl4 contains a marker string (case-insensitive), everything from the marker
	/// onward is replaced by a fixed suffix. Otherwise the suffix replaces what follows the last
	/// '/', so "h/a/b" becomes "h/a/" plus the suffix. With no slash, or a slash only at index 0,
	/// the suffix is appended to the whole text, and a null URL yields just the suffix.
	/// </summary>
	private static string ResolveExpectedBasename()
	{
		string text = HostSelector.EndpointUrl4 ?? string.Empty;
		int num = text.IndexOf(StringDecoder2.ResolveString(1901955549), StringComparison.OrdinalIgnoreCase);
		string result;
		if (num >= 0)
		{
			result = text.Substring(0, num) + StringDecoder2.ResolveString(1901955564);
			return result;
		}
		int num2 = text.LastIndexOf('/');
		if (num2 > 0)
		{
			result = text.Substring(0, num2 + 1) + StringDecoder2.ResolveString(1901955564);
		}
		else
		{
			result = text + StringDecoder2.ResolveString(1901955564);
		}
		return result;
	}
	/// <summary>
	/// The country is taken from the server name first, and from the country code only when the
	/// name yields nothing. Anything after the first '-' is dropped and the alias table is
	/// consulted; otherwise at most two characters are kept, so "usa", if it is not an alias key,
	/// becomes "us".
	/// </summary>
	private static string NameToTunnelCountry(string managerCountryName, string managerCountryCode)
	{
		string value = ServerConfigLoader.TakeHttpCountryCode(managerCountryName);
		string text;
		if (string.IsNullOrEmpty(value))
		{
			text = (managerCountryCode ?? string.Empty).Trim().ToLowerInvariant();
		}
		else
		{
			text = value;
		}
		if (string.IsNullOrEmpty(text))
		{
			return string.Empty;
		}
		int num = text.IndexOf('-');
		if (num > 0)
		{
			text = text.Substring(0, num);
		}
		text = text.ToLowerInvariant();
		string result;
		if (ServerConfigLoader.countryAliases.TryGetValue(text, out result))
		{
			return result;
		}
		if (text.Length >= 2)
		{
			return text.Substring(0, 2);
		}
		return text;
	}
	/// <summary>
	/// Splits on '-'. If the first part is all digits the second part is returned, otherwise the
	/// first, trimmed and lowercased: "12-de-x" gives "de" and "fr-paris" gives "fr". A name
	/// without '-' is returned whole, and a name starting with '-' yields null.
	/// </summary>
	private static string TakeHttpCountryCode(string serverName)
	{
		if (string.IsNullOrEmpty(serverName))
		{
			return null;
		}
		string[] array = serverName.Split(new char[]
		{
			'-'
		});
		if (array.Length >= 2 && array[0].Length > 0)
		{
			bool flag = true;
			for (int i = 0; i < array[0].Length; i++)
			{
				if (!char.IsDigit(array[0][i]))
				{
					flag = false;
					break;
				}
			}
			return (flag ? array[1] : array[0]).Trim().ToLowerInvariant();
		}
		if (array.Length == 1)
		{
			return array[0].Trim().ToLowerInvariant();
		}
		return null;
	}
	/// <summary>
	/// One ranked result from PickNodes: the server's i_code as a byte, its address with port
	/// 31820, the link's loss as Score and its RTT as Latency.
	/// </summary>
	public sealed class ServerOption
	{
		public byte GroupId;
		public string Endpoint;
		public double Score;
		public double Latency;
	}
}
