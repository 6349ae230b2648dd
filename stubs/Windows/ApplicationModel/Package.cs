// Stand-in for Windows.ApplicationModel.Package (Windows Runtime): the installed package is the
// folder the product's programs run from (out/).
namespace Windows.ApplicationModel;

public sealed class Package
{
    private Package()
    {
    }

    public static Package Current { get; } = new();

    public Windows.Storage.StorageFolder InstalledLocation
        => Windows.Storage.StorageFolder.Ensure(AppContext.BaseDirectory);
}
