/*
 * Tests the customer's jobs and the distributor's handling of customer pumps and requests, all
 * through AppSession on the shared SharePointFixture. Seed creates a uniquely numbered customer
 * and that customer's pumps and requests, and records every row it posts. Rows that the app
 * creates during a test are added to the same record through Track, so disposing the Seed deletes
 * everything in reverse order of creation. The tests drive the screens with text commands and then
 * read the stored rows back with Seed.Get and Seed.All to check each field the app wrote. A few
 * tests use reflection to reset or read private location state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Dorbelia.Model;
using Dorbelia.Pages;
using Dorbelia.Tests.Support;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Dorbelia.Utils.Extensions;
using Newtonsoft.Json.Linq;
using SharePointREST.Client;
using Xamarin.Forms.Maps;
using Xunit;

namespace Dorbelia.Tests
{
    /// <summary>Rows the customer and request-list tests seed in the SharePoint stand-in, and remove again.</summary>
    sealed class Seed : IDisposable
    {
        /// <summary>
        /// Customer stores PasswordHash in the Password field, while the tests sign in by typing
        /// Password, so the two values must stay in step.
        /// </summary>
        public const string Password = "customer1", PasswordHash = "e246fa6dfa85541f85d8f12b30f6db588a625612";
        /// <summary>
        /// Static, so it keeps counting across Seed instances; two customers created within the
        /// same tick still get different mobiles.
        /// </summary>
        static int counter;
        /// <summary>
        /// Pairs of list name and item id, in creation order; Dispose walks them backwards.
        /// </summary>
        readonly List<Tuple<string, int>> created = new List<Tuple<string, int>>();

        /// <summary>
        /// The list name with its spaces removed forms the metadata type, so "Customer And
        /// Products" gives "SP.Data.CustomerAndProductsListItem". The new row's id is recorded for
        /// cleanup, and the whole parsed row is returned so callers can read Id, ComplaintID or
        /// ProductIdId.
        /// </summary>
        public JObject Post(string list, object fields)
        {
            var item = JObject.FromObject(fields);
            item["__metadata"] = new JObject { ["type"] = "SP.Data." + list.Replace(" ", "") + "ListItem" };
            var res = SharePointClient.Post(list, item.ToString(), true).Result;
            Assert.Equal(HttpStatusCode.Created, res.StatusCode);
            var row = JObject.Parse(res.Content.ReadAsStringAsync().Result);
            created.Add(Tuple.Create(list, (int)row["Id"]));
            return row;
        }

        /// <summary>
        /// Returns the "value" array for the filter, which is empty when nothing matches.
        /// </summary>
        public static JArray All(string list, string filter) =>
            (JArray)JObject.Parse(SharePointClient.Get(list, filter).Result.Content.ReadAsStringAsync().Result)["value"];

        /// <summary>
        /// The first match, or null when there is none.
        /// </summary>
        public static JObject Get(string list, string filter) => (JObject)All(list, filter).FirstOrDefault();

        /// <summary>A customer of their own, living in Koramangala; returns the mobile number.</summary>
        public string Customer(out int id)
        {
            // Builds a ten-digit number from "97", the last six digits of the tick count and two
            // digits of the counter. Ticks ending in 123456 with the counter at 3 give 9712345603.
            var mobile = "97" + (DateTime.UtcNow.Ticks % 1000000).ToString("D6") + (++counter % 100).ToString("D2");
            // The customer is created with a saved latitude and longitude; the default-position
            // test clears these again.
            id = (int)Post("Customer", new
            {
                First_Name = "Kiran", LastName = "Test", MobileNumber = mobile, CountryName = "India", Password = PasswordHash,
                Email = mobile + "@example.com", AddressLine1 = "5 Hosur Road", AddressLine2 = "Koramangala", City = "Bengaluru", State = "Karnataka",
                Pincode = "560034", Latitude = 12.9352, Longitude = 77.6245, Is_Active = true
            })["Id"];
            // The mobile is returned because the tests sign in with it, while the id comes back
            // through the out parameter.
            return mobile;
        }

        public JObject Pump(int customer, string code, string number, double latitude = 0, double longitude = 0, int? seller = null)
        {
            // The product is found by its code; its Id and Title fill the pump's product fields.
            var product = Get("Products", "ProductCode eq '" + code + "'");
            // The latitude and longitude default to 0. The invoice number is derived from the
            // identification number, so "OW-7" gets "INV-OW-7". A seller, when given, fills
            // PurchasedFromServicePartnerIDId.
            return Post("Customer And Products", new
            {
                CustomerIdId = customer, ProductIdId = (int)product["Id"], ProductName = (string)product["Title"], IdentificationType = "Serial No",
                IdentificationNumber = number, InvoiceNo = "INV-" + number, Latitude = latitude, Longitude = longitude, PurchasedFromServicePartnerIDId = seller
            });
        }

        /// <summary>A request of the customer with Sree Pumps (distributor 1, RSE 1); the site numbers it.</summary>
        public JObject Request(int customer, string status = "Assigned", string assignedTo = "Distributor", int? engineer = null, int? escalationLevel = null, JObject pump = null) =>
            Post("Complaint", new
            {
                CustomerIdId = customer, CustomerAndProductIdId = (int?)pump?["Id"], ProductIdId = (int?)pump?["ProductIdId"], DistributorIDId = 1, RSEIDId = 1, RegionIDId = 1, ServiceEngineerIdId = engineer, CurrentStatus = status,
                AssignedToRole = assignedTo, AssignedToId = "1", ServiceNature = "Warranty", ProductCategory = "Domestic (Residential)",
                EscalationLevel = escalationLevel, Escalated = false, ContactPersonName = "Kiran Test", City = "Bengaluru"
            });

        /// <summary>
        /// Records a row that the app created, so that Dispose removes it along with the seeded
        /// rows.
        /// </summary>
        public void Track(string list, int id) => created.Add(Tuple.Create(list, id));

        /// <summary>
        /// Deletes newest first, so requests and pumps go before the customer they reference; Wait
        /// blocks until each delete has completed.
        /// </summary>
        public void Dispose()
        {
            foreach (var row in Enumerable.Reverse(created))
            {
                SharePointClient.DeleteItem(row.Item1, row.Item2).Wait();
            }
        }
    }

    /// <summary>The customer's jobs: raise a request, choose its partner on the map, pumps, AMC, escalation.</summary>
    [Collection("SharePoint")]
    public class CustomerJobTests
    {
        /// <summary>
        /// The fixture every AppSession here is built on; its Root folder also holds the photo
        /// file.
        /// </summary>
        readonly SharePointFixture sp;

        public CustomerJobTests(SharePointFixture sp)
        {
            this.sp = sp;
        }

        /// <summary>
        /// Opens the drawer and taps the entry's row; the entry must be a label the signed-in role
        /// can see.
        /// </summary>
        static void OpenMenu(AppSession app, string entry)
        {
            app.Do("drawer");
            app.Tap(entry, "row");
        }

        /// <summary>
        /// Base64 text that is turned into bytes and written to pump.jpg for the photo prompt.
        /// </summary>
        const string TinyJpeg = "/9j/2wBDAAEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQH/wAALCAABAAEBAREA/8QAFAABAAAAAAAAAAAAAAAAAAAAAP/EABQQAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQEAAD8AP//Z";

        /// <summary>Taps the first item of the kind that follows the item holding the anchor text.</summary>
        static string TapAfter(AppSession app, string anchor, string kind)
        {
            // Takes a snapshot of the items so that FindIndex and Skip index the same list. When
            // the anchor is missing, FindIndex gives -1 and Skip(0) searches from the top. First
            // throws when no item of the kind follows. Returns the output of the Do command.
            var items = app.Screen.Items.ToList();
            var at = items.FindIndex(i => i.Text.Contains(anchor));
            return app.Do("tap " + items.Skip(at + 1).First(i => i.Kind == kind).Number);
        }

        /// <summary>The app keeps a GPS fix for two minutes; a test that moves the phone asks afresh.</summary>
        static void ForgetLastFix() =>
            typeof(LocationUtil).GetField("LastSyncTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);

        [Fact]
        public void Customer_raises_a_request_with_the_partner_chosen_on_the_map()
        {
            using (var seed = new Seed())
            {
                var mobile = seed.Customer(out int customer);
                using (var app = new AppSession(sp))
                {
                    app.SignIn(mobile, Seed.Password);
                    app.Do("toolbar Create");
                    // Creating a request before a partner is chosen must raise the
                    // select-distributor dialog.
                    app.Tap("Create request", "button");
                    Assert.Equal(AppStrings.SelectDistributor, app.Screen.Dialog.Message);
                    app.Do("cancel");

                    // The location image opens the partner map, and a partner is chosen from its
                    // list.
                    app.Tap("btn_location_normal.png");
                    Assert.IsType<ASPMapPage>(app.Screen.Page);
                    app.Tap("Sree Pumps", "row");
                    app.Tap("Select", "button");
                    // Pickers are found by the value they currently show: the one showing "Out of
                    // Warranty" is switched to "Warranty".
                    app.Do("pick " + app.Find("Out of Warranty", "picker") + " Warranty");
                    app.Do("pick " + app.Find("Motor Problem", "picker") + " Motor Problem");
                    app.Type("Describe the problem", "Motor trips after ten minutes");
                    app.Tap("Create request", "button");
                    // Only the start of the message is fixed, so StartsWith is used; "no" declines
                    // the follow-up question.
                    Assert.StartsWith(AppStrings.ResponseRequestCreated, app.Screen.Dialog.Message);
                    app.Do("answer no");

                    var request = Seed.Get("Complaint", "CustomerIdId eq " + customer);
                    // The app created this request, so it is tracked for cleanup.
                    seed.Track("Complaint", (int)request["Id"]);
                    // The description is stored as "problem - text", as in "Motor Problem - Motor
                    // trips after ten minutes", and the request is assigned to the chosen
                    // partner's distributor, RSE and region.
                    Assert.Equal(new object[] { 1, 1, 1, "Warranty", "Assigned", "Distributor", "Motor Problem - Motor trips after ten minutes" },
                        new object[] { (int)request["DistributorIDId"], (int)request["RSEIDId"], (int)request["RegionIDId"], (string)request["ServiceNature"],
                            (string)request["CurrentStatus"], (string)request["AssignedToRole"], (string)request["ComplaintDescription"] });
                    // Raising the request also writes a status-change row whose NewStatus is
                    // "Assigned".
                    Assert.Equal("Assigned", (string)Seed.Get("status changes", "ComplaintItemIDId eq " + request["Id"])["NewStatus"]);
                    Assert.IsType<ComplaintsListPage>(app.Screen.Page);
                    app.Find((string)request["ComplaintID"], "row");
                }
            }
        }

        [Fact]
        public void Without_a_fix_a_saved_location_or_a_known_city_the_partner_map_opens_at_the_default_position()
        {
            using (var seed = new Seed())
            {
                var mobile = seed.Customer(out int customer);
                // Removes the saved coordinates and sets a city the app does not place, so only
                // the default position is left.
                var unplaced = new JObject { ["__metadata"] = new JObject { ["type"] = "SP.Data.CustomerListItem" }, ["Latitude"] = null, ["Longitude"] = null, ["City"] = "Shillong" };
                Assert.True(SharePointClient.UpdateItem("Customer", customer.ToString(), unplaced.ToString()).Result.IsSuccessStatusCode);
                using (var app = new AppSession(sp))
                {
                    app.SignIn(mobile, Seed.Password);
                    // With the GPS off, the map cannot centre on a current fix either.
                    app.Do("gps off");
                    app.Do("toolbar Create");
                    app.Tap("btn_location_normal.png");
                    var map = Assert.IsType<ASPMapPage>(app.Screen.Page);
                    // Reads the map page's private position field by reflection and compares its
                    // coordinates with LocationUtil.DEFAULT_POSITION.
                    var at = (Position)typeof(ASPMapPage).GetField("position", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(map);
                    Assert.Equal((LocationUtil.DEFAULT_POSITION.Latitude, LocationUtil.DEFAULT_POSITION.Longitude), (at.Latitude, at.Longitude));
                }
            }
        }

        [Fact]
        public void Customer_picks_a_green_partner_pin_on_the_map_through_its_info_window()
        {
            using (var seed = new Seed())
            {
                var mobile = seed.Customer(out int customer);
                // Places the pump at the customer's own coordinates.
                seed.Pump(customer, "1100101", "MAP-1", 12.9352, 77.6245);
                using (var app = new AppSession(sp))
                {
                    app.SignIn(mobile, Seed.Password);
                    OpenMenu(app, "My pumps");
                    TapAfter(app, "MAP-1", "image");
                    // Tap returns the output lines; near the partner, the proximity label shows
                    // the first radius, 20.
                    Assert.Contains(string.Format(AppStrings.ProximityLabelText, 20), app.Tap("btn_location_normal.png"));
                    app.Do("toolbar View as map");
                    // The marker text gives the partner name, the pin colour and the pin's
                    // coordinates; tapping through the info window of the green pin selects that
                    // partner.
                    app.Tap("Sree Pumps (green) @12.9716,77.5946", "marker");

                    // Choosing the partner opens the request form with the partner's contact shown
                    // as a label.
                    Assert.IsType<CreateComplaintScreen>(app.Screen.Page);
                    app.Find("Ravi Kumar (Sree Pumps)", "label");
                }
            }
        }

        [Fact]
        public void Customer_lists_and_searches_their_pumps_and_starts_a_request_from_one()
        {
            using (var seed = new Seed())
            {
                var mobile = seed.Customer(out int customer);
                seed.Pump(customer, "1100101", "OW-7");
                seed.Pump(customer, "1300410", "PB-3");
                using (var app = new AppSession(sp))
                {
                    app.SignIn(mobile, Seed.Password);
                    OpenMenu(app, "My pumps");
                    app.Find("OW-7", "row");
                    app.Type("[Search]", "P");
                    // A one-character search is refused with a toast.
                    Assert.Contains("[toast] " + AppStrings.MinModelSearch, app.Do("done " + app.Find("[Search]")));
                    app.Type("[Search]", "PB-3");
                    app.Do("done " + app.Find("[Search]"));
                    // Searching "PB-3" must hide the other pump.
                    Assert.DoesNotContain(app.Screen.Items, i => i.Text.Contains("OW-7"));

                    // The image in a pump's row starts a request for that pump, and the form shows
                    // its identification number.
                    TapAfter(app, "PB-3", "image");
                    Assert.IsType<CreateComplaintScreen>(app.Screen.Page);
                    app.Find("PB-3", "label");
                }
            }
        }

        [Fact]
        public void Customer_adds_a_pump_with_a_geotagged_photo_invoice_and_serial_number()
        {
            using (var seed = new Seed())
            {
                var mobile = seed.Customer(out int customer);
                using (var app = new AppSession(sp))
                {
                    app.SignIn(mobile, Seed.Password);
                    OpenMenu(app, "My pumps");
                    app.Do("toolbar Create");
                    // Sets the GPS to a new position and clears the cached fix, so the geotag is
                    // taken from this position.
                    app.Do("gps 12.9400,77.6300");
                    ForgetLastFix();
                    app.Tap("Take a photo");
                    // Taking a photo asks for a file through a prompt dialog, and the answer is
                    // the path of the written file.
                    Assert.Equal("prompt", app.Screen.Dialog.Kind);
                    var photo = System.IO.Path.Combine(sp.Root, "pump.jpg");
                    System.IO.File.WriteAllBytes(photo, Convert.FromBase64String(TinyJpeg));
                    app.Do("answer " + photo);
                    app.Tap("ic_search_blue.png");
                    app.Tap("1100215", "row");
                    app.Tap("Select", "button");
                    // The identification-type picker starts at "Part No" and is switched to
                    // "Serial No".
                    app.Do("pick " + app.Find("Part No", "picker") + " Serial No");
                    app.Type("[Identification number]", "BW-1500");
                    app.Type("[Invoice number]", "INV-88");
                    app.Tap("Save", "button");
                    Assert.Equal(AppStrings.PumpSucess, app.Screen.Dialog.Message);
                    app.Do("cancel");

                    // The app created this pump, so it is tracked; the fields read back must match
                    // what was typed and the chosen product code.
                    var pump = Seed.Get("Customer And Products", "CustomerIdId eq " + customer);
                    seed.Track("Customer And Products", (int)pump["Id"]);
                    Assert.Equal(new object[] { "Serial No", "BW-1500", "INV-88", "1100215" },
                        new object[] { (string)pump["IdentificationType"], (string)pump["IdentificationNumber"], (string)pump["InvoiceNo"],
                            (string)Seed.Get("Products", "Id eq " + pump["ProductIdId"])["ProductCode"] });
                    // Coordinates are compared to three decimal places: 12.9400 and 77.6300 from
                    // the GPS command must come back as 12.94 and 77.63.
                    Assert.Equal(12.94, (double)pump["Latitude"], 3);
                    Assert.Equal(77.63, (double)pump["Longitude"], 3);
                    // The photo upload is confirmed through the ProductImages path stored on the
                    // pump.
                    Assert.Contains("/Lists/ProductImages/", (string)pump["ImagePath"]);
                    Assert.IsType<MyPumpsPage>(app.Screen.Page);
                    app.Find("BW-1500", "row");
                    // Turns the GPS off again before the session ends.
                    app.Do("gps off");
                }
            }
        }

        [Fact]
        public void Customer_requests_an_AMC_for_a_product_with_a_positive_quantity()
        {
            using (var seed = new Seed())
            {
                var mobile = seed.Customer(out int customer);
                using (var app = new AppSession(sp))
                {
                    app.SignIn(mobile, Seed.Password);
                    OpenMenu(app, "AMC requests");
                    app.Do("toolbar Add AMC Request");
                    // Saving without a product is refused with a toast.
                    Assert.Contains("[toast] Please select the product", app.Tap("Save", "button"));
                    app.Tap("ic_search_blue.png");
                    app.Tap("1300410", "row");
                    app.Tap("Select", "button");
                    // The quantity entry is the item right after the "Quantity" label, hence Find
                    // plus one; a quantity of 0 is refused.
                    app.Do("type " + (app.Find("Quantity") + 1) + " 0");
                    Assert.Contains("[toast] Please enter quantity", app.Tap("Save", "button"));
                    app.Do("type " + (app.Find("Quantity") + 1) + " 2");
                    app.Do("type " + (app.Find("Description") + 1) + " Yearly service");
                    Assert.Contains("[toast] Done", app.Tap("Save", "button"));

                    // The app created this AMC row, so it is tracked. The row must hold quantity
                    // 2, the chosen product and the description, and the customer must be flagged
                    // AMC-active.
                    var amc = Seed.Get("AMC", "CustomerIdId eq " + customer);
                    seed.Track("AMC", (int)amc["Id"]);
                    Assert.Equal(2, (int)amc["Quantity"]);
                    Assert.Equal("1300410", (string)Seed.Get("Products", "Id eq " + amc["ProductIdId"])["ProductCode"]);
                    Assert.Equal("Yearly service", (string)amc["Description"]);
                    Assert.True((bool)Seed.Get("Customer", "Id eq " + customer)["IsAMCActive"]);
                    Assert.IsType<AMCRequestListPage>(app.Screen.Page);
                    app.Find("Yearly service", "row");
                }
            }
        }

        [Fact]
        public void Customer_escalates_an_assigned_request_once_it_reaches_level_one()
        {
            using (var seed = new Seed())
            {
                var mobile = seed.Customer(out int customer);
                // The default status is "Assigned", so level 1 makes the request escalatable.
                var request = seed.Request(customer, escalationLevel: 1);
                using (var app = new AppSession(sp))
                {
                    app.SignIn(mobile, Seed.Password);
                    app.Tap((string)request["ComplaintID"], "row");
                    // Escalating shows a toast, sets Escalated on the request and writes a status
                    // change with the action "Escalated".
                    Assert.Contains("[toast] " + AppStrings.EscalatedSuccessfully, app.Tap(AppStrings.Escalate, "button"));
                    Assert.True((bool)Seed.Get("Complaint", "Id eq " + request["Id"])["Escalated"]);
                    Assert.Equal("Escalated", (string)Seed.Get("status changes", "ComplaintItemIDId eq " + request["Id"])["StatusAction"]);
                    // Once the request is escalated, its Escalate button is gone.
                    Assert.DoesNotContain(app.Screen.Items, i => i.Kind == "button" && i.Text.Contains(AppStrings.Escalate));
                }
            }
        }

        /// <summary>
        /// Escalation is allowed for level 1 while Assigned and for level 2 while In Progress. It
        /// is refused for level 1 In Progress, for level 2 On Hold or Resolved, for a request
        /// already escalated and for a missing level.
        /// </summary>
        [Theory]
        [InlineData(1, "Assigned", false, true)]
        [InlineData(1, "In Progress", false, false)]
        [InlineData(2, "In Progress", false, true)]
        [InlineData(2, "On Hold", false, false)]
        [InlineData(2, "Resolved", false, false)]
        [InlineData(1, "Assigned", true, false)]
        [InlineData(null, "Assigned", false, false)]
        public void A_request_can_be_escalated_at_level_one_while_assigned_or_at_level_two_while_open(int? level, string status, bool escalated, bool can)
        {
            Assert.Equal(can, new Complaint { EscalationLevel = level, CurrentStatus = status, Escalated = escalated }.CanEscalate());
        }

        [Fact]
        public void Adding_the_same_model_again_needs_an_identification_number_of_its_own()
        {
            using (var seed = new Seed())
            {
                var mobile = seed.Customer(out int customer);
                // Seeds a "Serial No SP-1" pump of the same model, so the app's save is compared
                // against it.
                seed.Pump(customer, "1200305", "SP-1");
                using (var app = new AppSession(sp))
                {
                    app.SignIn(mobile, Seed.Password);
                    OpenMenu(app, "My pumps");
                    app.Do("toolbar Create");
                    app.Tap("ic_search_blue.png");
                    app.Tap("1200305", "row");
                    app.Tap("Select", "button");
                    app.Do("pick " + app.Find("Part No", "picker") + " Serial No");
                    app.Type("[Invoice number]", "INV-9");
                    app.Tap("Save", "button");
                    // Saving without an identification number is refused.
                    Assert.Equal(AppStrings.AddIdNumber, app.Screen.Dialog.Message);
                    app.Do("cancel");
                    app.Type("[Identification number]", "SP-1");
                    app.Tap("Save", "button");
                    // The same type and number as the seeded pump is refused as a duplicate.
                    Assert.Equal(AppStrings.DuplicatePumpEntry, app.Screen.Dialog.Message);
                    app.Do("cancel");
                    // Switching the type to "Part No" while keeping the number "SP-1" is accepted,
                    // so type and number are checked together.
                    app.Do("pick " + app.Find("Serial No", "picker") + " Part No");
                    app.Tap("Save", "button");
                    Assert.Equal(AppStrings.PumpSucess, app.Screen.Dialog.Message);
                    app.Do("cancel");

                    var pumps = Seed.All("Customer And Products", "CustomerIdId eq " + customer);
                    // Skips the first row, the seeded pump that Seed already tracks, and tracks
                    // the one the app added.
                    foreach (var pump in pumps.Skip(1))
                    {
                        seed.Track("Customer And Products", (int)pump["Id"]);
                    }
                    Assert.Equal(new[] { "Serial No SP-1", "Part No SP-1" }, pumps.Select(p => p["IdentificationType"] + " " + p["IdentificationNumber"]));
                }
            }
        }

        [Fact]
        public void Distributor_links_one_of_the_customers_pumps_to_a_request()
        {
            using (var seed = new Seed())
            {
                seed.Customer(out int customer);
                var pump = seed.Pump(customer, "1100101", "LNK-1");
                var request = seed.Request(customer);
                using (var app = new AppSession(sp))
                {
                    app.SignIn("9000000002", "distributor1");
                    // The new request is listed under "Unassigned", and its product-info button
                    // leads to the pump choice.
                    app.Tap("Unassigned", "tappable");
                    app.Tap((string)request["ComplaintID"], "row");
                    TapAfter(app, AppStrings.Product_Info, "button");
                    // A request with no pump opens the customer's pumps to pick from.
                    Assert.IsType<MyPumpsPage>(app.Screen.Page);
                    app.Tap("LNK-1", "row");
                    app.Tap(AppStrings.SelectPump, "button");
                    Assert.Equal(AppStrings.AlertPumpSelected, app.Screen.Dialog.Message);
                    app.Do("cancel");

                    var linked = Seed.Get("Complaint", "Id eq " + request["Id"]);
                    // Linking a pump stores both the pump's id and its product id on the request.
                    Assert.Equal((int)pump["Id"], (int)linked["CustomerAndProductIdId"]);
                    Assert.Equal((int)pump["ProductIdId"], (int)linked["ProductModelIdId"]);
                    Assert.IsType<ComplaintDetailsPage2>(app.Screen.Page);
                    app.Find("LNK-1", "label");
                }
            }
        }

        [Fact]
        public void Distributor_edits_the_requests_pump_but_not_to_another_pumps_number()
        {
            using (var seed = new Seed())
            {
                seed.Customer(out int customer);
                // Seeds the request's pump with seller 1, plus a second pump of the same model,
                // whose number the edit tries to take.
                var pump = seed.Pump(customer, "1100215", "ED-1", seller: 1);
                seed.Pump(customer, "1100215", "ED-2");
                var request = seed.Request(customer, pump: pump);
                using (var app = new AppSession(sp))
                {
                    app.SignIn("9000000002", "distributor1");
                    app.Tap("Unassigned", "tappable");
                    app.Tap((string)request["ComplaintID"], "row");
                    TapAfter(app, AppStrings.Product_Info, "button");
                    // A request that already has a pump opens that pump for editing.
                    Assert.IsType<AddPumpPage>(app.Screen.Page);
                    app.Type("[Identification number]", "ED-2");
                    app.Tap("Save", "button");
                    // Editing the pump's number to "ED-2", which the other pump holds, is refused
                    // as a duplicate.
                    Assert.Equal(AppStrings.DuplicatePumpEntry, app.Screen.Dialog.Message);
                    app.Do("cancel");
                    app.Type("[Identification number]", "ED-1");
                    app.Type("[Invoice number]", "INV-EDIT");
                    app.Tap("Save", "button");
                    Assert.Equal(AppStrings.UpdateSuccess, app.Screen.Dialog.Message);
                    app.Do("cancel");

                    var edited = Seed.Get("Customer And Products", "Id eq " + pump["Id"]);
                    // After the edit, the number is back to "ED-1", the invoice number is new and
                    // the seller stays 1; the request still points at the same pump.
                    Assert.Equal("ED-1 INV-EDIT 1", edited["IdentificationNumber"] + " " + edited["InvoiceNo"] + " " + edited["PurchasedFromServicePartnerIDId"]);
                    Assert.Equal((int)pump["Id"], (int)Seed.Get("Complaint", "Id eq " + request["Id"])["CustomerAndProductIdId"]);
                }
            }
        }

        [Fact]
        public void The_partner_search_doubles_its_radius_up_to_twice_then_shows_every_partner()
        {
            using (var seed = new Seed())
            {
                var mobile = seed.Customer(out int customer);
                // One pump is placed so that the partner lies beyond 20 but within 40 of it, and
                // the other lies far beyond any doubled radius.
                seed.Pump(customer, "1100101", "NEAR-30", 13.24, 77.5946);
                seed.Pump(customer, "1100101", "FAR-700", 21.1458, 79.0882);
                using (var app = new AppSession(sp))
                {
                    app.SignIn(mobile, Seed.Password);
                    OpenMenu(app, "My pumps");
                    TapAfter(app, "NEAR-30", "image");
                    // The first radius, 20, finds nothing, and one doubling reaches the partner,
                    // so the label shows 40.
                    Assert.Contains(string.Format(AppStrings.ProximityLabelText, 40), app.Tap("btn_location_normal.png"));
                    app.Do("back");
                    app.Do("back");

                    TapAfter(app, "FAR-700", "image");
                    var far = app.Tap("btn_location_normal.png");
                    // Even after doubling twice, 20 to 40 to 80, no partner is found, so a toast
                    // appears and the full partner list is shown.
                    Assert.Contains("[toast] " + AppStrings.ToastNoPartnersFound, far);
                    // Split('{')[0] keeps the label text before its radius placeholder, so a label
                    // with any radius counts.
                    Assert.DoesNotContain(app.Screen.Items, i => i.Text.StartsWith(AppStrings.ProximityLabelText.Split('{')[0]));
                    app.Find("Sree Pumps", "row");
                }
            }
        }
    }
}
