/**
 * Provides file download functionality to platform specific device.
 */
namespace Dorbelia
{
    /// <summary>
    /// Implemented per platform. Locations passed to OpenFile, SaveFile and ShareFile come from
    /// GetFileLocation.
    /// </summary>
    public interface IFileDownloadProvider
    {
        string GetFileLocation(string fileName);
        void OpenFile(string location);
        void SaveFile(string location, byte[] bytes);
        void openItuneStore();
        void ShareFile(string location);
    }
}
