/*
 * Sets and reads the culture that the app's translations use.
 */
namespace Dorbelia.Translations
{
    public interface ILocalize
    {
        void SetLocale(System.Globalization.CultureInfo ci);
        System.Globalization.CultureInfo GetCurrentCultureInfo();
    }
}
