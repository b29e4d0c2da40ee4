/*
 * Carries one complaint record from the list tagged Complaint: links to customer, product,
 * distributor, engineer and region rows, address and product text, status, ratings, spares and FOC
 * fields, and location. Service_Nature keeps an enum value and writes its text form into the
 * serialized ServiceNature string. CurrentAssignee, EscalationState and OldStatus are kept out of
 * JSON, and the first two are computed on each read from extension methods.
 */
using Dorbelia.Utils.Extensions;
using DorbeLia.Api;
using Newtonsoft.Json;
using SharePointREST.List;
using System;

namespace Dorbelia.Model
{
    [SPMeta("Complaint")]
    public class Complaint
    {
        public int Id { get; set; }
        public string ComplaintID { get; set; }
        /// <summary>
        /// Links use nullable ints, so a missing link stays null instead of reading as 0.
        /// </summary>
        public int? CustomerIdId { get; set; }
        public int? ProductIdId { get; set; }
        public int? DistributorIDId { get; set; }
        public int? PurchasedDistributorId { get; set; }
        public int? RSEIDId { get; set; }
        public int? RegionIDId { get; set; }
        public bool? HasDocument { get; set; }
        public bool? Escalated { get; set; }
        public int? EscalationLevel { get; set; }

        [JsonIgnore]
        ServiceNature _serviceNature;
        /// <summary>
        /// The enum is kept out of JSON, so after deserialization this getter returns the enum
        /// default even when ServiceNature holds text. Assigning ServiceNature directly does not
        /// update it either.
        /// </summary>
        [JsonIgnore]
        public ServiceNature Service_Nature
        {
            get
            {
                return _serviceNature;
            }
            set
            {
                _serviceNature = value;
                // The enum member name gets every underscore replaced by a space, so a member
                // named A_B is stored as "A B".
                ServiceNature = value.ToString().Replace('_', ' ');
            }
        }
        public string ServiceNature { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Pincode { get; set; }
        public string PODStatus { get; set; }
        public string CountryName { get; set; }
        public string ContactPersonName { get; set; }
        public string ContactPersonMobileNumber { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string Email { get; set; }
        public string ProductName { get; set; }
        public string ProductCategory { get; set; }
        public string ProductModelNumber { get; set; }
        public string UpdatedRemarks { get; set; }
        public string Segment { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Resolved_Date { get; set; }
        public DateTime Modified { get; set; }

        public string CurrentStatus { get; set; }

        public int? ServiceEngineerIdId { get; set; }
        public int? CustomerRating { get; set; }
        public string CustomerRatingComments { get; set; }
        public string ComplaintDescription { get; set; }
        public int? CustomerAndProductIdId { get; set; }
        public int? ServiceEngineerRating { get; set; }
        public string ServiceEngineerRatingComments { get; set; }


        public double? Latitude { get; set; }
        public double? Longitude { get; set; }


        /// <summary>
        /// Shows the numeric Id, for example "ID: 42", not the ComplaintID string.
        /// </summary>
        public override string ToString()
        {
            return $"ID: {Id}";
        }

        public string AssignedToRole { get; set; }
        public string AssignedToId { get; set; }

        public string UpdatedBy { get; set; }
        public string UpdatedPersonID { get; set; }

        public bool? SparesRequired { get; set; }
        public DateTime? UpdatedDate { get; set; }

        /// <summary>
        /// These four hold objects despite their id-like names; the numeric links live in the
        /// fields ending in IdId.
        /// </summary>
        public RSE RSEID { get; set; }
        public Customer CustomerId { get; set; }
        public Distributor DistributorID { get; set; }
        public ServiceEngineer ServiceEngineerId { get; set; }

        // Workflow Stuffs
        [JsonIgnore]
        public string OldStatus { get; set; } // Used to store current status before flow

        [JsonIgnore]
        public string CurrentAssignee
        {
            // Recomputed on every read, so it follows the current field values.
            get => this.GetCurrentAssignee();
        }

        [JsonIgnore]
        public string EscalationState
        {
            get
            {
                // Escalated is nullable, and comparing it to true sends both null and false on to
                // the CanEscalate check. The result is always one of three fixed strings.
                if (Escalated == true)
                    return "Escalated";
                return this.CanEscalate() ? "CanEscalate" : "NoEscalation";
            }
        }
        public bool? FOCRequested { get; set; }
        public bool? HighPriority { get; set; }
        public bool? OnHoldForSpares { get; set; }

        public string FOCStatus { get; set; }

        public int? FOCIdId { get; set; }
        public string OCNumber { get; set; }
        public string OCComments { get; set; }


        /// <summary>
        /// Visit coordinates are strings, unlike the double Latitude and Longitude above.
        /// </summary>
        public string MyVisitLatitude { get; set; }
        public string MyVisitLongitude { get; set; }
        public string MyVisitArea { get; set; }
    }
}
