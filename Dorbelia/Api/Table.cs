/*
 * Names the SharePoint lists that the API calls target. Most are string constants passed straight
 * in as list names, for example Table.RSE and Table.StatusChange. Two static instances instead
 * pair a data type name with a list name, and the private constructor means those two are the only
 * instances.
 */
namespace Dorbelia.Api
{
    public class Table
    {
        public readonly string DataType;

        public readonly string ListName;

        public const string Customer = "Customer";
        public const string Distributor = "Distributors";
        public const string Distributor_SAP = "Distributor SAP";

        public const string RSE = "RSE";
        public const string Management = "Management";
        public const string ServiceEngineer = "Service Engineer";

        public const string OTP = "Password Reset Request";

        /// <summary>
        /// Holds the same value as TimeLineAPI's LIST_CHANGES: timeline entries are written to this
        /// name and read back through that one.
        /// </summary>
        public const string StatusChange = "status changes";
        public const string ComplaintList = "Complaint";
        public const string FOC = "FOC";
        public const string HighPriority = "HighPriority";


        public const string ProductImages = "Product Images";

        public const string Region = "Region";
        public const string RegionCountriesMap = "RegionCountriesMap";
        public const string ProductsList = "Products";
        public const string SparesList = "Spares";
        public const string AMCRquest = "AMC";
        public const string SparesFOCUsed = "Spares FOC Used";
        public const string FoCMatrix = "Foc Approval Matrix";


        public const string Country = "Country";
        public const string State = "State";
        public const string City = "City";


        private Table(string _type, string _listname)
        {
            DataType = _type;
            ListName = _listname;
        }

        /// <summary>
        /// Here the type name, CommentsChanges, differs from the list name, Comments Changes, so
        /// both are carried.
        /// </summary>
        public static readonly Table Comment = new Table("CommentsChanges", "Comments Changes");
        public static readonly Table Complaint = new Table("Complaint", "Complaint");
    }
}
