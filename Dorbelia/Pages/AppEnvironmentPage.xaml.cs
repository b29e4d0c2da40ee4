/*
 * Lets the user pick a launch mode from a list and applies it on submit: the mode is written to
 * the app configuration, which is then initialized, and the resulting site, tenant, service
 * account and Azure values are copied into the SharePointREST configuration and settings. The list
 * handler stores the parsed mode in a field that the submit handler later reads. After applying
 * the mode, a signed-in user is logged out and sent to a fresh login page; otherwise this page is
 * simply popped.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Dorbelia.Session;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppEnvironmentPage : ContentPage
    {
        /// <summary>
        /// Set by the list's selection handler and read by OnSubmitClicked.
        /// </summary>
        Config.DorbeliaConfiguration.LaunchMode selection;

        public AppEnvironmentPage()
        {
            InitializeComponent();
            // The items are the enum member names as strings, so the selection handler has to
            // parse them back into the enum.
            EnvListView.ItemsSource = Enum.GetNames(typeof(Config.DorbeliaConfiguration.LaunchMode));
            EnvListView.ItemSelected += (s, e) =>
            {
                var modeString = e.SelectedItem as string;
                try
                {
                    Enum.TryParse(modeString, out selection);
                    // Submitting is only allowed once an item has been picked.
                    SubmitButton.IsEnabled = true;
                }
                catch {
                    UIUtils.ShortToast(string.Format(AppStrings.ToastConfigFetchFailed, modeString));
                }
            };


            ToolbarItems.Add(new ToolbarItem
            {
                Text = "Preset",
                Icon = "server_config.png",
                Command = new Command(async () =>
                {
                    // The settings page is pushed first and this page is removed afterwards, so
                    // going back from settings skips this page.
                    await Navigation.PushAsync(new SettingsPage());
                    Navigation.RemovePage(this);
                })
            });
        }

        void OnSubmitClicked(object sender, EventArgs e)
        {
            // Captured before the configuration changes so that PopToLoginPage knows whether a
            // user was signed in.
            var activeSession = SessionManager.CurrentUser != null;

            Config.DorbeliaConfiguration.ReleaseMode = selection;
            // Initialize runs after ReleaseMode is set, and all the values copied below are read
            // after it.
            Config.DorbeliaConfiguration.Initialize();

            SharePointREST.Config.Configuration.SiteName = Config.DorbeliaConfiguration.SITE_NAME;
            SharePointREST.Config.Configuration.TenantUrl = Config.DorbeliaConfiguration.TENANT_URL;
            SharePointREST.Config.Configuration.SPDefaultPassword = Config.DorbeliaConfiguration.SERVICE_PASSWORD;
            SharePointREST.Config.Configuration.SPDefaultUserName = Config.DorbeliaConfiguration.SERVICE_USER_NAME;

            SharePointREST.Helpers.Settings.ActiveSite = Config.DorbeliaConfiguration.SITE_NAME;
            SharePointREST.Helpers.Settings.ActiveDomain = Config.DorbeliaConfiguration.TENANT_URL.Replace("https://", "");
            SharePointREST.Helpers.Settings.ActiveUsername = Config.DorbeliaConfiguration.SERVICE_USER_NAME;
            SharePointREST.Helpers.Settings.ActivePassword = Config.DorbeliaConfiguration.SERVICE_PASSWORD;

            SharePointREST.Helpers.Settings.AzureEndpointName = Config.DorbeliaConfiguration.Azure_Endpoint;
            SharePointREST.Helpers.Settings.AzureHubName = Config.DorbeliaConfiguration.Azure_HubName;

			// Clears any FedAuth cookie already held in settings when switching environments.
			SharePointREST.Helpers.Settings.FedAuthCookie = null;		

            UIUtils.ShortToast(string.Format(AppStrings.ToastEnvironmentMessage, SharePointREST.Helpers.Settings.ActiveSite));

            PopToLoginPage(activeSession);
        }

        async void PopToLoginPage(bool hasActiveSession) {
            // With a session, the whole navigation stack is replaced by a new root holding
            // LoginPage; without one, the app just returns to the previous page.
            if (hasActiveSession)
            {
                SessionManager.Logout();
                var loginPage = new LoginPage();
                NavigationPage.SetHasNavigationBar(loginPage, false);
                var kickoutPage = new NavigationPage(loginPage);
                kickoutPage.BarBackgroundColor = (Color)Application.Current.Resources["BarBackroundColor"];
                kickoutPage.BarTextColor = Color.White;
                Application.Current.MainPage = kickoutPage;
            }
            else
            {
                await Navigation.PopAsync();
            }
        }

    }
}
