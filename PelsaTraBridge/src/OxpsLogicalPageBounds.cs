namespace PelsaTra.VirtualPrinter;

/// <summary>
/// The printable (logical) page region inside an OXPS page, top-left based, in OXPS units.
/// </summary>
internal sealed record OxpsLogicalPageBounds(
    double X,
    double Y,
    double Width,
    double Height,
    string Source,
    bool HasMatchingClip)
{
    public double Right => X + Width;

    public double Bottom => Y + Height;
}
