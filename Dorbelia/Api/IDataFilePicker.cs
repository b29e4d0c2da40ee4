/*
 * Lets the user pick a file, which is returned as the plugin's FileData.
 */
using System.Threading.Tasks;
using Plugin.FilePicker.Abstractions;

namespace Dorbelia.IoC
{
    public interface IDataFilePicker
    {
        Task<FileData> PickDataFile();
    }
}
