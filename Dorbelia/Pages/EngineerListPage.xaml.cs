/*
 * Lists the user's service engineers, filters them by first name or mobile number, and lets the
 * user deactivate one. Each time the page appears it fetches the engineers from EngineerAPI and
 * keeps the full result in OriginalList. It registers every engineer's mobile number with
 * AvailabilityChecker and then binds the list view. Typing in the search bar filters OriginalList
 * without fetching again, and the search icon shows or hides the bar. Deactivating from a cell
 * asks for confirmation, calls the API, and reloads the list on success.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using DorbeLia.Api;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Dorbelia.UI;
using Dorbelia.Translations;
using Dorbelia.Api;
using Dorbelia.Utils;

namespace Dorbelia.Pages
{
    public partial class EngineerListPage : ContentPage
    {
        /// <summary>
        /// Toggle counter for Click_SearchIcon: 1 while the search bar is shown, 0 while it is
        /// hidden.
        /// </summary>
        int i = 0;
        /// <summary>
        /// Unfiltered engineers from the last successful fetch, which the filter reads so that
        /// clearing the search restores the full list; while it is empty, typing does nothing.
        /// </summary>
        List<ServiceEngineer> OriginalList = new List<ServiceEngineer>();
        public EngineerListPage()
        {
            InitializeComponent();
            // for click search icon on top
            ToolbarItems.Add(new ToolbarItem
            {
                Icon = "ic_search_white.png",
                Text = AppStrings.Search,
                Command = new Command(Click_SearchIcon),
            });

            ToolbarItems.Add(new ToolbarItem()
            {
                Icon = "add.png",
                Text = AppStrings.Add_Engineer,
                Command = new Command(() => { Navigation.PushAsync(new AddEngineerPage()); })
            });

            SEListView.ItemTemplate = new DataTemplate(() =>
            {
                // Each cell gets CustomCellButtonClicked as its callback, which hands an engineer
                // id back to this page for deactivation.
                EngineerCell cell = new EngineerCell(CustomCellButtonClicked);
                return cell;
            });

            if (Device.RuntimePlatform == Device.Android)
            {
                SearchBar.HeightRequest = 40;
            }
        }

        /// <summary>
        /// Hides the list and shows a message: the error text when error is true, the empty-list
        /// text otherwise.
        /// </summary>
        private void ShowEmptyText(bool error)
        {
            EmptyText.IsVisible = true;
            SEListView.IsVisible = false;
            if (error)
                EmptyText.Text = AppStrings.Error;
            else
                EmptyText.Text = AppStrings.Engineer_empty; 
        }
        public async Task GetMyServiceEngineer()
        {
            var config = new ProgressDialogConfig()
            {
                Title = AppStrings.Loading,
                IsDeterministic = false,
                MaskType = MaskType.None
            };

            var dialog = UserDialogs.Instance.Progress(config);

            var result = await EngineerAPI.GetMyServiceEngineers();
            // On failure OriginalList keeps its earlier contents, so the search can still filter
            // the old data while the error text is shown.
            if (!result.IsSuccess )
            {
                dialog.Dispose();
                ShowEmptyText(true);
                return;
            }

            var se = result.Data as List<ServiceEngineer>;
            // Assigned before the empty check, so an empty result also clears the searchable data.
            OriginalList = se;
            if (se.Count == 0)
            {
                dialog.Dispose();
                ShowEmptyText(false);
                return;
            }
            // Shows the list again after an earlier empty or error state hid it.
            EmptyText.IsVisible = false;
            SEListView.IsVisible = true;
            foreach (var p in se)
            {
                AvailabilityChecker.AddUser(new MUser { MobileNumber = p.MobileNumber, Role = Session.Role.SE });
            }
            SEListView.ItemsSource = se;
            dialog.Dispose();
        }
        /// <summary>
        /// Reloads on every appearance, so returning from AddEngineerPage shows a newly added
        /// engineer.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            await GetMyServiceEngineer();
        }

        /// <summary>
        /// Handle text change, automatic search engineer by first name or mobile number
        /// </summary>
        void Handle_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (OriginalList.Count == 0)
                return;
            if (string.IsNullOrWhiteSpace(e.NewTextValue))
            {
                NoDataLabel.IsVisible = false;
                SEListView.ItemsSource = OriginalList;
            }
            else
            {
                // Only the query is lowercased: "ann" matches "Anna" through the lowercased first
                // name, while mobile numbers are matched as substrings exactly as stored.
                var value = e.NewTextValue.Trim().ToLower();
                var newlist = OriginalList.Where(r => r.First_Name.ToLower().Contains(value) || r.MobileNumber.Contains(value));
                if (newlist.Any())
                {
                    NoDataLabel.IsVisible = false;
                    SEListView.ItemsSource = newlist;
                }
                else
                {
                    // Binding the empty result clears the visible rows before NoDataLabel appears.
                    SEListView.ItemsSource = newlist;
                    NoDataLabel.IsVisible = true;
                }
            }
        }

        void Click_SearchIcon()
        {
            // The first click sets i to 1 and shows the bar; the second makes it 2, hides the bar
            // and resets it to 0.
            i++;
            if (i == 1)
            {
                SearchBar.IsVisible = true;
            }
            else
            {
                SearchBar.IsVisible = false;
                i = 0;
            }
        }

        public async void CustomCellButtonClicked(string SeId)
        {
            if (await DisplayAlert(AppStrings.Note, AppStrings.DeActivateSE_Message, AppStrings.yes, AppStrings.no))
            {
                var config = new ProgressDialogConfig()
                {
                    Title = AppStrings.Deactivate_Message,
                    IsDeterministic = false,
                    MaskType = MaskType.None
                };

                var dialog = UserDialogs.Instance.Progress(config);

                var Result = await EngineerAPI.DeactivateEngineer(SeId);
                // The dialog closes before the result is checked; a failed call leaves the list as
                // it was.
                dialog.Dispose();

                if (Result.IsSuccess)
                    await GetMyServiceEngineer();
            }
        }
    }
}
