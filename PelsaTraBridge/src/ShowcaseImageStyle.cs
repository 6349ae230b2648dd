namespace PelsaTra.VirtualPrinter;

/// <summary>
/// How a feature showcase image is framed: as is, with a plain shadow, with rounded corners and a
/// shadow, or inside a dark tablet bezel with a shadow.
/// </summary>
internal enum ShowcaseImageStyle
{
    Default,
    PlainShadow,
    RoundedShadow,
    TabletFramedShadow,
}
