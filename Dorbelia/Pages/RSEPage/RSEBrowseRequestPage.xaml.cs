/*
 * Lets the user search for customers or distributors, check the search text, and open a results
 * list. OnSearchClick trims the input and picks the request type from the radio selection. It
 * validates the text and then calls the customer or distributor browse API. Each fetch shows the
 * loading indicator during the call and turns the results into RSEBrowseListItem rows. It then
 * pushes RSEBrowseListPage with those rows and the response's Next link. Server failures and empty
 * results show a short toast instead of navigating.
 */
namespace Dorbelia.Pages.RSEPage
{
    using Dorbelia.CustomView.RadioButton;
    using Dorbelia.Translations;
    using Dorbelia.Utils;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    


    public partial class RSEBrowseRequestPage : global::Xamarin.Forms.ContentPage
    {
        public RSEBrowseRequestPage()
        {
            InitializeComponent();
            // On tablets the form is a fixed 700 by 700 box centred on the screen, not stretched
            // to fill it.
            if (UIUtils.IsTablet)
            {
                RootLayout.WidthRequest = 700;
                RootLayout.HeightRequest = 700;
                RootLayout.HorizontalOptions = LayoutOptions.Center;
                RootLayout.VerticalOptions = LayoutOptions.Center;
                SearchButton.WidthRequest = 300;
            }

            InitializeRadioGroup();

            if (Device.RuntimePlatform == Device.Android)
                SearchView.HeightRequest = 40;



        }

        private void InitializeRadioGroup()
        {
            // The order of this array matters: OnSearchClick treats selection index 0 as Customer
            // and any other index as Distributor.
            string[] radioList = { AppStrings.Customer, AppStrings.Distributor };
            CustomerSelect.ItemSource = radioList;
            CustomerSelect.Spacing = 5;
            CustomerSelect.Orientation = StackOrientation.Vertical;
            // Customer starts selected.
            CustomerSelect.Selection = 0;
        }

        private async void OnSearchClick(object sender, EventArgs e)
        {
            // The trimmed text is written back into the box, so the user sees what was searched.
            // Null text stays null and fails validation.
            SearchView.Text = SearchView.Text?.Trim();
            var searchText = SearchView.Text;
            var type = CustomerSelect.Selection == 0 ? BrowseRequestType.Customer : BrowseRequestType.Distributor;

            if (!ValidateSearchText(searchText)) return;

            if (type == BrowseRequestType.Distributor)
                await FetchDistributorList(searchText);
            else
                await FetchCustomerList(searchText);
        }

        private async System.Threading.Tasks.Task FetchCustomerList(string searchText)
        {
            LoadingIndicator.IsVisible = true;
            var customerListResponse = await DorbeLia.Api.CustomerAPI.BrowseCustomers(searchText);
            LoadingIndicator.IsVisible = false;
            if (!customerListResponse.IsSuccess)
            {
                UIUtils.ShortToast(AppStrings.Server_Error);
                return;
            }

            // The cast assumes a successful customer response carries a List of Customer in Data.
            var customerList = (List<DorbeLia.Api.Customer>)customerListResponse.Data;
            if (customerList == null || customerList.Count == 0)
            {
                UIUtils.ShortToast(AppStrings.AlertNoResultsFound);
                return;
            }

            // The Next link goes to the list page as NextOdataLink, together with the first batch
            // of rows.
            var nextOdataLink = customerListResponse.Next;
            var browseList = customerList.Select(listItem =>
            {
                return new RSEBrowseListItem
                {
                    Name = listItem.DisplayName,
                    Id = listItem.Id,
                    Email = listItem.Email,
                    PhoneNumber = listItem.MobileNumber,
                    Role = AppStrings.Customer
                };
            }).ToList();
            // The role shown on each row is the translated Customer string.
            LaunchBrowseListPage(browseList, BrowseRequestType.Customer, nextOdataLink);
        }

        private async System.Threading.Tasks.Task FetchDistributorList(string searchText)
        {
            LoadingIndicator.IsVisible = true;
            var distributorListResponse = await DorbeLia.Api.DistributorAPI.BrowseDistributors(searchText);
            LoadingIndicator.IsVisible = false;
            if (!distributorListResponse.IsSuccess)
            {
                UIUtils.ShortToast(AppStrings.Server_Error);
                return;
            }

            // Distributor rows take their phone from ContactNumber instead of MobileNumber, and
            // they also carry SAPID, which customer rows leave unset.
            var distributorList = (List<Model.Distributor>)distributorListResponse.Data;
            if (distributorList == null || distributorList.Count == 0)
            {
                UIUtils.ShortToast(AppStrings.AlertNoResultsFound);
                return;
            }

            var nextOdataLink = distributorListResponse.Next;
            var browseList = distributorList.Select(listItem =>
            {
                return new RSEBrowseListItem
                {
                    Name = listItem.DisplayName,
                    Id = listItem.Id,
                    Email = listItem.Email,
                    PhoneNumber = listItem.ContactNumber,
                    Role = AppStrings.Distributor,
                    SAPID = listItem.SAPID
                };
            }).ToList();
            LaunchBrowseListPage(browseList, BrowseRequestType.Distributor, nextOdataLink);
        }

        private void LaunchBrowseListPage(List<RSEBrowseListItem> browseList, BrowseRequestType type, string nextOdataLink)
        {
            var RSEBrowseList = new RSEBrowseListPage();
            // The rows are wrapped in an ObservableCollection before they are handed to the list
            // page.
            RSEBrowseList.BrowseListResults = new System.Collections.ObjectModel.ObservableCollection<RSEBrowseListItem>(browseList);
            RSEBrowseList.NextOdataLink = nextOdataLink;
            RSEBrowseList.RequestType = type;

            // PushAsync is not awaited, so this method returns before the navigation finishes.
            Navigation.PushAsync(RSEBrowseList);
        }

        /// <summary>
        /// Checks run in order and the first failure shows its toast and returns false. The text
        /// must have at least three characters. Text that is all digits must be exactly
        /// MOBILE_NO_MIN long. Text with special characters must be an email address. For example,
        /// "ab" fails the length check before the others run.
        /// </summary>
        private bool ValidateSearchText(string searchText)
        {
            if (searchText == null || searchText.Length < 3)
            {
                UIUtils.ShortToast(AppStrings.AlertMinCharacter);
                return false;
            }

            // Text made only of digits counts as a mobile number, so any other length is rejected
            // as an invalid number.
            if (CommonUtils.IsNumber(searchText) && searchText.Length != Constants.MOBILE_NO_MIN)
            {
                UIUtils.ShortToast(AppStrings.AlertInvalidMobileNo);
                return false;
            }

            bool containsSpecialChars = CommonUtils.ContainsSpecialChars(searchText);
            bool isEmail = CommonUtils.IsEmailAddress(searchText);

            // Special characters are allowed only when the whole text is an email address. Other
            // text with special characters gets the invalid-email toast.
            if (containsSpecialChars && !isEmail)
            {
                UIUtils.ShortToast(AppStrings.AlertInvalidEmail);
                return false;
            }


            return true;
        }
    }
}
