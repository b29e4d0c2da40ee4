/*
 * Lets XAML look up translated text by key. ProvideValue reads the key from Text and looks it up
 * in the AppStrings resources of this assembly, using the ILocalize culture on iOS and Android. On
 * other platforms the culture stays null, so the current UI culture is used. A missing key returns
 * the key itself, and a null Text returns an empty string.
 */
using Dorbelia.Translations;

using System;
using System.Resources;
using System.Reflection;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Translations
{
    [ContentProperty("Text")]
    public class TranslateExtension : IMarkupExtension
    {
        readonly CultureInfo ci;
        const string ResourceId = "Dorbelia.Translations.AppStrings";

        public TranslateExtension()
        {
            if (Device.RuntimePlatform == "iOS" || Device.RuntimePlatform == Device.Android)
            {
                ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
            }
        }

        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Text == null)
            {
                return "";
            }
            ResourceManager resmgr = new ResourceManager(ResourceId, typeof(TranslateExtension).GetTypeInfo().Assembly);
            var translation = resmgr.GetString(Text, ci);
            if (translation == null)
            {
                translation = Text;
            }
            return translation;

        }
    }
}
