namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Steps of the setup guide in wizard order. The guide moves by adding or subtracting one and
/// highlights sidebar item i for the step whose value is i, so the values stay consecutive.
/// </summary>
internal enum SetupGuideStep
{
    MobileApp,
    MobileGuide,
    PcSignIn,
    FirstPrint,
    PrintResult,
    DocumentDownload,
    Agreement,
}
