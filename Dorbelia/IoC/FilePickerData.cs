/*
 * Adds a ResponseMessage string to the file picker plugin's FileData result.
 */
namespace Dorbelia.IoC
{
    using Plugin.FilePicker.Abstractions;

    public class FilePickerData : FileData
    {
        public string ResponseMessage { get; set; }
    }
}
