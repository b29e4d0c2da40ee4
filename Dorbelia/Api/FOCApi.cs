/*
 * Creates, reads, approves and rejects FOC records in the SharePoint "FOC" list for a complaint,
 * and links spare items to an FOC in the "Spares FOC Used" list. Writes are built with
 * JSONHelper.BuildListItem and sent through SharePointClient. Only after a successful create,
 * approval or rejection is the workflow state changed through WorkFlowAPI and an entry logged
 * through TimeLineAPI. Failed SharePoint calls are reported by setting the returned WebResponse
 * Code to CODE_FAILURE.
 */
using Dorbelia.Model;
using Dorbelia.Utils.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharePointREST.Client;
using SharePointRESTConsole.Utils;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Net.Http;
using DorbeLia.API;
using SharePointREST.List;
using SharePointREST.Item;

namespace Dorbelia.Api
{
    public static class FOCApi
    {
		public static async Task<WebResponse> RequestFoc(FOC foc,Complaint complaint)
		{
			// The count covers every FOC row for this complaint, whatever its status, so a
			// complaint with 2 earlier FOCs gets revision 3.
			var FocReasonCount = await SharePointBroker.GetCount("FOC", $"ComplaintItemIDId eq {complaint.Id}");
			var revision = FocReasonCount+1;


			// The revision is set before BuildListItem so that it is part of the posted item.
			foc.Revision = revision;

			var list_item = JSONHelper.BuildListItem("FOC", foc);

			var request = await SharePointClient.Post("FOC", list_item, true);

			var response = new WebResponse();

			if (request.IsSuccessStatusCode)
			{
				// The new item's Id is read from the response JSON and stored on the FOC, so the
				// workflow update below and the returned data refer to the created row.
				var id = JObject.Parse(await request.Content.ReadAsStringAsync())["Id"].Value<int>();
				foc.Id = id;

				response.Data = foc;
				await WorkFlowAPI.UpdateFOCState((int)foc.ComplaintItemIDId,  FOCStatus.PENDING, id);
				TimeLineAPI.LogFocRaised((int) foc.ComplaintItemIDId,foc.FOCReason,foc.FOCDescription,revision,complaint);

				
			}
			else
			{
				response.Code = WebResponse.CODE_FAILURE;
				response.VerificationStatus = VerificationStatus.ServerError;
			}

			return response;
		}

        /// <summary>
        /// X_SPARE is added to BatchedSpareQuery, so the expanded spare columns, including Price,
        /// are filled on each RequestedSpareItem.
        /// </summary>
        public static ExpandableItem X_FOC = new ExpandableItem("FOCId").AddColumns("Id", "Title", "FOCDescription");

		public static ExpandableItem X_SPARE = new ExpandableItem("SpareId").AddColumns("Id", "Title", "SpareCode", "SpareDescription","Price");

		public static async Task<WebResponse> GetActiveFOC(int complaintId)
		{
			// Active means no approval status has been written yet; Top = 1 returns only one row
			// even if several are pending.
			var filter = $"ComplaintItemIDId eq {complaintId} and FOCApprovalStatus eq null";
			var spQuery = new SPQuery { Filter = filter, Top = 1 };
			return await GenericListAPI.GetOne<FOC>("FOC", spQuery);
			
		}

		public static async Task<WebResponse> GetLastFOC(int complaintId)
		{
			var filter = $"ComplaintItemIDId eq {complaintId}";
			// Returns the most recently modified FOC for the complaint, whatever its approval
			// status.
			var spQuery = new SPQuery { Filter = filter, OrderBy = new []{ "Modified desc" }, Top = 1 };
			return await GenericListAPI.GetOne<FOC>("FOC", spQuery);

		}

		public static async Task<WebResponse> ApproveFOC(FOC foc, Complaint complaint, string description)
		{
			// PromoteFOC's payload carries an "etag" entry, which is removed so it is not sent as
			// a column and is passed to UpdateItem instead.
			JObject payload = await FOCMatrix.PromoteFOC(foc, description);
			var etag = payload["etag"].ToString();
			payload.Remove("etag");
			var result= new WebResponse();

			var list_item = JSONHelper.BuildListItem("FOC", payload);
			var request = await SharePointClient.UpdateItem("FOC", foc.Id.ToString(), list_item, etag);

			if (request != null && request.IsSuccessStatusCode)
			{
				// Workflow state changes only once the promoted status is ACCEPTED; any other
				// status is logged as a promotion and leaves workflow untouched.
				if (payload["FOCApprovalStatus"]?.ToString() == FOCStatus.ACCEPTED.SharePointName())
				{
					await WorkFlowAPI.UpdateFOCState((int)foc.ComplaintItemIDId, FOCStatus.ACCEPTED);
					TimeLineAPI.LogFOCApproval(complaint.Id, foc.Revision, complaint.CurrentStatus, true, description);

					
				}
				else
				{
					TimeLineAPI.LogFOCPromotion(complaint, foc, description);
				}
			}
			else
			{
				result.Code = WebResponse.CODE_FAILURE;
			}
			
			return result;
		}

		public static async Task<WebResponse> RejectFOC(FOC foc, Complaint complaint, string description)
		{
			JObject payload = FOCMatrix.DropFOC(foc, description);
			
			var result= new WebResponse();

			var list_item = JSONHelper.BuildListItem("FOC", payload);
			// An etag of "*" updates the item whatever its current version.
			var request = await SharePointClient.UpdateItem("FOC", foc.Id.ToString(), list_item, "*");

			if (request != null && request.IsSuccessStatusCode)
			{
                    await WorkFlowAPI.UpdateFOCState((int)foc.ComplaintItemIDId, FOCStatus.REJECTED);
                    TimeLineAPI.LogFOCApproval(complaint.Id, foc.Revision, complaint.CurrentStatus, false, description);
            }
			else
			{
				result.Code = WebResponse.CODE_FAILURE;
			}
			
			return result;
		}

        public static async Task<WebResponse> AddSpareToFOC(SpareItem SpareItem, FOC Foc,Complaint complaint)
        {
            var response = new WebResponse();

			// The FOCIdId and SpareIdId values fill the lookup columns that RequestedSpareItem
			// reads back as FOCId and SpareId.
			dynamic foc_spare = new
			{
				ComplaintId = complaint.Id,
				FOCIdId = Foc.Id,
				SpareIdId = SpareItem.Id,
				Quantity = SpareItem.RequiredQuantitiy
			};
			var list_item = JSONHelper.BuildListItem("SparesFOCUsed", foc_spare);
			var request = await SharePointClient.Post("Spares FOC Used", list_item);
			
			if (!request.IsSuccessStatusCode)
			{
				response.Code = WebResponse.CODE_FAILURE;
			}

			return response;
		}

		public static async Task<WebResponse> DeleteSpares(FOC Foc)
		{
			var response = new WebResponse();
			return response;
		}

	}
}
