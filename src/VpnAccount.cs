/// <summary>
/// Plain holder for the VPN account: the WireGuard key material and allocated addresses as public
/// fields, and the login, membership, traffic and device details as properties over private fields.
/// Nothing is validated or converted here; the traffic, balance and device figures stay strings.
/// These optional string values start as null, while the mode and level integers start at 0.
/// VpnHelper reads the private key, public key and allocated addresses to decide whether a tunnel
/// can be configured. The preshared key may stay empty.
/// </summary>
public sealed class VpnAccount
{
    public string wgId;
    public string wg_private_key;
    public string wg_preshared_key;
    public string wg_public_key;
    public string wg_allocated_ips;

    private string user;
    private string pass;
    private int vipLevel;
    private int gameMode;
    private string endDate;
    private int memberCheck;

    private string mail = null;
    private string accountBalance = null;
    private string trafficRemaining = null;
    private string monthlyTraffic = null;
    private string trafficLimit = null;
    private string deviceCount = null;
    private string devicesRemaining = null;

    private int netMode = 0;
    private int multihopMode = 0;

    public VpnAccount() {}

    public string username
    {
        get { return user; }
        set { user = value; }
    }

    public string password
    {
        get { return pass; }
        set { pass = value; }
    }

    public int Vip
    {
        get { return vipLevel; }
        set { vipLevel = value; }
    }

    public int Game
    {
        get { return gameMode; }
        set { gameMode = value; }
    }

    public string enddate
    {
        get { return endDate; }
        set { endDate = value; }
    }

    public int checkmember
    {
        get { return memberCheck; }
        set { memberCheck = value; }
    }

    public string email
    {
        get { return mail; }
        set { mail = value; }
    }

    public string balance
    {
        get { return accountBalance; }
        set { accountBalance = value; }
    }

    public string traffic_remaining
    {
        get { return trafficRemaining; }
        set { trafficRemaining = value; }
    }

    public string user_total_traffic_in_month
    {
        get { return monthlyTraffic; }
        set { monthlyTraffic = value; }
    }

    public string traffic_limit
    {
        get { return trafficLimit; }
        set { trafficLimit = value; }
    }

    public string number_device
    {
        get { return deviceCount; }
        set { deviceCount = value; }
    }

    public string remaining_device
    {
        get { return devicesRemaining; }
        set { devicesRemaining = value; }
    }

    public int Net
    {
        get { return netMode; }
        set { netMode = value; }
    }

    public int multihop
    {
        get { return multihopMode; }
        set { multihopMode = value; }
    }
}
