/*
 * Reads and writes complaint timeline entries, kept as StatusChange items in the status changes
 * list. Each Log helper either fills in a StatusChange or passes a status pair, plus payload
 * strings, to one of two LogStatusChange overloads. These settle StatusAction, stamp the current
 * user from SessionManager, serialize with JSONHelper.BuildListItem and post to
 * Table.StatusChange. StatusAction is either a fixed keyword or several values joined with
 * DELIMITER. Most helpers are async void, so callers cannot await them and the post finishes after
 * they return.
 */
using Dorbelia.Model;
using Dorbelia.Session;
using DorbeLia.API;
using SharePointREST.Client;
using SharePointRESTConsole.Utils;
using System;
using System.Threading.Tasks;

namespace Dorbelia.Api
{
    public static class TimeLineAPI
    {
        /// <summary>
        /// Separates the values packed into one StatusAction: the payload DtAssign, seName, True
        /// becomes those three strings joined by this character.
        /// </summary>
        public const char DELIMITER = '\u1D25'; // ᴥ


        public static async Task<WebResponse> LoadTimeline(int complaintId)
        {
            string query = "";


            // Customers get extra clauses that hide FOC related actions; other roles see every
            // entry that has an action.
            if (SessionManager.CurrentUser.Role == Session.Role.Customer)
            {

                // With the five blacklist entries this yields " and StatusAction ne 'FOCAccepted'
                // and StatusAction ne 'FOCReject' and ...", one clause per entry.
                query = " and StatusAction ne '" + string.Join("' and StatusAction ne '", TIMELINE_CUSTOMER_BLACKLIST) + "'";
            }
            // Entries without a StatusAction are excluded for every role.
            return await GenericListAPI.QueryList<StatusChange>(LIST_CHANGES, new SPQuery { Filter = $"ComplaintItemIDId eq {complaintId} and StatusAction ne null" + query });
        }


        /// <summary>
        /// Posts a StatusChange built by the caller. If the caller already set StatusAction, that
        /// value wins and the payload is ignored. Otherwise the action comes from the payload, or
        /// from the new status when no payload is given.
        /// </summary>
        public static async Task LogStatusChange(StatusChange change, params string[] payload)
        {
            Session.User me = SessionManager.CurrentUser;
            if (string.IsNullOrEmpty(change.StatusAction))
            {
                string data = null;

                if (payload == null || payload.Length == 0)
                {


                    // With no payload, InProgess gives SEStart for SE and Distributor users,
                    // Resolved gives Resolved for any role, and OnHold gives OnHold; any other
                    // combination leaves data null.
                    if (ComplaintStatus.InProgess.Equals(change.NewStatus))
                    {
                        if (me.Role == Session.Role.SE)
                        {
                            data = "SEStart";
                        }
                        else if (me.Role == Session.Role.Distributor)
                        {
                            data = "SEStart";
                        }
                    }
                    else if (ComplaintStatus.Resolved.Equals(change.NewStatus))
                    {
                        data = "Resolved";
                    }
                    else if (ComplaintStatus.OnHold.Equals(change.NewStatus))
                    {
                        data = "OnHold";
                    }
                }
                else
                {
                    // A payload takes precedence over the status: FOCPromoted and 2 become one
                    // string joined by DELIMITER.
                    data = string.Join(DELIMITER.ToString(), payload);
                }

                // When no action can be derived, nothing is posted and the call returns silently.
                if (data == null)
                {
                    return;
                }
                change.StatusAction = data;
            }

            // User fields are always overwritten from the session, whatever the caller set, so
            // each entry records who was logged in.
            change.UpdatedByUser = me.ContactName();
            change.StatusUpdatedBy = UserRoles.MyRole();
            change.UpdatedPersonID = SessionManager.CurrentUser.ID;
            change.UpdatedTime = DateTime.UtcNow;

            string json = JSONHelper.BuildListItem("StatusChanges", change);
            // Only a successful response is read and logged; a failed post is not reported to the
            // caller.
            System.Net.Http.HttpResponseMessage x = await SharePointClient.Post(Table.StatusChange, json, true);
            if (x.IsSuccessStatusCode)
            {
                string jsonResult = await x.Content?.ReadAsStringAsync();
                global::Utils.Logger.WriteLine("Status log response " + jsonResult);// load data
            }
        }

        /// <summary>
        /// Builds the StatusChange itself from a status pair. The action rules match the other
        /// overload except for Resolved, which gives Resolved for SE users, DistResolved for
        /// distributors and nothing for any other role, so such calls post nothing.
        /// </summary>
        public static async Task LogStatusChange(int ComplaintSpId, string oldStatus, string newStatus, params string[] payload)
        {
            string data = null;

            Session.User me = SessionManager.CurrentUser;
            if (payload == null || payload.Length == 0)
            {

                if (ComplaintStatus.InProgess.Equals(newStatus))
                {
                    if (me.Role == Session.Role.SE)
                    {
                        data = "SEStart";
                    }
                    else if (me.Role == Session.Role.Distributor)
                    {
                        data = "SEStart";
                    }
                }
                else if (ComplaintStatus.Resolved.Equals(newStatus))
                {
                    if (me.Role == Session.Role.SE)
                    {
                        data = "Resolved";
                    }
                    else if (me.Role == Session.Role.Distributor)
                    {
                        data = "DistResolved";
                    }
                }
                else if (ComplaintStatus.OnHold.Equals(newStatus))
                {
                    data = "OnHold";
                }
            }
            else
            {
                data = string.Join(DELIMITER.ToString(), payload);
            }

            if (data == null)
            {
                return;
            }

            // Because the object is built here, UpdatedRemarks stays unset on these entries.
            StatusChange sc = new StatusChange
            {
                OldStatus = oldStatus,
                NewStatus = newStatus,
                ComplaintItemIDId = ComplaintSpId,
                StatusAction = data,
                UpdatedPersonID = SessionManager.CurrentUser.ID,
                UpdatedTime = DateTime.UtcNow,
                StatusUpdatedBy = UserRoles.MyRole(),
                UpdatedByUser = me.ContactName()
            };
            string json = JSONHelper.BuildListItem("StatusChanges", sc);
            System.Net.Http.HttpResponseMessage x = await SharePointClient.Post(Table.StatusChange, json, true);
            if (x.IsSuccessStatusCode)
            {
                string jsonResult = await x.Content?.ReadAsStringAsync();
                global::Utils.Logger.WriteLine("Status log response " + jsonResult);// load data
            }
        }

        /// <summary>
        /// Maps a quote state to an action and the status it moves to: Pending gives Quote and
        /// QuoteRequested, Approved gives QuoteAccept and InProgess, Rejected gives QuoteReject and
        /// InProgess. Any other value logs nothing.
        /// </summary>
        public static async void LogQuoteStatus(int complaintItemIDId, string sparesCost, string status, string complaintOldStatus)
        {
            string quoteStatus = null;
            string toStatus = null;

            switch (status)
            {
                case "Pending":
                    quoteStatus = "Quote";
                    toStatus = ComplaintStatus.QuoteRequested.Name;
                    break;
                case "Approved":
                    quoteStatus = "QuoteAccept";
                    toStatus = ComplaintStatus.InProgess.Name;
                    break;
                case "Rejected":
                    quoteStatus = "QuoteReject";
                    toStatus = ComplaintStatus.InProgess.Name;
                    break;
                default:
                    break;

            }
            if (quoteStatus == null || toStatus == null)
            {
                return;
            }
            // The cost travels as the second payload part, so the action is Quote and sparesCost
            // joined by DELIMITER.
            await LogStatusChange(complaintItemIDId, complaintOldStatus, toStatus, quoteStatus, sparesCost);
        }

        /// <summary>
        /// reassigned is packed as True or False after DtAssign and the engineer name.
        /// </summary>
        public static async void LogAssignToSE(int ComplaintSpId, string oldStatus, string seName, bool reassigned)
        => await LogStatusChange(ComplaintSpId, oldStatus, ComplaintStatus.Assigned.Name, "DtAssign", seName, reassigned.ToString());




        public static async void LogCloseEvent(int ComplaintSpId, string oldStatus, string Comment)
        {
            StatusChange sc = new StatusChange();
            sc.ComplaintItemIDId = ComplaintSpId;
            sc.OldStatus = oldStatus;
            sc.NewStatus = ComplaintStatus.Closed.Name;
            sc.UpdatedRemarks = Comment;

            // Only the exact role name Regional Service Manager gives RSMClose; every other role
            // logs SystemClose.
            bool rsm = ((UserRoles.MyRole()).Equals("Regional Service Manager"));
            await LogStatusChange(sc, rsm ? "RSMClose" : "SystemClose");
        }


        /// <summary>
        /// The payload carries the closing user's contact name and role after TeleClosure.
        /// </summary>
        public static async void LogTeleClosureEvent(int ComplaintSpId, string oldStatus, string Comment)
       => await LogStatusChange(new StatusChange
       {
           ComplaintItemIDId = ComplaintSpId,
           OldStatus = oldStatus,
           NewStatus = ComplaintStatus.Closed.Name,
           UpdatedRemarks = Comment
       }, "TeleClosure", SessionManager.CurrentUser.ContactName(), UserRoles.MyRole());


        public static async void LogAssignToDist(int ComplaintSpId, string oldStatus, string distName)
       => await LogStatusChange(ComplaintSpId, oldStatus, ComplaintStatus.Assigned.Name, "RSEAssign", distName);


        public static async void LogReassignForExpertise(int ComplaintSpId, string oldStatus, string distName)
       => await LogStatusChange(new StatusChange
       {
           ComplaintItemIDId = ComplaintSpId,
           OldStatus = oldStatus,
           NewStatus = ComplaintStatus.Assigned.Name,
       }, "ExpertiseReassign", distName, UserRoles.MyRole());


        /// <summary>
        /// Old and new status are both the current status, so the entry records an event without a
        /// transition; a missing Revision is logged as 1.
        /// </summary>
        public static async void LogFOCPromotion(Complaint complaint, FOC foc, string description)
        {
            await LogStatusChange(new StatusChange
            {
                ComplaintItemIDId = complaint.Id,
                OldStatus = complaint.CurrentStatus,
                NewStatus = complaint.CurrentStatus,
                UpdatedRemarks = description,
            }, "FOCPromoted", (foc.Revision ?? 1).ToString());
        }

        /// <summary>
        /// approved picks FOCAccepted or FOCReject; a null revision is logged as 1.
        /// </summary>
        public static async void LogFOCApproval(int ComplaintId, int? revision, string complaintStatus, bool approved, string description)
        {
            string payload = approved ? "FOCAccepted" : "FOCReject";
            await LogStatusChange(new StatusChange
            {
                ComplaintItemIDId = ComplaintId,
                OldStatus = complaintStatus,
                NewStatus = complaintStatus,
                UpdatedRemarks = description,
            }, payload, (revision ?? 1).ToString());
        }




        /// <summary>
        /// StatusAction is preset, so the first overload posts it without a payload and keeps
        /// HighPriority as the whole action.
        /// </summary>
        public static async void LogHighPriority(Complaint complaint)
       => await LogStatusChange(new StatusChange
       {
           OldStatus = complaint.OldStatus,
           NewStatus = complaint.CurrentStatus,
           StatusAction = "HighPriority",
           ComplaintItemIDId = complaint.Id
       });

        public static async void LogRSEAssignedHimself(Complaint complaint)
        => await LogStatusChange(new StatusChange
        {
            OldStatus = complaint.OldStatus,
            NewStatus = complaint.CurrentStatus,
            StatusAction = "RSEAssignToSelf",
            ComplaintItemIDId = complaint.Id
        });

        /// <summary>
        /// When partDetails is present, it is appended to the resolution on a new line in
        /// UpdatedRemarks. Any role other than SE logs DistResolved. The action is set directly, so
        /// the overload's status-based derivation is skipped.
        /// </summary>
        public static async void LogResolvedState(int ComplaintSpId, string oldStatus, string resolution, string partDetails)
        {
            string payload = resolution;
            if (!String.IsNullOrEmpty(partDetails))
            {
                payload = resolution + "\n" + partDetails;
            }

            string action = SessionManager.CurrentUser.Role == Role.SE ? "Resolved" : "DistResolved";
            await LogStatusChange(new StatusChange
            {
                ComplaintItemIDId = ComplaintSpId,
                OldStatus = oldStatus,
                NewStatus = ComplaintStatus.Resolved.Name,
                UpdatedRemarks = payload,
                StatusAction = action
            });
        }

        /// <summary>
        /// Old and new status are the same value; the entry only marks an escalation.
        /// </summary>
        public static async void LogEscalation(int complaintId, string currentStatus)
       => await LogStatusChange(complaintId, currentStatus, currentStatus, "Escalated");


        /// <summary>
        /// Lifting a hold moves the status to Assigned; SE users log SEUnhold and every other role
        /// logs DistUnhold.
        /// </summary>
        public static async void LogComplaintUnHold(int complaintId, string oldStatus)
        {
            string action = SessionManager.CurrentUser.Role == Role.SE ? "SEUnhold" : "DistUnhold";
            await LogStatusChange(new StatusChange
            {
                ComplaintItemIDId = complaintId,
                OldStatus = oldStatus,
                NewStatus = ComplaintStatus.Assigned.Name
            }, action);
        }


        /// <summary>
        /// Uses the same role split as unhold, with the hold reason stored in UpdatedRemarks.
        /// </summary>
        public static async void LogComplaintHold(int complaintId, string oldStatus, string holdReason)
        {
            string action = SessionManager.CurrentUser.Role == Role.SE ? "SEHold" : "DistHold";
            await LogStatusChange(new StatusChange
            {
                ComplaintItemIDId = complaintId,
                OldStatus = oldStatus,
                NewStatus = ComplaintStatus.OnHold.Name,
                UpdatedRemarks = holdReason
            }, action);
        }


        /// <summary>
        /// complaintId, not complaint.Id, sets the entry's complaint; the reason and description go
        /// on separate lines and the revision is the payload.
        /// </summary>
        public static async void LogFocRaised(int complaintId, string reason, string description, int revision, Complaint complaint)
       => await LogStatusChange(new StatusChange
       {
           ComplaintItemIDId = complaintId,
           OldStatus = complaint.OldStatus,
           NewStatus = complaint.CurrentStatus,
           UpdatedRemarks = reason + "\n" + description
       }, "FOCRaised", revision.ToString());


        /// <summary>
        /// FOCUpdated is preset, so no revision is packed in, unlike FOCRaised.
        /// </summary>
        public static async void LogFOCUpdated(int complaintId, string reason, string description, Complaint complaint)
          => await LogStatusChange(new StatusChange
          {
              ComplaintItemIDId = complaintId,
              OldStatus = complaint.OldStatus,
              NewStatus = complaint.CurrentStatus,
              UpdatedRemarks = reason + "\n" + description,
              StatusAction = "FOCUpdated"
          });


        /// <summary>
        /// isSE picks SeFwd or DistFwd; remarks go in UpdatedRemarks.
        /// </summary>
        public static async void LogForward(int ComplaintSpId, string oldStatus, string newStatus, bool isSE, string remarks)
        => await LogStatusChange(new StatusChange
        {
            ComplaintItemIDId = ComplaintSpId,
            OldStatus = oldStatus,
            NewStatus = newStatus,
            UpdatedRemarks = remarks
        }, isSE ? "SeFwd" : "DistFwd");
        /// <summary>
        /// OldStatus is null for a new complaint; the payload packs Created, complaintID and the
        /// distributor name.
        /// </summary>
        public static async void LogComplaintCreated(int ComplaintSpId, string complaintID, string distName)
        => await LogStatusChange(ComplaintSpId, null, ComplaintStatus.Assigned.Name, "Created", complaintID, distName);
        /// <summary>
        /// action comes from the caller and is followed by the user's contact name and role.
        /// </summary>
        public static async void LogComplaintUpdated(Complaint complaint, string action, string remarks)
        => await LogStatusChange(new StatusChange
        {
            ComplaintItemIDId = complaint.Id,
            OldStatus = complaint.OldStatus,
            NewStatus = complaint.CurrentStatus,
            UpdatedRemarks = remarks
        }, action, SessionManager.CurrentUser.ContactName(), UserRoles.MyRole());

        /// <summary>
        /// Records the old and new category types after ExpertiseAutoModify, with the status set to
        /// Assigned.
        /// </summary>
        public static async void LogAutoModifyForExpertise(int ComplaintSpId, string oldStatus, string oldCategoryType, string newCategoryType)
        => await LogStatusChange(new StatusChange
        {
            ComplaintItemIDId = ComplaintSpId,
            OldStatus = oldStatus,
            NewStatus = ComplaintStatus.Assigned.Name,
        }, "ExpertiseAutoModify", oldCategoryType, newCategoryType);


        /// <summary>
        /// Logs DistributorAutoReassign followed by the distributor name.
        /// </summary>
        public static async void LogAutoReAssignToDist(int ComplaintSpId, string oldStatus, string distName)
        => await LogStatusChange(ComplaintSpId, oldStatus, ComplaintStatus.Assigned.Name, "DistributorAutoReassign", distName);

        /// <summary>
        /// There is a single payload part, so StatusAction is just RSEAutoReassign.
        /// </summary>
        public static async void LogAutoForwardToRSE(int ComplaintSpId, string oldStatus)
        => await LogStatusChange(ComplaintSpId, oldStatus, ComplaintStatus.Assigned.Name, "RSEAutoReassign");

        /// <summary>
        /// Packs SEVisit and area into StatusAction itself; old and new status stay unset, so the
        /// entry carries no transition.
        /// </summary>
        public static async void LogSEVisit(int ComplaintSpId, string area)
        {
            string[] arr = new string[] { "SEVisit", area };

            await LogStatusChange(new StatusChange
            {
                ComplaintItemIDId = ComplaintSpId,
                StatusAction = string.Join(DELIMITER.ToString(), arr)
            });
        }

        /// <summary>
        /// Read side of the timeline; it holds the same list name as Table.StatusChange, which the
        /// posts use.
        /// </summary>
        private static string LIST_CHANGES = "status changes";

        /// <summary>
        /// Actions hidden from customers in LoadTimeline; each entry here becomes one exclusion
        /// clause there.
        /// </summary>
        public static readonly string[] TIMELINE_CUSTOMER_BLACKLIST = { "FOCAccepted", "FOCReject", "FOCPromoted", "FOCRaised", "FOCUpdated" };
    }
}
