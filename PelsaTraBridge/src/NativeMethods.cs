namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Win32 window style bits for CreateParams.
/// </summary>
internal static class NativeMethods
{
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const int WS_EX_NOACTIVATE = 0x08000000;
    public const int CS_DROPSHADOW = 0x00020000;
}
