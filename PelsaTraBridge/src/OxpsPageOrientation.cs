namespace PelsaTra.VirtualPrinter;

/// <summary>
/// One FixedPage of an OXPS package: its resolved orientation, its size in OXPS units (1/96 inch),
/// where the orientation came from, the quarter turn (90 or 270, else 0) its content carries and
/// the logical page region it exposes, if any.
/// </summary>
internal sealed record OxpsPageOrientation(
    int PageIndex,
    PageOrientationKind Orientation,
    double Width,
    double Height,
    string PartName,
    string OrientationSource,
    int SuggestedPdfRotateDegrees,
    OxpsLogicalPageBounds? LogicalPageBounds);
