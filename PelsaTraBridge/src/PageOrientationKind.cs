namespace PelsaTra.VirtualPrinter;

/// <summary>
/// A page orientation as a print ticket names it; Unknown when nothing tells it.
/// </summary>
internal enum PageOrientationKind
{
    Unknown,
    Portrait,
    Landscape,
    ReversePortrait,
    ReverseLandscape
}
