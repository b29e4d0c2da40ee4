/*
 * Lets the user pick a distributor with the expertise for a given machine type, shown either as a
 * selectable list or as pins on a custom map view. When the page first appears it fetches the
 * experts from the distributor cache. If a position is known it sorts them by distance from it,
 * and it moves any preselected id to the front. It adds the map pins once and then fills the list.
 * Unless all distributors are requested or no position exists, the list keeps only those within a
 * proximity radius, which is doubled up to twice until someone is found. Choosing from the list, a
 * pin or a pin balloon pops the page and raises DistributorSelected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Dorbelia.Cache;
using Dorbelia.Model;
using Dorbelia.Utils;
using Dorbelia.Utils.Extensions;
using DorbeLia.Api;
using Dorbelia.UI;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Dorbelia.Translations;


namespace Dorbelia.Pages
{
    public partial class ASPMapPage : ContentPage
    {
        /// <summary>
        /// The setter switches the toolbar icon and text and which of the list and map is visible;
        /// switching to the map also re-focuses it on the selection and the stored span.
        /// </summary>
        public bool IsListMode
        {
            get { return _isListMode; }
            set
            {
                _isListMode = value;
                // The flag is stored before this guard, so a value set before the layout exists is
                // not lost.
                if (ViewModeToggle == null || ListLayout == null) return;
                if (_isListMode)
                {
                    ViewModeToggle.Icon = "map.png";
                    ViewModeToggle.Text = AppStrings.ViewAsMap;
                    ListLayout.IsVisible = true;
                    AspMapView.IsVisible = false;
                }
                else
                {
                    ViewModeToggle.Icon = "list.png";
                    ViewModeToggle.Text = AppStrings.ViewAsList;
                    ListLayout.IsVisible = false;
                    AspMapView.IsVisible = true;
                    FocusDistributorLocationInMap();
                }
            }
        }

        public event EventHandler DistributorSelected;
        private Position position;
        private LocationUtil.LOCATION_TYPE type;
        private MachineType MachineType;
        private Expertise Expertise;
        private readonly DistributorCache DistributorCache;
        private bool PinsLoaded;
        private bool _isListMode;
        private ToolbarItem ViewModeToggle;
        private ObservableCollection<Distributor> DistributorsList;
        private ObservableCollection<SeletableDistributorItem> DistributorsListSource;
        private SeletableDistributorItem SelectedDistributor;
        public string SelectedId;
        public int? SelectedDistributorId;
        private List<Distributor> Experts;
        private MapSpan span;
        /// <summary>
        /// The toolbar item is built before InitializeComponent and only added afterwards; setting
        /// IsListMode after both steps makes the page open in list view with the controls present.
        /// </summary>
        public ASPMapPage(Position position, LocationUtil.LOCATION_TYPE type, MachineType machineType, int? selectedId = null)
        {
            DistributorCache = DistributorCache.GetInstance();
            ToolbarItem viewModeToggle = new ToolbarItem();
            viewModeToggle.Icon = "map.png";
            viewModeToggle.Text = AppStrings.ViewAsMap;
            ViewModeToggle = viewModeToggle;
            InitializeComponent();
            this.position = position;
            this.type = type;
            MachineType = machineType;
            Expertise = Expertise.FindExpertise(MachineType);
            SelectedDistributorId = selectedId;
            ToolbarItems.Add(ViewModeToggle);
            DistributorListView.ItemTemplate = new DataTemplate(typeof(DistributorCell));
            IsListMode = true;
            ViewModeToggle.Command = new Command(() => { IsListMode = !IsListMode; });
            // A distributor cell's location icon sends its distributor id; the page then switches
            // to the map and highlights that id.
            MessagingCenter.Subscribe<Dorbelia.UI.DistributorCell, int>(this, "LocationIconClicked", (s,e) =>
            {
                IsListMode = false;
                AspMapView.SelectedId = e;
                AspMapView.Refresh();
                ListLayout.IsVisible = false;
                AspMapView.IsVisible = true;
            });
        }
        /// <summary>
        /// The span stays null until LoadDistributors sets it, so before loading this only
        /// refreshes the map. The timer callback returns false, so the 100 ms delayed MoveToRegion
        /// runs exactly once.
        /// </summary>
        private void FocusDistributorLocationInMap()
        {
            if (SelectedDistributor != null)
            {
                var distributorId = SelectedDistributor.Id;
                AspMapView.SelectedId = distributorId;
            }
            AspMapView.Refresh();
            if (span != null)
            {
                Device.StartTimer(TimeSpan.FromMilliseconds(100), () =>
                {
                    AspMapView.MoveToRegion(span);
                    return false;
                });
            }
        }
        /// <summary>
        /// Loading is skipped when experts are already held, so returning to this page does not
        /// fetch them again.
        /// </summary>
        protected  async override void OnAppearing()
        {
            base.OnAppearing();
            if (Experts == null || Experts.Count == 0)
            {
                await LoadDistributors();
            }
        }
        /// <summary>
        /// A distributor whose availability is unknown (null) gets the busy text appended to its
        /// name, which changes the shared object. Nothing happens unless a handler is attached;
        /// otherwise the page is popped and the handler receives the distributor.
        /// </summary>
        private void PickDistributor(Distributor distributor)
        {
            if (distributor.IsAvailable == null)
            {
                distributor.DistributorName += AppStrings.Busy;
            }
            if (DistributorSelected != null)
            {
                Navigation.PopAsync();
                DistributorEventArgs e = new DistributorEventArgs { distributor = distributor };
                DistributorSelected(this, e);

            }
        }

        /// <summary>
        /// Maps the selected list item back to its Distributor by Id within the currently shown
        /// list.
        /// </summary>
        private void OnSelectClicked(object sender, EventArgs e)
        {
            var distributor = DistributorsList.First(d => d.Id == SelectedDistributor.Id);
            PickDistributor(distributor);
        }

        /// <summary>
        /// Only one item carries IsSelected at a time. Clearing SelectedItem afterwards lets the
        /// same row be tapped again; the event that clearing raises has a null item and is ignored
        /// by the cast check.
        /// </summary>
        private void DistributorListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var selectableItem = DistributorListView.SelectedItem as SeletableDistributorItem;
            if (selectableItem != null)
            {
                if (SelectedDistributor != null)
                {
                    SelectedDistributor.IsSelected = false;
                }
                SelectedDistributor = selectableItem;
                SelectedDistributor.IsSelected = true;
                SelectButton.IsEnabled = SelectedDistributor != null;
            }
            DistributorListView.SelectedItem = null;
        }

        /// <summary>
        /// Experts are already held at this point, so this reuses them and shows every distributor
        /// without filtering.
        /// </summary>
        private async void OnClickMore(object sender, EventArgs e)
        {
            await LoadDistributors(true);
        }

        /// <summary>
        /// Fetches only when no experts are held, then orders them, places pins and chooses between
        /// the full list and the proximity-filtered list before rebuilding the list view.
        /// </summary>
        private async Task LoadDistributors(bool showAll = false)
        {
            var dialog = UIUtils.ShowProgressDialog(AppStrings.Fetching_ASPs);
            if (Experts == null || Experts.Count == 0)
            {
                List<Distributor> distributors =
                    await DistributorCache.FetchDistributors(Expertise, null, null);
                
                Experts = distributors;
            }
            // Without a position, no distances are computed and the experts keep the order the
            // cache returned.
            var hasPosition = position != LocationUtil.EMPTY_POSITION;
            if (hasPosition)
            {
                foreach (var distributor in Experts)
                {
                    distributor.ComputeDistance(position);
                }
                
                Experts = Experts.OrderBy(d => d.Distance)
                    .ToList();
            }
            // The preselected distributor goes to index 0, ahead of any nearer ones, so it leads
            // the list.
            if (SelectedDistributorId != null)
            {
                var selectedDistributor = Experts.FirstOrDefault(d => d.Id == SelectedDistributorId);
                if (selectedDistributor != null)
                {
                    Experts.Remove(selectedDistributor);
                    Experts.Insert(0, selectedDistributor);
                }
            }
            AddPinsToMap();
            if (showAll || !hasPosition)
            {
                ShowAllDistributors();
            }
            else
            {
                // For example, if the base radius is 5 and the nearest expert is 15 away, the
                // lookup tries 5, 10 and 20 and returns 20. The label then shows 20 and the map
                // radius is 20; with a base of 5 and a hit at 5, the label shows 5 but the map
                // radius is raised to 10.
                var proximityKm = LocationUtil.GetProximityKM(type);
                proximityKm = LookupInProximity(proximityKm);
                
                if (DistributorsList != null && DistributorsList.Count != 0)
                {
                    ProximityLabel.Text = String.Format(AppStrings.ProximityLabelText, proximityKm);
                    ProximityLabel.IsVisible = true;
                    MoreButton.IsVisible = true;
                    proximityKm = Math.Max(10, proximityKm);
                    span = MapSpan.FromCenterAndRadius(position,
                        Distance.FromKilometers(proximityKm));
                    AspMapView.MoveToRegion(span);
                }
                else
                {
                    // No expert lies even within the largest radius tried, so a 100 km span around
                    // the position is kept for map focusing and the full list is shown instead.
                    span = MapSpan.FromCenterAndRadius(position,
                        Distance.FromKilometers(100));
                    UIUtils.ShortToast(AppStrings.ToastNoPartnersFound);
                    ShowAllDistributors();
                }

            }
            RefreshListView();
            dialog.Dispose();
        }

        /// <summary>
        /// Copies every expert into a new list and hides the proximity label and More button, since
        /// the list is no longer filtered.
        /// </summary>
        private void ShowAllDistributors()
        {
            DistributorsList = new ObservableCollection<Distributor>();
            foreach (var expert in Experts)
            {
                DistributorsList.Add(expert);
            }
            ProximityLabel.IsVisible = false;
            MoreButton.IsVisible = false;
        }

        /// <summary>
        /// Carries the current selection's id over so the rebuilt items keep their mark.
        /// SelectedDistributor is then re-bound to the new item flagged as selected, or becomes
        /// null if that id is not in the list.
        /// </summary>
        private void RefreshListView()
        {
            if (DistributorsListSource == null)
            {
                DistributorsListSource = new ObservableCollection<SeletableDistributorItem>();
            }
            else
            {
                DistributorsListSource.Clear();
            }
            if (SelectedDistributor != null)
            {
                SelectedDistributorId = SelectedDistributor?.Id;
            }
            DistributorsListSource = ListUtils.ConvertToSelectableItem(DistributorsList, SelectedDistributorId);
            SelectedDistributor = DistributorsListSource.FirstOrDefault(d => d.IsSelected);
            DistributorListView.ItemsSource = DistributorsListSource;
        }
        /// <summary>
        /// Runs at most three passes with radii p, 2p and 4p, compared directly with each expert's
        /// Distance, and stops at the first non-empty result. It returns the last radius tried,
        /// even when every pass is empty. For example, p=5 finds nothing at 5 or 10 and finds three
        /// at 20, so it returns 20.
        /// </summary>
        private double LookupInProximity(double proximity)
        {
            if (DistributorsList == null)
            {
                DistributorsList = new ObservableCollection<Distributor>();
            }
            else
            {
                DistributorsList.Clear();
            }

            var counter = 0;
            do
            {
                counter++;
                if (counter > 1)
                {
                    proximity *= 2;
                }

                var expertsInProximity = Experts.Where(d => d.Distance <= proximity).ToList();
                if (expertsInProximity?.Count > 0)
                {
                    foreach (var distributor in expertsInProximity)
                    {
                        DistributorsList.Add(distributor);
                    }
                }
            } while (DistributorsList.Count == 0 && counter < 3);

            return proximity;
        }
        /// <summary>
        /// PinsLoaded keeps pins and the balloon handler from being added again when distributors
        /// are reloaded through More. Missing coordinates become 0,0, and any availability other
        /// than true gets the busy suffix in the label.
        /// </summary>
        private void AddPinsToMap()
        {
            if (Experts == null || Experts.Count == 0 || PinsLoaded)
            {
                return;
            }
            foreach (var distributor in Experts)
            {
                var loc = new Position(distributor.Latitude ?? 0, distributor.Longitude ?? 0);
                var pin = new Pin()
                {
                    Type = PinType.Place,
                    Position = loc,
                    Label = distributor.IsAvailable == true ? distributor.DistributorName : distributor.DistributorName + " "  + AppStrings.Busy,
                    Address = distributor.LocationName
                };

                // The id and availability passed here let the map view match pins against
                // SelectedId and style them.
                AspMapView.AddPin(pin, distributor.Id, distributor.IsAvailable);
                pin.Clicked += delegate (object sender, EventArgs args) {
                    PickDistributor(distributor);
                };
            }

            // Balloon clicks report a distributor id, which is looked up in the experts; an
            // unknown id is ignored.
            AspMapView.BaloonClickListener += (object sender, int distributorID) =>
            {
                var distributor = Experts.FirstOrDefault(d => d.Id == distributorID);
                if (distributor != null)
                {
                    PickDistributor(distributor);
                }
            };
            AspMapView.Refresh();
            PinsLoaded = true;
        }
    }
    
}
