/*
 * Shows the app version on the About page, starting with a short build name and switching to the
 * full build name after three taps on the version area; both names come from a platform service
 * fetched through DependencyService.
 */
using Dorbelia.IoC;
using Dorbelia.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        private string _buildName;
        public string BuildName
        {
            // The prefix is added on every read, so an unset build name still yields the prefix
            // alone.
            get { return Translations.AppStrings.Dorbelia_version_prefix + _buildName; }
            set { _buildName = value; }
        }

        private string _buildNameFull;
        public string BuildNameFull
        {
            get { return Translations.AppStrings.Dorbelia_version_prefix + _buildNameFull; }
            set { _buildNameFull = value; }
        }

        public AboutPage()
        {
            InitializeComponent();

            TapGestureInterceptor tap = new TapGestureInterceptor
            {
                NumberOfTaps = 3,
                TapCallback = () => {
                    // Only sets the full name; the callback never switches the label back.
                    VersionLabel.Text = BuildNameFull;
                }
            };
            VersionLayout.GestureRecognizers.Add(tap.Build());

            // Must run before the next line, otherwise BuildName would read only the prefix.
            InitBuildNumber();
            VersionLabel.Text = BuildName;
        }

        void InitBuildNumber()
        {
            XStrings xStrings = DependencyService.Get<XStrings>();
            BuildName = xStrings.BuildName();
            BuildNameFull = xStrings.BuildNameFull();
        }
    }
}
