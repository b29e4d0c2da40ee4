/*
 * Runs typed reads against a SharePoint list and wraps the outcome in a ListResponse. QueryList
 * finds the list name from the SPMeta attribute on T, fetches through SharePointClient and
 * deserialises the JSON "value" array into List<T>. Any "odata.nextLink" continuation is trimmed
 * to its query string and passed to BatchHelper under the query's page token. FetchOne narrows
 * this to a single filtered item.
 */
using Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

using SharePointREST.Client;
using SharePointREST.Utils;
using System.Net.Http;
using System.Net;

namespace SharePointREST.List
{
    public class ListResponse<T> : WebResponse
    {
        /// <summary>
        /// Null when Data holds something else, such as the raw error body stored on a non-success
        /// status.
        /// </summary>
        public List<T> Items => Data as List<T>;
        public T First => IsSuccess ? Items.FirstOrDefault() : default;
        public bool IsEmpty => !IsSuccess || Items.Count == 0;
    }

    public static class SharePointBroker
    {
        public static async Task<ListResponse<T>> QueryList<T>(SPQuery query)
        {
            // Called outside the try block, so a type without SPMeta throws to the caller instead
            // of returning a failure response.
            string listName = SPMeta.GetTableName(typeof(T));

            ListResponse<T> response = new ListResponse<T>();

            try
            {
                HttpResponseMessage res = await SharePointClient.Get(listName, query);

                if (res == null)
                {
                    response.Code = WebResponse.CODE_FAILURE;
                    response.Message = "Internal Error";

                    return response;
                }

                if (res.IsSuccessStatusCode)
                {
                    JObject res1 = JObject.Parse(await res.Content.ReadAsStringAsync());
                    List<T> Items = res1["value"].ToObject<List<T>>();

                    response.Message = typeof(T)?.ToString() + " fetched successfully";
                    response.Code = WebResponse.CODE_SUCCESS;
                    response.Data = Items;

                    var nextToken = res1["odata.nextLink"];
                    string nextQuery = null;
                    if (nextToken != null)
                    {
                        nextQuery = CommonUtils.StripBaseAddress(nextToken.ToString());
                    }

                    // A null nextQuery tells BatchHelper the current window is exhausted, which
                    // moves its pointer on by one batch.
                    BatchHelper.UpdateNext(query.PageToken, nextQuery);
                }
                else
                {
                    var res2 = await res.Content.ReadAsStringAsync();
                    response.Code = WebResponse.CODE_FAILURE;
                    // The raw response body is kept in Data, so Items is null for this response.
                    response.Data = res2;
                    response.Message = "Error Code: " + res.StatusCode.ToString();
                }
            }
            catch (Exception)
            {
                // Any exception, including a JSON parse error or a missing "value" key, becomes a
                // generic failure with no detail kept.
                response.Code = WebResponse.CODE_FAILURE;
                response.Message = "Internal Error";

                return response;
            }

            return response;
        }

        public static async Task<T> FetchOne<T>(string filter)
        {
            ListResponse<T> response = await QueryList<T>(new SPQuery
            {
                Top = 1,
                Filter = filter
            });

            // Yields default(T) on failure or an empty result; IsEmpty already covers the
            // IsSuccess check.
            return (response.IsSuccess && !response.IsEmpty) ? response.First : default;
        }

        public static async Task<int> GetCount(string listName, string query)
        {
            return await SharePointClient.GetIdCount(listName, query);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SPMeta : Attribute
    {
        public string ListName;

        public SPMeta(string listName)
        {
            ListName = listName;
        }

        public static string GetTableName(Type t)
        {
            // inherit: false means a derived class needs its own SPMeta, because the base class's
            // attribute is not found.
            var meta = t.GetCustomAttributes(typeof(SPMeta), inherit: false);
            if (meta == null || meta.Any() == false)
            {
                Logger.WriteLine("Exception: Add SPMeta custom attribute to class " + t.AssemblyQualifiedName);
                throw new Exception("Add SPMeta custom attribute to class " + t.AssemblyQualifiedName);
            }
            return ((meta.First() as SPMeta).ListName);
        }
    }
}
