namespace System.Security.Cryptography;

/// <summary>
/// net48 has no CryptographicOperations; only the member the product calls.
/// </summary>
internal static class CryptographicOperations
{
    public static void ZeroMemory(byte[] buffer) => Array.Clear(buffer, 0, buffer.Length);
}
