/*
 * Shows a list of distributors fetched from DistributorAPI, lets the user mark one, and hands it
 * back to the calling page before popping itself. LoadDistributor fills the list with all
 * distributors plus an "Unknown" entry with Id -1. A search of two or more characters replaces the
 * list with filtered results, and clearing the search text reloads the full list. Tapping a row
 * only toggles IsSelected on SelectedDistributor. The choice is delivered either through the
 * constructor's callback or through the DistributorSelected event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeLia.Api;
using Dorbelia.Model;
using Dorbelia.UI;
using Dorbelia.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.ObjectModel;
using Dorbelia.Translations;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DistributorListPage : ContentPage
	{
        /// <summary>
        /// Supplied by the creator; OnSelectTap passes it the marked item and then pops this page.
        /// </summary>
        Action<SeletableDistributorItem> OnSelectionServicePartnerName;
        bool NeedUnknownDistributor;

        /// <summary>
        /// Bound wrappers shown in the list; DistributorsList keeps the plain models that
        /// OnSelectClicked matches by Id.
        /// </summary>
        ObservableCollection<SeletableDistributorItem> DistributorsListSource;
		List<Distributor> DistributorsList;
        SeletableDistributorItem SelectedDistributor;
        SeletableListViewItem _userSelectedItem = null;

        public event EventHandler DistributorSelected;

        public DistributorListPage(Action<SeletableDistributorItem> OnSelectionServicePartnerName)
		{
            this.OnSelectionServicePartnerName = OnSelectionServicePartnerName;

            InitializeComponent();

			DistributorListView.ItemTemplate = new DataTemplate(typeof(DistributorCell));

			// LoadDistributor is async void, so the constructor returns before any data arrives.
			LoadDistributor();

            if (Device.RuntimePlatform == "Android")
            {
                search_distributorBar.HeightRequest = 40;
            }
        }

        SeletableListViewItem UserSelectedItem
        {
            get
            {
                return _userSelectedItem;
            }
            set
            {
                _userSelectedItem = value;
                SelectButton.IsEnabled = _userSelectedItem != null;
            }
        }

        public async void LoadDistributor()
        {
            activityIndicator.IsVisible = true;
            var DistributorList = await DistributorAPI.GetAllDistributors();
            if (DistributorList != null)
            {
                activityIndicator.IsVisible = false;
                // The copy is taken before "Unknown" is appended, so DistributorsList holds only
                // the returned entries while the view also shows Id -1.
                DistributorsList = DistributorList.ToList();

                DistributorList.Add(new Distributor { DistributorName = "Unknown", Id = -1 });

                DistributorsListSource = ListUtils.ConvertToSelectableItemDistributorListPage(DistributorList);

                DistributorListView.ItemsSource = DistributorsListSource;
            }
        }

        void OnSelectClicked(object sender, EventArgs e)
        {
            // Maps the marked wrapper back to its model by Id; a row must already have been tapped
            // so that SelectedDistributor is set.
            var distributor = DistributorsList.First(d => d.Id == SelectedDistributor.Id);
            PickDistributor(distributor);
        }

        void PickDistributor(Distributor distributor)
        {
            // With no subscriber, nothing happens, not even navigation.
            if (DistributorSelected != null)
            {
                // The pop is not awaited, so the handler runs while the page is being removed.
                Navigation.PopAsync();

                DistributorEventArgs args = new DistributorEventArgs
                {
                    distributor = distributor,
                };

                DistributorSelected(this, args);
            }
        }

        void DistributorListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
            var item = DistributorListView.SelectedItem as SeletableDistributorItem;
			if (item != null)
			{
				// Clearing the previous item first keeps at most one row marked.
				if(SelectedDistributor != null)
				{
					SelectedDistributor.IsSelected = false;
				}

				SelectedDistributor = item;

				SelectedDistributor.IsSelected = true;

                SelectButton.IsEnabled = SelectedDistributor != null;
			}

			// Resetting SelectedItem removes the platform highlight so the same row can fire
			// again. The null selection this raises is ignored by the check above.
			DistributorListView.SelectedItem = null;
        }

        void ModelSearchView_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only empty or whitespace text reloads everything; typing alone does not filter.
            if (string.IsNullOrWhiteSpace(e.NewTextValue))
            {
                LoadDistributor();
            }
        }

        void ModelSearchView_SearchButtonPressed(object sender, EventArgs e)
        {
            // Null text counts as empty. For example, "a" (length 1) shows the toast, while "ab"
            // runs the search.
            if ((search_distributorBar.Text ?? string.Empty).Length <= 1)
            {
                UIUtils.ShortToast(AppStrings.MinModelSearch);
                return;
            }
            LoadDistributorOnSearch();
        }
        public async void LoadDistributorOnSearch()
        {
            activityIndicator.IsVisible = true;
            // Unlike LoadDistributor, no "Unknown" entry is added to filtered results.
            var DistributorList = await DistributorAPI.GetFilteredDistributors(search_distributorBar.Text);
            if (DistributorList != null)
            {
                activityIndicator.IsVisible = false;
                DistributorsList = DistributorList.ToList();
                DistributorsListSource = ListUtils.ConvertToSelectableItemDistributorListPage(DistributorList);
                DistributorListView.ItemsSource = DistributorsListSource;
            }
        }

        void OnSelectTap(Object sender, EventArgs args)
        {
            if (OnSelectionServicePartnerName!= null)
            {
                // Passes SelectedDistributor, which is still null if no row was tapped.
                OnSelectionServicePartnerName(SelectedDistributor);
                Navigation.PopAsync();
            }
        }
    }
}
