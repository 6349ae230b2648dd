namespace PelsaTra.VirtualPrinter;

/// <summary>
/// The plan tier shown on the settings screen; server plan ids other than the three paid tiers are
/// Free.
/// </summary>
internal enum SettingsMockPlan
{
    Free,
    Basic,
    Standard,
    Premium
}
