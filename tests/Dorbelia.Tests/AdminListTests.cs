/*
 * Tests the management screens: distributors managing their service engineers, the partner lists
 * of an RSE and a regional manager, product search, edit and create, and the mobile and email
 * availability checks. Rows posts list items through SharePointClient, reads back the first match
 * of an OData filter, deletes by id and opens a drawer entry. Each UI test signs into an
 * AppSession built on the shared SharePointFixture, drives it with text commands, then checks both
 * the screen and the stored row. Rows a test seeds are deleted in finally blocks, so a failed
 * assertion does not leave them behind for later tests in the same collection.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dorbelia.Pages.Mgmt;
using Dorbelia.Tests.Support;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Newtonsoft.Json.Linq;
using SharePointREST.Client;
using Xunit;

namespace Dorbelia.Tests
{
    /// <summary>Rows a test seeds in the SharePoint stand-in and reads back, and the drawer.</summary>
    static class Rows
    {
        /// <summary>
        /// Engineer stores this as every seeded engineer's Password, and the add-engineer test
        /// expects the same value in the row the app creates after "secret1" is typed into both
        /// password fields.
        /// </summary>
        public const string Secret1 = "00926622605a2d6b8fe6156abba59d26700f49f8";

        /// <summary>
        /// The anonymous object's property names become the item's field names, so they must match
        /// the list's columns. The entity names the metadata type: "ServiceEngineer" gives
        /// "SP.Data.ServiceEngineerListItem". The call blocks on Result, fails the test unless the
        /// status is 201 Created, and returns the Id parsed from the response body.
        /// </summary>
        public static int Post(string list, string entity, object fields)
        {
            var item = JObject.FromObject(fields);
            item["__metadata"] = new JObject { ["type"] = "SP.Data." + entity + "ListItem" };
            var res = SharePointClient.Post(list, item.ToString(), true).Result;
            Assert.Equal(HttpStatusCode.Created, res.StatusCode);
            return (int)JObject.Parse(res.Content.ReadAsStringAsync().Result)["Id"];
        }

        /// <summary>
        /// Takes the first element of the "value" array, or null when the filter matches nothing;
        /// the tests use the null to prove a refused save wrote no row. Text values in the filter
        /// need quotes, as in "Email eq 'x'", while numeric ids do not.
        /// </summary>
        public static JObject Get(string list, string filter) =>
            (JObject)JObject.Parse(SharePointClient.Get(list, filter).Result.Content.ReadAsStringAsync().Result)["value"].FirstOrDefault();

        /// <summary>
        /// Wait blocks until the delete completes, so cleanup has finished before the next test in
        /// the collection starts.
        /// </summary>
        public static void Delete(string list, int id) => SharePointClient.DeleteItem(list, id).Wait();

        /// <summary>
        /// Seeds an active, available engineer under distributor 1. The email is built from the
        /// mobile, so each distinct mobile also gives a distinct email.
        /// </summary>
        public static int Engineer(string first, string mobile) =>
            Post("Service Engineer", "ServiceEngineer", new
            {
                First_Name = first, LastName = "Test", MobileNumber = mobile, CountryName = "India", Password = Secret1, DistributorIDId = 1,
                Is_Active = true, IsAvailable = true, Email = mobile + "@example.com", City = "Bengaluru", State = "Karnataka"
            });

        /// <summary>
        /// The entry must be a drawer label that the signed-in role can see, or the tap has no row
        /// to hit.
        /// </summary>
        public static void Open(AppSession app, string entry)
        {
            app.Do("drawer");
            app.Tap(entry, "row");
        }
    }

    /// <summary>
    /// xUnit runs the tests of one collection one after another and shares one fixture among them,
    /// so seeded rows from different tests here never exist at the same moment.
    /// </summary>
    [Collection("SharePoint")]
    public class AdminListTests
    {
        /// <summary>
        /// The fixture that every AppSession in this class is built on.
        /// </summary>
        readonly SharePointFixture sp;

        public AdminListTests(SharePointFixture sp)
        {
            this.sp = sp;
        }

        [Fact]
        public void Distributor_finds_an_engineer_and_deactivates_them()
        {
            // The engineer is seeded before the try, so the finally block only ever deletes an id
            // that was actually created.
            int id = Rows.Engineer("Tarun", "9000000021");
            try
            {
                using (var app = new AppSession(sp))
                {
                    app.SignIn("9000000002", "distributor1");
                    Rows.Open(app, "My engineers");
                    app.Do("toolbar " + AppStrings.Search);
                    // Searching "tar" must hide every engineer whose row text lacks it; the next
                    // line checks that one other engineer has disappeared.
                    app.Type("[Search]", "tar");
                    Assert.DoesNotContain(app.Screen.Items, i => i.Text.Contains("Manoj"));
                    app.Tap("Deactivate", "button");
                    // Deactivation asks for confirmation first, and the dialog must carry the
                    // deactivate message before it is answered.
                    Assert.Equal(AppStrings.DeActivateSE_Message, app.Screen.Dialog.Message);
                    app.Do("answer yes");
                    // The check is made on both sides: the row leaves the screen list and the
                    // stored item's Is_Active becomes false.
                    Assert.DoesNotContain(app.Screen.Items, i => i.Text.Contains("Tarun"));
                    Assert.False((bool)Rows.Get("Service Engineer", "Id eq " + id)["Is_Active"]);
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the seeded engineer never outlives the
                // test.
                Rows.Delete("Service Engineer", id);
            }
        }

        [Fact]
        public void Distributor_adds_an_engineer_after_a_taken_number_is_refused()
        {
            using (var app = new AppSession(sp))
            {
                app.SignIn("9000000002", "distributor1");
                Rows.Open(app, "My engineers");
                app.Do("toolbar 2");
                // Find returns the item's number, and the pick command takes that number followed
                // by the value to choose.
                app.Do("pick " + app.Find("[State]") + " Karnataka");
                app.Do("pick " + app.Find("[City]") + " Mysuru");
                app.Type("[First name]", "Arun");
                app.Type("[Last name]", "Das");
                // This number counts as taken in the availability theory below, so the first save
                // must be refused.
                app.Type("[Mobile number]", "9000000001");
                app.Type("[Email]", "arun.das@example.com");
                // The retype field is filled while the password field is still empty, and the test
                // then expects the repeat-password error to be on screen.
                app.Type("[Retype password]", "secret1");
                app.Type("[Password]", "secret1");
                app.Find(AppStrings.Repeat_Password_Error);
                app.Tap("Create account", "button");
                Assert.Equal(string.Format(AppStrings.AlertMobileNumberAlreadyRegistered, "9000000001"), app.Screen.Dialog.Message);
                // A refused save must write nothing: no row exists with the new engineer's email.
                Assert.Null(Rows.Get("Service Engineer", "Email eq 'arun.das@example.com'"));
                app.Do("cancel");
                // Only the mobile changes; every other field keeps what was typed before the
                // refusal.
                app.Type("[Mobile number]", "9000000022");
                app.Tap("Create account", "button");
                Assert.Equal(AppStrings.AlertAccountCreated, app.Screen.Dialog.Message);
                app.Do("cancel");
                var row = Rows.Get("Service Engineer", "MobileNumber eq '9000000022'");
                try
                {
                    // Compares first name, owning distributor (distributor 1 is the one signed
                    // in), active flag and stored Password in a single tuple, so any mismatch
                    // shows all four values at once.
                    Assert.Equal(("Arun", 1, true, Rows.Secret1), ((string)row["First_Name"], (int)row["DistributorIDId"], (bool)row["Is_Active"], (string)row["Password"]));
                    // The new engineer must also appear in the list shown after the success
                    // dialog.
                    app.Find("9000000022");
                }
                finally
                {
                    Rows.Delete("Service Engineer", (int)row["Id"]);
                }
            }
        }

        /// <summary>
        /// Three numbers present in the shared seed data are reported as taken, and one unused
        /// number as free; the theory relies on those rows existing in the fixture's data.
        /// </summary>
        [Theory]
        [InlineData("9000000001", false)]
        [InlineData("9000000003", false)]
        [InlineData("9000000006", false)]
        [InlineData("9000000023", true)]
        public async Task A_mobile_number_is_free_only_when_no_customer_engineer_or_SAP_distributor_has_it(string mobile, bool free)
        {
            Assert.Equal(free, await AvailabilityChecker.IsAvailable(mobile));
        }

        /// <summary>
        /// IsEmailAvailable returns a VerificationStatus rather than a bool: NotVerified for an
        /// address already held, Verified for an unused one.
        /// </summary>
        [Theory]
        [InlineData("asha.rao@example.com", Api.VerificationStatus.NotVerified)]
        [InlineData("manoj.shetty@example.com", Api.VerificationStatus.NotVerified)]
        [InlineData("ganesh.traders@example.com", Api.VerificationStatus.NotVerified)]
        [InlineData("nobody.yet@example.com", Api.VerificationStatus.Verified)]
        public async Task An_email_is_free_only_when_no_customer_engineer_or_SAP_distributor_has_it(string email, Api.VerificationStatus status)
        {
            Assert.Equal(status, await AvailabilityChecker.IsEmailAvailable(email));
        }

        [Fact]
        public void RSE_sees_the_service_partners_assigned_to_them()
        {
            using (var app = new AppSession(sp))
            {
                app.SignIn("9000000004", "rse12345");
                Rows.Open(app, "Service partners");
                // A partner row reads "contact name (partner name) | contact number | partner
                // code", and the RSE must see that row for the partner assigned to them.
                Assert.Contains("Ravi Kumar (Sree Pumps) | 8000000002 | D1001", app.Screen.Items.Where(i => i.Kind == "row").Select(i => i.Text));
            }
        }

        [Fact]
        public void Regional_manager_sees_the_active_partners_of_every_RSE_of_the_region()
        {
            // Adds a second RSE in region 1, then two distributors tied to it through RSEIDId, one
            // active and one inactive.
            int rse = Rows.Post("RSE", "RSE", new { RSEName = "Second RSE", First_Name = "Second", LastName = "RSE", MobileNumber = "9000000031", CountryName = "India", RegionIDId = 1, Is_Active = true });
            int active = Rows.Post("Distributors", "Distributors", new { DistributorName = "Open Pumps", ContactPersonFirstName = "Om", ContactPersonLastName = "Test", ContactNumber = "8000000031", RSEIDId = rse, Is_Active = true });
            int inactive = Rows.Post("Distributors", "Distributors", new { DistributorName = "Shut Pumps", ContactPersonFirstName = "Sam", ContactPersonLastName = "Test", ContactNumber = "8000000032", RSEIDId = rse, Is_Active = false });
            try
            {
                using (var app = new AppSession(sp))
                {
                    app.SignIn("9000000008", "rsm12345");
                    Rows.Open(app, "Service partners");
                    var rows = app.Screen.Items.Where(i => i.Kind == "row").Select(i => i.Text).ToList();
                    // The regional manager must see the first RSE's partner and the new RSE's
                    // active partner, but not the inactive one.
                    Assert.Contains(rows, r => r.Contains("Sree Pumps"));
                    Assert.Contains(rows, r => r.Contains("Open Pumps"));
                    Assert.DoesNotContain(rows, r => r.Contains("Shut Pumps"));
                }
            }
            finally
            {
                // Deletes in reverse order of creation, so both distributors go before the RSE
                // they point to.
                Rows.Delete("Distributors", inactive);
                Rows.Delete("Distributors", active);
                Rows.Delete("RSE", rse);
            }
        }

        [Fact]
        public void RSE_searches_a_product_by_code_and_edits_it()
        {
            int id = Rows.Post("Products", "Products", new { Title = "Test Panel", ProductCode = "1900101", ProductName = "Test Control Panel" });
            try
            {
                using (var app = new AppSession(sp))
                {
                    app.SignIn("9000000004", "rse12345");
                    Rows.Open(app, "Products");
                    app.Do("toolbar Search");
                    // A three-character code is refused with the minimum-search toast; the
                    // four-character code below is accepted.
                    app.Type("[Product code]", "190");
                    // The "done" command submits the entry, which is what starts the search.
                    app.Do("done " + app.Find("[Product code]"));
                    Assert.Contains("[toast] " + AppStrings.MinimumSearch, app.Screen.Lines);
                    app.Type("[Product code]", "1900");
                    app.Do("done " + app.Find("[Product code]"));
                    app.Tap("1900101", "row");
                    app.Tap("Edit", "button");
                    // Type locates the entry by its current text and replaces that text with the
                    // new name.
                    app.Type("Test Control Panel", "Test Control Panel 2");
                    app.Tap("Update", "button");
                    // A successful update returns to the product list, which then shows the
                    // updated-details message.
                    Assert.IsType<ProductsListPage>(app.Screen.Page);
                    app.Find(AppStrings.ProductDetailsUpdated);
                    Assert.Equal("Test Control Panel 2", (string)Rows.Get("Products", "Id eq " + id)["ProductName"]);
                }
            }
            finally
            {
                Rows.Delete("Products", id);
            }
        }

        [Fact]
        public void A_new_product_needs_a_title_and_a_code_no_other_product_has()
        {
            using (var app = new AppSession(sp))
            {
                app.SignIn("9000000005", "manager1");
                Rows.Open(app, "Products");
                app.Do("toolbar Add");
                // Creating with an empty form must show the empty-title message.
                app.Tap("Create", "button");
                app.Find(AppStrings.ProductTitleEmptyMessage);
                // Fills the n-th entry on screen by position: 0 is the title, 1 the code and 2 the
                // name, matching the fields checked after the save.
                void Fill(int n, string text) => app.Do("type " + app.Screen.Items.Where(i => i.Kind == "entry").ElementAt(n).Number + " " + text);
                Fill(0, "Booster Panel");
                // This code already belongs to a product (the customer tests seed pumps of it), so
                // the save is refused and no row with the new name appears.
                Fill(1, "1100101");
                Fill(2, "Booster Control Panel");
                app.Tap("Create", "button");
                app.Find(AppStrings.ProductCodeAlreadyRegistered);
                Assert.Null(Rows.Get("Products", "ProductName eq 'Booster Control Panel'"));
                // Changing only the code to an unused one lets the same form save.
                Fill(1, "1900202");
                app.Tap("Create", "button");
                var row = Rows.Get("Products", "ProductCode eq '1900202'");
                try
                {
                    app.Find(AppStrings.ProductAdded);
                    Assert.Equal(("Booster Panel", "Booster Control Panel"), ((string)row["Title"], (string)row["ProductName"]));
                }
                finally
                {
                    Rows.Delete("Products", (int)row["Id"]);
                }
            }
        }
    }
}
