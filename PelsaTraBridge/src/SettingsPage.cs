namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Pages of the control panel, in the order of the navigation column.
/// </summary>
internal enum SettingsPage
{
    Home,
    Plan,
    Usage,
    Account,
    Guide,
    Links,
    Information,
}
