using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

/// <summary>An ephemeral X25519 key pair (RFC 7748) for one tunnel handshake.</summary>
public sealed class KeyGenerator
{
    private readonly AsymmetricCipherKeyPair pair;

    private KeyGenerator(AsymmetricCipherKeyPair pair)
    {
        this.pair = pair;
    }

    /// <summary>Makes a fresh key pair.</summary>
    public static KeyGenerator Generate()
    {
        X25519KeyPairGenerator generator = new X25519KeyPairGenerator();
        generator.Init(new X25519KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom()));
        return new KeyGenerator(generator.GenerateKeyPair());
    }

    public byte[] GetPublicKey()
    {
        return ((X25519PublicKeyParameters)pair.Public).GetEncoded();
    }

    /// <summary>The shared secret with the other side's public key.</summary>
    public byte[] Agree(byte[] otherPublicKey)
    {
        X25519Agreement agreement = new X25519Agreement();
        agreement.Init(pair.Private);
        byte[] secret = new byte[agreement.AgreementSize];
        agreement.CalculateAgreement(new X25519PublicKeyParameters(otherPublicKey, 0), secret, 0);
        return secret;
    }
}
