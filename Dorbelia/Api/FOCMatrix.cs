/*
 * Loads the FOC limit matrix from SharePoint and caches it, then uses it to work out the chain of
 * approvers for a draft from the signed-in user's distributor hierarchy. It also builds JSON
 * update payloads for when the current approver accepts or rejects a request, and returns them
 * rather than writing them. GetFOCMatrix fills the shared static FOC_MATRIX, which FetchFOCUsers,
 * PromoteFOC and CanApprove(role, amount, focType) then read, so it has to have run once first.
 * CanApprove(FOC) decides from the session user and the request's CurrentApprover whether that
 * user may act. An accepted step passes the request on from L1 or the engineer to L2, then to L3,
 * then to MD, and MD and CFO must both accept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dorbelia.Config;
using Dorbelia.Model;
using Dorbelia.Session;
using Dorbelia.Utils.Extensions;
using Newtonsoft.Json.Linq;
using SharePointREST.Client;
using SharePointREST.List;

namespace Dorbelia.Api
{
    public class FOCMatrix
    {
        /// <summary>
        /// These are the values stored in a request's CurrentApprover field, and the switches in
        /// PromoteFOC, DropFOC and CanApprove(FOC) match on them.
        /// </summary>
        public const string APPROVER_RSE = "Dorbelia Engineer";
        public const string APPROVER_L1 = "L1Approver";
        public const string APPROVER_L2 = "L2Approver";
        public const string APPROVER_L3 = "L3Approver";
        /// <summary>
        /// This is a shared cache of limit slabs. It stays empty until a query succeeds, so a
        /// failed query is tried again on the next GetFOCMatrix call.
        /// </summary>
        public static List<FOCLimit> FOC_MATRIX = new List<FOCLimit>();
        public const string APPROVER_MD = "MD";
        public const string APPROVER_CFO = "CFO";

        public static async Task<List<FOCLimit>> GetFOCMatrix()
        {
            // This runs before the cache check, so the cookie is set up on every call, even when
            // the cached matrix is returned.
            await SharePointClient.InitializeCookie(false);
            if (FOC_MATRIX == null || FOC_MATRIX.Count == 0)
            {
                var response = await SharePointBroker.QueryList<FOCLimit>(SPQuery.FETCH_ALL);
                if (response.IsSuccess)
                {
                    FOC_MATRIX = response.Items;
                }
            }

            return FOC_MATRIX;
        }

        public static async Task<FOCDraft> FetchFOCUsers(FOCDraft draft)
        {
            // Minus one means no id was found. If distId or reportingId is still -1 after the role
            // branches, the method stops with a hierarchy error.
            int distId = -1;
            int reportingId = -1;
            int RSEId = -1;
            var current = SessionManager.CurrentUser;
            //initially draft RSE would be null.. so we have fetch the deatils using Distributor/SE ID
            if (current.Role == Role.Distributor) 
            {
                // A distributor user carries its engineer and reporting ids on its own record, and
                // its own id becomes the code in any error.
                distId = current.RSEFK ?? -1;
                reportingId = current.ReportingFK??-1;
                RSEId = int.Parse(current.ID);
            }
            else if (current.Role == Role.SE)
            {
                // An SE user takes the hierarchy from its distributor's record, and the
                // distributor id is the one reported in errors.
                RSEId= current.DistributorFK ?? -1;
                var distributor = await SharePointBroker.FetchOne<Distributor>($"Id eq '{current.DistributorFK}'");
                distId = distributor.RSEIDId??-1;
                reportingId = distributor.ReportingToId??-1;
            }

            // Users of any other role get here with both ids at -1 and are rejected. For example,
            // a distributor whose RSEFK is null gets error 101-SP- followed by its own id.
            if (distId == -1 || reportingId == -1)
            {
                throw new FOCHierarchyException($"{FOCHierarchyException.ERROR_DISTRIBUTOR}{RSEId}");
            }

            var @type = draft.FocType.SPName;
            var matrix = await GetFOCMatrix();
            // These are the slabs of the draft's type whose minimum is at or below the amount, and
            // their count is the number of approval levels to fill. For example, slabs with Min 0,
            // 5000 and 20000 and an amount of 8000 give two levels.
            var level = matrix.FindAll(f => f.ServiceNature == @type && f.Min <= draft.Amount);
            level = level.OrderBy(x => x.Min).ToList(); //in lower bound order {this should work but to be certain}

            int? RSECmpId = null;
            int? MGCmpId = null;
            // For Warranty the first approver is the engineer at distId; every other type starts
            // with the L1 manager at reportingId. MGCmpId is that first approver's manager, the
            // next step up.
            if (draft.FocType == FOCType.WARRANTY)
            {
                draft.RSE = await SharePointBroker.FetchOne<RSE>($"Id eq '{distId}'");
                RSECmpId = distId;
                MGCmpId = draft.RSE.ReportingToId;
            }
            else
            {
                draft.L1 = await SharePointBroker.FetchOne<Management>($"Id eq '{reportingId}'");
                RSECmpId = reportingId;
                MGCmpId = draft.L1.ReportingToId;
            }

            // Each early return stops the lookup once the needed levels are filled. A count of
            // zero matches none of the returns, so it fills every level through MD and CFO.
            if (level.Count == 1) { return draft; }

            // The error code names the first approver whose manager is missing: 102-RSE- for an
            // engineer, 103-MG- for an L1 manager.
            if (MGCmpId == null)
            {
                throw new FOCHierarchyException($"{ (draft.FocType == FOCType.WARRANTY ? FOCHierarchyException.ERROR_RSE: FOCHierarchyException.ERROR_MG)}{RSECmpId}");
            }

            draft.L2 = await SharePointBroker.FetchOne<Management>($"Id eq '{MGCmpId}'");
            if (level.Count == 2 ) { return draft; }

            // L3 is the manager of L2, so L2 has to have been found and has to have a
            // ReportingToId.
            if (draft.L2 == null || draft.L2.ReportingToId == null) { throw new FOCHierarchyException($"{ FOCHierarchyException.ERROR_MG}{MGCmpId}"); }

            draft.L3 = await SharePointBroker.FetchOne<Management>($"Id eq '{draft.L2.ReportingToId}'");
            if (level.Count == 3) { return draft; }

            // For four or more levels, MD and CFO are looked up by role title, not by walking
            // further up the hierarchy.
            draft.MD = await SharePointBroker.FetchOne<Management>("User_Role eq 'Managing Director'");
            draft.CFO = await SharePointBroker.FetchOne<Management>("User_Role eq 'Chief Finance Officer'");

            return draft;
        }

        public static bool CanApprove(string role, int amount, string focType)
        {
            // This is true when any cached slab covers the amount, with Min inclusive and Max
            // exclusive. For example, Min 0 and Max 5000 covers 4999 but not 5000. It reads
            // FOC_MATRIX directly, so it stays false until GetFOCMatrix has loaded the matrix.
            return FOC_MATRIX.Any(x => x.Min <= amount && x.Max > amount);
        }

        public static async Task<JObject> PromoteFOC(FOC foc, string comments)
        {
            var payload = new JObject();
            // The approver step is read from the caller's copy before any reload below.
            string currAppr = foc.CurrentApprover;
            var user = SessionManager.CurrentUser;

            // MD and CFO reload the request, so the final check sees the other executive's latest
            // status and the payload carries the current etag. Other approvers send the wildcard
            // etag instead.
            if (user.RoleTitle == "Managing Director" || user.RoleTitle == "Chief Finance Officer")
            {
                foc = await SharePointBroker.FetchOne<FOC>($"Id eq '{foc.Id}'");
            }
            else
            {
                foc.Etag = "*";
            }
            payload["etag"] = foc.Etag;
            // Each step in the chain records its own comment, status and UTC date, and hands
            // CurrentApprover to the next level. The engineer step passes to L2, just as L1 does.
            switch (currAppr)
            {
                case FOCMatrix.APPROVER_L1:
                    payload["L1Comments"] = comments;
                    payload["L1Status"] = FOCStatus.ACCEPTED.SharePointName();
                    payload["CurrentApprover"] = FOCMatrix.APPROVER_L2;
                    payload["L1ApproverDate"] = DateTime.UtcNow;
                    break;
                case FOCMatrix.APPROVER_RSE:
                    payload["DorbeliaEngineerComments"] = comments;
                    payload["DorbeliaEngineerStatus"] = FOCStatus.ACCEPTED.SharePointName();
                    payload["CurrentApprover"] = FOCMatrix.APPROVER_L2;
                    payload["DorbeliaEngineerApprovalDate"] = DateTime.UtcNow;
                    break;
                case FOCMatrix.APPROVER_L2:
                    payload["L2Comments"] = comments;
                    payload["L2Status"] = FOCStatus.ACCEPTED.SharePointName();
                    payload["CurrentApprover"] = FOCMatrix.APPROVER_L3;
                    payload["L2ApproverDate"] = DateTime.UtcNow;
                    break;
                case FOCMatrix.APPROVER_L3:
                    payload["L3Comments"] = comments;
                    payload["L3Status"] = FOCStatus.ACCEPTED.SharePointName();
                    payload["CurrentApprover"] = FOCMatrix.APPROVER_MD;
                    payload["L3ApproverDate"] = DateTime.UtcNow;
                    break;
                
            }
            // For MD or CFO the switch matches nothing, so CurrentApprover stays as it is. The
            // request closes only once the other executive has already accepted; for example, MD
            // accepting while CFOStatus is still pending leaves it open.
            var finalApproval = false;
            if (user.RoleTitle == "Managing Director")
            {
                payload["MDComments"] = comments;
                payload["MDStatus"] = FOCStatus.ACCEPTED.SharePointName();
                payload["MDApprovalDate"] = DateTime.UtcNow;
                finalApproval = foc.CFOStatus == FOCStatus.ACCEPTED.SharePointName();
            }
            else if (user.RoleTitle == "Chief Finance Officer")
            {
                payload["CFOComments"] = comments;
                payload["CFOStatus"] = FOCStatus.ACCEPTED.SharePointName();
                payload["CFOApprovalDate"] = DateTime.UtcNow;
                finalApproval = foc.MDStatus == FOCStatus.ACCEPTED.SharePointName();
            }

            // The slab test below looks up the request's type with SelectFOCType, which throws
            // unless FOCReason equals exactly one known display name. For example, an L2 approver
            // accepting a Warranty cost of 3000, with an L2Approver Warranty slab whose Max is
            // 5000, closes the request.
            var matrix = await FOCMatrix.GetFOCMatrix();

            // For chain approvers the request closes when a slab of the request's type for this
            // approver's level has a maximum covering the cost, so no higher level is needed.
            finalApproval |= (!(user.RoleTitle == "Managing Director" 
                                || user.RoleTitle == "Chief Finance Officer")) 
                                && (matrix.Any(slab => (slab.ApproverRole == currAppr || slab.ApproverRole == user.RoleTitle)
                                && slab.ServiceNature == FOCType.SelectFOCType(foc.FOCReason).SPName
                                && foc.FOCCost <= slab.Max));

            // Closing the request sets the overall status and records who gave the final approval
            // and when.
            if (finalApproval)
            {
                payload["FOCApprovalStatus"] = FOCStatus.ACCEPTED.SharePointName();
                payload["ApprovalComments"] = comments;
                payload["FOCApprovedById"] = user.ID;
                payload["FOCApprovedByUser"] = user.RoleTitle;
                payload["FOCApprovalDate"] = DateTime.UtcNow;
            }
            return payload;
        }

        /// <summary>
        /// Rejection at any step ends the whole request. Besides the acting step's own fields, the
        /// overall status is always set to rejected, and CurrentApprover is left unchanged. No etag
        /// is added to this payload.
        /// </summary>
        public static JObject DropFOC(FOC foc, string comments)
        {
            var payload = new JObject();
            string currAppr = foc.CurrentApprover;
            var user = Session.SessionManager.CurrentUser;
            string status = FOCStatus.REJECTED.SharePointName();
            switch (currAppr)
            {
                case FOCMatrix.APPROVER_L1:
                    payload["L1Comments"] = comments;
                    payload["L1Status"] = status;
                    payload["L1ApproverDate"] = DateTime.UtcNow;
                    break;
                case FOCMatrix.APPROVER_RSE:
                    payload["DorbeliaEngineerComments"] = comments;
                    payload["DorbeliaEngineerStatus"] = status;
                    payload["DorbeliaEngineerApprovalDate"] = DateTime.UtcNow;
                    break;
                case FOCMatrix.APPROVER_L2:
                    payload["L2Comments"] = comments;
                    payload["L2Status"] = status;
                    payload["L2ApproverDate"] = DateTime.UtcNow;
                    break;
                case FOCMatrix.APPROVER_L3:
                    payload["L3Comments"] = comments;
                    payload["L3Status"] = status;
                    payload["L3ApproverDate"] = DateTime.UtcNow;
                    break;

            }
            if (user.RoleTitle == "Managing Director")
            {
                payload["MDComments"] = comments;
                payload["MDStatus"] = status;
                payload["MDApprovalDate"] = DateTime.UtcNow;
            }
            else if (user.RoleTitle == "Chief Finance Officer")
            {
                payload["CFOComments"] = comments;
                payload["CFOStatus"] = status;
                payload["CFOApprovalDate"] = DateTime.UtcNow;
            }
            payload["FOCApprovalStatus"] = status;

            payload["ApprovalComments"] = comments;
            payload["FOCApprovedById"] = user.ID;
            payload["FOCApprovedByUser"] = user.RoleTitle;
            payload["FOCApprovalDate"] = DateTime.UtcNow;
            return payload;
        }

        public static bool CanApprove(FOC foc)
        {
            // Only a pending request that has an approver step can be acted on, and only by users
            // whom AccessControl allows to approve FOC.
            if (foc.CurrentApprover != null && 
                foc.FOCApprovalStatus == FOCStatus.PENDING.SharePointName() && 
                AccessControl.CanApproveFOC)
            {
                var user = SessionManager.CurrentUser;
                // Users with the RSE role may act only at the engineer step, and no other role may
                // act at that step.
                if ((user.Role == Role.RSE && foc.CurrentApprover != FOCMatrix.APPROVER_RSE) ||
                    (user.Role != Role.RSE && foc.CurrentApprover == FOCMatrix.APPROVER_RSE)) return false;

                int? id = null;
                switch (foc.CurrentApprover) {
                    case FOCMatrix.APPROVER_L1: id = foc.L1ApproverId; break;
                    case FOCMatrix.APPROVER_L2: id = foc.L2ApproverId; break;
                    case FOCMatrix.APPROVER_L3: id = foc.L3ApproverId; break;
                    case FOCMatrix.APPROVER_RSE: id = foc.DorbeliaEngineerId; break;
                    // An executive who has not yet accepted may act only if they are the assigned
                    // MD or CFO. One who has already accepted breaks out with id still null.
                    case FOCMatrix.APPROVER_MD:
                    case FOCMatrix.APPROVER_CFO: {
                        if (user.RoleTitle == "Managing Director")
                        {
                            if (foc.MDStatus != FOCStatus.ACCEPTED.SharePointName())
                            {
                                return int.Parse(user.ID) == foc.MDId;
                            }
                        }
                        if (user.RoleTitle == "Chief Finance Officer")
                        {
                            if (foc.CFOStatus != FOCStatus.ACCEPTED.SharePointName())
                            {
                                return int.Parse(user.ID) == foc.CFOId;
                            }
                        }
                        break;
                    }

                }
                // Here id is null for the executive case and any unknown step, so the comparison
                // is false. int.Parse throws if the user ID is not numeric.
                return id == int.Parse(user.ID);
            }
            return false;
        }
    }

    public class FOCHierarchyException : Exception
    {
        /// <summary>
        /// Each prefix is joined to the id of the record that failed. For example, ERROR_MG with id
        /// 42 gives a message that ends in 103-MG-42.
        /// </summary>
        public const string ERROR_DISTRIBUTOR = "101-SP-";
        public const string ERROR_RSE = "102-RSE-";
        public const string ERROR_MG = "103-MG-";
        public FOCHierarchyException(String code) : base("Contact support team with error code: "+code)
        {
        }
    }
}
