// Stands in for the Xamarin.Plugin.FilePicker package: the file picker gives the file the person names, copied into $DEVICE_DIR/files.
using System;
using System.IO;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Plugin.FilePicker.Abstractions;

namespace Plugin.FilePicker.Abstractions
{
    public class FileData
    {
        public string FileName { get; set; }
        public byte[] DataArray { get; set; }
    }
}

namespace Plugin.FilePicker
{
    public static class CrossFilePicker
    {
        public static FilePickerImplementation Current { get; } = new FilePickerImplementation();
    }

    public class FilePickerImplementation
    {
        public async Task<FileData> PickFile()
        {
            var answer = await UserDialogs.Instance.PromptAsync(new PromptConfig { Title = "Choose file", Message = "File path" });
            var source = answer.Ok ? answer.Value.Trim() : string.Empty;
            if (source.Length == 0)
                return null;
            var deviceDir = Environment.GetEnvironmentVariable("DEVICE_DIR");
            if (string.IsNullOrEmpty(deviceDir))
                deviceDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dorbelia-device");
            var folder = Path.Combine(deviceDir, "files");
            Directory.CreateDirectory(folder);
            var name = Path.GetFileName(source);
            var target = Path.Combine(folder, name);
            // Unlike the real picker, this copy overwrites any file of the same name already in
            // the files folder.
            if (Path.GetFullPath(source) != Path.GetFullPath(target))
                File.Copy(source, target, true);
            return new FileData { FileName = name, DataArray = File.ReadAllBytes(target) };
        }
    }
}
