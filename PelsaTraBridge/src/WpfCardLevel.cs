namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Heading level of a control-panel card: H1 cards lead a page with a tinted background and a
/// larger title; H2 cards follow on white.
/// </summary>
internal enum WpfCardLevel
{
    H1,
    H2,
}
