/*
 * Holds one server's connection details and defines equality, hashing and sort order over them.
 * Equals and GetHashCode cover the thirteen values the full constructor sets, but not blocked,
 * favor, is_private or method. CompareTo instead orders by favor, then by whether mPack is zero,
 * then by country, then by a name split into a text base and a trailing number. Two entries can
 * therefore compare as 0 while Equals is false, and the reverse.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;

public sealed class ServerEntry2 : System.IEquatable<ServerEntry2>, IComparable<ServerEntry2>
{
    public ServerEntry2() { }

    /// <summary>
    /// Every parameter is stored as given. The remaining properties start at their defaults:
    /// blocked and is_private false, favor 0, method null.
    /// </summary>
    public ServerEntry2(string name, string notEncryptSS, string address, string country, int pack,
        string note, string gatewayIp, int port, int localPort, int protocol, int duration, string password, bool gameOnly)
    {
        mName = name;
        svNotEncryptSS = notEncryptSS;
        mAddress = address;
        mCountry = country;
        mPack = pack;
        mNote = note;
        gateway_ip = gatewayIp;
        this.port = port;
        localport = localPort;
        this.protocol = protocol;
        this.duration = duration;
        this.password = password;
        game_only = gameOnly;
    }

    public string mName { get; set; }
    public string svNotEncryptSS { get; set; }
    public string mAddress { get; set; }
    public string mCountry { get; set; }
    public int mPack { get; set; }
    public string mNote { get; set; }
    public string gateway_ip { get; set; }
    public int port { get; set; }
    public int localport { get; set; }
    public int protocol { get; set; }
    public int duration { get; set; }
    public string password { get; set; }
    /// <summary>
    /// Not part of Equals, GetHashCode or CompareTo, so changing it never moves an entry in a hash
    /// set or a sorted list.
    /// </summary>
    public bool blocked { get; set; } = false;
    /// <summary>
    /// Only CompareTo reads this. A higher value sorts earlier.
    /// </summary>
    public int favor { get; set; }
    public bool game_only { get; set; }
    public bool is_private { get; set; }
    public string method { get; set; }

    /// <summary>Tach phan goc ten may chu va phan so de sap xep theo thu tu tu nhien.</summary>
    private static NameNumberKey SplitNod(string mName)
    {
        // Null or blank names become an empty base with number -1, so they group together ahead of
        // numbered names.
        if (string.IsNullOrWhiteSpace(mName))
            return new NameNumberKey(string.Empty, -1);
        // The greedy group ends on a non-digit, so only the final run of digits is split off:
        // "Tokyo 12" gives ("Tokyo", 12) and "A1B22" gives ("A1B", 22). An all-digit name such as
        // "123" does not match, and it is kept whole with -1. A digit run too large for int fails
        // TryParse and is kept whole the same way.
        var regex = System.Text.RegularExpressions.Regex.Match(mName, @"^(.*\D)(\d+)$");
        if (regex.Success && int.TryParse(regex.Groups[2].Value, out int num))
            return new NameNumberKey(regex.Groups[1].Value.Trim(), num);
        return new NameNumberKey(mName.Trim(), -1);
    }

    /// <summary>
    /// Always creates an entry with game_only false. The ikevN argument is stored in duration.
    /// </summary>
    public static ServerEntry2 Create(string svName, string svc, string svMyIP, string svCountryCode, int svPackCount,
        string sveNote, string svGatewayMyIP, int svSSPort, int svLocalSSPort, int protocol, int ikevN, string password)
    {
        return new ServerEntry2(svName, svc, svMyIP, svCountryCode, svPackCount,
            sveNote, svGatewayMyIP, svSSPort, svLocalSSPort, protocol, ikevN, password, false);
    }

    public override string ToString()
    {
        // A non-empty note is appended after two spaces in parentheses, e.g. "Tokyo 1  (fast)". A
        // null or empty note yields the bare name.
        return mNote == null || mNote.Length == 0 ? mName : mName + "  (" + mNote + ")";
    }

    public override bool Equals(object obj)
    {
        if (obj == null) return false;
        ServerEntry2 sRegion = obj as ServerEntry2;
        if (sRegion == null) return false;
        else return Equals(sRegion);
    }

    public bool Equals(ServerEntry2 sRegion)
    {
        if (sRegion == null) return false;
        // Null string fields are tolerated here, as in GetHashCode.
        if (!string.Equals(mName, sRegion.mName)) return false;
        if (!string.Equals(svNotEncryptSS, sRegion.svNotEncryptSS)) return false;
        if (!string.Equals(mAddress, sRegion.mAddress)) return false;
        if (!string.Equals(mCountry, sRegion.mCountry)) return false;
        if (mPack != sRegion.mPack) return false;
        if (!string.Equals(mNote, sRegion.mNote)) return false;
        if (!string.Equals(gateway_ip, sRegion.gateway_ip)) return false;
        if (port != sRegion.port) return false;
        if (localport != sRegion.localport) return false;
        if (protocol != sRegion.protocol) return false;
        if (duration != sRegion.duration) return false;
        if (!string.Equals(password, sRegion.password)) return false;
        if (game_only != sRegion.game_only) return false;
        return true;
    }

    /// <summary>Lay ten may chu.</summary>
    public string GetName()
    {
        return mName;
    }

    public override int GetHashCode()
    {
        // Seeds with 391, then for each field in Equals order multiplies by 23 and adds that
        // field's hash. Null strings add 0, matching the null tolerance in Equals. Overflow wraps
        // in the default unchecked context.
        return ((((((((((((391 + (mName == null ? 0 : mName.GetHashCode())) * 23 + (svNotEncryptSS == null ? 0 : svNotEncryptSS.GetHashCode())) * 23 + (mAddress == null ? 0 : mAddress.GetHashCode())) * 23 + (mCountry == null ? 0 : mCountry.GetHashCode())) * 23 + mPack.GetHashCode()) * 23 + (mNote == null ? 0 : mNote.GetHashCode())) * 23 + (gateway_ip == null ? 0 : gateway_ip.GetHashCode())) * 23 + port.GetHashCode()) * 23 +
            localport.GetHashCode()) * 23 + protocol.GetHashCode()) * 23 + duration.GetHashCode()) * 23 + (password == null ? 0 : password.GetHashCode())) * 23 + game_only.GetHashCode();
    }

    public int CompareTo(ServerEntry2 sRegion)
    {
        // Any entry sorts after null.
        if (sRegion == null) return 1;
        if (favor > sRegion.favor) return -1;
        if (favor < sRegion.favor) return 1;
        // Each pack count is reduced to 0 or 1. Entries with mPack 0 sort before those with any
        // non-zero count, whatever the count.
        int p = mPack != 0 ? 1 : 0;
        int sp = sRegion.mPack != 0 ? 1 : 0;
        if (p > sp) return 1;
        if (p < sp) return -1;

        // mCountry must be non-null here, because Equals is called on it.
        if (mCountry.Equals(sRegion.mCountry))
        {
            var a = SplitNod(mName);
            var b = SplitNod(sRegion.mName);
            // The bases are compared ignoring case, then the numbers are compared. "Node 2" sorts
            // before "Node 10", which a plain string compare would reverse. "Node" (-1) sorts
            // before "Node 1".
            int cmp = string.Compare(a.GetName(), b.GetName(), StringComparison.OrdinalIgnoreCase);
            if (cmp != 0) return cmp;
            return a.GetNumber().CompareTo(b.GetNumber());
        }
        // Different countries are ordered by the culture-sensitive string CompareTo, not ordinally
        // as the names are.
        return mCountry.CompareTo(sRegion.mCountry);
    }

    /// <summary>
    /// A mutable pair holding the base name and trailing number produced by SplitNod, used only
    /// within CompareTo.
    /// </summary>
    private sealed class NameNumberKey
    {
        private string name;
        private int number;

        public NameNumberKey(string name, int number)
        {
            SetName(name);
            SetNumber(number);
        }

        public string GetName() { return name; }
        public void SetName(string value) { name = value; }
        public int GetNumber() { return number; }
        public void SetNumber(int value) { number = value; }
    }
}
