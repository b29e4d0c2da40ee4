/*
 * Adds nothing to the stock Forms button renderer and behaves exactly like ButtonRenderer.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Xamarin.Forms.Platform.Android;

namespace Dorbelia.Droid.Renderer
{
    public class BorderedButtonRenderer : Xamarin.Forms.Platform.Android.ButtonRenderer
    {
    }
}
