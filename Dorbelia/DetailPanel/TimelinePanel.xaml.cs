/*
 * Shows a complaint's status-change history as a stack of timeline cards. Assigning Complaint
 * clears the cards and starts LoadTimeline, which fetches the entries through TimeLineAPI, hides
 * blacklisted actions from customers, adds one card per shown entry and counts two kinds of
 * reassignment for the query methods. State and IsBusy together keep one load in flight, and
 * LoadCompletedCallback fires when a load ends, whether or not the request succeeded.
 */
namespace Dorbelia.DetailPanel
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Dorbelia.Api;
    using Dorbelia.Model;
    using Dorbelia.Session;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TimelinePanel : ContentView
    {
        public bool IsBusy = false;

        public enum PanelState
        {
            Loading,
            NeedRefresh,
            Completed,
        }

        private PanelState _status = PanelState.NeedRefresh;
        public PanelState State
        {
            get => _status;
            set
            {
                // While a load runs, only Completed is accepted, so a second LoadTimeline call
                // cannot change the state and returns at its IsBusy check.
                if (IsBusy && value != PanelState.Completed)
                {
                    return;
                }

                switch (value)
                {
                    case PanelState.Loading:
                        LoadingView.IsVisible = true;
                        break;
                    case PanelState.Completed:
                        LoadingView.IsVisible = false;
                        break;
                }
                _status = value;
                // IsBusy is true exactly while the state is Loading.
                IsBusy = value == PanelState.Loading;
            }
        } 

        private List<StatusChange> StatusChanges;

        /// <summary>
        /// Counted over the entries shown by the last successful load.
        /// </summary>
        private int ExpertiseReAssignedCount;
        private int RSEAutoReAssignedCount;

        public event EventHandler LoadCompletedCallback;


        private Complaint _complaint;
        public Complaint Complaint
        {
            get => _complaint;
            set
            {
                _complaint = value;
                Reset();
                // Not awaited; if a load is already running this call returns at once, and the
                // running load restarts when it sees the complaint has changed.
                LoadTimeline();
            }
        }

        public async Task LoadTimeline()
        {
            State = PanelState.NeedRefresh;
            if (IsBusy)
            {
                return;
            }

            State = PanelState.Loading;
            Complaint requested = Complaint;
            WebResponse response = await TimeLineAPI.LoadTimeline(requested.Id);
            // The complaint changed during the request, so this response is dropped, Completed
            // clears the busy flag, and the load runs again for the current complaint.
            if (requested != Complaint)
            {
                State = PanelState.Completed;
                await LoadTimeline();
                return;
            }
            bool isCustomer = SessionManager.CurrentUser.Role == Role.Customer;
            if (response.IsSuccess)
            {
                // Reset only on success, so a failed request keeps the previous counts.
                ExpertiseReAssignedCount = 0;
                RSEAutoReAssignedCount = 0;
                StatusChanges = response.Data as List<StatusChange>;
                foreach (var entry in StatusChanges)
                {
                    // Non-customers see every entry; customers skip entries whose filtered action
                    // is in the blacklist.
                    if (!isCustomer || !TimeLineAPI.TIMELINE_CUSTOMER_BLACKLIST.Contains(entry.StatusActionFiltered))
                    {
                        if ("ExpertiseReassign".Equals(entry.StatusAction?.Split('\u1d25')[0]))
                        {
                            ExpertiseReAssignedCount += 1;
                        }
                        else if ("DistributorAutoReassign".Equals(entry.StatusAction?.Split('\u1d25')[0]))
                        {
                            RSEAutoReAssignedCount += 1;
                        }

                        AddChildren(entry);
                    }
                }
            }
            State = PanelState.Completed;
            LoadCompletedCallback?.Invoke(this, EventArgs.Empty);
        }

        public TimelinePanel()
        {
            InitializeComponent();
        }

        private void Reset()
        {
            ContentLayout.Children.Clear();
        }

        private void AddChildren(StatusChange entry)
        {
            ContentLayout.Children.Add(new TimelineCard(entry));
        }

        public bool IsExpertiseReAssignedMoreThanOnce()
        {
            // True for two or more expertise reassignments among the shown entries.
            return ExpertiseReAssignedCount > 1;
        }

        public bool IsAutoReAssigned()
        {
            return RSEAutoReAssignedCount > 0;
        }
    }
}
