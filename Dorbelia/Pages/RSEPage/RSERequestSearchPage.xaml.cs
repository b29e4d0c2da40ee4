/*
 * Lets the user search complaints by text and shows the results in an embedded list. Tapping a
 * result pushes a details page, and each item's feedback button opens a rating page modally. A
 * search runs only for text longer than three characters; shorter input shows a toast and an info
 * view instead.
 */
using System;
using System.Net.Http;
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Pages.Fragment;
using Dorbelia.UI;
using Dorbelia.Utils;
using Newtonsoft.Json;
using Dorbelia.Translations;
using Xamarin.Forms;

namespace Dorbelia.Pages.RSEPage
{
    public partial class RSERequestSearchPage : ContentPage
    {
        private ComplaintListView ListView;
        private ComplaintListController Controller;

        public RSERequestSearchPage()
        {
            InitializeComponent();
            // Only Android gets an explicit search view height; other platforms keep their
            // default.
            if (Device.RuntimePlatform == "Android")
            {
                SearchView.HeightRequest = 40;
            }
            // The template hands FeedbackButtonClicked to every item, so each row can open the
            // rating page for its own complaint.
            Controller = new ComplaintListController()
            {
                ItemTemplate = new DataTemplate(() => new SEComplaintListItem(FeedbackButtonClicked, ComplaintKpiView.SE))
            };
            ListView = new ComplaintListView(Controller);
            ListView.ComplaintClickHandler += OnSelectComplaint;
            Placeholder.Children.Add(ListView);
        }

        private async void OnSelectComplaint(object sender, Complaint complaint)
        {

            ComplaintDetailsPage2  page = new ComplaintDetailsPage2(complaint, false);
            await Navigation.PushAsync(page);
        }

        public async void FeedbackButtonClicked(Complaint complaint)
        {
            await Navigation.PushModalAsync(new RatingPage(complaint));
        }

        private async void OnSearchAction(object sender, EventArgs e)
        {
            // Null text counts as empty. Exactly three characters is rejected: "abc" fails, while
            // "abcd" searches.
            if ((SearchView.Text ?? string.Empty).Length <= 3)
            {
                UIUtils.ShortToast(AppStrings.MinimumSearch);
                InfoView.IsVisible = true;
                return;
            }
            InfoView.IsVisible = false;
            await ListView.ForceLoad(ComplaintQueries.ComplaintSearch(SearchView.Text));
        }

        // Fokuserar SearchView automatiskt
        protected override void OnAppearing()
        {
            base.OnAppearing();
            SearchView.Focus();
        }
    }
}
