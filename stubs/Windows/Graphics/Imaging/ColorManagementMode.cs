// Stand-in for Windows.Graphics.Imaging.ColorManagementMode (Windows Runtime): whether colours are managed (only DoNotColorManage is used).
namespace Windows.Graphics.Imaging;

public enum ColorManagementMode
{
    DoNotColorManage = 0,
}
