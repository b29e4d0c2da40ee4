/*
 * Lets the user pick one spare and hands it back to the opening page through a callback. On first
 * appearance SparesView loads every spare. A search needs at least four non-blank characters, and
 * clearing the box reloads the full list. Select passes the chosen spare to onSpareSelected unless
 * selectedSpares already holds one with the same Id, then leaves the page either way.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Dorbelia.Api;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SpareSelectionPage : ContentPage
    {
        private const int MINIMUM_SEARCH_QUERY_LENGTH = 4;
        Action<SpareItem> onSpareSelected;
        ObservableCollection<SpareItem> selectedSpares;
        /// <summary>
        /// OnAppearing also runs when the user comes back from a page pushed over this one, so this
        /// flag keeps the first full load from repeating and wiping the list.
        /// </summary>
        bool loaded;

        public SpareSelectionPage(Action<SpareItem> onSpareSelected, ObservableCollection<SpareItem> selectedSpares)
        {
            this.onSpareSelected = onSpareSelected;
            this.selectedSpares = selectedSpares;
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // The whole Spares list shows until a search narrows it by spare code.
            if (!loaded)
            {
                loaded = true;
                await SparesView.ForceLoad(SpareQueries.BatchedSearchBySpareCodeQuery(""));
            }
        }

        async void Handle_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only an emptied or blank box reloads here; typing alone never searches, because
            // searching waits for the search action.
            if (string.IsNullOrWhiteSpace(e.NewTextValue))
            {
                SparesView.ClearSelection();
                await SparesView.ForceLoad(SpareQueries.BatchedSearchBySpareCodeQuery(""));
            }
        }

        async void OnSearchAction(object sender, EventArgs e)
        {
            // The length test uses the trimmed text, but the query gets the text untrimmed: "  ab
            // " trims to 2 characters, so it is refused with a toast.
            if ((SpareSearchView.Text ?? string.Empty).Trim().Length < MINIMUM_SEARCH_QUERY_LENGTH)
            {
                UIUtils.ShortToast(AppStrings.MinimumSearch);
                return;
            }

            SparesView.ClearSelection();
            await SparesView.ForceLoad(SpareQueries.BatchedSearchBySpareCodeQuery(SpareSearchView.Text));
        }

        void OnSelectTap(object sender, EventArgs args)
        {
            var spare = SparesView.SelectedSpareItem;
            if (spare == null)
            {
                UIUtils.ShortToast("Please select a spare");
                return;
            }

            // A spare already on the request is not added a second time.
            if (selectedSpares == null || !selectedSpares.Any(s => s.Id == spare.Id))
            {
                onSpareSelected?.Invoke(spare);
            }
            // The page closes even when the spare was a duplicate and no callback ran.
            Navigation.PopAsync();
        }
    }
}
