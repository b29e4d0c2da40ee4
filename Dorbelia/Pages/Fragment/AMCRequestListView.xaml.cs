/*
 * Shows a paged list of AMC requests fetched by a SharePoint list query, and switches between
 * loading, list, empty and error views through the State property. ForceLoad or
 * LoadRequestsOnDemand starts a load only when State is NeedRefresh. LoadAMCRequests prepares the
 * query with BatchHelper, runs it through SharePointBroker and passes the result to
 * HandleListResponse. An empty page leads to LoadMore, which fetches the next page from the
 * query's page token. Scrolling to the last item also calls LoadMore unless IsBusy is set.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.UI;

using Dorbelia.Api;
using SharePointREST.Client;
using SharePointREST.List;
using Dorbelia.Utils;

using Dorbelia.Translations;
using System.Collections.ObjectModel;

namespace Dorbelia.Pages.Fragment
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AMCRequestListView : ContentView
	{
		/// <summary>
		/// True only while State is None or AsyncLoading; while set, the State setter ignores None,
		/// AsyncLoading and NeedRefresh, and scroll paging is held back.
		/// </summary>
		private bool IsBusy = false;

		public SPQuery PreparedQuery;
		public ContentView Footer;
		private ObservableCollection<AMCRequest> AMCRequests;

		/// <summary>
		/// The setter updates the views for the new state, then stores it; None and NeedRefresh
		/// change no views here.
		/// </summary>
		public RSEPage.PageState State
		{
			get => pageState;
			set
			{
				// For example, during an AsyncLoading page fetch a repeated AsyncLoading or a
				// NeedRefresh is dropped and pageState is kept, while Loading, Completed and Error
				// still apply.
				if (IsBusy)
				{
					if (value == RSEPage.PageState.None || value == RSEPage.PageState.AsyncLoading || value == RSEPage.PageState.NeedRefresh)
						return;
				}

				switch (value)
				{
					case RSEPage.PageState.Loading:
						{
							ShowLoading();
							break;
						}
					case RSEPage.PageState.AsyncLoading:
						{
							// On Windows the spinner sits in a padded ContentView with height 140,
							// kept in the Footer field; other platforms use a bare
							// ActivityIndicator as the footer.
							if (UIUtils.IsWindows)
							{
								Footer = new ContentView
								{
									HeightRequest = 140, //take some desired height here,
									Content = new ActivityIndicator { IsVisible = true, IsRunning = true }
								};

								Footer.Padding = new Thickness(20, 10);

								RequestListView.Footer = Footer;
							}
							else
							{
								RequestListView.Footer = new ActivityIndicator
								{
									IsVisible = true,
									IsRunning = true
								};
							}

							break;
						}
					case RSEPage.PageState.Completed:
						{
							LoadingView.IsVisible = false;
							if (RequestListView.Footer != null)
							{
								RequestListView.Footer = null;
							}

							// Shows the collected items, or the no-products text when there are
							// none.
							RefreshList();

							break;
						}
					case RSEPage.PageState.Error:
						{
							LoadingView.IsVisible = false;
							if (RequestListView.Footer != null)
							{
								(RequestListView.Footer as View).HeightRequest = 0;
							}

							ShowText(AppStrings.Error);
							break;
						}
				}

				pageState = value;

				// Worked out after pageState is stored, so the busy check at the top of the setter
				// uses the flag left by the previous state.
				IsBusy = (value == RSEPage.PageState.None || value == RSEPage.PageState.AsyncLoading);
			}
		}

		private RSEPage.PageState pageState;

		private string _message;
		public string Message
		{
			get => _message;

			set
			{
				_message = value;

				// A null or empty message hides the EmptyView label; any other text shows it.
				if (value == null || value.Length == 0)
				{
					EmptyView.IsVisible = false;
					return;
				}
				else
				{
					EmptyView.IsVisible = true;
					EmptyView.Text = value;
				}
			}
		}

		public AMCRequestListView()
		{
			InitializeComponent();

			// Starting in NeedRefresh lets the first LoadRequestsOnDemand call run a load; nothing
			// is fetched here.
			State = RSEPage.PageState.NeedRefresh;

			InitListView();
		}

		///<summary>Invokes LoadAMCRequests() if state is NeedRefresh.</summary>
		public async Task LoadRequestsOnDemand()
		{
			if (State == RSEPage.PageState.NeedRefresh)
			{
				State = RSEPage.PageState.Loading;

				// Clearing first makes a reload replace the items rather than append to them.
				if (AMCRequests != null)
					AMCRequests.Clear();

				await LoadAMCRequests();
			}
		}

		public void ClearAMCRequests()
		{
			if (AMCRequests != null)
				AMCRequests.Clear();
		}

		private void InitListView()
		{
			RequestListView.ItemTemplate = new DataTemplate(() => new AMCRequestListItem());
			RequestListView.ItemAppearing += AMCRequestListView_ItemAppearing;
			RequestListView.ItemSelected += OnAMCRequestClicked;
		}

		private async Task LoadAMCRequests()
		{
			// The result of Enroll replaces PreparedQuery, and LoadMore later reads its PageToken.
			PreparedQuery = await BatchHelper.Enroll<ExpandedAMCRequest>(PreparedQuery);

			var response = await SharePointBroker.QueryList<ExpandedAMCRequest>(PreparedQuery);

			await HandleListResponse(response);
		}

		private async Task HandleListResponse(ListResponse<ExpandedAMCRequest> response)
		{
			if (!response.IsSuccess)
			{
				State = RSEPage.PageState.Error;
			}
			else
			{
				// An empty successful page does not end loading: LoadMore tries the next page, so
				// runs of empty pages are skipped until items arrive or no next query is left.
				if (response.IsEmpty)
				{
					await LoadMore();
				}
				else
				{
					var items = response.Items;

					// The first non-empty page creates the collection and later pages append to
					// it. Each row is flattened, taking the product code and name from ProductId.
					if (AMCRequests == null)
					{
						AMCRequests = new ObservableCollection<AMCRequest>();

						foreach (var ExpandedRequest in items)
						{
							AMCRequests.Add(new AMCRequest{
								Id = ExpandedRequest.Id,
								Title = ExpandedRequest.Title,
								ProductCode = ExpandedRequest.ProductId.ProductCode,
								ProductName = ExpandedRequest.ProductId.ProductName,
								Quantity = ExpandedRequest.Quantity,
								Description = ExpandedRequest.Description
							});
						}
					}
					else
					{
						items.ForEach((ExpandedAMCRequest ExpandedRequest) =>
						{
							AMCRequests.Add(new AMCRequest
							{
								Id = ExpandedRequest.Id,
								Title = ExpandedRequest.Title,
								ProductCode = ExpandedRequest.ProductId.ProductCode,
								ProductName = ExpandedRequest.ProductId.ProductName,
								Quantity = ExpandedRequest.Quantity,
								Description = ExpandedRequest.Description
							});
						});
					}

					State = RSEPage.PageState.Completed;
				}
			}
		}

		private async Task LoadMore()
		{
			var next_query = BatchHelper.GetNextQuery(PreparedQuery.PageToken);

			if (next_query != null)
			{
				// The footer spinner is shown only when items are already listed; on a first load
				// the Loading view covers the fetch.
				if (AMCRequests != null && AMCRequests.Count > 0)
				{
					State = RSEPage.PageState.AsyncLoading;
				}

				var response = await SharePointBroker.QueryList<ExpandedAMCRequest>(next_query);

				await HandleListResponse(response);
			}
			else
			{
				// With no next page, Completed shows what was collected, or the no-products text
				// if nothing was.
				State = RSEPage.PageState.Completed;
			}
		}

		private void ShowLoading()
		{
			// On UWP the loading text goes into the EmptyView label instead of the LoadingView.
			if (Device.RuntimePlatform == "UWP")
			{
				Message = AppStrings.Loading + "…";
			}
			else
			{
				LoadingView.IsVisible = true;
				EmptyView.IsVisible = false;
			}

			RequestListView.IsVisible = false;
			RequestListView.Footer = null;
		}

		private void RefreshList()
		{
			if (AMCRequests == null || AMCRequests.Count < 1)
			{
				ShowText(AppStrings.NoProductsFound);
				return;
			}

			RequestListView.IsVisible = true;
			EmptyView.IsVisible = false;

			RequestListView.ItemsSource = AMCRequests;
		}

		private void ShowText(string message)
		{
			Message = message;
		}

		private async void AMCRequestListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
		{
			var item = e.Item as AMCRequest;

			// With 20 items, the appearance of the 20th calls LoadMore. That sets AsyncLoading,
			// and so IsBusy, so further appearances wait.
			if (!IsBusy && AMCRequests != null && AMCRequests.LastOrDefault() == item)
			{
				await LoadMore();
			}
		}

		private void OnAMCRequestClicked(object sender, SelectedItemChangedEventArgs e)
		{
			if (e.SelectedItem == null)
			{
				return;
			}
			// Clearing the selection keeps no highlight on the row; the null check above stops
			// this reset from looping.
			RequestListView.SelectedItem = null;
		}

		///<summary>Public method to trigger Loading from other pages</summary>
		public async Task ForceLoad(SPQuery query = null)
		{
			PreparedQuery = query;
			// If IsBusy is set, this NeedRefresh is dropped, so LoadRequestsOnDemand finds another
			// state and loads nothing.
			State = RSEPage.PageState.NeedRefresh;
			await LoadRequestsOnDemand();
		}
	}
}
