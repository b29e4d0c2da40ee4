/*
 * Takes a photo, optionally tagged with the given latitude and longitude.
 */
using System.Threading.Tasks;

namespace Dorbelia
{
    public interface ICameraProvider
    {
        Task<CameraResult> TakePictureAsync(double? latitude = null, double? longitude = null);
    }
}
