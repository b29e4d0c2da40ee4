/*
 * Shows a list of AMC requests with a toolbar button that opens AMCRequestScreen for adding one.
 * Each time the page appears, it resets the hosted list view's state and query and then awaits
 * loading.
 */
using Dorbelia.Pages.Fragment;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AMCRequestListPage : ContentPage
    {
        AMCRequestListView ListView;
        public AMCRequestListPage()
        {
            InitializeComponent();
            ToolbarItems.Add(new ToolbarItem
            {
                Icon = "add.png",
                Text = "Add AMC Request",
                Command = new Command(() =>
                {
                    Navigation.PushAsync(new AMCRequestScreen());
                })
            });

            ListView = new AMCRequestListView();

            // ContentRoot comes from InitializeComponent, so this must run after that call.
            ContentRoot.Children.Add(ListView);
        }
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // This runs on every appearance, including the return from the add screen, so state
            // and query are set again before each load.
            ListView.State = RSEPage.PageState.NeedRefresh;
            ListView.PreparedQuery = Api.AMCRequestQueries.BatchedAMCRequestQuery();
            await ListView.LoadRequestsOnDemand();
        }
    }
}
