/*
 * Shows a selectable list of assignees for one complaint and sends the chosen assignee to the
 * workflow API. When the current user's role is "Regional Service Engineer" the list holds
 * distributors for the complaint's product category; otherwise it holds the user's active service
 * engineers, with an "assign to me" entry added for service-engineer users. OnAppearing loads the
 * list, tap handling moves a single IsSelected flag between items, and OnAssignTap submits the
 * item held in UserSelectedItem. On success it sets reload flags on ComplaintsListPage and
 * navigates back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Dorbelia.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssignComplaintPage : ContentPage 
    {
        private Complaint complaint;
        /// <summary>
        /// Holds the one item whose IsSelected flag is true. Each list-load path and the tap
        /// handler keep it and that flag in step.
        /// </summary>
        private SeletableListViewItem _userSelectedItem;
        /// <summary>
        /// Holds distributors or engineers, depending on the role check. The name is the same in
        /// both cases.
        /// </summary>
        private ObservableCollection<SeletableListViewItem> EngineerItemList;

        public AssignComplaintPage(Complaint complaint)
        {
            InitializeComponent();
            this.complaint = complaint;
            // The role check runs here and again in every later branch, so the title, the list
            // source and the API call all follow the same role.
            Title = CanShowDistList() ? Translations.AppStrings.Distributor : Translations.AppStrings.ServiceEngineer;
        }

        private SeletableListViewItem UserSelectedItem
        {
            get => _userSelectedItem;
            // Each assignment also re-evaluates the assign button through EnableAssignButton.
            set
            {
                _userSelectedItem = value;
                EnableAssignButton();
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            if (CanShowDistList())
            {
                await FillDistributorList();
            }
            else
            {
                await FillSEList();
            }

        }

        /// <summary>
        /// Loads distributors for the current user and the complaint's product category. On a
        /// failed response it hides the spinner and shows the empty text.
        /// </summary>
        private async Task FillDistributorList()
        {
            LoadingIndicator.IsVisible = true;
            var response = await DorbeLia.Api.DistributorAPI.PickDistributorForRSE(Session.SessionManager.CurrentUser.ID, complaint.ProductCategory);
            if (!response.IsSuccess)
            {
                LoadingIndicator.IsVisible = false;
                ShowEmptyText();
                return;
            }
            var seList = (response.Data as List<Distributor>).Select(distributor =>
            {
                return new SeletableListViewItem
                {
                    Name = distributor.DisplayName,
                    Id = distributor.Id.ToString(),
                    IsSelected = false,
                    PhoneNumber = distributor.ContactNumber
                };
            }).ToList();

            EngineerItemList = new ObservableCollection<SeletableListViewItem>(seList);
            // Preselects the distributor the complaint already has when its id matches one in the
            // list. Otherwise the first item is chosen.
            var activeItem = EngineerItemList.Where(c => c.Id.Equals(complaint.DistributorIDId.ToString()));
            AssignButton.IsEnabled = EngineerItemList.Count > 0;
            if (EngineerItemList.Count > 0)
            {
                UserSelectedItem = (activeItem != null && activeItem.Any()) ? activeItem.First() : EngineerItemList.First();
                UserSelectedItem.IsSelected = true;
                // The template and source are set only after the default item is flagged, so the
                // list first renders with one row marked.
                SEListView.ItemTemplate = new DataTemplate(typeof(UI.SEAssignListItem));
                SEListView.ItemsSource = EngineerItemList;
            }
            else
            {
                ShowEmptyText();
            }
            LoadingIndicator.IsVisible = false;
        }

        private bool CanShowDistList()
        {
            var user = Session.SessionManager.CurrentUser;
            // Returns true only for the exact role string "Regional Service Engineer".
            return (Api.UserRoles.MyRole().Equals("Regional Service Engineer"));
        }

        private async Task FillSEList()
        {
            LoadingIndicator.IsVisible = true;
            var response = await DorbeLia.Api.EngineerAPI.GetMyActiveServiceEngineers();
            if (!response.IsSuccess)
            {
                LoadingIndicator.IsVisible = false;
                ShowEmptyText();
                return;
            }
            var seList = (response.Data as List<DorbeLia.Api.ServiceEngineer>)
                .Select(se =>
                {
                    return new SeletableListViewItem
                    {
                        Name = se.First_Name + " " + se.LastName,
                        Id = se.Id,
                        IsSelected = false,
                        PhoneNumber = se.MobileNumber
                    };
                }).ToList();
            EngineerItemList = new ObservableCollection<SeletableListViewItem>(seList);
            // Added before the count check, so a service-engineer user with no other active
            // engineers still gets a one-item list instead of the empty text.
            AddSelfAssign();
            AssignButton.IsEnabled = EngineerItemList.Count > 0;
            // Matches on the complaint's current engineer. Because the self item sits at index 0,
            // it becomes the default whenever no current engineer is found.
            var activeItem = EngineerItemList.Where(c => c.Id.Equals(complaint.ServiceEngineerIdId.ToString()));
            if (EngineerItemList.Count > 0)
            {
                UserSelectedItem = (activeItem != null && activeItem.Any()) ? activeItem.First() : EngineerItemList.First();
                UserSelectedItem.IsSelected = true;
                SEListView.ItemTemplate = new DataTemplate(typeof(UI.SEAssignListItem));
                SEListView.ItemsSource = EngineerItemList;
            }
            else
            {
                ShowEmptyText();
            }
            LoadingIndicator.IsVisible = false;
        }

        private void EnableAssignButton()
        {
            if (!CanShowDistList())
            {
                AssignButton.IsEnabled = (!complaint.ServiceEngineerIdId.HasValue || (complaint.ServiceEngineerIdId.HasValue));
            }
            else
            {
                AssignButton.IsEnabled = (!complaint.DistributorIDId.HasValue || (complaint.DistributorIDId.HasValue));
            }
        }

        private void ShowEmptyText()
        {
            // Hides the assign button as well as the list, so OnAssignTap cannot run without a
            // UserSelectedItem.
            AssignButton.IsVisible = false;
            EmptyText.Text = CanShowDistList()
                ? Translations.AppStrings.NoDistributorFound
                : Translations.AppStrings.NoSEFound;
            EmptyText.IsVisible = true;
            SEListView.IsVisible = false;
        }
        private void AddSelfAssign()
        {
            var user = Session.SessionManager.CurrentUser;
            if (user != null && user.ISSE==true)
            {
                var self = new SeletableListViewItem
                {
                    Name = Translations.AppStrings.Assign_to_me,
                    Id = user.SEID,
                    IsSelected = false,
                    PhoneNumber = user.MobileNumber
                };
                // Inserted at index 0, so the self entry always appears at the top of the list.
                EngineerItemList.Insert(0, self);
            }
        }
        private void OnSEListItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var item = e.SelectedItem as SeletableListViewItem;
            if (item == null)
            {
                return;
            }
            // Clearing the native selection lets the same row be tapped again and leaves the row
            // marking to IsSelected. The clear raises this handler again with a null item, which
            // the null check above absorbs.
            SEListView.SelectedItem = null;
            if (item == UserSelectedItem)
            {
                return;
            }
            // The old item is unmarked before the setter replaces the reference, so exactly one
            // item stays flagged.
            UserSelectedItem.IsSelected = false;
            item.IsSelected = true;
            UserSelectedItem = item;
        }

        private async void OnAssignTap(object sender, EventArgs args)
        {            
            var dialog=Utils.UIUtils.ShowProgressDialog(Translations.AppStrings.DialogAssigningRequestText);
            // The id is parsed with int.Parse for both API calls, so each item Id must hold an
            // integer string.
            var id = UserSelectedItem.Id;
            Api.WebResponse responce = null;
            if (CanShowDistList())
            {
                responce = await Api.WorkFlowAPI.ReAssignComplaintToDistributor(complaint, int.Parse(id), UserSelectedItem.Name);
            }
            else
            {
                string selectedSEUserName = UserSelectedItem.Name;
                // The "assign to me" entry carries a display label as its name. It is swapped for
                // the current user's contact name so the API receives a real person's name.
                if (Translations.AppStrings.Assign_to_me.Equals(selectedSEUserName))
                    selectedSEUserName = Session.SessionManager.CurrentUser.ContactName();
                // The last argument tells the API whether the complaint already had an engineer,
                // which separates a reassignment from a first assignment.
                responce = await Api.WorkFlowAPI.AssignComplaint(complaint.Id, complaint.OldStatus, int.Parse(id), selectedSEUserName,complaint.ServiceEngineerIdId.HasValue);
            }
            // The progress dialog is closed before the result is checked, so it disappears on both
            // success and failure.
            dialog.Dispose();
            if (responce.IsSuccess)
            {               
                await Utils.UIUtils.ShowInfo(Translations.AppStrings.ToastRequestAssigned);
                // Static flags on ComplaintsListPage make that page reload and leave the
                // unassigned filter when it next appears.
                ComplaintsListPage.ShowUnAssigned = false;
                ComplaintsListPage.ForceReload = true;
                if (CanShowDistList())
                {
                    // The distributor path also broadcasts "RefreshCount" and returns to the root
                    // page. The engineer path only pops this page.
                    MessagingCenter.Send<AssignComplaintPage>(this, "RefreshCount");
                    await Navigation.PopToRootAsync();
                }
                else
                {
                    await Navigation.PopAsync();
                }
            }
            else
            {
                await Utils.UIUtils.ShowError(Translations.AppStrings.ToastRequestAssigningFailed);
            }
        }
    }
}
