using System;
using System.Threading.Tasks;
using SharePointREST.Client;
using SharePointREST.List;
using Microsoft.CSharp.RuntimeBinder;
using SharePointRESTConsole.Utils;
using Dorbelia.Session;

namespace Dorbelia.Api
{
    /// <summary>
    /// This is used to fetch the AMC Requests made by the user.
    /// </summary>
    [SPMeta("AMC")]
    public class ExpandedAMCRequest
    {
        public int? Id { get; set; }
        public string Title { get; set; }
        public Product ProductId { get; set; }
        public int Quantity { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// The class helps create REST Query for fetching the AMC Requests made by the user.
    /// </summary>
    public class AMCRequestQueries
    {
        public static SPQuery BatchedAMCRequestQuery()
        {
            // Restricts the query to the signed-in user's requests; CurrentUser must be set before
            // this is called.
            string UserFilter = "CustomerIdId eq " + SessionManager.CurrentUser.ID;

            // Newest first, at most 20 per page, with the product lookup expanded.
            return new SPQuery()
            {
                Batching = BatchTraversal.Force,
                Filter = UserFilter,
                OrderBy = new string[] { "Modified desc" },
                Top = 20
            }.AddExpansions(AMCApi.X_PRODUCTS);
        }
    }

    /// <summary>
    /// This is the API class allowing users to send request to SharePoint Servers.
    /// </summary>
    public static class AMCApi
    {
        /// <summary>
        /// Expands the ProductId lookup so each request carries the product id, name and code.
        /// </summary>
        public static ExpandableItem X_PRODUCTS = new ExpandableItem("ProductId").AddColumns("Id", "ProductName", "ProductCode");

        /// <summary>
        /// Send AMC Request to the SharePoint Server.
        /// </summary>
        public static async Task<WebResponse> RequestAMC(string ProductId, string Quantity, string Description)
        {
            // Quantity and ProductId are sent as given strings; the server list does the type
            // conversion.
            dynamic requiredObj = new
            {
                ProductIdId = ProductId,
                Quantity = Quantity,
                Description = Description,
                CustomerIdId = SessionManager.CurrentUser.ID
            };

            string requestItemString = JSONHelper.BuildListItem("AMC", requiredObj);
            var response = await SharePointClient.Post("AMC", requestItemString, true);
            WebResponse result = new WebResponse();
            if (response.IsSuccessStatusCode)
            {
                result.Data = null;

                // The customer is marked active only after the request item was created; a failure
                // here does not change the result returned.
                await UpdateAMCStatusAsync();
            }
            else
            {
                // Any unsuccessful status is reported as 400 with ServerError, whatever the server
                // sent.
                result.Code = WebResponse.CODE_FAILURE;
                result.VerificationStatus = VerificationStatus.ServerError;
            }

            return result;
        }

        /// <summary>
        /// This function is used to activate the user's amc for one time only. There is no way to disable amc active status.
        /// </summary>
        /// <returns>Task</returns>
        private static async Task UpdateAMCStatusAsync()
        {
            dynamic requiredObj = new
            {
                IsAMCActive = true /* only allow to activate. No way to deactivate amc meantime. */
            };

            string requestItemString = JSONHelper.BuildListItem("Customer", requiredObj);
            // The "*" ETag overwrites the customer item regardless of its current version.
            var response = await SharePointClient.UpdateItem("Customer", SessionManager.CurrentUser.ID, requestItemString, "*");
            if (response != null && response.IsSuccessStatusCode)
            {
                // The local session flag changes only after the server accepted the update, so
                // both stay in step.
                SessionManager.CurrentUser.IsAMCActive = true;
            }
        }
    }
}
