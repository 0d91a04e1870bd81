using Microsoft.CSharp;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenVPNUtils;
using OpenVPNUtils.States;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using JalraVia;

/// <summary>
/// Stateless helpers mixed with a few process-wide static fields; nothing here synchronizes access
/// to those fields, so callers on different threads see whichever write happened last.
/// </summary>
internal static class ProgramHelpers
{
    /// <summary>
    /// Raw Win32 SendMessage import; only SuspendRedraw and ResumeRedraw use it, both with message
    /// 11 and an lParam of zero.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

	/// <summary>
	/// Writes the short form of longPath into shortPath, up to bufferSize characters; GetShortPath
	/// ignores the int it returns.
	/// </summary>
	[DllImport("kernel32.dll", EntryPoint = "GetShortPathName", CharSet = CharSet.Auto)]
	public static extern int GetShortPathName([MarshalAs(UnmanagedType.LPTStr)] string longPath, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortPath, int bufferSize);

	/// <summary>
	/// Fills path with the folder chosen by the numeric folder argument; GetSpecialFolderPath calls
	/// it with 41 and ignores the bool result.
	/// </summary>
	[DllImport("shell32.dll", EntryPoint = "SHGetSpecialFolderPath")]
	public static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder path, int folder, bool create);

	/// <summary>
	/// Computed once, when the class is first used, as the UTF-16 bytes of SecretVault.GetValue();
	/// it is the entropy for every ProtectedData call below, so text protected with one value
	/// cannot be unprotected if that value changes, and an exception here makes the whole class
	/// fail to initialize.
	/// </summary>
	private static readonly byte[] dataProtectionEntropy = Encoding.Unicode.GetBytes(SecretVault.GetValue());

	/// <summary>
	/// Does nothing for a null control or one whose window handle does not exist yet;
	/// IsHandleCreated is checked first because reading Control.Handle would otherwise create the
	/// handle.
	/// </summary>
	public static void SuspendRedraw(Control control)
	{
		if (control != null)
		{
			bool isHandleCreated = control.IsHandleCreated;
			if (isHandleCreated)
			{
				// Message 11 with wParam zero; ResumeRedraw sends the same message with wParam 1,
				// so the two calls must be paired on the same control.
				ProgramHelpers.SendMessage(control.Handle, 11, IntPtr.Zero, IntPtr.Zero);
			}
		}
	}

    /// <summary>
    /// Uptime in milliseconds recorded by StartElapsedTimer; it stays 0 until then, so
    /// GetElapsedSeconds measures from the start of the uptime count.
    /// </summary>
    private static long timerStart;

	/// <summary>
	/// Counterpart of SuspendRedraw with the same null and handle guards, so a control whose handle
	/// was created between the two calls only gets this message.
	/// </summary>
	public static void ResumeRedraw(Control control)
	{
		if (control != null)
		{
			bool isHandleCreated = control.IsHandleCreated;
			if (isHandleCreated)
			{
				ProgramHelpers.SendMessage(control.Handle, 11, (IntPtr)1, IntPtr.Zero);
				// Invalidate(true) marks the control and all its child controls for repaint, so
				// whatever changed between the two calls gets drawn.
				control.Invalidate(true);
			}
		}
	}

	/// <summary>
	/// Process-wide state set and read through the two accessors below; it begins as UNKNOWN and
	/// nothing in this class changes it by itself.
	/// </summary>
	private static VPNConnectionState connectionState = VPNConnectionState.UNKNOWN;

	public static void SetConnectionState(VPNConnectionState state)
	{
        connectionState = state;
    }

	public static VPNConnectionState GetConnectionState()
	{
		return connectionState;
	}

	/// <summary>
	/// Empty means not computed yet; GetDeviceId fills it on first success and then returns it
	/// unchanged for the rest of the process.
	/// </summary>
	private static string cachedDeviceId = string.Empty;

    /// <summary>
    /// Empty means no lookup has succeeded; failed lookups leave it empty, so GetPublicIpAddress
    /// tries again on the next call.
    /// </summary>
    private static string cachedPublicIp = string.Empty;

    public static string lastCheckedVersion = string.Empty;

    public static string lastErrorMessage = string.Empty;

    /// <summary>
    /// Last local TCP port found by FindLocalPortForHost; it keeps its old value when a later
    /// search finds nothing, because that path returns 0 without writing here.
    /// </summary>
    private static int localPort = 0;

    /// <summary>
    /// Accumulator filled by the recursive CollectShortcutFiles; it is never cleared by the scan
    /// itself, so GetDesktopShortcutEntries clears it before each scan.
    /// </summary>
    private static List<string> shortcutFiles = new List<string>();

    /// <summary>
    /// Returns an empty list when IsOpenVpnInstalled fails; otherwise UtilsHelper.GetConfigFiles
    /// adds entries to the list in place, using the service directory and the registry version.
    /// </summary>
    public static List<string> GetConfigFileList()
	{
		List<string> files = new List<string>();
		bool flag = !ProgramHelpers.IsOpenVpnInstalled();
		List<string> result;
		if (flag)
		{
			result = files;
		}
		else
		{
			try
			{
				// A missing directory is swallowed below, so the caller gets whatever was added
				// before the exception, which may be nothing; other exceptions reach the caller.
				UtilsHelper.GetConfigFiles(new DirectoryInfo(UtilsHelper.LocateOpenVPNServiceDir()), files, ProgramHelpers.GetOpenVpnVersion(), false);
			}
			catch (DirectoryNotFoundException)
			{
			}
			result = files;
		}
		return result;
	}

    /// <summary>
    /// Reverses EncryptGzipHexPayload: hex text becomes bytes, AES-128-CBC with zero padding
    /// decrypts them, trailing zero bytes are cut, only base64 characters are kept, and the base64
    /// is decoded and gunzipped as UTF-8. Any bad step returns null rather than throwing.
    /// </summary>
    public static string DecryptHexGzipPayload(string hexText, string key, string iv)
    {
        if (string.IsNullOrEmpty(hexText)) return (string)null;

        hexText = hexText.Trim();
        // Two hex digits make one byte, so an odd length such as "abc" (3 characters) can never be
        // valid and is rejected before parsing.
        if (hexText.Length == 0 || (hexText.Length & 1) != 0) return (string)null;

        // Checking every character first keeps HexToBytes, which throws FormatException on a
        // non-hex digit, from ever seeing bad input; the method returns null instead.
        for (int i = 0; i < hexText.Length; i++)
        {
            char ch = hexText[i];
            bool hex =
                (ch >= '0' && ch <= '9') ||
                (ch >= 'a' && ch <= 'f') ||
                (ch >= 'A' && ch <= 'F');

            if (!hex) return (string)null;
        }

        byte[] raw = ProgramHelpers.HexToBytes(hexText);
        // Key and IV are the raw UTF-8 bytes of the strings; AES accepts only 16, 24 or 32 key
        // bytes and a 16-byte IV, and a wrong length throws inside the try below, which turns into
        // null.
        byte[] keyBytes = Encoding.UTF8.GetBytes(key);
        byte[] ivBytes = Encoding.UTF8.GetBytes(iv);

        byte[] plain;
        try
        {
            using (RijndaelManaged aes = new RijndaelManaged())
            {
                // Zero padding means the decryptor strips nothing, so the output has exactly the
                // ciphertext length and any fill bytes stay on the end until the trim loop below
                // removes them.
                aes.Padding = PaddingMode.Zeros;
                aes.Mode = CipherMode.CBC;
                aes.KeySize = 128;
                aes.BlockSize = 128;
                aes.Key = keyBytes;
                aes.IV = ivBytes;

                using (MemoryStream ms = new MemoryStream(raw))
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (MemoryStream outMs = new MemoryStream())
                {
                    cs.CopyTo(outMs);
                    plain = outMs.ToArray();
                }
            }
        }
        catch
        {
            return (string)null;
        }

        // Cuts trailing zero bytes left by the padding: 30 bytes of text padded to 32 end in two
        // zeros and leave len at 30. A block that is all zeros leaves len at 0 and returns null.
        int len = plain.Length;
        while (len > 0 && plain[len - 1] == 0) len--;
        if (len == 0) return (string)null;

        // Trim removes surrounding whitespace before the filter, and the filter below also drops
        // any characters left inside the text.
        string s = Encoding.ASCII.GetString(plain, 0, len).Trim();

        // Keeps only A-Z, a-z, 0-9, '+', '/' and '='. For example "QUJD\r\n" becomes "QUJD", so
        // line breaks or stray bytes from decryption do not break the base64 decode.
        StringBuilder sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            if ((c >= 'A' && c <= 'Z') ||
                (c >= 'a' && c <= 'z') ||
                (c >= '0' && c <= '9') ||
                c == '+' || c == '/' || c == '=')
            {
                sb.Append(c);
            }
        }

        string b64 = sb.ToString();
        while (b64.Length % 4 != 0) b64 += StringDecoder2.ResolveString(1901955384);

        byte[] gz;
        try { gz = Convert.FromBase64String(b64); }
        catch { return (string)null; }

        // gzip magic: 1F 8B (nếu không đúng => coi như decrypt fail)
        if (gz.Length < 2 || gz[0] != 0x1F || gz[1] != 0x8B) return (string)null;

        // Decompresses and reads the whole stream as UTF-8; a corrupt or cut-off gzip body throws,
        // and the catch turns that into null.
        try
        {
            using (MemoryStream msGz = new MemoryStream(gz))
            using (GZipStream zip = new GZipStream(msGz, CompressionMode.Decompress))
            using (StreamReader sr = new StreamReader(zip, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }
        catch
        {
            return (string)null;
        }
    }

    /// <summary>
    /// Builds the format DecryptHexGzipPayload reads: UTF-8 text is gzipped, base64-encoded and
    /// taken as ASCII bytes, then AES-128-CBC with zero padding encrypts it and the result is
    /// returned as lowercase hex. Empty text, key or IV returns null, as does any exception, such
    /// as a wrong key length.
    /// </summary>
    public static string EncryptGzipHexPayload(string plainText, string keyStr, string ivStr)
    {
        if (string.IsNullOrEmpty(plainText)) return (string)null;
        if (string.IsNullOrEmpty(keyStr) || string.IsNullOrEmpty(ivStr)) return (string)null;
        try
        {
            byte[] ptUtf8 = Encoding.UTF8.GetBytes(plainText);
            byte[] gz;
            using (MemoryStream ms = new MemoryStream())
            {
                // The inner using disposes the GZipStream before ToArray, which writes the gzip
                // footer; that disposal also closes the MemoryStream, but ToArray still works on a
                // closed MemoryStream.
                using (GZipStream gzip = new GZipStream(ms, CompressionMode.Compress))
                    gzip.Write(ptUtf8, 0, ptUtf8.Length);
                gz = ms.ToArray();
            }
            string b64 = Convert.ToBase64String(gz);
            byte[] pt = Encoding.ASCII.GetBytes(b64);
            byte[] keyBytes = Encoding.UTF8.GetBytes(keyStr);
            byte[] ivBytes = Encoding.UTF8.GetBytes(ivStr);
            byte[] cipher;
            using (RijndaelManaged aes = new RijndaelManaged())
            {
                // Zero padding fills the last block with zero bytes. Base64 text never holds a
                // zero byte, so the decrypt side can cut every trailing zero without losing data:
                // a 30-byte base64 string is encrypted as 32 bytes, and 30 come back.
                aes.Padding = PaddingMode.Zeros; aes.Mode = CipherMode.CBC; aes.KeySize = 128; aes.BlockSize = 128; aes.Key = keyBytes; aes.IV = ivBytes;
                using (MemoryStream outMs = new MemoryStream())
                using (CryptoStream cs = new CryptoStream(outMs, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(pt, 0, pt.Length);
                    // FlushFinalBlock writes the last padded block to outMs; reading the array
                    // before it would leave out the final 16 bytes.
                    cs.FlushFinalBlock();
                    cipher = outMs.ToArray();
                }
            }
            // BitConverter.ToString joins the byte pairs with hyphens; the Replace removes the
            // resolved string from that text and the result is lowercased, giving two hex
            // characters for each cipher byte.
            return BitConverter.ToString(cipher).Replace(StringDecoder2.ResolveString(1901952035), string.Empty).ToLowerInvariant();
        }
        catch { return (string)null; }
    }

	/// <summary>
	/// Directory of the running assembly with a resolved suffix added directly, so the suffix
	/// decides whether the result ends in a separator.
	/// </summary>
	public static string GetAppDirectory()
	{
		return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + StringDecoder2.ResolveString(1901952059);
	}

	/// <summary>
	/// True only when three checks pass in order: the registry check, a non-empty service directory
	/// from UtilsHelper, and a non-empty value from GetOpenVpnVersion. The first failing check
	/// returns false and skips the rest.
	/// </summary>
	public static bool IsOpenVpnInstalled()
	{
		bool flag = !ProgramHelpers.IsOpenVpnRegistered();
		bool result;
		if (flag)
		{
			result = false;
		}
		else
		{
			string text = UtilsHelper.LocateOpenVPNServiceDir();
			bool flag2 = text == null || text.Length == 0;
			if (flag2)
			{
				result = false;
			}
			else
			{
				// DirectoryInfo throws on a path with invalid characters, and that exception is
				// not caught here, so it reaches the caller.
				text = new DirectoryInfo(text).FullName.ToUpperInvariant();
				string text2 = ProgramHelpers.GetOpenVpnVersion();
				bool flag3 = text2 == null || text2.Length == 0;
				if (flag3)
				{
					result = false;
				}
				else
				{
					result = true;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Opens a resolved HKLM key read-only and returns true if it has the resolved subkey, either
	/// directly or under a second resolved subkey. A SecurityException gives false; other
	/// exceptions reach the caller.
	/// </summary>
	public static bool IsOpenVpnRegistered()
	{
		bool flag = false;
		try
		{
			RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(StringDecoder2.ResolveString(1901952054), false);
			bool flag2 = registryKey != null;
			if (flag2)
			{
				RegistryKey registryKey2 = registryKey.OpenSubKey(StringDecoder2.ResolveString(1901984432));
				bool flag3 = registryKey2 != null;
				if (flag3)
				{
					flag = true;
					// Each subkey found is closed once its existence is known, since only the bool
					// is returned.
					registryKey2.Close();
				}
				else
				{
					registryKey2 = registryKey.OpenSubKey(StringDecoder2.ResolveString(1901952071));
					bool flag4 = registryKey2 != null;
					if (flag4)
					{
						RegistryKey registryKey3 = registryKey2.OpenSubKey(StringDecoder2.ResolveString(1901984432));
						bool flag5 = registryKey3 != null;
						if (flag5)
						{
							flag = true;
							registryKey3.Close();
						}
						registryKey2.Close();
					}
				}
				registryKey.Close();
			}
		}
		catch (SecurityException)
		{
		}
		return flag;
	}

	/// <summary>
	/// Tries the first resolved HKLM key, then a second one. If neither opens it returns a resolved
	/// default string; otherwise it returns the named value, or empty when that value is missing.
	/// </summary>
	public static string GetOpenVpnVersion()
	{
		string value = string.Empty;
		RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(StringDecoder2.ResolveString(1901952085), false);
		bool flag = registryKey == null;
		if (flag)
		{
			registryKey = Registry.LocalMachine.OpenSubKey(StringDecoder2.ResolveString(1901952127), false);
		}
		bool flag2 = registryKey == null;
		string result;
		if (flag2)
		{
			result = StringDecoder2.ResolveString(1901952413);
		}
		else
		{
			// The cast throws InvalidCastException if the registry value exists but is not a
			// string, such as a DWORD, and the key is then left open.
			value = (string)registryKey.GetValue(StringDecoder2.ResolveString(1901952426), string.Empty);
			registryKey.Close();
			result = value;
		}
		return result;
	}

	/// <summary>
	/// Returns true only when the UseUdp setting was set. It then upgrades the stored settings and
	/// clears the flag, so later calls skip the upgrade. If Upgrade throws, result is already true
	/// and the flag stays set, so the next call tries again.
	/// </summary>
	public static bool MigrateSettings()
	{
		bool result = false;
		try
		{
			bool flag = AppSettings.GetInstance().GetUseUdp();
			if (flag)
			{
				result = true;
				JalraVia.Properties.Settings.GetDefault().Upgrade();
				AppSettings.GetInstance().SetUseUdp(false);
			}
		}
		catch (Exception)
		{
		}
		return result;
	}

	public static string GetOpenVpnExePath()
	{
		// Install directory plus a resolved file name; if that file does not exist,
		// UtilsHelper.LocateOpenVPN decides the path, so the result may come from either source.
		string text = ProgramHelpers.GetOpenVpnInstallDir() + StringDecoder2.ResolveString(1901976179);
		bool flag = text == null || !File.Exists(text);
		if (flag)
		{
			text = UtilsHelper.LocateOpenVPN();
		}
		return text;
	}

	/// <summary>
	/// Writes the install directory plus a resolved suffix as a value under a resolved HKCU key
	/// opened for writing. OpenSubKey does not create keys, so nothing happens when the key is
	/// absent.
	/// </summary>
	public static void EnableAutoStart()
	{
		string value = ProgramHelpers.GetOpenVpnInstallDir() + StringDecoder2.ResolveString(1901952441);
		RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(StringDecoder2.ResolveString(1901952448), true);
		bool flag = registryKey != null;
		if (flag)
		{
            // The value name is the same resolved string that IsOpenVpnRegistered looks for as a
            // subkey and that IsAutoStartEnabled checks for existence.
            registryKey.SetValue(StringDecoder2.ResolveString(1901984432), value);
            registryKey.Close();
		}
	}

	public static void DisableAutoStart()
	{
		RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(StringDecoder2.ResolveString(1901952448), true);
		bool flag = registryKey != null;
		if (flag)
		{
            // DeleteValue with one argument throws ArgumentException when the value is absent, so
            // calling this while autostart is already off throws to the caller before the key is
            // closed.
            registryKey.DeleteValue(StringDecoder2.ResolveString(1901984432));
            registryKey.Close();
		}
	}

	/// <summary>
	/// Moves a value saved by SaveProxyState from a writable HKLM key into the AppSettings DNS
	/// address, then deletes it so it is restored only once. An absent key or value sets the
	/// setting to empty, and all errors, including missing write access to HKLM, are swallowed.
	/// </summary>
	public static void RestoreSavedProxy()
	{
        try
        {
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(StringDecoder2.ResolveString(1901952500), true);
            bool flag = registryKey != null;
            if (flag)
            {
                object value = registryKey.GetValue(StringDecoder2.ResolveString(1901952348));
                bool flag2 = value == null;
                if (flag2)
                {
                    AppSettings.GetInstance().SetDnsAddress(string.Empty);
                    registryKey.Close();
                }
                else
                {
                    AppSettings.GetInstance().SetDnsAddress((string)value);
                    registryKey.DeleteValue(StringDecoder2.ResolveString(1901952348));
                    registryKey.Close();
                }
            }
            else
            {
                AppSettings.GetInstance().SetDnsAddress(string.Empty);
            }
        }
        catch (Exception)
        {
        }
	}

	/// <summary>
	/// Saves the current AppSettings DNS address under the same HKLM value that RestoreSavedProxy
	/// reads. An empty or null setting writes nothing, so an earlier saved value stays in place.
	/// </summary>
	public static void SaveProxyState()
	{
        try
        {
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(StringDecoder2.ResolveString(1901952500), true);
            bool flag = registryKey != null && AppSettings.GetInstance().GetDnsAddress() != null && AppSettings.GetInstance().GetDnsAddress().Length > 0;
            if (flag)
            {
                registryKey.SetValue(StringDecoder2.ResolveString(1901952348), AppSettings.GetInstance().GetDnsAddress());
                registryKey.Close();
            }
        }
        catch (Exception)
        {
        }
	}

	public static string GetProgramFilesDir()
	{
		return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
	}

	/// <summary>
	/// Reads the same resolved value name from the two keys GetOpenVpnVersion uses, in the same
	/// order, and swallows registry errors. When both give nothing, it falls back to the
	/// application base directory, so callers that add a file name get a path inside the app's own
	/// folder.
	/// </summary>
	public static string GetOpenVpnInstallDir()
	{
        string sInstallpath = string.Empty;
        try
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(StringDecoder2.ResolveString(1901952085), false))
            {
                if (null != regKey)
                {
                    sInstallpath = regKey.GetValue(StringDecoder2.ResolveString(1901952353), string.Empty).ToString();
                }
            }

            if (string.IsNullOrEmpty(sInstallpath))
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(StringDecoder2.ResolveString(1901952127), false))
                {
                    if (null != regKey)
                    {
                        sInstallpath = regKey.GetValue(StringDecoder2.ResolveString(1901952353), string.Empty).ToString();
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        if (string.IsNullOrEmpty(sInstallpath))
        {
            sInstallpath = AppDomain.CurrentDomain.BaseDirectory;
        }

        return sInstallpath;
	}

    /// <summary>
    /// Reports only whether the value exists; its content is never compared with the path
    /// EnableAutoStart would write.
    /// </summary>
    public static bool IsAutoStartEnabled()
	{
        bool exists = false;
        RegistryKey regKey = Registry.CurrentUser.OpenSubKey(StringDecoder2.ResolveString(1901952448), false);
		bool flag = regKey != null;
		if (flag)
		{
            exists = regKey.GetValue(StringDecoder2.ResolveString(1901984432), null) != null;
            regKey.Close();
		}
		return exists;
	}

	/// <summary>
	/// Takes every even index and parses that two-character slice as base 16: "0aFF" uses indices 0
	/// and 2 and gives {0x0A, 0xFF}. An odd length makes the last Substring throw
	/// ArgumentOutOfRangeException, and a non-hex digit throws FormatException.
	/// </summary>
	public static byte[] HexToBytes(string hex)
	{
        return Enumerable.Range(0, hex.Length)
            .Where((int x) => x % 2 == 0)
            .Select((int x) => Convert.ToByte(hex.Substring(x, 2), 16))
            .ToArray<byte>();
	}

	/// <summary>
	/// AES-128-CBC with zero padding that returns text decoded by StreamReader, which uses UTF-8
	/// unless it finds a byte-order mark. Nothing here checks the input, so bad hex or a wrong key
	/// length throws to the caller; the finally only clears the algorithm object.
	/// </summary>
	public static string DecryptAesToString(string hexText, string key, string iv)
	{
		string result = string.Empty;
		RijndaelManaged rijndaelManaged = new RijndaelManaged();
		try
		{
            byte[] array = ProgramHelpers.HexToBytes(hexText);
            byte[] bytes = new UTF8Encoding().GetBytes(key);
            byte[] bytes2 = new UTF8Encoding().GetBytes(iv);
            rijndaelManaged.Padding = PaddingMode.Zeros;
            rijndaelManaged.Mode = CipherMode.CBC;
            rijndaelManaged.KeySize = 128;
            rijndaelManaged.BlockSize = 128;
            rijndaelManaged.Key = bytes;
            rijndaelManaged.IV = bytes2;
            CryptoStream cryptoStream = new CryptoStream(new MemoryStream(array), rijndaelManaged.CreateDecryptor(bytes, bytes2), CryptoStreamMode.Read);
            try
            {
                StreamReader streamReader = new StreamReader(cryptoStream);
                try
                {
                    result = streamReader.ReadToEnd();
                }
                finally
                {
                    if (streamReader != null)
                    {
                        ((IDisposable)streamReader).Dispose();
                    }
                }
            }
            finally
            {
                if (cryptoStream != null)
                {
                    ((IDisposable)cryptoStream).Dispose();
                }
            }
            // Counts every '\0' anywhere in the decoded text, then removes that many characters
            // from the end. For "abc\0\0" the count is 2 and "abc" is left.
            if (result.Length > 0)
            {
                int i = 0;
                for (int j = result.Length - 1; j >= 0; j--)
                {
                    bool flag = result[j] == '\0';
                    if (flag)
                    {
                        i++;
                    }
                }
                bool flag3 = i > 0;
                if (flag3)
                {
                    result = result.Substring(0, result.Length - i);
                }
            }
		}
		finally
		{
			// Clear releases the algorithm object whether decryption succeeded or threw.
			rijndaelManaged.Clear();
		}
		return result;
	}

	/// <summary>
	/// Same cipher settings as DecryptAesToString but returns bytes. It reads the output in
	/// 256-byte chunks, cuts trailing zero bytes, and zeroes its working buffers and its own key
	/// and IV arrays before returning. Exceptions from parsing or decryption reach the caller after
	/// the finally runs.
	/// </summary>
	public static byte[] DecryptAesToBytes(string hexText, string key, string iv) {
	    if (string.IsNullOrEmpty(hexText)) return (byte[])null;

	    byte[] raw = ProgramHelpers.HexToBytes(hexText); // parse hex -> bytes
	    if (raw == null || raw.Length == 0) return (byte[])null;

	    byte[] keyBytes = new UTF8Encoding().GetBytes(key);
	    byte[] ivBytes  = new UTF8Encoding().GetBytes(iv);

	    try
	    {
	    using (System.Security.Cryptography.RijndaelManaged aes = new System.Security.Cryptography.RijndaelManaged())
	    {
	        aes.Padding = System.Security.Cryptography.PaddingMode.Zeros;
	        aes.Mode = System.Security.Cryptography.CipherMode.CBC;
	        aes.KeySize = 128;
	        aes.BlockSize = 128;
	        aes.Key = keyBytes;
	        aes.IV = ivBytes;

	        using (System.IO.MemoryStream ms = new System.IO.MemoryStream(raw))
	        using (System.Security.Cryptography.ICryptoTransform dec = aes.CreateDecryptor(keyBytes, ivBytes))
	        using (System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(ms, dec, System.Security.Cryptography.CryptoStreamMode.Read))
	        using (System.IO.MemoryStream outMs = new System.IO.MemoryStream(raw.Length))
	        {
	            byte[] chunk = new byte[256];
	            int read;
	            while ((read = cs.Read(chunk, 0, chunk.Length)) > 0)
	                outMs.Write(chunk, 0, read);

	            // xoá buffer chunk (best-effort)
	            for (int i = 0; i < chunk.Length; i++) chunk[i] = 0;

	            byte[] all = outMs.ToArray();

	            // trim trailing '\0'
	            int len = all.Length;
	            while (len > 0 && all[len - 1] == 0) len--;

	            // When there are no trailing zeros, the full array is returned as is and is not
	            // zeroed; only the copy made for trimming leads to the original being wiped.
	            if (len == all.Length) return all;

	            byte[] trimmed = new byte[len];
	            Buffer.BlockCopy(all, 0, trimmed, 0, len);

	            // xoá buffer all có thể chứa plaintext/padding (best-effort)
	            for (int i = 0; i < all.Length; i++) all[i] = 0;

	            return trimmed;
	        }
	    }
	    }
	    finally
	    {
	        // These arrays were made by this method from the key and IV strings, so zeroing them
	        // has no effect on the caller's strings.
	        if (keyBytes != null)
	        {
	            for (int k = 0; k < keyBytes.Length; k++) keyBytes[k] = 0;
	        }
	        if (ivBytes != null)
	        {
	            for (int k = 0; k < ivBytes.Length; k++) ivBytes[k] = 0;
	        }
	    }
	}

    /// <summary>
    /// Turns ASCII hex bytes into raw bytes, for example {'4','1'} into {0x41}. It returns null for
    /// null input, an odd count, or any non-hex byte, and wipes the partial output before the null
    /// is returned.
    /// </summary>
    public static byte[] HexBytesToBytes(byte[] hex)
    {
        if (hex == null) return null;

        int n = hex.Length;
        if ((n & 1) != 0) return null;

        byte[] outb = new byte[n / 2];

        for (int i = 0; i < outb.Length; i++)
        {
            int hi = HexDigitValue(hex[i * 2]);
            int lo = HexDigitValue(hex[i * 2 + 1]);
            if (hi < 0 || lo < 0)
            {
                for (int k = 0; k < outb.Length; k++) outb[k] = 0;
                return null;
            }
            // High digit shifted into the top four bits: 'a' then '3' gives (10 << 4) | 3 = 163,
            // which is 0xA3.
            outb[i] = (byte)((hi << 4) | lo);
        }
        return outb;
    }

    /// <summary>
    /// -1 marks a byte that is not a hex digit; callers check for any negative value, so no real
    /// digit value can be mistaken for it.
    /// </summary>
    private static int HexDigitValue(byte c)
    {
        if (c >= (byte)'0' && c <= (byte)'9') return c - (byte)'0';
        if (c >= (byte)'a' && c <= (byte)'f') return c - (byte)'a' + 10;
        if (c >= (byte)'A' && c <= (byte)'F') return c - (byte)'A' + 10;
        return -1;
    }

    /// <summary>
    /// Overwrites the array in place; a null array is ignored.
    /// </summary>
    public static void ZeroBytes(byte[] b)
    {
        if (b == null) return;
        for (int i = 0; i < b.Length; i++) b[i] = 0;
    }

	/// <summary>
	/// AES-128-CBC with PKCS7 padding over the UTF-8 text, returned as base64. Because PKCS7 is not
	/// zero padding, only AesDecryptFromBase64 here reads it back. A wrong key or IV length throws
	/// to the caller.
	/// </summary>
	public static string EncryptAesToBase64(string plainText, string key, string iv)
	{
		RijndaelManaged rijndaelManaged = new RijndaelManaged();
		string result;
		try
		{
			rijndaelManaged.KeySize = 128;
			rijndaelManaged.BlockSize = 128;
			rijndaelManaged.Mode = CipherMode.CBC;
			rijndaelManaged.Padding = PaddingMode.PKCS7;
			rijndaelManaged.Key = Encoding.UTF8.GetBytes(key);
			rijndaelManaged.IV = Encoding.UTF8.GetBytes(iv);
			ICryptoTransform transform = rijndaelManaged.CreateEncryptor(rijndaelManaged.Key, rijndaelManaged.IV);
			byte[] bytes = Encoding.UTF8.GetBytes(plainText);
			MemoryStream memoryStream = new MemoryStream();
			byte[] array;
			try
			{
				CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
				try
				{
					cryptoStream.Write(bytes, 0, bytes.Length);
					cryptoStream.FlushFinalBlock();
					// The array is copied after FlushFinalBlock so the padding block is included.
					// PKCS7 always adds 1 to 16 bytes, so 16 bytes of text become 32 bytes of
					// ciphertext.
					array = memoryStream.ToArray();
				}
				finally
				{
					if (cryptoStream != null)
					{
						((IDisposable)cryptoStream).Dispose();
					}
				}
			}
			finally
			{
				if (memoryStream != null)
				{
					((IDisposable)memoryStream).Dispose();
				}
			}
			result = Convert.ToBase64String(array);
		}
		finally
		{
			if (rijndaelManaged != null)
			{
				((IDisposable)rijndaelManaged).Dispose();
			}
		}
		return result;
	}

	/// <summary>
	/// Runs a hidden process with both output streams redirected. Standard output is collected
	/// through the event on another thread while standard error is read here until it ends, so
	/// neither pipe can fill and stall the child. Exit code 0 returns the output; any other code
	/// throws with stderr first and then stdout.
	/// </summary>
	public static string RunProcessOrThrow(string fullfilepath, string args)
	{
		Process process = new Process();
		process.StartInfo.FileName = fullfilepath;
		bool flag = !string.IsNullOrEmpty(args);
		if (flag)
		{
			process.StartInfo.Arguments = args;
		}
		process.StartInfo.CreateNoWindow = true;
		process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
		process.StartInfo.UseShellExecute = false;
		process.StartInfo.RedirectStandardError = true;
		process.StartInfo.RedirectStandardOutput = true;
		StringBuilder output = new StringBuilder();
		process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
		{
			// At end of stream the event fires with e.Data null, and AppendLine(null) adds only a
			// line break, so the collected output ends with an extra blank line.
			output.AppendLine(e.Data);
		};
		string error = null;
		try
		{
			process.Start();
			process.BeginOutputReadLine();
			error = process.StandardError.ReadToEnd();
			// WaitForExit with no timeout also waits for the async output reader to reach end of
			// stream, so the StringBuilder is complete when it is read below.
			process.WaitForExit();
		}
		catch (Exception ex)
		{
			// Only failures in starting or reading are wrapped here, with the quoted command line
			// from FormatCommandLine; a non-zero exit code is handled after the try.
			throw new Exception(StringDecoder2.ResolveString(1901952369) + ProgramHelpers.FormatCommandLine(fullfilepath, args) + StringDecoder2.ResolveString(1901983872) + ex.Message, ex);
		}
		bool flag2 = process.ExitCode == 0;
		string result;
		if (flag2)
		{
			result = output.ToString();
		}
		else
		{
			StringBuilder stringBuilder = new StringBuilder();
			bool flag3 = !string.IsNullOrEmpty(error);
			if (flag3)
			{
				stringBuilder.AppendLine(error);
			}
			bool flag4 = output.Length != 0;
			if (flag4)
			{
				stringBuilder.AppendLine(output.ToString());
			}
			throw new Exception(stringBuilder.ToString());
		}
		return result;
	}

	/// <summary>
	/// Returns true only when the child exits within timeoutMs, whatever its exit code. On a
	/// timeout it starts a second command built from resolved strings and the child's Id, then
	/// calls Kill if the child is still running, and returns false. Start failures also return
	/// false.
	/// </summary>
	public static bool RunProcessWithTimeout(string fullfilepath, string args, int timeoutMs)
	{
		Process process = new Process();
		process.StartInfo.FileName = fullfilepath;
		bool flag = !string.IsNullOrEmpty(args);
		if (flag)
		{
			process.StartInfo.Arguments = args;
		}
		process.StartInfo.CreateNoWindow = true;
		process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
		process.StartInfo.UseShellExecute = false;
		process.StartInfo.RedirectStandardInput = true;
		process.StartInfo.RedirectStandardOutput = true;
		process.StartInfo.RedirectStandardError = true;
		try
		{
			process.Start();
			// Closing the redirected stdin at once means a child that reads input gets end of
			// stream instead of waiting until the timeout.
			try { process.StandardInput.Close(); } catch { }

			// Both readers start with no handlers attached, so the text is thrown away, but the
			// pipes are drained and a talkative child cannot block on a full buffer.
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			if (process.WaitForExit(timeoutMs))
				return true;

			try
			{
				try
				{
					// Process.Start here does not wait for the helper command, so Kill below is a
					// fallback for a child that is still alive; both steps swallow their own
					// errors.
					Process.Start(new ProcessStartInfo(StringDecoder2.ResolveString(1901945489), StringDecoder2.ResolveString(1901945506) + process.Id + StringDecoder2.ResolveString(1901945534))
					{
						CreateNoWindow = true,
						WindowStyle = ProcessWindowStyle.Hidden,
						UseShellExecute = false
					});
				}
				catch { }

				if (!process.HasExited) process.Kill();
			}
			catch { }
			return false;
		}
		catch (Exception)
		{
			return false;
		}
		finally
		{
			// The finally disposes the Process object on every path, including the early return
			// true.
			try { process.Dispose(); } catch { }
		}
	}

	// Return: 1 = OK, 0 = fail, -1 = UAC canceled (1223), -2 = timeout/kill, -3 = other error
	public static int RunElevatedProcess(string fullFilePath, string args, int timeoutMs)
	{
		// Verb only takes effect with UseShellExecute true, and with the shell doing the launch no
		// stream can be redirected, so the result comes from the exit code alone.
		ProcessStartInfo psi = new ProcessStartInfo()
		{
			FileName = fullFilePath,
			Arguments = args ?? string.Empty,
			UseShellExecute = true,
			Verb = StringDecoder2.ResolveString(1901945545),
			WindowStyle = ProcessWindowStyle.Hidden,
			CreateNoWindow = true
		};

		Process process = null;

		try
		{
			process = Process.Start(psi);
			// With shell execution, Process.Start can return null when no new process object is
			// available; that is reported as -3, not as success.
			if (process == null)
				return -3;

			// không dùng ReadToEnd() -> tránh hang
			if (process.WaitForExit(timeoutMs))
				return (process.ExitCode == 0) ? 1 : 0;

			try
			{
				try
				{
					Process.Start(new ProcessStartInfo(StringDecoder2.ResolveString(1901945489), StringDecoder2.ResolveString(1901945506) + process.Id + StringDecoder2.ResolveString(1901945534))
					{
						CreateNoWindow = true,
						WindowStyle = ProcessWindowStyle.Hidden,
						UseShellExecute = false
					});
				}
				catch { }

				if (!process.HasExited) process.Kill();
			}
			catch { }

			// Reached after the timeout handling, whether or not the kill worked.
			return -2;
		}
		catch (Win32Exception ex)
		{
			// user Cancel UAC
			if (ex.NativeErrorCode == 1223)
				return -1;

			return -3;
		}
		catch (Exception)
		{
			return -3;
		}
		finally
		{
			try { if (process != null) process.Dispose(); } catch { }
		}
	}

    /// <summary>
    /// Wraps the file name and any arguments in the resolved delimiter at both ends. Empty args
    /// leave out the separator, so only the file name appears. It is used only in
    /// RunProcessOrThrow's start-failure message.
    /// </summary>
    private static string FormatCommandLine(string fileName, string args)
	{
		return StringDecoder2.ResolveString(1901945541) + fileName + (string.IsNullOrEmpty(args) ? string.Empty : (StringDecoder2.ResolveString(1901969626) + args)) + StringDecoder2.ResolveString(1901945541);
	}

	/// <summary>
	/// Looks for running processes by the file name, without extension, of a resolved path; if
	/// there are any, it runs a resolved command through RunProcessOrThrow. A non-zero exit or any
	/// other error is swallowed, so the caller never learns whether it worked.
	/// </summary>
	public static void KillVpnProcessesIfRunning()
	{
		try
		{
			bool flag = CollectionHelpers.ArrayHasItems<Process>(Process.GetProcessesByName(Path.GetFileNameWithoutExtension(StringDecoder2.ResolveString(1901945565))));
			if (flag)
			{
				ProgramHelpers.RunProcessOrThrow(StringDecoder2.ResolveString(1901945571), StringDecoder2.ResolveString(1901945584));
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// GetProcessesByName matches only the file name without extension, so a same-named process
	/// from another folder also triggers the command, while the command arguments carry the full
	/// filePath.
	/// </summary>
	public static void KillProcessByPath(string filePath)
	{
		try
		{
			bool flag = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(filePath)).Length != 0;
			if (flag)
			{
				ProgramHelpers.RunProcessOrThrow(StringDecoder2.ResolveString(1901945571), StringDecoder2.ResolveString(1901945375) + filePath + StringDecoder2.ResolveString(1901945364));
			}
		}
		catch (Exception)
		{
		}
	}

	public static bool IsValidIpv4Address(string address)
	{
		bool result;
		byte b;
		if (string.IsNullOrWhiteSpace(address))
		{
			result = false;
		}
		else
		{
			string[] array = address.Split(new char[]
			{
				'.'
			});
			// b only receives the parsed value and is never read; All stops at the first part that
			// fails.
			result = ((array.Length == 4) && Enumerable.All<string>(array, (string part) => byte.TryParse(part, out b)));
		}
		return result;
	}

	/// <summary>
	/// Copies the SecureString into a managed string, encodes it as UTF-16, protects it with DPAPI
	/// for the current Windows user with the shared entropy, and returns base64. Only the same
	/// user, with the same entropy, can reverse it.
	/// </summary>
	public static string ToProtectedString(this SecureString value)
	{
		string result;
		if (value == null)
		{
			result = null;
		}
		else
		{
			byte[] inArray = ProtectedData.Protect(Encoding.Unicode.GetBytes(value.ToPlainString()), dataProtectionEntropy, DataProtectionScope.CurrentUser);
			result = Convert.ToBase64String(inArray);
		}
		return result;
	}

	/// <summary>
	/// Reverses ToProtectedString. Null input gives null, but any failure, such as bad base64,
	/// another user's data or changed entropy, gives an empty SecureString, so callers cannot tell
	/// a failure from an empty secret.
	/// </summary>
	public static SecureString ToSecureProtectedString(this string value)
	{
        SecureString result;
		if (value == null)
		{
			result = null;
		}
		else
		{
			try
			{
				byte[] bytes = ProtectedData.Unprotect(Convert.FromBase64String(value), dataProtectionEntropy, DataProtectionScope.CurrentUser);
				result = Encoding.Unicode.GetString(bytes).ToSecureString();
			}
			catch
			{
				result = new SecureString();
			}
		}
		return result;
	}

	/// <summary>
	/// Stops at 1001 characters: num is compared before it is incremented, so indexes 0 through
	/// 1000 are appended and the 1002nd character breaks the loop. The result is read-only, and a
	/// later AppendChar throws InvalidOperationException.
	/// </summary>
	public static SecureString ToSecureString(this IEnumerable<char> chars)
	{
		SecureString secureString = new SecureString();
		int num = 0;
		foreach (char c in chars)
		{
			bool flag = num++ > 1000;
			if (flag)
			{
				break;
			}
			secureString.AppendChar(c);
		}
		secureString.MakeReadOnly();
		return secureString;
	}

	/// <summary>
	/// Copies the secret into an unmanaged BSTR, builds a managed string from it, and in the
	/// finally zeroes and frees the BSTR even if the copy throws.
	/// </summary>
	public static string ToPlainString(this SecureString value)
	{
		string result;
		if (value == null)
		{
			result = null;
		}
		else
		{
			IntPtr intPtr = Marshal.SecureStringToBSTR(value);
			try
			{
				result = Marshal.PtrToStringBSTR(intPtr);
			}
			finally
			{
				Marshal.ZeroFreeBSTR(intPtr);
			}
		}
		return result;
	}

	/// <summary>
	/// AES-CBC with PKCS7; the key length picks the variant, so 16, 24 or 32 UTF-8 bytes give 128,
	/// 192 or 256 bits, and any other length throws. A StreamWriter using Encoding.UTF8 writes that
	/// encoding's byte-order mark to the non-seekable CryptoStream, so the encrypted text begins
	/// with those bytes; AesDecryptFromBase64's StreamReader strips them again.
	/// </summary>
	public static string AesEncryptToBase64(string plainText, string key, string iv)
	{
        byte[] bytes = Encoding.UTF8.GetBytes(key);
        byte[] bytes2 = Encoding.UTF8.GetBytes(iv);
        AesManaged aesManaged = new AesManaged();
        string result;
        try
        {
            aesManaged.Key = bytes;
            aesManaged.IV = bytes2;
            aesManaged.Mode = CipherMode.CBC;
            aesManaged.Padding = PaddingMode.PKCS7;
            ICryptoTransform transform = aesManaged.CreateEncryptor(aesManaged.Key, aesManaged.IV);
            MemoryStream memoryStream = new MemoryStream();
            try
            {
                CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
                try
                {
                    StreamWriter streamWriter = new StreamWriter(cryptoStream, Encoding.UTF8);
                    try
                    {
                        streamWriter.Write(plainText);
                    }
                    finally
                    {
                        if (streamWriter != null)
                        {
                            ((IDisposable)streamWriter).Dispose();
                        }
                    }
                }
                finally
                {
                    if (cryptoStream != null)
                    {
                        ((IDisposable)cryptoStream).Dispose();
                    }
                }
            }
            finally
            {
                if (memoryStream != null)
                {
                    ((IDisposable)memoryStream).Dispose();
                }
            }
            // ToArray is read after every stream is disposed. Disposing the writer and
            // CryptoStream flushes the final padded block, and a closed MemoryStream still returns
            // its data.
            result = Convert.ToBase64String(memoryStream.ToArray());
        }
        finally
        {
            if (aesManaged != null)
            {
                ((IDisposable)aesManaged).Dispose();
            }
        }
        return result;
	}

	/// <summary>
	/// Reverses AesEncryptToBase64 and also reads EncryptAesToBase64 output, since both use CBC
	/// with PKCS7. Invalid base64 throws before the try, and a wrong key or bad padding throws
	/// CryptographicException to the caller. An empty result only means the plaintext was empty.
	/// </summary>
	public static string AesDecryptFromBase64(string cipherText, string key, string iv)
	{
        byte[] bytes = Encoding.UTF8.GetBytes(key);
        byte[] bytes2 = Encoding.UTF8.GetBytes(iv);
        byte[] array = Convert.FromBase64String(cipherText);
        string result = string.Empty;
        AesManaged aesManaged = new AesManaged();
        try
        {
            aesManaged.Key = bytes;
            aesManaged.IV = bytes2;
            aesManaged.Mode = CipherMode.CBC;
            aesManaged.Padding = PaddingMode.PKCS7;
            ICryptoTransform transform = aesManaged.CreateDecryptor(aesManaged.Key, aesManaged.IV);
            MemoryStream memoryStream = new MemoryStream(array);
            try
            {
                CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Read);
                try
                {
                    StreamReader streamReader = new StreamReader(cryptoStream, Encoding.UTF8);
                    try
                    {
                        result = streamReader.ReadToEnd();
                    }
                    finally
                    {
                        if (streamReader != null)
                        {
                            ((IDisposable)streamReader).Dispose();
                        }
                    }
                }
                finally
                {
                    if (cryptoStream != null)
                    {
                        ((IDisposable)cryptoStream).Dispose();
                    }
                }
            }
            finally
            {
                if (memoryStream != null)
                {
                    ((IDisposable)memoryStream).Dispose();
                }
            }
        }
        finally
        {
            if (aesManaged != null)
            {
                ((IDisposable)aesManaged).Dispose();
            }
        }
		return result;
	}

	/// <summary>
	/// Opening an existing hidden file for overwrite fails on Windows with an access error, so the
	/// old file is deleted first. If that delete fails, the write below is likely to throw and the
	/// method returns false. It returns true even if setting the Hidden attribute fails.
	/// </summary>
	public static bool WriteHiddenFile(string path, string content)
	{
        try
        {
            bool exists = new FileInfo(path).Exists;
            if (exists)
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception)
                {
                }
            }
            StreamWriter streamWriter = new StreamWriter(path, false, Encoding.UTF8);
            try
            {
                streamWriter.Write(content);
            }
            finally
            {
                if (streamWriter != null)
                {
                    ((IDisposable)streamWriter).Dispose();
                }
            }
            try
            {
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
            }
            catch (Exception)
            {
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
	}

	public static string GetShortPath(string filepath)
	{
		// The 1024-character buffer caps the result. GetShortPathName needs the file to exist; on
		// failure it writes nothing and an empty string comes back, because the int result is not
		// checked.
		StringBuilder stringBuilder = new StringBuilder(1024);
		ProgramHelpers.GetShortPathName(filepath, stringBuilder, stringBuilder.Capacity);
		return stringBuilder.ToString();
	}

	public static string GetSpecialFolderPath()
	{
		// 260-character buffer for folder 41; a false return is ignored, so a failure yields an
		// empty string.
		StringBuilder stringBuilder = new StringBuilder(260);
		ProgramHelpers.SHGetSpecialFolderPath(IntPtr.Zero, stringBuilder, 41, false);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Looks only at the first adapter that is up and not loopback, in the order Windows lists
	/// them. If its address is not 12 characters, the resolved fallback is returned even when a
	/// later adapter would have qualified.
	/// </summary>
	public static string GetMacAddress()
	{
        string result;
        try
        {
            NetworkInterface firstOrDefault = Enumerable.FirstOrDefault(NetworkInterface.GetAllNetworkInterfaces(), (NetworkInterface adapter) => adapter.OperationalStatus == OperationalStatus.Up && !(adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback));
            bool flag = firstOrDefault != null;
            if (flag)
            {
                string text = firstOrDefault.GetPhysicalAddress().ToString();
                bool flag2 = text.Length == 12;
                if (flag2)
                {
                    // Splits the 12 characters into six two-character pairs, so "001A2B3C4D5E"
                    // becomes "00", "1A", "2B" and so on, joins them with the resolved separator,
                    // and uppercases the result.
                    result = string.Join(StringDecoder2.ResolveString(1901952035), from i in Enumerable.Range(0, 6)
                                                  select text.Substring(i * 2, 2)).ToUpper();
                    return result;
                }
            }
        }
        catch (Exception)
        {
        }
        result = StringDecoder2.ResolveString(1901945378);
        return result;
	}

	/// <summary>
	/// MD5 of the UTF-8 bytes, returned as 32 lowercase hex characters once the resolved separator
	/// is removed from the BitConverter text.
	/// </summary>
	public static string ComputeMd5Hex(string text)
	{
		using (MD5 md5 = MD5.Create())
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			return BitConverter.ToString(md5.ComputeHash(bytes)).Replace(StringDecoder2.ResolveString(1901952035), string.Empty).ToLower();
		}
	}

	/// <summary>
	/// Runs a resolved WMI query and keeps the named property of the last object returned. A null
	/// property makes ToString throw, and the catch then returns whatever value was stored before,
	/// or empty.
	/// </summary>
	public static string GetSystemSerialNumber()
	{
		string result = string.Empty;
		try
		{
			using (ManagementObjectCollection.ManagementObjectEnumerator enumerator = new ManagementObjectSearcher(StringDecoder2.ResolveString(1901945418)).Get().GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ManagementObject managementObject = (ManagementObject)enumerator.Current;
					result = managementObject[StringDecoder2.ResolveString(1901945467)].ToString();
				}
			}
			return result;
		}
		catch (Exception)
		{
		}
		return result;
	}

	/// <summary>
	/// Base64 of the UTF-8 text of the MAC string followed by the serial, cached in cachedDeviceId
	/// after the first success. Both helpers swallow their own errors, so a machine with no
	/// qualifying adapter and no serial still gets a stable id from the two fallbacks.
	/// </summary>
	public static string GetDeviceId()
	{
		string result;
		try
		{
			bool flag = ProgramHelpers.cachedDeviceId.Length > 0;
			if (flag)
			{
				result = ProgramHelpers.cachedDeviceId;
			}
			else
			{
				ProgramHelpers.cachedDeviceId = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Concat(new string[]
				{
					ProgramHelpers.GetMacAddress(),
					ProgramHelpers.GetSystemSerialNumber()
				})));
				result = ProgramHelpers.cachedDeviceId;
			}
		}
		catch (Exception)
		{
			// This fallback is not cached, so each failing call returns a new random 16-character
			// value; random.Next(62) picks indexes 0 to 61 in the resolved string.
			Random random = new Random();
			char[] array = new char[16];
			for (int i = 0; i < array.Length; i++)
			{
				array[i] = StringDecoder2.ResolveString(1901945736)[random.Next(62)];
			}
			result = new string(array);
		}
		return result;
	}

	/// <summary>
	/// Returns the cached value if there is one; otherwise it downloads the body of a resolved URL
	/// with WebClient and caches it untrimmed. If that fails, it tries DnsHttpClient with the same
	/// URL and caches the trimmed result. When both fail it returns empty without caching, so the
	/// next call tries again.
	/// </summary>
	public static string GetPublicIpAddress()
	{
        try
        {
            bool flag = cachedPublicIp.Length > 0;
            if (flag)
            {
                return cachedPublicIp;
            }

            cachedPublicIp = new WebClient().DownloadString(StringDecoder2.ResolveString(1901945795));
            return cachedPublicIp;
        }
        catch (Exception)
        {
            try
            {
                string ip = DnsHttpClient.RequestUrl(StringDecoder2.ResolveString(1901945795), StringDecoder2.ResolveString(1901980305), null, null, 8000);

                if (!string.IsNullOrWhiteSpace(ip))
                {
                    cachedPublicIp = ip.Trim();
                    return cachedPublicIp;
                }
            }
            catch
            {
            }

            return string.Empty;
        }
	}

	/// <summary>
	/// Returns the first IPv4 unicast address of the first adapter that is up, not loopback and has
	/// one, in the order Windows lists them; it returns empty otherwise. Errors are written to the
	/// console and also give empty.
	/// </summary>
	public static string GetLocalIpAddress()
	{
		string result;
		try
		{
			foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
			{
				bool flag = networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback;
				if (flag)
				{
					using (IEnumerator<UnicastIPAddressInformation> enumerator2 = networkInterface.GetIPProperties().UnicastAddresses.GetEnumerator())
					{
						while (enumerator2.MoveNext())
						{
							UnicastIPAddressInformation unicastIPAddressInformation = enumerator2.Current;
							bool flag2 = unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork;
							if (flag2)
							{
								result = unicastIPAddressInformation.Address.ToString();
								return result;
							}
						}
					}
				}
			}
			result = string.Empty;
		}
		catch (Exception ex)
		{
			Console.WriteLine(StringDecoder2.ResolveString(1901945839) + ex.Message);
			result = string.Empty;
		}
		return result;
	}

	public static int GetLocalPort()
	{
		return ProgramHelpers.localPort;
	}

	private static void SetLocalPort(int port)
	{
		ProgramHelpers.localPort = port;
	}

	/// <summary>
	/// Resolves host, then scans active TCP connections for one in the Established state whose
	/// remote address is any resolved address and whose remote port equals port. For example, a
	/// connection from local port 51234 to the host's port 443 returns 51234 and stores it in
	/// localPort. DNS failure or no match returns 0 and leaves localPort as it was.
	/// </summary>
	public static int FindLocalPortForHost(string host, int port)
	{
		try
		{
			IPAddress[] hostAddresses = Dns.GetHostAddresses(host);
			bool flag = hostAddresses != null && hostAddresses.Length != 0;
			if (flag)
			{
				TcpConnectionInformation[] activeTcpConnections = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections();
				for (int i = 0; i < activeTcpConnections.Length; i++)
				{
					TcpConnectionInformation connection = activeTcpConnections[i];
					bool flag2 = Enumerable.Any<IPAddress>(hostAddresses, (IPAddress x) => connection.RemoteEndPoint.Address.Equals(x)) && connection.RemoteEndPoint.Port == port && connection.State == TcpState.Established;
					if (flag2)
					{
						ProgramHelpers.SetLocalPort(connection.LocalEndPoint.Port);
						return ProgramHelpers.GetLocalPort();
					}
				}
			}
		}
		catch (Exception)
		{
		}
		return 0;
	}

	/// <summary>
	/// Maps states 0, 1, 3 and 4 to resolved strings; state 2 and every other value get the
	/// default. These are the same four resolved ids that RunActionForState and ConnectToServer use
	/// for the same numbers.
	/// </summary>
	public static string GetConnectionStateText(int state)
	{
		string result;
		switch (state)
		{
            case 0:
                result = StringDecoder2.ResolveString(1901979269);
                break;
            case 1:
                result = StringDecoder2.ResolveString(1901970586);
                break;
            case 3:
                result = StringDecoder2.ResolveString(1901979313);
                break;
            case 4:
                result = StringDecoder2.ResolveString(1901977856);
                break;
            default:
                result = StringDecoder2.ResolveString(1901945628);
                break;
		}
		return result;
	}

	/// <summary>
	/// Uses NtpClock uptime in milliseconds, not wall-clock time, so changes to the system clock do
	/// not affect the elapsed count.
	/// </summary>
	public static void StartElapsedTimer()
	{
        timerStart = NtpClock.GetUptimeMilliseconds();
	}

    public static int GetElapsedSeconds()
    {
        // Integer division rounds down: 2999 ms gives 2 seconds. A negative difference becomes 0,
        // and anything above int.MaxValue is capped.
        long num = (NtpClock.GetUptimeMilliseconds() - timerStart) / 1000L;
        if (num < 0L)
        {
            return 0;
        }
        if (num > 2147483647L)
        {
            return int.MaxValue;
        }
        return (int)num;
    }

	/// <summary>
	/// Reads two properties from the first WMI result, a text that is lowercased and an integer,
	/// then picks a branch by whether the integer is 1. In each branch the resolved substrings are
	/// tested in a fixed order and the first match wins, so the order matters when one pattern is
	/// contained in another. With no WMI results, num stays 0 and the first branch runs.
	/// </summary>
	public static string GetWindowsVersionName()
	{
		string text;
		try
		{
			text = string.Empty;
			int num = 0;
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(StringDecoder2.ResolveString(1901945646)))
			{
				foreach (ManagementBaseObject managementObject in searcher.Get())
				{
					text = managementObject[StringDecoder2.ResolveString(1901952017)].ToString();
					num = Convert.ToInt32(managementObject[StringDecoder2.ResolveString(1901945705)]);
					break;
				}
			}
			text = text.ToLower();
			bool flag = num != 1;
			if (flag)
			{
				bool flag2 = text.Contains(StringDecoder2.ResolveString(1901945727));
				if (flag2)
				{
					return StringDecoder2.ResolveString(1901945716);
				}
				bool flag3 = text.Contains(StringDecoder2.ResolveString(1901944967));
				if (flag3)
				{
					return StringDecoder2.ResolveString(1901944988);
				}
				bool flag4 = text.Contains(StringDecoder2.ResolveString(1901945007));
				if (flag4)
				{
					return StringDecoder2.ResolveString(1901944996);
				}
				bool flag5 = text.Contains(StringDecoder2.ResolveString(1901945015));
				if (flag5)
				{
					return StringDecoder2.ResolveString(1901945036);
				}
				bool flag6 = text.Contains(StringDecoder2.ResolveString(1901945055));
				if (flag6)
				{
					return StringDecoder2.ResolveString(1901945065);
				}
				bool flag7 = text.Contains(StringDecoder2.ResolveString(1901945082));
				if (flag7)
				{
					return StringDecoder2.ResolveString(1901945079);
				}
				bool flag8 = text.Contains(StringDecoder2.ResolveString(1901944834));
				if (flag8)
				{
					return StringDecoder2.ResolveString(1901944860);
				}
				bool flag9 = text.Contains(StringDecoder2.ResolveString(1901944877));
				if (flag9)
				{
					return StringDecoder2.ResolveString(1901944890);
				}
				return StringDecoder2.ResolveString(1901944885);
			}
			else
			{
				bool flag10 = text.Contains(StringDecoder2.ResolveString(1901944903));
				if (flag10)
				{
					return StringDecoder2.ResolveString(1901944918);
				}
				bool flag11 = text.Contains(StringDecoder2.ResolveString(1901944940));
				if (flag11)
				{
					return StringDecoder2.ResolveString(1901944947);
				}
				bool flag12 = text.Contains(StringDecoder2.ResolveString(1901945225));
				if (flag12)
				{
					return StringDecoder2.ResolveString(1901945247);
				}
				bool flag13 = text.Contains(StringDecoder2.ResolveString(1901945237));
				if (flag13)
				{
					return StringDecoder2.ResolveString(1901945253);
				}
				bool flag14 = text.Contains(StringDecoder2.ResolveString(1901945276));
				if (flag14)
				{
					return StringDecoder2.ResolveString(1901945292);
				}
				bool flag15 = text.Contains(StringDecoder2.ResolveString(1901945307));
				if (flag15)
				{
					return StringDecoder2.ResolveString(1901945322);
				}
				return StringDecoder2.ResolveString(1901945312);
			}
		}
		catch
		{
			// Any WMI or conversion failure returns the same resolved default as the second
			// branch's final fallback.
			text = StringDecoder2.ResolveString(1901945312);
		}
		return text;
	}

	/// <summary>
	/// Steps in powers of 1024 and formats the quotient with a resolved format string and the unit
	/// suffix for that step. For example, 5242880 falls in the 1048576 step and gives 5 before
	/// formatting. Negative values take the first branch and print as raw numbers.
	/// </summary>
	public static string FormatByteSize(long bytes)
	{
		string result;
		if (bytes < 1024L)
		{
			result = bytes.ToString() + StringDecoder2.ResolveString(1901969806);
		}
		else if (bytes >= 1024L && bytes < 1048576L)
		{
			result = ((double)bytes / 1024.0).ToString(StringDecoder2.ResolveString(1901945342)) + StringDecoder2.ResolveString(1901945333);
		}
		else if (bytes >= 1048576L && bytes < 1073741824L)
		{
			result = ((double)bytes / 1048576.0).ToString(StringDecoder2.ResolveString(1901945342)) + StringDecoder2.ResolveString(1901945091);
		}
		else if (bytes >= 1073741824L && bytes < 1099511627776L)
		{
			result = ((double)bytes / 1073741824.0).ToString(StringDecoder2.ResolveString(1901945342)) + StringDecoder2.ResolveString(1901945113);
		}
		else if (bytes >= 1099511627776L && bytes < 1125899906842624L)
		{
			result = ((double)bytes / 1099511627776.0).ToString(StringDecoder2.ResolveString(1901945342)) + StringDecoder2.ResolveString(1901945111);
		}
		else if (bytes >= 1125899906842624L && bytes < 1152921504606846976L)
		{
			result = ((double)bytes / 1125899906842624.0).ToString(StringDecoder2.ResolveString(1901945342)) + StringDecoder2.ResolveString(1901945133);
		}
		else if (bytes >= 1152921504606846976L)
		{
			result = ((double)bytes / 1.152921504606847E+18).ToString(StringDecoder2.ResolveString(1901945342)) + StringDecoder2.ResolveString(1901945147);
		}
		else
		{
			result = bytes.ToString() + StringDecoder2.ResolveString(1901969806);
		}
		return result;
	}

	/// <summary>
	/// Returns { target, arguments }, both empty when the file does not exist. The shortcut is read
	/// through a COM object created from a resolved CLSID and opened with the path by
	/// __n9f272df1f7e4e700acb33223; COM errors reach the caller.
	/// </summary>
	public static string[] ReadShortcutTarget(string shortcutPath)
	{
		string[] array = new string[]
		{
			string.Empty,
			string.Empty
		};
		bool flag = File.Exists(shortcutPath);
		if (flag)
		{
			ShellObject shell = (ShellObject)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(StringDecoder2.ResolveString(1901945137))));
			IWshRuntimeLibrary.IWshShortcut wshShortcut = (IWshRuntimeLibrary.IWshShortcut)shell.__n9f272df1f7e4e700acb33223(shortcutPath);
			array[0] = wshShortcut.TargetPath;
			array[1] = wshShortcut.Arguments;
		}
		return array;
	}

	/// <summary>
	/// For each subdirectory of scanPath, it adds the files there that match the resolved pattern
	/// and then recurses into it. Files directly inside scanPath are never added. An exception in
	/// one directory ends the loop at that level and is written to the console, which skips any
	/// remaining sibling folders there.
	/// </summary>
	public static void CollectShortcutFiles(string scanPath)
	{
		try
		{
			string[] directories = Directory.GetDirectories(scanPath);
			foreach (string text in directories)
			{
				string[] files = Directory.GetFiles(text, StringDecoder2.ResolveString(1901953630));
				bool flag = files != null && files.Length != 0;
				if (flag)
				{
					ProgramHelpers.shortcutFiles.AddRange(files);
				}
				ProgramHelpers.CollectShortcutFiles(text);
			}
		}
		catch (Exception ex)
		{
			Console.WriteLine(ex.Message);
		}
	}

	/// <summary>
	/// Gathers shortcuts matching a resolved pattern from the user's desktop and the common desktop
	/// and skips names or targets that contain resolved text. When the target contains another
	/// resolved text, it scans a resolved folder next to that target and builds a profile for each
	/// collected file whose path contains a pending item's file name. Otherwise it builds one
	/// profile from the shortcut itself. Each file is processed in its own try, so one broken
	/// shortcut does not stop the rest.
	/// </summary>
	public static List<ServerProfile> GetDesktopShortcutEntries()
	{
        ServerProfile shortcut;
        string[] array;
        ServerProfile shortcut2;
		List<ServerProfile> list = new List<ServerProfile>();
		try
		{
			DirectoryInfo directoryInfo = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
			List<FileInfo> list2 = new List<FileInfo>();
			FileInfo[] files = directoryInfo.GetFiles(StringDecoder2.ResolveString(1901945198));
			bool flag = files != null && files.Length != 0;
			if (flag)
			{
				list2.AddRange(files);
			}
			DirectoryInfo directoryInfo2 = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
			files = directoryInfo2.GetFiles(StringDecoder2.ResolveString(1901945198));
			bool flag2 = files != null && files.Length != 0;
			if (flag2)
			{
				list2.AddRange(files);
			}
			foreach (FileInfo fileInfo in list2)
			{
				try
				{
					bool flag3 = !fileInfo.FullName.ToLower().Contains(StringDecoder2.ResolveString(1901945210));
					if (flag3)
					{
						array = ProgramHelpers.ReadShortcutTarget(fileInfo.FullName);
						bool flag4 = array.Length >= 2 && array[0] != null && !array[0].ToLower().Contains(StringDecoder2.ResolveString(1901945205));
						if (flag4)
						{
							bool flag5 = array[0].ToLower().Contains(StringDecoder2.ResolveString(1901946500));
							if (flag5)
							{
								string directoryName = Path.GetDirectoryName(array[0]);
								bool flag6 = directoryName != null && !StringExtensions.IsNullOrEmpty(directoryName);
								if (flag6)
								{
									string text = directoryName + StringDecoder2.ResolveString(1901946516);
									// The list is static and only ever grows inside
									// CollectShortcutFiles, so it is cleared here so that each
									// matching shortcut uses only its own scan.
									ProgramHelpers.shortcutFiles.Clear();
									ProgramHelpers.CollectShortcutFiles(text);
									List<PendingItem> list3 = AppSettings.GetInstance().GetPendingItems();
									bool flag7 = list3 != null;
									if (flag7)
                                    {
                                        foreach (PendingItem item in list3)
										{
											try
											{
                                                foreach (string text2 in ProgramHelpers.shortcutFiles)
												{
													// A case-insensitive substring match, so one pending
													// item can match several files and each match adds
													// its own profile; a null mFileName throws and skips
													// the rest of that item's files.
													bool flag8 = text2.ToLower().Contains(item.mFileName.ToLower());
													if (flag8)
													{
                                                        shortcut2 = new ServerProfile();
                                                        ServerProfile entry = shortcut2;
                                                        DateTime dateTime = NtpClock.GetCurrentUtc();
                                                        // The id is the current UTC tick count, so profiles
                                                        // created within the same tick share an id.
                                                        entry.id = Convert.ToString(dateTime.Ticks);
                                                        shortcut2.exe_path = text2;
                                                        shortcut2.paramter = item.mParam;
                                                        shortcut2.name = item.mName;
                                                        // The resolved suffixes are added only for the first
                                                        // matching path test, so a path that would match
                                                        // both gets only the first suffix.
                                                        bool flag9 = text2.ToLower().Contains(StringDecoder2.ResolveString(1901946556));
                                                        if (flag9)
                                                        {
                                                            shortcut2.name += StringDecoder2.ResolveString(1901946568);
														}
                                                        else if (text2.ToLower().Contains(StringDecoder2.ResolveString(1901946586)))
                                                        {
                                                            shortcut2.name += StringDecoder2.ResolveString(1901946582);
														}
                                                        list.Add(shortcut2);
													}
												}
											}
											catch (Exception)
											{
											}
										}
									}
								}
							}
							else
							{
                                shortcut = new ServerProfile();
                                shortcut.id = Convert.ToString(NtpClock.GetCurrentUtc().Ticks);
                                shortcut.exe_path = array[0];
                                shortcut.paramter = array[1];
                                shortcut.name = Path.GetFileNameWithoutExtension(fileInfo.FullName);
                                // Profiles with an empty target path or an empty name are dropped
                                // here; the pending-item branch above has no such check.
                                bool flag11 = shortcut.exe_path != null && !StringExtensions.IsNullOrEmpty(shortcut.exe_path) && shortcut.name != null && !StringExtensions.IsNullOrEmpty(shortcut.name);
                                if (flag11)
                                {
                                    list.Add(shortcut);
                                }
                            }
						}
					}
				}
				catch (Exception)
				{
				}
			}
		}
		catch (Exception)
		{
		}
		return list;
	}

	/// <summary>
	/// Applies two resolved regex replacements in order, the second to the output of the first;
	/// null or empty input is returned unchanged.
	/// </summary>
	public static string SanitizeName(string name)
	{
        bool flag = string.IsNullOrEmpty(name);
		string result;
		if (flag)
		{
			result = name;
		}
		else
		{
			string text = Regex.Replace(Regex.Replace(name, StringDecoder2.ResolveString(1901946592), StringDecoder2.ResolveString(1901946611)), StringDecoder2.ResolveString(1901946383), StringDecoder2.ResolveString(1901946384));
			result = text;
		}
		return result;
	}

	/// <summary>
	/// Gets a folder path from the shell object's oit member by passing a resolved folder name to
	/// __n7e159780108535f21b16636a, adds separators, appName and a resolved extension, then sets
	/// the description, target and arguments and saves. Every failure is swallowed, so the caller
	/// gets no sign that the shortcut was not written.
	/// </summary>
	public static void CreateShortcut(string appName, string exePath, string args)
	{
		try
		{
			object desktopLink = StringDecoder2.ResolveString(1901946401);
			ShellObject shell = (ShellObject)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(StringDecoder2.ResolveString(1901945137))));
			string objectValue = (string)shell.oit.__n7e159780108535f21b16636a(ref desktopLink) + StringDecoder2.ResolveString(1901982158) + appName + StringDecoder2.ResolveString(1901973671);
            IWshRuntimeLibrary.IWshShortcut iWshShortcut = (IWshRuntimeLibrary.IWshShortcut)shell.__n9f272df1f7e4e700acb33223(objectValue);
            iWshShortcut.Description = StringDecoder2.ResolveString(1901946419);
            iWshShortcut.TargetPath = exePath;
            iWshShortcut.Arguments = args;
            iWshShortcut.Save();
		}
		catch (Exception)
		{
		}
	}

	public static void ConnectToServer(int serverType, bool forceRefresh)
	{
		// serverType is used only for this 0 to 4 range check and for the retry call below; it
		// does not choose which endpoint is posted to.
		if (serverType < 0 || serverType > 4)
		{
			return;
		}
		// When neither refresh is forced nor the verbose flag is set, a missing or empty streaming
		// list starts one update without a countdown, and execution continues to the session-token
		// thread below.
		if (!forceRefresh && !AppSettings.GetInstance().GetVerboseLogging())
		{
			try
			{
				List<ServerEntry2> streamingServers = AppSettings.GetInstance().GetStreamingServers();
				if (streamingServers == null || streamingServers.Count == 0)
				{
					ProgramHelpers.RunActionForUpdate(StringDecoder2.ResolveString(1901979313), null);
				}
			}
			catch (Exception)
			{
			}
		}
		// Uses the non-short-circuit |, so GetVerboseLogging is read even when forceRefresh is
		// true; either one being true starts the full refresh.
		if (AppSettings.GetInstance().GetVerboseLogging() | forceRefresh)
		{
			// Counts down from 4, one per update below. Interlocked keeps the decrement correct
			// when callbacks arrive on different threads, and RefreshSessionToken runs once, after
			// the fourth update reports done.
			int pending = 4;
			Action onDone = () =>
			{
				if (Interlocked.Decrement(ref pending) == 0)
				{
					ProgramHelpers.RefreshSessionToken();
				}
			};
			ProgramHelpers.RunActionForUpdate(StringDecoder2.ResolveString(1901979269), onDone);
			ProgramHelpers.RunActionForUpdate(StringDecoder2.ResolveString(1901970586), onDone);
			ProgramHelpers.RunActionForUpdate(StringDecoder2.ResolveString(1901979313), onDone);
			ProgramHelpers.RunActionForUpdate(StringDecoder2.ResolveString(1901977856), onDone);
			if (AppSettings.GetInstance().GetVerboseLogging())
			{
				// The verbose flag is cleared only after all four updates have been started, so
				// the next call without forceRefresh takes the token-check path.
				AppSettings.GetInstance().SetVerboseLogging(false);
			}
			return;
		}
		string sessionToken = string.Empty;
		// Runs on a background thread so the caller is not blocked; ApplyCulture runs first
		// because culture settings belong to each thread. The second callback passed to
		// RequestConnection calls ConnectToServer again with the same arguments.
		new Thread(() =>
		{
			try
			{
				ProgramHelpers.ApplyCulture();
				string url = HostSelector.EndpointUrl4 + StringDecoder2.ResolveString(1901978897);
				new WebRequestClient().StartPost(url, false, sessionToken, (string json, bool success) =>
				{
					HostSelector.Instance.RequestConnection(json, () => ProgramHelpers.CheckSessionToken(json), () => ProgramHelpers.ConnectToServer(serverType, forceRefresh));
				});
			}
			catch (Exception)
			{
			}
		})
		{
			IsBackground = true
		}.Start();
	}

	/// <summary>
	/// Acts only when the resolved status field equals 1 and a token field is present. A token
	/// different from the stored one triggers three server updates plus LoadRemoteServers, all
	/// sharing a countdown of 4, and the new token is stored only when all four have called onDone.
	/// A non-numeric status makes the int cast throw, and the catch ignores the reply.
	/// </summary>
	private static void CheckSessionToken(string json)
	{
		try
		{
			JObject response = JObject.Parse(json);
			if (response[StringDecoder2.ResolveString(1901982642)] != null && (int)response[StringDecoder2.ResolveString(1901982642)] == 1 && response[StringDecoder2.ResolveString(1901978897)] != null)
			{
				string token = response[StringDecoder2.ResolveString(1901978897)].ToString().Trim();
				string currentToken = AppSettings.GetInstance().GetSessionToken();
				if (token != currentToken)
				{
					int pending = 4;
					Action onDone = () =>
					{
						if (Interlocked.Decrement(ref pending) == 0)
						{
							AppSettings.GetInstance().SetSessionToken(token);
						}
					};
					ProgramHelpers.RunActionForUpdate(StringDecoder2.ResolveString(1901979269), onDone);
					ProgramHelpers.RunActionForUpdate(StringDecoder2.ResolveString(1901970586), onDone);
					ProgramHelpers.RunActionForUpdate(StringDecoder2.ResolveString(1901979313), onDone);
					ServerConfigLoader.LoadRemoteServers(onDone);
				}
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Posts to the same token endpoint as ConnectToServer with an empty session token. The success
	/// callback stores whatever token the reply carries; the other callback does nothing, so a
	/// failed refresh is not retried.
	/// </summary>
	private static void RefreshSessionToken()
	{
		try
		{
			string sessionToken = string.Empty;
			string url = HostSelector.EndpointUrl4 + StringDecoder2.ResolveString(1901978897);
			new WebRequestClient().StartPost(url, false, sessionToken, (string json, bool success) =>
			{
				HostSelector.Instance.RequestConnection(json, () => ProgramHelpers.SaveSessionToken(json), () => { });
			});
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Stores the token with no comparison to the current one, under the same status and field
	/// checks that CheckSessionToken uses.
	/// </summary>
	private static void SaveSessionToken(string json)
	{
		try
		{
			JObject response = JObject.Parse(json);
			if (response[StringDecoder2.ResolveString(1901982642)] != null && (int)response[StringDecoder2.ResolveString(1901982642)] == 1 && response[StringDecoder2.ResolveString(1901978897)] != null)
			{
				string token = response[StringDecoder2.ResolveString(1901978897)].ToString().Trim();
				AppSettings.GetInstance().SetSessionToken(token);
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Maps states 0, 1 and 3 to the same resolved ids as GetConnectionStateText, and sends state 4
	/// to LoadRemoteServers. Any other state calls onDone at once, so a countdown waiting on it
	/// still completes. If starting the update throws, onDone is still invoked once and any error
	/// it throws is swallowed.
	/// </summary>
	public static void RunActionForState(int state, Action onDone)
	{
		try
		{
			string serverId;
			if (state == 0)
			{
				serverId = StringDecoder2.ResolveString(1901979269);
			}
			else if (state == 1)
			{
				serverId = StringDecoder2.ResolveString(1901970586);
			}
			else if (state == 3)
			{
				serverId = StringDecoder2.ResolveString(1901979313);
			}
			else
			{
				if (state == 4)
				{
					ServerConfigLoader.LoadRemoteServers(onDone);
					return;
				}
				if (onDone != null)
				{
					onDone();
				}
				return;
			}
			ProgramHelpers.RunActionForUpdate(serverId, onDone);
		}
		catch (Exception)
		{
			try
			{
				if (onDone != null)
				{
					onDone();
				}
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Posts to EndpointUrl4 plus serverId. On the success callback it applies the lists and then
	/// calls onDone in a finally, so a countdown advances even if applying fails. The other
	/// callback calls this method again with the same onDone, so onDone fires only when some
	/// attempt reaches the success path.
	/// </summary>
	internal static void RunActionForUpdate(string serverId, Action onDone)
	{
		string sessionToken = string.Empty;
		string url = HostSelector.EndpointUrl4 + serverId;
		new WebRequestClient().StartPost(url, true, sessionToken, (string json, bool success) =>
		{
			HostSelector.Instance.RequestConnection(json, () =>
			{
				try
				{
					ProgramHelpers.ApplyServerLists(json, success);
				}
				finally
				{
					try
					{
						if (onDone != null)
						{
							onDone();
						}
					}
					catch
					{
					}
				}
			}, () => ProgramHelpers.RunActionForUpdate(serverId, onDone));
		});
	}

	/// <summary>
	/// Works only when the resolved status is 1; a missing status key throws KeyNotFoundException
	/// in the dictionary lookup and nothing is changed. Each of the three arrays, when present,
	/// replaces its whole AppSettings list, while an absent array keeps the old list. Each item is
	/// parsed in its own try, so a bad entry is skipped instead of stopping the list. The
	/// last-check time is stamped only on status 1.
	/// </summary>
	private static void ApplyServerLists(string json, bool success)
	{
		try
		{
			ServerEntry2 relayServer;
			ServerEntry2 regionServer;
			ServerEntry2 streamingServer;
			JObject response = JObject.Parse(json);
			// ToObject turns a JSON integer into a boxed long, so the value is unboxed as long; a
			// status sent as text or as a decimal number throws here and is ignored.
			if ((long)response.ToObject<Dictionary<string, object>>()[StringDecoder2.ResolveString(1901982642)] == 1L)
			{
				string serverName;
				if (response[StringDecoder2.ResolveString(1901946453)] != null)
				{
					JArray regionItems = (JArray)response[StringDecoder2.ResolveString(1901946453)];
					List<ServerEntry2> regionServers = new List<ServerEntry2>();
					List<string> allowList = AppSettings.GetInstance().GetAllowList();
					foreach (JObject item in regionItems)
					{
						try
						{
							regionServer = new ServerEntry2();
							// Name, address, country and gateway are required: a null value makes
							// Trim throw and the item is skipped. The note may be absent and then
							// becomes empty.
							regionServer.mName = ((string)item[StringDecoder2.ResolveString(1901946468)]).Trim();
							regionServer.mAddress = ((string)item[StringDecoder2.ResolveString(1901946487)]).Trim();
							regionServer.mCountry = ((string)item[StringDecoder2.ResolveString(1901946755)]).Trim();
							regionServer.mPack = Convert.ToInt32((object)item[StringDecoder2.ResolveString(1901946781)]);
							regionServer.gateway_ip = ((string)item[StringDecoder2.ResolveString(1901946792)]).Trim();
							regionServer.mNote = ((string)item[StringDecoder2.ResolveString(1901946814)] ?? string.Empty).Trim();
							// favor is 1 only when the allow list contains the server's GetName()
							// value; a null allow list gives 0 to every server.
							regionServer.favor = (allowList == null || !allowList.Contains(regionServer.GetName())) ? 0 : 1;
							// game_only is true only when the field's trimmed text equals the
							// resolved string exactly.
							regionServer.game_only = item[StringDecoder2.ResolveString(1901946825)] != null && item[StringDecoder2.ResolveString(1901946825)].ToString().Trim() == StringDecoder2.ResolveString(1901970618);
							regionServers.Add(regionServer);
						}
						catch (Exception)
						{
						}
					}
					AppSettings.GetInstance().SetRegionServers(regionServers);
				}
				if (response[StringDecoder2.ResolveString(1901946841)] != null)
				{
					JArray relayItems = (JArray)response[StringDecoder2.ResolveString(1901946841)];
					List<ServerEntry2> relayServers = new List<ServerEntry2>();
					List<string> allowList = AppSettings.GetInstance().GetAllowList();
					foreach (JObject item in relayItems)
					{
						try
						{
							string name = (string)item[StringDecoder2.ResolveString(1901946468)];
							JToken notEncryptToken = item[StringDecoder2.ResolveString(1901946848)];
							string notEncrypt = (notEncryptToken != null ? notEncryptToken.ToString().Trim() : null) ?? string.Empty;
							string address = (string)item[StringDecoder2.ResolveString(1901946869)];
							string country = (string)item[StringDecoder2.ResolveString(1901946755)];
							string port = (string)item[StringDecoder2.ResolveString(1901946626)];
							JToken localPortToken = item[StringDecoder2.ResolveString(1901946653)];
							string localPortText = localPortToken != null ? localPortToken.ToString() : null;
							JToken methodToken = item[StringDecoder2.ResolveString(1901946669)];
							string method = methodToken != null ? methodToken.ToString() : null;
							string password = (string)item[StringDecoder2.ResolveString(1901946680)];
							string gateway = (string)item[StringDecoder2.ResolveString(1901946792)];
							relayServer = new ServerEntry2();
							relayServer.mName = name.Trim();
							relayServer.svNotEncryptSS = notEncrypt.Trim();
							relayServer.mAddress = address.Trim();
							relayServer.mCountry = country.Trim();
							// Convert.ToInt32 of a null string returns 0, so a missing port or
							// local port gives 0 instead of skipping the relay. A missing name,
							// address, country or gateway still throws in Trim and skips it.
							relayServer.port = Convert.ToInt32(port);
							relayServer.localport = Convert.ToInt32(localPortText);
							// method may be null and stays null; password is stored as received,
							// without trimming.
							relayServer.method = method != null ? method.Trim() : null;
							relayServer.password = password;
							relayServer.gateway_ip = gateway.Trim();
							relayServer.favor = (allowList == null || !allowList.Contains(relayServer.GetName())) ? 0 : 1;
							relayServer.game_only = false;
							relayServers.Add(relayServer);
						}
						catch (Exception)
						{
						}
					}
					AppSettings.GetInstance().SetRelayServers(relayServers);
				}
				if (response[StringDecoder2.ResolveString(1901946697)] != null)
				{
					JArray streamingItems = (JArray)response[StringDecoder2.ResolveString(1901946697)];
					List<ServerEntry2> streamingServers = new List<ServerEntry2>();
					List<string> allowList = AppSettings.GetInstance().GetAllowList();
					foreach (JObject item in streamingItems)
					{
						try
						{
							streamingServer = new ServerEntry2();
							serverName = (string)item[StringDecoder2.ResolveString(1901946468)];
							// A blank name is replaced by the resolved prefix followed by the
							// item's index field, or 0 when that field is missing, so two unnamed
							// items with no index get the same name.
							if (string.IsNullOrWhiteSpace(serverName))
							{
								int index = item[StringDecoder2.ResolveString(1901975715)] != null ? Convert.ToInt32((object)item[StringDecoder2.ResolveString(1901975715)]) : 0;
								serverName = StringDecoder2.ResolveString(1901946713) + index.ToString();
							}
							streamingServer.mName = serverName.Trim();
							streamingServer.mAddress = ((string)item[StringDecoder2.ResolveString(1901946487)] ?? string.Empty).Trim();
							string country = (string)item[StringDecoder2.ResolveString(1901946755)] ?? string.Empty;
							// Country is lowercased here only, while region and relay entries keep
							// the case they were sent in.
							streamingServer.mCountry = country.Trim().ToLowerInvariant();
							// A missing port falls back to 51820; a value that is present but not
							// numeric throws and the item is skipped.
							streamingServer.port = item[StringDecoder2.ResolveString(1901946626)] != null ? Convert.ToInt32((object)item[StringDecoder2.ResolveString(1901946626)]) : 51820;
							streamingServer.gateway_ip = ((string)item[StringDecoder2.ResolveString(1901946792)] ?? string.Empty).Trim();
							streamingServer.mNote = string.Empty;
							streamingServer.favor = (allowList == null || !allowList.Contains(streamingServer.GetName())) ? 0 : 1;
							streamingServer.game_only = false;
							streamingServers.Add(streamingServer);
						}
						catch (Exception)
						{
						}
					}
					AppSettings.GetInstance().SetStreamingServers(streamingServers);
				}
				AppSettings.GetInstance().SetLastCheckTime(NtpClock.GetCurrentLocalTime());
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// The status and app-list fields are read through the dictionary indexer, which throws when a
	/// key is missing, so the != null checks only guard against null values. A missing key ends in
	/// the catch with nothing saved.
	/// </summary>
	private static void ApplyAppList(string json, bool success)
	{
		try
		{
			JsonConvert.DeserializeObject(json);
			Dictionary<string, object> response = JObject.Parse(json).ToObject<Dictionary<string, object>>();
			if (response[StringDecoder2.ResolveString(1901982642)] != null && (long)response[StringDecoder2.ResolveString(1901982642)] == 1L && response[StringDecoder2.ResolveString(1901946711)] != null)
			{
				// The array is turned back into JSON text and parsed again as a JArray, so the
				// value must be valid JSON array text.
				JArray appItems = JArray.Parse(response[StringDecoder2.ResolveString(1901946711)].ToString().Trim());
				List<ServerProfile> apps = new List<ServerProfile>();
				foreach (JObject item in appItems)
				{
					try
					{
						string id = (string)item.GetValue(StringDecoder2.ResolveString(1901975715));
						// Items with a blank id are dropped without error. A null ranges field
						// makes the inner foreach throw, which drops that item only.
						if (id != null && id.Trim().Length > 0)
						{
							string name = (string)item.GetValue(StringDecoder2.ResolveString(1901946723));
							JArray ranges = (JArray)item.GetValue(StringDecoder2.ResolveString(1901946748));
							List<string> ips = new List<string>();
							foreach (JObject range in ranges)
							{
								string startIp = (string)range.GetValue(StringDecoder2.ResolveString(1901945994));
								string endIp = (string)range.GetValue(StringDecoder2.ResolveString(1901945985));
								if (startIp != null && startIp.Trim().Length > 0 && endIp != null && endIp.Trim().Length > 0)
								{
									// Each range is stored as start, resolved separator, end, and
									// only when both ends are non-blank; incomplete ranges are
									// left out without error.
									ips.Add(startIp.Trim() + StringDecoder2.ResolveString(1901946014) + endIp.Trim());
								}
							}
							ServerProfile app = new ServerProfile();
							app.id = id;
							app.name = name;
							app.ips = ips;
							apps.Add(app);
						}
					}
					catch (Exception)
					{
					}
				}
				List<string> bypassList = AppSettings.GetInstance().GetBypassList();
				foreach (ServerProfile app in apps)
				{
					// Unlike the server lists, favor here compares the app id, not the name,
					// against the bypass list.
					app.favor = (bypassList == null || !bypassList.Contains(app.id)) ? 0 : 1;
				}
				// The list is passed on in the order received; no sorting happens in this method.
				AppSettings.GetInstance().SetSortedAppList(apps);
			}
		}
		catch (Exception)
		{
		}
	}

	public static void StartServerListFetch()
	{
		// Background thread with ApplyCulture first, as in ConnectToServer. The reply goes
		// straight to ApplyAppList without HostSelector.RequestConnection, so a failed fetch is
		// not retried.
		new Thread(() =>
		{
			try
			{
				ProgramHelpers.ApplyCulture();
				string url = HostSelector.EndpointUrl10;
				string sessionToken = string.Empty;
				new WebRequestClient().StartPost(url, true, sessionToken, new Action<string, bool>(ProgramHelpers.ApplyAppList));
			}
			catch (Exception)
			{
			}
		})
		{
			IsBackground = true
		}.Start();
	}

	public static Image ResizeIcon(Icon icon, int maxWidth, int maxHeight)
	{
		if (icon == null)
		{
			return null;
		}
		// Uses the smaller of the two ratios so the aspect ratio is kept. A 32x32 icon in a 20x10
		// box gives min(0.625, 0.3125) = 0.3125, which is 10x10. Boxes larger than the icon scale
		// it up, and a result that truncates to 0 makes the Bitmap constructor throw.
		double scale = Math.Min((double)maxWidth / (double)icon.Width, (double)maxHeight / (double)icon.Height);
		int width = (int)(icon.Width * scale);
		int height = (int)(icon.Height * scale);
		Bitmap bitmap = new Bitmap(width, height);
		using (Graphics graphics = Graphics.FromImage(bitmap))
		{
			graphics.DrawImage(icon.ToBitmap(), 0, 0, width, height);
		}
		return bitmap;
	}

	public static Image ResizeImage(Image image, int maxWidth, int maxHeight)
	{
		if (image == null)
		{
			return null;
		}
		// The same fit as ResizeIcon: 400x300 into 100x100 gives scale 0.25, which is 100x75. The
		// caller owns and must dispose the returned Bitmap.
		double scale = Math.Min((double)maxWidth / (double)image.Width, (double)maxHeight / (double)image.Height);
		int width = (int)(image.Width * scale);
		int height = (int)(image.Height * scale);
		Bitmap bitmap = new Bitmap(width, height);
		using (Graphics graphics = Graphics.FromImage(bitmap))
		{
			graphics.DrawImage(image, 0, 0, width, height);
		}
		return bitmap;
	}

	public static int RunCommand(string fileName, string arguments)
	{
		try
		{
			Process process = Process.Start(new ProcessStartInfo
			{
				FileName = fileName,
				UseShellExecute = false,
				RedirectStandardError = true,
				RedirectStandardOutput = true,
				Arguments = arguments,
				CreateNoWindow = true
			});
			// Standard error is read as a task while standard output is read here, so a child that
			// fills either pipe cannot stall; errorTask.Result is read only after the process has
			// exited.
			System.Threading.Tasks.Task<string> errorTask = process.StandardError.ReadToEndAsync();
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			string error = errorTask.Result;
			if (process.ExitCode != 0)
			{
				// A non-zero exit counts as success only when fileName is exactly equal to the
				// resolved name and the code is 1056; any other non-zero exit throws with the exit
				// code and both outputs.
				if (fileName.Equals(StringDecoder2.ResolveString(1901970715)) && process.ExitCode == 1056)
				{
					return 0;
				}
				throw new Exception(StringDecoder2.ResolveString(1901946025) + fileName + StringDecoder2.ResolveString(1901969626) + arguments + StringDecoder2.ResolveString(1901946041) + process.ExitCode.ToString() + StringDecoder2.ResolveString(1901969626) + (!string.IsNullOrEmpty(error) ? StringDecoder2.ResolveString(1901969626) + error : string.Empty) + StringDecoder2.ResolveString(1901969626) + (!string.IsNullOrEmpty(output) ? StringDecoder2.ResolveString(1901969626) + output : string.Empty));
			}
			return 0;
		}
		catch (Exception ex)
		{
			// Every failure, including a process that cannot start, shows a message dialog and
			// returns 1, so callers only see 0 or 1.
			MessageDialog.ShowMessage(ex.Message, MessageBoxIcon.Hand, StringDecoder2.ResolveString(1901973705), 5, null);
			return 1;
		}
	}

	/// <summary>
	/// Tries the icon of profile.exe_path, then the icon of a resolved file, and returns null if
	/// both fail; a null profile throws before either attempt.
	/// </summary>
	public static Icon GetFileIcon(ServerProfile profile)
	{
		Icon icon = null;
		if (!StringExtensions.IsNullOrEmpty(profile.exe_path))
		{
			try
			{
				icon = Icon.ExtractAssociatedIcon(profile.exe_path);
			}
			catch (Exception)
			{
			}
		}
		if (icon == null)
		{
			try
			{
				icon = Icon.ExtractAssociatedIcon(StringDecoder2.ResolveString(1901946061));
			}
			catch (Exception)
			{
			}
		}
		return icon;
	}

	/// <summary>
	/// Applies to every adapter configuration whose resolved boolean property is true, not just
	/// one, and sends a one-element address array and a one-element mask array. The WMI return
	/// value is not checked, and exceptions reach the caller.
	/// </summary>
	public static void SetStaticIpAddress(string ipAddress, string subnetMask)
	{
		ManagementClass adapterConfig = new ManagementClass(StringDecoder2.ResolveString(1901946087));
		foreach (ManagementObject adapter in adapterConfig.GetInstances())
		{
			if ((bool)adapter[StringDecoder2.ResolveString(1901952001)])
			{
				ManagementBaseObject parameters = adapter.GetMethodParameters(StringDecoder2.ResolveString(1901945887));
				parameters[StringDecoder2.ResolveString(1901945900)] = new string[] { ipAddress };
				parameters[StringDecoder2.ResolveString(1901945916)] = new string[] { subnetMask };
				adapter.InvokeMethod(StringDecoder2.ResolveString(1901945887), parameters, null);
			}
		}
	}

	/// <summary>
	/// Sets one DNS server on every adapter whose resolved boolean property is true; the second
	/// parameter is a one-element int array holding 1, and the WMI result is ignored.
	/// </summary>
	public static void SetDnsServers(string dnsServer)
	{
		ManagementClass adapterConfig = new ManagementClass(StringDecoder2.ResolveString(1901946087));
		foreach (ManagementObject adapter in adapterConfig.GetInstances())
		{
			if ((bool)adapter[StringDecoder2.ResolveString(1901952001)])
			{
				ManagementBaseObject parameters = adapter.GetMethodParameters(StringDecoder2.ResolveString(1901945923));
				parameters[StringDecoder2.ResolveString(1901945937)] = new string[] { dnsServer };
				parameters[StringDecoder2.ResolveString(1901945978)] = new int[] { 1 };
				adapter.InvokeMethod(StringDecoder2.ResolveString(1901945923), parameters, null);
			}
		}
	}

	public static void SetGateways(string adapterName, string gateways)
	{
		ManagementClass adapterConfig = new ManagementClass(StringDecoder2.ResolveString(1901946087));
		foreach (ManagementObject adapter in adapterConfig.GetInstances())
		{
			// The adapter property is matched with Contains, so a name such as "Ethernet" also
			// matches "Ethernet 2" and every matching adapter is changed.
			if ((bool)adapter[StringDecoder2.ResolveString(1901952001)] && adapter[StringDecoder2.ResolveString(1901952017)].ToString().Contains(adapterName))
			{
				ManagementBaseObject parameters = adapter.GetMethodParameters(StringDecoder2.ResolveString(1901946242));
				// The comma split does not trim, so "x, y" produces " y" with a leading space.
				parameters[StringDecoder2.ResolveString(1901946284)] = gateways.Split(new char[] { ',' });
				adapter.InvokeMethod(StringDecoder2.ResolveString(1901946242), parameters, null);
			}
		}
	}

	public static void SetIpAndSubnet(string adapterName, string ipAddress, string subnetMask)
	{
		ManagementClass adapterConfig = new ManagementClass(StringDecoder2.ResolveString(1901946087));
		foreach (ManagementObject adapter in adapterConfig.GetInstances())
		{
			// Exact Equals match on the adapter property, unlike SetGateways. The address and mask
			// are passed as single strings, not arrays.
			if ((bool)adapter[StringDecoder2.ResolveString(1901952001)] && adapter[StringDecoder2.ResolveString(1901952017)].Equals(adapterName))
			{
				ManagementBaseObject parameters = adapter.GetMethodParameters(StringDecoder2.ResolveString(1901946313));
				parameters.SetPropertyValue(StringDecoder2.ResolveString(1901946333), ipAddress);
				parameters.SetPropertyValue(StringDecoder2.ResolveString(1901946341), subnetMask);
				adapter.InvokeMethod(StringDecoder2.ResolveString(1901946313), parameters, null);
			}
		}
	}

	/// <summary>
	/// Same change as SetGateways, but with an exact name match, and the WMI class, collection and
	/// parameter objects are disposed. Where is lazy, so the filter runs while the foreach walks
	/// the collection.
	/// </summary>
	public static void SetGatewaysByName(string adapterName, string gateways)
	{
		using (ManagementClass adapterConfig = new ManagementClass(StringDecoder2.ResolveString(1901946087)))
		using (ManagementObjectCollection adapters = adapterConfig.GetInstances())
		{
			IEnumerable<ManagementObject> matches = adapters.Cast<ManagementObject>().Where((ManagementObject adapter) => (bool)adapter[StringDecoder2.ResolveString(1901952001)] && adapter[StringDecoder2.ResolveString(1901952017)].Equals(adapterName));
			foreach (ManagementObject adapter in matches)
			{
				using (ManagementBaseObject parameters = adapter.GetMethodParameters(StringDecoder2.ResolveString(1901946242)))
				{
					parameters[StringDecoder2.ResolveString(1901946284)] = gateways.Split(new char[] { ',' });
					adapter.InvokeMethod(StringDecoder2.ResolveString(1901946242), parameters, null);
				}
			}
		}
	}

	/// <summary>
	/// Changes only the calling thread's culture and UI culture, which is why each background
	/// thread here calls it first. An unknown region name makes CreateSpecificCulture throw, and
	/// the thread's culture stays as it was.
	/// </summary>
	public static void ApplyCulture()
	{
		try
		{
			CultureInfo cultureInfo = CultureInfo.CreateSpecificCulture(AppSettings.GetInstance().GetHomeRegion());
			bool flag = cultureInfo != null;
			if (flag)
			{
				Thread.CurrentThread.CurrentCulture = cultureInfo;
				Thread.CurrentThread.CurrentUICulture = cultureInfo;
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Posts version and a fixed field as form values to SelectedHost plus a resolved path. A reply
	/// that starts with one resolved marker and contains another becomes an empty list; otherwise
	/// the JSON is parsed into a list, and null becomes empty. Network or parse errors also give an
	/// empty list, so callbackFunc always receives a non-null list and is called on the caller's
	/// thread.
	/// </summary>
	public static void FetchServers(string version, Action<List<ServerProfile2>> callbackFunc)
	{
		string uriString = HostSelector.SelectedHost + StringDecoder2.ResolveString(1901946115);
		try
		{
			using (WebClient webClient = new WebClient())
			{
				NameValueCollection nameValueCollection = new NameValueCollection();

				nameValueCollection[StringDecoder2.ResolveString(1901946171)] = version;
				nameValueCollection[StringDecoder2.ResolveString(1901946187)] = StringDecoder2.ResolveString(1901946181);

				byte[] bytes = webClient.UploadValues(uriString, StringDecoder2.ResolveString(1901980335), nameValueCollection);
				string @string = Encoding.UTF8.GetString(bytes);

				// TrimStart with an empty array removes leading whitespace before the marker test.
				bool flag = @string.TrimStart(new char[0]).StartsWith(StringDecoder2.ResolveString(1901977894)) && @string.Contains(StringDecoder2.ResolveString(1901946214));
				if (flag)
				{
					if (callbackFunc != null) callbackFunc.Invoke(new List<ServerProfile2>());
				}
				else
				{
					List<ServerProfile2> servers = JsonConvert.DeserializeObject<List<ServerProfile2>>(@string);
					if (callbackFunc != null) callbackFunc.Invoke(servers ?? new List<ServerProfile2>());
				}
			}
		}
		catch (Exception)
		{
			if (callbackFunc != null)
			{
				callbackFunc(new List<ServerProfile2>());
			}
		}
	}

	/// <summary>
	/// counter starts at 0 and is changed only through Reset and Increment, which uses a plain ++
	/// with no locking; counterA is not touched by any method in this class.
	/// </summary>
	public static class CounterState
	{
		public static int counterA;

		public static int counter;

		public static void Reset()
		{
			counter = 0;
		}

		public static void Increment()
		{
			counter++;
		}
	}
}
