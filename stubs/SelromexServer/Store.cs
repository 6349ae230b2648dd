// Stand-in for the Selromex server, written from what SelromexApiClient sends and reads.
// This file holds its data, in memory: accounts, documents, stored file versions, issued tokens,
// pending sign-ins and recorded pushes.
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
    public byte[] Bytes { get; set; } = [];
}

public sealed class IssuedToken { public string Sub { get; set; } = ""; public long Exp { get; set; } }

public sealed class PendingSignIn { public string Sub { get; set; } = ""; public string State { get; set; } = ""; public string Secret { get; set; } = ""; public long Exp { get; set; } }

public sealed class PushRecord { public string Sub { get; set; } = ""; public string Type { get; set; } = ""; public long At { get; set; } }

public sealed class State
{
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

public sealed class Store
{
    /// <summary>Every read and change of State happens while holding this lock.</summary>
    public object Gate { get; } = new();

    public State State { get; } = new();

    public static string FileKey(string sub, string documentId, string fileId) => sub + "\n" + documentId + "\n" + fileId;
}
