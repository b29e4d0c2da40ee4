// Stands in for the Xam.Plugin.Media package: camera and gallery give the file the person names, copied into $DEVICE_DIR/files.
using System;
using System.IO;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize
    {
        Medium
    }

    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }
        public string Name { get; set; }
        public PhotoSize PhotoSize { get; set; }
    }

    public class MediaFile : IDisposable
    {
        bool disposed;

        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Stream GetStream()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(MediaFile));
            return File.OpenRead(Path);
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static MediaImplementation Current { get; } = new MediaImplementation();
    }

    public class MediaImplementation
    {
        /// <summary>
        /// These always report true, whatever the machine has. The real plugin reports the device's
        /// actual camera and photo support.
        /// </summary>
        public bool IsCameraAvailable => true;
        public bool IsTakePhotoSupported => true;
        public bool IsPickPhotoSupported => true;

        public Task<bool> Initialize()
        {
            return Task.FromResult(true);
        }

        public Task<MediaFile> PickPhotoAsync()
        {
            return Ask("Gallery", string.Empty, null);
        }

        /// <summary>
        /// PhotoSize is ignored, so the chosen file is copied unscaled. The real plugin shrinks a
        /// Medium photo before storing it.
        /// </summary>
        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            return Ask("Camera", options.Directory ?? string.Empty, options.Name);
        }

        static async Task<MediaFile> Ask(string title, string directory, string name)
        {
            var answer = await UserDialogs.Instance.PromptAsync(new PromptConfig { Title = title, Message = "File path" });
            var source = answer.Ok ? answer.Value.Trim() : string.Empty;
            if (source.Length == 0)
                return null;
            if (!File.Exists(source))
                throw new FileNotFoundException("No such file on the device", source);
            var deviceDir = Environment.GetEnvironmentVariable("DEVICE_DIR");
            if (string.IsNullOrEmpty(deviceDir))
                deviceDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dorbelia-device");
            var folder = Path.Combine(deviceDir, "files", directory);
            Directory.CreateDirectory(folder);
            name = string.IsNullOrEmpty(name) ? Path.GetFileName(source) : name;
            var target = Path.Combine(folder, name);
            for (int i = 1; File.Exists(target); i++)
                target = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + "_" + i + Path.GetExtension(name));
            File.Copy(source, target);
            return new MediaFile(target);
        }
    }
}
