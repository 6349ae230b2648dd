namespace PelsaTra.VirtualPrinter;

/// <summary>
/// The pages read from an OXPS package, in document order, and a message for the log.
/// </summary>
internal sealed class OxpsPageOrientationReadResult
{
    public IReadOnlyList<OxpsPageOrientation> Pages { get; init; } = Array.Empty<OxpsPageOrientation>();

    public string Message { get; init; } = string.Empty;
}
