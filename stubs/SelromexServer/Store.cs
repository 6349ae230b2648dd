// Stand-in for the Selromex server, written from what SelromexApiClient (004) sends and reads.
// This file holds its data: accounts, documents, stored file versions, issued tokens, pending
// sign-ins and recorded pushes. Everything lives in memory; when the server is started with
// `--data <folder>`, the state is also written to <folder>/state.json after every change (file
// bytes to <folder>/blobs/) and read back at the next start.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelromexServer;

public sealed class Account
{
    public string Sub { get; set; } = "";
    /// <summary>Unix milliseconds of POST users.</summary>
    public long CreatedAt { get; set; }
    public double? EulaVersion { get; set; }
    /// <summary>Unix milliseconds of the agreement.</summary>
    public long? EulaAgreedAt { get; set; }
    public string PlanId { get; set; } = "trial";
    /// <summary>Unix milliseconds at which the plan ends.</summary>
    public long? ExpiresAt { get; set; }
    /// <summary>Set only by the test control; otherwise computed from PlanId and ExpiresAt.</summary>
    public string? Status { get; set; }
    public string? Provider { get; set; }
    public long? StorageLimitBytes { get; set; }
    /// <summary>Document id to the property JSON exactly as the client last PUT it.</summary>
    public Dictionary<string, string> Documents { get; set; } = new(StringComparer.Ordinal);
    /// <summary>The favourite tree object (with its "root"), as last PUT; null until then.</summary>
    public string? Favorite { get; set; }
    public int FavoriteVersion { get; set; }
}

public sealed class FileVersion
{
    public string VersionId { get; set; } = "";
    public long CreatedAt { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public byte[]? Bytes { get; set; }
}

public sealed class IssuedToken { public string Sub { get; set; } = ""; public long Exp { get; set; } }

public sealed class PendingSignIn { public string Sub { get; set; } = ""; public string State { get; set; } = ""; public string Secret { get; set; } = ""; public long Exp { get; set; } }

public sealed class PushRecord { public string Sub { get; set; } = ""; public string Type { get; set; } = ""; public long At { get; set; } }

public sealed class State
{
    /// <summary>HMAC key for tokens and signed file links; random for each new state.</summary>
    public string SigningKey { get; set; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    public Dictionary<string, Account> Accounts { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Key: Store.FileKey(sub, documentId, fileId); versions oldest first.</summary>
    public Dictionary<string, List<FileVersion>> Files { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Key: the token's jti. A token whose jti is not here is refused.</summary>
    public Dictionary<string, IssuedToken> AccessTokens { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, IssuedToken> RefreshTokens { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Key: the intermediate token carried in selromex://auth?t=.</summary>
    public Dictionary<string, PendingSignIn> PendingSignIns { get; set; } = new(StringComparer.Ordinal);
    public List<PushRecord> Pushes { get; set; } = [];
}

public sealed class Store(string? folder, State state)
{
    /// <summary>Every read and change of State happens while holding this lock.</summary>
    public object Gate { get; } = new();

    public State State { get; } = state;

    public static string FileKey(string sub, string documentId, string fileId) => sub + "\n" + documentId + "\n" + fileId;

    public static Store Open(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return new Store(null, new State());
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(Path.Combine(folder, "blobs"));
        string statePath = Path.Combine(folder, "state.json");
        return new Store(folder, File.Exists(statePath)
            ? JsonSerializer.Deserialize<State>(File.ReadAllText(statePath)) ?? new State()
            : new State());
    }

    public byte[] ReadBytes(FileVersion version) => version.Bytes ?? File.ReadAllBytes(BlobPath(version));

    /// <summary>Writes the state to the data folder, if one was named; call while holding Gate.</summary>
    public void Save()
    {
        if (folder is null) return;
        foreach (FileVersion version in State.Files.Values.SelectMany(versions => versions).Where(v => v.Bytes is not null))
        {
            File.WriteAllBytes(BlobPath(version), version.Bytes!);
            version.Bytes = null;
        }

        string statePath = Path.Combine(folder, "state.json");
        File.WriteAllText(statePath + ".tmp", JsonSerializer.Serialize(State));
        File.Move(statePath + ".tmp", statePath, overwrite: true);
    }

    /// <summary>Removes the files stored under the key, with their blobs in the data folder.</summary>
    public void DeleteFiles(string key)
    {
        if (State.Files.Remove(key, out List<FileVersion>? versions) && folder is not null)
        {
            versions.ForEach(version => File.Delete(BlobPath(version)));
        }
    }

    private string BlobPath(FileVersion version) => Path.Combine(folder!, "blobs", version.VersionId);
}
