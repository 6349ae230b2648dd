/*
 * Persists a signed-in session, meaning an access token plus a refresh token, for the current API
 * environment as a JSON envelope. The token pair inside it is encrypted with AES-256-GCM under a
 * random key, and that key is wrapped with a persisted, non-exportable 2048-bit RSA key held by a
 * CNG provider. Save tries the platform crypto provider first, falls back to the software key
 * storage provider, writes the envelope through a temporary file, and then removes any
 * reauthentication marker. Load reverses these steps and reports Available, Missing, Expired or
 * Unreadable instead of throwing. Expired comes from the marker file that RequireReauthentication
 * leaves after deleting the token. GetStorageStamp lets callers notice changes to either file
 * without decrypting anything.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Immutable snapshot of a session; the refresh token and its expiry are optional, so an instance
/// can also describe an access token alone.
/// </summary>
public sealed class StoredAccessToken(
    string token,
    DateTimeOffset createdAt,
    DateTimeOffset expiresAt,
    string? refreshToken = null,
    DateTimeOffset? refreshExpiresAt = null)
{
    public string Token { get; } = token;

    public DateTimeOffset CreatedAt { get; } = createdAt;

    public DateTimeOffset ExpiresAt { get; } = expiresAt;

    public string? RefreshToken { get; } = refreshToken;

    public DateTimeOffset? RefreshExpiresAt { get; } = refreshExpiresAt;

    /// <summary>
    /// True only when the refresh token text is non-blank and its expiry is present; either one
    /// alone counts as no refresh token.
    /// </summary>
    public bool HasRefreshToken => !string.IsNullOrWhiteSpace(RefreshToken) &&
                                   RefreshExpiresAt.HasValue;

    /// <summary>
    /// Evaluated against the clock on every read, and an expiry exactly equal to now already counts
    /// as expired.
    /// </summary>
    public bool IsAccessTokenExpired => ExpiresAt <= DateTimeOffset.UtcNow;

    /// <summary>
    /// The session lasts as long as the refresh token when it has an expiry, otherwise only as long
    /// as the access token.
    /// </summary>
    public DateTimeOffset SessionExpiresAt => RefreshExpiresAt ?? ExpiresAt;
}

/// <summary>
/// Reports which CNG provider Save ended up using, so callers can show whether the wrapping key is
/// hardware-backed.
/// </summary>
public sealed class AccessTokenProtectionInfo(string providerName, bool isHardwareBacked)
{
    public string ProviderName { get; } = providerName;

    public bool IsHardwareBacked { get; } = isHardwareBacked;

    /// <summary>
    /// The hardware-backed case shows a fixed provider label, while the software case uses
    /// localized text.
    /// </summary>
    public string DisplayName => IsHardwareBacked ? "TPM（Microsoft Platform Crypto Provider）" : LocalizedText.Get("AccessTokenStore_B36294DFAD");
}

/// <summary>
/// Outcome of Load: only Available carries a token and only Unreadable carries an error message,
/// and the private constructor limits callers to the four factory methods.
/// </summary>
public sealed class AccessTokenLoadResult
{
    private AccessTokenLoadResult(AccessTokenLoadStatus status, StoredAccessToken? token, string? errorMessage)
    {
        Status = status;
        Token = token;
        ErrorMessage = errorMessage;
    }

    public AccessTokenLoadStatus Status { get; }

    public StoredAccessToken? Token { get; }

    public string? ErrorMessage { get; }

    public static AccessTokenLoadResult Available(StoredAccessToken token) => new(AccessTokenLoadStatus.Available, token, null);

    public static AccessTokenLoadResult Missing() => new(AccessTokenLoadStatus.Missing, null, null);

    public static AccessTokenLoadResult Expired() => new(AccessTokenLoadStatus.Expired, null, null);

    public static AccessTokenLoadResult Unreadable(string message) => new(AccessTokenLoadStatus.Unreadable, null, message);
}

public static class AccessTokenStore
{
    /// <summary>
    /// Version 2 envelopes hold both tokens; version 1 files held only the access token and are
    /// never decrypted, only retired by Load.
    /// </summary>
    private const int CurrentEnvelopeVersion = 2;
    private const int ObsoleteAccessTokenOnlyEnvelopeVersion = 1;
    private const string PlatformProviderName = "Microsoft Platform Crypto Provider";
    private const string SoftwareProviderName = "Microsoft Software Key Storage Provider";
    private const string RsaPaddingName = "OAEP-SHA256";
    /// <summary>
    /// Reads tolerate property-name casing differences and writes are indented, so the envelope
    /// file is readable JSON in which only the token pair is encrypted.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// TokenDirectory, TokenPath and ReauthenticationRequiredPath read AppDataPaths.PelsaTraRoot,
    /// which creates directories as a side effect on every access.
    /// </summary>
    private static string TokenDirectory => Path.Combine(
        AppDataPaths.PelsaTraRoot,
        "Auth");

    /// <summary>
    /// The file name carries the environment key, so each API environment keeps its own token file
    /// and marker side by side in the same directory.
    /// </summary>
    private static string TokenPath => Path.Combine(TokenDirectory, $"access-token.{SelromexApiConfiguration.EnvironmentKey}.json");

    private static string ReauthenticationRequiredPath => Path.Combine(
        TokenDirectory,
        $"reauth-required.{SelromexApiConfiguration.EnvironmentKey}.marker");

    /// <summary>
    /// RSA key names are per environment too; the v2 key is reused across saves, while the v1 name
    /// exists only so Load can delete old keys.
    /// </summary>
    private static string CurrentKeyName => $"PelsaTra.AuthSession.{SelromexApiConfiguration.EnvironmentKey}.v2";

    private static string ObsoleteAccessTokenOnlyKeyName => $"PelsaTra.AccessToken.{SelromexApiConfiguration.EnvironmentKey}.v1";

    /// <summary>
    /// Blank tokens are rejected before anything is touched on disk, and one createdAt value is
    /// shared by both provider attempts so the fallback writes the same metadata.
    /// </summary>
    public static AccessTokenProtectionInfo Save(
        string accessToken,
        DateTimeOffset accessExpiresAt,
        string refreshToken,
        DateTimeOffset refreshExpiresAt)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new ArgumentException(LocalizedText.Get("AccessTokenStore_BD679D97B5"), nameof(accessToken));
        }

        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            throw new ArgumentException(LocalizedText.Get("AccessTokenStore_7C04207B8F"), nameof(refreshToken));
        }

        var createdAt = DateTimeOffset.UtcNow;
        // Any exception from the platform attempt, not only a missing TPM, triggers the software
        // retry; if the software attempt also fails, its exception reaches the caller.
        try
        {
            return SaveWithProvider(
                accessToken,
                accessExpiresAt,
                refreshToken,
                refreshExpiresAt,
                createdAt,
                PlatformProviderName,
                isHardwareBacked: true);
        }
        catch (Exception)
        {
            // Without a usable TPM the session is still protected by a
            // software key rather than stored unprotected.
            return SaveWithProvider(
                accessToken,
                accessExpiresAt,
                refreshToken,
                refreshExpiresAt,
                createdAt,
                SoftwareProviderName,
                isHardwareBacked: false);
        }
    }

    /// <summary>
    /// Builds a cheap change detector from file size and last-write ticks; for example, a 900-byte
    /// token file yields "token:900:" followed by its ticks. The token file wins over the marker,
    /// and an empty string means neither file exists or the file system could not be read.
    /// </summary>
    public static string GetStorageStamp()
    {
        try
        {
            if (File.Exists(TokenPath))
            {
                var tokenFile = new FileInfo(TokenPath);
                return $"token:{tokenFile.Length}:{tokenFile.LastWriteTimeUtc.Ticks}";
            }

            if (File.Exists(ReauthenticationRequiredPath))
            {
                var markerFile = new FileInfo(ReauthenticationRequiredPath);
                return $"reauth:{markerFile.Length}:{markerFile.LastWriteTimeUtc.Ticks}";
            }

            return string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Once the token file is found, any failure (bad JSON, an unexpected envelope, a missing key,
    /// a failed RSA unwrap or a GCM tag mismatch) is caught and returned as Unreadable with the
    /// exception message.
    /// </summary>
    public static AccessTokenLoadResult Load()
    {
        // With no token file, the marker tells a session that was forcibly ended (Expired) apart
        // from never signing in or a Clear (Missing).
        if (!File.Exists(TokenPath))
        {
            return File.Exists(ReauthenticationRequiredPath)
                ? AccessTokenLoadResult.Expired()
                : AccessTokenLoadResult.Missing();
        }

        try
        {
            // A JSON literal null deserializes to null, which is turned into an exception and
            // therefore into Unreadable.
            var envelope = JsonSerializer.Deserialize<TokenEnvelope>(
                               File.ReadAllText(TokenPath, Encoding.UTF8),
                               JsonOptions) ??
                           throw new InvalidDataException(LocalizedText.Get("AccessTokenStore_8B14718F34"));

            if (envelope.Version == ObsoleteAccessTokenOnlyEnvelopeVersion)
            {
                // A v1 file lacks the refresh token, so fail closed and force
                // a sign-in using the new protected session format.
                RequireReauthentication();
                // The v1 RSA key is removed from whichever provider holds it, since a v1 file is
                // never read again.
                DeleteObsoleteAccessTokenOnlyKeyBestEffort();
                // The token file is now gone and the marker exists, so later loads return Expired
                // through the early branch without parsing anything.
                return AccessTokenLoadResult.Expired();
            }

            // Validation runs before any key access, so an envelope from another environment or
            // with missing fields fails without opening a CNG key.
            ValidateEnvelope(envelope);
            var provider = new CngProvider(envelope.ProviderName!);
            // A missing key is reported as Unreadable rather than Missing, because the token file
            // itself still exists.
            if (!CngKey.Exists(envelope.KeyName!, provider))
            {
                throw new CryptographicException(LocalizedText.Get("AccessTokenStore_356FE0AEA5"));
            }

            // Malformed base64 throws FormatException, which also ends in Unreadable.
            var wrappedKey = Convert.FromBase64String(envelope.WrappedKey!);
            var nonce = Convert.FromBase64String(envelope.Nonce!);
            var ciphertext = Convert.FromBase64String(envelope.Ciphertext!);
            var tag = Convert.FromBase64String(envelope.Tag!);
            // Associated data is rebuilt from the current version, the environment key and the
            // stored timestamps, so a file whose clear-text dates were edited fails the GCM tag
            // check.
            var associatedData = BuildAssociatedData(envelope);

            byte[]? symmetricKey = null;
            byte[]? plaintextBytes = null;
            try
            {
                using (var key = CngKey.Open(envelope.KeyName!, provider))
                using (var rsa = new RSACng(key))
                {
                    // Unwraps the 32-byte AES key using the same OAEP-SHA256 padding that was used
                    // when saving.
                    symmetricKey = rsa.Decrypt(wrappedKey, RSAEncryptionPadding.OaepSHA256);
                }

                // GCM ciphertext has the same length as its plaintext, so the output buffer is
                // sized from the ciphertext.
                plaintextBytes = new byte[ciphertext.Length];
                // The tag size comes from the stored tag, which matches the 16 bytes written by
                // SaveEncryptedPayload.
                using (var aesGcm = new AesGcm(symmetricKey, tag.Length))
                {
                    // Throws if the tag does not match the key, nonce, ciphertext and associated
                    // data together.
                    aesGcm.Decrypt(nonce, ciphertext, tag, plaintextBytes, associatedData);
                }

                var payload = Encoding.UTF8.GetString(plaintextBytes);
                if (string.IsNullOrWhiteSpace(payload))
                {
                    throw new CryptographicException(LocalizedText.Get("AccessTokenStore_1721CC827E"));
                }

                var tokenPair = JsonSerializer.Deserialize<TokenPairPayload>(payload, JsonOptions) ??
                                throw new InvalidDataException(LocalizedText.Get("AccessTokenStore_2D5A88905D"));
                if (string.IsNullOrWhiteSpace(tokenPair.AccessToken) ||
                    string.IsNullOrWhiteSpace(tokenPair.RefreshToken))
                {
                    throw new InvalidDataException(LocalizedText.Get("AccessTokenStore_BC1010C338"));
                }

                // ValidateEnvelope already rejects a missing refresh expiry; repeating the check
                // here yields a non-null value.
                var refreshExpiresAt = envelope.RefreshExpiresAt ??
                                       throw new InvalidDataException(LocalizedText.Get("AccessTokenStore_47743A3A9D"));
                // Creation and access-expiry times come from the clear-text envelope, and they are
                // covered by the associated data checked above.
                return AccessTokenLoadResult.Available(new StoredAccessToken(
                    tokenPair.AccessToken,
                    envelope.CreatedAt,
                    envelope.ExpiresAt,
                    tokenPair.RefreshToken,
                    refreshExpiresAt));
            }
            finally
            {
                // Runs on success and on failure, overwriting the AES key and the decrypted JSON
                // bytes with zeros once they are no longer needed.
                if (symmetricKey != null)
                {
                    CryptographicOperations.ZeroMemory(symmetricKey);
                }

                if (plaintextBytes != null)
                {
                    CryptographicOperations.ZeroMemory(plaintextBytes);
                }
            }
        }
        catch (Exception ex)
        {
            return AccessTokenLoadResult.Unreadable(ex.Message);
        }
    }

    /// <summary>
    /// Forgets the session entirely: with both files removed, Load returns Missing rather than
    /// Expired.
    /// </summary>
    public static void Clear()
    {
        DeleteTokenFileBestEffort();
        DeleteReauthenticationMarkerBestEffort();
        SubscriptionStateThrottle.Clear();
    }

    /// <summary>
    /// Ends the session but leaves a marker so that Load reports Expired; the marker holds the
    /// current time in round-trip format, but Load only checks that the file exists.
    /// </summary>
    public static void RequireReauthentication()
    {
        DeleteTokenFileBestEffort();
        SubscriptionStateThrottle.Clear();
        try
        {
            Directory.CreateDirectory(TokenDirectory);
            File.WriteAllText(
                ReauthenticationRequiredPath,
                DateTimeOffset.UtcNow.ToString("O"),
                new UTF8Encoding(false));
        }
        catch (Exception)
        {
            // Deletion of the token already makes the local session terminal.
            // The marker only remembers that transition.
        }
    }

    /// <summary>
    /// Best effort: a missing file is skipped and a failed delete is ignored, so the caller is not
    /// told whether the file remains.
    /// </summary>
    private static void DeleteTokenFileBestEffort()
    {
        try
        {
            if (File.Exists(TokenPath))
            {
                File.Delete(TokenPath);
            }
        }
        catch (Exception)
        {
        }
    }

    private static void DeleteReauthenticationMarkerBestEffort()
    {
        try
        {
            if (File.Exists(ReauthenticationRequiredPath))
            {
                File.Delete(ReauthenticationRequiredPath);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The v1 key could have been created by either provider, so both are checked, and a failure
    /// with one provider does not stop the other.
    /// </summary>
    private static void DeleteObsoleteAccessTokenOnlyKeyBestEffort()
    {
        foreach (var providerName in new[] { PlatformProviderName, SoftwareProviderName })
        {
            try
            {
                var provider = new CngProvider(providerName);
                if (!CngKey.Exists(ObsoleteAccessTokenOnlyKeyName, provider))
                {
                    continue;
                }

                using var key = CngKey.Open(ObsoleteAccessTokenOnlyKeyName, provider);
                key.Delete();
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Envelope metadata is set before encryption because the associated data is built from it; the
    /// encrypted fields are filled in afterwards by SaveEncryptedPayload.
    /// </summary>
    private static AccessTokenProtectionInfo SaveWithProvider(
        string accessToken,
        DateTimeOffset accessExpiresAt,
        string refreshToken,
        DateTimeOffset refreshExpiresAt,
        DateTimeOffset createdAt,
        string providerName,
        bool isHardwareBacked)
    {
        var payload = JsonSerializer.Serialize(
            new TokenPairPayload { AccessToken = accessToken, RefreshToken = refreshToken },
            JsonOptions);
        var envelope = new TokenEnvelope
        {
            Version = CurrentEnvelopeVersion,
            Environment = SelromexApiConfiguration.EnvironmentKey,
            ProviderName = providerName,
            KeyName = CurrentKeyName,
            RsaPadding = RsaPaddingName,
            CreatedAt = createdAt,
            ExpiresAt = accessExpiresAt,
            RefreshExpiresAt = refreshExpiresAt
        };
        // The marker is removed only after the new file is in place; if encryption or the write
        // throws, both the marker and the previous token file stay as they were.
        SaveEncryptedPayload(envelope, payload, providerName);
        // A newly saved session supersedes any older reauthentication marker
        // for this environment.
        DeleteReauthenticationMarkerBestEffort();

        return new AccessTokenProtectionInfo(providerName, isHardwareBacked);
    }

    /// <summary>
    /// Each save uses a fresh random 256-bit AES key and a 96-bit nonce, wraps the key with the RSA
    /// key, and stores the wrapped key, nonce, ciphertext and 128-bit tag as base64 in the
    /// envelope.
    /// </summary>
    private static void SaveEncryptedPayload(TokenEnvelope envelope, string payload, string providerName)
    {
        Directory.CreateDirectory(TokenDirectory);
        var provider = new CngProvider(providerName);
        var symmetricKey = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plaintextBytes = Encoding.UTF8.GetBytes(payload);
        var ciphertext = new byte[plaintextBytes.Length];
        var tag = new byte[16];
        var associatedData = BuildAssociatedData(envelope);

        try
        {
            using (var aesGcm = new AesGcm(symmetricKey, tag.Length))
            {
                aesGcm.Encrypt(nonce, plaintextBytes, ciphertext, tag, associatedData);
            }

            byte[] wrappedKey;
            // The RSA key is created on the first save for this provider and environment and
            // reused on every later save.
            using (var key = OpenOrCreateRsaKey(provider, envelope.KeyName!))
            using (var rsa = new RSACng(key))
            {
                wrappedKey = rsa.Encrypt(symmetricKey, RSAEncryptionPadding.OaepSHA256);
            }

            envelope.WrappedKey = Convert.ToBase64String(wrappedKey);
            envelope.Nonce = Convert.ToBase64String(nonce);
            envelope.Ciphertext = Convert.ToBase64String(ciphertext);
            envelope.Tag = Convert.ToBase64String(tag);

            // Each successful refresh rewrites this file.  The temporary path
            // is unique to the process/call so two app windows cannot corrupt
            // one another by sharing a fixed *.tmp name beside the token file.
            var temporaryPath = TokenPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(envelope, JsonOptions), new UTF8Encoding(false));
                // The move with overwrite replaces the token file in one step, so a reader sees
                // either the previous envelope or the complete new one.
                File.Move(temporaryPath, TokenPath, overwrite: true);
            }
            finally
            {
                // Removes the temporary file only when the write or the move failed; after a
                // successful move it no longer exists.
                try
                {
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch
                {
                }
            }
        }
        finally
        {
            // Zeroes the AES key and the plaintext bytes even when encryption, wrapping or the
            // write throws.
            CryptographicOperations.ZeroMemory(symmetricKey);
            CryptographicOperations.ZeroMemory(plaintextBytes);
        }
    }

    /// <summary>
    /// An existing key is opened as it is, so the creation parameters apply only the first time;
    /// the new key cannot be exported, and its usage is set to decryption, which is what Load needs
    /// from the private key.
    /// </summary>
    private static CngKey OpenOrCreateRsaKey(CngProvider provider, string keyName)
    {
        if (CngKey.Exists(keyName, provider))
        {
            return CngKey.Open(keyName, provider);
        }

        var parameters = new CngKeyCreationParameters
        {
            Provider = provider,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Decryption,
            KeyCreationOptions = CngKeyCreationOptions.None
        };
        // The key length is passed as the 4-byte little-endian integer 2048.
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
        return CngKey.Create(CngAlgorithm.Rsa, keyName, parameters);
    }

    /// <summary>
    /// Joins the version, environment key and three timestamps in UTC round-trip format with '|'; a
    /// null refresh expiry leaves the last field empty, so the string ends with '|'. Save and Load
    /// must build identical bytes or GCM decryption fails.
    /// </summary>
    private static byte[] BuildAssociatedData(TokenEnvelope envelope)
    {
        var value = string.Join('|',
            CurrentEnvelopeVersion,
            SelromexApiConfiguration.EnvironmentKey,
            envelope.CreatedAt.ToUniversalTime().ToString("O"),
            envelope.ExpiresAt.ToUniversalTime().ToString("O"),
            (envelope.RefreshExpiresAt?.ToUniversalTime().ToString("O")) ?? string.Empty);
        return Encoding.UTF8.GetBytes(value);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure throws InvalidDataException, which Load
    /// reports as Unreadable; the environment check rejects a file whose content belongs to a
    /// different environment than its name.
    /// </summary>
    private static void ValidateEnvelope(TokenEnvelope envelope)
    {
        if (envelope.Version != CurrentEnvelopeVersion)
        {
            throw new InvalidDataException(LocalizedText.Format("AccessTokenStore_D4487DD0F2", envelope.Version));
        }

        if (!string.Equals(envelope.Environment, SelromexApiConfiguration.EnvironmentKey, StringComparison.Ordinal))
        {
            throw new InvalidDataException(LocalizedText.Get("AccessTokenStore_E7CBDAF564"));
        }

        if (!string.Equals(envelope.RsaPadding, RsaPaddingName, StringComparison.Ordinal))
        {
            throw new InvalidDataException(LocalizedText.Get("AccessTokenStore_1D8B2E6964"));
        }

        if (string.IsNullOrWhiteSpace(envelope.ProviderName) ||
            string.IsNullOrWhiteSpace(envelope.KeyName) ||
            string.IsNullOrWhiteSpace(envelope.WrappedKey) ||
            string.IsNullOrWhiteSpace(envelope.Nonce) ||
            string.IsNullOrWhiteSpace(envelope.Ciphertext) ||
            string.IsNullOrWhiteSpace(envelope.Tag))
        {
            throw new InvalidDataException(LocalizedText.Get("AccessTokenStore_BC502AB595"));
        }

        if (!envelope.RefreshExpiresAt.HasValue)
        {
            throw new InvalidDataException(LocalizedText.Get("AccessTokenStore_2C215A8D56"));
        }
    }

    /// <summary>
    /// The only encrypted content, which is the two token strings serialized as JSON.
    /// </summary>
    private sealed class TokenPairPayload
    {
        public string AccessToken { get; set; } = string.Empty;

        public string RefreshToken { get; set; } = string.Empty;
    }

    /// <summary>
    /// Clear-text JSON form of the token file; a missing Version reads as 0 and a missing
    /// RefreshExpiresAt reads as null, and ValidateEnvelope rejects both.
    /// </summary>
    private sealed class TokenEnvelope
    {
        public int Version { get; set; }

        public string Environment { get; set; } = string.Empty;

        public string ProviderName { get; set; } = string.Empty;

        public string KeyName { get; set; } = string.Empty;

        public string RsaPadding { get; set; } = string.Empty;

        public string WrappedKey { get; set; } = string.Empty;

        public string Nonce { get; set; } = string.Empty;

        public string Ciphertext { get; set; } = string.Empty;

        public string Tag { get; set; } = string.Empty;

        public DateTimeOffset CreatedAt { get; set; }

        public DateTimeOffset ExpiresAt { get; set; }

        public DateTimeOffset? RefreshExpiresAt { get; set; }
    }
}
