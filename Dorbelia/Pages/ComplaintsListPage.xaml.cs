/*
 * Shows the signed-in user's service requests as one or more complaint lists, chosen by the user's
 * role: customers get their own requests, service engineers their assigned ones, and distributors
 * get two tabs for unassigned and active requests. Each role's setup method builds a list
 * controller with its query and item template. A show method later wraps that controller in a list
 * view inside Placeholder, or reveals the existing view, then loads it. Static reload flags are
 * shared by every instance of the page, so a reload requested from another page or a creation
 * callback takes effect the next time a list is shown. OnAppearing repeats the show step, so
 * returning to the page refreshes or reuses the current list.
 */
using Dorbelia.Api;
using Dorbelia.CustomView;
using Dorbelia.Model;
using Dorbelia.Session;
using Dorbelia.Translations;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages
{
    public partial class ComplaintsListPage : ContentPage
    {
        /// <summary>
        /// Static, so the distributor's last chosen tab outlives this page instance and OnAppearing
        /// reopens the same tab.
        /// </summary>
        public static bool ShowUnAssigned = true;

        /// <summary>
        /// Only the controllers for the current user's role are created; the rest stay null.
        /// </summary>
        private Fragment.ComplaintListController UnAssignedListController;
        private Fragment.ComplaintListController CustomerListController;
        private Fragment.ComplaintListController SEListController;
        private Fragment.ComplaintListController ActiveListController;

        /// <summary>
        /// Views are created on first display and then only hidden or shown, so each keeps its
        /// loaded items between tab switches.
        /// </summary>
        private Fragment.ComplaintListView UnAssignedListView;
        private Fragment.ComplaintListView ActiveListView;

        private Fragment.ComplaintListView CustomerListView;
        private Fragment.ComplaintListView SEListView;

        /// <summary>
        /// _loadActive and _loadUnAssigned are per-tab reload flags, each cleared by its own
        /// distributor tab after a forced load; _forceReload is the flag read by the customer and
        /// engineer lists.
        /// </summary>
        private static bool _loadActive = false;
        private static bool _loadUnAssigned = false;
        private static bool _forceReload = false;

        Session.User user;

        /// <summary>
        /// Setting this sets all three flags at once. Clearing it from ShowSETab or ShowCustomerTab
        /// therefore also clears both distributor tab flags.
        /// </summary>
        public static bool ForceReload
        {
            get
            {
                return _forceReload;
            }
            set
            {
                _loadActive = value;
                _loadUnAssigned = value;
                _forceReload = value;
            }
        }

        /// <summary>
        /// Item callback for customer rows; opens the rating page modally for the tapped complaint.
        /// </summary>
        async void OnFeedbackClicked(Model.Complaint complaint)
        {
            await Navigation.PushModalAsync(new RatingPage(complaint));
        }

        async void FeedbackClicked(Model.Complaint complaint)
        {
            await Navigation.PushModalAsync(new RatingPage(complaint));
        }

        /// <summary>
        /// Assign action for unassigned distributor rows; pushes the assignment page onto the
        /// navigation stack.
        /// </summary>
        async void OnAssignClicked(Model.Complaint complaint)
        {
            await Navigation.PushAsync(new AssignComplaintPage(complaint));
        }

        /// <summary>
        /// SessionManager.CurrentUser must already be set, since its Role is read both here and in
        /// OnAppearing.
        /// </summary>
        public ComplaintsListPage()
        {
            InitializeComponent();
            user = SessionManager.CurrentUser;

            ToolbarItems.Add(new ToolbarItem
            {
                Icon = "ic_search_white.png",
                Text = AppStrings.Search,
                Command = new Command(async () =>
                {
                    await Navigation.PushAsync(new Pages.RSEPage.RSERequestSearchPage());
                })
            });

            // Only these three roles get a controller. Any other role gets no list, and
            // InitListViews adds nothing to Placeholder.
            switch (user.Role)
            {
                case Role.Customer:
                    SetUpCustomerPage();
                    break;

                case Role.Distributor:
                    SetupDistributorPage();
                    // The tab switch is shown only for distributors, the only role with two lists.
                    AssignedSwitch.IsVisible = true;
                    break;

                case Role.SE:
                    SetupSEPage();
                    break;
            }

            MessagingCenter.Subscribe<FileUploadPage, string>(this, "FileAddedInComplaint", async (s, e) =>
            {
            });
            // A request forwarded from the details page sets every reload flag, so whichever list
            // shows next fetches fresh data.
            MessagingCenter.Subscribe<ComplaintDetailsPage2, string>(this, "RequestForwardedToDistributor", async (s, e) =>
              {
                  ForceReload = true;
              });

            // Must follow the role setup, because the show methods pass that setup's controller to
            // the new list view.
            InitListViews();
        }

        /// <summary>
        /// Item template passes 0 as the second argument to every engineer row.
        /// </summary>
        void SetupSEPage()
        {
            SEListController = new Fragment.ComplaintListController
            {
                Query = ComplaintQueries.ServiceEngineerComplaints,
                EmptyMessage = AppStrings.NoRequestsFound,
                ItemTemplate = new DataTemplate(() =>
                {
                    return new UI.SEComplaintListItem(OnSEFeedbackClicked, 0);
                })
            };
        }
        async void OnSEFeedbackClicked(Model.Complaint complaint)
        {
            await Navigation.PushModalAsync(new RatingPage(complaint));
        }

        /// <summary>
        /// Registers taps on both tab headers and builds one controller per tab; the views
        /// themselves are built lazily by ShowUnAssignedTab and ShowActiveTab.
        /// </summary>
        void SetupDistributorPage()
        {
            //UnAssigned
            UnAssignedBtn.GestureRecognizers.Add(new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() =>
                {
                    SwitchHightlightButton(true);
                })
            });

            //Active Btn
            ActiveBtn.GestureRecognizers.Add(new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() =>
                {
                    SwitchHightlightButton(false);
                })
            });

            UnAssignedListController = new Fragment.ComplaintListController
            {
                Query = ComplaintQueries.DistributorUnAssigned,

                EmptyMessage = AppStrings.NoRequestsFound,
                ItemTemplate = new DataTemplate(() =>
                {
                    return new UI.UnAssignedListItem(OnAssignClicked);
                })
            };

            ActiveListController = new Fragment.ComplaintListController
            {
                Query = ComplaintQueries.DistributorActive,
                EmptyMessage = AppStrings.NoRequestsFound,
                ItemTemplate = new DataTemplate(() =>
                {
                    return new UI.ActiveListItem(FeedbackClicked);
                })
            };
        }

        /// <summary>
        /// Adds a create button that is only available to customers, plus the customer list
        /// controller.
        /// </summary>
        void SetUpCustomerPage()
        {
            ToolbarItems.Add(new ToolbarItem
            {
                Icon = "add.png",
                Text = AppStrings.Create,
                Command = new Command(() =>
                {
                    CreateComplaintScreen createComplaint = new CreateComplaintScreen(null);
                    // Subscribes before pushing the page, so a creation on that screen sets
                    // ForceReload and the list reloads when it is shown again.
                    createComplaint.ComplaintCreated += Page_ComplaintCreated;
                    Navigation.PushAsync(createComplaint);
                })
            });

            CustomerListController = new Fragment.ComplaintListController
            {
                Query = ComplaintQueries.CustomerComplaints,
                EmptyMessage = AppStrings.NoRequestsFound,
                ItemTemplate = new DataTemplate(() =>
                {
                    return new UI.CustomerComplaintListItem(OnFeedbackClicked);
                })
            };
        }

        /// <summary>
        /// Runs the first display from the constructor. OnAppearing runs the same show step again,
        /// which then finds the view already built.
        /// </summary>
        void InitListViews()
        {
            switch (user.Role)
            {
                case Role.Customer: ShowCustomerTab(); break;
                case Role.Distributor: ShowUnAssignedTab(); break;
                case Role.SE:
                    ShowSETab(); break;
                case Role.ASP: break;
                default: break;
            }
        }

        /// <summary>
        /// On first call builds the view and adds it to Placeholder. Later calls only make it
        /// visible. Then it forces a full load if a reload was requested, otherwise it calls
        /// LoadOnDemand.
        /// </summary>
        async void ShowSETab()
        {
            if (SEListView == null)
            {
                SEListView = new Fragment.ComplaintListView(SEListController);
                Placeholder.Children.Add(SEListView);
                SEListView.ComplaintClickHandler += ComplaintClickHandler;
            }
            else
            {
                SEListView.IsVisible = true;
            }


            // Clearing through the property also clears the distributor flags, which do not apply
            // to this role.
            if (ForceReload)
            {
                ForceReload = false;
                await SEListView.ForceLoad();
            }
            else
            {
                await SEListView.LoadOnDemand();
            }
        }



        async void ShowCustomerTab()
        {
            if (CustomerListView == null)
            {
                CustomerListView = new Fragment.ComplaintListView(CustomerListController);
                Placeholder.Children.Add(CustomerListView);
                CustomerListView.ComplaintClickHandler += ComplaintClickHandler;
            }
            else
            {
                CustomerListView.IsVisible = true;
            }


            if (ForceReload)
            {
                ForceReload = false;
                await CustomerListView.ForceLoad();
            }
            else
            {
                await CustomerListView.LoadOnDemand();
            }
        }

        /// <summary>
        /// Hides the other distributor tab first so that only one list is visible in Placeholder at
        /// a time.
        /// </summary>
        async void ShowUnAssignedTab()
        {
            if (ActiveListView != null)
            {
                ActiveListView.IsVisible = false;
            }

            if (UnAssignedListView == null)
            {
                UnAssignedListView = new Fragment.ComplaintListView(UnAssignedListController);
                Placeholder.Children.Add(UnAssignedListView);
                UnAssignedListView.ComplaintClickHandler += ComplaintClickHandler;
            }
            else
            {
                UnAssignedListView.IsVisible = true;
            }


            // Reads only its own flag. For example, after ForceReload = true, opening this tab
            // clears _loadUnAssigned and force-loads, while _loadActive stays set until the active
            // tab is opened.
            if (_loadUnAssigned)
            {
                _loadUnAssigned = false;
                await UnAssignedListView.ForceLoad();
            }
            else
            {
                await UnAssignedListView.LoadOnDemand();
            }
        }

        /// <summary>
        /// Mirror of ShowUnAssignedTab for the active list, with the roles of the two views
        /// swapped.
        /// </summary>
        async void ShowActiveTab()
        {
            if (UnAssignedListView != null)
            {
                UnAssignedListView.IsVisible = false;
            }

            if (ActiveListView == null)
            {
                ActiveListView = new Fragment.ComplaintListView(ActiveListController);
                Placeholder.Children.Add(ActiveListView);
                ActiveListView.ComplaintClickHandler += ComplaintClickHandler;
            }
            else
            {
                ActiveListView.IsVisible = true;
            }

            // Cleared before the await, so a repeat call made while the load is still running goes
            // to LoadOnDemand instead of forcing a second load.
            if (_loadActive)
            {
                _loadActive = false;
                await ActiveListView.ForceLoad();
            }
            else
            {
                await ActiveListView.LoadOnDemand();
            }
        }

        /// <summary>
        /// Shared by every list view for row taps.
        /// </summary>
        async void ComplaintClickHandler(object sender, Model.Complaint c)
        {
            var pages = Navigation.NavigationStack;
            var page = pages[pages.Count - 1];

            // Checks the top of the navigation stack so that repeated taps do not push a second
            // details page over one already showing.
            if (page.GetType() != typeof(ComplaintDetailsPage2))
            {
                var complaintPage = new ComplaintDetailsPage2(c, false);
                await Navigation.PushAsync(complaintPage);
            }
        }

        /// <summary>
        /// Handler for a creation on the create screen; it marks every list for reload instead of
        /// refreshing immediately.
        /// </summary>
        private void Page_ComplaintCreated(object sender, EventArgs e)
        {
            global::Utils.Logger.WriteLine("Complaint has been created.. :)");
            ForceReload = true;
        }

        /// <summary>
        /// Example: with true, the unassigned header gets a white indicator and white text, while
        /// the active header gets a transparent indicator and the inactive colour.
        /// "TabInactiveTextColor" must exist in the application resources.
        /// </summary>
        async void SwitchHightlightButton(bool isUnAssignedBtn)
        {
            Color Inactive = (Color)Application.Current.Resources["TabInactiveTextColor"];
            UnAssignedBtn.IndicatorColor = isUnAssignedBtn ? Color.White : Color.Transparent;
            ActiveBtn.IndicatorColor = isUnAssignedBtn ? Color.Transparent : Color.White;

            UnAssignedBtn.HeaderTextColor = isUnAssignedBtn ? Color.White : Inactive;
            ActiveBtn.HeaderTextColor = isUnAssignedBtn ? Inactive : Color.White;

            if (isUnAssignedBtn) ShowUnAssignedTab();
            else ShowActiveTab();

            // Recorded after the tab switch starts, so OnAppearing restores this choice the next
            // time the page appears.
            ShowUnAssigned = isUnAssignedBtn;
        }

        void OnClickActive(object sender, System.EventArgs e)
        {
            SwitchHightlightButton(false);
        }

        void OnClickUnAssigned(object sender, System.EventArgs e)
        {
            SwitchHightlightButton(true);
        }

        /// <summary>
        /// For distributors, the stored tab is passed back through SwitchHightlightButton, which
        /// reapplies the header colours as well as loading the list.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            switch (user.Role)
            {
                case Role.Customer: ShowCustomerTab(); break;
                case Role.Distributor: SwitchHightlightButton(ShowUnAssigned); break;
                case Role.SE: ShowSETab(); break;
                default: break;
            }
        }
        /// <summary>
        /// Counter for the method below. The first call sets it to 1; the second call raises it to
        /// 2, and the else branch then resets it to 0, so it alternates between 1 and 0.
        /// </summary>
        int i = 0;
        void Click_SearchIcon_Complaint()
        {
            i = i + 1;

            if (i == 1) { }
            else i = 0;
        }
    }
}
