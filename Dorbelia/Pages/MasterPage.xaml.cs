/*
 * Drawer menu page that shows the signed-in user's profile header and a role-dependent list of
 * navigation entries. The constructor subscribes to "ProfileUpdated" messages from SessionManager
 * so the header refreshes when the profile changes. OnAppearing rebuilds both the header and
 * ItemList every time the page appears. DrawerItems exposes the list view so another page can
 * react to selections, and SelectItem highlights an entry by tag. ItemList stays null until
 * OnAppearing has run, so SelectItem needs that first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Dorbelia.Session;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Dorbelia.UI;
using Dorbelia.Config;
using Dorbelia.Pages.RSEPage;
using Dorbelia.Pages.Mgmt;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MasterPage : ContentPage
    {
        /// <summary>
        /// Rebuilt on each OnAppearing and also used as the list view's ItemsSource, so it is the
        /// collection SelectItem searches and marks as selected.
        /// </summary>
        List<PageItem> ItemList;

        public ListView DrawerItems
        {
            get
            {
                return MasterListView;
            }
        }

        public MasterPage()
        {
            InitializeComponent();

            // Menu selected color issues fix in Windoes app starts

            if (UIUtils.IsWindows)
            {
                MasterListView.BackgroundColor = Color.FromHex("#eeeeee");
            }

            // Menu selected color issues fix in Windoes app ends

            MessagingCenter.Subscribe<SessionManager>(this, "ProfileUpdated", (s) => {
                // Any "ProfileUpdated" message sent with a SessionManager sender reaches this
                // handler, so edits saved elsewhere show up in the drawer without reopening it.
                RefreshProfileHeader();
            });

        }

        void RefreshProfileHeader()
        {
            var user = SessionManager.CurrentUser;
            // For example, FirstName "A" and LastName "B" produce "A B (role name)", with the role
            // text coming from SessionManager.GetRoleName().
            ProfileNameLabel.Text = $"{user.FirstName} {user.LastName} ({SessionManager.GetRoleName()})";
            ProfileMobileNumberLabel.Text = user.MobileNumber;

            if (!String.IsNullOrEmpty(user.CompanyName))
            {
                // With a non-empty company name but any other role, neither branch changes the
                // label, so it keeps whatever visibility it had before.
                if (user.Role == Role.Distributor || user.Role == Role.ASP || user.Role == Role.SuperAdmin)
                {
                    CompanyNameLabel.IsVisible = true;
                    CompanyNameLabel.Text = user.CompanyName;
                }
            }
            else
            {
                CompanyNameLabel.IsVisible = false;
            }
        }

        public void SelectItem(string tag)
        {
            // Matches by exact string equality on Tag. In the list built below, only the home item
            // has a tag ("complaints"), so any other tag finds nothing and the selection stays as
            // it is.
            var item = ItemList.FirstOrDefault(i => tag.Equals(i.Tag));

            if (item != null)
            {
                DrawerItems.SelectedItem = item;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            RefreshProfileHeader();

            var user = SessionManager.CurrentUser;


            // Common for all roles starts

            var homeItem = new PageItem { Title = DorbeliaNavigator.GetHomeMenuTitle(), Icon = "customer_service_requests.png", PageType = DorbeliaNavigator.GetHomePageType(), Tag="complaints" };

            // Common for all roles ends

            // RSE starts

            var rseBrowse = new PageItem { Title = AppStrings.Browse, Icon = "browse_issue.png", PageType = typeof(RSEBrowseRequestPage) };

            // RSE ends

            //Serviceengineer/Distributor/ASP starts

            var historyItem = new PageItem { Title = AppStrings.History, Icon = "aps_history.png", PageType = typeof(HistoryPage) };

            // Serviceengineer/ Distributor/ ASP ends

            // ASP starts
            var engineerListItem = new PageItem { Title = AppStrings.My_Engineers, Icon = "asp_user_management.png", PageType = typeof(EngineerListPage) };

            // ASP ends

            // Distributor, RSE, RSM starts

            var distributorListItem = new PageItem { Title = AppStrings.Distributors, Icon = "asp_user_management.png", PageType = typeof(RSEDistributorsList) };

            // Distributor, RSE, RSM ends

            // Customer starts

            var myPumpsItem = new PageItem { Title = AppStrings.My_Pumps, Icon = "ic_motor_icon.png", PageType = typeof(MyPumpsPage) };

            // Customer ends

            // All Roles starts

            var profileItem = new PageItem { Title = AppStrings.Profile, Icon = "customer_profile.png", PageType = typeof(ProfilePage) };

            var appEnvironmentItem = new PageItem { Title = AppStrings.Settings, Icon = "server_config.png", PageType = typeof(AppEnvironmentPage) };

            var aboutItem = new PageItem { Title = AppStrings.About, Icon = "customer_about_us.png", PageType = typeof(AboutPage) };

            var feedbackItem = new PageItem { Title = AppStrings.Feedback_Suggestion, Icon = "feedback.png", PageType = typeof(FeedbackPage) };

            var logOutItem = new PageItem { Title = AppStrings.Logout, Icon = "logout.png", Action = NavAction.LogOut };

            var helpItem = new PageItem { Title = AppStrings.User_Guide, Icon = "user_manual.png", PageType = typeof(UserGuidePage) };

            var productListItem = new PageItem { Title = AppStrings.Products, Icon = "ic_motor_icon.png", PageType = typeof(ProductsListPage) };
            // All Roles ends
            var amcRequests = new PageItem { Title = AppStrings.Amc, Icon = "ic_nav_amc.png", PageType = typeof(Pages.AMCRequestListPage) };

            // Add all the menu items based on role starts

            ItemList = new List<PageItem>();

            // Home always comes first, so every role starts with the same entry.
            ItemList.Add(homeItem);

            // Roles with no case here, such as SuperAdmin, get only the common entries. For
            // example, a Customer ends up with Home, My Pumps, Amc, Profile, Settings (only
            // outside market releases), Feedback, About, User Guide and Logout.
            switch (user.Role)
            {

                // ASP and Distributor fall through to the same case and get the same entries.
                case Role.ASP:
                case Role.Distributor:
                    ItemList.Add(historyItem);
                    ItemList.Add(engineerListItem);
                    break;
                case Role.SE:
                    ItemList.Add(historyItem);
                    break;
                case Role.Customer:
                    ItemList.Add(myPumpsItem);
                    ItemList.Add(amcRequests);
                    break;
                case Role.RSE:
                    ItemList.Add(rseBrowse);
                    ItemList.Add(historyItem);
                    ItemList.Add(productListItem);
                       ItemList.Add(distributorListItem);
                    break;

                    case Role.Regional_Service_Manager:
                    ItemList.Add(historyItem);
                    ItemList.Add(productListItem);
                    ItemList.Add(distributorListItem);
                    break;

                case Role.Management:
                    ItemList.Add(productListItem);
                    break;
            }

            ItemList.Add(profileItem);

            // The server or environment settings entry is left out of market release builds.
            if (!DorbeliaConfiguration.IsMarketRelease)
            {
                ItemList.Add(appEnvironmentItem);
            }

            ItemList.Add(feedbackItem);
            ItemList.Add(aboutItem);
            ItemList.Add(helpItem);
            // Logout is last and is the only entry with an Action instead of a PageType, so it
            // triggers the logout action rather than opening a page.
            ItemList.Add(logOutItem);

            // Add all the menu items based on role ends

            MasterListView.ItemsSource = ItemList;
            // Each row is drawn by MasterListItem, which gets a PageItem as its binding context.
            MasterListView.ItemTemplate = new DataTemplate(typeof(MasterListItem));
        }


    }
}
