using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Pages;
using Dorbelia.Session;
using Dorbelia.Tests.Support;
using Dorbelia.Translations;
using Newtonsoft.Json.Linq;
using SharePointREST.Client;
using SharePointRESTConsole.Utils;
using Xunit;
using static Dorbelia.Tests.RequestActionTests;

namespace Dorbelia.Tests
{
    /// <summary>Free-of-cost spares: the request with spares, its revisions, and its approval chain through the Foc Approval Matrix.</summary>
    [Collection("SharePoint")]
    public class FOCTests
    {
        /// <summary>
        /// Written as the Password of every approver that Approver posts; the L2 approver in the
        /// goodwill test signs in with its own mobile and "manager1".
        /// </summary>
        const string ManagerHash = "a5c297c15e40ac3881db51277613aea3731b673a";
        /// <summary>
        /// Bumped by each Approver call, so two approvers posted within the same tick still get
        /// mobile numbers with different last two digits.
        /// </summary>
        static int counter;
        readonly SharePointFixture sp;

        public FOCTests(SharePointFixture sp)
        {
            this.sp = sp;
        }

        /// <summary>A management user who signs in with manager1.</summary>
        static int Approver(Seed seed, out string mobile, string role = "Management", int? reportingTo = null)
        {
            // A 10-digit mobile built from "93", six digits of the clock and two of the counter.
            // For example, Ticks % 1000000 = 4567 and counter 7 give "93" + "004567" + "07" =
            // "9300456707".
            mobile = "93" + (DateTime.UtcNow.Ticks % 1000000).ToString("D6") + (++counter % 100).ToString("D2");
            // First_Name is the first word of the role, so "Managing Director" gives "Managing". A
            // null reportingTo leaves ReportingToId empty, which makes the user the top of its
            // chain. The new list item Id is returned for use as an approver id.
            return (int)seed.Post("Management", new { First_Name = role.Split(' ')[0], LastName = "Test", MobileNumber = mobile, CountryName = "India", Password = ManagerHash, User_Role = role, ReportingToId = reportingTo, Is_Active = true })["Id"];
        }

        /// <summary>
        /// For approvers that are only referenced by id and never sign in through the login page.
        /// </summary>
        static int Approver(Seed seed, string role = "Management", int? reportingTo = null) => Approver(seed, out _, role, reportingTo);

        static int Foc(Seed seed, JObject request, object fields)
        {
            // Defaults every seeded FOC to revision 1, pending and requested by distributor 1,
            // tied to the request through ComplaintItemIDId.
            var foc = JObject.FromObject(new { ComplaintItemIDId = (int)request["Id"], Revision = 1, FOCApprovalStatus = "Pending", FOCRequestedByUser = "Distributor", FOCRequestedById = 1, FOCDescription = "Impeller and seal" });
            // Merge replaces defaults that share a name with the given fields and adds the rest.
            // For example, FOCApprovalStatus = "Rejected" in the revise test overrides "Pending".
            foc.Merge(JObject.FromObject(fields));
            // The Id is what Spare, Seed.Get and the FOC filters use to find this row again.
            return (int)seed.Post("FOC", foc)["Id"];
        }

        /// <summary>
        /// One row per spare and quantity, so an FOC with two spares needs two calls.
        /// </summary>
        static void Spare(Seed seed, JObject request, int foc, int spare, int quantity) =>
            seed.Post("Spares FOC Used", new { ComplaintId = (int)request["Id"], FOCIdId = foc, SpareIdId = spare, Quantity = quantity });

        /// <summary>The FOC rows of the request, newest first.</summary>
        static JObject[] Focs(JObject request) =>
            Seed.All("FOC", "ComplaintItemIDId eq " + request["Id"]).Cast<JObject>().OrderByDescending(r => (int)r["Id"]).ToArray();

        /// <summary>Removes an FOC the app made, and its spares, with the seed.</summary>
        static void Track(Seed seed, JObject foc)
        {
            // The app created this row, not the seed, so it has to be registered for removal here.
            seed.Track("FOC", (int)foc["Id"]);
            // Spares are looked up by FOCIdId at call time, so this must run after the app has
            // finished saving the FOC and its spares.
            foreach (var used in Seed.All("Spares FOC Used", "FOCIdId eq " + foc["Id"]))
            {
                seed.Track("Spares FOC Used", (int)used["Id"]);
            }
        }

        /// <summary>
        /// Fills the session user directly, skipping the login page, so that in-process FOCMatrix
        /// and FOCApi calls act as this management user. For example, "Managing Director" becomes
        /// the RoleTitle and "Managing" the first name.
        /// </summary>
        static void SignIn(int id, string title) =>
            SessionManager.CurrentUser = new User { ID = id.ToString(), Role = Role.Management, RoleTitle = title, FirstName = title.Split(' ')[0], LastName = "Test" };

        static void Approve(AppSession app, bool accept, string comment)
        {
            // Show reveals the Accept and Reject buttons on the details page.
            app.Tap("(" + AppStrings.Show + ")", "button");
            app.Tap("(" + (accept ? AppStrings.Accept : AppStrings.Reject) + ")", "button");
            // Both Accept and Reject lead to the same approval page; only the chosen button
            // differs.
            Assert.IsType<FOCApprovalPage>(app.Screen.Page);
            // Submit stays disabled until a comment has been typed.
            app.Find("(Submit) (disabled)", "button");
            // The comment goes into the first editor on the approval page.
            TypeEditor(app, 0, comment);
            Assert.Contains("[toast] " + AppStrings.UpdateSuccess, app.Tap("Submit", "button"));
            // After a successful submit the app returns to the FOC details page, where callers
            // look for the resulting status label.
            Assert.IsType<FOCDetailsPage>(app.Screen.Page);
        }

        /// <summary>
        /// A warranty FOC with one spare picked twice is saved as revision 1 and waits on the
        /// Dorbelia Engineer.
        /// </summary>
        [Fact]
        public void Distributor_requests_a_warranty_FOC_with_spares_picked_from_the_catalogue()
        {
            using (var seed = new Seed())
            {
                var request = Request(seed, "Assigned");
                using (var app = Open(sp, RequestActionTests.Distributor, request))
                {
                    // The Request button opens the FOC form for this request.
                    app.Tap("(" + AppStrings.Request + ")", "button");
                    app.Do("pick " + app.Find("Select the reason", "picker") + " " + FOCType.WARRANTY.DisplayName);
                    TypeEditor(app, 0, "Impeller broken");
                    // With a reason and description but no spare yet, Submit is still disabled.
                    app.Find("(Submit) (disabled)", "button");
                    // Picking SP-1001 twice adds to one row instead of making two rows, as the Qty
                    // 2 check below shows.
                    for (int i = 0; i < 2; i++)
                    {
                        app.Tap("ic_add_main.png", "image");
                        Assert.IsType<SpareSelectionPage>(app.Screen.Page);
                        app.Tap("SP-1001", "row");
                        app.Tap(AppStrings.Select, "button");
                    }
                    app.Tap("ic_add.png", "image");
                    Assert.Contains("SP-1001 | Impeller for 1 HP submersible | Qty | 2", app.Screen.Items.Single(i => i.Kind == "row").Text);
                    Assert.Contains("[toast] " + AppStrings.FOC_success, app.Tap("Submit", "button"));
                    app.Find(AppStrings.Action_desc_FOC_Pending, "label");
                }
                // Exactly one FOC row must exist for the request after submitting.
                var foc = Assert.Single(Focs(request));
                Track(seed, foc);
                // A warranty FOC starts at the Dorbelia Engineer step with engineer id 1. The cost
                // of 1700 is 2 × 850, the cost the revise test gets for a single unit of spare 1
                // (SP-1001).
                Assert.Equal((1, "Dorbelia Engineer", 1, 1700.0, "Warranty", "Pending"),
                    ((int)foc["Revision"], (string)foc["CurrentApprover"], (int)foc["DorbeliaEngineerId"], (double)foc["FOCCost"], (string)foc["FOCReason"], (string)foc["FOCApprovalStatus"]));
                var used = Assert.Single(Seed.All("Spares FOC Used", "FOCIdId eq " + foc["Id"]));
                Assert.Equal((1, 2), ((int)used["SpareIdId"], (int)used["Quantity"]));
                // The complaint row mirrors the FOC's status and links to it through FOCIdId.
                var row = Row(request);
                Assert.Equal(("Pending", (int)foc["Id"]), ((string)row["FOCStatus"], (int)row["FOCIdId"]));
            }
        }

        /// <summary>
        /// A rejected revision 1 is revised in the app into a pending revision 2 with fewer spares.
        /// </summary>
        [Fact]
        public void Distributor_revises_a_rejected_FOC_as_its_next_revision()
        {
            using (var seed = new Seed())
            {
                // FOCStatus "Rejected" on the complaint is what makes the Revise button appear.
                var request = Request(seed, "Assigned", extra: new { FOCStatus = "Rejected", FOCRequested = true });
                // Revision 1 is seeded as rejected at the engineer step, with spares 1 and 2
                // attached below.
                int first = Foc(seed, request, new { FOCReason = "Warranty", FOCCost = 1270, FOCApprovalStatus = "Rejected", CurrentApprover = "Dorbelia Engineer", DorbeliaEngineerId = 1 });
                Spare(seed, request, first, 1, 1);
                Spare(seed, request, first, 2, 1);
                using (var app = Open(sp, RequestActionTests.Distributor, request))
                {
                    app.Tap("(" + AppStrings.Revise + ")", "button");
                    // The toolbar Edit opens the request form filled with revision 1's spares.
                    app.Do("toolbar " + AppStrings.Edit_FOC);
                    Assert.IsType<FoCRequestPage>(app.Screen.Page);
                    // Taps the image that follows the SP-1002 row, which removes that spare from
                    // the draft.
                    DoAfter(app, "tap", "SP-1002", "image");
                    TypeEditor(app, 0, "Impeller only");
                    Assert.Contains("[toast] " + AppStrings.FOC_success, app.Tap("Submit", "button"));
                    app.Find("Impeller only", "label");
                }
                // Newest first, so focs[0] is the revision the app just created.
                var focs = Focs(request);
                // Only the new revision is tracked, because revision 1 was posted by the seed.
                Track(seed, focs[0]);
                // The revision number goes up to 2, the status returns to Pending, and the cost
                // drops to 850 for the one remaining unit of spare 1.
                Assert.Equal((2, "Pending", 850.0, "Impeller only"), ((int)focs[0]["Revision"], (string)focs[0]["FOCApprovalStatus"], (double)focs[0]["FOCCost"], (string)focs[0]["FOCDescription"]));
                // Only spare 1 is attached to the new revision; SP-1002 was not copied over.
                Assert.Equal(1, (int)Assert.Single(Seed.All("Spares FOC Used", "FOCIdId eq " + focs[0]["Id"]))["SpareIdId"]);
                // The complaint now points at revision 2, not the rejected revision 1.
                Assert.Equal(("Pending", (int)focs[0]["Id"]), ((string)Row(request)["FOCStatus"], (int)Row(request)["FOCIdId"]));
            }
        }

        /// <summary>
        /// A rejection at the engineer step ends the FOC at once, with no later approver involved.
        /// </summary>
        [Fact]
        public void RSE_rejects_a_pending_warranty_FOC_with_a_comment()
        {
            using (var seed = new Seed())
            {
                // The FOC sits at the Dorbelia Engineer step, which the RSE user works.
                var request = Request(seed, "In Progress", extra: new { FOCStatus = "Pending", FOCRequested = true });
                int id = Foc(seed, request, new { FOCReason = "Warranty", FOCCost = 850, CurrentApprover = "Dorbelia Engineer", DorbeliaEngineerId = 1 });
                Spare(seed, request, id, 1, 1);
                using (var app = Open(sp, RequestActionTests.RSE, request))
                {
                    Approve(app, false, "Not covered");
                    app.Find("Rejected", "label");
                }
                var foc = Seed.Get("FOC", "Id eq " + id);
                // A rejection still fills the engineer's status, comment and FOCApprovedByUser
                // (set to the RSE role title), and the whole FOC becomes Rejected.
                Assert.Equal(("Rejected", "Rejected", "Not covered", "Regional Service Engineer"),
                    ((string)foc["FOCApprovalStatus"], (string)foc["DorbeliaEngineerStatus"], (string)foc["DorbeliaEngineerComments"], (string)foc["FOCApprovedByUser"]));
                Assert.Equal("Rejected", (string)Row(request)["FOCStatus"]);
            }
        }

        /// <summary>
        /// A goodwill FOC of 20000 approved at L1 moves on to L2, and L2's approval is the final
        /// one.
        /// </summary>
        [Fact]
        public void A_goodwill_FOC_goes_up_the_chain_until_an_approvers_slab_covers_its_cost()
        {
            using (var seed = new Seed())
            {
                // The L2 mobile is kept because L2 signs in through the login page later.
                int l2 = Approver(seed, out string l2Mobile);
                var request = Request(seed, "In Progress", extra: new { FOCStatus = "Pending", FOCRequested = true });
                // The chain is seeded as L1 approver id 1, then the new l2 user, with L1 as the
                // current step.
                int id = Foc(seed, request, new { FOCReason = "Commercial Goodwill", FOCCost = 20000, CurrentApprover = "L1Approver", L1ApproverId = 1, L2ApproverId = l2 });
                Spare(seed, request, id, 1, 20);
                using (var app = Open(sp, Manager, request))
                {
                    Approve(app, true, "Fine at L1");
                }
                var foc = Seed.Get("FOC", "Id eq " + id);
                // L1's approval only moves the FOC to L2; the overall status and the complaint's
                // FOCStatus stay Pending.
                Assert.Equal(("L2Approver", "Approved", "Pending"), ((string)foc["CurrentApprover"], (string)foc["L1Status"], (string)foc["FOCApprovalStatus"]));
                Assert.Equal("Pending", (string)Row(request)["FOCStatus"]);
                // Signs in as the L2 user with its generated mobile and "manager1".
                using (var app = Open(sp, new[] { l2Mobile, "manager1" }, request))
                {
                    Approve(app, true, "Fine at L2");
                    app.Find("Approved", "label");
                }
                foc = Seed.Get("FOC", "Id eq " + id);
                // L2's approval finishes the FOC, and FOCApprovedById records L2, not L1.
                Assert.Equal(("Approved", "Approved", l2), ((string)foc["L2Status"], (string)foc["FOCApprovalStatus"], (int)foc["FOCApprovedById"]));
                Assert.Equal("Approved", (string)Row(request)["FOCStatus"]);
            }
        }

        /// <summary>
        /// FetchFOCUsers picks the chain from the matrix slabs for the cost and nature, and
        /// PromoteFOC moves an FOC along that chain.
        /// </summary>
        [Fact]
        public async Task The_approvers_follow_the_matrix_slabs_for_the_cost_and_the_nature()
        {
            using (var seed = new Seed())
            {
                // l3 is posted first so l2 can report to it, and l1 is posted last so it reports
                // to l2.
                int l3 = Approver(seed), l2 = Approver(seed, reportingTo: l3), l1 = Approver(seed, reportingTo: l2);
                // Distributor 1 with RSE 1 and reporting user l1. FetchFOCUsers builds the
                // approver chain starting from these two ids.
                SessionManager.CurrentUser = new User { ID = "1", Role = Role.Distributor, RSEFK = 1, ReportingFK = l1 };
                // A warranty of 2000 needs only the engineer step: the engineer id is the RSEFK of
                // 1, and no L1 or L2 approver is set.
                var warranty = (await FOCMatrix.FetchFOCUsers(new FOCDraft { FocType = FOCType.WARRANTY, Amount = 2000 })).PrepareFOC();
                Assert.Equal((1, null, null), (warranty.DorbeliaEngineerId, warranty.L1ApproverId, warranty.L2ApproverId));
                // Goodwill at 60000 goes through L1, L2 and L3 along the ReportingTo links, with
                // no MD step.
                var goodwill = (await FOCMatrix.FetchFOCUsers(new FOCDraft { FocType = FOCType.COMMERCIAL_GOODWILL, Amount = 60000 })).PrepareFOC();
                Assert.Equal((null, l1, l2, l3, null), (goodwill.DorbeliaEngineerId, goodwill.L1ApproverId, goodwill.L2ApproverId, goodwill.L3ApproverId, goodwill.MDId));
                // A warranty of 60000 cannot be given an approver chain from this setup. The
                // exception message ends with ERROR_MG followed by "1".
                var broken = await Assert.ThrowsAsync<FOCHierarchyException>(() => FOCMatrix.FetchFOCUsers(new FOCDraft { FocType = FOCType.WARRANTY, Amount = 60000 }));
                Assert.EndsWith(FOCHierarchyException.ERROR_MG + "1", broken.Message);

                // A goodwill slab of L2 reaching further does not close a warranty FOC at L2.
                seed.Post("Foc Approval Matrix", new { ServiceNature = "Commercial Goodwill", Min = 50000, Max = 80000, ApproverRole = "L2Approver" });
                // Clears the static matrix cache so PromoteFOC loads the matrix again with the
                // slab just posted.
                FOCMatrix.FOC_MATRIX.Clear();
                try
                {
                    // PromoteFOC acts as the signed-in user, here the L2 approver.
                    SignIn(l2, "Management");
                    var payload = await FOCMatrix.PromoteFOC(new FOC { FOCReason = "Warranty", FOCCost = 60000, CurrentApprover = "L2Approver" }, "Fine at L2");
                    // The warranty moves on to L3, and no final status is set in the payload.
                    Assert.Equal(("L3Approver", null), ((string)payload["CurrentApprover"], (string)payload["FOCApprovalStatus"]));
                }
                finally
                {
                    // Clears the cache again so later tests load a matrix without the slab the
                    // seed removes.
                    FOCMatrix.FOC_MATRIX.Clear();
                }
            }
        }

        /// <summary>
        /// Two top approvers act on one fetched copy: a stale write is refused with 412, and
        /// ApproveFOC on the same old copy still completes the FOC.
        /// </summary>
        [Fact]
        public async Task An_approval_on_a_copy_the_other_top_approver_changed_meanwhile_conflicts_and_the_retry_completes_it()
        {
            using (var seed = new Seed())
            {
                int md = Approver(seed, "Managing Director"), cfo = Approver(seed, "Chief Finance Officer");
                var request = Request(seed, "In Progress", extra: new { FOCStatus = "Pending", FOCRequested = true });
                // The FOC sits at the MD step with L3 already approved, and both MD and CFO are
                // set.
                int id = Foc(seed, request, new { FOCReason = "Warranty", FOCCost = 150000, CurrentApprover = "MD", MDId = md, CFOId = cfo, L3Status = "Approved" });
                var complaint = new Complaint { Id = (int)request["Id"], CurrentStatus = "In Progress" };
                // One copy is fetched and reused by both approvers, so its etag goes stale once
                // the CFO saves.
                var foc = (FOC)(await FOCApi.GetLastFOC(complaint.Id)).Data;

                SignIn(md, "Managing Director");
                // Builds MD's update from the copy; the payload carries the copy's etag and is
                // sent by hand below.
                var byMD = await FOCMatrix.PromoteFOC(foc, "MD ok");
                SignIn(cfo, "Chief Finance Officer");
                // The CFO's approval on the same copy succeeds and changes the row, so the copy's
                // etag is now out of date.
                Assert.True((await FOCApi.ApproveFOC(foc, complaint, "CFO ok")).IsSuccess);
                var etag = (string)byMD["etag"];
                // The etag is taken out of the body because UpdateItem receives it as its own
                // argument.
                byMD.Remove("etag");
                var stale = await SharePointClient.UpdateItem("FOC", id.ToString(), JSONHelper.BuildListItem("FOC", byMD), etag);
                // Writing MD's payload with the old etag is refused with 412 Precondition Failed.
                Assert.Equal(HttpStatusCode.PreconditionFailed, stale.StatusCode);
                // The FOC is still Pending: the CFO's approval alone does not finish it, and MD's
                // stale write did not land.
                Assert.Equal("Pending", (string)Seed.Get("FOC", "Id eq " + id)["FOCApprovalStatus"]);

                SignIn(md, "Managing Director");
                // The retry through ApproveFOC with the same old copy succeeds, so ApproveFOC gets
                // past the changed row.
                Assert.True((await FOCApi.ApproveFOC(foc, complaint, "MD ok")).IsSuccess);
                var row = Seed.Get("FOC", "Id eq " + id);
                // Both top approvals are recorded, and only then is the FOC and the complaint
                // Approved.
                Assert.Equal(("Approved", "Approved", "Approved"), ((string)row["MDStatus"], (string)row["CFOStatus"], (string)row["FOCApprovalStatus"]));
                Assert.Equal("Approved", (string)Row(request)["FOCStatus"]);
            }
        }
    }
}
