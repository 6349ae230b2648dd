namespace PelsaTra.VirtualPrinter;

/// <summary>
/// The icons MaterialNavIconRenderer draws.
/// </summary>
internal enum MaterialNavIcon
{
    Home,
    AccountCircle,
    Assessment,
    CreditCard,
    Print,
    OpenInNew,
    Description,
    Info,
    PushPin,
    Close
}
