/*
 * ContactInfo exposes display strings derived from a Complaint: name, email, a phone number
 * prefixed with the country's dialling code, and a multi-line address. Complaint must be set
 * before any property is read. Person is a plain set of profile fields.
 */
using Dorbelia.Model;
using Dorbelia.Translations;
using Dorbelia.Utils;

namespace Dorbelia.ViewModel
{
    public class ContactInfo
    {
        public Complaint Complaint;
        public string DisplayName => Complaint.ContactPersonName;
        /// <summary>
        /// Example: country "India" puts "(+91) " before the number, while an unknown or null
        /// country gives "(+) ".
        /// </summary>
        public string MobileNumber => "(+"+CountryUtil.GetCountryCode(Complaint.CountryName)+") "+ Complaint.ContactPersonMobileNumber;
        /// <summary>
        /// Joins the two address lines with ", " and puts the city line from State on its own line,
        /// skipping empty parts. Example: lines A and B with city line C give "A, B", a newline,
        /// then "C".
        /// </summary>
        public string Address
        {
            get
            {
                var str = "";
                if (!string.IsNullOrEmpty(Complaint.AddressLine1))
                    str += Complaint.AddressLine1;
                if (!string.IsNullOrEmpty(Complaint.AddressLine2))
                {
                    if (!string.IsNullOrEmpty(str))
                        str += ", ";
                    str += Complaint.AddressLine2;
                }
                if (!string.IsNullOrEmpty(State))
                {
                    if (!string.IsNullOrEmpty(str))
                        str += "\n";
                    str += State;
                }
                return str;
            }
        }
        /// <summary>
        /// Joins city, state and pincode as "City, State-Pincode". An empty part drops its
        /// separator, so a missing state gives "City-Pincode".
        /// </summary>
        public string State
        {
            get
            {
                var str = "";
                if (!string.IsNullOrEmpty(Complaint.City))
                    str += Complaint.City;
                if (!string.IsNullOrEmpty(Complaint.State))
                {
                    if (!string.IsNullOrEmpty(str))
                        str += ", ";
                    str += Complaint.State;
                }
                if (!string.IsNullOrEmpty(Complaint.Pincode))
                {
                    if (!string.IsNullOrEmpty(str))
                        str += "-";
                    str += Complaint.Pincode;
                }
                return str;
            }
        }
        public string Email => Complaint.Email;
    }

    public class Person
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string ImageUrl { get; set; }
        public string MobileNumber { get; set; }
        public string Role { get; set; }
        public string Title { get; set; }
        public string CountryName { get; set; }
    }
}
