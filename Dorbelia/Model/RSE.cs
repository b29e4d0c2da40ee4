/*
 * An RSE record tagged through SPMeta. Like Distributor, it carries name, contact, address,
 * location, device and availability fields, and it also holds a region id.
 */
using SharePointREST.List;

namespace Dorbelia.Model
{
    [SPMeta("RSE")]
    public class RSE
    {
        public int Id { get; set; }

        /// <summary>
        /// Nullable, like the coordinates and flags below, so a missing value stays null rather
        /// than zero or false.
        /// </summary>
        public int? RegionIDId { get; set; }

        public string RSEName { get; set; }

        public string First_Name { get; set; }

        public string LastName { get; set; }

        public string MobileNumber { get; set; }

        public double? Latitude { get; set; }

        public double? Longitude { get; set; }

        public string AddressLine1 { get; set; }

        public string AddressLine2 { get; set; }

        public string Pincode { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string Email { get; set; }

        public string DeviceType { get; set; }

        public string DeviceID { get; set; }

        public string ProfilePicture { get; set; }

        public bool? IsAvailable { get; set; }

        public bool? Is_Active { get; set; }
        public string CountryName { get; set; }
        public int? ReportingToId { get; set; }
    }
}
