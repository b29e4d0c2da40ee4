/*
 * Holds the SAP id, mobile number, partner roles and RSE id, all fields that Distributor also has.
 */
namespace Dorbelia.Model
{
    public class SAPEntry
    {
        public int Id { get; set; }
        public string MobileNumber { get; set; }
        public string PartnerRoles { get; set; }
        public int? RSEIDId { get; set; }
        public string SAPID { get; set; }
    }
}
