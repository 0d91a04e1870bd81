/*
 * Finds network adapters whose description contains one of the preferred keywords and none of the
 * excluded ones, and reports each one's name, IPv4 address, gateway and IPv4 interface index.
 * GetAdapterNames takes a snapshot of the matching adapters that are up. A caller can pass that
 * set to WaitForAdapter, which polls every 200 ms until a matching adapter with a usable IPv4
 * address appears under a name not in the set. The gateway comes from the system's gateway list,
 * or is guessed as the network address plus one. Lookups catch exceptions and return empty, null
 * or -1 instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

public static class NetworkInterfaceFinder
{
    /// <summary>
    /// Each entry is matched case-insensitively as a substring of the adapter description, and one
    /// match is enough to make the adapter a candidate.
    /// </summary>
    private static readonly string[] PreferredKeywords = new[] { StringDecoder2.ResolveString(1901975292), StringDecoder2.ResolveString(1901920919), StringDecoder2.ResolveString(1901920935) };

    /// <summary>
    /// These are checked before the preferred keywords, so a description that contains both kinds
    /// is rejected.
    /// </summary>
    private static readonly string[] ExcludedKeywords = new[] { StringDecoder2.ResolveString(1901975068), StringDecoder2.ResolveString(1901970223) };

    public static HashSet<string> GetAdapterNames()
    {
        // The set ignores case, so a later Contains check on this set matches adapter names that
        // differ only in letter case.
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // If enumeration throws partway through, the names gathered so far are returned, and the
        // set may be empty.
        try
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (IsCandidate(adapter) && adapter.OperationalStatus == OperationalStatus.Up)
                {
                    names.Add(adapter.Name);
                }
            }
        }
        catch (Exception)
        {
        }
        return names;
    }

    // Chọn interface không bị bỏ qua theo tên và chờ Windows tạo interface mới/ip mới.
    public static AdapterInfo WaitForAdapter(HashSet<string> ignoredNames, int timeoutMs)
    {
        // Raising small values to 200 keeps the wait at one sleep interval or more. For example, 0
        // becomes 200: one scan runs at about 0 ms, the thread sleeps 200 ms, and the loop then
        // exits.
        if (timeoutMs < 200)
        {
            timeoutMs = 200;
        }
        Stopwatch stopwatch = Stopwatch.StartNew();
        // Holds the first usable adapter whose name was ignored. It is returned only if no
        // unignored adapter appears before the timeout, and it stays null if nothing matched at
        // all.
        AdapterInfo fallback = null;
        while (stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (IsCandidate(adapter) && adapter.OperationalStatus == OperationalStatus.Up)
                    {
                        string ipAddress = GetIpAddress(adapter);
                        // An adapter that is up but has no usable IPv4 address yet is skipped here
                        // and checked again on the next pass.
                        if (!string.IsNullOrEmpty(ipAddress))
                        {
                            string gateway = GetGateway(adapter);
                            AdapterInfo info = new AdapterInfo(adapter.Name, adapter.Description, GetInterfaceIndex(adapter), ipAddress, gateway);
                            // A null set means the first usable candidate is returned at once,
                            // which is what the single-argument overload relies on.
                            if (ignoredNames == null || !ignoredNames.Contains(adapter.Name))
                            {
                                return info;
                            }
                            if (fallback == null)
                            {
                                fallback = info;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Interface có thể đang đổi trạng thái; vòng chờ tiếp xử lý.
            }
            // The sleep also follows a caught exception, so the loop does not spin. The timeout is
            // checked only between passes, so the total wait can exceed timeoutMs by up to one
            // scan plus one sleep.
            Thread.Sleep(200);
        }
        return fallback;
    }

    public static AdapterInfo WaitForAdapter(int timeoutMs)
    {
        return WaitForAdapter(null, timeoutMs);
    }

    /// <summary>
    /// Rejects a null adapter or an empty description, then applies the excluded keywords before
    /// the preferred ones. A description that matches neither list is rejected.
    /// </summary>
    private static bool IsCandidate(NetworkInterface adapter)
    {
        if (adapter == null)
        {
            return false;
        }
        string description = adapter.Description;
        if (string.IsNullOrEmpty(description))
        {
            return false;
        }
        for (int i = 0; i < ExcludedKeywords.Length; i++)
        {
            if (description.IndexOf(ExcludedKeywords[i], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
        }
        for (int j = 0; j < PreferredKeywords.Length; j++)
        {
            if (description.IndexOf(PreferredKeywords[j], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first IPv4 unicast address whose text starts with neither of the two resolved
    /// prefixes. IPv6 addresses are ignored, and null is returned if nothing qualifies or the
    /// properties throw.
    /// </summary>
    private static string GetIpAddress(NetworkInterface adapter)
    {
        try
        {
            IPInterfaceProperties properties = adapter.GetIPProperties();
            if (properties == null)
            {
                return null;
            }
            foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
            {
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    string address = unicast.Address.ToString();
                    if (!string.IsNullOrEmpty(address) && !address.StartsWith(StringDecoder2.ResolveString(1901920956)) && !address.StartsWith(StringDecoder2.ResolveString(1901920973)))
                    {
                        return address;
                    }
                }
            }
        }
        catch
        {
        }
        return null;
    }

    // Lấy Gateway mặc định trước, rồi fallback network + 1 khi Windows chưa có gateway.
    private static string GetGateway(NetworkInterface adapter)
    {
        // Returns the first IPv4 gateway whose text is non-empty and differs from the resolved
        // excluded value. If none qualifies, or reading the gateways throws, the guess below is
        // used instead.
        try
        {
            IPInterfaceProperties properties = adapter.GetIPProperties();
            if (properties != null)
            {
                foreach (GatewayIPAddressInformation gatewayInfo in properties.GatewayAddresses)
                {
                    if (gatewayInfo.Address != null && gatewayInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        string gateway = gatewayInfo.Address.ToString();
                        if (!string.IsNullOrEmpty(gateway) && gateway != StringDecoder2.ResolveString(1901985472))
                        {
                            return gateway;
                        }
                    }
                }
            }
        }
        catch
        {
            // Fallback network + 1 ở dưới xử lý interface chưa có gateway.
        }
        return GuessGateway(adapter);
    }

    private static string GuessGateway(NetworkInterface adapter)
    {
        try
        {
            IPInterfaceProperties properties = adapter.GetIPProperties();
            if (properties == null)
            {
                return null;
            }
            foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
            {
                if (unicast.Address != null && unicast.Address.AddressFamily == AddressFamily.InterNetwork && unicast.IPv4Mask != null)
                {
                    string address = unicast.Address.ToString();
                    if (!string.IsNullOrEmpty(address) && !address.StartsWith(StringDecoder2.ResolveString(1901920956)) && !address.StartsWith(StringDecoder2.ResolveString(1901920973)))
                    {
                        byte[] addressBytes = unicast.Address.GetAddressBytes();
                        byte[] maskBytes = unicast.IPv4Mask.GetAddressBytes();
                        if (addressBytes.Length == 4 && maskBytes.Length == 4)
                        {
                            if (maskBytes[0] != 255 || maskBytes[1] != 255 || maskBytes[2] != 255 || maskBytes[3] != 255)
                            {
                                byte[] network = new byte[4];
                                for (int i = 0; i < 4; i++)
                                {
                                    network[i] = (byte)(addressBytes[i] & maskBytes[i]);
                                }
                                // Only the last byte is incremented, with no carry into the
                                // others, and the cast to byte wraps 255 to 0.
                                network[3] = (byte)(network[3] + 1);
                                string candidate = string.Format(StringDecoder2.ResolveString(1901920986), network[0], network[1], network[2], network[3]);
                                if (!(candidate == address))
                                {
                                    return candidate;
                                }
                            }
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

    /// <summary>
    /// Returns -1 when the adapter has no IP or IPv4 properties or any lookup throws, so a result
    /// of -1 means the index is unknown.
    /// </summary>
    private static int GetInterfaceIndex(NetworkInterface adapter)
    {
        try
        {
            IPInterfaceProperties properties = adapter.GetIPProperties();
            if (properties == null)
            {
                return -1;
            }
            IPv4InterfaceProperties ipv4 = properties.GetIPv4Properties();
            if (ipv4 == null)
            {
                return -1;
            }
            return ipv4.Index;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Holds one adapter result and cannot be changed after construction. Name is a property, while
    /// the other values are read through methods.
    /// </summary>
    public sealed class AdapterInfo
    {
        private readonly string name;
        private readonly string description;
        private readonly int index;
        private readonly string ipAddress;
        private readonly string gateway;

        public AdapterInfo(string name, string description, int index, string ipAddress, string gateway)
        {
            this.name = name;
            this.description = description;
            this.index = index;
            this.ipAddress = ipAddress;
            this.gateway = gateway;
        }

        public string Name
        {
            get
            {
                return name;
            }
        }

        public string Description()
        {
            return description;
        }

        public int Index()
        {
            return index;
        }

        public string IpAddress()
        {
            return ipAddress;
        }

        public string Gateway()
        {
            return gateway;
        }

        public override string ToString()
        {
            // A null gateway is replaced with another resolved string, so the formatted text never
            // shows a missing value for it.
            return string.Format(StringDecoder2.ResolveString(1901927765), Name, Description(), Index(), IpAddress(), Gateway() ?? StringDecoder2.ResolveString(1901920900));
        }
    }
}
