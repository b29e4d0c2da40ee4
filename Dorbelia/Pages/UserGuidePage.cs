using Dorbelia.Translations;
using Xamarin.Forms;

namespace Dorbelia.Pages
{
    /// <summary>
    /// Drawer page for the user guide.
    /// </summary>
    public class UserGuidePage : ContentPage
    {
        public UserGuidePage()
        {
            Title = AppStrings.User_Guide;
            BackgroundColor = (Color)Application.Current.Resources["PageBackground"];
        }
    }
}
