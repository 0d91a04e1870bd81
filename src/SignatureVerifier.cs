using System;
using System.Diagnostics;
using System.IO;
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
        if (string.IsNullOrEmpty(filePath))
        {
            LogError("Invalid file path: null or empty");
            return false;
        }

        if (!File.Exists(filePath))
        {
            LogError($"File does not exist: {filePath}");
            return false;
        }

        // Check if certificate thumbprint is configured
        if (string.IsNullOrWhiteSpace(StringDecoder2.ResolveString(1901899288)))
        {
            LogError("Certificate thumbprint is not configured");
            return false;
        }

        try
        {
            // An unsigned file makes CreateFromSignedFile throw CryptographicException, which the
            // first catch turns into false.
            var cert = X509Certificate.CreateFromSignedFile(filePath);
            var cert2 = new X509Certificate2(cert);

            // Validate certificate chain
            using (var chain = new X509Chain())
            {
                // Revocation lists are not fetched, so the chain builds without network access and
                // revocation status plays no part in the result.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                
                if (!chain.Build(cert2))
                {
                    LogError($"Certificate chain validation failed for: {filePath}");
                    return false;
                }
            }

            // Validate thumbprint
            var thumbprint = cert2.Thumbprint;
            var expected = StringDecoder2.ResolveString(1901899288);

            // The thumbprint is hex text. Ignoring case lets the expected value be written in
            // either case.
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
    /// When DEBUG is not defined, calls to LogError are removed, including the building of their
    /// interpolated messages.
    /// </summary>
    [Conditional("DEBUG")]
    private static void LogError(string message)
    {
        // Optional logging - not included in release builds
        Debug.WriteLine($"[SignatureVerifier Error] {message}");
    }
}
