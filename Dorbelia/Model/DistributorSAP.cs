/*
 * Data shape of one SharePoint list item, bound to the "Distributor SAP" list through SPMeta. It
 * adds country, address, contact person, expertise and reporting fields to whatever SAPEntry
 * already holds.
 */
using SharePointREST.List;

namespace Dorbelia.Model
{
    /// <summary>
    /// SharePoint "Distributor SAP" list item: the partner's SAP record, read when it registers.
    /// </summary>
    [SPMeta("Distributor SAP")]
    public class DistributorSAP : SAPEntry
    {
        public string CountryName { get; set; }
        public string Email { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Pincode { get; set; }
        public string ContactNumber { get; set; }
        public string ContactPersonFirstName { get; set; }
        public string ContactPersonLastName { get; set; }
        public string[] Expertise { get; set; }
        /// <summary>
        /// Nullable, so an item with this flag unset stays distinct from false.
        /// </summary>
        public bool? ISSE { get; set; }
        /// <summary>
        /// Nullable, so a missing manager reference stays distinct from the id 0.
        /// </summary>
        public int? ReportingToId { get; set; }
    }
}
