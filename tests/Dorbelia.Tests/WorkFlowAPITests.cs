/*
 * Calls WorkFlowAPI's status changes against complaints posted to the in-process server and checks
 * the stored complaint and the status-change log row. SignIn sets SessionManager.CurrentUser
 * directly with ID "1", which is also the UpdatedPersonID each log row must carry. The tests cover
 * a forward with reassignment, the FOC request and approval, and a failed escalation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Session;
using Dorbelia.Tests.Support;
using DorbeLia.API;
using Newtonsoft.Json.Linq;
using SharePointREST.Client;
using Xunit;
using WebResponse = Dorbelia.Api.WebResponse;

namespace Dorbelia.Tests
{
    [Collection("SharePoint")]
    public class WorkFlowAPITests
    {
        /// <summary>
        /// The fixture is taken only so the collection's server is running and the library is
        /// signed in before any test runs.
        /// </summary>
        public WorkFlowAPITests(SharePointFixture fixture)
        {
        }

        static void SignIn(Role role, string first, string last, string company = null) =>
            SessionManager.CurrentUser = new User { ID = "1", Role = role, FirstName = first, LastName = last, CompanyName = company };

        static async Task<int> Post(string list, string entity, object fields)
        {
            var item = JObject.FromObject(fields);
            item["__metadata"] = new JObject { ["type"] = "SP.Data." + entity + "ListItem" };
            var res = await SharePointClient.Post(list, item.ToString(), true);
            Assert.Equal(HttpStatusCode.Created, res.StatusCode);
            return (int)JObject.Parse(await res.Content.ReadAsStringAsync())["Id"];
        }

        /// <summary>
        /// A random ComplaintID keeps runs apart; the returned value is the list item's Id, which
        /// the workflow calls take.
        /// </summary>
        static Task<int> NewComplaint(string status = "Assigned", string assignedTo = "Service Engineer") =>
            Post("Complaint", "Complaint", new
            {
                ComplaintID = "SR" + Guid.NewGuid().ToString("N").Substring(0, 8),
                CurrentStatus = status,
                AssignedToRole = assignedTo,
                AssignedToId = "1",
                CustomerIdId = 1,
                DistributorIDId = 1,
                RSEIDId = 1,
                ServiceEngineerIdId = 1,
                ProductCategory = "Domestic (Residential)",
                Latitude = 12.93,
                Longitude = 77.62
            });

        static async Task<Complaint> Read(int id) =>
            (await GenericListAPI.GetOne<Complaint>(ListNames.Camplaints, $"Id eq {id}")).Data as Complaint;

        /// <summary>
        /// Polls up to 100 times at 50 ms, about 5 seconds, because the log row may appear only
        /// after the workflow call has returned. Assert.Single then requires exactly one row.
        /// </summary>
        static async Task<StatusChange> Logged(int id)
        {
            for (int i = 0; i < 100; i++)
            {
                var res = await GenericListAPI.QueryList<StatusChange>(Table.StatusChange, $"ComplaintItemIDId eq {id}");
                var rows = res.Data as List<StatusChange>;
                if (rows != null && rows.Count > 0)
                {
                    return Assert.Single(rows);
                }
                await Task.Delay(50);
            }
            throw new TimeoutException("no status change logged for " + id);
        }

        static async Task AssertLogged(int id, string oldStatus, string newStatus, string action, string by)
        {
            var row = await Logged(id);
            Assert.Equal(oldStatus, row.OldStatus);
            Assert.Equal(newStatus, row.NewStatus);
            Assert.Equal(action, row.StatusAction);
            Assert.Equal(by, row.StatusUpdatedBy);
            Assert.Equal("1", row.UpdatedPersonID);
        }

        [Fact]
        public async Task ForwardAfterAutoReassignGoesToRSE()
        {
            SignIn(Role.Distributor, "Ravi", "Kumar", "Sree Pumps");
            int id = await NewComplaint(assignedTo: "Distributor");
            // With the flag set, the forward moves the complaint to the Regional Service Engineer
            // while its status stays Assigned, and logs RSEAutoReassign by the Distributor.
            var res = await WorkFlowAPI.ForwardComplaint(id, "Assigned", "Wrong product", true);

            Assert.True(res.IsSuccess);
            var c = await Read(id);
            Assert.Equal(("Assigned", "Regional Service Engineer"), (c.CurrentStatus, c.AssignedToRole));
            await AssertLogged(id, "Assigned", "Assigned", "RSEAutoReassign", "Distributor");
        }

        [Fact]
        public async Task FOCStateFollowsRequestAndApproval()
        {
            SignIn(Role.SE, "Manoj", "Shetty");
            int id = await NewComplaint("In Progress");
            int foc = await Post("FOC", "FOC", new { ComplaintItemIDId = id, Revision = 1, FOCReason = "Warranty" });
            // Marking FOC pending with the FOC row's id sets the request flag, the status and the
            // link on the complaint.
            await WorkFlowAPI.UpdateFOCState(id, FOCStatus.PENDING, foc);
            var c = await Read(id);
            Assert.Equal((true, "Pending", foc), (c.FOCRequested, c.FOCStatus, c.FOCIdId));

            SignIn(Role.RSE, "Vikram", "Iyer");
            // Approval is given without an id, yet the link from the pending step must remain and
            // the complaint's status must not change.
            await WorkFlowAPI.UpdateFOCState(id, FOCStatus.ACCEPTED);
            c = await Read(id);
            Assert.Equal(("Approved", foc, "In Progress"), (c.FOCStatus, c.FOCIdId, c.CurrentStatus));
        }

        [Fact]
        public async Task FailedUpdateIsReportedAndNotLogged()
        {
            SignIn(Role.Customer, "Asha", "Rao");
            // No complaint has this id, so the update fails and a CODE_FAILURE result comes back.
            var res = await WorkFlowAPI.EscalateComplaint(987654, "Assigned");

            Assert.False(res.IsSuccess);
            Assert.Equal(WebResponse.CODE_FAILURE, res.Code);
            Assert.StartsWith("Error Code: ", res.Message);
            // The pause gives any late log write time to land before the log is checked for being
            // empty.
            await Task.Delay(300);
            var rows = (await GenericListAPI.QueryList<StatusChange>(Table.StatusChange, "ComplaintItemIDId eq 987654")).Data as List<StatusChange>;
            Assert.Empty(rows);
        }
    }
}
