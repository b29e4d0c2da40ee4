/*
 * Drives the app through its request lists, one AppSession per signed-in role, and checks which
 * seeded requests each list shows. It covers the home work queue for each role, history, search by
 * number, the browse screen and paging. Each test seeds its own customer and requests through
 * Seed, which is disposed at the end of the test. It then reads the screen items the app renders.
 * Shows and Id link a seeded JSON request to its rows on screen by its ComplaintID text. The
 * paging test changes BatchHelper's static window sizes and restores them in finally, because
 * other tests in the collection read the same statics.
 */
using System.Linq;
using System.Threading.Tasks;
using Dorbelia.Pages;
using Dorbelia.Tests.Support;
using Dorbelia.Translations;
using Newtonsoft.Json.Linq;
using SharePointREST.Client;
using Xunit;

namespace Dorbelia.Tests
{
    /// <summary>The request lists: home work queues, history, search by number, the RSE's browsing, and their paging.</summary>
    [Collection("SharePoint")]
    public class RequestListTests
    {
        /// <summary>
        /// The fixture shared by the "SharePoint" collection. It is handed to each AppSession so
        /// that the app talks to the same server the seeds were written to.
        /// </summary>
        readonly SharePointFixture sp;

        public RequestListTests(SharePointFixture sp)
        {
            this.sp = sp;
        }

        /// <summary>
        /// ComplaintID is the number the list rows display, so every match and tap below goes
        /// through this value.
        /// </summary>
        static string Id(JObject request) => (string)request["ComplaintID"];

        /// <summary>
        /// A substring match over row items on the current screen only, so it sees just the rows
        /// the list has loaded.
        /// </summary>
        static bool Shows(AppSession app, JObject request) => app.Screen.Items.Any(i => i.Kind == "row" && i.Text.Contains(Id(request)));

        /// <summary>
        /// Opens the navigation drawer and taps the row holding the entry text. Find asserts the
        /// row exists, so a missing menu entry fails the test here.
        /// </summary>
        static void OpenMenu(AppSession app, string entry)
        {
            app.Do("drawer");
            app.Tap(entry, "row");
        }

        [Fact]
        public void Customer_distributor_and_engineer_each_see_their_own_work_queue()
        {
            using (var seed = new Seed())
            {
                var mobile = seed.Customer(out int customer);
                var open = seed.Request(customer);
                // The status and assignee (role Service Engineer, id 1) are what separate this
                // request from the default one above in every queue checked below.
                var working = seed.Request(customer, "In Progress", "Service Engineer", 1);
                // Each role gets a new AppSession, so a sign-in from the previous block cannot
                // carry over.
                using (var app = new AppSession(sp))
                {
                    app.SignIn(mobile, Seed.Password);
                    Assert.True(Shows(app, open) && Shows(app, working));
                }
                using (var app = new AppSession(sp))
                {
                    app.SignIn("9000000002", "distributor1");
                    app.Tap("Unassigned", "tappable");
                    Assert.True(Shows(app, open) && !Shows(app, working));
                    // Shows has already proved the row is present, so FindIndex is not -1 here.
                    // The assign action is expected as the very next item after the row.
                    var row = app.Screen.Items.ToList().FindIndex(i => i.Text.Contains(Id(open)));
                    Assert.Contains("(Assign)", app.Screen.Items[row + 1].Text);
                    app.Tap("Active", "tappable");
                    Assert.True(Shows(app, working) && !Shows(app, open));
                }
                using (var app = new AppSession(sp))
                {
                    app.SignIn("9000000003", "engineer1");
                    Assert.True(Shows(app, working) && !Shows(app, open));
                }
            }
        }

        [Fact]
        public void RSE_dashboard_counts_escalated_requests_and_the_tile_lists_them_through_to_the_details()
        {
            using (var seed = new Seed())
            {
                seed.Customer(out int customer);
                // Posted directly rather than through seed.Request so that Escalated and the
                // distributor, RSE and region ids can be set.
                var escalated = seed.Post("Complaint", new
                {
                    CustomerIdId = customer, DistributorIDId = 1, RSEIDId = 1, RegionIDId = 1, CurrentStatus = "Assigned", AssignedToRole = "Distributor", AssignedToId = "1",
                    ServiceNature = "Warranty", ProductCategory = "Domestic (Residential)", Escalated = true, ContactPersonName = "Kiran Test"
                });
                using (var app = new AppSession(sp))
                {
                    app.SignIn("9000000004", "rse12345");
                    Assert.IsType<Pages.Mgmt.SummaryPage>(app.Screen.Page);
                    // The tile text carries its count before the first '|'. A tile reading "2|"
                    // plus the label parses to 2.
                    int count = int.Parse(app.Screen.Items.First(i => i.Text.Contains(AppStrings.EscalatedIssues)).Text.Split('|')[0]);
                    app.Tap(AppStrings.EscalatedIssues, "tappable");
                    Assert.IsType<XComplaintListPage>(app.Screen.Page);
                    // The list must hold exactly as many rows as the tile counted, so any other
                    // escalated requests on the server count on both sides.
                    Assert.Equal(count, app.Screen.Items.Count(i => i.Kind == "row"));
                    app.Tap(Id(escalated), "row");
                    Assert.IsType<ComplaintDetailsPage2>(app.Screen.Page);
                }
            }
        }

        [Fact]
        public void History_lists_resolved_and_closed_requests_and_only_closed_ones_for_the_RSE()
        {
            using (var seed = new Seed())
            {
                seed.Customer(out int customer);
                var resolved = seed.Request(customer, "Resolved", "Service Engineer", 1);
                var closed = seed.Request(customer, "Closed", "Service Engineer", 1);
                using (var app = new AppSession(sp))
                {
                    app.SignIn("9000000003", "engineer1");
                    OpenMenu(app, "History");
                    Assert.True(Shows(app, resolved) && Shows(app, closed));
                    app.Tap(Id(resolved), "row");
                    Assert.IsType<ComplaintDetailsPage2>(app.Screen.Page);
                }
                using (var app = new AppSession(sp))
                {
                    app.SignIn("9000000004", "rse12345");
                    OpenMenu(app, "History");
                    // The RSE's history keeps only closed requests, while the engineer above sees
                    // resolved ones as well.
                    Assert.True(Shows(app, closed) && !Shows(app, resolved));
                }
            }
        }

        [Fact]
        public void Customer_searches_a_request_by_part_of_its_number()
        {
            using (var seed = new Seed())
            {
                var mobile = seed.Customer(out int customer);
                var first = seed.Request(customer);
                var second = seed.Request(customer);
                using (var app = new AppSession(sp))
                {
                    app.SignIn(mobile, Seed.Password);
                    app.Do("toolbar Search");
                    // Three characters are below the search minimum, so pressing done must raise
                    // the MinimumSearch toast rather than search.
                    app.Type("[Request ID]", Id(second).Substring(0, 3));
                    Assert.Contains("[toast] " + AppStrings.MinimumSearch, app.Do("done " + app.Find("[Request ID]")));
                    // The number from its third character on is long enough to search with.
                    // Requiring the first request to be absent proves the list is filtered rather
                    // than listing everything.
                    app.Type("[Request ID]", Id(second).Substring(2));
                    app.Do("done " + app.Find("[Request ID]"));
                    Assert.True(Shows(app, second) && !Shows(app, first));
                }
            }
        }

        [Fact]
        public void RSE_browses_a_customer_and_a_service_partner_and_their_requests()
        {
            using (var seed = new Seed())
            {
                var mobile = seed.Customer(out int customer);
                var request = seed.Request(customer);
                using (var app = new AppSession(sp))
                {
                    app.SignIn("9000000004", "rse12345");
                    OpenMenu(app, "Browse");
                    // Two characters fall below the browse minimum, and the tap's screen output
                    // must carry the AlertMinCharacter toast.
                    app.Type("[Name, mobile number or email]", "ab");
                    Assert.Contains("[toast] " + AppStrings.AlertMinCharacter, app.Tap("Search", "button"));
                    app.Type("[Name, mobile number or email]", mobile);
                    app.Tap("Search", "button");
                    app.Tap(mobile, "row");
                    Assert.IsType<XComplaintListPage>(app.Screen.Page);
                    Assert.True(Shows(app, request));

                    // Two back steps return from the customer's request list to the browse form,
                    // where the search type radio can be switched.
                    app.Do("back");
                    app.Do("back");
                    app.Tap(AppStrings.Distributor, "radio");
                    app.Type("[Name, mobile number or email]", "Sree");
                    app.Tap("Search", "button");
                    // The same request must also appear under this distributor's list, so the
                    // seeded request has to belong to that distributor.
                    app.Tap("D1001", "row");
                    Assert.True(Shows(app, request));
                }
            }
        }

        [Fact]
        public async Task A_queue_walks_the_list_in_id_windows_past_empty_ones_and_loads_the_next_window_at_its_last_row()
        {
            // The static window settings are saved so the finally block can restore them for the
            // other tests.
            int size = BatchHelper.BATCH_SIZE, offset = BatchHelper.BATCH_OFFSET;
            using (var seed = new Seed())
            {
                var mobile = seed.Customer(out int customer);
                // Rows without a customer take up ids. The six fillers between older and newer
                // fill at least one whole 3-id window that holds none of this customer's requests,
                // which the queue has to step past.
                for (int i = 0; i < 3; i++)
                {
                    seed.Post("Complaint", new { ContactPersonName = "window filler" });
                }
                var older = seed.Request(customer);
                for (int i = 0; i < 6; i++)
                {
                    seed.Post("Complaint", new { ContactPersonName = "window filler" });
                }
                var newer = seed.Request(customer);
                BatchHelper.BATCH_SIZE = 3;
                BatchHelper.BATCH_OFFSET = 2;
                try
                {
                    // Forces BatchHelper to reread the list's last id so the windows cover the
                    // rows just posted.
                    await BatchHelper.GetLastId("Complaint", true);
                    using (var app = new AppSession(sp))
                    {
                        app.SignIn(mobile, Seed.Password);
                        // Lets the asynchronous queue load finish before rows are counted.
                        app.Do("wait");
                        var rows = app.Screen.Items.Where(i => i.Kind == "row").Select(i => i.Text).ToList();
                        // Exactly the two requests, oldest first; the fillers never show because
                        // they have no customer.
                        Assert.Equal(2, rows.Count);
                        Assert.Contains(Id(older), rows[0]);
                        Assert.Contains(Id(newer), rows[1]);
                    }
                }
                finally
                {
                    BatchHelper.BATCH_SIZE = size;
                    BatchHelper.BATCH_OFFSET = offset;
                }
            }
        }

        [Fact]
        public void A_reload_asked_for_before_the_home_page_opens_loads_its_queue_once()
        {
            using (var seed = new Seed())
            {
                var mobile = seed.Customer(out int customer);
                var request = seed.Request(customer);
                using (var app = new AppSession(sp))
                {
                    // Set before sign-in so the request exists before the home page opens.
                    // Assert.Single then catches a second load that would list the request twice.
                    ComplaintsListPage.ForceReload = true;
                    app.SignIn(mobile, Seed.Password);
                    app.Do("wait");
                    Assert.Single(app.Screen.Items, i => i.Kind == "row" && i.Text.Contains(Id(request)));
                }
            }
        }
    }
}
