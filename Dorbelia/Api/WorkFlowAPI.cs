/*
 * Performs the state changes of a complaint request against the SharePoint Complaint list. Each
 * public method builds an anonymous object of the fields to change and passes it to
 * UpdateComplaint, which adds audit fields, sends the update and turns the HTTP outcome into a
 * WebResponse. Methods that record the step do so only after that write succeeds, through
 * TimeLineAPI, and MarkAsPriority also writes through PriorityApi. AutoReAssignComplaint and
 * ForwardComplaint first read data they need, and every write needs SessionManager.CurrentUser to
 * be set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dorbelia.Model;
using Dorbelia.Session;
using Dorbelia.Translations;
using Dorbelia.Utils.Extensions;
using DorbeLia.API;
using DistributorAPI = DorbeLia.Api.DistributorAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharePointREST.Client;
using SharePointRESTConsole.Utils;
using Position = Xamarin.Forms.Maps.Position;

namespace Dorbelia.Api
{
    /// <summary>
    /// Every change of a request's state: writes the Complaint item, then logs the change in the
    /// timeline. A failed write comes back as Code 400 and nothing is logged.
    /// </summary>
    public static class WorkFlowAPI
    {
        /// <summary>
        /// Assigns the request to a service engineer: status Assigned, the SE lookup id, and
        /// AssignedTo set to the SE role and id. The reassigned flag is only passed on to the
        /// timeline entry.
        /// </summary>
        public static async Task<WebResponse> AssignComplaint(int complaintId, string oldStatus, int seId, string seName, bool reassigned)
        {
            var response = await UpdateComplaint(complaintId, new
            {
                CurrentStatus = ComplaintStatus.Assigned.Name,
                ServiceEngineerIdId = seId,
                AssignedToRole = UserRoles.SE,
                AssignedToId = seId.ToString()
            });
            if (response.IsSuccess)
            {
                TimeLineAPI.LogAssignToSE(complaintId, oldStatus, seName, reassigned);
            }
            return response;
        }

        /// <summary>
        /// Moves the request to a distributor chosen by the caller and writes no remarks;
        /// AssignToDistributor also clears the service engineer.
        /// </summary>
        public static async Task<WebResponse> ReAssignComplaintToDistributor(Complaint complaint, int distributorId, string distName)
        {
            var response = await AssignToDistributor(complaint.Id, distributorId, null);
            if (response.IsSuccess)
            {
                TimeLineAPI.LogAssignToDist(complaint.Id, complaint.OldStatus, distName);
            }
            return response;
        }

        /// <summary>
        /// Hands the request to the nearest other active partner of the same RSE and expertise.
        /// </summary>
        public static async Task<WebResponse> AutoReAssignComplaint(Complaint complaint, string comment)
        {
            // Candidates are the distributors that match the complaint's RSE and product category;
            // a failed lookup is returned unchanged.
            var pick = await DistributorAPI.PickDistributorForRSE(complaint.RSEIDId.ToString(), complaint.ProductCategory);
            if (!pick.IsSuccess)
            {
                return pick;
            }
            // The distributor that now holds the request is excluded, so it is never picked again.
            var candidates = (pick.Data as List<Distributor>).Where(d => d.Id != complaint.DistributorIDId).ToList();
            // Sorting by distance happens only when both coordinates are set; otherwise the first
            // remaining candidate in the returned order wins. For example, with partners 3 km and
            // 8 km away, the 3 km one is chosen.
            if (complaint.Latitude.HasValue && complaint.Longitude.HasValue)
            {
                var position = new Position(complaint.Latitude.Value, complaint.Longitude.Value);
                candidates.ForEach(d => d.ComputeDistance(position));
                candidates = candidates.OrderBy(d => d.Distance).ToList();
            }
            var next = candidates.FirstOrDefault();
            if (next == null)
            {
                // When no candidate is left there is no write and no log, only a failure with a
                // translated message.
                return new WebResponse { Code = WebResponse.CODE_FAILURE, Message = AppStrings.NoDistributorFound };
            }
            // The caller's comment becomes UpdatedRemarks on the item.
            var response = await AssignToDistributor(complaint.Id, next.Id, comment);
            if (response.IsSuccess)
            {
                TimeLineAPI.LogAutoReAssignToDist(complaint.Id, complaint.OldStatus, next.DisplayName);
            }
            return response;
        }

        /// <summary>
        /// An SE hands the request back to its distributor; a distributor hands it to the RSE, as
        /// not accepted, or as auto forwarded when it was auto-reassigned before.
        /// </summary>
        public static async Task<WebResponse> ForwardComplaint(int complaintId, string oldStatus, string comment, bool isAutoReassigned)
        {
            // Reads the item again so that the distributor and RSE ids come from the stored item
            // rather than from the caller's copy.
            var current = await GenericListAPI.GetOne<Complaint>(ListNames.Camplaints, $"Id eq {complaintId}");
            if (!current.IsSuccess)
            {
                return current;
            }
            var complaint = current.Data as Complaint;
            // The signed-in user's role decides the path. An SE sends the request back to the
            // distributor as WronglyAssigned. Any other role with isAutoReassigned sends it to the
            // RSE as Assigned, and otherwise to the RSE as Not-Accepted. isAutoReassigned has no
            // effect for an SE.
            bool isSE = SessionManager.CurrentUser.Role == Role.SE;
            bool autoForward = isAutoReassigned && !isSE;
            string newStatus = isSE ? ComplaintStatus.WronglyAssigned.Name
                : autoForward ? ComplaintStatus.Assigned.Name : ComplaintStatus.NotAccepted.Name;
            var response = await UpdateComplaint(complaintId, new
            {
                CurrentStatus = newStatus,
                AssignedToRole = isSE ? UserRoles.DISTRIBUTOR : UserRoles.RSE,
                AssignedToId = (isSE ? complaint.DistributorIDId : complaint.RSEIDId)?.ToString(),
                UpdatedRemarks = comment
            });
            if (response.IsSuccess)
            {
                // Auto forwards get their own timeline entry; every other forward logs the old and
                // new status, the role and the comment.
                if (autoForward)
                {
                    TimeLineAPI.LogAutoForwardToRSE(complaintId, oldStatus);
                }
                else
                {
                    TimeLineAPI.LogForward(complaintId, oldStatus, newStatus, isSE, comment);
                }
            }
            return response;
        }

        /// <summary>
        /// Generic status change; with log = false the status is written without a timeline entry.
        /// Here the log is awaited before the method returns.
        /// </summary>
        public static async Task<WebResponse> ChangeComplaintStatus(int complaintId, string newStatus, string oldStatus, bool log)
        {
            var response = await UpdateComplaint(complaintId, new { CurrentStatus = newStatus });
            if (response.IsSuccess && log)
            {
                await TimeLineAPI.LogStatusChange(complaintId, oldStatus, newStatus);
            }
            return response;
        }

        /// <summary>
        /// onHoldForSpares is stored on the item; the comment goes both to UpdatedRemarks and to
        /// the timeline.
        /// </summary>
        public static async Task<WebResponse> HoldComplaint(int complaintId, string oldStatus, string comment, bool onHoldForSpares)
        {
            var response = await UpdateComplaint(complaintId, new
            {
                CurrentStatus = ComplaintStatus.OnHold.Name,
                OnHoldForSpares = onHoldForSpares,
                UpdatedRemarks = comment
            });
            if (response.IsSuccess)
            {
                TimeLineAPI.LogComplaintHold(complaintId, oldStatus, comment);
            }
            return response;
        }

        /// <summary>
        /// Always returns the request to Assigned and clears the spares flag, whatever the hold
        /// reason. The timeline gets complaint.CurrentStatus from the caller's copy, taken before
        /// this write.
        /// </summary>
        public static async Task<WebResponse> UnHoldComplaint(Complaint complaint)
        {
            var response = await UpdateComplaint(complaint.Id, new
            {
                CurrentStatus = ComplaintStatus.Assigned.Name,
                OnHoldForSpares = false
            });
            if (response.IsSuccess)
            {
                TimeLineAPI.LogComplaintUnHold(complaint.Id, complaint.CurrentStatus);
            }
            return response;
        }

        public static async Task<WebResponse> ResolveComplaint(Complaint complaint, string resolution, string partDetails)
        {
            // Part details, when given, are joined to the resolution with a line break for
            // UpdatedRemarks; the timeline still receives the two separately.
            string remarks = string.IsNullOrEmpty(partDetails) ? resolution : resolution + "\n" + partDetails;
            var response = await UpdateComplaint(complaint.Id, new
            {
                CurrentStatus = ComplaintStatus.Resolved.Name,
                Resolved_Date = DateTime.UtcNow,
                UpdatedRemarks = remarks
            });
            if (response.IsSuccess)
            {
                TimeLineAPI.LogResolvedState(complaint.Id, complaint.OldStatus, resolution, partDetails);
            }
            return response;
        }

        /// <summary>
        /// Same write as TeleClosureComplaint; the two differ only in the timeline entry.
        /// </summary>
        public static async Task<WebResponse> CloseComplaint(int complaintId, string oldStatus, string comment)
        {
            var response = await UpdateComplaint(complaintId, new { CurrentStatus = ComplaintStatus.Closed.Name, UpdatedRemarks = comment });
            if (response.IsSuccess)
            {
                TimeLineAPI.LogCloseEvent(complaintId, oldStatus, comment);
            }
            return response;
        }

        public static async Task<WebResponse> TeleClosureComplaint(int complaintId, string oldStatus, string comment)
        {
            var response = await UpdateComplaint(complaintId, new { CurrentStatus = ComplaintStatus.Closed.Name, UpdatedRemarks = comment });
            if (response.IsSuccess)
            {
                TimeLineAPI.LogTeleClosureEvent(complaintId, oldStatus, comment);
            }
            return response;
        }

        /// <summary>
        /// Sets only the Escalated flag and leaves CurrentStatus unchanged; currentStatus is passed
        /// to the timeline as the state at escalation.
        /// </summary>
        public static async Task<WebResponse> EscalateComplaint(int complaintId, string currentStatus)
        {
            var response = await UpdateComplaint(complaintId, new { Escalated = true });
            if (response.IsSuccess)
            {
                TimeLineAPI.LogEscalation(complaintId, currentStatus);
            }
            return response;
        }

        /// <summary>
        /// Flags the Complaint item and adds the request to the HighPriority list.
        /// </summary>
        public static async Task<WebResponse> MarkAsPriority(Complaint complaint)
        {
            // If the flag write fails, neither the timeline entry nor the priority entry is made.
            var response = await UpdateComplaint(complaint.Id, new { HighPriority = true });
            if (!response.IsSuccess)
            {
                return response;
            }
            TimeLineAPI.LogHighPriority(complaint);
            // The result is that of creating the priority entry, so a failure there is reported
            // even though the flag is already set.
            return await PriorityApi.CreatePriorityEntry(complaint);
        }

        public static async Task<WebResponse> RSEAssingedRequestToSelf(Complaint complaint)
        {
            // Takes the request for the signed-in RSE without touching its status or distributor
            // fields.
            var response = await UpdateComplaint(complaint.Id, new
            {
                AssignedToRole = UserRoles.RSE,
                AssignedToId = SessionManager.CurrentUser.ID
            });
            if (response.IsSuccess)
            {
                TimeLineAPI.LogRSEAssignedHimself(complaint);
            }
            return response;
        }

        /// <summary>
        /// A quote was sent: the request waits for the customer's confirmation of the spares. The
        /// quote itself is logged by QuoteAPI.
        /// </summary>
        public static async Task<WebResponse> UpdateSpareRequestStatus(int complaintId)
            => await UpdateComplaint(complaintId, new
            {
                CurrentStatus = ComplaintStatus.QuoteRequested.Name,
                SparesRequired = true
            });

        /// <summary>
        /// The FOC request's state on the complaint; FOCApi logs the FOC steps.
        /// </summary>
        public static async Task UpdateFOCState(int complaintId, FOCStatus status, int? focId = null)
            => await UpdateComplaint(complaintId, new
            {
                FOCRequested = true,
                FOCStatus = status.SharePointName(),
                FOCIdId = focId
            });

        /// <summary>
        /// Shared by manual and automatic reassignment: sets the status, the distributor and
        /// AssignedTo, and names ServiceEngineerIdId to be sent as null so that no engineer stays
        /// attached.
        /// </summary>
        private static async Task<WebResponse> AssignToDistributor(int complaintId, int distributorId, string remarks)
            => await UpdateComplaint(complaintId, new
            {
                CurrentStatus = ComplaintStatus.Assigned.Name,
                DistributorIDId = distributorId,
                AssignedToRole = UserRoles.DISTRIBUTOR,
                AssignedToId = distributorId.ToString(),
                UpdatedRemarks = remarks
            }, "ServiceEngineerIdId");

        /// <summary>
        /// Writes the given fields (null ones are left out, the cleared ones sent as null) with
        /// who changed the item and when.
        /// </summary>
        private static async Task<WebResponse> UpdateComplaint(int complaintId, object delta, params string[] cleared)
        {
            JObject item = JSONHelper.BuildSPObject(ListNames.Camplaints, delta);
            foreach (var field in cleared)
            {
                // Cleared names are sent as explicit nulls; JObject.Add throws ArgumentException
                // if a name is already in the item, so a cleared field must not also appear in
                // delta.
                item.Add(field, null);
            }
            // Audit fields are added on every write. This needs a signed-in user, and UpdatedBy is
            // an empty string for roles that MyRole does not map.
            item.Add("UpdatedPersonID", SessionManager.CurrentUser.ID);
            item.Add("UpdatedDate", DateTime.UtcNow);
            item.Add("UpdatedBy", UserRoles.MyRole());
            HttpResponseMessage res = await SharePointClient.UpdateItem(ListNames.Camplaints, complaintId.ToString(), JsonConvert.SerializeObject(item));
            if (res == null)
            {
                // No response at all becomes a failure with the generic internal error text.
                return new WebResponse { Code = WebResponse.CODE_FAILURE, Message = AppStrings.ResponseInternalError };
            }
            if (!res.IsSuccessStatusCode)
            {
                // The message carries the status name: a 404 gives "Error Code: NotFound".
                return new WebResponse { Code = WebResponse.CODE_FAILURE, Message = "Error Code: " + res.StatusCode };
            }
            return new WebResponse();
        }
    }
}
