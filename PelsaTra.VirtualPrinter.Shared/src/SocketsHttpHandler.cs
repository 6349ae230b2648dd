namespace System.Net.Http;

/// <summary>
/// net48 has no SocketsHttpHandler: the same settings on the framework's HttpClientHandler.
/// Connection lifetime and connect timeout are left to the framework's connection pool.
/// </summary>
internal sealed class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan ConnectTimeout { get; set; }

    public TimeSpan PooledConnectionLifetime { get; set; }
}
