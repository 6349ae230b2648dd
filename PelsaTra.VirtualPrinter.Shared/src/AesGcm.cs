/*
 * Provides AES-GCM encryption and decryption in the call shape of System.Security.Cryptography's
 * AesGcm, passing the work to BouncyCastle's GcmBlockCipher. The constructor checks the key,
 * copies it and fixes the tag size. Encrypt and Decrypt both go through Process, which builds a
 * fresh cipher for each call. Dispose clears the key copy.
 */
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

/// <summary>
/// net48 has no AesGcm: the same shape, handing on to BouncyCastle's GCM mode.
/// </summary>
internal sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSizeInBytes;

    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        // AES takes only 128, 192 or 256-bit keys, which are 16, 24 or 32 bytes.
        if (key.Length is not (16 or 24 or 32))
        {
            throw new CryptographicException("The key size is not supported.");
        }

        if (tagSizeInBytes is < 12 or > 16)
        {
            throw new ArgumentException("The tag size is not supported.", nameof(tagSizeInBytes));
        }

        // The key is copied, so later changes to the caller's array do not alter it, and Dispose
        // clears only this copy.
        _key = (byte[])key.Clone();
        _tagSizeInBytes = tagSizeInBytes;
    }

    public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[]? associatedData = null)
    {
        // BouncyCastle's GCM output is the ciphertext followed by the tag. A 100-byte plaintext
        // with a 16-byte tag gives 116 bytes, split here into 100 and 16.
        byte[] output = Process(forEncryption: true, nonce, plaintext, associatedData, tag.Length);
        Buffer.BlockCopy(output, 0, ciphertext, 0, plaintext.Length);
        Buffer.BlockCopy(output, plaintext.Length, tag, 0, tag.Length);
    }

    public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[]? associatedData = null)
    {
        // GCM decryption expects the tag appended to the ciphertext, so the two are joined into
        // one input.
        byte[] input = new byte[ciphertext.Length + tag.Length];
        Buffer.BlockCopy(ciphertext, 0, input, 0, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, input, ciphertext.Length, tag.Length);
        byte[] output;
        try
        {
            output = Process(forEncryption: false, nonce, input, associatedData, tag.Length);
        }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException exception)
        {
            throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", exception);
        }

        Buffer.BlockCopy(output, 0, plaintext, 0, output.Length);
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);

    private byte[] Process(bool forEncryption, byte[] nonce, byte[] input, byte[]? associatedData, int tagLength)
    {
        // The tag passed to Encrypt or Decrypt must have the size given at construction.
        if (tagLength != _tagSizeInBytes)
        {
            throw new ArgumentException("The tag size does not match.", nameof(tagLength));
        }

        GcmBlockCipher cipher = new(new AesEngine());
        cipher.Init(forEncryption, new AeadParameters(new KeyParameter(_key), tagLength * 8, nonce, associatedData));
        byte[] output = new byte[cipher.GetOutputSize(input.Length)];
        int length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        cipher.DoFinal(output, length);
        return output;
    }
}
