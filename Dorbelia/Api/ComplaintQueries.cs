/*
 * Builds OData filters for the complaint list, choosing what to show from the role and ID of the
 * user currently in the session. Nearly every query goes through ReverseBatchedComplaints, which
 * fetches results twenty at a time, newest created first, and can expand the customer,
 * distributor, RSE and service engineer lookups. Properties rebuild their query on every read, so
 * they reflect whoever is logged in at that moment. ComplaintsByUser instead returns a bare filter
 * string for callers to place into their own query.
 */
using SharePointREST.Client;
using System;
using System.Linq;
using System.Text;

namespace Dorbelia.Api
{
    public class ComplaintQueries
    {
        //View model Users
        static ExpandableItem X_DISTRIBUTOR = new ExpandableItem("DistributorID").AddColumns("Id", "DistributorName", "ContactPersonFirstName", "ContactPersonLastName", "ContactNumber", "ProfilePicture");
        /// <summary>
        /// Each expansion names a lookup column and the fields fetched from the linked item; they
        /// are attached only when ReverseBatchedComplaints is called with includeUsers set.
        /// </summary>
        static ExpandableItem X_CUSTOMER = new ExpandableItem("CustomerId").AddColumns("Id", "MobileNumber", "First_Name", "LastName", "ProfilePicture");
        static ExpandableItem X_RSE = new ExpandableItem("RSEID").AddColumns("Id", "MobileNumber", "RSEName", "ProfilePicture", "First_Name", "LastName");
        static ExpandableItem X_SE = new ExpandableItem("ServiceEngineerId").AddColumns("Id", "MobileNumber", "First_Name", "LastName", "ProfilePicture");

        private static readonly string[] NEW_COMPLAINTS_FIRST = { "Created desc" }; //oredr by created date


        /// <summary>
        /// "%26" is the percent-encoded ampersand, so the literal reaches the server as
        /// "Installation &amp; Commissioning" inside the request URL.
        /// </summary>
        static string InstallationAndCommissioning = "Installation %26 Commissioning";
        /// <summary>
        /// Keeps a complaint unless it is an Installation &amp; Commissioning service whose
        /// category is not OTHERS; used to narrow RSE and regional manager history.
        /// </summary>
        public static string DefaultQuery = $"(ProductCategory eq '{DorbeLia.Api.Expertise.OTHERS.SPName}' or ServiceNature ne '{InstallationAndCommissioning}')";



        public static SPQuery ReverseBatchedComplaints(string filter, bool includeUsers = false)
        {
            // Results are sorted newest first and fetched 20 per batch with forward batching.
            SPQuery s = new SPQuery() { Filter = filter, Batching = BatchTraversal.BatchForward, OrderBy = NEW_COMPLAINTS_FIRST, Top = 20 };
            if (includeUsers)
                s.AddExpansions(X_CUSTOMER, X_DISTRIBUTOR, X_RSE, X_SE);
            return s;
        }

        public static SPQuery DistributorUnAssigned
        {
            get
            {
                var user = Session.SessionManager.CurrentUser;
                // Open complaints still held by the distributor, with a ComplaintID set and no
                // service engineer yet.
                return ReverseBatchedComplaints($"DistributorIDId eq {user.ID}"
                                              + " and AssignedToRole eq 'Distributor' and CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed' and ComplaintID ne null and ComplaintID ne '' and ServiceEngineerIdId eq null");
            }
        }

        public static SPQuery DistributorActive
        {
            get
            {
                var user = Session.SessionManager.CurrentUser;
                // The only property here that passes includeUsers as true.
                return ReverseBatchedComplaints($"(DistributorIDId eq {user.ID})" + 
                          " and ServiceEngineerIdId ne null "
                        + " and (CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed') "
                        + "and (AssignedToRole eq 'Service Engineer' or AssignedToRole eq 'Distributor')", true);
            }
        }

        public static SPQuery CustomerComplaints
        {
            get
            {
                var user = Session.SessionManager.CurrentUser;
                // No status filter, so a customer sees resolved and closed complaints too.
                return ReverseBatchedComplaints($"CustomerIdId eq {user.ID}");
            }
        }

        public static SPQuery ServiceEngineerComplaints
        {
            get
            {
                var user = Session.SessionManager.CurrentUser;
                return ReverseBatchedComplaints($"ServiceEngineerIdId eq {user.ID}" +
                           " and AssignedToRole eq 'Service Engineer' "
                         + " and CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed'");
            }
        }

        public static SPQuery ComplaintHistory
        {
            get
            {
                // For roles not handled below, for instance Customer or Management, the filter
                // stays an empty string.
                string filter = "";

                var user = Session.SessionManager.CurrentUser;
                switch (user.Role)
                {
                    case Session.Role.Distributor:
                        filter = "DistributorIDId eq " + user.ID
                            + " and (CurrentStatus eq '" + ComplaintStatus.Resolved.Name
                            + "' or CurrentStatus eq '" + ComplaintStatus.Closed.Name + "')";
                        break;
                    case Session.Role.SE:
                        filter = "ServiceEngineerIdId eq " + user.ID
                            + " and (CurrentStatus eq '" + ComplaintStatus.Resolved.Name
                            + "' or CurrentStatus eq '" + ComplaintStatus.Closed.Name + "')";
                        break;
                    // RSE history holds closed complaints only, while the other roles also see
                    // resolved ones; RSE and regional manager history are further narrowed by
                    // DefaultQuery.
                    case Session.Role.RSE:
                        filter = "RSEIDId eq " + user.ID
                            + " and CurrentStatus eq '" + ComplaintStatus.Closed.Name + "'";
                        filter += " and " + DefaultQuery;
                        break;
                    case Session.Role.Regional_Service_Manager:
                        filter = $"RegionIDId eq {user.RegionID}" +
                           $" and (CurrentStatus eq '{ComplaintStatus.Resolved.Name}' or CurrentStatus eq '{ComplaintStatus.Closed.Name}')";
                        filter += " and " + DefaultQuery;
                        break;
                }

                return ReverseBatchedComplaints(filter);
            }
        }


        /// <summary>
        /// searchingText must be non-null because it is trimmed first.
        /// </summary>
        public static SPQuery ComplaintSearch(string searchingText)
        {
            string str = searchingText.Trim();
            string filter = null;
            var id = Session.SessionManager.CurrentUser.ID;

            // Each role prefix ends with " and " so the search clause can follow; Management and
            // any unlisted role leave filter null, and concatenating null yields just the search
            // clause, unrestricted by user.
            switch (Session.SessionManager.CurrentUser.Role)
            {
                case Session.Role.Customer:
                    filter = "CustomerIdId eq " + id + " and ";
                    break;
                case Session.Role.Distributor:
                    filter = "DistributorIDId eq " + id + " and CurrentStatus ne 'Not-Accepted' and ";
                    break;
                case Session.Role.SE:
                    filter = "ServiceEngineerIdId eq " + id + " and CurrentStatus ne 'Not-Accepted' and AssignedToRole ne 'Distributor' and ";
                    break;
                case Session.Role.RSE:
                    filter = "RSEIDId eq " + id + " and ";
                    break;
                case Session.Role.Regional_Service_Manager:
                    filter = "RegionIDId eq " + Session.SessionManager.CurrentUser.RegionID.ToString() + " and ";
                    break;
                case Session.Role.Management:
                    //Management can view everything
                    break;
            }

            // Single quotes are doubled to escape them inside the OData string literal, so a
            // search for "AB'1" becomes substringof('AB''1',ComplaintID).
            filter = filter + "substringof('" + str.Replace("'", "''") + "',ComplaintID)";
            return ReverseBatchedComplaints(filter);
        }

        /// <summary>
        /// Role is compared with exact strings, and "Distributor" and "Service Partner" both filter
        /// on the distributor column; role "Customer", userId 42 and a session RSE with ID 7 give
        /// "CustomerIdId eq 42 and ComplaintID ne null and ComplaintID ne '' and RSEIDId eq 7".
        /// </summary>
        public static string ComplaintsByUser(string role, int userId)
        {
            StringBuilder filter = new StringBuilder();
            switch (role)
            {
                case "Customer":
                    filter.Append("CustomerIdId eq " + userId.ToString());
                    break;
                case "Distributor":
                case "Service Partner":
                    filter.Append("DistributorIDId eq " + userId.ToString());
                    break;
            }

            filter.Append(" and ComplaintID ne null and ComplaintID ne ''");

            //Add RSE Filter
            var user = Session.SessionManager.CurrentUser;
            if (user.Role == Session.Role.RSE)
            {
                filter.Append(" and RSEIDId eq " + user.ID);
            }

            return filter.ToString();
        }

        public static SPQuery ActiveComplaints()
        {
            var user = Session.SessionManager.CurrentUser;
            var filter = "";

            switch (user.Role)
            {
                case Session.Role.RSE:
                    // Only RSE gets a filter, which quotes the user ID as a string literal; every
                    // other listed role keeps an empty filter.
                    filter = "RSEIDId eq '" + user.ID + "' and (AssignedToRole eq 'Distributor' or AssignedToRole eq 'Service Engineer') and CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed' and ComplaintID ne null and ComplaintID ne ''";
                    break;
                case Session.Role.Customer:
                case Session.Role.Distributor:
                case Session.Role.ASP:
                case Session.Role.SE:
                case Session.Role.Regional_Service_Manager:
                case Session.Role.Management:
                case Session.Role.Team_Support:
                    break;
            }

            return ComplaintQueries.ReverseBatchedComplaints(filter);
        }
    }
}
