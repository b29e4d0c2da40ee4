/*
 * Gives image buttons the theme's selectableItemBackground, resolved at construction, so taps show
 * the platform's standard touch feedback.
 */
using Android.Content;
using Android.Util;
using Xamarin.Forms.Platform.Android;

namespace Dorbelia.Droid.Renderer
{
    class XImageButtonRenderer : ImageButtonRenderer
    {
        public XImageButtonRenderer(Context context) : base(context)
        {
            TypedValue outValueNew = new TypedValue();
            this.Context.Theme.ResolveAttribute(Android.Resource.Attribute.SelectableItemBackground, outValueNew, true);
            this.SetBackgroundResource(outValueNew.ResourceId);
        }
    }
}
