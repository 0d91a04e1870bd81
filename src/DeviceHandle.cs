/*
 * Finds network adapters through registry entries, matches each one to a NetworkInterface for its
 * name and MAC, and wraps the matching device file for overlapped reads and writes. Open must
 * succeed first, because it stores the handle and the OVERLAPPED size that SetEnabled, ReadBytes,
 * WriteBytes and CancelPendingIo rely on. Each read or write blocks its thread until the I/O
 * completes, and a CancelPendingIo call from another thread ends it early. Address and MTU changes
 * run an external command that uses Name. Dispose turns the media status off, cancels pending I/O
 * and closes the handle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

public sealed class DeviceHandle : IDisposable
{
    private const uint GenericReadWrite=0xC0000000u;
    private const uint FileShareReadWrite=3u;
    private const uint OpenExisting=3u;
    /// <summary>
    /// Includes the Win32 overlapped flag, so reads and writes on the handle can complete
    /// asynchronously and are finished through GetOverlappedResult.
    /// </summary>
    private const uint SystemOverlappedFlags=0x40000004u;
    private const uint TapIoctlSetMediaStatus=0x220018u;
    private const int ErrorIoPending=997;
    private const int ErrorOperationAborted=995;
    [DllImport("kernel32", EntryPoint = "CreateFile", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string f,uint a,uint s,nint v,uint d,uint fl,nint t);
    [DllImport("kernel32", EntryPoint = "DeviceIoControl", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h,uint ic,byte[] i,int il,byte[] o,int ol,out int br,nint ov);
    [DllImport("kernel32", EntryPoint = "ReadFile", SetLastError = true)]
    private static extern bool ReadFile(SafeFileHandle h,nint b,uint n,nint r,nint o);
    [DllImport("kernel32", EntryPoint = "WriteFile", SetLastError = true)]
    private static extern bool WriteFile(SafeFileHandle h,nint b,uint n,nint r,nint o);
    [DllImport("kernel32", EntryPoint = "GetOverlappedResult", SetLastError = true)]
    private static extern bool GetOverlappedResult(SafeFileHandle h,nint o,out uint n,bool w);
    [DllImport("kernel32", EntryPoint = "CreateEvent", SetLastError = true)]
    private static extern nint CreateEvent(nint sa,bool mr,bool ir,string nm);
    [DllImport("kernel32", EntryPoint = "CancelIoEx", SetLastError = true)]
    private static extern bool CancelIoEx(SafeFileHandle h,nint o);
    [DllImport("kernel32", EntryPoint = "CloseHandle", SetLastError = true)]
    private static extern bool CloseHandle(nint h);
    private SafeFileHandle handle;
    private int overlappedSize;
    private string deviceId;
    private string name;
    private byte[] macAddress;
    public DeviceHandle()
    {
    }
    public string GetDeviceId()
    {
        return deviceId;
    }
    private void SetDeviceId(string a)
    {
        deviceId=a;
    }
    public String Name{get{return name;}private set{name=value;}}
    public byte[] GetMacAddress()
    {
        return macAddress;
    }
    private void SetMacAddress(byte[] a)
    {
        macAddress=a;
    }
    /// <summary>
    /// Scans the subkeys of one HKLM key and collects the id value of each subkey whose value read
    /// into comp matches a fixed string, ignoring case; a missing key yields an empty list.
    /// </summary>
    public static List<string> GetAdapterInstanceNames()
    {
        using RegistryKey adapterClass=Registry.LocalMachine.OpenSubKey(StringDecoder2.ResolveString(1901982177));
        var keys=new List<string>();
        if(adapterClass==null)
        {
            return keys;
        }
        foreach(string sub in adapterClass.GetSubKeyNames())
        {
            // Only subkeys with four-character names are examined.
            if(sub.Length!=4)
            {
                continue;
            }
            using RegistryKey key=adapterClass.OpenSubKey(sub);
            if(key==null)
            {
                continue;
            }
            var comp=key.GetValue(StringDecoder2.ResolveString(1901982005)) as string;
            if(comp!=null&&comp.Equals(StringDecoder2.ResolveString(1901982043),StringComparison.OrdinalIgnoreCase))
            {
                // SetRegistryMacAddress matches instanceId against this same value name, so it can
                // locate the ids returned here.
                var id=key.GetValue(StringDecoder2.ResolveString(1901982037)) as string;
                if(!String.IsNullOrEmpty(id))
                {
                    keys.Add(id);
                }
            }
        }
        return keys;
    }
    /// <summary>
    /// Picks the first interface whose Id equals target, ignoring case, and whose Name also matches
    /// when name is non-null. It returns true only for a six-byte MAC. ourName and ourMac are still
    /// filled when the match has a MAC of another length, and both stay null when nothing matches.
    /// </summary>
    public static bool TryGetNetworkInterface(string target,string name,out string ourName,out byte[] ourMac)
    {
        ourName=null;
        ourMac=null;
        foreach(NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if(!ni.Id.Equals(target,StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if(name!=null&&!ni.Name.Equals(name,StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            ourName=ni.Name;
            ourMac=ni.GetPhysicalAddress().GetAddressBytes();
            return ourMac!=null&&ourMac.Length==6;
        }
        return false;
    }
    public void Open(string instanceId,string name,byte[] mac)
    {
        // The fields are set before any open attempt, so they hold the given values even if Open
        // throws.
        SetDeviceId(instanceId);
        this.Name=name;
        SetMacAddress(mac);
        string path=StringDecoder2.ResolveString(1901983393)+instanceId+StringDecoder2.ResolveString(1901983415);
        int lastError=0;
        // Up to six attempts are made, sleeping 400 ms after attempts 1 and 2 and 800 ms after
        // attempts 3 to 6, including the last. A device that never opens therefore costs 4000 ms
        // of sleep before the Win32Exception carrying the last error.
        for(int attempt=1;attempt<=6;attempt++)
        {
            handle=CreateFile(path,GenericReadWrite,FileShareReadWrite,System.IntPtr.Zero,OpenExisting,SystemOverlappedFlags,System.IntPtr.Zero);
            if(handle!=null&&!handle.IsInvalid)
            {
                // ReadBytes and WriteBytes allocate this many bytes of unmanaged memory for each
                // OVERLAPPED block.
                overlappedSize=Marshal.SizeOf(typeof(NativeOverlapped));
                return;
            }
            lastError=Marshal.GetLastWin32Error();
            // The interface is reset once, only after the first failure and only when a name was
            // given.
            if(attempt==1&&!String.IsNullOrEmpty(name))
            {
                TryResetInterface(name);
            }
            Thread.Sleep(attempt<=2?400:800);
        }
        throw new Win32Exception(lastError,StringDecoder2.ResolveString(1902096098)+path+StringDecoder2.ResolveString(1902096112)+lastError+StringDecoder2.ResolveString(1902095929)+name+StringDecoder2.ResolveString(1902095945));
    }
    private static void TryResetInterface(string name)
    {
        // Errors are swallowed so that a failed reset does not stop the remaining open attempts;
        // this runs the same command as the second step of CycleInterface.
        try
        {
            RunProcess(StringDecoder2.ResolveString(1902096364)+name+StringDecoder2.ResolveString(1902096135));
        }
        catch
        {
        }
    }
    public void SetEnabled(bool up)
    {
        // The flag is sent as a four-byte int, 1 or 0, and the same buffer is reused for output; a
        // failure throws with the last Win32 error.
        byte[] inBuffer=BitConverter.GetBytes(up?1:0);
        int bytesReturned;
        if(!DeviceIoControl(handle,TapIoctlSetMediaStatus,inBuffer,4,inBuffer,4,out bytesReturned,System.IntPtr.Zero))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(),StringDecoder2.ResolveString(1902096170));
        }
    }
    public SafeFileHandle GetHandle()
    {
        return handle;
    }
    /// <summary>
    /// Reads one chunk into buf and returns the byte count. It also returns 0 when the read was
    /// cancelled, so 0 does not tell a cancellation apart from an empty read.
    /// </summary>
    public int ReadBytes(byte[] buf)
    {
        IntPtr ovPtr;var ov=new NativeOverlapped();
        // A manual-reset event, initially unsignalled, is stored in the OVERLAPPED block so the
        // system can signal it when the read completes.
        IntPtr evt=CreateEvent(System.IntPtr.Zero,true,false,null);
        ovPtr=Marshal.AllocHGlobal(overlappedSize);
        try
        {
            ov.EventHandle=evt;
            // The OVERLAPPED structure is copied to unmanaged memory and the buffer is pinned, so
            // neither moves while the kernel may still be writing to them.
            Marshal.StructureToPtr(ov,ovPtr,false);
            GCHandle gc=GCHandle.Alloc(buf,GCHandleType.Pinned);
            try
            {
                // The byte-count pointer is null because the count comes from GetOverlappedResult;
                // ERROR_IO_PENDING only means the read has started.
                if(!ReadFile(handle,gc.AddrOfPinnedObject(),(uint)buf.Length,System.IntPtr.Zero,ovPtr))
                {
                    int err=Marshal.GetLastWin32Error();
                    if(err!=ErrorIoPending)
                    {
                        throw new Win32Exception(err,StringDecoder2.ResolveString(1902096180));
                    }
                }
                uint transferred;
                // Passing true makes this call wait until the operation finishes, so it blocks
                // until data arrives or CancelPendingIo aborts it.
                if(!GetOverlappedResult(handle,ovPtr,out transferred,true))
                {
                    int err=Marshal.GetLastWin32Error();
                    if(err==ErrorOperationAborted)
                    {
                        return 0;
                    }
                    throw new Win32Exception(err,StringDecoder2.ResolveString(1902096222));
                }
                return(int)transferred;
            }
            finally{gc.Free();}
        }
        finally
        {
            // These finally blocks free the pin, the OVERLAPPED memory and the event on every
            // exit, including exceptions.
            Marshal.FreeHGlobal(ovPtr);
            CloseHandle(evt);
        }
    }
    /// <summary>
    /// Writes the first n bytes of buf using the same overlapped pattern as ReadBytes. n is not
    /// checked against buf.Length, and a cancelled write returns without telling the caller.
    /// </summary>
    public void WriteBytes(byte[] buf,int n)
    {
        IntPtr ovPtr;var ov=new NativeOverlapped();
        IntPtr evt=CreateEvent(System.IntPtr.Zero,true,false,null);
        ovPtr=Marshal.AllocHGlobal(overlappedSize);
        try
        {
            ov.EventHandle=evt;
            Marshal.StructureToPtr(ov,ovPtr,false);
            GCHandle gc=GCHandle.Alloc(buf,GCHandleType.Pinned);
            try
            {
                if(!WriteFile(handle,gc.AddrOfPinnedObject(),(uint)n,System.IntPtr.Zero,ovPtr))
                {
                    int err=Marshal.GetLastWin32Error();
                    if(err!=ErrorIoPending)
                    {
                        throw new Win32Exception(err,StringDecoder2.ResolveString(1902096247));
                    }
                }
                uint transferred;
                if(!GetOverlappedResult(handle,ovPtr,out transferred,true))
                {
                    int err=Marshal.GetLastWin32Error();
                    if(err==ErrorOperationAborted)
                    {
                        return;
                    }
                    throw new Win32Exception(err,StringDecoder2.ResolveString(1902095512));
                }
            }
            finally{gc.Free();}
        }
        finally
        {
            Marshal.FreeHGlobal(ovPtr);
            CloseHandle(evt);
        }
    }
    public void CancelPendingIo()
    {
        if(handle!=null&&!handle.IsInvalid)
        {
            // CancelIoEx with a null OVERLAPPED cancels all pending I/O on the handle, from any
            // thread; its result is ignored.
            CancelIoEx(handle,System.IntPtr.Zero);
        }
    }
    public void AssignAddress(string address,int maskLen)
    {
        // The prefix length is converted by CidrToMask, and Name, address and mask are then passed
        // to RunProcess, which throws on a non-zero exit code.
        string mask=CidrToMask(maskLen);
        RunProcess(StringDecoder2.ResolveString(1902095536)+Name+StringDecoder2.ResolveString(1901921072)+address+StringDecoder2.ResolveString(1901969626)+mask);
    }
    public void SetMtu(int mtu)
    {
        // Sends Name and the MTU, as text, to the external command; a failure surfaces as the
        // InvalidOperationException from RunProcess.
        RunProcess(StringDecoder2.ResolveString(1901921088)+Name+StringDecoder2.ResolveString(1901921144)+mtu.ToString()+StringDecoder2.ResolveString(1902095592));
    }
    /// <summary>
    /// Runs a fixed program without a window and captures both output streams. It reads all of
    /// standard output, then all of standard error, before waiting for exit. A non-zero exit code
    /// throws, with the arguments, exit code and combined output in the message.
    /// </summary>
    private static void RunProcess(string args)
    {
        var psi=new ProcessStartInfo(StringDecoder2.ResolveString(1901970826),args);
        psi.UseShellExecute=false;
        psi.RedirectStandardOutput=true;
        psi.RedirectStandardError=true;
        psi.CreateNoWindow=true;
        using(var p=Process.Start(psi))
        {
            string o=p.StandardOutput.ReadToEnd();
            string e=p.StandardError.ReadToEnd();
            p.WaitForExit();
            if(p.ExitCode!=0)
            {
                throw new InvalidOperationException(StringDecoder2.ResolveString(1902095600)+args+StringDecoder2.ResolveString(1902095363)+p.ExitCode+StringDecoder2.ResolveString(1901969626)+o+e);
            }
        }
    }
    public static bool SetRegistryMacAddress(string instanceId,byte[] mac)
    {
        // Anything other than a six-byte MAC is rejected.
        if(mac==null||mac.Length!=6)
        {
            return false;
        }
        // BitConverter.ToString gives two uppercase hex digits per byte with a hyphen between
        // pairs, and Replace then removes the resolved string from that text.
        string macStr=BitConverter.ToString(mac).Replace(StringDecoder2.ResolveString(1901952035),String.Empty);
        using(RegistryKey adapterClass=Registry.LocalMachine.OpenSubKey(StringDecoder2.ResolveString(1901982177)))
        {
            if(adapterClass==null)
            {
                return false;
            }
            foreach(string sub in adapterClass.GetSubKeyNames())
            {
                if(sub.Length!=4)
                {
                    continue;
                }
                // Subkeys are opened writable here. The first one whose id value matches
                // instanceId, ignoring case, receives the string value and ends the search with
                // true.
                using(RegistryKey key=adapterClass.OpenSubKey(sub,true))
                {
                    if(key==null)
                    {
                        continue;
                    }
                    object id=key.GetValue(StringDecoder2.ResolveString(1901982037));
                    if(id is string&&((string)id).Equals(instanceId,StringComparison.OrdinalIgnoreCase))
                    {
                        key.SetValue(StringDecoder2.ResolveString(1902095379),macStr,RegistryValueKind.String);
                        return true;
                    }
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Runs two commands on the interface in turn and ignores failures of both. It sleeps 700 ms
    /// between them and 1200 ms afterwards, so a call blocks for at least 1.9 seconds.
    /// </summary>
    public static void CycleInterface(string name)
    {
        try
        {
            RunProcess(StringDecoder2.ResolveString(1902096364)+name+StringDecoder2.ResolveString(1902095398));
        }
        catch
        {
        }
        Thread.Sleep(700);
        try
        {
            RunProcess(StringDecoder2.ResolveString(1902096364)+name+StringDecoder2.ResolveString(1902096135));
        }
        catch
        {
        }
        Thread.Sleep(1200);
    }
    private static string CidrToMask(int bits)
    {
        // bits equal to 0 is handled separately because C# masks a uint shift count to 0–31, so a
        // shift by 32 would leave all ones. Example: 24 gives 0xFFFFFFFF<<8 = 0xFFFFFF00, whose
        // octets from high to low are 255, 255, 255 and 0, joined with the resolved separator.
        uint mask=bits==0?0u:0xFFFFFFFFu<<(32-bits);
        return((mask>>24)&0xFF)+StringDecoder2.ResolveString(1901984198)+((mask>>16)&0xFF)+StringDecoder2.ResolveString(1901984198)+((mask>>8)&0xFF)+StringDecoder2.ResolveString(1901984198)+(mask&0xFF);
    }
    /// <summary>
    /// Each step is best effort: the media is turned off only while the handle is valid, then
    /// pending I/O is cancelled, then the handle is closed. Setting handle to null makes a second
    /// Dispose skip every step.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if(handle!=null&&!handle.IsInvalid)
            {
                SetEnabled(false);
            }
        }
        catch
        {
        }
        try
        {
            CancelPendingIo();
        }
        catch
        {
        }
        if(handle!=null)
        {
            handle.Dispose();
            handle=null;
        }
    }
}
