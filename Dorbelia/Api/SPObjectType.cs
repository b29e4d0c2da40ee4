/*
 * Type names for the SharePoint objects the app works with. Some values differ from their member
 * names: OTP has the value "PasswordResetRequest", Distributor has "Distributors" and StatusChange
 * has "StatusChanges". Match on the string value, never on the member name.
 */
namespace Dorbelia.Api
{
    public static class SPObjectType
    {
        public const string Complaint = "Complaint";
        public const string Customer = "Customer";
        public const string Distributor = "Distributors";
        public const string ServiceEngineer = "ServiceEngineer";
        public const string RSE = "RSE";
        public const string OTP = "PasswordResetRequest";
        public const string StatusChange = "StatusChanges";
        public const string Management = "Management";
        public const string FOC = "FOC";
        public const string HighPriority = "HighPriority";
        public const string ProductImages = "ProductImages";
        public const string Region = "Region";
        public const string RegionCountriesMap = "RegionCountriesMap";
        public const string SparesFOCUsed = "SparesFOCUsed";
        public const string AMCRquest = "AMC";
    }
}
