/*
 * The App constructor loads configuration defaults, builds the XAML components, fills the
 * SharePoint REST configuration from saved settings, and then picks the first screen. The order
 * matters: DorbeliaConfiguration.Initialize runs first so its constants can serve as fallbacks.
 * InitializeComponent loads the application resources before InitAppScreen reads a bar colour from
 * them.
 */
using Dorbelia.Config;
using Dorbelia.Pages;
using Dorbelia.Session;

using Xamarin.Forms;

namespace Dorbelia
{
    public partial class App : Application
    {
        public App()
        {
            DorbeliaConfiguration.Initialize();

            InitializeComponent();

            this.InitializeAPI();
            this.InitAppScreen();
        }

        private void InitAppScreen()
        {
            // A remembered user skips the login; anyone else gets the login page in its navigation
            // wrapper, so Register and Forgot password can push.
            if (SessionManager.CurrentUser != null && SessionManager.RememberMe)
            {
                MainPage = new LandingPage();
            }
            else
            {
                LoginPage loginPage = new LoginPage();
                NavigationPage.SetHasNavigationBar(loginPage, false);

                NavigationPage navigationPage = new NavigationPage(loginPage);
                // The key is spelled as it is stored in the resources. It must exist there and
                // hold a Color, or the lookup or the cast fails.
                navigationPage.BarBackgroundColor = (Color)Application.Current.Resources["BarBackroundColor"];
                navigationPage.BarTextColor = Color.White;
                MainPage = navigationPage;
            }
        }

        /// <summary>
        /// Starting of entire application from one page to another.
        /// </summary>
        public void ReInitalizeApp()
        {
            // Only the screen choice is rerun. Settings changed since construction are not read
            // again, because InitializeAPI is not called here.
            this.InitAppScreen();
        }

        private void InitializeAPI()
        {
            if (SharePointREST.Helpers.Settings.ActiveSite.Length == 0)
            {
                SharePointREST.Config.Configuration.SiteName = DorbeliaConfiguration.SITE_NAME;
            }
            else
            {
                SharePointREST.Config.Configuration.SiteName = SharePointREST.Helpers.Settings.ActiveSite;
            }

            if (SharePointREST.Helpers.Settings.ActiveDomain.Length == 0)
            {
                SharePointREST.Config.Configuration.TenantUrl = DorbeliaConfiguration.TENANT_URL;
            }
            else
            {
                SharePointREST.Config.Configuration.TenantUrl = "https://" + SharePointREST.Helpers.Settings.ActiveDomain;
            }

            if (SharePointREST.Helpers.Settings.ActiveUsername.Length > 0)
            {
                SharePointREST.Config.Configuration.SPDefaultUserName = SharePointREST.Helpers.Settings.ActiveUsername;
            }
            else {
                SharePointREST.Config.Configuration.SPDefaultUserName = DorbeliaConfiguration.SERVICE_USER_NAME;
            }
            
            if (SharePointREST.Helpers.Settings.ActivePassword.Length > 0)
            {
                SharePointREST.Config.Configuration.SPDefaultPassword = SharePointREST.Helpers.Settings.ActivePassword;
            }
            else {
                SharePointREST.Config.Configuration.SPDefaultPassword = DorbeliaConfiguration.SERVICE_PASSWORD;
            }
           
            SharePointREST.Config.Configuration.PrintConfiguration();

            // Azure and geocode values have no else branch, so without a saved value they keep
            // whatever DorbeliaConfiguration.Initialize set.
            if (!string.IsNullOrEmpty(SharePointREST.Helpers.Settings.AzureEndpointName))
            {
                DorbeliaConfiguration.Azure_Endpoint = SharePointREST.Helpers.Settings.AzureEndpointName;
            }

            if (!string.IsNullOrEmpty(SharePointREST.Helpers.Settings.AzureHubName))
            {
                DorbeliaConfiguration.Azure_HubName = SharePointREST.Helpers.Settings.AzureHubName;
            }

            // The setting is read once for the test and again for the assignment.
            if (!string.IsNullOrEmpty(SharePointREST.Helpers.Settings.Read("GeocodeUrl")))
            {
                DorbeliaConfiguration.GEOCODE_API_URL = SharePointREST.Helpers.Settings.Read("GeocodeUrl");
            }
        }

        /// <summary>
        /// No work is done on start, sleep or resume; all setup happens in the constructor.
        /// </summary>
        protected override void OnStart ()
        {

		}

		protected override void OnSleep ()
		{

		}

		protected override void OnResume ()
		{

		}
	}
}
