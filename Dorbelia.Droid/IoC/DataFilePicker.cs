using System.Threading.Tasks;
using Dorbelia.IoC;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;

namespace Dorbelia.Droid.IoC
{
    /// <summary>
    /// Lets the person pick any document through the device's file picker.
    /// </summary>
    public class DataFilePicker : IDataFilePicker
    {
        public Task<FileData> PickDataFile()
        {
            return CrossFilePicker.Current.PickFile();
        }
    }
}
