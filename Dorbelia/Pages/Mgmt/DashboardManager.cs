/*
 * Builds the home dashboard: it picks a set of summary tiles for the signed-in user's role, lays
 * them out two per row inside a caller-supplied StackLayout, and later refreshes them all
 * together. Each SummaryItem has an icon, a localized name and a filter string built from eq/ne/le
 * comparisons. Its Clicked handler opens a complaint list page for that same item. FillInTiles
 * must run before LoadAll, because LoadAll refreshes only the HomeTile instances that FillInTiles
 * recorded in Tiles. Tile sets are scoped by region for regional service managers, by user ID for
 * RSE users, and are unscoped for every other role.
 */
using Dorbelia.Api;
using Dorbelia.Config;
using Dorbelia.DetailPanel;
using Dorbelia.Res;
using Dorbelia.Session;
using Dorbelia.Translations;
using Dorbelia.ViewModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Dorbelia.Pages.Mgmt {
    public sealed class DashboardManager {
        /// <summary>
        /// Page whose Navigation stack receives every complaint list page opened from a tile.
        /// </summary>
        ContentPage Anchor;
        /// <summary>
        /// HomeTile views created by the most recent FillInTiles call; LoadAll refreshes exactly
        /// these.
        /// </summary>
        List<HomeTile> Tiles = new List<HomeTile>();

        /// <summary>
        /// Tiles per row; FillInTiles starts a new row whenever the index is a multiple of this
        /// value.
        /// </summary>
        readonly int ColumnSize = 2;

        public DashboardManager(ContentPage anchor) {
            this.Anchor = anchor;
        }

        /// <summary>
        /// Chooses the tile set from the session role. RSE gets nine user-scoped tiles and
        /// Regional_Service_Manager gets six region-scoped tiles. Any other role falls to the
        /// default branch and gets six tiles with no region or user filter.
        /// </summary>
        List<SummaryItem> GetSummaryItems() {
            var role = SessionManager.CurrentUser.Role;
            switch (role) {
                case Session.Role.RSE: return SetupRSETiles();
                case Session.Role.Regional_Service_Manager: return SetupRMTiles();
                default: return SetupManagementTiles();
            }
        }
        /// <summary>
        /// Every filter here starts with RegionIDId equal to the current user's RegionID, so the
        /// lists show only that region's complaints.
        /// </summary>
        List<SummaryItem> SetupRMTiles() {
            //! Tiles for RM Reports
            List<SummaryItem> tiles = new List<SummaryItem>();
            var user = SessionManager.CurrentUser;
            var regionID = user.RegionID;

            var Escalated = new SummaryItem() {
                Icon = "escalated.png",
                Name = AppStrings.EscalatedIssues,
                Query = $"RegionIDId eq {user.RegionID} and Escalated eq 1 and CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed' and {ComplaintQueries.DefaultQuery}"
            };
            // The anonymous delegate captures the local Escalated item, so the page receives the
            // same item, with its query, that the tile shows. PushAsync is not awaited, so the
            // handler returns before navigation finishes.
            Escalated.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(Escalated));
            };

            // The le comparison makes the threshold inclusive: with a threshold of 2, ratings of 2
            // and below match. Only Closed is excluded, so Resolved complaints with low ratings
            // still appear.
            var LowRated = new SummaryItem() {
                Icon = "rating.png",
                Name = AppStrings.LowRatings,
                Query = $"RegionIDId eq {user.RegionID} and ServiceEngineerRating le {DorbeliaConfiguration.LOW_RATING_THRESHOLD} and CurrentStatus ne 'Closed' and {ComplaintQueries.DefaultQuery}"
            };
            LowRated.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(LowRated));
            };

            // Built by concatenation rather than interpolation; the result has the same shape.
            // Complaints with a null or empty ComplaintID are excluded, and the three field roles
            // are matched with an or group.
            var query = "RegionIDId eq " + user.RegionID.ToString() + " and (AssignedToRole eq 'Distributor' or AssignedToRole eq 'Service Engineer' or AssignedToRole eq 'Regional Service Engineer') and CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed' and ComplaintID ne null and ComplaintID ne '' and " + ComplaintQueries.DefaultQuery;
            var MyRegionIssues = new SummaryItem {
                Icon = "assigned_distributor.png",
                Name = AppStrings.AssignedDistb,
                Query = query
            };
            MyRegionIssues.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(MyRegionIssues));
            };

            // Unlike the other tiles, this filter does not append ComplaintQueries.DefaultQuery,
            // so that shared clause does not narrow it.
            var FOCquery = $"RegionIDId eq {regionID} and FOCRequested eq 1 and CurrentStatus ne 'Closed' and CurrentStatus ne 'Resolved'";
            var FOCIssues = new SummaryItem() {
                Icon = "foc.png",
                Name = AppStrings.Tile_FOC_Requests,
                Query = FOCquery
            };
            FOCIssues.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(FOCIssues));
            };

            var SpareQuery = $"RegionIDId eq {regionID} and OnHoldForSpares eq 1 and CurrentStatus ne 'Closed' and CurrentStatus ne 'Resolved' and {ComplaintQueries.DefaultQuery}";
            var SpareRequests = new SummaryItem() {
                Icon = "parts_unavailable.png",
                Name = AppStrings.Tile_Spare_required,
                Query = SpareQuery
            };
            SpareRequests.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(SpareRequests));
            };

            var HighPriorityQuery = $"RegionIDId eq {regionID} and HighPriority eq 1 and CurrentStatus ne 'Closed' and CurrentStatus ne 'Resolved' and {ComplaintQueries.DefaultQuery}";
            var PriorityTile = new SummaryItem() {
                Icon = "highpriority.png",
                Name = AppStrings.Tile_High_priority,
                Query = HighPriorityQuery
            };
            PriorityTile.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(PriorityTile));
            };
            
            // Insertion order decides grid position. With two columns the rows are: MyRegionIssues
            // and LowRated, then Escalated and FOCIssues, then SpareRequests and PriorityTile.
            tiles.Add(MyRegionIssues);
            tiles.Add(LowRated);
            tiles.Add(Escalated);
            tiles.Add(FOCIssues);
            tiles.Add(SpareRequests);
            tiles.Add(PriorityTile);
            return tiles;
        }

        /// <summary>
        /// Every filter here is scoped by RSEIDId equal to the signed-in user's ID rather than by
        /// region.
        /// </summary>
        List<SummaryItem> SetupRSETiles() {
            //! Tiles for RSE Reports
            List<SummaryItem> tiles = new List<SummaryItem>();
            var user = SessionManager.CurrentUser;
            var role = user.Role;
            var userID = user.ID;

            // Matches complaints currently assigned to the Regional Service Engineer role for this
            // user, excluding Resolved and Closed ones.
            var SelfQuery = $"RSEIDId eq {userID} and AssignedToRole eq 'Regional Service Engineer' and CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed' and {ComplaintQueries.DefaultQuery}";
            var SelfAssign = new SummaryItem() {
                Icon = "assigned_self.png",
                Name = AppStrings.AssignedSelf,
                Query = SelfQuery
            };
            SelfAssign.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(SelfAssign));
            };

            var EscalatedQuery = $"RSEIDId eq {userID} and Escalated eq 1 and CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed' and {ComplaintQueries.DefaultQuery}";
            var Escalated = new SummaryItem() {
                Icon = "escalated.png",
                Name = AppStrings.EscalatedIssues,
                Query = EscalatedQuery
            };
            Escalated.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(Escalated));
            };

            var LowRatingQuery = $"RSEIDId eq {userID} and ServiceEngineerRating le {DorbeliaConfiguration.LOW_RATING_THRESHOLD} and CurrentStatus ne 'Closed' and {ComplaintQueries.DefaultQuery}";
            var LowRated = new SummaryItem() {
                Icon = "rating.png",
                Name = AppStrings.LowRatings,
                Query = LowRatingQuery
            };
            LowRated.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(LowRated));
            };

            // The filter is built in two steps: the role and status clause comes first, and the
            // user scope and DefaultQuery are wrapped around it on the next line. The Regional
            // Service Engineer role is left out here; those complaints match the SelfAssign filter
            // instead.
            var ExtQuery = "(AssignedToRole eq 'Distributor' or AssignedToRole eq 'Service Engineer') and CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed' and ComplaintID ne null and ComplaintID ne ''";
            ExtQuery = $"RSEIDId eq {userID} and {ExtQuery} and {ComplaintQueries.DefaultQuery}";
            var MyRegionIssues = new SummaryItem {
                Icon = "assigned_distributor.png",
                Name = AppStrings.AssignedDistb,
                Query = ExtQuery
            };
            MyRegionIssues.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(MyRegionIssues));
            };

            // As in the other tile sets, the FOC filter omits DefaultQuery.
            var FOCquery = $"RSEIDId eq {userID} and FOCRequested eq 1 and CurrentStatus ne 'Closed' and CurrentStatus ne 'Resolved'";
            var FOCIssues = new SummaryItem() {
                Icon = "foc.png",
                Name = AppStrings.Tile_FOC_Requests,
                Query = FOCquery
            };
            FOCIssues.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(FOCIssues));
            };

            var SpareQuery = $"RSEIDId eq {userID} and OnHoldForSpares eq 1 and CurrentStatus ne 'Closed' and CurrentStatus ne 'Resolved' and {ComplaintQueries.DefaultQuery}";
            var SpareRequests = new SummaryItem() {
                Icon = "parts_unavailable.png",
                Name = AppStrings.Tile_Spare_required,
                Query = SpareQuery
            };
            SpareRequests.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(SpareRequests));
            };

            var HighPriorityQuery = $"RSEIDId eq {userID} and HighPriority eq 1 and CurrentStatus ne 'Closed' and CurrentStatus ne 'Resolved' and {ComplaintQueries.DefaultQuery}";
            var PriorityTile = new SummaryItem() {
                Icon = "highpriority.png",
                Name = AppStrings.Tile_High_priority,
                Query = HighPriorityQuery
            };
            PriorityTile.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(PriorityTile));
            };


            // This is the only filter that selects Resolved complaints rather than excluding them.
            var ResolvedQuery = $"RSEIDId eq {userID} and CurrentStatus eq 'Resolved' and {ComplaintQueries.DefaultQuery}";
            var ResolvedTile = new SummaryItem() {
                Icon = "tile_resolved.png",
                Name = AppStrings.Tile_Resolved,
                Query = ResolvedQuery
            };
            ResolvedTile.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(ResolvedTile));
            };


            // Selects complaints that are not yet escalated but sit at a stage paired with a
            // level: level 1 while Assigned, or level 2 while In Progress. Resolved and Closed are
            // excluded, and DefaultQuery is not appended.
            var ToBeEscalatedQuery = $"RSEIDId eq {userID} and ((EscalationLevel eq 1 and CurrentStatus eq 'Assigned') or (EscalationLevel eq 2 and CurrentStatus eq 'In Progress')) and Escalated eq 0 and CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed'";
            var PotentialForEscalationTile = new SummaryItem()
            {
                Icon = "ic_potential_escalation.png",
                Name = AppStrings.Potential_For_Escalation,
                Query = ToBeEscalatedQuery
            };
            PotentialForEscalationTile.Clicked = delegate
            {
                Anchor.Navigation.PushAsync(new XComplaintListPage(PotentialForEscalationTile));
            };


            // There are nine tiles, so FillInTiles builds five rows and the last row holds only
            // PotentialForEscalationTile.
            tiles.Add(SelfAssign);
            tiles.Add(MyRegionIssues);
            tiles.Add(LowRated);
            tiles.Add(Escalated);
            tiles.Add(FOCIssues);
            tiles.Add(SpareRequests);
            tiles.Add(PriorityTile);
            tiles.Add(ResolvedTile);
            tiles.Add(PotentialForEscalationTile);
            return tiles;
        }


        /// <summary>
        /// Same tiles as the regional manager set but with no region or user clause, so each list
        /// covers all complaints that the filter and DefaultQuery allow.
        /// </summary>
        List<SummaryItem> SetupManagementTiles() {
            //! Tiles for Management Reports
            List<SummaryItem> tiles = new List<SummaryItem>();
            var user = SessionManager.CurrentUser;
            var role = user.Role;

            var EscalatedQuery = $"Escalated eq 1 and CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed' and {ComplaintQueries.DefaultQuery}";
            var Escalated = new SummaryItem() {
                Icon = "escalated.png",
                Name = AppStrings.EscalatedIssues,
                Query = EscalatedQuery
            };
            Escalated.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(Escalated));
            };

            var LowRatingQuery = $"ServiceEngineerRating le {DorbeliaConfiguration.LOW_RATING_THRESHOLD} and CurrentStatus ne 'Closed' and {ComplaintQueries.DefaultQuery}";
            var LowRated = new SummaryItem() {
                Icon = "rating.png",
                Name = AppStrings.LowRatings,
                Query = LowRatingQuery
            };
            LowRated.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(LowRated));
            };

            var ExtQuery = "(AssignedToRole eq 'Distributor' or AssignedToRole eq 'Service Engineer' or AssignedToRole eq 'Regional Service Engineer') and CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed' and ComplaintID ne null and ComplaintID ne '' and " + ComplaintQueries.DefaultQuery;
            var MyRegionIssues = new SummaryItem {
                Icon = "assigned_distributor.png",
                Name = AppStrings.AssignedDistb,
                Query = ExtQuery 
            };
            MyRegionIssues.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(MyRegionIssues));
            };

            // string.Format with no arguments and no braces returns the literal unchanged.
            var FOCquery = string.Format("FOCRequested eq 1 and CurrentStatus ne 'Closed' and CurrentStatus ne 'Resolved'");
            var FOCIssues = new SummaryItem() {
                Icon = "foc.png",
                Name = AppStrings.Tile_FOC_Requests,
                Query = FOCquery
            };
            FOCIssues.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(FOCIssues));
            };

            var SpareQuery = $"OnHoldForSpares eq 1 and CurrentStatus ne 'Closed' and CurrentStatus ne 'Resolved' and {ComplaintQueries.DefaultQuery}";
            var SpareRequests = new SummaryItem() {
                Icon = "parts_unavailable.png",
                Name = AppStrings.Tile_Spare_required,
                Query = SpareQuery
            };
            SpareRequests.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(SpareRequests));
            };

            var HighPriorityQuery = $"HighPriority eq 1 and CurrentStatus ne 'Closed' and CurrentStatus ne 'Resolved' and {ComplaintQueries.DefaultQuery}";
            var PriorityTile = new SummaryItem() {
                Icon = "highpriority.png",
                Name = AppStrings.Tile_High_priority,
                Query = HighPriorityQuery
            };
            PriorityTile.Clicked = delegate {
                Anchor.Navigation.PushAsync(new XComplaintListPage(PriorityTile));
            };

            // Same order, and therefore the same grid positions, as the regional manager set.
            tiles.Add(MyRegionIssues);
            tiles.Add(LowRated);
            tiles.Add(Escalated);
            tiles.Add(FOCIssues);
            tiles.Add(SpareRequests);
            tiles.Add(PriorityTile);
            return tiles;
        }

        /// <summary>
        /// Starts every tile's Refresh at once and then awaits them together, so the total wait is
        /// roughly the slowest refresh rather than the sum of all of them. If FillInTiles has not
        /// run, Tiles is empty and WhenAll completes at once. A failing refresh makes the awaited
        /// task fault, but only after the other refreshes have run to completion.
        /// </summary>
        public async Task LoadAll() {
            //! Load Home tiles Data.
            var tasks = new List<Task>();

            foreach(var tile in Tiles) {
                tasks.Add(tile.Refresh());
            }

            await Task.WhenAll(tasks);
        }

        public void FillInTiles(StackLayout root) {
            //! Add Home tiles
            Tiles.Clear();

            // Only Tiles is cleared above; rows and lines are appended after whatever children
            // root already holds.
            root.Margin = new Thickness(0, 10);
            var role = SessionManager.CurrentUser.Role;
            var currentSummaries = GetSummaryItems();

            StackLayout rowWrapper = null;
            // Trace for six items: row containers are created at indexes 0, 2 and 4. A horizontal
            // line is added before the rows at 2 and 4, giving three rows separated by two lines.
            for (int count = 0; count < currentSummaries.Count; count++) {
                if (count % ColumnSize == 0) {
                    // Skipping index 0 keeps a separator from appearing above the first row.
                    if (count != 0) {
                        var horizontalLine = new BoxView() {
                            Color = Color.White,
                            HeightRequest = 1d
                        };
                        root.Children.Add(horizontalLine);
                    }

                    // Each new row replaces rowWrapper, so the tiles that follow go into the
                    // newest row. rowWrapper is always assigned at index 0 before it is first
                    // read.
                    rowWrapper = new StackLayout() {
                        Orientation = StackOrientation.Horizontal,
                        Margin = new Thickness(10, 0),
                        HorizontalOptions = LayoutOptions.FillAndExpand
                    };
                    root.Children.Add(rowWrapper);
                }

                var si = currentSummaries[count];
                // Width and height both request Dimen.TileHeight, which asks for a square.
                // FillAndExpand still lets the tile widen to share the row's width. The tile takes
                // the same Clicked handler that the summary item was given.
                var tile = new HomeTile() {
                    Summary = si,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HeightRequest = Dimen.TileHeight,
                    WidthRequest = Dimen.TileHeight,
                    Clicked = si.Clicked
                };

                if(rowWrapper.Children.Count > 0) { //! This check will prevent a vertical line from being added at the beginning of every series.
                    // A one-unit-wide white BoxView acts as the vertical divider between
                    // neighbouring tiles in a row.
                    var vl = new BoxView() {
                        Color = Color.White,
                        WidthRequest = 1d
                    };
                    rowWrapper.Children.Add(vl);
                }

                rowWrapper.Children.Add(tile);
                // The tile is recorded here so that LoadAll can refresh it later; tiles not added
                // here would never load data.
                Tiles.Add(tile);
            }
        }
    }
}
