/*
 * Data shape of one SharePoint list item, bound to the "Management" list through SPMeta. It
 * carries a person's name, contact, address, picture, role, coordinates, regions, manager
 * reference and active flag.
 */
using SharePointREST.List;

namespace Dorbelia.Model
{
    /// <summary>
    /// SharePoint "Management" list item; RegionIDId holds every region the user manages.
    /// </summary>
    [SPMeta("Management")]
    public class Management
    {
        public int Id { get; set; }

        public string First_Name { get; set; }

        public string LastName { get; set; }

        public string MobileNumber { get; set; }

        public string Email { get; set; }

        public string AddressLine1 { get; set; }

        public string AddressLine2 { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string Pincode { get; set; }

        public string CountryName { get; set; }

        public string ProfilePicture { get; set; }

        public string User_Role { get; set; }

        /// <summary>
        /// Latitude and Longitude are nullable, so a record without coordinates stays distinct from
        /// the point 0,0.
        /// </summary>
        public double? Latitude { get; set; }

        public double? Longitude { get; set; }

        public int[] RegionIDId { get; set; }

        public int? ReportingToId { get; set; }

        /// <summary>
        /// Nullable, so an unset active flag stays distinct from false.
        /// </summary>
        public bool? Is_Active { get; set; }
    }
}
