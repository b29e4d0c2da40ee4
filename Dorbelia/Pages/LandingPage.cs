/*
 * Builds the app's main drawer shell and decides, per platform, whether the installed build may
 * keep running. The constructor initializes the SharePoint client and sets the home page, wrapped
 * in a NavigationPage, as Detail. It gives the image loader a site client, wires the drawer,
 * registers push, replays pending navigation and starts profile updates. It then fires one async
 * update check. The check compares the build number in DorbeliaConfiguration with the
 * minimum-supported and current numbers fetched from configuration. Below the minimum forces an
 * update or exit; between the minimum and current offers an optional update. Drawer selections
 * swap the Detail page or start logout.
 */
using System;
using System.Collections.Generic;
using Acr.UserDialogs;
using Dorbelia.Api;
using Dorbelia.Config;
using Dorbelia.IoC;
using Dorbelia.Session;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.Utils.Extensions;
using FFImageLoading;

namespace Dorbelia.Pages
{
    public partial class LandingPage : MasterDetailPage
    {
        public LandingPage()
        {
            InitializeComponent();
            
            // The SharePoint client is initialized first, ahead of the image loader client created
            // from it and the profile API calls further down.
            SharePointREST.Client.SharePointClient.Initialize();

            var homePage = DorbeliaNavigator.GetHomePage();
            var navPage = new NavigationPage(homePage)
            {
                BarTextColor = Color.White,
                BarBackgroundColor = (Color)Application.Current.Resources["BarBackroundColor"],
            };
            
            // Detail holds the navigation stack the drawer shows. OnBackButtonPressed reads its
            // stack depth to decide when to close the app.
            this.Detail = navPage;

            // FFImageLoading fetches images through a client created for the configured SharePoint
            // site URL rather than through its default HttpClient.
            ImageService.Instance.Config.HttpClient
                = SharePointREST.Client.SharePointClient.CreateNew(
                    SharePointREST.Config.Configuration.SiteUrl);

            masterPage.DrawerItems.ItemSelected += DrawerItemSelected;
            SessionManager.RegisterPNS();

           
            // Called once navPage is set as Detail, because the pending navigation is handed that
            // page.
            DorbeliaNavigator.OpenPendingNavigation(navPage);

            // When a CreateComplaintScreen sends "RequestAMC", Detail is replaced by a fresh stack
            // rooted at AMCRequestListPage. This page is the subscriber.
            MessagingCenter.Subscribe<Pages.CreateComplaintScreen>(this, "RequestAMC", (sender) =>
            {
                navPage = new NavigationPage(new AMCRequestListPage());
                    this.Detail = navPage;
            });
            
            //Upade Profile
            ProfileAPI.UpdateProfilePlatform();
            ProfileAPI.MigrateProfile();

            // Only the matching platform's check runs. Each is async void, so the constructor
            // returns before the configuration request completes and any prompt appears later.
            if (Device.RuntimePlatform == "UWP")
            {
                ShowUpdateMessage_UWP();
            }
            if (Device.RuntimePlatform == "Android")
            {
                ShowUpdateMessage_Android();
            }
            if (Device.RuntimePlatform == "iOS")
            {
                ShowUpdateMessage_IOS();
            }
        }

        /// <summary>
        /// With build B, minimum M and current C from configuration: if B &lt; M, Download opens
        /// the store and closes the app, and Quit closes the app. If M &lt;= B &lt; C, an optional
        /// prompt is shown. If the request fails, nothing is shown.
        /// </summary>
        public async void ShowUpdateMessage_Android()
        {
            //Check App Version from SP Data
            var webResponse = await DorbeliaConfigurationAPI.GetVersionConfiguration();

            if (webResponse.IsSuccess)
            {
                var configuration = webResponse.Data as List<SPSetup>;
                string AndroiddCurrentVersion = configuration.GetValue("mobile_android_current_version");
                string AndroidMinSupport = configuration.GetValue("mobile_android_minsupport");

                //IF AppVersion is lower than Supported Version
                if (DorbeliaConfiguration.mobile_android_current_version < Convert.ToInt32(AndroidMinSupport))
                {
                    // Example: B = 3 and M = 4 land here. DisplayAlert returns true for its accept
                    // button, Download.
                    if (await DisplayAlert(AppStrings.Update, AppStrings.MessageAppUpdate, AppStrings.Download, AppStrings.Quit))
                    {
                        DependencyService.Get<IAndroidMethods>().OpenStore();
                        DependencyService.Get<IAndroidMethods>().CloseApp();
                        return;
                    }
                    else
                    {   
                        DependencyService.Get<IAndroidMethods>().CloseApp();
                    }
                }
                //IF AppVersion is supported but older than the current version
                if ((DorbeliaConfiguration.mobile_android_current_version >= Convert.ToInt32(AndroidMinSupport)) && DorbeliaConfiguration.mobile_android_current_version < Convert.ToInt32(AndroiddCurrentVersion))
                {
                    // Example: B = 5, M = 4, C = 6. The accept button here is OptionUpdateLater,
                    // so true means postpone and return. OK returns false, which opens the store
                    // and closes the app.
                    if (await DisplayAlert(AppStrings.Update, AppStrings.MessageAppUpdate, AppStrings.OptionUpdateLater, AppStrings.OK))
                    {
                        return;
                    }
                    else
                    {
                        DependencyService.Get<IAndroidMethods>().OpenStore();
                        DependencyService.Get<IAndroidMethods>().CloseApp();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same B, M, C comparisons as Android but does not close the app. It opens the
        /// App Store and disables this page, or on Quit pushes IOSUpdatePage modally, which keeps
        /// prompting.
        /// </summary>
        public async void ShowUpdateMessage_IOS()
        {
            //Check App Version from SP Data
            var webResponse = await DorbeliaConfigurationAPI.GetVersionConfiguration();

            if (webResponse.IsSuccess)
            {
                var configuration = webResponse.Data as List<SPSetup>;
                string IosCurrentVersion = configuration.GetValue("mobile_ios_current_version");
                string IosMinSupport = configuration.GetValue("mobile_ios_minsupport");

                //IF AppVersion is lower than Supported Version
                if (DorbeliaConfiguration.mobile_ios_current_version < Convert.ToInt32(IosMinSupport))
                {
                    if (await DisplayAlert(AppStrings.Update, AppStrings.MessageAppUpdate, AppStrings.Download, AppStrings.Quit))
                    {
                        DependencyService.Get<IFileDownloadProvider>().openItuneStore();
                        // Disabling the page stops further interaction with the drawer and Detail
                        // once the store has been opened.
                        this.IsEnabled = false;
                    }
                    else
                    {
                        //Call new page and prevent app from the continous usage
                        this.Navigation.PushModalAsync(new IOSUpdatePage());
                        return;
                    }
                }

                //IF AppVersion is supported but older than the current version
                if ((DorbeliaConfiguration.mobile_ios_current_version >= Convert.ToInt32(IosMinSupport)) && DorbeliaConfiguration.mobile_ios_current_version < Convert.ToInt32(IosCurrentVersion))
                {
                    if (await DisplayAlert(AppStrings.Update, AppStrings.MessageAppUpdate, AppStrings.OptionUpdateLater, AppStrings.OK))
                    {
                        return;
                    }
                    else
                    {
                        DependencyService.Get<IFileDownloadProvider>().openItuneStore();
                        this.IsEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the Android check. OpenStore is awaited before closeApplication, so the store
        /// launch finishes before the app closes.
        /// </summary>
        public async void ShowUpdateMessage_UWP()
        {
            //Check App Version from SP Data
            var webResponse = await DorbeliaConfigurationAPI.GetVersionConfiguration();

            if (webResponse.IsSuccess)
            {
                var configuration = webResponse.Data as List<SPSetup>;
                string UWPCurrentVersion = configuration.GetValue("mobile_windows_current_version");
                string UWPMinSupport = configuration.GetValue("mobile_windows_minsupport");

                //IF AppVersion is lower than Supported Version
                if(DorbeliaConfiguration.windows_current_version < Convert.ToInt32(UWPMinSupport))
                {                   
                    if (await DisplayAlert(AppStrings.Update, AppStrings.MessageAppUpdate, AppStrings.Download, AppStrings.Quit))
                    {
                        await DependencyService.Get<IUWPMethods>().OpenStore();
                        DependencyService.Get<IUWPMethods>().closeApplication();
                        return;
                    }
                    else
                    {   
                        DependencyService.Get<IUWPMethods>().closeApplication();
                    }
                }

                //IF AppVersion is supported but older than the current version
                if ((DorbeliaConfiguration.windows_current_version >= Convert.ToInt32(UWPMinSupport)) && DorbeliaConfiguration.windows_current_version < Convert.ToInt32(UWPCurrentVersion))
                {
                    if (await DisplayAlert(AppStrings.Update, AppStrings.MessageAppUpdate, AppStrings.OptionUpdateLater, AppStrings.OK))
                    {
                        return;
                    }
                    else
                    {
                        await DependencyService.Get<IUWPMethods>().OpenStore();
                        DependencyService.Get<IUWPMethods>().closeApplication();
                        return;
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns (true, MessageConfigUpdated) only when mobile_api_version is present and equals
        /// CLIENT_VERSION. A blank value yields ErrorNotCompatible. A different value yields the
        /// conflict message with both versions formatted in.
        /// </summary>
        private Tuple<bool, string> VerifyConfiguration(List<SPSetup> config)
        {
            string apiVersion = config.GetValue("mobile_api_version");
            if (apiVersion == null || string.IsNullOrWhiteSpace(apiVersion))
            {
                return new Tuple<bool, string>(false,
                    AppStrings.ErrorNotCompatible);
            }
            if(!apiVersion.Equals(DorbeliaConfigurationAPI.CLIENT_VERSION))
            {
                return new Tuple<bool, string>(false, 
                    string.Format(AppStrings.MessageAPIVersionConflict, 
                    apiVersion, DorbeliaConfigurationAPI.CLIENT_VERSION));
            }

            return new Tuple<bool, string>(true, AppStrings.MessageConfigUpdated);                                    
        }

        /// <summary>
        /// Items without a PageType are actions. Logout is started, the selection is cleared so the
        /// same item can fire ItemSelected again, and the drawer closes except on PC.
        /// </summary>
        private void DrawerItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var pageItem = e.SelectedItem as PageItem;

            if (pageItem == null)
                return;

            if (pageItem.PageType == null)
            {
                if (pageItem.Action == NavAction.LogOut)
                {
                    Logout();
                }
                masterPage.DrawerItems.SelectedItem = null;
                if (!UIUtils.IsPC())
                {
                    IsPresented = false;
                }
                return;
            }
        
            // Each selection creates a new page instance through its parameterless constructor
            // inside a new navigation stack, so the previous Detail stack is dropped.
            var page = new NavigationPage(Activator.CreateInstance(pageItem.PageType) as Page);
            page.BarBackgroundColor =  Res.XColor.BarBackroundColor;
            page.BarTextColor = Color.White;
            this.Detail = page;
        
            // On PC the drawer stays open and the item stays selected.
            if (!UIUtils.IsPC())
            {
                masterPage.DrawerItems.SelectedItem = null;
                IsPresented = false;
            }            
        }

        /// <summary>
        /// Asks for confirmation first. On yes, it ends the session and replaces MainPage with a
        /// LoginPage in a new navigation stack, so this LandingPage is no longer shown.
        /// </summary>
        private async void Logout()
        {
            //message 
            var config = new ConfirmConfig()
                                .SetTitle(AppStrings.Logout_title)
                                .SetMessage(AppStrings.Logout_msg)
                                .SetOkText(AppStrings.yes)
                                .SetCancelText(AppStrings.no);
            var res = await UserDialogs.Instance.ConfirmAsync(config);
            if (!res)
            {
                return;
            }

            //Logout
            SessionManager.Logout();
            var loginPage = new LoginPage();
            // The login page hides its bar even though the wrapping NavigationPage is still
            // styled.
            NavigationPage.SetHasNavigationBar(loginPage, false);
            var navPage = new NavigationPage(loginPage)
            {
                BarBackgroundColor = (Color)Application.Current.Resources["BarBackroundColor"],
                BarTextColor = Color.White,
            };
            Application.Current.MainPage = navPage;
        }

        /// <summary>
        /// On Android, back on the root of the Detail stack closes the app, and returning true
        /// marks the press as handled. Deeper stacks and other platforms use the default handling.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (Device.RuntimePlatform == "Android" && this.Detail is NavigationPage && (this.Detail as NavigationPage).Navigation.NavigationStack.Count == 1)
            {
                DependencyService.Get<IAndroidMethods>().CloseApp();
                return true;
            }
            else
            {
                return base.OnBackButtonPressed();
            }
        }
    }
}
