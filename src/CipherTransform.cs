/*
 * Stream cipher base that derives a key from a password, puts a random IV in front of the first
 * encrypted output, and reads the IV back from the start of incoming data before decrypting.
 * Subclasses supply the cipher table through getCiphers and the transform itself through
 * cipherUpdate. The Block methods keep IV flags and ring buffers per instance across calls, so one
 * stream flows through them. The Final methods treat each call as a separate packet with its own
 * IV. DerivedKey and SharedBuffer are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Text;

public abstract class CipherTransform : TransformProvider
{
    /// <summary>
    /// Stages plaintext between calls; EncryptBlock drains all of it on every call.
    /// </summary>
    private ByteRingBuffer encryptBuffer = new ByteRingBuffer(36994);

    /// <summary>
    /// Holds incoming ciphertext until the IV is complete; once the IV has been read, each call
    /// drains all of it.
    /// </summary>
    private ByteRingBuffer decryptBuffer = new ByteRingBuffer(36994);

    protected Dictionary<string, EndpointSettings> Ciphers;

    protected byte[] EncryptIv;

    protected byte[] DecryptIv;

    protected bool DecryptIvRead;

    protected bool EncryptIvWritten;

    protected string CipherName;

    protected int KeyLength;

    protected string ModeName;

    protected EndpointSettings Spec;

    protected int KeySize;

    protected int IvSize;

    /// <summary>
    /// Scratch space shared by every instance for the Final methods, guarded by a lock so
    /// concurrent packets do not overwrite each other; limits a packet to 65536 bytes.
    /// </summary>
    protected static byte[] SharedBuffer = new byte[65536];

    /// <summary>
    /// Shared by all instances and overwritten by each constructor's InitKey.
    /// </summary>
    protected static byte[] DerivedKey = null;

    public CipherTransform(string method, string password)
        : base(method, password)
    {
        // Order matters: InitKey sizes the key from KeySize, which InitCipherSpec sets.
        InitCipherSpec(method);
        InitKey(password);
    }

    protected abstract Dictionary<string, EndpointSettings> getCiphers();

    protected abstract void cipherUpdate(bool encrypt, int length, byte[] input, byte[] output);

    private void InitCipherSpec(string method)
    {
        method = method.ToLower();
        CipherName = method;
        Ciphers = getCiphers();
        // The Dictionary indexer throws KeyNotFoundException when the lowercased method is not a
        // key in the table.
        Spec = Ciphers[CipherName];
        ModeName = Spec.Name;
        KeyLength = Spec.Flags;
        // A zero Flags value in the spec aborts construction before any key is derived.
        if (KeyLength == 0)
        {
            throw new Exception(StringDecoder2.ResolveString(1901979863));
        }
        // The spec's Port and Count fields serve here as the key and IV sizes.
        KeySize = Spec.Port;
        IvSize = Spec.Count;
    }

    private void InitKey(string password)
    {
        byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
        // Reuses the static buffer and resizes it only when KeySize differs from the previous
        // derivation.
        if (DerivedKey == null)
        {
            DerivedKey = new byte[KeySize];
        }
        if (DerivedKey.Length != KeySize)
        {
            Array.Resize(ref DerivedKey, KeySize);
        }
        DeriveKeyBytes(passwordBytes, DerivedKey, KeySize);
    }

    /// <summary>
    /// Fills keyLength bytes by chaining MD5: the first round is MD5(password) and each later round
    /// is MD5(previous digest followed by password), with 16 bytes copied per round and the last
    /// round truncated. For keyLength 24 there are two rounds: offset 0 copies 16 bytes, offset 16
    /// copies 8.
    /// </summary>
    public static void DeriveKeyBytes(byte[] password, byte[] key, int keyLength)
    {
        // Layout is 16 digest bytes followed by the password, refilled on each later round.
        byte[] block = new byte[password.Length + 16];
        int offset = 0;
        byte[] digest = null;
        while (offset < keyLength)
        {
            if (offset == 0)
            {
                digest = NativeCipher.Md5Hash(password);
            }
            else
            {
                Array.Copy(digest, 0, block, 0, 16);
                Array.Copy(password, 0, block, 16, password.Length);
                digest = NativeCipher.Md5Hash(block);
            }
            Array.Copy(digest, 0, key, offset, Math.Min(16, keyLength - offset));
            offset += 16;
        }
    }

    /// <summary>
    /// Copies only the first IvSize bytes of iv, so callers may pass a longer buffer, as both Final
    /// methods do.
    /// </summary>
    protected virtual void initCipher(byte[] iv, bool encrypt)
    {
        if (encrypt)
        {
            EncryptIv = new byte[IvSize];
            Array.Copy(iv, EncryptIv, IvSize);
        }
        else
        {
            DecryptIv = new byte[IvSize];
            Array.Copy(iv, DecryptIv, IvSize);
        }
    }

    protected static void FillRandomBytes(byte[] buffer, int length)
    {
        SecureRandom.Fill(buffer, length);
    }

    /// <summary>
    /// On the first call only, outBuffer starts with a fresh IV, followed by the ciphertext of
    /// everything buffered. With IvSize 16 and 100 input bytes per call, the first call returns 116
    /// and later calls return 100.
    /// </summary>
    public override void EncryptBlock(byte[] buffer, int length, byte[] outBuffer, out int outLength)
    {
        int ivLength = 0;
        encryptBuffer.Write(buffer, 0, length);
        byte[] iv;
        if (!EncryptIvWritten)
        {
            iv = new byte[IvSize];
            FillRandomBytes(iv, IvSize);
            initCipher(iv, encrypt: true);
            Array.Copy(iv, 0, outBuffer, 0, IvSize);
            ivLength = IvSize;
            EncryptIvWritten = true;
        }
        int pending = encryptBuffer.Count();
        byte[] cipherText;
        byte[] plainText = encryptBuffer.ReadBytes(pending);
        cipherText = new byte[pending];
        cipherUpdate(true, pending, plainText, cipherText);
        Buffer.BlockCopy(cipherText, 0, outBuffer, ivLength, pending);
        outLength = pending + ivLength;
    }

    /// <summary>
    /// Returns 0 and keeps bytes buffered until the IV is available; the first IvSize bytes are
    /// taken as the IV. After that, each call decrypts everything buffered into outBuffer and
    /// empties the buffer.
    /// </summary>
    public override void DecryptBlock(byte[] buffer, int length, byte[] outBuffer, out int outLength)
    {
        decryptBuffer.Write(buffer, 0, length);
        if (!DecryptIvRead)
        {
            // Requires strictly more than IvSize bytes, so an input of exactly IvSize bytes yields
            // no output yet.
            if (decryptBuffer.Count() <= IvSize)
            {
                outLength = 0;
                return;
            }
            DecryptIvRead = true;
            byte[] iv = decryptBuffer.ReadBytes(IvSize);
            initCipher(iv, encrypt: false);
        }
        byte[] data = decryptBuffer.ToArray();
        cipherUpdate(false, data.Length, data, outBuffer);
        decryptBuffer.Discard(decryptBuffer.Count());
        outLength = data.Length;
    }

    /// <summary>
    /// Packet mode: a new random IV is written to the start of outBuffer and used directly as the
    /// cipher IV, with the ciphertext after it, so outLength is length + IvSize. EncryptIvWritten
    /// and the ring buffer are not touched.
    /// </summary>
    public override void EncryptFinal(byte[] buffer, int length, byte[] outBuffer, out int outLength)
    {
        FillRandomBytes(outBuffer, IvSize);
        initCipher(outBuffer, encrypt: true);
        lock (SharedBuffer)
        {
            cipherUpdate(true, length, buffer, SharedBuffer);
            outLength = length + IvSize;
            Buffer.BlockCopy(SharedBuffer, 0, outBuffer, IvSize, length);
        }
    }

    /// <summary>
    /// Expects buffer to begin with the IV and decrypts the remaining length - IvSize bytes.
    /// Copying them into SharedBuffer first gives cipherUpdate an input that starts at index 0.
    /// </summary>
    public override void DecryptFinal(byte[] buffer, int length, byte[] outBuffer, out int outLength)
    {
        initCipher(buffer, encrypt: false);
        outLength = length - IvSize;
        lock (SharedBuffer)
        {
            Buffer.BlockCopy(buffer, IvSize, SharedBuffer, 0, length - IvSize);
            cipherUpdate(false, length - IvSize, SharedBuffer, outBuffer);
        }
    }
}
