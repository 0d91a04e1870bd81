/*
 * Exposes native crypto functions through P/Invoke and prepares their library before first use.
 * The static constructor runs before any member of the class is first used. It writes the
 * library's bytes, taken from AppResources.GetByteArray2, through FileHelper.DecompressTo to a
 * path from EndpointConfig.GetPath, then loads the file from that full path with LoadLibrary. The
 * imports name the library only by file name, so they can resolve to the module that is already
 * loaded. Md5Hash wraps the md5 import with a fixed 16-byte output buffer.
 */
using System;
using System.Runtime.InteropServices;

public static class NativeCipher
{
    [DllImport("Kernel32.dll", EntryPoint = "LoadLibrary")]
    private static extern IntPtr LoadLibrary(string path);

    /// <summary>
    /// Each import uses the Cdecl convention. A byte[] argument reaches the native side as a
    /// pointer to the array data, and its length travels as a separate argument, so every length
    /// passed must not exceed its array's length.
    /// </summary>
    [DllImport("libvietpncrypto.dll", EntryPoint = "md5", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Md5(byte[] p0, uint p1, byte[] p2);

    [DllImport("libvietpncrypto.dll", EntryPoint = "cipher_get_size_ex", CallingConvention = CallingConvention.Cdecl)]
    public static extern int CipherGetSizeEx();

    [DllImport("libvietpncrypto.dll", EntryPoint = "cipher_info_from_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr CipherInfoFromString(string p0);

    [DllImport("libvietpncrypto.dll", EntryPoint = "cipher_init", CallingConvention = CallingConvention.Cdecl)]
    public static extern void CipherInit(IntPtr p0);

    [DllImport("libvietpncrypto.dll", EntryPoint = "cipher_setup", CallingConvention = CallingConvention.Cdecl)]
    public static extern int CipherSetup(IntPtr p0, IntPtr p1);

    [DllImport("libvietpncrypto.dll", EntryPoint = "cipher_setkey", CallingConvention = CallingConvention.Cdecl)]
    public static extern int CipherSetKey(IntPtr p0, byte[] p1, int p2, int p3);

    [DllImport("libvietpncrypto.dll", EntryPoint = "cipher_set_iv", CallingConvention = CallingConvention.Cdecl)]
    public static extern int CipherSetIv(IntPtr p0, byte[] p1, int p2);

    [DllImport("libvietpncrypto.dll", EntryPoint = "cipher_reset", CallingConvention = CallingConvention.Cdecl)]
    public static extern int CipherReset(IntPtr p0);

    [DllImport("libvietpncrypto.dll", EntryPoint = "cipher_update", CallingConvention = CallingConvention.Cdecl)]
    public static extern int CipherUpdate(IntPtr p0, byte[] p1, int p2, byte[] p3, ref int p4);

    [DllImport("libvietpncrypto.dll", EntryPoint = "cipher_free", CallingConvention = CallingConvention.Cdecl)]
    public static extern void CipherFree(IntPtr p0);

    [DllImport("libvietpncrypto.dll", EntryPoint = "cipher_auth_encrypt", CallingConvention = CallingConvention.Cdecl)]
    public static extern int CipherAuthEncrypt(IntPtr p0, byte[] p1, uint p2, IntPtr p3, uint p4, byte[] p5, uint p6, byte[] p7, ref uint p8, byte[] p9, uint p10);

    [DllImport("libvietpncrypto.dll", EntryPoint = "cipher_auth_decrypt", CallingConvention = CallingConvention.Cdecl)]
    public static extern int CipherAuthDecrypt(IntPtr p0, byte[] p1, uint p2, IntPtr p3, uint p4, byte[] p5, uint p6, byte[] p7, ref uint p8, byte[] p9, uint p10);

    [DllImport("libvietpncrypto.dll", EntryPoint = "hkdf", CallingConvention = CallingConvention.Cdecl)]
    public static extern int Hkdf(byte[] p0, int p1, byte[] p2, int p3, byte[] p4, int p5, byte[] p6, int p7);

    static NativeCipher()
    {
        string libraryPath = EndpointConfig.GetPath(StringDecoder2.ResolveString(1901981085));
        // An IOException from the write is ignored and any other exception is only logged, so
        // LoadLibrary still runs on whatever file is at the path.
        try
        {
            FileHelper.DecompressTo(libraryPath, AppResources.GetByteArray2());
        }
        catch (System.IO.IOException)
        {
        }
        catch (Exception ex0)
        {
            Logger.LogSocketException(ex0);
        }
        LoadLibrary(libraryPath);
    }

    public static byte[] Md5Hash(byte[] data)
    {
        // An MD5 digest is always 16 bytes, and that is the buffer the native function fills. A
        // null data array throws at data.Length, before the native call is made.
        byte[] hash = new byte[16];
        Md5(data, (uint)data.Length, hash);
        return hash;
    }
}
