/*
 * Holds one complaint timeline entry and turns its encoded StatusAction into text for display.
 * ToDescription splits StatusAction on 'ᴥ' and switches on the first part. The number of remaining
 * parts chooses between an AppStrings message with arguments and its plain variant, and some
 * messages also take UpdatedByUser and StatusUpdatedBy. GetFOCRevision supplies the revision
 * argument for the FOC branches. Description and RelativeTime are worked out again on every read,
 * and several branches write back to StatusUpdatedBy.
 */
using Dorbelia.Api;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Dorbelia.Utils.Extensions;
using Newtonsoft.Json;
using SharePointREST.List;
using System;
using System.Linq;

namespace Dorbelia.Model
{
    /// <summary>
    /// One timeline entry for a complaint. StatusAction holds an action key, optionally followed by
    /// 'ᴥ'-separated arguments, e.g. "QuoteRejectᴥtoo costly".
    /// </summary>
    public class StatusChange
    {
        public int Id { get; set; }
        public int ComplaintItemIDId { get; set; }
        public string OldStatus { get; set; }
        public string NewStatus { get; set; }
        /// <summary>
        /// ToDescription compares the first 'ᴥ'-separated part with its case labels. The count of
        /// parts then picks the message; for example, "QuoteRejectᴥtoo costly" has two parts and
        /// uses Action_Quote_reject_xx.
        /// </summary>
        public string StatusAction { get; set; }
        /// <summary>
        /// Worked out from StatusAction on every read; JsonIgnore keeps it out of Newtonsoft
        /// serialization.
        /// </summary>
        [JsonIgnore]
        public string StatusActionFiltered
        {
            get
            {
                // A missing separator gives one part, so the whole StatusAction is returned
                // unchanged; otherwise only the action key before the first 'ᴥ' is kept. A null
                // StatusAction throws here, unlike ToDescription.
                var parts = StatusAction.Split('ᴥ');
                if (parts.Length == 1)
                {
                    return StatusAction;
                }
                else
                {
                    // Example: "QuoteRejectᴥtoo costly" gives "QuoteReject", and any text after
                    // the first separator is dropped.
                    return parts[0];
                }

            }
        }
        public DateTime UpdatedTime { get; set; }
        /// <summary>
        /// Holds the value as stored. The Quote and FOC branches of ToDescription replace it with
        /// the result of UserRoles.GetDisplayName, so after Description is read it may hold the
        /// converted form.
        /// </summary>
        public string StatusUpdatedBy { get; set; }
        public string UpdatedPersonID { get; set; }
        public DateTime Modified { get; set; }
        public DateTime Created { get; set; }
        /// <summary>
        /// Used as the first argument of the FOC, HighPriority, RSE Reassign and SEVisit messages.
        /// </summary>
        public string UpdatedByUser { get; set; }
        public string UpdatedRemarks { get; set; }
        /// <summary>
        /// Based on Created, not UpdatedTime or Modified. DateTime.ToLocalTime shifts Utc and
        /// Unspecified values by the local offset and leaves Local values unchanged; ToRelativeDate
        /// then formats the result.
        /// </summary>
        [JsonIgnore]
        public string RelativeTime => Created.ToLocalTime().ToRelativeDate();
        /// <summary>
        /// Runs ToDescription on every read, so each read repeats the parsing and any
        /// StatusUpdatedBy rewrite.
        /// </summary>
        [JsonIgnore]
        public string Description => ToDescription();
            
        /// <summary>
        /// Turns the 'ᴥ'-separated StatusAction into a localized timeline sentence. Returns null
        /// when StatusAction is null; an unknown key is returned as the raw key. Some branches
        /// overwrite StatusUpdatedBy with its display name, so each call mutates the object and
        /// Description is not side-effect free.
        /// </summary>
        public string ToDescription()
        {
            // Split never returns an empty array, so only the null case yields null below.
            var parts = StatusAction?.Split('ᴥ');
            if (parts == null || !parts.Any())
            {
                return null;
            }

            // action starts as the raw key. A key with no matching case, or a branch that breaks
            // early on a wrong part count, returns that key; for example, "UpdatedUsageTypeᴥA" has
            // only two parts and returns "UpdatedUsageType".
            var langkey = parts[0];
            var action = langkey;
            switch (langkey)
            {
                case "Created":
                    {
                        // Only exactly three parts fill both placeholders of Action_created_xx.
                        // Two parts, or four or more, fall back to the plain text.
                        if (parts.Length == 3)
                        {
                            action = string.Format(AppStrings.Action_created_xx, parts[1], parts[2]);
                        }
                        else
                        {
                            action = AppStrings.Action_created;
                        }

                        break;
                    }
                case "DtAssign":
                    {
                        // bool.Parse throws on anything other than "True"/"False", so a malformed
                        // third part makes the whole description throw.
                        if (parts.Length == 3 && parts[1].Trim().Length > 0 && bool.Parse(parts[2]))
                        {
                            action = string.Format(AppStrings.Action_Dt_reassign_xx, parts[1]);
                        }
                        else if ((parts.Length == 2 || parts.Length == 3) && parts[1].Trim().Length > 0)
                        {
                            action = string.Format(AppStrings.Action_Dt_assign_xx, parts[1]);
                        }
                        else
                        {
                            action = AppStrings.Action_Dt_assign;
                        }
                        break;
                    }
                case "RSEAssign":
                    {
                        // Unlike DtAssign, only exactly two parts use the name, so a third part
                        // sends this case to the plain message.
                        if (parts.Length == 2 && parts[1].Trim().Length > 0)
                        {
                            action = string.Format(AppStrings.Action_RSE_assign_xx, parts[1]);
                        }
                        else
                        {
                            action = AppStrings.Action_RSE_assign;
                        }
                        break;
                    }
                case "RSEAssignToSelf":
                    {
                        // Fixed English text rather than an AppStrings entry, so it reads the same
                        // in every language.
                        action = "Dorbelia Engineer assigned request to self";
                        break;
                    }
                case "DistFwd":
                    {
                        action = AppStrings.Action_Dist_fwd;
                        break;
                    }
                case "SeFwd":
                    {
                        action = AppStrings.Action_SE_fwd;
                        break;
                    }
                case "SEStart":
                    {
                        action = AppStrings.Action_SE_start;
                        break;
                    }
                case "Quote":
                    {
                        // Converts the stored role into its display name before formatting; the
                        // converted value is written back to the property.
                        StatusUpdatedBy = UserRoles.GetDisplayName(StatusUpdatedBy);
                        // With two parts, parts[1] fills the first placeholder and the converted
                        // StatusUpdatedBy the second. Any other count passes only the name.
                        if (parts.Length == 2)
                        {
                            action = string.Format(AppStrings.Action_Quote_sent_xx, parts[1], StatusUpdatedBy);
                        }
                        else
                        {
                            action = string.Format(AppStrings.Action_Quote_sent, StatusUpdatedBy);
                        }

                        break;
                    }
                case "QuoteReject":
                    {
                        // For "QuoteRejectᴥtoo costly", parts[1] is "too costly". Three or more
                        // parts fall back to the plain text, the same as one part.
                        if (parts.Length == 2)
                        {
                            action = string.Format(AppStrings.Action_Quote_reject_xx, parts[1]);
                        }
                        else
                        {
                            action = AppStrings.Action_Quote_reject;
                        }

                        break;
                    }
                case "QuoteAccept":
                    {
                        if (parts.Length == 2)
                        {
                            action = string.Format(AppStrings.Action_Quote_accept_xx, parts[1]);
                        }
                        else
                        {
                            action = AppStrings.Action_Quote_accept;
                        }

                        break;
                    }
                case "Resolved":
                    {
                        action = AppStrings.Action_resolved;
                        break;
                    }
                case "DistResolved":
                    {
                        action = AppStrings.Action_DistResolved;
                        break;
                    }
                case "SystemClose":
                    {
                        action = AppStrings.Action_Closed;
                        break;
                    }
                case "RSMClose":
                    {
                        action = AppStrings.Action_RSMClosed;
                        break;
                    }
                case "DistUnhold":
                    {
                        action = AppStrings.Action_UnHold;
                        break;
                    }
                // OnHold and DistHold share one message, while the SE hold and unhold keys have
                // their own.
                case "OnHold":
                case "DistHold":
                    {
                        action = AppStrings.Action_OnHold;
                        break;
                    }
                case "SEUnhold":
                    {
                        action = AppStrings.Action_SEUnHold;
                        break;
                    }
                case "SEHold":
                    {
                        action = AppStrings.Action_SEOnHold;
                        break;
                    }
                case "Escalated":
                    {
                        action = AppStrings.Action_Escalated;
                        break;
                    }
                case "IdleClose":
                    {
                        action = AppStrings.Action_IdleClose;
                        break;
                    }
                case "FOCAccepted":
                    {
                        StatusUpdatedBy = UserRoles.GetDisplayName(StatusUpdatedBy);
                        // The placeholders take UpdatedByUser, the converted role and the
                        // revision. For example, "FOCAcceptedᴥ2" passes "2", and a bare
                        // "FOCAccepted" passes "1".
                        action = string.Format(AppStrings.Action_FOC_accpted, UpdatedByUser, StatusUpdatedBy, GetFOCRevision(parts));
                        break;
                    }
                case "FOCReject":
                    {
                        StatusUpdatedBy = UserRoles.GetDisplayName(StatusUpdatedBy);
                        action = string.Format(AppStrings.Action_FOC_rejected, UpdatedByUser, StatusUpdatedBy, GetFOCRevision(parts));
                        break;
                    }
                case "FOCPromoted":
                    {
                        StatusUpdatedBy = UserRoles.GetDisplayName(StatusUpdatedBy);
                        action = string.Format(AppStrings.FOCPromoted, UpdatedByUser, StatusUpdatedBy, GetFOCRevision(parts));
                        break;
                    }
                case "HighPriority":
                    {
                        // StatusUpdatedBy is used as stored here, without the display-name
                        // conversion the FOC branches apply.
                        action = string.Format(AppStrings.Action_Priority_marked, UpdatedByUser, StatusUpdatedBy);
                        break;
                    }                    
                case "FOCRaised":
                    {
                        StatusUpdatedBy = UserRoles.GetDisplayName(StatusUpdatedBy);
                        action = string.Format(AppStrings.Action_FOC_raised, UpdatedByUser, StatusUpdatedBy, GetFOCRevision(parts));
                        break;
                    }
                case "FOCUpdated":
                    {
                        StatusUpdatedBy = UserRoles.GetDisplayName(StatusUpdatedBy);
                        // Reuses the raised message with only two arguments; a placeholder for the
                        // revision would make string.Format throw FormatException.
                        action = string.Format(AppStrings.Action_FOC_raised, UpdatedByUser, StatusUpdatedBy);
                        break;
                    }
                // The key contains a space, so it cannot be matched by an ActionType name.
                case "RSE Reassign":
                    {
                        // The base message is built first, and the new engineer's name and role
                        // label are concatenated after it. Without a second part, a fixed English
                        // phrase is appended instead.
                        action = string.Format(AppStrings.TimLineChangedRSE, UpdatedByUser, StatusUpdatedBy);
                        if (parts.Length == 2)
                        {
                            // Appends directly, so the localized prefix must end with its own
                            // spacing.
                            action = action + parts[1] + "(" + AppStrings.Role_Dorbelia_Engineer + ")";
                        }
                        else
                        {
                            action += "another Dorbelia Engineer";
                        }
                        break;
                    }
                case "UpdatedUsageType":
                    {
                        // Update Action = 'UpdatedUsageType' +'ᴥ' + Old Usage Type + 'ᴥ' + new Usage Type  
                        if (parts == null || parts.Length != 3)
                            break;

                        action = string.Format(AppStrings.ActionUsageTypeUpdated, parts[1], parts[2]);
                    }
                    // This break leaves the switch after a successful format. The inner break
                    // exits earlier, leaving action as the raw key.
                    break;
                case "UpdatedRequestType":
                    {
                        if (parts == null || parts.Length != 3)
                            break;

                        action = string.Format(AppStrings.ActionRequestTypeUpdated, parts[1], parts[2]);
                    }
                    break;
                // Qualified with Model. because inside this class the simple name StatusAction
                // would resolve to the string property, not to the type holding these constants.
                case Model.StatusAction.ExpertiseReassign:
                    {
                        if (parts == null || parts.Length != 3)
                            break;

                        // Arguments are passed in reverse order, part 2 before part 1, to match
                        // the message's placeholders.
                        action = string.Format(AppStrings.ActionExpertiseSPReassigned, parts[2], parts[1]);
                        break;
                    }
                case Model.StatusAction.TeleClosure:
                    {
                        if (parts == null || parts.Length != 3)
                            break;

                        // Passes the parts in their stored order, unlike ExpertiseReassign.
                        action = string.Format(AppStrings.TeleClosureMessage, parts[1], parts[2]);
                        break;
                    }
                case Model.StatusAction.ExpertiseAutoModified:
                    {
                        if (parts == null || parts.Length != 3)
                            break;

                        action = string.Format(AppStrings.UsageTypeAutoModifiedTimelineMsg, parts[1], parts[2]);
                        break;
                    }
                case Model.StatusAction.DistributorAutoReAssign:
                    {
                        // Requires exactly two parts, with the single argument in parts[1].
                        if (parts == null || parts.Length != 2)
                            break;

                        action = string.Format(AppStrings.AutoReAssignedComplaintTimelineMsg, parts[1]);
                        break;
                    }                
                case Model.StatusAction.RSEAutoReassign:
                    {
                        // Called with the format string only, so no parts are read and any extra
                        // parts are ignored.
                        action = string.Format(AppStrings.AutoForwardComplaintTimelineMsg);
                        break;
                    }
                case Model.StatusAction.SEVisit:
                    {
                        // Indexes parts[1] without a length check, so a bare "SEVisit" throws
                        // IndexOutOfRangeException.
                        action = string.Format(AppStrings.SEVisit, UpdatedByUser, parts[1]);
                        break;
                    }
            }

            // No default case exists, so an unmatched key reaches this line still holding its
            // initial value.
            return action;
        }

        /// <summary>
        /// Revision is the first argument after the key; entries written without one are shown as
        /// revision "1".
        /// </summary>
        private static string GetFOCRevision(string[] payload)
        {
            // ToDescription reaches this only with a non-null array, so in practice the length
            // check decides. A bare "FOCRaised" has one part and gets "1".
            if (payload == null || payload.Length < 2)
            {
                return "1";
            }
            // Only parts[1] is read, so "FOCRaisedᴥ3ᴥx" gives "3" and ignores the rest.
            return payload[1];
        }
    }
}
