/*
 * Wraps list reads made through the SharePoint REST client in WebResponse objects, so callers
 * check a code instead of catching exceptions. Each read sends the request and maps a null reply,
 * a non-success status or any thrown exception to BadRequest. On success it parses the body. The
 * QueryList overloads turn the JSON "value" array into List<T>, and the SPQuery overload also
 * records a paging link. GetOne runs QueryList and narrows its list to a single item, while
 * GetCount parses a bare integer body.
 */
using Dorbelia.Api;
using WebResponse = Dorbelia.Api.WebResponse;
using Dorbelia.Translations;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using SharePointREST.Client;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Dorbelia;

namespace DorbeLia.API {
    public static class GenericListAPI {
        [Obsolete("Use QueryList with SPQuery object")]
        public static async Task<WebResponse> QueryList<T>(string listname, string query, string expandQuery = null) {
            var response = new WebResponse();
            try {
				HttpResponseMessage serverResponse = await SharePointClient.Get(listname, query, expandQuery);
				// A null reply from the client gets the same internal-error message as an
				// exception, not an HTTP status text.
				if (serverResponse == null) {
					response.Code = (int)HttpStatusCode.BadRequest;
					response.Message = AppStrings.ResponseInternalError;
					return response;
				}

				if (serverResponse.IsSuccessStatusCode) {
					var responseBody = await serverResponse.Content.ReadAsStringAsync();
					var responseJObject = JObject.Parse(responseBody);

					// The list rows sit under the top-level "value" key. A body without that key
					// makes this line throw, and the catch turns that into BadRequest.
					var complaintItems = responseJObject["value"].ToObject<List<T>>();

					response.Message = typeof(T)?.ToString() + " fetched successfully";
					response.Code = WebResponse.CODE_SUCCESS;
					response.Data = complaintItems;
				} else {
					response.Code = (int)HttpStatusCode.BadRequest;
					response.Message = "Error Code: " + serverResponse.StatusCode;
					return response;
				}
            } catch {
                response.Code = (int)HttpStatusCode.BadRequest;
                response.Message = AppStrings.ResponseInternalError;
                return response;
            }
            return response;
        }


        public static async Task<WebResponse> QueryList<T>(string listname, SPQuery query) {
            var response = new WebResponse();
            try {
                HttpResponseMessage serverResponse = await SharePointClient.Get(listname, query);
                if (serverResponse == null) {
                    response.Code = (int)HttpStatusCode.BadRequest;
                    response.Message = AppStrings.ResponseInternalError;
                    return response;
                }

                if (serverResponse.IsSuccessStatusCode) {
                    var responseBody = await serverResponse.Content.ReadAsStringAsync();
                    var responseJObject = JObject.Parse(responseBody);

                    var obj = responseJObject["value"].ToObject<List<T>>();

                    response.Message = typeof(T)?.ToString() + " fetched successfully";
                    response.Code = WebResponse.CODE_SUCCESS;
                    response.Data = obj;

                    // When the server pages its results it adds odata.nextLink. Its base address
                    // is stripped, so Next holds a relative path a caller can request for the
                    // following page.
                    var next = responseJObject["odata.nextLink"];
                    if (next != null) {
                        response.Next = CommonUtils.StripBaseAddress(next.ToString());
                    }
                } else {
                    response.Code = (int)HttpStatusCode.BadRequest;
                    response.Message = "Error Code: " + serverResponse.StatusCode;
                    return response;
                }
            } catch {
                // Any failure here, including malformed JSON or a failed conversion to T, is
                // swallowed and returned as BadRequest with the generic message.
                response.Code = (int)HttpStatusCode.BadRequest;
                response.Message = AppStrings.ResponseInternalError;
                return response;
            }
            return response;
        }

        public static async Task<WebResponse> GetCount(string listname, string query) {
            var response = new WebResponse();
            try {
                HttpResponseMessage serverResponse = await SharePointClient.GetCount(listname, query);
                if (serverResponse == null) {
                    response.Code = (int)HttpStatusCode.BadRequest;
                    response.Message = AppStrings.ResponseInternalError;
                    return response;
                }

                if (serverResponse.IsSuccessStatusCode) {
                    var result = await serverResponse.Content.ReadAsStringAsync();

                    response.Code = WebResponse.CODE_SUCCESS;
                    // The count endpoint answers with a plain number: a body of "42" gives Data
                    // 42. A non-numeric body throws in int.Parse and lands in the catch.
                    response.Data = int.Parse(result);
                } else {
                    response.Code = (int)HttpStatusCode.BadRequest;
                    response.Message = "Error Code: " + serverResponse.StatusCode;
                    return response;
                }
            } catch {
                response.Code = (int)HttpStatusCode.BadRequest;
                response.Message = AppStrings.ResponseInternalError;
                return response;
            }
            return response;
        }

        public static async Task<WebResponse> GetOne<T>(string listname, SPQuery query) {
            // Reuses QueryList, so its failures arrive already coded and are passed through
            // unchanged.
            var response = await QueryList<T>(listname, query);
            if (response.IsSuccess && response.Data != null) {
                var results = response.Data as List<T>;
                // Exactly one row is required. Zero rows or two rows set BadRequest, but Data
                // stays the full list and the success message is kept.
                if (results.Count == 1) {
                    response.Data = results.First();
                } else {
                    response.Code = (int)HttpStatusCode.BadRequest;
                }
            }
            return response;
        }

        public static async Task<WebResponse> GetOne<T>(string listname, string query, string expandQuery = null) {
            // Applies the same single-row rule as the SPQuery overload, built on the obsolete
            // string-query QueryList.
            var response = await QueryList<T>(listname, query, expandQuery);
            if (response.IsSuccess && response.Data != null) {
                var results = response.Data as List<T>;
                if (results.Count == 1) {
                    response.Data = results.First();
                } else {
                    response.Code = (int)HttpStatusCode.BadRequest;
                }
            }
            return response;
        }
    }
}
