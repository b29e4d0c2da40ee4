/*
 * Account and profile tests that drive the app through an AppSession by tapping, typing, picking
 * and answering on its rendered screen text, then read rows back through Rows and the SharePoint
 * client to check what was stored. Results on screen are matched by line prefixes such as
 * "[toast]", "[intent]", "[progress]" and "[email]". Every test that seeds or changes a row undoes
 * it in a finally block, so a failed assertion still leaves the shared data as later tests expect.
 * The version tests rewrite two Configuration rows through SetVersions and always reset both to
 * "21", the pair for which the sign-in check asks nothing.
 */
using System;
using System.IO;
using System.Linq;
using Dorbelia.Pages;
using Dorbelia.Tests.Support;
using Dorbelia.Translations;
using Newtonsoft.Json.Linq;
using SharePointREST.Client;
using Xunit;

namespace Dorbelia.Tests
{
    /// <summary>
    /// The tests share one SharePointFixture through the "SharePoint" collection, and xUnit does
    /// not run tests of one collection in parallel, which matters because they edit the same rows.
    /// </summary>
    [Collection("SharePoint")]
    public class AccountTests
    {
        /// <summary>
        /// Supplies the temporary root directory and the server's base URL, site name and data
        /// directory used to build expected paths and URLs.
        /// </summary>
        readonly SharePointFixture sp;

        public AccountTests(SharePointFixture sp)
        {
            this.sp = sp;
        }

        /// <summary>
        /// Builds a list-item update body: the anonymous object's properties become JSON fields,
        /// null ones sent as JSON null, and "__metadata" gets the type
        /// "SP.Data.&lt;entity&gt;ListItem", e.g. entity "Customer" gives
        /// "SP.Data.CustomerListItem". It blocks on Result and fails the test unless the response
        /// status is a success.
        /// </summary>
        static void Update(string list, string entity, int id, object fields)
        {
            var item = JObject.FromObject(fields);
            item["__metadata"] = new JObject { ["type"] = "SP.Data." + entity + "ListItem" };
            Assert.True(SharePointClient.UpdateItem(list, id.ToString(), item.ToString()).Result.IsSuccessStatusCode);
        }

        /// <summary>
        /// Finds each Configuration row by its Key and writes the minimum supported and the current
        /// Android version into Value; the dialog shown after sign-in depends on this pair.
        /// </summary>
        static void SetVersions(string minimum, string current)
        {
            Update("Configuration", "Configuration", (int)Rows.Get("Configuration", "Key eq 'mobile_android_minsupport'")["Id"], new { Value = minimum });
            Update("Configuration", "Configuration", (int)Rows.Get("Configuration", "Key eq 'mobile_android_current_version'")["Id"], new { Value = current });
        }

        /// <summary>
        /// The steps that follow assume the Profile page is on screen once this returns.
        /// </summary>
        static void OpenProfile(AppSession app, string mobile, string password)
        {
            app.SignIn(mobile, password);
            Rows.Open(app, "Profile");
        }

        /// <summary>
        /// Seeds a new engineer and deletes the row in finally, so the edits, availability change
        /// and picture upload never touch seeded data.
        /// </summary>
        [Fact]
        public void Engineer_edits_their_profile_takes_a_photo_and_goes_unavailable()
        {
            int id = Rows.Engineer("Tarun", "9000000024");
            var photo = Path.Combine(sp.Root, "selfie.png");
            // Only the file's path and its upload are checked later; the content just has to exist
            // for the camera answer.
            File.WriteAllBytes(photo, new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });
            try
            {
                using (var app = new AppSession(sp))
                {
                    OpenProfile(app, "9000000024", "secret1");
                    app.Find("Sree Pumps");
                    app.Do("toolbar Edit");
                    app.Type("[Address line 1]", "12 Lake Road");
                    app.Type("[Address line 2]", "Gokulam");
                    app.Type("[Pin code]", "570002");
                    // Switching to another state keeps the typed address line but disables Submit;
                    // picking the original state back lets Submit go through.
                    app.Do("pick " + app.Find("Karnataka", "picker") + " Maharashtra");
                    app.Find("12 Lake Road");
                    app.Find("(Submit) (disabled)");
                    app.Do("pick " + app.Find("Maharashtra", "picker") + " Karnataka");
                    app.Tap("Submit", "button");
                    Assert.Contains("[toast] " + AppStrings.Profile_update_success, app.Screen.Lines);
                    app.Find("Gokulam, Bengaluru");
                    // The button toggles availability off, so the row must later read IsAvailable
                    // false and the button must read Unavailable.
                    app.Tap(AppStrings.Available, "button");
                    // Tapping the placeholder raises the camera request, which "answer <path>"
                    // fulfils with the file written above.
                    app.Tap("camera_placeholder.png");
                    app.Do("answer " + photo);
                    var row = Rows.Get("Service Engineer", "Id eq " + id);
                    Assert.Equal(("12 Lake Road", "570002", false), ((string)row["AddressLine1"], (string)row["Pincode"], (bool)row["IsAvailable"]));
                    var url = (string)row["ProfilePicture"];
                    // The picture must land in the UserProfilePictures library under a name
                    // starting "se<id>-", e.g. id 42 gives
                    // ".../Lists/UserProfilePictures/se42-...", and its library item must carry
                    // the engineer id as UserName.
                    Assert.StartsWith(sp.Server.BaseUrl + "/sites/" + sp.Server.SiteName + "/Lists/UserProfilePictures/se" + id + "-", url);
                    Assert.Equal(id.ToString(), (string)Rows.Get("User Profile Pictures", "FileLeafRef eq '" + Path.GetFileName(url) + "'")["UserName"]);
                    app.Find(AppStrings.Unavailable, "button");
                }
                // A second session shows that the stored URL is loaded into the current user at
                // sign-in, not just kept from the first session.
                using (var app = new AppSession(sp))
                {
                    app.SignIn("9000000024", "secret1");
                    Assert.Equal((string)Rows.Get("Service Engineer", "Id eq " + id)["ProfilePicture"], Dorbelia.Session.SessionManager.CurrentUser.ProfileUrl);
                }
            }
            finally
            {
                Rows.Delete("Service Engineer", id);
            }
        }

        /// <summary>Without an e-mail or a company name; the e-mail is left untouched, the typed address stays through a change of state.</summary>
        [Theory]
        [InlineData("Rao Farms")]
        [InlineData("")]
        public void Customer_edits_their_profile(string company)
        {
            // Empties the customer's e-mail and company before editing; the finally block writes
            // the seeded company, e-mail and first address line back.
            Update("Customer", "Customer", 1, new { Email = (string)null, CompanyName = "" });
            try
            {
                using (var app = new AppSession(sp))
                {
                    OpenProfile(app, "9000000001", "customer1");
                    app.Do("toolbar Edit");
                    app.Do("tap " + app.Find("[Email]"));
                    // With the empty-string case the company reads back as null or empty, which
                    // the ?? "" below folds into one expected value.
                    app.Type("[Company name]", company);
                    app.Type("[Address line 1]", "14 Hill Road");
                    app.Do("pick " + app.Find("Karnataka", "picker") + " Maharashtra");
                    app.Find("14 Hill Road");
                    app.Find("(Submit) (disabled)");
                    app.Do("pick " + app.Find("Maharashtra", "picker") + " Karnataka");
                    app.Tap("Submit", "button");
                    Assert.Contains("[toast] " + AppStrings.Profile_update_success, app.Screen.Lines);
                    // The app must stay on the profile page without a "[crash]" line, even though
                    // the e-mail was null.
                    Assert.IsType<ProfilePage>(app.Screen.Page);
                    Assert.DoesNotContain(app.Screen.Lines, l => l.StartsWith("[crash]"));
                    var row = Rows.Get("Customer", "Id eq 1");
                    // State and city must come back as Karnataka and Bengaluru after the round
                    // trip through another state.
                    Assert.Equal((company, "14 Hill Road", "Karnataka", "Bengaluru"), ((string)row["CompanyName"] ?? "", (string)row["AddressLine1"], (string)row["State"], (string)row["City"]));
                }
            }
            finally
            {
                Update("Customer", "Customer", 1, new { CompanyName = (string)null, Email = "asha.rao@example.com", AddressLine1 = "12 Residency Road" });
            }
        }

        [Fact]
        public void A_customer_in_a_country_without_states_finds_their_profile_filled_in_to_edit()
        {
            // Seeds a Bhutan customer with no state or city; Rows.Secret1 is the stored password
            // value that lets "secret1" sign in.
            int id = Rows.Post("Customer", "Customer", new { First_Name = "Karma", LastName = "Test", MobileNumber = "17000024", CountryName = "Bhutan", Password = Rows.Secret1, AddressLine1 = "2 Norzin Lam", Is_Active = true });
            try
            {
                using (var app = new AppSession(sp))
                {
                    // The country is picked on the first screen before signing in, matching the
                    // seeded customer's country.
                    app.Do("pick " + app.Find("India", "picker") + " Bhutan");
                    OpenProfile(app, "17000024", "secret1");
                    app.Do("toolbar Edit");
                    app.Find("[Address line 1] 2 Norzin Lam", "entry");
                    // The last progress line must be "done", so loading the edit form finishes
                    // even though the record has no state.
                    Assert.Equal("[progress] done", app.Screen.Lines.Last(l => l.StartsWith("[progress]")));
                }
            }
            finally
            {
                Rows.Delete("Customer", id);
            }
        }

        /// <summary>
        /// Edits the seeded distributor row 1; only the submit is wrapped in try, since typing
        /// alone writes nothing and AddressLine2 is reset to null afterwards.
        /// </summary>
        [Fact]
        public void Distributor_edits_their_profile()
        {
            using (var app = new AppSession(sp))
            {
                OpenProfile(app, "9000000002", "distributor1");
                app.Do("toolbar Edit");
                app.Type("[Address line 2]", "Near Park");
                try
                {
                    app.Tap("Submit", "button");
                    Assert.Contains("[toast] " + AppStrings.Profile_update_success, app.Screen.Lines);
                    // The displayed address joins the second address line and the city with ", ".
                    app.Find("Near Park, Bengaluru");
                    Assert.Equal("Near Park", (string)Rows.Get("Distributors", "Id eq 1")["AddressLine2"]);
                }
                finally
                {
                    Update("Distributors", "Distributors", 1, new { AddressLine2 = (string)null });
                }
            }
        }

        [Fact]
        public void Calling_an_engineer_dials_their_number_on_the_device()
        {
            using (var app = new AppSession(sp))
            {
                app.SignIn("9000000002", "distributor1");
                Rows.Open(app, "My engineers");
                // Taps the item two positions on from the engineer's row, which must hand the
                // engineer's number to the device as a VIEW tel: intent.
                app.Do("tap " + (app.Find("Manoj", "row") + 2));
                Assert.Contains("[intent] VIEW tel:9000000003", app.Screen.Lines);
            }
        }

        [Fact]
        public void Change_password_checks_the_old_one_then_stores_the_new_one()
        {
            int id = Rows.Engineer("Tarun", "9000000025");
            try
            {
                using (var app = new AppSession(sp))
                {
                    OpenProfile(app, "9000000025", "secret1");
                    app.Tap("Change password", "button");
                    // A wrong old password shows the mismatch message and leaves the stored
                    // password at Rows.Secret1; only the old-password field is then retyped, the
                    // new ones keep their text.
                    app.Type("[Old password]", "secret9");
                    app.Type("[Password]", "secret2");
                    app.Type("[Retype password]", "secret2");
                    app.Tap("Submit", "button");
                    app.Find(AppStrings.Password_mismatch);
                    Assert.Equal(Rows.Secret1, (string)Rows.Get("Service Engineer", "Id eq " + id)["Password"]);
                    app.Type("[Old password]", "secret1");
                    app.Tap("Submit", "button");
                    Assert.Contains("[toast] " + AppStrings.Password_change_success, app.Screen.Lines);
                    Assert.IsType<ProfilePage>(app.Screen.Page);
                    // The stored value must become this fixed expected string, not the typed new
                    // password.
                    Assert.Equal("c694bf4309089c4357bf5da5fcd6185730000f32", (string)Rows.Get("Service Engineer", "Id eq " + id)["Password"]);
                }
            }
            finally
            {
                Rows.Delete("Service Engineer", id);
            }
        }

        /// <summary>
        /// Steps through each validation on the seeded engineer without submitting, so no row
        /// changes and nothing needs restoring.
        /// </summary>
        [Fact]
        public void A_new_password_must_be_long_enough_differ_from_the_old_and_be_repeated()
        {
            using (var app = new AppSession(sp))
            {
                OpenProfile(app, "9000000003", "engineer1");
                app.Tap("Change password", "button");
                app.Type("[Old password]", "engineer1");
                app.Type("[Password]", "engineer1");
                app.Type("[Retype password]", "engineer1");
                // A new password equal to the old one shows the same-password error and keeps
                // Submit disabled.
                app.Find(AppStrings.Password_same_error);
                app.Find("(Submit) (disabled)");
                app.Type("[Password]", "abc");
                app.Type("[Retype password]", "abc");
                // "abc" is shorter than the minimum of 6 passed to the format string, so the
                // length error appears.
                app.Find(string.Format(AppStrings.Password_Length_Error, 6));
                app.Find("(Submit) (disabled)");
                app.Type("[Password]", "engineer2");
                app.Type("[Retype password]", "engineer3");
                app.Find(AppStrings.Repeat_Password_Error);
                app.Find("(Submit) (disabled)");
                app.Type("[Retype password]", "engineer2");
                app.Find("(Submit)", "button");
                // Once all rules pass, no item anywhere on screen may still be marked disabled.
                Assert.DoesNotContain(app.Screen.Items, i => i.Text.Contains("(disabled)"));
            }
        }

        [Fact]
        public void Feedback_is_sent_as_an_email_to_app_support()
        {
            using (var app = new AppSession(sp))
            {
                app.SignIn("9000000004", "rse12345");
                Rows.Open(app, "Feedback and suggestions");
                // The subject goes into the first unlabeled entry; Send stays disabled until the
                // editor body is filled too.
                app.Type("[] ", "Slow list");
                app.Find("(Send) (disabled)");
                app.Do("type " + app.Find("[] ", "editor") + " The engineer list loads slowly.");
                app.Tap("Send", "button");
                Assert.Contains("[email] to=appsupport@vendor.example subject=Slow list body=The engineer list loads slowly.", app.Screen.Lines);
                // Send is disabled again after sending.
                app.Find("(Send) (disabled)");
            }
        }

        [Fact]
        public void About_shows_the_version_name_of_the_installed_android_package()
        {
            // Sets the version the device reports for the installed package; the About page must
            // show only "3.4" from "3.4.5". The variable is cleared in finally so later sessions
            // do not see it.
            Environment.SetEnvironmentVariable("DEVICE_APP_VERSION", "3.4.5");
            try
            {
                using (var app = new AppSession(sp))
                {
                    app.SignIn("9000000001", "customer1");
                    Rows.Open(app, "About");
                    app.Find(AppStrings.Dorbelia_version_prefix + "3.4 [tap]");
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("DEVICE_APP_VERSION", null);
            }
        }

        [Fact]
        public void Below_the_minimum_version_Download_opens_the_store_and_closes_the_app()
        {
            // With minimum and current both at 22 the app is below the minimum: the dialog offers
            // Download or Quit, and Download opens the store page and ends the process.
            SetVersions("22", "22");
            try
            {
                using (var app = new AppSession(sp))
                {
                    app.SignIn("9000000001", "customer1");
                    Assert.Equal((AppStrings.MessageAppUpdate, AppStrings.Download, AppStrings.Quit), (app.Screen.Dialog.Message, app.Screen.Dialog.Accept, app.Screen.Dialog.Cancel));
                    app.Do("answer yes");
                    Assert.Contains(app.Screen.Lines, l => l.StartsWith("[intent] VIEW https://play.google.com/store/apps/details?id="));
                    Assert.False(app.Phone.IsRunning);
                }
            }
            finally
            {
                SetVersions("21", "21");
            }
        }

        /// <summary>
        /// Minimum 21 with current 23 asks with Update later and OK, and accepting keeps the app
        /// running; 21 with 21 asks nothing. Both cases must land the customer on the complaints
        /// list.
        /// </summary>
        [Theory]
        [InlineData("21", "23", true)]
        [InlineData("21", "21", false)]
        public void An_older_but_supported_version_may_update_later_and_the_current_one_is_not_asked(string minimum, string current, bool asked)
        {
            SetVersions(minimum, current);
            try
            {
                using (var app = new AppSession(sp))
                {
                    app.SignIn("9000000001", "customer1");
                    Assert.Equal(asked, app.Screen.Dialog != null);
                    if (asked)
                    {
                        Assert.Equal((AppStrings.OptionUpdateLater, AppStrings.OK), (app.Screen.Dialog.Accept, app.Screen.Dialog.Cancel));
                        app.Do("answer yes");
                    }
                    Assert.True(app.Phone.IsRunning);
                    Assert.IsType<ComplaintsListPage>(app.Screen.Page);
                }
            }
            finally
            {
                SetVersions("21", "21");
            }
        }

        [Fact]
        public void The_firebase_token_and_installation_id_reach_the_hub_and_the_tag_is_stamped_on_the_profile()
        {
            using (var app = new AppSession(sp))
            {
                app.SignIn("9000000003", "engineer1");
                // Waits for background work so the push registration has finished before the files
                // are read.
                app.Screen.WaitIdle();
                var token = File.ReadAllText(Path.Combine(app.DeviceDir, "firebase-token")).Trim();
                var device = JObject.Parse(app.Setting("DeviceProfile"));
                // The hub's installations are keyed by the InstallationId saved in the
                // DeviceProfile setting; the entry's push channel must equal the device's token.
                var installation = JObject.Parse(File.ReadAllText(Path.Combine(sp.Server.DataDir, "hub.json")))[(string)device["InstallationId"]];
                Assert.Equal(token, (string)installation["pushChannel"]);
                // Single fails unless the installation has exactly one tag, and that tag plus
                // "Android" must be written to engineer row 1.
                var tag = (string)installation["tags"].Single();
                var row = Rows.Get("Service Engineer", "Id eq 1");
                Assert.Equal((tag, "Android"), ((string)row["PNSTag"], (string)row["Platform"]));
            }
        }

        [Fact]
        public void A_distributor_without_a_manager_is_mapped_to_the_one_on_their_SAP_record()
        {
            // Seeds a SAP record reporting to 1 and a distributor with the same SAPID but no
            // manager; after sign-in the distributor must report to 1. Both are deleted in
            // finally, the distributor first.
            int sap = Rows.Post("Distributor SAP", "DistributorSAP", new { SAPID = "D1090", DistributorName = "Migr Pumps", MobileNumber = "9000000026", CountryName = "India", ReportingToId = 1 });
            int id = Rows.Post("Distributors", "Distributors", new
            {
                DistributorName = "Migr Pumps", ContactPersonFirstName = "Mohan", ContactPersonLastName = "Test", MobileNumber = "9000000026",
                CountryName = "India", Password = Rows.Secret1, SAPID = "D1090", PartnerRoles = "Distributor", Is_Active = true, IsAvailable = true
            });
            try
            {
                using (var app = new AppSession(sp))
                {
                    app.SignIn("9000000026", "secret1");
                    app.Screen.WaitIdle();
                    Assert.Equal(1, (int)Rows.Get("Distributors", "Id eq " + id)["ReportingToId"]);
                }
            }
            finally
            {
                Rows.Delete("Distributors", id);
                Rows.Delete("Distributor SAP", sap);
            }
        }

        [Fact]
        public void Back_on_the_home_page_closes_the_app()
        {
            using (var app = new AppSession(sp))
            {
                app.SignIn("9000000004", "rse12345");
                // Back on the home page must kill the process and stop the phone.
                app.Do("back");
                Assert.Contains("[process] killed", app.Screen.Lines);
                Assert.False(app.Phone.IsRunning);
            }
        }
    }
}
