/*
 * Updates a Management list item from a model and then reads the stored item back, and runs
 * filtered queries over the same list, returning both as WebResponse objects.
 */
using Dorbelia.Model;
using SharePointREST.Client;
using SharePointRESTConsole.Utils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dorbelia.Api
{
    public static class ManagementAPI
    {
        public static async Task<WebResponse> UpdateProfile(Dorbelia.Model.Management management)
        {
            var payload = JSONHelper.BuildSPObject("Management", management);
            // Id is taken out of the body because the item is addressed by its Id in the
            // UpdateItem call.
            payload.Remove("Id");

            // The "*" version tag matches any current version of the item, so the update
            // overwrites it without comparing versions.
            var response = await SharePointREST.Client.SharePointClient.UpdateItem("Management", management.Id.ToString(), payload.ToString(), "*");
            WebResponse webResponse = new WebResponse();
            // A null response or a non-success status both give CODE_FAILURE.
            webResponse.Code = (response != null && response.IsSuccessStatusCode) ? WebResponse.CODE_SUCCESS : WebResponse.CODE_FAILURE;
            if (webResponse.IsSuccess)
            {
                // On success the response is replaced by a fresh read of the item by Id, so the
                // caller gets the stored record and not just a status.
                webResponse = await DorbeLia.API.GenericListAPI.GetOne<Dorbelia.Model.Management>("Management", new SPQuery { Filter = $"Id eq {management.Id}" });
            }

            return webResponse;
        }


        /// <summary>
        /// The query text is passed unchanged as the filter, so callers must escape any literal
        /// values themselves.
        /// </summary>
        public static async Task<WebResponse> FetchUsers(string query)
        {
                return (await DorbeLia.API.GenericListAPI.QueryList<Dorbelia.Model.Management>("Management", new SPQuery { Filter = query }));
            
        }
    }
}
