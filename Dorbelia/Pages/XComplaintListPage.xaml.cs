/*
 * Shows the complaints behind one summary item as a list, fetched from SharePoint in batches. The
 * constructor marks the page as needing a refresh, and each appearance runs the first load only
 * while that mark is still set. The first load registers the query with BatchHelper and keeps the
 * result in PreparedQuery. Later pages are fetched through its page token when the last row
 * scrolls into view. Every response goes through HandleListResponse, and the State setter switches
 * the loading, footer spinner, empty-text and list views to match.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Dorbelia.Model;
using Dorbelia.Api;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.Cell;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Dorbelia.UI;
using SharePointREST.List;
using SharePointREST.Client;
using Dorbelia.Pages.RSEPage;
using Dorbelia.ViewModel;

namespace Dorbelia.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class XComplaintListPage : ContentPage
	{
		/// <summary>
		/// Supplies the page title, the query, the cell mode and an optional message for an empty
		/// result.
		/// </summary>
		SummaryItem SummaryInfo;
		string _message;
		PageState _pageState;
		ContentView Footer;
		ObservableCollection<Complaint> Complaints;
		public XComplaintListPage (SummaryItem summary)
		{
			InitializeComponent();
			SummaryInfo = summary;
			Title = summary.Name;
			State = PageState.NeedRefresh;
			InitListView();
		}

		public string Message {
			get { return _message; }
			set { 
				_message = value; 
				// Null or empty text hides the empty view, so setting an empty string clears any
				// shown message.
				if(value == null || value.Length == 0) {
					EmptyView.IsVisible = false;
				}
				else {
					EmptyView.IsVisible = true;
					EmptyView.Text = value;
				}
			}
		}

		PageState State
		{
			get { return _pageState; } 
			set 
			{				
				// IsBusy is true only while the state is Loading. During a full load, requests to
				// return to Initial, AsyncLoading or NeedRefresh are ignored.
				if (IsBusy && ( value == PageState.Initial || value == PageState.AsyncLoading || value == PageState.NeedRefresh))
					return;
				switch(value)
				{
				case PageState.Loading:
					ShowLoading();
					break;
				case PageState.AsyncLoading:
					if(UIUtils.IsWindows) {
						Footer = new ContentView {
							HeightRequest = 140,
							Content = new ActivityIndicator { IsVisible = true, IsRunning = true }
						};
						Footer.Padding = new Thickness(20,10);
						ComplaintListView.Footer = Footer;
					}
					else {						
						ComplaintListView.Footer = new ActivityIndicator { IsVisible = true, IsRunning = true };
					}
					break;
				case PageState.Completed:
					LoadingView.IsVisible = false;
					if(ComplaintListView.Footer != null) {
						(ComplaintListView.Footer as View).HeightRequest = 0;
					}
					RefreshList();					
					break;
				case PageState.Error:
					LoadingView.IsVisible = false;
					if (ComplaintListView.Footer != null)
					{
						(ComplaintListView.Footer as View).HeightRequest = 0;
					}
					ShowText(AppStrings.Error);
					break;
				}
				_pageState = value; 
				// Set after the switch, so Completed or Error clears the busy flag that Loading
				// raised.
				IsBusy = (value == PageState.Loading);
			}
		}

		void ShowLoading()
		{
			// On UWP the loading indicator is the empty-view text rather than LoadingView.
			if(Device.RuntimePlatform == Device.UWP) {				
				Message = AppStrings.Loading + "…";
			}
			else {
				LoadingView.IsVisible = true;
				EmptyView.IsVisible = false;
			}
			ComplaintListView.IsVisible = false;
			ComplaintListView.Footer = null; 
		}

		void ShowText(string error)
		{
			Message = error;
		}

		protected async override void OnAppearing()
		{
			base.OnAppearing();
			await LoadOnDemand();
		}

		void InitListView()
		{
			if(SummaryInfo.CellType == CellType.ESCALATED) {
				ComplaintListView.ItemTemplate = new DataTemplate(() =>
				{
					return new SEComplaintListItem(FeedbackButtonClicked, SEComplaintListItem.MODE_RSE_ESCALATED); 
				});
			}
			else {
				ComplaintListView.ItemTemplate = new DataTemplate(() =>
				{
					return new SEComplaintListItem(FeedbackButtonClicked, 0);
				});
			}	
			// Paging is driven by row appearance, not by an explicit load-more control.
			ComplaintListView.ItemAppearing += ComplaintListView_ItemAppearing;
			ComplaintListView.ItemSelected += OnComplaintClicked;
		}

		void OnComplaintClicked(object sender, SelectedItemChangedEventArgs e)
		{
			if(e.SelectedItem == null) return;
			var page = new ComplaintDetailsPage2(e.SelectedItem as Complaint, false);
			Navigation.PushAsync(page);
			// Clearing the selection lets the same row be tapped again. That reset raises
			// ItemSelected with null, which the check above ignores.
			ComplaintListView.SelectedItem = null;
		}

		void FeedbackButtonClicked(Complaint obj)
		{
		}

		async void ComplaintListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
		{
			var comp = e.Item as Complaint;
			// The next batch is requested only when the last loaded complaint appears and no batch
			// is already in flight.
			if(State != PageState.AsyncLoading && Complaints != null && Complaints.Last() == comp) 
				await LoadMore();
		}

		async Task LoadOnDemand()
		{
			if(State != PageState.NeedRefresh)
				return;
			State = PageState.Loading;
			await LoadComplaints();
		}

		void RefreshList()
		{
			if(Complaints == null || Complaints.Count < 1) {
				var message = SummaryInfo.EmptyMessage ?? AppStrings.NoRequestsFound;
				ShowText(message);
				return;				
			}
			ComplaintListView.IsVisible = true;
			EmptyView.IsVisible = false;
			ComplaintListView.ItemsSource = Complaints;
		}

		async Task HandleListResponse(ListResponse<Complaint> response)
		{
			if(!response.IsSuccess) {
				State = PageState.Error;
				return;
			}
			// An empty batch does not end loading. It moves straight on to the next page, and this
			// repeats until GetNextQuery returns null and the state becomes Completed.
			if(response.IsEmpty) {
				await LoadMore();
			}
			else {
				var list = response.Items;
				if(Complaints == null) {
					Complaints = new ObservableCollection<Complaint>(list);
				}
				else {
					list.ForEach(c =>
					{
						Complaints.Add(c);
					});
				}
				State = PageState.Completed;
			}
		}

		SPQuery PreparedQuery;

		async Task LoadComplaints()
		{
			var query = ComplaintQueries.ReverseBatchedComplaints (SummaryInfo.Query, false);
			// LoadMore reads PreparedQuery.PageToken, so this must run before any further page is
			// requested.
			PreparedQuery = await BatchHelper.Enroll<Complaint>(query);
			var response = await SharePointBroker.QueryList<Complaint>(query);
			await HandleListResponse(response);
		}

		async Task LoadMore()
		{
			var query = BatchHelper.GetNextQuery(PreparedQuery.PageToken);
			if(query == null) {
				State = PageState.Completed;
				return;
			}
			// With nothing shown yet, the full-page loading view stays up instead of the footer
			// spinner.
			if(Complaints != null && Complaints.Count > 0) {
				State = PageState.AsyncLoading;
			}
			var response = await SharePointBroker.QueryList<Complaint>(query);
			await HandleListResponse(response);
		}
	}
}
