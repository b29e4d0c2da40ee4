/*
 * Drives the actions a signed-in user can take on one request's details page, end to end against
 * the SharePoint fixture. Each test seeds a Complaint row with Request, signs in and reaches that
 * row with Open, then steers the screen through AppSession commands (tap, type, pick, toggle,
 * answer, cancel, back). It asserts on the toast text each command returns and on the page or
 * dialog that follows. Afterwards it reads the stored rows back with Row or Seed.Get and checks
 * status, remarks and related list items, passing rows the app created itself to seed.Track.
 * DoAfter, TypeEditor and Stars pick controls by their position among the screen's items, so they
 * depend on the order in which the page lays them out.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dorbelia.Config;
using Dorbelia.IoC;
using Dorbelia.Pages;
using Dorbelia.Session;
using Dorbelia.Tests.Support;
using Dorbelia.Translations;
using DorbeLia.API;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace Dorbelia.Tests
{
    /// <summary>Acting on a request from its details page: resolve, close, prioritise, rate, quote, comment, attachments, copy its number.</summary>
    [Collection("SharePoint")]
    public class RequestActionTests
    {
        /// <summary>
        /// Fixture that xUnit injects for the "SharePoint" collection. It supplies Root for scratch
        /// files and is handed to every AppSession.
        /// </summary>
        readonly SharePointFixture sp;

        public RequestActionTests(SharePointFixture sp)
        {
            this.sp = sp;
        }

        /// <summary>
        /// Sign-in pairs: index 0 is the mobile number and index 1 the password, in the order Open
        /// and the clipboard test pass them to SignIn.
        /// </summary>
        internal static readonly string[] Customer = { "9000000001", "customer1" }, Distributor = { "9000000002", "distributor1" },
            Engineer = { "9000000003", "engineer1" }, RSE = { "9000000004", "rse12345" }, Manager = { "9000000005", "manager1" }, RSM = { "9000000008", "rsm12345" };

        /// <summary>A request of Asha Rao (customer 1) for her own pump, with full contact details, with Sree Pumps (distributor 1, RSE 1, region 1).</summary>
        internal static JObject Request(Seed seed, string status, string assignedTo = "Service Engineer", object extra = null)
        {
            // Each call seeds a new pump whose serial ends in the first six hex digits of a fresh
            // Guid ("N" format has no hyphens). Two requests in one test, as in the threshold
            // test, therefore get separate pumps.
            var pump = seed.Pump(1, "1100101", "SN" + Guid.NewGuid().ToString("N").Substring(0, 6));
            // ServiceEngineerIdId is filled only for the default assignee "Service Engineer"; for
            // "Distributor" it becomes a null token. AssignedToId stays "1" in every case.
            var fields = JObject.FromObject(new
            {
                CustomerIdId = 1, CustomerAndProductIdId = (int)pump["Id"], ProductIdId = (int)pump["ProductIdId"], DistributorIDId = 1, RSEIDId = 1, RegionIDId = 1,
                ServiceEngineerIdId = assignedTo == "Service Engineer" ? 1 : (int?)null, CurrentStatus = status, AssignedToRole = assignedTo, AssignedToId = "1",
                ServiceNature = "Warranty", ProductCategory = "Domestic (Residential)", ContactPersonName = "Asha Rao", ContactPersonMobileNumber = "9000000001",
                AddressLine1 = "12 Residency Road", AddressLine2 = "Koramangala", City = "Bengaluru", State = "Karnataka", CountryName = "India", Pincode = "560034"
            });
            // With no extra, an empty object is merged and the defaults stand. Otherwise extra's
            // properties are added, or replace a default of the same name, e.g. MyVisitLatitude is
            // added and FOCRequested is set.
            fields.Merge(JObject.FromObject(extra ?? new object()));
            // The returned row is what the tests read Id and ComplaintID from; its other fields
            // are the values at seeding time.
            return seed.Post("Complaint", fields);
        }

        /// <summary>
        /// Reads the row again by list Id, so assertions see what the app wrote rather than the
        /// snapshot returned by Request.
        /// </summary>
        internal static JObject Row(JObject request) => Seed.Get("Complaint", "Id eq " + request["Id"]);

        /// <summary>Signs in and opens the request through Search.</summary>
        internal static AppSession Open(SharePointFixture sp, string[] user, JObject request)
        {
            // Callers own the session and dispose of it through their using blocks.
            var app = new AppSession(sp);
            app.SignIn(user[0], user[1]);
            app.Do("toolbar Search");
            // The search runs on the human-readable ComplaintID, not the list Id.
            app.Type("Request ID", (string)request["ComplaintID"]);
            // Find returns the item number of the Request ID field, and "done" is sent to that
            // field to run the search.
            app.Do("done " + app.Find("Request ID"));
            app.Tap((string)request["ComplaintID"], "row");
            // Fails the test right here if the tap did not open the details page, so later steps
            // never act on the wrong screen.
            Assert.IsType<ComplaintDetailsPage2>(app.Screen.Page);
            return app;
        }

        /// <summary>Acts on the first item of the kind after the one holding the anchor text.</summary>
        internal static string DoAfter(AppSession app, string verb, string anchor, string kind, string text = "")
        {
            // Print runs before Items is read, as in TypeEditor and Stars.
            app.Screen.Print();
            var items = app.Screen.Items.ToList();
            // If no item holds the anchor, FindIndex gives -1, Skip(0) searches from the top, and
            // the first item of the kind on screen is used.
            var at = items.FindIndex(i => i.Text.Contains(anchor));
            // First throws when no item of the kind follows the anchor. Example: anchor at index
            // 4, buttons at 2 and 7 gives "tap <number of 7> ". The text may be empty, which
            // leaves a trailing space.
            return app.Do(verb + " " + items.Skip(at + 1).First(i => i.Kind == kind).Number + " " + text);
        }

        internal static string TypeEditor(AppSession app, int index, string text)
        {
            app.Screen.Print();
            // index counts editors only, from zero, in screen order; ElementAt throws when there
            // are fewer editors.
            return app.Do("type " + app.Screen.Items.Where(i => i.Kind == "editor").ElementAt(index).Number + " " + text);
        }

        static string Stars(AppSession app, int stars)
        {
            app.Screen.Print();
            // Rating items are counted in screen order, so stars 1 to 5 map to indexes 0 to 4.
            // Stars(app, 4) taps the fourth; stars 0 throws.
            return app.Do("tap " + app.Screen.Items.Where(i => i.Text.StartsWith("rating_")).ElementAt(stars - 1).Number);
        }

        [Fact]
        public void Distributor_resolves_a_visited_request_once_the_details_fit()
        {
            using (var seed = new Seed())
            {
                // Visit coordinates are seeded so Resolve is allowed; the next test leaves them
                // out and is refused.
                var request = Request(seed, "In Progress", extra: new { MyVisitLatitude = "12.93", MyVisitLongitude = "77.62" });
                using (var app = Open(sp, Distributor, request))
                {
                    app.Tap("(" + AppStrings.Resolve + ")", "button");
                    Assert.IsType<ResolvePage>(app.Screen.Page);
                    // Service details of 256 characters trip the length check on the first submit,
                    // while the spare-part editor holds valid text.
                    TypeEditor(app, 0, new string('x', 256));
                    TypeEditor(app, 1, "Impeller SP-1001");
                    Assert.Contains("[toast] " + AppStrings.AlertServiceDetailsLengthExceeded, app.Tap("Submit", "button"));
                    // Only the first editor is shortened; the second keeps its text, and the retry
                    // succeeds.
                    TypeEditor(app, 0, "Replaced the impeller");
                    Assert.Contains("[toast] " + AppStrings.Resolved_Success, app.Tap("Submit", "button"));
                    Assert.IsType<ComplaintDetailsPage2>(app.Screen.Page);
                }
                var row = Row(request);
                // Both editors end up in UpdatedRemarks, joined by a newline, in editor order.
                Assert.Equal(("Resolved", "Replaced the impeller\nImpeller SP-1001"), ((string)row["CurrentStatus"], (string)row["UpdatedRemarks"]));
                Assert.NotNull((DateTime?)row["Resolved_Date"]);
                // The log entry keeps the status from before the action.
                Assert.Equal("In Progress", (string)WorkingRequestTests.Logged(request, "DistResolved")["OldStatus"]);
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData(false)]
        public void Resolving_without_a_marked_visit_or_an_FOC_is_refused(bool? focRequested)
        {
            using (var seed = new Seed())
            {
                // The null case seeds no FOCRequested field and the false case seeds it as false.
                // Neither has visit coordinates.
                var request = Request(seed, "In Progress", extra: focRequested.HasValue ? new { FOCRequested = focRequested.Value } : null);
                using (var app = Open(sp, Engineer, request))
                {
                    // The refusal comes on the Resolve tap itself, before any form opens, and the
                    // page stays on the details.
                    Assert.Contains("[toast] " + AppStrings.Resolve_Before_MarkMyVisit, app.Tap("(" + AppStrings.Resolve + ")", "button"));
                    Assert.IsType<ComplaintDetailsPage2>(app.Screen.Page);
                }
                // Confirms the refusal left the stored status untouched.
                Assert.Equal("In Progress", (string)Row(request)["CurrentStatus"]);
            }
        }

        [Fact]
        public void RSE_tele_closes_a_request_with_a_comment_after_confirming()
        {
            using (var seed = new Seed())
            {
                var request = Request(seed, "Assigned", "Distributor");
                using (var app = Open(sp, RSE, request))
                {
                    // Taps the first button after the tele-closure label.
                    DoAfter(app, "tap", AppStrings.TeleClosureOfIssue, "button");
                    // Submit must be disabled until a comment is typed.
                    app.Find("(Submit) (disabled)", "button");
                    TypeEditor(app, 0, "Solved on the phone");
                    app.Tap("Submit", "button");
                    // Submit only raises a confirmation dialog; nothing is stored until it is
                    // answered yes.
                    Assert.Equal(AppStrings.AlertReqeustClose, app.Screen.Dialog.Title);
                    Assert.Contains("[toast] " + AppStrings.Closed_successfully, app.Do("answer yes"));
                }
                var row = Row(request);
                Assert.Equal(("Closed", "Solved on the phone"), ((string)row["CurrentStatus"], (string)row["UpdatedRemarks"]));
                // The log key joins the action, the actor's display name and the actor's role with
                // a fixed separator character.
                WorkingRequestTests.Logged(request, "TeleClosure\u1D25Vikram Iyer\u1D25Regional Service Engineer");
            }
        }

        [Fact]
        public void Regional_manager_closes_a_rated_request_of_the_region()
        {
            using (var seed = new Seed())
            {
                // Seeded with an engineer rating already in place, which the test name calls a
                // rated request.
                var request = Request(seed, "Resolved", extra: new { ServiceEngineerRating = 2 });
                using (var app = Open(sp, RSM, request))
                {
                    DoAfter(app, "tap", AppStrings.Close_desc, "button");
                    TypeEditor(app, 0, "Pump replaced");
                    app.Tap("Submit", "button");
                    Assert.Contains("[toast] " + AppStrings.Closed_successfully, app.Do("answer yes"));
                }
                var row = Row(request);
                // UpdatedBy holds the closer's role name, not a user id.
                Assert.Equal(("Closed", "Regional Service Manager"), ((string)row["CurrentStatus"], (string)row["UpdatedBy"]));
                Assert.Equal("Resolved", (string)WorkingRequestTests.Logged(request, "RSMClose")["OldStatus"]);
            }
        }

        [Fact]
        public void Management_marks_an_open_request_as_high_priority()
        {
            using (var seed = new Seed())
            {
                var request = Request(seed, "Assigned", "Distributor");
                using (var app = Open(sp, Manager, request))
                {
                    // The toggle command itself returns the update toast.
                    Assert.Contains("[toast] " + AppStrings.UpdateSuccess, DoAfter(app, "toggle", AppStrings.MarkAsImportantRequest, "switch"));
                }
                Assert.True((bool)Row(request)["HighPriority"]);
                // Marking also adds an item to a separate HighPriority list, keyed by the
                // complaint's list Id.
                var entry = Seed.Get("HighPriority", "ComplaintItemIDId eq " + request["Id"]);
                // The app created this item, so it is handed to the seed.
                seed.Track("HighPriority", (int)entry["Id"]);
                // The escalation records the role and the signed-in manager's id.
                Assert.Equal(("Management", 1), ((string)entry["HighPriorityEscalatedByRole"], (int)entry["HighPriorityEscalatedById"]));
                WorkingRequestTests.Logged(request, "HighPriority");
            }
        }

        [Fact]
        public void RSE_takes_an_escalated_request_to_itself()
        {
            using (var seed = new Seed())
            {
                // Escalated is seeded as true because the test covers an escalated request.
                var request = Request(seed, "Assigned", "Distributor", new { Escalated = true });
                using (var app = Open(sp, RSE, request))
                {
                    Assert.Contains("[toast] " + AppStrings.UpdateSuccess, DoAfter(app, "toggle", AppStrings.Assign_to_me, "switch"));
                }
                var row = Row(request);
                // The status stays Assigned; only the assignee role and id change, to the
                // engineer's id "1".
                Assert.Equal(("Assigned", "Regional Service Engineer", "1"), ((string)row["CurrentStatus"], (string)row["AssignedToRole"], (string)row["AssignedToId"]));
                WorkingRequestTests.Logged(request, "RSEAssignToSelf");
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Customer_rating_at_the_low_threshold_needs_a_reason_and_keeps_the_request_open(bool raisedAfterTheReason)
        {
            using (var seed = new Seed())
            {
                var request = Request(seed, "Resolved");
                using (var app = Open(sp, Customer, request))
                {
                    app.Tap("(" + AppStrings.Rate + ")", "button");
                    // Tapping exactly the threshold's stars brings up the reason picker, which
                    // starts on the delayed option.
                    Stars(app, DorbeliaConfiguration.LOW_RATING_THRESHOLD);
                    app.Do("pick " + app.Find(AppStrings.Feedback_delayed, "picker") + " " + AppStrings.Feedback_not_solved);
                    // Submit is still disabled after a reason is picked, until a description is
                    // typed.
                    app.Find("(Submit) (disabled)", "button");
                    if (raisedAfterTheReason)
                    {
                        // Raising to 5 stars after the reason is chosen sends the other branch.
                        Stars(app, 5);
                    }
                    app.Type(AppStrings.PlaceholderDescription, "Still trips");
                    app.Tap("Submit", "button");
                    // The thank-you message greets the contact by name, then adds the text for the
                    // rating band.
                    Assert.Equal(string.Format(AppStrings.Dear_x, "Asha Rao") + "\n" + (raisedAfterTheReason ? AppStrings.Tu_5 : AppStrings.Tu_3), app.Screen.Dialog.Message);
                    // The dialog is dismissed with cancel.
                    app.Do("cancel");
                }
                var row = Row(request);
                // The low branch expects the request to stay Resolved with rating 2, the star
                // count tapped, and the reason prefixed to the text with " - ". The raised branch
                // expects Closed, 5, and the text alone.
                Assert.Equal(raisedAfterTheReason ? ("Closed", 5, "Still trips") : ("Resolved", 2, AppStrings.Feedback_not_solved + " - Still trips"),
                    ((string)row["CurrentStatus"], (int)row["ServiceEngineerRating"], (string)row["ServiceEngineerRatingComments"]));
            }
        }

        [Fact]
        public async Task A_customer_rating_above_the_low_threshold_closes_the_request()
        {
            using (var seed = new Seed())
            {
                var low = Request(seed, "Resolved");
                var good = Request(seed, "Resolved");
                // No AppSession is used here, so the current user is set straight on
                // SessionManager before the API calls.
                SessionManager.CurrentUser = new User { ID = "1", Role = Role.Customer, FirstName = "Asha", LastName = "Rao" };
                // Rating exactly at the threshold should leave the request Resolved.
                await ComplaintAPI.UpdateCustomerRating(low["Id"].ToString(), DorbeliaConfiguration.LOW_RATING_THRESHOLD, "meh", true, "Resolved");
                // One star above the threshold should close it.
                await ComplaintAPI.UpdateCustomerRating(good["Id"].ToString(), DorbeliaConfiguration.LOW_RATING_THRESHOLD + 1, "fine", true, "Resolved");
                Assert.Equal("Resolved", (string)Row(low)["CurrentStatus"]);
                Assert.Equal("Closed", (string)Row(good)["CurrentStatus"]);
            }
        }

        [Fact]
        public void Distributor_rates_the_customer_once()
        {
            using (var seed = new Seed())
            {
                var request = Request(seed, "Resolved");
                using (var app = Open(sp, Distributor, request))
                {
                    app.Tap("(" + AppStrings.Rate + ")", "button");
                    // Four stars, with no reason picker on this path.
                    Stars(app, 4);
                    TypeEditor(app, 0, "Helpful and available");
                    app.Tap("Submit", "button");
                    Assert.Equal(AppStrings.Thankyou_feedback, app.Screen.Dialog.Message);
                    app.Do("cancel");
                    Assert.IsType<ComplaintDetailsPage2>(app.Screen.Page);
                    // After rating, the Rate button is gone from the details page, so the customer
                    // can be rated only once.
                    Assert.DoesNotContain(app.Screen.Items, i => i.Text == "(" + AppStrings.Rate + ")");
                    app.Find("Helpful and available", "label");
                }
                var row = Row(request);
                // Rating the customer writes CustomerRating, not the engineer rating, and leaves
                // the status Resolved.
                Assert.Equal((4, "Helpful and available", "Resolved"), ((int)row["CustomerRating"], (string)row["CustomerRatingComments"], (string)row["CurrentStatus"]));
            }
        }

        [Fact]
        public void Distributor_sends_a_service_quote_with_a_valid_price()
        {
            using (var seed = new Seed())
            {
                var request = Request(seed, "Assigned");
                using (var app = Open(sp, Distributor, request))
                {
                    DoAfter(app, "tap", AppStrings.Send_Service_Quote, "button");
                    Assert.IsType<QuotePage>(app.Screen.Page);
                    TypeEditor(app, 0, "Impeller and labour");
                    // A price of 0 is rejected: the invalid label appears and Send stays disabled
                    // even with the other fields filled.
                    app.Type("[Price]", "0");
                    app.Type("[Quote reference no.]", "QT-101");
                    app.Find(AppStrings.Invalid_Quote, "label");
                    app.Find("(Send) (disabled)", "button");
                    // Retyping the price with a valid decimal enables Send.
                    app.Type("[Price]", "1500.50");
                    app.Tap("Send", "button");
                    Assert.Equal(AppStrings.QuoteSent, app.Screen.Dialog.Message);
                    app.Do("cancel");
                    Assert.IsType<ComplaintDetailsPage2>(app.Screen.Page);
                }
                var row = Row(request);
                // Sending a quote moves the request to Confirmation and flags spares as required.
                Assert.Equal(("Confirmation", true), ((string)row["CurrentStatus"], (bool)row["SparesRequired"]));
                var quote = Seed.Get("Purchase Details", "ComplaintItemIDId eq " + request["Id"]);
                seed.Track("Purchase Details", (int)quote["Id"]);
                // The price is stored as the text typed, "1500.50", with the approval status
                // Pending and the seeded customer id.
                Assert.Equal(("Impeller and labour", "1500.50", "QT-101", "Pending", 1),
                    ((string)quote["SparesDetails"], (string)quote["SparesCost"], (string)quote["BillingReferenceNumber"], (string)quote["PurchaseApprovalStatus"], (int)quote["CustomerIdId"]));
            }
        }

        [Fact]
        public void Distributor_gives_the_customers_answer_to_a_sent_quote_and_work_goes_on()
        {
            using (var seed = new Seed())
            {
                // Seeds the state after a quote was sent: status Confirmation with a Pending
                // Purchase Details item.
                var request = Request(seed, "Confirmation", extra: new { SparesRequired = true });
                var quote = seed.Post("Purchase Details", new
                {
                    ComplaintItemIDId = (int)request["Id"], SparesDetails = "Impeller and labour", SparesCost = "1500.50", PurchaseApprovalStatus = "Pending", CustomerIdId = 1
                });
                using (var app = Open(sp, Distributor, request))
                {
                    // The label shows the seeded cost with a rupee sign.
                    app.Find("₹1500.50", "label");
                    app.Do("pick " + app.Find(AppStrings.SelectResponse, "picker") + " " + AppStrings.QuoteReject);
                    app.Find(AppStrings.QuoteRejectedStatus, "label");
                    // Once an answer is given, the response picker is removed from the page.
                    Assert.DoesNotContain(app.Screen.Items, i => i.Kind == "picker" && i.Text.Contains(AppStrings.SelectResponse));
                }
                // The quote item is marked Rejected.
                Assert.Equal("Rejected", (string)Seed.Get("Purchase Details", "Id eq " + quote["Id"])["PurchaseApprovalStatus"]);
                // The request goes back to In Progress.
                Assert.Equal("In Progress", (string)Row(request)["CurrentStatus"]);
                // The log keeps Confirmation as the prior status.
                Assert.Equal("Confirmation", (string)WorkingRequestTests.Logged(request, "QuoteReject")["OldStatus"]);
            }
        }

        [Fact]
        public void Distributor_comments_and_reads_the_comment_back_with_its_author()
        {
            using (var seed = new Seed())
            {
                var request = Request(seed, "Assigned");
                using (var app = Open(sp, Distributor, request))
                {
                    app.Tap("(" + AppStrings.Comment + ")", "button");
                    // Sending an empty comment produces no toast.
                    Assert.DoesNotContain("[toast]", app.Tap(AppStrings.Send, "button"));
                    // The comment box is opened by tapping its label before the editor is typed
                    // into.
                    app.Tap(AppStrings.Your_comments, "label");
                    TypeEditor(app, 0, "Engineer visits tomorrow");
                    Assert.Contains("[toast] " + AppStrings.ToastCommentAdded, app.Tap(AppStrings.Send, "button"));
                    // Back returns to the details page, which should now show the comment.
                    app.Do("back");
                    app.Find("Engineer visits tomorrow", "label");
                    app.Tap("(" + AppStrings.View_All + ")", "button");
                    // The View All list holds a single row: the comment text, " | ", then the
                    // author's display name.
                    Assert.Contains("Engineer visits tomorrow | Sree Pumps", app.Screen.Items.Single(i => i.Kind == "row").Text);
                }
                var comment = Seed.Get("Comments Changes", "ComplaintItemIDId eq " + request["Id"]);
                seed.Track("Comments Changes", (int)comment["Id"]);
                // The stored comment keeps the author's role and the signed-in distributor's id as
                // text.
                Assert.Equal(("Engineer visits tomorrow", "Distributor", "1"), ((string)comment["GF_Comments"], (string)comment["CommentsAddedBy"], (string)comment["UpdatedPersonID"]));
            }
        }

        static void Pick(AppSession app, string source, string path)
        {
            // Opens the picker, answers the source prompt, then answers with the file path.
            app.Tap("(" + AppStrings.Select + ")", "button");
            app.Do("answer " + source);
            app.Do("answer " + path);
        }

        static string Upload(AppSession app)
        {
            // Submits, reads the result dialog's message, and dismisses it with cancel, so the
            // caller is back on the page afterwards.
            app.Tap("Submit", "button");
            var message = app.Screen.Dialog.Message;
            app.Do("cancel");
            return message;
        }

        [Fact]
        public void Distributor_attaches_a_document_downloads_it_and_views_it()
        {
            // Both files are written under the fixture's Root so the picker can be answered with
            // their paths.
            var empty = Path.Combine(sp.Root, "empty.txt");
            var invoice = Path.Combine(sp.Root, "invoice.pdf");
            File.WriteAllText(empty, "");
            File.WriteAllText(invoice, "%PDF-1.4\n%%EOF\n");
            using (var seed = new Seed())
            {
                var request = Request(seed, "Assigned");
                using (var app = Open(sp, Distributor, request))
                {
                    app.Do("toolbar " + AppStrings.Attach_Files);
                    // Submitting before any file is chosen gives the file-select toast.
                    Assert.Contains("[toast] " + AppStrings.FileSelect, app.Tap("Submit", "button"));
                    app.Tap("(" + AppStrings.Select + ")", "button");
                    app.Do("answer " + AppStrings.Other);
                    // The empty file is refused as soon as it is picked, before any upload.
                    Assert.Contains("[toast] " + AppStrings.Empty_file, app.Do("answer " + empty));
                    Pick(app, AppStrings.Other, invoice);
                    TypeEditor(app, 0, "Purchase invoice");
                    Assert.Equal(AppStrings.FileUploadSuccess, Upload(app));
                    // Tapping the document icon opens the options for the attachment.
                    app.Tap("document_view.png", "tappable");
                    var download = app.Tap(AppStrings.AttachmentOptionDownload, "tappable");
                    Assert.Contains("[toast] " + AppStrings.FileDeleteAlert, download);
                    // The download is saved under the session's device directory, in "files".
                    Assert.Contains("[file] saved " + Path.Combine(app.DeviceDir, "files"), download);
                    Assert.Contains("[intent] VIEW file://", app.Tap(AppStrings.AttachmentOptionView, "tappable"));
                }
                var document = Seed.Get("Complaint Documents", "ComplaintItemIDId eq " + request["Id"]);
                seed.Track("Complaint Documents", (int)document["Id"]);
                // The stored document keeps its file name, comment, uploader role and distributor
                // id.
                Assert.Equal(("invoice.pdf", "Purchase invoice", "Distributor", 1), ((string)document["UploadedFileName"], (string)document["GF_Comments"], (string)document["UploadedPersonRole"], (int)document["DistributorIdId"]));
                // The complaint row is flagged as having a document.
                Assert.True((bool)Row(request)["IsDocumentUploaded"]);
            }
        }

        [Fact]
        public void Engineer_attaches_a_camera_and_a_gallery_photo_and_deletes_one()
        {
            var photo = Path.Combine(sp.Root, "pump.jpg");
            // Writes a few fixed bytes as the photo file; the same file is used for both sources.
            File.WriteAllBytes(photo, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 16, 0x4A, 0x46, 0x49, 0x46, 0, 1, 0xFF, 0xD9 });
            using (var seed = new Seed())
            {
                var request = Request(seed, "In Progress");
                using (var app = Open(sp, Engineer, request))
                {
                    // One upload through each source, each opened from the toolbar again.
                    foreach (var source in new[] { AppStrings.Camera, AppStrings.Photos })
                    {
                        app.Do("toolbar " + AppStrings.Attach_Files);
                        Pick(app, source, photo);
                        Assert.Equal(AppStrings.FileUploadSuccess, Upload(app));
                    }
                    // Both uploads are stored before one is deleted.
                    Assert.Equal(2, Seed.All("Complaint Documents", "ComplaintItemIDId eq " + request["Id"]).Count);
                    // Taps the first item whose text holds the document list's path.
                    app.Tap("/Lists/ComplaintDocuments/", "tappable");
                    app.Tap(AppStrings.AttachmentOptionDelete, "tappable");
                    // Delete asks for confirmation before it removes anything.
                    Assert.Equal(AppStrings.AtmtDelConfirmDialogMessage, app.Screen.Dialog.Message);
                    app.Do("answer yes");
                }
                var left = Seed.All("Complaint Documents", "ComplaintItemIDId eq " + request["Id"]);
                // Assert.Single fails unless exactly one document is left, and that one is handed
                // to the seed.
                seed.Track("Complaint Documents", (int)Assert.Single(left)["Id"]);
                // The remaining document records the engineer's id.
                Assert.Equal(1, (int)left[0]["ServiceEngineerIdId"]);
            }
        }

        [Fact]
        public void Tapping_the_request_number_copies_it_on_the_list_and_on_the_details()
        {
            using (var seed = new Seed())
            {
                var request = Request(seed, "Assigned", "Distributor");
                var id = (string)request["ComplaintID"];
                using (var app = new AppSession(sp))
                {
                    // The clipboard is read through the DependencyService on the phone's main
                    // thread.
                    Func<string> pasted = () => app.Phone.MainThread.Invoke(() => DependencyService.Get<IClipBoard>().GetTextFromClipBoard());
                    app.SignIn(Customer[0], Customer[1]);
                    // Tapping the number on the list both reports the copy and places it on the
                    // clipboard.
                    Assert.Contains("[clipboard] " + id, app.Tap(id, "label"));
                    Assert.Equal(id, pasted());
                    // Clears the clipboard so the next check proves the details page copies the
                    // number again. The lambda returns 0 only so it can be passed to Invoke.
                    app.Phone.MainThread.Invoke(() => { DependencyService.Get<IClipBoard>().PutTextToClipBoard(""); return 0; });
                    // Opening the row leads to the details page, where the number label is tapped
                    // again.
                    app.Tap(id, "row");
                    app.Tap(id, "label");
                    Assert.Equal(id, pasted());
                }
            }
        }
    }
}
