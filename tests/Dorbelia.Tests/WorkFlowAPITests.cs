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
        const string D = "\u1D25";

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

        static Complaint Loaded(Complaint c)
        {
            c.OldStatus = c.CurrentStatus;
            return c;
        }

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

        static void AssertStamped(Complaint c, string role)
        {
            Assert.Equal("1", c.UpdatedPersonID);
            Assert.Equal(role, c.UpdatedBy);
            Assert.True(DateTime.UtcNow - c.UpdatedDate.Value.ToUniversalTime() < TimeSpan.FromMinutes(5));
        }

        [Fact]
        public async Task DistributorAssignsEngineer()
        {
            SignIn(Role.Distributor, "Ravi", "Kumar", "Sree Pumps");
            int id = await NewComplaint(assignedTo: "Distributor");
            var res = await WorkFlowAPI.AssignComplaint(id, "Assigned", 1, "Manoj Shetty", false);

            Assert.True(res.IsSuccess);
            var c = await Read(id);
            Assert.Equal(("Assigned", "Service Engineer", "1", 1), (c.CurrentStatus, c.AssignedToRole, c.AssignedToId, c.ServiceEngineerIdId));
            AssertStamped(c, "Distributor");
            await AssertLogged(id, "Assigned", "Assigned", "DtAssign" + D + "Manoj Shetty" + D + "False", "Distributor");
        }

        [Fact]
        public async Task RSEReassignsToDistributor()
        {
            SignIn(Role.RSE, "Vikram", "Iyer");
            int id = await NewComplaint("Not-Accepted", "Regional Service Engineer");
            var res = await WorkFlowAPI.ReAssignComplaintToDistributor(Loaded(await Read(id)), 1, "Ravi Kumar (Sree Pumps)");

            Assert.True(res.IsSuccess);
            var c = await Read(id);
            Assert.Equal(("Assigned", "Distributor", "1", 1), (c.CurrentStatus, c.AssignedToRole, c.AssignedToId, c.DistributorIDId));
            Assert.Null(c.ServiceEngineerIdId);
            await AssertLogged(id, "Not-Accepted", "Assigned", "RSEAssign" + D + "Ravi Kumar (Sree Pumps)", "Regional Service Engineer");
        }

        [Fact]
        public async Task EngineerForwardsBackToDistributor()
        {
            SignIn(Role.SE, "Manoj", "Shetty");
            int id = await NewComplaint();
            var res = await WorkFlowAPI.ForwardComplaint(id, "Assigned", "Not my area", false);

            Assert.True(res.IsSuccess);
            var c = await Read(id);
            Assert.Equal(("Wrongly Assigned", "Distributor", "1", "Not my area"), (c.CurrentStatus, c.AssignedToRole, c.AssignedToId, c.UpdatedRemarks));
            Assert.Equal(1, c.ServiceEngineerIdId);
            await AssertLogged(id, "Assigned", "Wrongly Assigned", "SeFwd", "Service Engineer");
        }

        [Fact]
        public async Task DistributorForwardsToRSE()
        {
            SignIn(Role.Distributor, "Ravi", "Kumar", "Sree Pumps");
            int id = await NewComplaint(assignedTo: "Distributor");
            var res = await WorkFlowAPI.ForwardComplaint(id, "Assigned", "Wrong product", false);

            Assert.True(res.IsSuccess);
            var c = await Read(id);
            Assert.Equal(("Not-Accepted", "Regional Service Engineer", "1"), (c.CurrentStatus, c.AssignedToRole, c.AssignedToId));
            await AssertLogged(id, "Assigned", "Not-Accepted", "DistFwd", "Distributor");
        }

        [Fact]
        public async Task ForwardAfterAutoReassignGoesToRSE()
        {
            SignIn(Role.Distributor, "Ravi", "Kumar", "Sree Pumps");
            int id = await NewComplaint(assignedTo: "Distributor");
            var res = await WorkFlowAPI.ForwardComplaint(id, "Assigned", "Wrong product", true);

            Assert.True(res.IsSuccess);
            var c = await Read(id);
            Assert.Equal(("Assigned", "Regional Service Engineer"), (c.CurrentStatus, c.AssignedToRole));
            await AssertLogged(id, "Assigned", "Assigned", "RSEAutoReassign", "Distributor");
        }

        [Fact]
        public async Task AutoReassignPicksNearestOtherPartner()
        {
            int far = await Post("Distributors", "Distributors", new { DistributorName = "Far Pumps", ContactPersonFirstName = "F", ContactPersonLastName = "P", RSEIDId = 1, Is_Active = true, Expertise = new { results = new[] { "Domestic (Residential)" } }, Latitude = 13.5, Longitude = 78.5 });
            int near = await Post("Distributors", "Distributors", new { DistributorName = "Near Pumps", ContactPersonFirstName = "N", ContactPersonLastName = "P", RSEIDId = 1, Is_Active = true, Expertise = new { results = new[] { "Domestic (Residential)" } }, Latitude = 12.94, Longitude = 77.63 });
            SignIn(Role.Distributor, "Ravi", "Kumar", "Sree Pumps");
            int id = await NewComplaint(assignedTo: "Distributor");
            var res = await WorkFlowAPI.AutoReAssignComplaint(Loaded(await Read(id)), "Reassign to nearby partner");

            Assert.True(res.IsSuccess);
            var c = await Read(id);
            Assert.Equal(("Assigned", "Distributor", near.ToString(), near), (c.CurrentStatus, c.AssignedToRole, c.AssignedToId, c.DistributorIDId));
            Assert.Null(c.ServiceEngineerIdId);
            await AssertLogged(id, "Assigned", "Assigned", "DistributorAutoReassign" + D + "N P (Near Pumps)", "Distributor");
        }

        [Fact]
        public async Task EngineerStartsWork()
        {
            SignIn(Role.SE, "Manoj", "Shetty");
            int id = await NewComplaint();
            var res = await WorkFlowAPI.ChangeComplaintStatus(id, "In Progress", "Assigned", true);

            Assert.True(res.IsSuccess);
            Assert.Equal("In Progress", (await Read(id)).CurrentStatus);
            await AssertLogged(id, "Assigned", "In Progress", "SEStart", "Service Engineer");
        }

        [Fact]
        public async Task EngineerHoldsForSpares()
        {
            SignIn(Role.SE, "Manoj", "Shetty");
            int id = await NewComplaint("In Progress");
            var res = await WorkFlowAPI.HoldComplaint(id, "In Progress", "Arranging Spare parts\nimpeller", true);

            Assert.True(res.IsSuccess);
            var c = await Read(id);
            Assert.Equal(("On Hold", true, "Arranging Spare parts\nimpeller"), (c.CurrentStatus, c.OnHoldForSpares, c.UpdatedRemarks));
            await AssertLogged(id, "In Progress", "On Hold", "SEHold", "Service Engineer");
            Assert.Equal("Arranging Spare parts\nimpeller", (await Logged(id)).UpdatedRemarks);
        }

        [Fact]
        public async Task DistributorReleasesHold()
        {
            SignIn(Role.Distributor, "Ravi", "Kumar", "Sree Pumps");
            int id = await NewComplaint("On Hold");
            var res = await WorkFlowAPI.UnHoldComplaint(Loaded(await Read(id)));

            Assert.True(res.IsSuccess);
            var c = await Read(id);
            Assert.Equal(("Assigned", false), (c.CurrentStatus, c.OnHoldForSpares));
            await AssertLogged(id, "On Hold", "Assigned", "DistUnhold", "Distributor");
        }

        [Fact]
        public async Task EngineerResolves()
        {
            SignIn(Role.SE, "Manoj", "Shetty");
            int id = await NewComplaint("In Progress");
            var res = await WorkFlowAPI.ResolveComplaint(Loaded(await Read(id)), "Replaced seal", "Mechanical seal");

            Assert.True(res.IsSuccess);
            var c = await Read(id);
            Assert.Equal(("Resolved", "Replaced seal\nMechanical seal"), (c.CurrentStatus, c.UpdatedRemarks));
            Assert.NotNull(c.Resolved_Date);
            await AssertLogged(id, "In Progress", "Resolved", "Resolved", "Service Engineer");
        }

        [Fact]
        public async Task RegionalManagerCloses()
        {
            SignIn(Role.Regional_Service_Manager, "Meera", "Nair");
            int id = await NewComplaint("Resolved");
            var res = await WorkFlowAPI.CloseComplaint(id, "Resolved", "Customer satisfied");

            Assert.True(res.IsSuccess);
            var c = await Read(id);
            Assert.Equal(("Closed", "Customer satisfied"), (c.CurrentStatus, c.UpdatedRemarks));
            AssertStamped(c, "Regional Service Manager");
            await AssertLogged(id, "Resolved", "Closed", "RSMClose", "Regional Service Manager");
        }

        [Fact]
        public async Task RSETeleCloses()
        {
            SignIn(Role.RSE, "Vikram", "Iyer");
            int id = await NewComplaint();
            var res = await WorkFlowAPI.TeleClosureComplaint(id, "Assigned", "Solved on call");

            Assert.True(res.IsSuccess);
            Assert.Equal("Closed", (await Read(id)).CurrentStatus);
            await AssertLogged(id, "Assigned", "Closed", "TeleClosure" + D + "Vikram Iyer" + D + "Regional Service Engineer", "Regional Service Engineer");
        }

        [Fact]
        public async Task CustomerEscalates()
        {
            SignIn(Role.Customer, "Asha", "Rao");
            int id = await NewComplaint();
            var res = await WorkFlowAPI.EscalateComplaint(id, "Assigned");

            Assert.True(res.IsSuccess);
            var c = await Read(id);
            Assert.Equal(("Assigned", true), (c.CurrentStatus, c.Escalated));
            await AssertLogged(id, "Assigned", "Assigned", "Escalated", "Customer");
        }

        [Fact]
        public async Task ManagementMarksHighPriority()
        {
            SignIn(Role.Management, "Meera", "Nair");
            int id = await NewComplaint();
            var res = await WorkFlowAPI.MarkAsPriority(Loaded(await Read(id)));

            Assert.True(res.IsSuccess);
            Assert.True((await Read(id)).HighPriority);
            var entry = await GenericListAPI.GetOne<ComplaintPriority>(Table.HighPriority, $"ComplaintItemIDId eq {id}");
            Assert.True(entry.IsSuccess);
            Assert.Equal(("Management", 1), (((ComplaintPriority)entry.Data).HighPriorityEscalatedByRole, ((ComplaintPriority)entry.Data).HighPriorityEscalatedById));
            await AssertLogged(id, "Assigned", "Assigned", "HighPriority", "Management");
        }

        [Fact]
        public async Task RSEAssignsToSelf()
        {
            SignIn(Role.RSE, "Vikram", "Iyer");
            int id = await NewComplaint(assignedTo: "Distributor");
            var res = await WorkFlowAPI.RSEAssingedRequestToSelf(Loaded(await Read(id)));

            Assert.True(res.IsSuccess);
            var c = await Read(id);
            Assert.Equal(("Assigned", "Regional Service Engineer", "1"), (c.CurrentStatus, c.AssignedToRole, c.AssignedToId));
            await AssertLogged(id, "Assigned", "Assigned", "RSEAssignToSelf", "Regional Service Engineer");
        }

        [Fact]
        public async Task QuoteSentAwaitsConfirmation()
        {
            SignIn(Role.SE, "Manoj", "Shetty");
            int id = await NewComplaint("In Progress");
            var res = await WorkFlowAPI.UpdateSpareRequestStatus(id);

            Assert.True(res.IsSuccess);
            var c = await Read(id);
            Assert.Equal(("Confirmation", true), (c.CurrentStatus, c.SparesRequired));
        }

        [Fact]
        public async Task FOCStateFollowsRequestAndApproval()
        {
            SignIn(Role.SE, "Manoj", "Shetty");
            int id = await NewComplaint("In Progress");
            int foc = await Post("FOC", "FOC", new { ComplaintItemIDId = id, Revision = 1, FOCReason = "Warranty" });
            await WorkFlowAPI.UpdateFOCState(id, FOCStatus.PENDING, foc);
            var c = await Read(id);
            Assert.Equal((true, "Pending", foc), (c.FOCRequested, c.FOCStatus, c.FOCIdId));

            SignIn(Role.RSE, "Vikram", "Iyer");
            await WorkFlowAPI.UpdateFOCState(id, FOCStatus.ACCEPTED);
            c = await Read(id);
            Assert.Equal(("Approved", foc, "In Progress"), (c.FOCStatus, c.FOCIdId, c.CurrentStatus));
        }

        [Fact]
        public async Task FailedUpdateIsReportedAndNotLogged()
        {
            SignIn(Role.Customer, "Asha", "Rao");
            var res = await WorkFlowAPI.EscalateComplaint(987654, "Assigned");

            Assert.False(res.IsSuccess);
            Assert.Equal(WebResponse.CODE_FAILURE, res.Code);
            Assert.StartsWith("Error Code: ", res.Message);
            await Task.Delay(300);
            var rows = (await GenericListAPI.QueryList<StatusChange>(Table.StatusChange, "ComplaintItemIDId eq 987654")).Data as List<StatusChange>;
            Assert.Empty(rows);
        }
    }
}
