// Stand-in for the Windows CNG key storage (the software and the TPM key storage providers) and
// RSACng, which AccessTokenStore wraps its AES key with. Mono does not implement CNG, so this keeps
// one persisted RSA key per provider and key name under the user's local application data and does
// RSA-OAEP-SHA256 with BouncyCastle. There is no TPM here: the platform provider refuses to create
// a key, as Windows does on a machine without one. The types sit in AccessTokenStore's namespace so
// that its lines stay as they are.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace PelsaTra.VirtualPrinter;

public sealed class CngProvider(string provider)
{
    private const string PlatformProviderName = "Microsoft Platform Crypto Provider";

    public string Provider { get; } = provider;

    internal bool IsPlatform => string.Equals(Provider, PlatformProviderName, StringComparison.OrdinalIgnoreCase);
}

public sealed class CngKeyCreationParameters
{
    public CngProvider? Provider { get; set; }

    public CngExportPolicies ExportPolicy { get; set; }

    public CngKeyUsages KeyUsage { get; set; }

    public CngKeyCreationOptions KeyCreationOptions { get; set; }

    public List<CngProperty> Parameters { get; } = new();
}

public sealed class CngKey : IDisposable
{
    private CngKey(AsymmetricCipherKeyPair keyPair, string path)
    {
        KeyPair = keyPair;
        FilePath = path;
    }

    internal AsymmetricCipherKeyPair KeyPair { get; }

    private string FilePath { get; }

    public static bool Exists(string keyName, CngProvider provider) => File.Exists(KeyPath(keyName, provider));

    public static CngKey Open(string keyName, CngProvider provider)
    {
        string path = KeyPath(keyName, provider);
        if (!File.Exists(path))
        {
            throw new CryptographicException("Keyset does not exist.");
        }

        AsymmetricKeyParameter privateKey = PrivateKeyFactory.CreateKey(File.ReadAllBytes(path));
        var rsa = (Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters)privateKey;
        var publicKey = new Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters(false, rsa.Modulus, rsa.PublicExponent);
        return new CngKey(new AsymmetricCipherKeyPair(publicKey, privateKey), path);
    }

    /// <summary>
    /// CNG fails on an existing key name unless OverwriteExistingKey is set; this stub silently
    /// replaces the stored key and ignores export policy, key usage and creation options.
    /// </summary>
    public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters parameters)
    {
        CngProvider provider = parameters.Provider ?? new CngProvider("Microsoft Software Key Storage Provider");
        if (provider.IsPlatform)
        {
            throw new CryptographicException("The TPM key storage provider is not available on this machine.");
        }

        if (algorithm != CngAlgorithm.Rsa)
        {
            throw new CryptographicException("Only RSA keys are kept by this key storage.");
        }

        int bits = 2048;
        foreach (CngProperty property in parameters.Parameters)
        {
            if (property.Name == "Length")
            {
                bits = BitConverter.ToInt32(property.GetValue(), 0);
            }
        }

        RsaKeyPairGenerator generator = new();
        generator.Init(new KeyGenerationParameters(new SecureRandom(), bits));
        AsymmetricCipherKeyPair keyPair = generator.GenerateKeyPair();
        string path = KeyPath(keyName, provider);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, PrivateKeyInfoFactory.CreatePrivateKeyInfo(keyPair.Private).GetDerEncoded());
        return new CngKey(keyPair, path);
    }

    public void Delete()
    {
        File.Delete(FilePath);
    }

    public void Dispose()
    {
    }

    private static string KeyPath(string keyName, CngProvider provider)
    {
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "cng-key-storage");
        return Path.Combine(root, Safe(provider.Provider), Safe(keyName) + ".key");
    }

    private static string Safe(string name) =>
        string.Concat(name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));
}

public sealed class RSACng(CngKey key) : IDisposable
{
    public byte[] Encrypt(byte[] data, RSAEncryptionPadding padding) => Process(forEncryption: true, data, padding);

    public byte[] Decrypt(byte[] data, RSAEncryptionPadding padding)
    {
        try
        {
            return Process(forEncryption: false, data, padding);
        }
        catch (InvalidCipherTextException exception)
        {
            throw new CryptographicException("The parameter is incorrect.", exception);
        }
    }

    public void Dispose()
    {
    }

    private byte[] Process(bool forEncryption, byte[] data, RSAEncryptionPadding padding)
    {
        // RSACng also accepts PKCS#1 v1.5 and OAEP with SHA-1, SHA-384 or SHA-512; this stub
        // refuses every padding but OAEP-SHA256.
        if (padding != RSAEncryptionPadding.OaepSHA256)
        {
            throw new CryptographicException("Only OAEP-SHA256 padding is supported.");
        }

        OaepEncoding cipher = new(new RsaEngine(), new Sha256Digest(), new Sha256Digest(), null);
        cipher.Init(forEncryption, forEncryption ? key.KeyPair.Public : key.KeyPair.Private);
        return cipher.ProcessBlock(data, 0, data.Length);
    }
}
