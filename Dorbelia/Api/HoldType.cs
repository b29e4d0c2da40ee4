/*
 * Fixed catalogue of reasons why a request can be put on hold. Each entry pairs the reason string
 * stored with the request (Name) with a translated label for pickers (DisplayName), and says
 * whether the user must add text. GetList supplies the labels, AsHoldType turns a picked label
 * back into an entry, and GetDisplayName turns a stored Name into its label.
 */
using Dorbelia.Translations;
using System.Collections.Generic;
using System.Linq;

namespace Dorbelia.Api
{

    // Different hold types possible for a request.
    public sealed class HoldType
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool NeedDescription { get; set; }
        public string CommentPrefix { get; set; }
        /// <summary>
        /// Ordinal, case-sensitive match on Name, unlike ComplaintStatus.Equals, which ignores
        /// case.
        /// </summary>
        public bool Equals(string name)
        {
            return string.Equals(Name, name);
        }
        /// <summary>
        /// DisplayName values are read from AppStrings once, when the type is first used, so they
        /// keep the language that was current at that moment.
        /// </summary>
        public static readonly HoldType HoldCustomerNotAvailable = new HoldType()
        {
            Name = "Customer not available",
            DisplayName = AppStrings.HoldCustomerNotAvailable,
            NeedDescription = false
        };
        public static readonly HoldType HoldCustomerPostponed = new HoldType()
        {
            Name = "Customer requested for a later date",
            DisplayName = AppStrings.HoldCustomerPostponed,
            NeedDescription = false
        };
        public static readonly HoldType HoldCustomerNotReachable = new HoldType()
        {
            Name = "Customer not reachable",
            DisplayName = AppStrings.HoldCustomerNotReachable,
            NeedDescription = false
        };
        public static readonly HoldType HoldCustomerInvalidMobileNo = new HoldType()
        {
            Name = "Contact mobile no is wrong",
            DisplayName = AppStrings.HoldCustomerInvalidMobileNo,
            NeedDescription = false
        };
        public static readonly HoldType HoldPendingBills = new HoldType()
        {
            Name = "Old pending service bills not cleared",
            DisplayName = AppStrings.HoldPendingBills,
            NeedDescription = false
        };
        public static readonly HoldType HoldNoWarrantyDetails = new HoldType()
        {
            Name = "Warranty details not available",
            DisplayName = AppStrings.HoldNoWarrantyDetails,
            NeedDescription = false
        };
        /// <summary>
        /// Only this entry and HoldOthers require a description; here the comment prefix is the
        /// label followed by a newline.
        /// </summary>
        public static readonly HoldType HoldArrangingSpareParts = new HoldType()
        {
            Name = "Arranging Spare parts",
            DisplayName = AppStrings.HoldArrangingSpareParts,
            CommentPrefix = AppStrings.HoldArrangingSpareParts + "\n",
            NeedDescription = true
        };
        public static readonly HoldType HoldOthers = new HoldType()
        {
            Name = "Others",
            DisplayName = AppStrings.HoldOthers,
            CommentPrefix = "",
            NeedDescription = true
        };
        /// <summary>
        /// The order here is the order of the array that GetList returns.
        /// </summary>
        public static List<HoldType> All = new List<HoldType>()
        {
            HoldCustomerNotAvailable,
            HoldCustomerPostponed,
            HoldCustomerNotReachable,
            HoldCustomerInvalidMobileNo,
            HoldPendingBills,
            HoldNoWarrantyDetails,
            HoldArrangingSpareParts,
            HoldOthers
        };
        public static HoldType AsHoldType(string displayName)
        {
            // Matches on the translated label; First throws InvalidOperationException when no
            // entry has that label.
            return All.Where(e => e.DisplayName.Equals(displayName)).First();
        }
        public static string[] GetList()
        {
            return All.Select(e => e.DisplayName).ToArray();
        }


        /// <summary>
        /// Unknown names come back unchanged: "Others" gives AppStrings.HoldOthers, while "Paused"
        /// gives "Paused".
        /// </summary>
        public static string GetDisplayName(string spname)
        {
            HoldType status = All.Where(c => c.Name == spname).FirstOrDefault();
            if (status != null)
            {
                return status.DisplayName ?? spname;
            }
            return spname;
        }
    }
}
