using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Dorbelia.Api;
using Dorbelia.DetailPanel;
using Dorbelia.Model;
using Dorbelia.Pages;
using Dorbelia.Session;
using Dorbelia.Tests.Support;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Newtonsoft.Json.Linq;
using SharePointREST.Client;
using SharePointREST.Config;
using Xamarin.Forms;
using Xunit;

namespace Dorbelia.Tests
{
    /// <summary>Working a request from its details page: assign, reassign, forward, start, edit, address, segment, visit, hold.</summary>
    [Collection("SharePoint")]
    public class WorkingRequestTests
    {
        /// <summary>
        /// Fixture that gives each AppSession its server and root folder and can restore the
        /// service account through UseServiceAccount.
        /// </summary>
        readonly SharePointFixture sp;

        public WorkingRequestTests(SharePointFixture sp)
        {
            this.sp = sp;
        }

        /// <summary>
        /// Mobile and password pairs for Open; index 0 goes into the first login entry and index 1
        /// into the second.
        /// </summary>
        static readonly string[] Distributor = { "9000000002", "distributor1" }, Engineer = { "9000000003", "engineer1" }, RSE = { "9000000004", "rse12345" };

        /// <summary>A request of customer 1 in Mysuru with the given partner (RSE 1, region 1).</summary>
        static JObject Request(Seed seed, string status = "Assigned", string assignedTo = "Distributor", int? engineer = null, int distributor = 1) =>
            seed.Post("Complaint", new
            {
                CustomerIdId = 1, DistributorIDId = distributor, RSEIDId = 1, RegionIDId = 1, ServiceEngineerIdId = engineer, CurrentStatus = status,
                AssignedToRole = assignedTo, AssignedToId = (assignedTo == "Service Engineer" ? engineer : assignedTo == "Distributor" ? distributor : 1).ToString(),
                ServiceNature = "Warranty", ProductCategory = "Domestic (Residential)", ContactPersonName = "Asha Rao", ContactPersonMobileNumber = "9000000001",
                AddressLine1 = "3 Palace Road", City = "Mysuru", State = "Karnataka", Pincode = "570001", Latitude = 12.30, Longitude = 76.64
            });

        /// <summary>An active partner of RSE 1 in Mysuru.</summary>
        static int Partner(Seed seed, string name, params string[] expertise) =>
            (int)seed.Post("Distributors", new
            {
                DistributorName = name, ContactPersonFirstName = "Test", ContactPersonLastName = "Partner", ContactNumber = "8100000000", CountryName = "India",
                RSEIDId = 1, Is_Active = true, IsAvailable = true, Expertise = new { results = expertise }, Latitude = 12.30, Longitude = 76.64
            })["Id"];

        /// <summary>
        /// Reads the complaint again by list item Id, so checks see what the app saved and not the
        /// seeded copy.
        /// </summary>
        static JObject Row(JObject request) => Seed.Get("Complaint", "Id eq " + request["Id"]);

        /// <summary>The timeline entry the app logs in the background, once it is there.</summary>
        internal static JObject Logged(JObject request, string action)
        {
            // Polls up to 100 times and sleeps 50 ms after each pass, about five seconds in all,
            // because the app writes the entry in the background after the page has already
            // updated.
            for (int i = 0; i < 100; i++, Thread.Sleep(50))
            {
                var entry = Seed.All("status changes", "ComplaintItemIDId eq " + request["Id"]).FirstOrDefault(e => ((string)e["StatusAction"]).StartsWith(action));
                if (entry != null)
                {
                    return (JObject)entry;
                }
            }
            // The message names the action and the request's ComplaintID, so a missing entry can
            // be identified from the test output.
            throw new TimeoutException("no " + action + " logged for " + request["ComplaintID"]);
        }

        /// <summary>Signs in and opens the request from the home queue (tab) or, with no tab, through Search.</summary>
        AppSession Open(string[] user, JObject request, string tab = null)
        {
            // Every Open starts a new device folder and settings file, and the caller disposes the
            // session.
            var app = new AppSession(sp);
            app.SignIn(user[0], user[1]);
            // A null tab goes through Search. An empty tab taps the row on whatever screen follows
            // login. Any other text taps that tab first.
            if (tab == null)
            {
                app.Do("toolbar Search");
                app.Type("Request ID", (string)request["ComplaintID"]);
                // "done" on the Request ID field submits the search.
                app.Do("done " + app.Find("Request ID"));
            }
            else if (tab != "")
            {
                app.Tap(tab, "tappable");
            }
            // Rows are matched by the ComplaintID text, and the tap must land on the details page.
            app.Tap((string)request["ComplaintID"], "row");
            Assert.IsType<ComplaintDetailsPage2>(app.Screen.Page);
            return app;
        }

        /// <summary>Taps the first item after the one holding the anchor text whose text starts with the given text.</summary>
        static string TapAfter(AppSession app, string anchor, string text)
        {
            // Takes a snapshot of the screen items in order, so the index found below matches the
            // Skip.
            var items = app.Screen.Items.ToList();
            // If no item holds the anchor, FindIndex gives -1, Skip(0) keeps every item, and the
            // search covers the whole screen.
            var at = items.FindIndex(i => i.Text.Contains(anchor));
            return app.Do("tap " + items.Skip(at + 1).First(i => i.Text.StartsWith(text)).Number);
        }

        /// <summary>The app keeps a GPS fix for two minutes; a test that moves the phone asks afresh.</summary>
        static void ForgetLastFix() =>
            typeof(LocationUtil).GetField("LastSyncTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);

        /// <summary>
        /// A customer sees details, contacts and the timeline, but no segment and no Edit button.
        /// </summary>
        [Fact]
        public void Customer_sees_the_details_contact_people_and_timeline_of_their_request()
        {
            using (var seed = new Seed())
            {
                var request = Request(seed, "In Progress", "Service Engineer", 1);
                // A seeded SEStart entry so the timeline has a row to show as Action_SE_start.
                seed.Post("status changes", new { ComplaintItemIDId = (int)request["Id"], OldStatus = "Assigned", NewStatus = "In Progress", StatusAction = "SEStart", StatusUpdatedBy = "Service Engineer", UpdatedTime = DateTime.UtcNow });
                // The empty tab opens the request from the customer's home screen.
                using (var app = Open(new[] { "9000000001", "customer1" }, request, ""))
                {
                    foreach (var text in new[] { (string)request["ComplaintID"], AppStrings.InProgess, "3 Palace Road", "Manoj Shetty", "Ravi Kumar (Sree Pumps)", AppStrings.Action_SE_start })
                    {
                        app.Find(text, "label");
                    }
                    Assert.DoesNotContain(app.Screen.Items, i => i.Text == AppStrings.Segment || i.Kind == "button" && i.Text.Contains(AppStrings.Edit));
                }
            }
        }

        /// <summary>
        /// A request reassigned on the server after the list loaded is refused when tapped, and the
        /// app goes back to the list.
        /// </summary>
        [Fact]
        public async Task A_request_given_to_another_engineer_meanwhile_is_refused_and_the_details_close()
        {
            using (var seed = new Seed())
            {
                var request = Request(seed, "Assigned", "Service Engineer", 1);
                // Uses a plain session instead of Open, because the row has to be tapped after the
                // server-side change.
                using (var app = new AppSession(sp))
                {
                    app.SignIn(Engineer[0], Engineer[1]);
                    // Moves the request to engineer 2 after the list has shown it, so the row is
                    // still there to tap.
                    await SharePointClient.UpdateItem("Complaint", request["Id"].ToString(), "{\"ServiceEngineerIdId\":2}");
                    app.Tap((string)request["ComplaintID"], "row");
                    Assert.Equal(AppStrings.Error_Access, app.Screen.Dialog.Message);
                    app.Do("cancel");
                    Assert.IsType<ComplaintsListPage>(app.Screen.Page);
                }
            }
        }

        /// <summary>
        /// A distributor assigns its request to engineer Manoj Shetty, and the button then reads
        /// Reassign.
        /// </summary>
        [Fact]
        public void Distributor_assigns_a_request_to_a_service_engineer()
        {
            using (var seed = new Seed())
            {
                var request = Request(seed);
                using (var app = Open(Distributor, request, "Unassigned"))
                {
                    // The first Assign opens the assign page; the second Assign, on that page,
                    // confirms the chosen engineer.
                    app.Tap("(" + AppStrings.Assign + ")", "button");
                    Assert.IsType<AssignComplaintPage>(app.Screen.Page);
                    app.Tap("Manoj Shetty", "row");
                    app.Tap("(" + AppStrings.Assign + ")", "button");
                    Assert.Equal(AppStrings.ToastRequestAssigned, app.Screen.Dialog.Message);
                    app.Do("cancel");
                    app.Find("Manoj Shetty (SE)", "label");
                    app.Find("(" + AppStrings.Reassign + ")", "button");
                }
                var row = Row(request);
                // AssignedToId is stored as text ("1"), while ServiceEngineerIdId holds the
                // engineer as a number.
                Assert.Equal(("Assigned", "Service Engineer", "1", 1), ((string)row["CurrentStatus"], (string)row["AssignedToRole"], (string)row["AssignedToId"], (int)row["ServiceEngineerIdId"]));
                Logged(request, "DtAssign\u1D25Manoj Shetty\u1D25False");
            }
        }

        /// <summary>
        /// A distributor with no service engineers gets the NoSEFound message and no action buttons
        /// on the assign page.
        /// </summary>
        [Fact]
        public void A_distributor_without_engineers_is_told_there_is_none_to_assign()
        {
            using (var seed = new Seed())
            {
                // A distributor with ISSE false and no engineers, so the assign page has nobody to
                // list.
                int lone = (int)seed.Post("Distributors", new { DistributorName = "Lone Pumps", ContactPersonFirstName = "L", ContactPersonLastName = "P", MobileNumber = "9100000077", CountryName = "India",
                    Password = "d68783d0b8419392fb45f86a03c2dd0245525e7d", RSEIDId = 1, ISSE = false, Is_Active = true, IsAvailable = true })["Id"];
                var request = Request(seed, distributor: lone);
                // Signs in with this distributor's own mobile and "distributor1".
                using (var app = Open(new[] { "9100000077", "distributor1" }, request, "Unassigned"))
                {
                    app.Tap("(" + AppStrings.Assign + ")", "button");
                    app.Find(AppStrings.NoSEFound, "label");
                    Assert.DoesNotContain(app.Screen.Items, i => i.Kind == "button");
                }
            }
        }

        /// <summary>
        /// A request sent back to the RSE is given to another partner, which clears its engineer.
        /// </summary>
        [Fact]
        public void RSE_reassigns_a_request_sent_back_to_it_to_another_partner()
        {
            using (var seed = new Seed())
            {
                int partner = Partner(seed, "Kaveri Pumps", "Domestic (Residential)");
                // Not-Accepted and assigned to the RSE, with engineer 1 still set, so the clearing
                // below can be seen.
                var request = Request(seed, "Not-Accepted", "Regional Service Engineer", 1);
                using (var app = Open(RSE, request))
                {
                    app.Tap(AppStrings.Reassign, "button");
                    app.Tap("Kaveri Pumps", "row");
                    app.Tap(AppStrings.Assign, "button");
                    Assert.Equal(AppStrings.ToastRequestAssigned, app.Screen.Dialog.Message);
                    app.Do("cancel");
                    // After the RSE assigns, the app shows the management summary page, not the
                    // details page.
                    Assert.IsType<Pages.Mgmt.SummaryPage>(app.Screen.Page);
                }
                var row = Row(request);
                Assert.Equal(("Assigned", "Distributor", partner.ToString(), partner), ((string)row["CurrentStatus"], (string)row["AssignedToRole"], (string)row["AssignedToId"], (int)row["DistributorIDId"]));
                // Giving the request to a new partner removes the old partner's engineer.
                Assert.Equal(JTokenType.Null, row["ServiceEngineerIdId"].Type);
                Logged(request, "RSEAssign\u1D25Test Partner (Kaveri Pumps)");
            }
        }

        /// <summary>
        /// Forwarding with the Others reason needs typed text, which becomes the request's remarks.
        /// </summary>
        [Fact]
        public void Distributor_forwards_a_wrongly_assigned_request_to_the_RSE_with_a_reason_of_its_own()
        {
            using (var seed = new Seed())
            {
                var request = Request(seed);
                using (var app = Open(Distributor, request, "Unassigned"))
                {
                    app.Tap(AppStrings.Forward, "button");
                    app.Do("pick " + app.Find(AppStrings.CommentTemplate1, "picker") + " " + AppStrings.Others);
                    // With Others picked, Submit stays disabled until a description is typed.
                    app.Find("(Submit) (disabled)", "button");
                    app.Type(AppStrings.PlaceholderDescription, "Customer moved to Hassan");
                    app.Tap("Submit", "button");
                    Assert.Equal(AppStrings.AlertRequestForward, app.Screen.Dialog.Message);
                    app.Do("cancel");
                    app.Find(AppStrings.WronglyAssigned, "label");
                }
                var row = Row(request);
                // The request goes back to the RSE as Not-Accepted, with the typed reason stored
                // in UpdatedRemarks.
                Assert.Equal(("Not-Accepted", "Regional Service Engineer", "Customer moved to Hassan"), ((string)row["CurrentStatus"], (string)row["AssignedToRole"], (string)row["UpdatedRemarks"]));
                Logged(request, "DistFwd");
            }
        }

        /// <summary>
        /// Forwarding with CommentTemplate6 hands the request to another partner at once.
        /// </summary>
        [Fact]
        public void Distributor_has_a_request_reassigned_to_the_nearest_other_partner()
        {
            using (var seed = new Seed())
            {
                // The partner sits at the request's exact coordinates, so it is the nearest one
                // other than distributor 1.
                int partner = Partner(seed, "Kabini Pumps", "Domestic (Residential)");
                var request = Request(seed);
                using (var app = Open(Distributor, request, "Unassigned"))
                {
                    app.Tap(AppStrings.Forward, "button");
                    app.Do("pick " + app.Find(AppStrings.CommentTemplate1, "picker") + " " + AppStrings.CommentTemplate6);
                    app.Tap("Submit", "button");
                    Assert.Equal(AppStrings.AlertAutoReAssign, app.Screen.Dialog.Message);
                    app.Do("cancel");
                    // Once reassigned, the request no longer belongs to the distributor, so the
                    // app shows the access error next.
                    Assert.Equal(AppStrings.Error_Access, app.Screen.Dialog.Message);
                }
                var row = Row(request);
                Assert.Equal(("Assigned", "Distributor", partner), ((string)row["CurrentStatus"], (string)row["AssignedToRole"], (int)row["DistributorIDId"]));
                Logged(request, "DistributorAutoReassign\u1D25Test Partner (Kabini Pumps)");
            }
        }

        /// <summary>
        /// An engineer's Forward sits behind the more-options toggle and sends the request back to
        /// its distributor.
        /// </summary>
        [Fact]
        public void Engineer_forwards_a_request_back_to_the_distributor_from_the_more_options()
        {
            using (var seed = new Seed())
            {
                var request = Request(seed, "Assigned", "Service Engineer", 1);
                using (var app = Open(Engineer, request, ""))
                {
                    // Forward is not among the visible buttons until the options are toggled open.
                    Assert.DoesNotContain(app.Screen.Items, i => i.Text == "(" + AppStrings.Forward + ")");
                    app.Tap(AppStrings.ToggleShowOptions, "button");
                    app.Tap(AppStrings.Forward, "button");
                    var reasons = app.Screen.Items.First(i => i.Kind == "picker").Text;
                    // The two reasons the distributor's forward offers (templates 5 and 6) must
                    // not appear in the engineer's list.
                    Assert.False(reasons.Contains(AppStrings.CommentTemplate5) || reasons.Contains(AppStrings.CommentTemplate6), reasons);
                    app.Do("pick " + app.Find(AppStrings.CommentTemplate2, "picker") + " " + AppStrings.CommentTemplate2);
                    app.Tap("Submit", "button");
                    Assert.Equal(AppStrings.AlertRequestForward, app.Screen.Dialog.Message);
                    app.Do("cancel");
                    app.Do("back");
                    // After going back, the engineer's list no longer shows the forwarded request.
                    Assert.DoesNotContain(app.Screen.Items, i => i.Text.Contains((string)request["ComplaintID"]));
                }
                var row = Row(request);
                // The request becomes Wrongly Assigned and is assigned back to distributor 1.
                Assert.Equal(("Wrongly Assigned", "Distributor", "1"), ((string)row["CurrentStatus"], (string)row["AssignedToRole"], (string)row["AssignedToId"]));
                Logged(request, "SeFwd");
            }
        }

        /// <summary>
        /// Start moves an assigned request to In Progress and makes Mark My Visit available.
        /// </summary>
        [Fact]
        public void Engineer_starts_work_on_an_assigned_request()
        {
            using (var seed = new Seed())
            {
                var request = Request(seed, "Assigned", "Service Engineer", 1);
                using (var app = Open(Engineer, request, ""))
                {
                    Assert.Contains("[toast] " + AppStrings.Request_Progress, app.Tap(AppStrings.Start, "button"));
                    app.Find(AppStrings.InProgess, "label");
                    app.Find(AppStrings.MarkMyVisit, "button");
                }
                Assert.Equal("In Progress", (string)Row(request)["CurrentStatus"]);
                // The SEStart timeline entry records Assigned as the status before the start.
                Assert.Equal("Assigned", (string)Logged(request, "SEStart")["OldStatus"]);
            }
        }

        /// <summary>
        /// Changing the usage type to Others requires picking a partner again, and the RSE picks
        /// Sree Pumps.
        /// </summary>
        [Fact]
        public void RSE_changes_the_usage_type_and_picks_a_partner_with_that_expertise()
        {
            using (var seed = new Seed())
            {
                // The current partner has only the Domestic expertise, which the new usage type no
                // longer matches.
                int partner = Partner(seed, "Hemavathi Pumps", "Domestic (Residential)");
                var request = Request(seed, distributor: partner);
                using (var app = Open(RSE, request))
                {
                    app.Tap(AppStrings.Edit, "button");
                    Assert.IsType<ComplaintEditPage>(app.Screen.Page);
                    app.Do("pick " + app.Find("{1:Domestic (Residential)", "picker") + " Others");
                    // After the usage type changes, Submit stays disabled until a partner is
                    // chosen.
                    app.Find("(Submit) (disabled)", "button");
                    // Clears the cached fix so the app asks for the GPS position set next instead
                    // of reusing an older one.
                    ForgetLastFix();
                    app.Do("gps 12.9352,77.6245");
                    app.Tap("Modify", "button");
                    app.Tap("Sree Pumps", "row");
                    app.Tap("Select", "button");
                    app.Tap("Submit", "button");
                    Assert.IsType<ComplaintDetailsPage2>(app.Screen.Page);
                }
                var row = Row(request);
                // Sree Pumps is distributor 1, which the row now holds, with the RSE recorded as
                // UpdatedBy.
                Assert.Equal(("Others", 1, "1", "Distributor", "Regional Service Engineer"),
                    ((string)row["ProductCategory"], (int)row["DistributorIDId"], (string)row["AssignedToId"], (string)row["AssignedToRole"], (string)row["UpdatedBy"]));
                // The usage type change and the expertise reassignment are logged as two separate
                // entries.
                Logged(request, "UpdatedUsageType");
                Logged(request, "ExpertiseReassign\u1D25Sree Pumps");
            }
        }

        /// <summary>
        /// Saving the contact and address updates only those fields; the mobile and status stay the
        /// same.
        /// </summary>
        [Fact]
        public void Distributor_edits_the_requests_contact_and_address()
        {
            using (var seed = new Seed())
            {
                var request = Request(seed);
                using (var app = Open(Distributor, request, "Unassigned"))
                {
                    // Picks the Edit that follows the contact title, since other sections on the
                    // page have Edit buttons too.
                    TapAfter(app, AppStrings.Customer_Contact_Title, "(" + AppStrings.Edit + ")");
                    Assert.IsType<AddressEditPage>(app.Screen.Page);
                    app.Type("[Name]", "Asha R");
                    app.Type("[Address line 1]", "7 Palace Road");
                    app.Type("[Pin code]", "570004");
                    Assert.Contains("[toast] " + AppStrings.AlertAddressUpdated, app.Tap("Save", "button"));
                    app.Find("7 Palace Road", "label");
                }
                var row = Row(request);
                // The mobile number and the status keep their seeded values.
                Assert.Equal(("Asha R", "7 Palace Road", "570004", "9000000001", "Assigned"),
                    ((string)row["ContactPersonName"], (string)row["AddressLine1"], (string)row["Pincode"], (string)row["ContactPersonMobileNumber"], (string)row["CurrentStatus"]));
            }
        }

        /// <summary>
        /// With the partners unreachable, tapping the location still opens the map and the progress
        /// indicator ends.
        /// </summary>
        [Fact]
        public void The_requests_location_opens_on_the_map_when_the_partners_cannot_be_fetched()
        {
            using (var seed = new Seed())
            {
                var request = Request(seed);
                using (var app = Open(Distributor, request, "Unassigned"))
                {
                    // Points the client at a closed local port so the partner fetch fails.
                    Configuration.TenantUrl = "https://localhost:1";
                    try
                    {
                        // Taps the first item after the contact title whose text starts with "()".
                        TapAfter(app, AppStrings.Customer_Contact_Title, "()");
                    }
                    finally
                    {
                        // Restores the service account in finally, so later tests reach the server
                        // even if the tap throws.
                        sp.UseServiceAccount();
                    }
                    Assert.IsType<LocationPage>(app.Screen.Page);
                    Assert.DoesNotContain(app.Screen.Lines, l => l.StartsWith("[crash]"));
                    // The last progress line must be "done", so a failed fetch still stops the
                    // indicator.
                    Assert.Equal("[progress] done", app.Screen.Lines.Last(l => l.StartsWith("[progress]")));
                }
            }
        }

        /// <summary>
        /// The segment picker saves its choice, and Save is disabled again until the value changes.
        /// </summary>
        [Fact]
        public void Distributor_sets_the_segment_and_sees_it_kept()
        {
            using (var seed = new Seed())
            {
                var request = Request(seed);
                using (var app = Open(Distributor, request, "Unassigned"))
                {
                    // The picker whose text holds "{1:IND" is the segment picker, and CBS is
                    // chosen from it.
                    app.Do("pick " + app.Find("{1:IND", "picker") + " CBS");
                    // Taps the Save that follows the segment picker and expects the segment toast.
                    Assert.Contains("[toast] " + AppStrings.AlertSegmentUpdated, TapAfter(app, "{1:IND", "(Save)"));
                    Assert.Contains("] CBS {", app.Screen.Items.First(i => i.Text.Contains("{1:IND")).Text);
                    // With nothing changed since the save, Save is disabled again.
                    app.Find("(Save) (disabled)", "button");
                }
                // The segment is stored in the PODStatus column.
                Assert.Equal("CBS", (string)Row(request)["PODStatus"]);
            }
        }

        /// <summary>
        /// Marking a visit asks for location services while GPS is off, then stores the position
        /// and place once it is on.
        /// </summary>
        [Fact]
        public void Engineer_marks_the_visit_with_the_reverse_geocoded_place_once_the_GPS_is_on()
        {
            using (var seed = new Seed())
            {
                var request = Request(seed, "In Progress", "Service Engineer", 1);
                using (var app = Open(Engineer, request, ""))
                {
                    // Clears the cached fix so the app really checks the GPS state that follows.
                    ForgetLastFix();
                    app.Do("gps off");
                    app.Tap(AppStrings.MarkMyVisit, "button");
                    Assert.Equal(AppStrings.AlertLocationServicesAndroid, app.Screen.Dialog.Message);
                    app.Do("cancel");
                    app.Do("gps 12.9352,77.6245");
                    Assert.Contains("[toast] " + AppStrings.Successfull_MarkMyVisit, app.Tap(AppStrings.MarkMyVisit, "button"));
                }
                var row = Row(request);
                Assert.Equal(("12.9352", "77.6245", "Bengaluru", "In Progress"),
                    ((string)row["MyVisitLatitude"], (string)row["MyVisitLongitude"], (string)row["MyVisitArea"], (string)row["CurrentStatus"]));
                Logged(request, "SEVisit\u1D25Bengaluru");
            }
        }

        /// <summary>
        /// Holding for spare parts sets On Hold and the spares flag; UnHold returns the request to
        /// Assigned.
        /// </summary>
        [Fact]
        public void Distributor_holds_a_request_for_spare_parts_and_releases_it()
        {
            using (var seed = new Seed())
            {
                var request = Request(seed);
                using (var app = Open(Distributor, request, "Unassigned"))
                {
                    app.Tap(AppStrings.Hold, "button");
                    // Picks the "arranging spare parts" hold type, whose display name also labels
                    // the picker.
                    app.Do("pick " + app.Find(HoldType.HoldArrangingSpareParts.DisplayName, "picker") + " " + HoldType.HoldArrangingSpareParts.DisplayName);
                    // Submit stays disabled until a description is typed.
                    app.Find("(Submit) (disabled)", "button");
                    app.Type(AppStrings.PlaceholderDescription, "impeller");
                    app.Tap("Submit", "button");
                    Assert.Equal(AppStrings.AlertHoldRequestPlaced, app.Screen.Dialog.Message);
                    app.Do("cancel");
                    // The row is read while the app is still open, between the hold and the
                    // release.
                    var row = Row(request);
                    // UpdatedRemarks is the hold text, a newline, and the typed description, for
                    // example "…\nimpeller".
                    Assert.Equal(("On Hold", true, AppStrings.HoldArrangingSpareParts + "\nimpeller"), ((string)row["CurrentStatus"], (bool)row["OnHoldForSpares"], (string)row["UpdatedRemarks"]));
                    // While on hold, neither Hold nor Assign is offered.
                    Assert.DoesNotContain(app.Screen.Items, i => i.Text == "(" + AppStrings.Hold + ")" || i.Text == "(" + AppStrings.Assign + ")");
                    Assert.Contains("[toast] " + AppStrings.UpdateSuccess, app.Tap(AppStrings.UnHold, "button"));
                }
                var released = Row(request);
                // Releasing clears OnHoldForSpares and puts the status back to Assigned.
                Assert.Equal(("Assigned", false), ((string)released["CurrentStatus"], (bool)released["OnHoldForSpares"]));
                Logged(request, "DistUnhold");
            }
        }

        /// <summary>
        /// Walks the element tree depth-first and collects action texts in on-screen order. An
        /// invisible element adds nothing, and its children are skipped. An ActionLayout gives its
        /// ActionText, a ToggleActionLayout its Description and a Button its Text, without looking
        /// further inside. Any other element contributes the actions of its logical children.
        /// </summary>
        static IEnumerable<string> Actions(Element e) =>
            e is VisualElement v && !v.IsVisible ? Enumerable.Empty<string>()
            : e is ActionLayout a ? new[] { a.ActionText }
            : e is ToggleActionLayout t ? new[] { t.Description }
            : e is Button b ? new[] { b.Text }
            : ((IElementController)e).LogicalChildren.SelectMany(Actions);

        /// <summary>
        /// Each row gives the role, the ISSE flag, the status, the assignee, the engineer, the
        /// FOCStatus and the expected AppStrings property names in display order. For example, a
        /// pending FOC leaves a distributor only Resolve and Show, and an empty string means no
        /// actions at all.
        /// </summary>
        [Theory]
        [InlineData(Role.Customer, false, "Resolved", "Service Engineer", 1, null, "Rate")]
        [InlineData(Role.Customer, false, "Assigned", "Distributor", null, null, "")]
        [InlineData(Role.Distributor, false, "Assigned", "Distributor", null, null, "Assign Forward Hold")]
        [InlineData(Role.Distributor, false, "In Progress", "Service Engineer", 1, null, "Reassign Forward Request Resolve Hold Edit")]
        [InlineData(Role.Distributor, true, "Assigned", "Service Engineer", 1, null, "Start Reassign Forward Request Hold Edit")]
        [InlineData(Role.Distributor, true, "In Progress", "Service Engineer", 1, null, "Reassign Forward Request Resolve MarkMyVisit Hold Edit")]
        [InlineData(Role.Distributor, false, "On Hold", "Service Engineer", 1, null, "UnHold")]
        [InlineData(Role.Distributor, false, "In Progress", "Service Engineer", 1, "Pending", "Resolve Show")]
        [InlineData(Role.SE, false, "Assigned", "Service Engineer", 1, null, "Start Request ToggleShowOptions")]
        [InlineData(Role.SE, false, "In Progress", "Service Engineer", 1, null, "MarkMyVisit Resolve Request ToggleShowOptions")]
        [InlineData(Role.SE, false, "On Hold", "Service Engineer", 1, null, "UnHold")]
        [InlineData(Role.SE, false, "Confirmation", "Service Engineer", 1, null, "")]
        [InlineData(Role.RSE, false, "Not-Accepted", "Regional Service Engineer", null, null, "Reassign Close")]
        [InlineData(Role.RSE, false, "In Progress", "Service Engineer", 1, null, "Resolve Close")]
        [InlineData(Role.Management, false, "Assigned", "Distributor", null, null, "MarkAsImportantRequest Close")]
        [InlineData(Role.Management, false, "On Hold", "Distributor", null, null, "MarkAsImportantRequest")]
        public void The_action_panel_offers_each_role_the_actions_of_the_requests_status(Role role, bool isse, string status, string assignedTo, int? engineer, string foc, string expected)
        {
            // The session supplies the phone whose main thread builds the panel; no one signs in.
            using (var app = new AppSession(sp))
            {
                // SEID is "1" only when the user is also a service engineer, matching the
                // complaint's engineer 1.
                SessionManager.CurrentUser = new User { ID = "1", Role = role, FirstName = "T", ISSE = isse, SEID = isse ? "1" : null };
                var complaint = new Complaint { Id = 1, ComplaintID = "SR1", CurrentStatus = status, OldStatus = status, AssignedToRole = assignedTo, ServiceEngineerIdId = engineer, DistributorIDId = 1, RSEIDId = 1, FOCStatus = foc };
                // The panel is created and read on the phone's main thread, since it builds UI
                // elements.
                var offered = app.Phone.MainThread.Invoke(() => Actions(new ActionItemsPanel(null) { Complaint = complaint }).ToList());
                // Maps each name to the text of the AppStrings property with that name, for
                // example "UnHold" to AppStrings.UnHold. RemoveEmptyEntries turns "" into an empty
                // sequence.
                var names = expected.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(k => (string)typeof(AppStrings).GetProperty(k).GetValue(null));
                // Compares both the set of actions and their order.
                Assert.Equal(names, offered);
            }
        }
    }
}
