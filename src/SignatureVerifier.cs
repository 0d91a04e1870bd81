/*
 * Decides whether an executable is accepted by running checks in a fixed order and returning false
 * at the first failure. The checks are: the path is present, the file exists, and an expected
 * thumbprint resolves to non-blank text. Then WinVerifyTrust must confirm that the Authenticode
 * signature matches the file's bytes, the signer certificate must build a chain without revocation
 * checks, and that certificate's SHA-1 thumbprint must equal the expected value, ignoring case.
 * Every failure and every caught exception becomes false plus a log line that exists only in DEBUG
 * builds, so callers see just a boolean.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Helper class for certificate validation
/// </summary>
internal static class SignatureVerifier
{
    /// <summary>
    /// Validates digital signature of an EXE file
    /// </summary>
    /// <param name="filePath">Full path to EXE file</param>
    /// <returns>True if signature is valid, false otherwise</returns>
    public static bool IsTrustedSignedFile(string filePath)
    {
        // Null or empty stops here before any disk or crypto work; a whitespace-only path passes
        // and is then rejected by the existence check.
        if (string.IsNullOrEmpty(filePath))
        {
            LogError("Invalid file path: null or empty");
            return false;
        }

        // File.Exists returns false instead of throwing for malformed paths or denied access, so
        // those cases also end here as a missing file.
        if (!File.Exists(filePath))
        {
            LogError($"File does not exist: {filePath}");
            return false;
        }

        // Check if certificate thumbprint is configured
        if (string.IsNullOrWhiteSpace(StringDecoder2.ResolveString(1901899288)))
        {
            // A blank expected value would reject every file anyway, so it is caught before the
            // costlier WinVerifyTrust call.
            LogError("Certificate thumbprint is not configured");
            return false;
        }

        try
        {
            // CreateFromSignedFile only reads the embedded certificate, so the file's hash is first
            // checked against its signature by WinVerifyTrust.
            if (!IsSignatureIntact(filePath))
            {
                LogError($"Signature does not match the file contents: {filePath}");
                return false;
            }

            // CreateFromSignedFile throws CryptographicException for a file with no embedded
            // signature; the first catch turns that into false.
            var cert = X509Certificate.CreateFromSignedFile(filePath);
            var cert2 = new X509Certificate2(cert);

            // Validate certificate chain
            using (var chain = new X509Chain())
            {
                // Only revocation is relaxed; the rest of the default policy stays, so an
                // untrusted root, an expired certificate or a broken chain makes Build return
                // false.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                
                if (!chain.Build(cert2))
                {
                    LogError($"Certificate chain validation failed for: {filePath}");
                    return false;
                }
            }

            // Validate thumbprint
            var thumbprint = cert2.Thumbprint;
            // The expected value is resolved again instead of being reused from the guard; this
            // second value is the one compared.
            var expected = StringDecoder2.ResolveString(1901899288);

            // Thumbprint is uppercase hex with no separators, so OrdinalIgnoreCase lets a
            // lowercase configured value match, but spaces or colons in it never will.
            bool isValid = string.Equals(
                thumbprint, 
                expected, 
                StringComparison.OrdinalIgnoreCase);

            if (!isValid)
            {
                LogError($"Thumbprint mismatch. Expected: {expected}, Found: {thumbprint}");
            }

            return isValid;
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            LogError($"Cryptographic error: {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            LogError($"Unexpected error during signature verification: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// WinVerifyTrust with the Authenticode policy: true only when the signature covers the file as
    /// it is now. Revocation is not checked, as in the chain check below.
    /// </summary>
    private static bool IsSignatureIntact(string filePath)
    {
        var fileInfo = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
            pcwszFilePath = filePath
        };
        // Unmanaged memory is needed because WINTRUST_DATA points to the file info by address.
        IntPtr filePointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
        try
        {
            // The buffer is fresh, so there is no old content to free (false); this also marshals
            // the path string, which DestroyStructure later releases.
            Marshal.StructureToPtr(fileInfo, filePointer, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                dwUIChoice = 2,             // WTD_UI_NONE
                fdwRevocationChecks = 0,    // WTD_REVOKE_NONE
                dwUnionChoice = 1,          // WTD_CHOICE_FILE
                pFile = filePointer,
                dwProvFlags = 0x00000010    // WTD_REVOCATION_CHECK_NONE
            };
            // Zero is the only success code. dwStateAction stays 0, so no state handle is kept and
            // no closing call is needed.
            return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data) == 0;
        }
        finally
        {
            // Frees the marshaled path string before the block itself; both run even when
            // WinVerifyTrust throws.
            Marshal.DestroyStructure(filePointer, typeof(WinTrustFileInfo));
            Marshal.FreeHGlobal(filePointer);
        }
    }

    // WINTRUST_ACTION_GENERIC_VERIFY_V2
    private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Unicode charset matches the wide-string path in the file info struct.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Field order and types must match the native WINTRUST_DATA layout; cbStruct tells the API
    /// which size is being passed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// Conditional removes the calls, and the evaluation of their interpolated arguments, from
    /// builds without DEBUG.
    /// </summary>
    [Conditional("DEBUG")]
    private static void LogError(string message)
    {
        // Optional logging - not included in release builds
        Debug.WriteLine($"[SignatureVerifier Error] {message}");
    }
}
