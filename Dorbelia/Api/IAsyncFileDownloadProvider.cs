/*
 * Async file contract: derive a name from a URL, then save, check, open and share files by name.
 */
namespace Dorbelia
{
    public interface IAsyncFileDownloadProvider
    {
        string GetFileName(string url);
        System.Threading.Tasks.Task OpenFile(string fileName);
        System.Threading.Tasks.Task SaveFile(string location, byte[] bytes);
        System.Threading.Tasks.Task<bool> IsFileExist(string fileName);
        void ShareFile(string fileName);
    }
}
