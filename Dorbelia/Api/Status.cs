/*
 * Fixed set of complaint states. Each state pairs the status string stored in SharePoint (Name)
 * with a translated label (DisplayName), and the private constructor means only the static
 * instances exist. Lookups scan AllStatus to turn a stored string back into an instance or a
 * label, and Equals compares a stored string against one instance.
 */
using Dorbelia.Translations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorbelia.Api
{

    /**
     * Status of a complaint you receive from SP
     */
    public sealed class ComplaintStatus
    {
        public static readonly ComplaintStatus Assigned = new ComplaintStatus("Assigned", AppStrings.Assigned);
        public static readonly ComplaintStatus InProgess = new ComplaintStatus("In Progress", AppStrings.InProgess);
        public static readonly ComplaintStatus WronglyAssigned = new ComplaintStatus("Wrongly Assigned", AppStrings.WronglyAssigned);
        public static readonly ComplaintStatus NotAccepted = new ComplaintStatus("Not-Accepted", AppStrings.WronglyAssigned);
        public static readonly ComplaintStatus Resolved = new ComplaintStatus("Resolved", AppStrings.Resolved);
        public static readonly ComplaintStatus OnHold = new ComplaintStatus("On Hold", AppStrings.OnHold);
        public static readonly ComplaintStatus Closed = new ComplaintStatus("Closed", AppStrings.Closed);
        public static readonly ComplaintStatus QuoteRequested = new ComplaintStatus("Confirmation", AppStrings.PurchaseStatus);
        /// <summary>
        /// Every instance above, in declaration order; the lookups search only this list.
        /// </summary>
        public static List<ComplaintStatus> AllStatus = new List<ComplaintStatus>()
        {
            Assigned,
            InProgess,
            WronglyAssigned,
            NotAccepted,
            Resolved,
            OnHold,
            Closed,
            QuoteRequested
        };

        private ComplaintStatus(string name, string displayName)
        {
            DisplayName = displayName;
            Name = name;
        }

        public string DisplayName { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// Exact, case-sensitive match on Name; returns null when nothing matches.
        /// </summary>
        public static ComplaintStatus Get(string name) {
            return AllStatus.Where(c => c.Name == name).FirstOrDefault();
        }

        /// <summary>
        /// An unknown name comes back unchanged, so a status the list lacks still shows as its raw
        /// text.
        /// </summary>
        public static string GetDisplayName(string spname)
        {
            ComplaintStatus status = AllStatus.Where(c => c.Name == spname).FirstOrDefault();
            if (status != null) {
                return status.DisplayName ?? spname;
            }
            return spname;
        }

        /// <summary>
        /// Unlike Get, this ignores case: OnHold.Equals("on hold") is true, while Get("on hold")
        /// returns null.
        /// </summary>
        public bool Equals(string s)
        {
            return string.Equals(Name, s, StringComparison.OrdinalIgnoreCase);
        }

    }
}
