/*
 * Looks up and updates RSE records held in a SharePoint list through GenericListAPI and
 * SharePointClient, and returns each result wrapped in a WebResponse. Authenticate marks the
 * response Verified only when exactly one record matches and that record is valid. UpdateProfile
 * writes the item and, when the write succeeds, reads it back so the caller gets the stored
 * version.
 */
using Dorbelia.Model;
using System.Linq;
using System.Threading.Tasks;

using System.Collections.Generic;
using SharePointREST.List;
using SharePointREST.Client;
using DorbeLia.API;
using SharePointRESTConsole.Utils;
using Dorbelia.Utils.Extensions;
using Newtonsoft.Json.Linq;

namespace Dorbelia.Api
{
    public static class RSEAPI
    {
        public static async Task<WebResponse> Authenticate(string email)
        {
            // Single quotes are doubled so the address stays one OData string literal; O'Neil
            // becomes O''Neil.
            WebResponse web = await GenericListAPI.QueryList<RSE>("RSE", $"Email eq '{email?.Replace("'", "''")}'");
            List<RSE> rses = web.Data as List<RSE>;

            // Zero matches and several matches both end as NotVerified with Data cleared.
            if (rses.Count == 1)
            {
                web.VerificationStatus = (rses.First().IsValid()) ?
                VerificationStatus.Verified : VerificationStatus.NotVerified;
                web.Data = rses.First();
            }
            else
            {
                web.VerificationStatus = VerificationStatus.NotVerified;
                web.Data = null;
            }
            return web;
        }
        public static async Task<WebResponse> UpdateProfile(RSE rse)
        {


            JObject rseBuilder = JSONHelper.BuildSPObject(Table.RSE, rse);
            // Id is sent as the item key in the update call rather than in the body.
            rseBuilder.Remove("Id");
            string json = rseBuilder.ToString();
            System.Net.Http.HttpResponseMessage x = await SharePointClient.UpdateItem(Table.RSE, rse.Id.ToString(), json);

            WebResponse wr = new WebResponse()
            {
                Code = (x != null && x.IsSuccessStatusCode) ? WebResponse.CODE_SUCCESS : WebResponse.CODE_FAILURE
            };

            if (wr.IsSuccess)
            {
                // The item is fetched again only after a successful write, replacing wr; on
                // failure the caller gets just the failure code and no Data.
                wr = await GenericListAPI.GetOne<RSE>(Table.RSE, new SPQuery { Filter = $"Id eq {rse.Id}" });

            }

            return wr;

        }

        public static async Task<WebResponse> GetByID(int id)
       => await GenericListAPI.GetOne<RSE>(Table.RSE, $"Id eq {id}");




        public static async Task<WebResponse> QueryList(string query)
        => await GenericListAPI.QueryList<RSE>(Table.RSE, query);



    }
}
