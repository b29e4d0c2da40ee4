/*
 * Downloads a file through the SharePoint client and returns its bytes in a WebResponse. A null
 * reply or any exception becomes BadRequest with the internal-error message.
 */
using Dorbelia.Api;
using WebResponse = Dorbelia.Api.WebResponse;
using Dorbelia.Translations;
using SharePointREST.Client;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Dorbelia {
    public static class FileApi {

        public static async Task<WebResponse> DownloadFile(string filePath) {
            var response = new WebResponse();
            try {
                HttpResponseMessage serverResponse = await SharePointClient.DownloadFile(filePath);
                if (serverResponse == null) {
                    response.Code = (int)HttpStatusCode.BadRequest;
                    response.Message = AppStrings.ResponseInternalError;
                    return response;
                }

                // Only a success status fills Data with the raw bytes. Any other status returns
                // the response as constructed, with no message or code set here.
                if (serverResponse.IsSuccessStatusCode) {
                    response.Message = "Download successfully";
                    response.Data = await serverResponse.Content.ReadAsByteArrayAsync();
                }
            } catch {
                response.Code = (int)HttpStatusCode.BadRequest;
                response.Message = AppStrings.ResponseInternalError;
                return response;
            }
            return response;
        }
    }
}
