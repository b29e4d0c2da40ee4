/*
 * Describes a distributor record tagged through SPMeta as Distributors, with identity, contact,
 * location, device and account fields. Nullable types are used where a value may be absent.
 * PartnerRoles keeps its multi-choice values in one string, while Expertise takes an array.
 */
namespace Dorbelia.Model
{
    using Newtonsoft.Json;

    using SharePointREST.List;

    [SPMeta("Distributors")]
    public class Distributor
    {
        public int Id { get; set; }

        public string DistributorName { get; set; }

        public string ContactPersonFirstName { get; set; }

        public string ContactPersonLastName { get; set; }

        public string ContactNumber { get; set; }

        public string MobileNumber { get; set; }

        public double? Latitude { get; set; }

        public double? Longitude { get; set; }

        public string LocationName { get; set; }

        public bool? Is_Active { get; set; }

        public bool? IsAvailable { get; set; }

        public int? RSEIDId { get; set; }

        /// <summary>
        /// Multi-choice values
        /// </summary>
        public string PartnerRoles { get; set; }

        public string SAPID { get; set; }

        public string DeviceID { get; set; }

        public string Password { get; set; }

        public bool? ISSE { get; set; }

        /// <summary>
        /// Multi-choice values
        /// </summary>
        public string[] Expertise { get; set; }

        public string DeviceType { get; set; }

        public string AddressLine1 { get; set; }

        public string AddressLine2 { get; set; }

        public string Pincode { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string Email { get; set; }

        public string ProfilePicture { get; set; }

        /// <summary>
        /// Built on each read and never serialized. For example, first name A, last name B and
        /// distributor C give "A B (C)", and a null part becomes empty text.
        /// </summary>
        [JsonIgnore]
        public string DisplayName => $"{ContactPersonFirstName} {ContactPersonLastName} ({DistributorName})";

        /// <summary>
        /// Excluded from JSON, so it stays zero until code sets it. The attribute covers only this
        /// property, not CountryName below.
        /// </summary>
        [JsonIgnore]
        public double Distance { get; set; }
        public string CountryName { get; set; }
        public int? ReportingToId { get; set; }
    }
}
