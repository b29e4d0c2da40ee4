/*
 * Holds the signed-in user's profile in the form SessionManager stores as JSON. It covers fields
 * from every account type, so many of them stay null for types that lack them. ContactName always
 * returns a trimmed string and, for ASP and Distributor roles, appends the company in parentheses.
 * DisplayName returns null when both name parts are empty.
 */
using System;

namespace Dorbelia.Session
{
    public class User
    {
        public string ID { get; set; }
        public string MobileNumber { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ContactName()
        {
            // Trimming handles a missing part: first name A with no last name gives "A", and both
            // missing gives "".
            string name = (FirstName + " " + LastName).Trim();
            if(Role == Role.ASP || Role == Role.Distributor)
            {
                // The company is added only when a name exists. For example, first name A, last
                // name B and company C give "A B (C)".
                if(name.Length > 0 && !string.IsNullOrEmpty(CompanyName))
                    name = name + " (" + CompanyName + ")";
            }
            return name;
        }
        public string DisplayName()
        {
            string name = null;

            // The trailing space is trimmed away when LastName is empty. When FirstName is empty,
            // null += LastName yields LastName alone, and when both are empty the method returns
            // null.
            if (!string.IsNullOrEmpty(FirstName))
            {
                name = FirstName + " ";
            }

            if (!string.IsNullOrEmpty(LastName))
            {
                name += LastName;
            }

            return name?.Trim();
        }
        public string Email { get; set; }

        public Role Role { get; set; }

        public string RoleTitle { get; set; }

        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PinCode { get; set; }
        /// <summary>
        /// A public field rather than a property; Json.NET serializes public fields too, so it
        /// still survives the profile round trip.
        /// </summary>
        public bool? IsAMCActive;

        public bool? ISSE{ get; set; }

        public string SEID { get; set; }

        public int? DistributorFK { get; set; }
        public int? RSEFK { get; set; }

        public int? ReportingFK { get; set; }

        public int? RegionID { get; set; }
        public int[] Regions {get;set;}
        public bool? isAvailable { get; set; }

        public double? Latitude { get; set; }
        public double? Longitude { get; set; }

        public string ProfileUrl { get; set; }

        public string CompanyName { get; set; }

        public string LocationName { get; set; }

        /// <summary>
        /// Filled by GeneratePNSTag and persisted with the profile. A fresh StoreProfile leaves it
        /// empty.
        /// </summary>
        public string DeviceID { get; set; }

        public string CountryName { get; set; }
    }
}
