/*
 * Role names as SharePoint stores them, with two conversions. MyRole turns the signed-in user's
 * Role enum into one of these strings, and GetDisplayName turns a stored string into its
 * translated label. MD and CFO are mapped by neither method.
 */
using Dorbelia.Translations;

namespace Dorbelia.Api
{
    public sealed class UserRoles
    {
        public const string Regional_Service_Manager = "Regional Service Manager";
        public const string Management = "Management";
        public const string RSE = "Regional Service Engineer";
        public const string DISTRIBUTOR = "Distributor";
        public const string SE = "Service Engineer";
        public const string CUSTOMER = "Customer";
        public const string TEAM_SUPPORT = "Team Support";
        public const string MD = "Managing Director";
        public const string CFO = "Chief Finance Officer";

        public static string MyRole() {

            if (Session.SessionManager.CurrentUser == null) return "";

            // ASP falls through to DISTRIBUTOR; roles with no case here, such as SuperAdmin or
            // FOC, give an empty string, as does a missing signed-in user.
            switch (Session.SessionManager.CurrentUser.Role) {
                case Session.Role.Distributor:
                case Session.Role.ASP:
                    return DISTRIBUTOR;
                case Session.Role.Customer:
                    return CUSTOMER;
                case Session.Role.SE:
                    return SE;
                case Session.Role.RSE:
                    return RSE;
                case Session.Role.Management:
                    return Management;
                case Session.Role.Regional_Service_Manager:
                    return Regional_Service_Manager;
                case Session.Role.Team_Support:
                    return TEAM_SUPPORT;
                default:
                    return "";
            }

        }

        /*
         * Convert Role name as in SP, to name which is displayed on UI
         */
        public static string GetDisplayName(string SPName)
        {
            // Comparison is ordinal and case-sensitive, and a null SPName throws
            // NullReferenceException; "distributor" in lower case would give an empty string.
            if (SPName.Equals(Regional_Service_Manager))
            {
                return AppStrings.Role_regional_service_manager;
            }
            else if (SPName.Equals(Management))
            {
                return AppStrings.Role_Management;
            }
            else if (SPName.Equals(RSE))
            {
                // The SP name for RSE is shown under the Dorbelia engineer label.
                return AppStrings.Role_Dorbelia_Engineer;
            }
            else if (SPName.Equals(DISTRIBUTOR))
            {
                // The stored "Distributor" is labeled as a service partner.
                return AppStrings.ServicePartner;
            }
            else if (SPName.Equals(SE))
            {
                return AppStrings.ServiceEngineer;
            }
            else if (SPName.Equals(CUSTOMER))
            {
                return AppStrings.Customers;
            }
            else if (SPName.Equals(TEAM_SUPPORT))
            {
                return AppStrings.TeamSupport;
            }
            // Unlike ComplaintStatus.GetDisplayName, an unmatched name yields an empty string, not
            // the input.
            return "";
        }

    }
}
