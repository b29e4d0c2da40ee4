/*
 * Creates, updates and reads purchase-detail quotes in the SharePoint "Purchase Details" list, and
 * records each accepted status change on the complaint's timeline. PurchaseDetails mirrors a list
 * row, and QuoteStatus fixes the three stored status names with their translated display names.
 * Writes send a JSON list item built by JSONHelper, and they log the new status with the
 * complaint's old status only after the server accepts it. Reads build OData filters on the
 * complaint id and go through GenericListAPI.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Dorbelia.Api;
using WebResponse = Dorbelia.Api.WebResponse;
using Newtonsoft.Json.Linq;
using SharePointRESTConsole.Utils;

namespace Dorbelia {
    public static class QuoteAPI {

        public static async Task<WebResponse> AddPurchaseDetails(PurchaseDetails purchaseDetails, string complaintOldStatus) {
            var response = new WebResponse();
            // There is no try/catch here, so exceptions from building, posting or parsing reach
            // the caller.
            var item = JSONHelper.BuildListItem("PurchaseDetails", purchaseDetails);
            var serverResponse = await SharePointREST.Client.SharePointClient.Post("Purchase Details", item);

            if (serverResponse == null) {
                response.Code = (int)HttpStatusCode.BadRequest;
                response.Message = Translations.AppStrings.ResponseInternalError;
                return response;
            }

            if (serverResponse.IsSuccessStatusCode) {
                response.Message = "PurchaseDetails created successfully";
                var data = await serverResponse.Content.ReadAsStringAsync();
                // The server's copy of the created row is parsed back into PurchaseDetails and
                // returned as Data.
                var obj = JObject.Parse(data).ToObject<PurchaseDetails>();
                response.Data = obj;

                // Casting the nullable complaint id throws when it is null. The logged status is
                // the one sent in the new quote.
                TimeLineAPI.LogQuoteStatus((int)purchaseDetails.ComplaintItemIDId, purchaseDetails.SparesCost, purchaseDetails.PurchaseApprovalStatus, complaintOldStatus);
            } else {
                response.Code = (int)HttpStatusCode.BadRequest;
                response.Message = "Error Code: " + serverResponse.StatusCode;
            }
            return response;
        }

        public static async Task<WebResponse> UpdatePurchaseDetailStatus(PurchaseDetails purchaseDetails, string status ,string complaintOldStatus) {
            var response = new WebResponse();
            // The item carries only PurchaseApprovalStatus, so no other field of the quote is
            // sent.
            dynamic obj = new { PurchaseApprovalStatus = status};
            var item = JSONHelper.BuildListItem("PurchaseDetails", obj);
            global::Utils.Logger.WriteLine("Delta => " + item);

            // A missing Id becomes 0 through GetValueOrDefault and is sent as the item id "0".
            HttpResponseMessage serverResponse = await SharePointREST.Client.SharePointClient.UpdateItem("Purchase Details",purchaseDetails.Id.GetValueOrDefault().ToString(), item);
            // No message is set on failure, and on success the response is returned as
            // constructed.
            if (serverResponse == null || !serverResponse.IsSuccessStatusCode) {
                response.Code = (int)HttpStatusCode.BadRequest;                
            } else {
                TimeLineAPI.LogQuoteStatus((int)purchaseDetails.ComplaintItemIDId, purchaseDetails.SparesCost, status, complaintOldStatus);               
            }

            return response;
        }

        public static async Task<WebResponse> GetActiveQuote(string complaintId) {
            // Single quotes are doubled to escape the OData literal, so O'1 becomes O''1, and a
            // null id yields eq ''. GetOne then requires exactly one pending quote.
            var query = $"ComplaintItemIDId eq '{complaintId?.Replace("'", "''")}' and PurchaseApprovalStatus eq '{QuoteStatus.PendingStatus.Name}'";
            return await DorbeLia.API.GenericListAPI.GetOne<PurchaseDetails>("Purchase Details", query);
        }

        public static async Task<WebResponse> GetAllQuotes(string complaintId) {
            var query = $"ComplaintItemIDId eq '{complaintId?.Replace("'", "''")}'";
            return await DorbeLia.API.GenericListAPI.QueryList<PurchaseDetails>("Purchase Details", query);
        }
    }

    public class PurchaseDetails {
        public int? Id { get; set; }
        public int? ComplaintItemIDId { get; set; }
        public string SparesDetails { get; set; }
        public string SparesCost { get; set; }
        public string ApprovalComments { get; set; }
        public int? CustomerIdId { get; set; }
        public string BillingReferenceNumber { get; set; }
        public string PurchaseApprovalStatus { get; set; }
        public System.DateTime Created { get; set; }
    }

    public sealed class QuoteStatus {
        public static readonly QuoteStatus  PendingStatus       = new QuoteStatus("Pending", Dorbelia.Translations.AppStrings.QuotePendingStatus);
        public static readonly QuoteStatus  ApprovedStatus      = new QuoteStatus("Approved", Dorbelia.Translations.AppStrings.QuoteApprovedStatus);
        public static readonly QuoteStatus  RejectedStatus      = new QuoteStatus("Rejected", Dorbelia.Translations.AppStrings.QuoteRejectedStatus);

        /// <summary>
        /// Static initializers run in textual order, so All must stay below the three fields or it
        /// would hold nulls.
        /// </summary>
        public static System.Collections.Generic.List<QuoteStatus> All = new System.Collections.Generic.List<QuoteStatus>() {
            PendingStatus,
            ApprovedStatus,
            RejectedStatus
        };

        public string Name { get; set; }
        public string DisplayName { get; set; }

        private QuoteStatus(string name, string displayName) {
            Name = name;
            DisplayName = displayName;
        }

        /// <summary>
        /// Compares against the stored Name, not the display name, using ordinal case-sensitive
        /// matching.
        /// </summary>
        public bool Equals(string name) {
            return string.Equals(Name, name);
        }

        public static QuoteStatus AsQuoteStatus(string displayName) {
            // First throws InvalidOperationException when no display name matches.
            return All.First(e => e.DisplayName.Equals(displayName));
        }

        public static string[] GetList() {
            return All.Select(e => e.DisplayName).ToArray();

        }

        public static string GetDisplayName(string spname) {
            var result = All.Where(c => c.Name == spname).FirstOrDefault();
            // An unknown stored name or a null display name falls back to the stored name itself.
            return result != null ? result.DisplayName ?? spname : spname;
        }
    }
}
