// Stands in for the PCLStorage package: local storage is the folder $DEVICE_DIR/files on disk.
using System;
using System.IO;
using System.Threading.Tasks;

namespace PCLStorage
{
    public enum FileAccess
    {
        Read
    }

    public enum ExistenceCheckResult
    {
        NotFound,
        FileExists,
        FolderExists
    }

    public interface IFile
    {
        string Name { get; }
        string Path { get; }
        Task<Stream> OpenAsync(FileAccess fileAccess);
    }

    public class FileSystem
    {
        public static FileSystem Current { get; } = new FileSystem();

        public Folder LocalStorage => new Folder(System.IO.Path.Combine(DeviceDir(), "files"));

        public Task<IFile> GetFileFromPathAsync(string path)
        {
            return Task.FromResult<IFile>(File.Exists(path) ? new LocalFile(path) : null);
        }

        static string DeviceDir()
        {
            var dir = Environment.GetEnvironmentVariable("DEVICE_DIR");
            return string.IsNullOrEmpty(dir) ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dorbelia-device") : dir;
        }
    }

    public class Folder
    {
        public Folder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Task<IFile> GetFileAsync(string name)
        {
            var path = System.IO.Path.Combine(Path, name);
            if (!File.Exists(path))
                throw new FileNotFoundException("File not found in local storage", path);
            return Task.FromResult<IFile>(new LocalFile(path));
        }

        public Task<ExistenceCheckResult> CheckExistsAsync(string name)
        {
            var path = System.IO.Path.Combine(Path, name);
            if (File.Exists(path))
                return Task.FromResult(ExistenceCheckResult.FileExists);
            return Task.FromResult(Directory.Exists(path) ? ExistenceCheckResult.FolderExists : ExistenceCheckResult.NotFound);
        }
    }

    class LocalFile : IFile
    {
        public LocalFile(string path)
        {
            Path = path;
        }

        public string Name => System.IO.Path.GetFileName(Path);
        public string Path { get; }

        public Task<Stream> OpenAsync(FileAccess fileAccess)
        {
            // fileAccess is ignored and the stream is always read-only; PCLStorage also offers
            // ReadAndWrite.
            return Task.FromResult<Stream>(File.OpenRead(Path));
        }
    }
}
