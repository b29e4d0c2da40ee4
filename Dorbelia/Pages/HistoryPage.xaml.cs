/*
 * Shows the complaint history as a list, with a toolbar button that opens a search page. A
 * controller holds the history query and the cell template, and a list view built from it is added
 * to the placeholder. The list loads each time the page appears, and tapping an item opens its
 * details page.
 */
using System;
using Xamarin.Forms;
using Dorbelia.Pages.Fragment;
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Translations;


namespace Dorbelia.Pages
{
    public partial class HistoryPage : ContentPage
    {
        ComplaintListView ListView;
        ComplaintListController controller;

        public HistoryPage()
        {
            InitializeComponent();

            this.ToolbarItems.Add(new ToolbarItem
            {
                Icon = "ic_search_white.png",
                Text = AppStrings.Search,
                Command = new Command(async () =>
                {
                    await Navigation.PushAsync(new RSEPage.RSERequestSearchPage());
                })
            });

            // The controller must be set before InitListView runs, because the list view is
            // constructed from it.
            controller = new ComplaintListController()
                            {
                                Query = ComplaintQueries.ComplaintHistory,
                                ItemTemplate = new DataTemplate(() =>
                                {
                                    return new UI.HistoryCell();
                                })
                            };

            InitListView();
        }
        protected async override void OnAppearing()
        {
            base.OnAppearing();
            // This runs on every appearance, including the return from the details or search
            // pages, not only the first time.
            await ListView.LoadOnDemand();
        }  
        void InitListView()
        {
            ListView = new ComplaintListView(controller);
            ListView.ComplaintClickHandler += ComplaintClicked;
            PlaceHolder.Children.Add(ListView);
        }

        async void ComplaintClicked(object sender, Complaint complaint)
        {
            await Navigation.PushAsync(new ComplaintDetailsPage2(complaint, false));
        }
    }
}
