/*
 * Answers role-based permission questions for the signed-in user. Each public property reads
 * SessionManager.CurrentUser.Role on every access and checks membership in one fixed role array,
 * so results follow the current session and nothing is cached. Most arrays are allow-lists.
 * FocCostBlackList and FocBlackList are inverted: a role listed there is denied.
 */
using System;
using System.Linq;
using Dorbelia.Session;

namespace Dorbelia.Config
{
    public static class AccessControl
    {
        /// <summary>
        /// Address, PumpInfo and AvailabilityStatus list the same three roles, and Comment and
        /// Attachment the same seven, but each array is separate. Editing one leaves the others
        /// unchanged.
        /// </summary>
        private static Session.Role[] Address = new Session.Role[] {
            Session.Role.Distributor,
            Session.Role.SE,
            Session.Role.RSE,
        };

        private static Session.Role[] PumpInfo = new Session.Role[] {
            Session.Role.Distributor,
            Session.Role.SE,
            Session.Role.RSE,
        };

        private static Session.Role[] Comment = new Session.Role[] {
            Session.Role.Distributor,
            Session.Role.SE,
            Session.Role.Customer,
            Session.Role.RSE,
            Session.Role.Regional_Service_Manager,
            Session.Role.Management,
            Session.Role.Team_Support,

        };



        private static Session.Role[] Attachment = new Session.Role[] {
            Session.Role.Distributor,
            Session.Role.SE,
            Session.Role.Customer,
            Session.Role.RSE,
            Session.Role.Regional_Service_Manager,
            Session.Role.Management,
            Session.Role.Team_Support,

        };

        /// <summary>
        /// Holds the same four roles as AllRegionAccess in a different order, so approval and
        /// all-region access currently coincide.
        /// </summary>
        private static Session.Role[] FOCApproval = new Session.Role[] {
            Session.Role.RSE,
            Session.Role.Management,
            Session.Role.Regional_Service_Manager,
            Session.Role.Team_Support,

        };

        private static Session.Role[] AllRegionAccess = new Session.Role[] {
            Session.Role.RSE,
            Session.Role.Regional_Service_Manager,
            Session.Role.Management,
            Session.Role.Team_Support,

        };

        private static Session.Role[] AvailabilityStatus = new Session.Role[] {
            Session.Role.Distributor,
            Session.Role.RSE,
            Session.Role.SE,
        };

        private static Session.Role[] FocCostBlackList = new Session.Role[] {
            Session.Role.Customer,
            Session.Role.SE,
            Session.Role.Distributor,
        };

        /// <summary>
        /// A one-element array holding default(Session.Role). CanSeeFOC is therefore false only for
        /// a role equal to that default value.
        /// </summary>
        private static Session.Role[] FocBlackList = new Session.Role[1];

        public static  bool CanEditAddress { get { return Address.Contains(SessionManager.CurrentUser.Role); } }
        public static bool CanEditProduct { get { return PumpInfo.Contains(SessionManager.CurrentUser.Role); } }
        public static bool CanApproveFOC { get { return FOCApproval.Contains(SessionManager.CurrentUser.Role); } }
        public static bool CanComment { get { return Comment.Contains(SessionManager.CurrentUser.Role); } }
        public static bool CanAttachFiles { get { return Attachment.Contains(SessionManager.CurrentUser.Role); } }
        public static bool SystemAccess { get { return AllRegionAccess.Contains(SessionManager.CurrentUser.Role); } }
        public static bool CanChangeAvailability { get { return AvailabilityStatus.Contains(SessionManager.CurrentUser.Role); } }
        /// <summary>
        /// Denies Customer, SE and Distributor. Every other role, including any not listed in any
        /// array here, gets true.
        /// </summary>
        public static bool CanSeeFOCCost { get { return !FocCostBlackList.Contains(SessionManager.CurrentUser.Role); } }
        public static bool CanSeeFOC { get { return !FocBlackList.Contains(SessionManager.CurrentUser.Role); } }
    }
}
