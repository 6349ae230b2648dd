/*
 * Resolves the "printing" publisher cache folder shared by this publisher's apps.
 */
using Windows.Storage;

namespace PelsaTra.VirtualPrinter;

public static class PublisherCache
{
    public static StorageFolder Get()
    {
        return ApplicationData.Current.GetPublisherCacheFolder("printing");
    }
}
