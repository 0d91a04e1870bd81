using System.Collections.Generic;

/// <summary>
/// The server-list reply as ServerConfigLoader parses it: the relays (GameServers) and the measured
/// links between them (DontPingServers). AppSettings keeps it as JSON.
/// </summary>
public sealed class PackSnapshot
{
	public string AllowAll;

	public List<PackItem> GameServers = new List<PackItem>();

	public List<RelayLinkStats> DontPingServers = new List<RelayLinkStats>();
}

/// <summary>One relay of the server-list reply; the field names are those of the reply's JSON.</summary>
public sealed class PackItem
{
	public int i_code;

	public string r_ip;

	public int r_port;

	public string s_name;

	public string country_code;

	public bool is_block;
}
