/*
 * Tests sign-in, sign-out, password reset and registration. Most tests drive the app's pages
 * through an AppSession built on the shared fixture, and the rest call LoginAPI and OTPAPI
 * directly. Static helpers seed, read and delete list rows over SharePointClient and block on each
 * task, so a test can set up rows and then check what the app wrote. Some values are used without
 * being created here, so they must already be in the site's data: mobiles 9000000001 to
 * 9000000005, ID D1001, and the RSE and sree.pumps e-mails. Rows a test makes are removed in its
 * finally block, as are the static SessionManager user and LoginAPI.LoginCollection wherever
 * LoginAPI is called.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AndroidDevice;
using Dorbelia.Api;
using Dorbelia.Droid;
using Dorbelia.Model;
using Dorbelia.Pages;
using Dorbelia.Session;
using Dorbelia.Tests.Support;
using Dorbelia.Translations;
using Newtonsoft.Json.Linq;
using SharePointREST.Client;
using Xunit;

namespace Dorbelia.Tests
{
    [Collection("SharePoint")]
    public class AccessTests
    {
        readonly SharePointFixture sp;

        public AccessTests(SharePointFixture sp)
        {
            this.sp = sp;
        }

        // The SHA1 hex the site's Password columns hold (PasswordUtils on Android).
        static string Hash(string password) =>
            string.Concat(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(password)).Select(b => b.ToString("x2")));

        /// <summary>
        /// Creates a row and returns its new Id. The __metadata type is the list name with spaces
        /// removed; for example, "Distributor SAP" gives SP.Data.DistributorSAPListItem. The call
        /// blocks on .Result, so the row exists before the test goes on.
        /// </summary>
        static int Post(string list, object fields)
        {
            var item = JObject.FromObject(fields);
            item["__metadata"] = new JObject { ["type"] = "SP.Data." + list.Replace(" ", "") + "ListItem" };
            var res = SharePointClient.Post(list, item.ToString(), true).Result;
            return (int)JObject.Parse(res.Content.ReadAsStringAsync().Result)["Id"];
        }

        /// <summary>
        /// Runs an OData filter on the list and returns its "value" array, which is empty when
        /// nothing matches.
        /// </summary>
        static JArray Rows(string list, string filter) =>
            (JArray)JObject.Parse(SharePointClient.Get(list, filter).Result.Content.ReadAsStringAsync().Result)["value"];

        static void Drop(string list, int id) => SharePointClient.DeleteItem(list, id).Wait();

        /// <summary>
        /// Deletes every row whose MobileNumber matches, one request per row, so duplicates go too;
        /// no match deletes nothing.
        /// </summary>
        static void Clean(string list, string mobile)
        {
            foreach (var row in Rows(list, "MobileNumber eq '" + mobile + "'"))
                Drop(list, (int)row["Id"]);
        }

        static int Customer(string mobile, string password, bool active = true) =>
            Post("Customer", new { First_Name = "Leela", LastName = "Menon", MobileNumber = mobile, CountryName = "India", Password = Hash(password), Email = "leela" + mobile + "@example.com", Is_Active = active });

        /// <summary>
        /// SAPID is "S" plus the mobile, for example S9000000402; isse fills the ISSE column, which
        /// the engineer-account test sets to true.
        /// </summary>
        static int Partner(string mobile, string password, bool isse) =>
            Post("Distributors", new { DistributorName = "Menon Pumps", ContactPersonFirstName = "Leela", ContactPersonLastName = "Menon", MobileNumber = mobile, CountryName = "India", Password = Hash(password), SAPID = "S" + mobile, ISSE = isse, Is_Active = true });

        /// <summary>
        /// The partner registration test expects this record's ContactPersonFirstName, Anil, to
        /// appear prefilled.
        /// </summary>
        static int SapRecord(string sapId, string mobile) =>
            Post("Distributor SAP", new
            {
                SAPID = sapId, DistributorName = "Kaveri Motors", MobileNumber = mobile, CountryName = "India", PartnerRoles = "Distributor", RSEIDId = 1, ReportingToId = 1, ISSE = true,
                Expertise = new[] { "Domestic (Residential)" }, Email = "kaveri@example.com", ContactNumber = "8000000405", ContactPersonFirstName = "Anil", ContactPersonLastName = "Gowda",
                AddressLine1 = "3 Market Road", City = "Mysuru", State = "Karnataka", Pincode = "570001"
            });

        static void Pick(AppSession app, string picker, string option) => app.Do("pick " + app.Find(picker) + " " + option);

        /// <summary>Starts a service partner's registration with its mobile, SAP ID and name, and goes Next.</summary>
        static void RegisterAsPartner(AppSession app, string mobile, string sapId, string name)
        {
            app.Tap("Register");
            Pick(app, "Customer", "Service partner");
            app.Type("[Mobile number]", mobile);
            app.Type("[Distributor ID]", sapId);
            app.Type("[Distributor name]", name);
            app.Tap("Next", "button");
        }

        /// <summary>
        /// Accepts a dialog only if one is showing, then taps the map at point, given as
        /// "latitude,longitude", and confirms with Select.
        /// </summary>
        static void PickLocation(AppSession app, string point)
        {
            app.Tap("btn_location_normal.png");
            if (app.Screen.Dialog != null)
                app.Do("answer ok");
            app.Do("tap " + app.Find("markers", "map") + " " + point);
            app.Tap("Select", "button");
        }

        /// <summary>Closes the app and starts it again on the same phone, as after a reboot.</summary>
        static Phone Restart(AppSession app)
        {
            app.Phone.Dispose();
            // Clearing the static user means the restarted app can only know who is signed in from
            // what it stored, so the page checks after a restart test persistence rather than
            // memory.
            SessionManager.CurrentUser = null;
            var phone = new Phone();
            phone.Start(typeof(SplashActivity).Assembly);
            return phone;
        }

        [Fact]
        public void Sign_in_refuses_a_wrong_password_then_remember_me_opens_the_home_page_after_a_restart()
        {
            using (var app = new AppSession(sp))
            {
                // distributor0 is one character off distributor1, so the first attempt must fail
                // with the toast and stay on the sign-in page.
                app.SignIn("9000000002", "distributor0");
                Assert.Contains("[toast] " + AppStrings.Invalid_Credentials, app.Screen.Lines);
                Assert.IsType<LoginPage>(app.Screen.Page);
                app.SignIn("9000000002", "distributor1");
                Assert.IsType<ComplaintsListPage>(app.Screen.Page);
                using (var phone = Restart(app))
                {
                    // No sign-in happens on the new phone, so reaching the home page with the
                    // Distributor role shows that the profile was kept.
                    Assert.IsType<ComplaintsListPage>(phone.Screen.Page);
                    Assert.Equal(Role.Distributor, SessionManager.CurrentUser.Role);
                }
            }
        }

        [Fact]
        public void Without_remember_me_a_restart_shows_the_sign_in_page_and_Register_opens_from_it()
        {
            using (var app = new AppSession(sp))
            {
                // With the switch found as "on" toggled before signing in, the same restart that
                // opened the home page in the remember-me test must now show the sign-in page.
                app.Do("toggle " + app.Find("on", "switch"));
                app.SignIn("9000000002", "distributor1");
                Assert.IsType<ComplaintsListPage>(app.Screen.Page);
                using (var phone = Restart(app))
                {
                    Assert.IsType<LoginPage>(phone.Screen.Page);
                    phone.Screen.Print();
                    // The old session's phone is disposed, so the tap goes through the new phone's
                    // Screen.
                    phone.Screen.Do("tap " + phone.Screen.Items.First(i => i.Text.StartsWith("Register")).Number);
                    Assert.IsType<UnifiedRegistrationScreen>(phone.Screen.Page);
                }
            }
        }

        [Fact]
        public void The_logo_opens_the_RSE_e_mail_sign_in_which_refuses_a_wrong_password_and_signs_in_the_tenant_account()
        {
            using (var app = new AppSession(sp))
            {
                app.Tap("login_logo.png");
                Assert.IsType<RSELoginPage>(app.Screen.Page);
                app.Type("[Email]", "vikram.iyer@example.com");
                // rse00000 must be refused with the RSE toast and set no user; rse12345 must then
                // open the summary page with the RSE role and put the e-mail in the stored
                // Profile.
                app.Type("[Password]", "rse00000");
                app.Tap("Login", "button");
                Assert.Contains("[toast] " + AppStrings.RSE_Invalid_Credentials, app.Screen.Lines);
                Assert.Null(SessionManager.CurrentUser);
                app.Type("[Password]", "rse12345");
                app.Tap("Login", "button");
                Assert.IsType<Pages.Mgmt.SummaryPage>(app.Screen.Page);
                Assert.Equal(Role.RSE, SessionManager.CurrentUser.Role);
                Assert.Contains("vikram.iyer@example.com", app.Setting("Profile"));
            }
        }

        [Fact]
        public void Forgot_password_writes_a_code_refuses_a_wrong_one_and_saves_the_new_password()
        {
            int id = Customer("9000000407", "oldpass1");
            try
            {
                using (var app = new AppSession(sp))
                {
                    app.Tap("Forgot password?");
                    app.Do("type " + app.Screen.Items.First(i => i.Kind == "entry").Number + " 9000000407");
                    app.Tap("Submit", "button");
                    Assert.IsType<OTPPage>(app.Screen.Page);
                    // The code is read from the single request row for this mobile, so Submit must
                    // have written exactly one.
                    var otp = (string)Assert.Single(Rows("Password Reset Request", "MobileNumber eq '9000000407'"))["OTP"];
                    // Any code other than the real one will do: a real code of 1234 gives 4321,
                    // and any other gives 1234.
                    app.Type("[OTP]", otp == "1234" ? "4321" : "1234");
                    app.Type("[Retype password]", "newpass1");
                    app.Type("[Password]", "newpass1");
                    app.Tap("Submit", "button");
                    Assert.Contains(app.Screen.Items, i => i.Text == AppStrings.OTP_verfication_fail);
                    // The mismatch must leave the old hash in place; only the correct code may
                    // replace it, and success must also delete the request row.
                    Assert.Equal(Hash("oldpass1"), (string)Rows("Customer", "Id eq " + id)[0]["Password"]);
                    app.Type("[OTP]", otp);
                    app.Tap("Submit", "button");
                    Assert.Contains("[toast] " + AppStrings.password_reset_success, app.Screen.Lines);
                    Assert.IsType<LoginPage>(app.Screen.Page);
                    Assert.Equal(Hash("newpass1"), (string)Rows("Customer", "Id eq " + id)[0]["Password"]);
                    Assert.Empty(Rows("Password Reset Request", "MobileNumber eq '9000000407'"));
                }
            }
            finally
            {
                Clean("Customer", "9000000407");
            }
        }

        [Fact]
        public void Customer_registers_with_a_map_location_and_lands_on_the_home_page()
        {
            try
            {
                using (var app = new AppSession(sp))
                {
                    app.Tap("Register");
                    app.Type("[Mobile number]", "9000000406");
                    app.Type("[First name]", "Kiran");
                    app.Type("[Last name]", "Das");
                    app.Type("[Email]", "kiran.das@example.com");
                    app.Type("[Password]", "kiran123");
                    app.Type("[Retype password]", "kiran123");
                    app.Tap("Complete profile", "button");
                    Pick(app, "[Select type]", "Home");
                    app.Type("[Address line 1]", "7 Lake View");
                    app.Type("[Address line 2]", "Indiranagar");
                    Pick(app, "[State]", "Karnataka");
                    Pick(app, "[City]", "Bengaluru");
                    app.Type("[Pin code]", "560038");
                    PickLocation(app, "12.97,77.64");
                    app.Tap("Register", "button");
                    Assert.IsType<ComplaintsListPage>(app.Screen.Page);
                    var row = Assert.Single(Rows("Customer", "MobileNumber eq '9000000406'"));
                    // All checked columns are compared in one tuple: the city lands in
                    // LocationName, the type Home in CompanyName, and the map point's latitude
                    // 12.97 in Latitude.
                    Assert.Equal(("Kiran", "Bengaluru", "Home", Hash("kiran123"), true, 12.97), ((string)row["First_Name"], (string)row["LocationName"], (string)row["CompanyName"], (string)row["Password"], (bool)row["Is_Active"], (double)row["Latitude"]));
                }
            }
            finally
            {
                Clean("Customer", "9000000406");
            }
        }

        [Fact]
        public void Service_partner_registers_from_its_SAP_record_with_its_engineer_account()
        {
            // This record's mobile matches the one typed at registration; the refusal test seeds
            // one with a different mobile.
            int sap = SapRecord("D1041", "9000000405");
            try
            {
                using (var app = new AppSession(sp))
                {
                    RegisterAsPartner(app, "9000000405", "D1041", "Kaveri Motors");
                    Assert.IsType<DistributorRegistrationPage>(app.Screen.Page);
                    // Finding "[First name] Anil" checks that the field was filled from the SAP
                    // record's contact name.
                    app.Find("[First name] Anil");
                    app.Type("[Address line 2]", "Devaraja Mohalla");
                    PickLocation(app, "12.93,77.62");
                    app.Type("[Password]", "kaveri1");
                    app.Type("[Retype password]", "kaveri1");
                    app.Tap("Register", "button");
                    Assert.IsType<ComplaintsListPage>(app.Screen.Page);
                    var partner = Assert.Single(Rows("Distributors", "MobileNumber eq '9000000405'"));
                    Assert.Equal(("D1041", "Kaveri Motors", Hash("kaveri1"), true, true), ((string)partner["SAPID"], (string)partner["DistributorName"], (string)partner["Password"], (bool)partner["Is_Active"], (bool)partner["IsAvailable"]));
                    var engineer = Assert.Single(Rows("Service Engineer", "MobileNumber eq '9000000405'"));
                    // Registration must also write one Service Engineer row for the mobile, linked
                    // to the new partner's Id, whose Password is the partner's hash with "1"
                    // appended.
                    Assert.Equal(((int)partner["Id"], Hash("kaveri1") + "1"), ((int)engineer["DistributorIDId"], (string)engineer["Password"]));
                }
            }
            finally
            {
                // The SAP record is dropped by Id, and the other two lists are cleaned by mobile
                // because registration writes to both.
                Drop("Distributor SAP", sap);
                Clean("Distributors", "9000000405");
                Clean("Service Engineer", "9000000405");
            }
        }

        [Fact]
        public void Sign_out_asks_first_then_clears_the_stored_profile()
        {
            using (var app = new AppSession(sp))
            {
                app.SignIn("9000000004", "rse12345");
                app.Do("drawer");
                app.Do("row " + app.Find("Logout"));
                Assert.Equal(AppStrings.Logout_msg, app.Screen.Dialog.Message);
                app.Do("answer yes");
                Assert.IsType<LoginPage>(app.Screen.Page);
                Assert.Null(SessionManager.CurrentUser);
                // The cleared Profile is the same setting in which the RSE sign-in test finds the
                // e-mail.
                Assert.Equal("", app.Setting("Profile"));
            }
        }

        /// <summary>
        /// Each row is an account in the site's data, one per role; LoginAPI receives the hash, not
        /// the plain password.
        /// </summary>
        [Theory]
        [InlineData("9000000001", "customer1", Role.Customer)]
        [InlineData("9000000002", "distributor1", Role.Distributor)]
        [InlineData("9000000003", "engineer1", Role.SE)]
        [InlineData("9000000004", "rse12345", Role.RSE)]
        [InlineData("9000000005", "manager1", Role.Management)]
        public async Task Each_role_signs_in_from_its_own_list_only_with_its_country_and_password(string mobile, string password, Role role)
        {
            try
            {
                // A hash of the password plus "x" must give null, and so must the right hash under
                // Nepal, so both the password and the country must match.
                Assert.Null(await LoginAPI.Login("India", mobile, Hash(password + "x")));
                Assert.Null(await LoginAPI.Login("Nepal", mobile, Hash(password)));
                Assert.Equal(role, (await LoginAPI.Login("India", mobile, Hash(password))).Role);
            }
            finally
            {
                // Both statics are reset whatever the outcome, so later tests start with no user
                // and no recent-login list.
                SessionManager.Logout();
                LoginAPI.LoginCollection = "";
            }
        }

        [Fact]
        public async Task Lists_are_tried_customer_first_unless_the_recent_login_names_another_role()
        {
            // The same mobile and password exist as a customer and as a non-engineer partner, so
            // only the order in which lists are tried decides the role.
            Customer("9000000402", "shared1");
            Partner("9000000402", "shared1", false);
            try
            {
                Assert.Equal(Role.Customer, (await LoginAPI.Login("India", "9000000402", Hash("shared1"))).Role);
                // A recent-login entry that names Distributor for this mobile and country must
                // switch the result to the partner.
                LoginAPI.LoginCollection = "[{\"mobile\":\"9000000402\",\"country\":\"India\",\"role\":\"Distributor\"}]";
                Assert.Equal(Role.Distributor, (await LoginAPI.Login("India", "9000000402", Hash("shared1"))).Role);
            }
            finally
            {
                SessionManager.Logout();
                LoginAPI.LoginCollection = "";
                Clean("Customer", "9000000402");
                Clean("Distributors", "9000000402");
            }
        }

        [Fact]
        public async Task A_partner_who_is_also_engineer_gets_one_engineer_account_at_sign_in()
        {
            int id = Partner("9000000403", "partner1", true);
            try
            {
                var user = await LoginAPI.Login("India", "9000000403", Hash("partner1"));
                // The second sign-in must not add a second engineer row. The single row links to
                // the partner, holds the partner's hash plus ".SE", and its Id as a string is the
                // first sign-in's SEID.
                await LoginAPI.Login("India", "9000000403", Hash("partner1"));
                var engineer = Assert.Single(Rows("Service Engineer", "MobileNumber eq '9000000403'"));
                Assert.Equal((id, Hash("partner1") + ".SE", (string)engineer["Id"]), ((int)engineer["DistributorIDId"], (string)engineer["Password"], user.SEID));
            }
            finally
            {
                SessionManager.Logout();
                LoginAPI.LoginCollection = "";
                Clean("Distributors", "9000000403");
                Clean("Service Engineer", "9000000403");
            }
        }

        [Fact]
        public void An_inactive_user_is_refused_with_contact_support()
        {
            // The password is correct but the engineer is inactive, so the sign-in must end in the
            // LoginFailed and ContactSupport dialog.
            Post("Service Engineer", new { First_Name = "Gopal", LastName = "Rai", MobileNumber = "9000000408", CountryName = "India", Password = Hash("gopal12"), DistributorIDId = 1, Is_Active = false });
            try
            {
                using (var app = new AppSession(sp))
                {
                    app.SignIn("9000000408", "gopal12");
                    Assert.Equal((AppStrings.LoginFailed, AppStrings.ContactSupport), (app.Screen.Dialog.Title, app.Screen.Dialog.Message));
                    app.Do("answer ok");
                    Assert.IsType<LoginPage>(app.Screen.Page);
                    Assert.Null(SessionManager.CurrentUser);
                }
            }
            finally
            {
                Clean("Service Engineer", "9000000408");
            }
        }

        [Fact]
        public async Task A_superseded_code_is_expired_and_a_wrong_one_a_mismatch_and_neither_resets()
        {
            int id = Customer("9000000404", "oldpass4");
            try
            {
                // The second code is requested after 1.1 s, so the two requests are at least a
                // second apart.
                var first = (OTPRequest)(await OTPAPI.GenerateOTP("Customer", null, "9000000404", "India")).Data;
                await Task.Delay(1100);
                var latest = (OTPRequest)(await OTPAPI.GenerateOTP("Customer", null, "9000000404", "India")).Data;
                // Takes the first of 1000, 1001 and 1002 that is neither code; two codes rule out
                // at most two, so one always remains. For example, codes 1000 and 1001 give 1002.
                string wrong = Enumerable.Range(1000, 3).Select(n => n.ToString()).First(c => c != first.OTP && c != latest.OTP);
                Assert.Equal(VerificationStatus.Mismatch, (await OTPAPI.ResetPassword(wrong, latest, "newpass4")).VerificationStatus);
                // If both requests drew the same code, the old one cannot be told apart from the
                // new one, so the expired check runs only when they differ.
                if (first.OTP != latest.OTP)
                    Assert.Equal(VerificationStatus.Expired, (await OTPAPI.ResetPassword(first.OTP, latest, "newpass4")).VerificationStatus);
                Assert.Equal(Hash("oldpass4"), (string)Rows("Customer", "Id eq " + id)[0]["Password"]);
                // Neither refused reset may remove a request row.
                Assert.Equal(2, Rows("Password Reset Request", "MobileNumber eq '9000000404'").Count);
            }
            finally
            {
                Clean("Customer", "9000000404");
                Clean("Password Reset Request", "9000000404");
            }
        }

        [Fact]
        public void Registration_refuses_a_registered_mobile_and_an_email_already_in_use()
        {
            using (var app = new AppSession(sp))
            {
                app.Tap("Register");
                app.Type("[Mobile number]", "9000000001");
                app.Type("[First name]", "Asha");
                // 9000000001 is already registered, so typing it must show NumberRegistered, and
                // Complete profile must leave this page showing.
                app.Find(AppStrings.NumberRegistered);
                app.Type("[Last name]", "Rao");
                app.Type("[Password]", "asha123");
                app.Type("[Retype password]", "asha123");
                app.Tap("Complete profile", "button");
                Assert.IsType<UnifiedRegistrationScreen>(app.Screen.Page);
                app.Type("[Mobile number]", "9000000409");
                // A new mobile with an e-mail already taken in the site's data must be refused and
                // write no customer row.
                app.Type("[Email]", "sree.pumps@example.com");
                app.Tap("Complete profile", "button");
                app.Find(AppStrings.EmailID_NotAvailable);
                Assert.IsType<UnifiedRegistrationScreen>(app.Screen.Page);
                Assert.Empty(Rows("Customer", "MobileNumber eq '9000000409'"));
            }
        }

        [Fact]
        public void Partner_registration_refuses_a_registered_ID_and_a_mobile_other_than_the_SAP_records()
        {
            int sap = SapRecord("D1042", "9000000410");
            try
            {
                using (var app = new AppSession(sp))
                {
                    // D1001 is already registered in the site's data and must be refused with
                    // DistributorIDExists.
                    RegisterAsPartner(app, "9000000411", "D1001", "Sree Pumps");
                    Assert.Equal(AppStrings.DistributorIDExists, app.Screen.Dialog.Message);
                    app.Do("answer ok");
                    // D1042 matches the SAP record seeded above, but that record's mobile is
                    // 9000000410, not the 9000000411 typed, so Next must give SAP_Warning.
                    app.Type("[Distributor ID]", "D1042");
                    app.Tap("Next", "button");
                    Assert.Equal(AppStrings.SAP_Warning, app.Screen.Dialog.Message);
                    app.Do("answer ok");
                    Assert.IsType<UnifiedRegistrationScreen>(app.Screen.Page);
                }
            }
            finally
            {
                Drop("Distributor SAP", sap);
            }
        }
    }
}
