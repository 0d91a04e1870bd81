using System;
using System.Collections.Generic;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

/// <summary>Makes the relay cipher a server's method names.</summary>
public static class CipherFactory
{
    public static IBlockCipher CreateCipher(string method, string password)
    {
        if (method == null || !StreamCipherProvider.Methods.ContainsKey(method.ToLowerInvariant()))
        {
            throw new CipherException("Unsupported cipher method: " + method);
        }
        return new StreamCipherProvider(method.ToLowerInvariant(), password ?? string.Empty);
    }
}

/// <summary>
/// The stream ciphers of the relay protocol, done by BouncyCastle: AES in CFB or CTR mode and
/// ChaCha20 (RFC 7539). The key comes from the password as OpenSSL's EVP_BytesToKey with MD5 makes
/// it; each direction starts with a random IV sent ahead of the data.
/// </summary>
public sealed class StreamCipherProvider : TransformProvider
{
    private const int Cfb = 1;
    private const int Ctr = 2;
    private const int ChaCha = 3;

    /// <summary>The cipher table: mode name, key size (Port), IV size (Count) and kind (Flags).</summary>
    public static readonly Dictionary<string, EndpointSettings> Methods = new Dictionary<string, EndpointSettings>
    {
        { "aes-128-cfb", new EndpointSettings("aes-128-cfb", 16, 16, Cfb) },
        { "aes-192-cfb", new EndpointSettings("aes-192-cfb", 24, 16, Cfb) },
        { "aes-256-cfb", new EndpointSettings("aes-256-cfb", 32, 16, Cfb) },
        { "aes-128-ctr", new EndpointSettings("aes-128-ctr", 16, 16, Ctr) },
        { "aes-192-ctr", new EndpointSettings("aes-192-ctr", 24, 16, Ctr) },
        { "aes-256-ctr", new EndpointSettings("aes-256-ctr", 32, 16, Ctr) },
        { "chacha20-ietf", new EndpointSettings("chacha20-ietf", 32, 12, ChaCha) }
    };

    private readonly EndpointSettings spec;
    private readonly byte[] key;
    private KeyStream encryptStream;
    private KeyStream decryptStream;
    private readonly ByteRingBuffer pendingIv = new ByteRingBuffer(16);

    public StreamCipherProvider(string method, string password)
        : base(method, password)
    {
        spec = Methods[method];
        key = DeriveKey(Encoding.UTF8.GetBytes(password), spec.Port);
        SetBlockSize(spec.Count);
    }

    /// <summary>EVP_BytesToKey with MD5 and no salt: D1 = MD5(pw), Dn = MD5(Dn-1 || pw).</summary>
    private static byte[] DeriveKey(byte[] password, int length)
    {
        byte[] result = new byte[length];
        byte[] digest = new byte[0];
        MD5Digest md5 = new MD5Digest();
        for (int offset = 0; offset < length; offset += 16)
        {
            md5.BlockUpdate(digest, 0, digest.Length);
            md5.BlockUpdate(password, 0, password.Length);
            digest = new byte[16];
            md5.DoFinal(digest, 0);
            Array.Copy(digest, 0, result, offset, Math.Min(16, length - offset));
        }
        return result;
    }

    public override void EncryptBlock(byte[] input, int inputLength, byte[] output, out int outputLength)
    {
        int ivLength = 0;
        if (encryptStream == null)
        {
            byte[] iv = new byte[spec.Count];
            SecureRandom.Fill(iv);
            Array.Copy(iv, output, iv.Length);
            encryptStream = new KeyStream(spec.Flags, key, iv, true);
            ivLength = iv.Length;
        }
        encryptStream.Process(input, 0, inputLength, output, ivLength);
        outputLength = ivLength + inputLength;
    }

    public override void DecryptBlock(byte[] input, int inputLength, byte[] output, out int outputLength)
    {
        int offset = 0;
        if (decryptStream == null)
        {
            // The IV may arrive split over several reads.
            offset = Math.Min(spec.Count - pendingIv.Count(), inputLength);
            pendingIv.Write(input, 0, offset);
            if (pendingIv.Count() < spec.Count)
            {
                outputLength = 0;
                return;
            }
            decryptStream = new KeyStream(spec.Flags, key, pendingIv.ReadBytes(spec.Count), false);
        }
        decryptStream.Process(input, offset, inputLength - offset, output, 0);
        outputLength = inputLength - offset;
    }

    public override void EncryptFinal(byte[] input, int inputLength, byte[] output, out int outputLength)
    {
        byte[] iv = new byte[spec.Count];
        SecureRandom.Fill(iv);
        Array.Copy(iv, output, iv.Length);
        new KeyStream(spec.Flags, key, iv, true).Process(input, 0, inputLength, output, iv.Length);
        outputLength = iv.Length + inputLength;
    }

    public override void DecryptFinal(byte[] input, int inputLength, byte[] output, out int outputLength)
    {
        if (inputLength < spec.Count)
        {
            throw new CipherException("The datagram is shorter than its IV.");
        }
        byte[] iv = new byte[spec.Count];
        Array.Copy(input, iv, iv.Length);
        new KeyStream(spec.Flags, key, iv, false).Process(input, iv.Length, inputLength - iv.Length, output, 0);
        outputLength = inputLength - iv.Length;
    }

    public override void Dispose()
    {
        Array.Clear(key, 0, key.Length);
    }

    /// <summary>One direction's keystream; AES-CFB feeds the ciphertext back, AES-CTR counts.</summary>
    private sealed class KeyStream
    {
        private readonly int kind;
        private readonly bool encrypt;
        private readonly IStreamCipher chacha;
        private readonly AesEngine aes;
        private readonly byte[] register;
        private readonly byte[] block = new byte[16];
        private int position = 16;

        public KeyStream(int kind, byte[] key, byte[] iv, bool encrypt)
        {
            this.kind = kind;
            this.encrypt = encrypt;
            if (kind == ChaCha)
            {
                chacha = new ChaCha7539Engine();
                chacha.Init(encrypt, new ParametersWithIV(new KeyParameter(key), iv));
                return;
            }
            aes = new AesEngine();
            aes.Init(true, new KeyParameter(key));
            register = (byte[])iv.Clone();
        }

        public void Process(byte[] input, int inputOffset, int length, byte[] output, int outputOffset)
        {
            if (chacha != null)
            {
                chacha.ProcessBytes(input, inputOffset, length, output, outputOffset);
                return;
            }
            for (int i = 0; i < length; i++)
            {
                if (position == 16)
                {
                    aes.ProcessBlock(register, 0, block, 0);
                    position = 0;
                    if (kind == Ctr)
                    {
                        for (int j = 15; j >= 0 && ++register[j] == 0; j--)
                        {
                        }
                    }
                }
                byte plain = input[inputOffset + i];
                byte result = (byte)(plain ^ block[position]);
                if (kind == Cfb)
                {
                    register[position] = encrypt ? result : plain;
                }
                output[outputOffset + i] = result;
                position++;
            }
        }
    }
}
