/*
 * Bundles an ImageSource with a file URI string, as two plain settable properties.
 */
using Xamarin.Forms;

namespace Dorbelia
{
    public class CameraResult
    {
        public ImageSource Image { get; set; }
        public string FileUri { get; set; }
    }
}
