/*
 * Extension helpers for complaints, engineers, distributors, roles and FOC statuses: validity and
 * state checks, escalation eligibility, role-to-text mapping, distance calculation, assignee
 * labels and an nth-occurrence string search. The role texts returned by AsSPRole for customer,
 * distributor and engineer roles are the same strings that GetCurrentAssignee and ToShortRole
 * switch on, and IsMyComment compares against them. IsMyGroundWork and IsMyComment read
 * SessionManager.CurrentUser, so they need a signed-in user.
 */
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Session;
using Dorbelia.Translations;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xamarin.Forms.Maps;

namespace Dorbelia.Utils.Extensions
{
    public static class GModel
    {
        /// <summary>
        /// An FOC counts as idle when none has been set, or when its stored text equals the
        /// "Rejected" SharePoint name produced by EqualsTo.
        /// </summary>
        public static bool HasIdleFOC(this Model.Complaint complaint)
        {
            return complaint.FOCStatus == null || FOCStatus.REJECTED.EqualsTo(complaint.FOCStatus);
        }

        /// <summary>
        /// Both ids must be positive, and every text field must contain something other than
        /// whitespace, so a value of "  " counts as missing.
        /// </summary>
        public static bool IsValidComplaint(this Model.Complaint complaint) 
                => complaint.CustomerIdId > 0
                && complaint.DistributorIDId > 0 
                && !string.IsNullOrWhiteSpace(complaint.ComplaintDescription)
                && !string.IsNullOrWhiteSpace(complaint.ContactPersonName)
                && !string.IsNullOrWhiteSpace(complaint.ContactPersonMobileNumber)
                && !string.IsNullOrWhiteSpace(complaint.AddressLine1)
                && !string.IsNullOrWhiteSpace(complaint.AddressLine2)
                && !string.IsNullOrWhiteSpace(complaint.City)
                && !string.IsNullOrWhiteSpace(complaint.State)
                && !string.IsNullOrWhiteSpace(complaint.Pincode);
                
        /// <summary>
        /// Only nulls are rejected here, so an empty Email or MobileNumber still passes.
        /// </summary>
        public static bool IsValid(this Model.RSE rse)
                => rse.Email != null
                && rse.MobileNumber != null
                && rse.RegionIDId.HasValue;

        public static bool IsActive(this Model.Complaint complaint) 
                => !(ComplaintStatus.Resolved.Equals(complaint.CurrentStatus)
                || ComplaintStatus.Closed.Equals(complaint.CurrentStatus));

        /// <summary>
        /// Already escalated complaints, and those with no escalation level or level 0, are refused
        /// before the status is checked.
        /// </summary>
        public static bool CanEscalate(this Complaint complaint)
        {
            if (complaint.Escalated == true)
            {
                return false;
            }
            if (complaint.EscalationLevel == null || complaint.EscalationLevel == 0)
            {
                return false;
            }

            // These statuses block escalation at every level.
            if (ComplaintStatus.OnHold.Equals(complaint.CurrentStatus)
                || ComplaintStatus.QuoteRequested.Equals(complaint.CurrentStatus)
                || ComplaintStatus.WronglyAssigned.Equals(complaint.CurrentStatus)
                || ComplaintStatus.Resolved.Equals(complaint.CurrentStatus)
                || ComplaintStatus.Closed.Equals(complaint.CurrentStatus))
            {
                return false;
            }

            // Because && binds tighter than ||, level 1 escalates only while Assigned, and level 2
            // escalates in any status not excluded above. For example, level 1 with a status other
            // than Assigned falls through and returns false.
            if (complaint.EscalationLevel == 1 && ComplaintStatus.Assigned.Equals(complaint.CurrentStatus) 
                || complaint.EscalationLevel == 2
                )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps a session role to its SharePoint role text. Distributor and ASP share
        /// "Distributor", and unlisted roles give an empty string.
        /// </summary>
        public static string AsSPRole(this Dorbelia.Session.Role role)
        {
            switch (role)
            {
                case Session.Role.Customer:
                    return "Customer";
                case Session.Role.Distributor:
                case Session.Role.ASP:
                    return "Distributor";
                case Session.Role.SE:
                    return "Service Engineer";
                case Session.Role.RSE:
                    return "Regional Service Engineer";
                case Session.Role.Management:
                    return "Management";
                case Session.Role.Team_Support:
                    return "Team Support";
                case Session.Role.Regional_Service_Manager:
                    return "Regional Service Manager";
                default:
                    return "";
            }
        }

        /// <summary>
        /// A distributor missing either coordinate gets Double.MaxValue, so it compares greater
        /// than any real computed distance.
        /// </summary>
        public static void ComputeDistance(this Model.Distributor distributor, Position position)
        {
            distributor.Distance 
                = (!distributor.Longitude.HasValue || !distributor.Latitude.HasValue) 
                    ? Double.MaxValue
                    : MapUtils.SpanDistance(position.Latitude, position.Longitude,
                              distributor.Latitude.Value, distributor.Longitude.Value);
        }

        /// <summary>
        /// Checks only the current user's role: any non-customer gets true, whatever the complaint
        /// holds.
        /// </summary>
        public static bool IsMyGroundWork(this Model.Complaint complaint)
            => !Role.Customer.Equals(SessionManager.CurrentUser.Role);

        /// <summary>
        /// The comment's role text must match the current user's AsSPRole text and its user ID must
        /// match too, so the same ID under another role is not counted.
        /// </summary>
        public static bool IsMyComment(this Comments.Comment comment)
            => comment.UserRole == SessionManager.CurrentUser.Role.AsSPRole()
            && comment.SPointUserID.Equals(SessionManager.CurrentUser.ID);

        /// <summary>
        /// Returns AppStrings.None when no role is assigned, the role is unrecognised, or the name
        /// is blank. Otherwise it returns "Name (ShortRole)", e.g. "Distributor" with DisplayName
        /// "North Depot" gives "North Depot (Service Partner)".
        /// </summary>
        public static string GetCurrentAssignee(this Complaint complaint)
        {
            if (complaint.AssignedToRole == null)
            {
                return AppStrings.None;
            }

            string assignee = null;
            switch (complaint.AssignedToRole)
            {
                case "Customer":
                    assignee = complaint.CustomerId?.DisplayName;
                    break;
                case "Regional Service Engineer":
                    assignee = complaint.RSEID?.RSEName;
                    break;
                case "Service Engineer":
                    assignee = complaint.ServiceEngineerId?.DisplayName;
                    break;
                case "Distributor":
                    assignee = complaint.DistributorID?.DisplayName;
                    break;
            }

            if (string.IsNullOrWhiteSpace(assignee))
            {
                assignee = AppStrings.None;
            }
            else
            {
                assignee = assignee + " (" + (complaint.AssignedToRole).ToShortRole() + ")";
            }

            return assignee;
        }

        /// <summary>
        /// Unlisted role strings are returned unchanged.
        /// </summary>
        public static string ToShortRole(this string role)
        {
            var adisplayedRole = role;
            switch (role)
            {
                case "Customer":
                    adisplayedRole = "Customer";
                    break;
                case "Service Engineer":
                    adisplayedRole = "SE";
                    break;
                case "Regional Service Engineer":
                    adisplayedRole = "Dorbelia Engineer";
                    break;
                case "Distributor":
                    adisplayedRole = "Service Partner";
                    break;
            }
            return adisplayedRole;
        }

        /// <summary>
        /// The pattern repeats "escaped value, then lazily anything" n times, and group 2 captures
        /// each occurrence. For target "a,b,c", value "," and n 2, the captures sit at 1 and 3, so
        /// 3 is returned. Fewer than n occurrences give -1.
        /// </summary>
        public static int NthIndexOf(this string target, string value, int n)
        {
            Match m = Regex.Match(target, "((" + Regex.Escape(value) + ").*?){" + n + "}");

            if (m.Success)
                return m.Groups[2].Captures[n - 1].Index;
            else
                return -1;
        }

        /// <summary>
        /// Compares by SharePoint text, so an unmapped status (name null) equals a null string.
        /// </summary>
        public static bool EqualsTo(this FOCStatus status, string spString) => SharePointName(status) == spString;

        /// <summary>
        /// ACCEPTED is stored as "Approved", not "Accepted".
        /// </summary>
        public static string SharePointName(this FOCStatus status)
        {
            switch (status)
            {
                case FOCStatus.ACCEPTED:
                    return "Approved";
                case FOCStatus.REJECTED:
                    return "Rejected";
                case FOCStatus.PENDING:
                    return "Pending";
                default:
                    return null;
            }
        }
    }

    class SortedList<T1, T2>
    {
    }
}
