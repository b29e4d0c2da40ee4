/*
 * Static gateway to the SharePoint list REST API over one shared HttpClient whose cookie jar
 * carries the FedAuth and rtFa cookies. InitializeCookie signs in or reuses the cookies stored in
 * Settings, then Initialize rebuilds the client. Shared and CreateNew build it lazily from
 * Settings if no call has done so. Every request goes through Send, which adds the Accept header,
 * a cached form digest on POSTs, and X-HTTP-Method and IF-MATCH headers for merge and delete. A
 * thrown error becomes a null response, while an error status comes back as a normal response.
 */
using Utils;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

using SharePointREST.Auth;
using SharePointREST.Config;
using SharePointREST.Helpers;

namespace SharePointREST.Client
{
    public static class SharePointClient
    {
        const string JSON_LIGHT = "application/json;odata=minimalmetadata";
        const string JSON_VERBOSE = "application/json;odata=verbose";

        static HttpClient Client;
        static CookieContainer Jar;
        /// <summary>
        /// Form digest for the current Client and the time it stops being reused; Initialize clears
        /// it so new cookies get a new digest.
        /// </summary>
        static string Digest;
        static DateTime DigestExpiry;
        /// <summary>
        /// Newest item Id per list title. An entry changes only when GetLastItemId is called with
        /// forceRefresh.
        /// </summary>
        static ConcurrentDictionary<string, int> LastIds = new ConcurrentDictionary<string, int>();

        public static string FedAuth { get; private set; }
        public static string RTFA { get; private set; }

        internal static HttpClient Shared
        {
            get
            {
                if (Client == null)
                {
                    Initialize();
                }
                return Client;
            }
        }

        /// <summary>
        /// Rebuilds the shared client around the cookies kept in Settings.
        /// </summary>
        public static void Initialize()
        {
            FedAuth = Settings.FedAuthCookie;
            RTFA = Settings.RTFACookie;
            var jar = new CookieContainer();
            Uri tenant;
            // If TenantUrl is not absolute, the jar stays empty and requests go out without the
            // cookies.
            if (Uri.TryCreate(Configuration.TenantUrl, UriKind.Absolute, out tenant))
            {
                if (!String.IsNullOrEmpty(FedAuth))
                    jar.Add(tenant, new Cookie("FedAuth", FedAuth, "/"));
                if (!String.IsNullOrEmpty(RTFA))
                    jar.Add(tenant, new Cookie("rtFa", RTFA, "/"));
            }
            Jar = jar;
            // Redirects are not followed, so an expired session shows up as a 3xx status instead
            // of quietly following a redirect.
            Client = new HttpClient(new HttpClientHandler { CookieContainer = jar, AllowAutoRedirect = false });
            Digest = null;
        }

        /// <summary>
        /// Reuses a stored cookie unless forced; otherwise signs the service account in. A refused
        /// sign-in leaves both cookies empty.
        /// </summary>
        public static async Task InitializeCookie(bool force = false)
        {
            // A stored FedAuth alone skips sign-in, even when the stored rtFa is empty.
            if (force || String.IsNullOrEmpty(Settings.FedAuthCookie))
            {
                var cookies = await CookieAuthHelper.SignIn(Configuration.SPDefaultUserName, Configuration.SPDefaultPassword);
                // A refused sign-in stores empty strings, so the Initialize below adds no cookies.
                Settings.FedAuthCookie = cookies?[0] ?? "";
                Settings.RTFACookie = cookies?[1] ?? "";
            }
            Initialize();
        }

        public static HttpClient CreateNew(string baseAddress)
        {
            if (Client == null)
            {
                Initialize();
            }
            // Each call gives a new client that shares Jar and so the same cookies. Unlike Shared,
            // it follows redirects and gets no digest from Send.
            return new HttpClient(new HttpClientHandler { CookieContainer = Jar }) { BaseAddress = new Uri(baseAddress) };
        }

        public static Task<HttpResponseMessage> Get(string listTitle, SPQuery query)
        {
            var url = ItemsUrl(listTitle);
            if (query != null)
            {
                // A set NextQuery is used word for word in place of the built options.
                url += "?" + (String.IsNullOrEmpty(query.NextQuery) ? query.BuildQuery() : query.NextQuery);
            }
            return Send(HttpMethod.Get, url);
        }

        public static Task<HttpResponseMessage> Get(string listTitle, string filter, string extra = null)
        {
            // extra is appended raw, so it must begin with '&' when a filter is present: filter
            // "Id eq 1" with extra "&$top=1" gives "?$filter=Id eq 1&$top=1".
            return Send(HttpMethod.Get, ItemsUrl(listTitle) + "?" + (String.IsNullOrEmpty(filter) ? "" : "$filter=" + filter) + extra);
        }

        /// <summary>
        /// The body is a plain integer.
        /// </summary>
        public static Task<HttpResponseMessage> GetCount(string listTitle, string filter)
        {
            // Spaces are removed from the title: "Spare Parts" becomes CountApiUrl +
            // "SpareParts/$count".
            var url = Configuration.CountApiUrl + listTitle.Replace(" ", "") + "/$count";
            return Send(HttpMethod.Get, String.IsNullOrEmpty(filter) ? url : url + "?$filter=" + filter);
        }

        public static async Task<int> GetIdCount(string listTitle, string filter)
        {
            var res = await GetCount(listTitle, filter);
            int count;
            if (res != null && res.IsSuccessStatusCode && int.TryParse((await res.Content.ReadAsStringAsync()).Trim(), out count))
            {
                return count;
            }
            // -1 tells a failed or non-numeric reply apart from a real count of 0.
            return -1;
        }

        /// <summary>
        /// 0 for an empty list or a failed request.
        /// </summary>
        public static async Task<int> GetLastItemId(string listTitle, bool forceRefresh = false)
        {
            int lastId;
            // A cached 0 from an empty list also sticks until forceRefresh is used.
            if (!forceRefresh && LastIds.TryGetValue(listTitle, out lastId))
            {
                return lastId;
            }
            var res = await Send(HttpMethod.Get, ItemsUrl(listTitle) + "?$select=Id&$orderby=Id desc&$top=1");
            if (res == null || !res.IsSuccessStatusCode)
            {
                return 0;
            }
            var first = JObject.Parse(await res.Content.ReadAsStringAsync())["value"]?.FirstOrDefault();
            // An empty "value" array means an empty list, so 0 is returned and cached.
            lastId = first == null ? 0 : first["Id"].Value<int>();
            LastIds[listTitle] = lastId;
            return lastId;
        }

        /// <summary>
        /// The created item comes back at the top level of the body, whatever the flag.
        /// </summary>
        public static Task<HttpResponseMessage> Post(string listTitle, string json, bool flag = false)
        {
            // flag is not used; the body goes out as verbose JSON.
            return Send(HttpMethod.Post, ItemsUrl(listTitle), Json(json));
        }

        public static Task<HttpResponseMessage> UpdateItem(string listTitle, string id, string json, string etag = "*")
        {
            // A MERGE tunnelled through POST. An etag of "*", or a null one, matches any version
            // of the item.
            return Send(HttpMethod.Post, ItemsUrl(listTitle) + "(" + id + ")", Json(json), "MERGE", etag ?? "*");
        }

        public static Task<HttpResponseMessage> DeleteItem(string listTitle, int id, string etag = "*")
        {
            return Send(HttpMethod.Post, ItemsUrl(listTitle) + "(" + id + ")", null, "DELETE", etag ?? "*");
        }

        /// <summary>
        /// The body carries the library item as ListItemAllFields.
        /// </summary>
        public static Task<HttpResponseMessage> UploadFile(string libraryTitle, string fileName, Stream content)
        {
            // Single quotes are doubled for the OData string literal, so O'Neil.pdf becomes
            // 'O''Neil.pdf'. overwrite=true replaces a file with the same name.
            var url = ListUrl(libraryTitle) + "/RootFolder/Files/add(url='" + fileName.Replace("'", "''") + "',overwrite=true)?$expand=ListItemAllFields";
            var body = new StreamContent(content);
            body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            return Send(HttpMethod.Post, url, body);
        }

        public static Task<HttpResponseMessage> DownloadFile(string absoluteUrl)
        {
            // No Accept header is sent, so the file comes back in its own format. The URL is used
            // as given, not built from ListApiUrl.
            return Send(HttpMethod.Get, absoluteUrl, accept: null);
        }

        static string ListUrl(string listTitle)
        {
            // Doubling quotes keeps a title such as Bob's List inside the quoted literal.
            return Configuration.ListApiUrl + "getbytitle('" + listTitle.Replace("'", "''") + "')";
        }

        static string ItemsUrl(string listTitle)
        {
            return ListUrl(listTitle) + "/items";
        }

        static HttpContent Json(string json)
        {
            var content = new StringContent(json ?? "", Encoding.UTF8);
            // Writes are sent as verbose JSON, while reads ask for minimal metadata.
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(JSON_VERBOSE + ";charset=utf-8");
            return content;
        }

        /// <summary>
        /// Writes (POST) carry the form digest. Transport failures give null.
        /// </summary>
        static async Task<HttpResponseMessage> Send(HttpMethod method, string url, HttpContent content = null,
            string xMethod = null, string etag = null, string accept = JSON_LIGHT)
        {
            try
            {
                var client = Shared;
                var req = new HttpRequestMessage(method, url) { Content = content };
                if (accept != null)
                    req.Headers.Accept.ParseAdd(accept);
                // Merges and deletes are POSTs too, so they also get the digest. If the digest
                // cannot be fetched, the request goes out without it.
                if (method == HttpMethod.Post)
                {
                    var digest = await GetDigest(client);
                    if (digest != null)
                        req.Headers.Add("X-RequestDigest", digest);
                }
                if (xMethod != null)
                    req.Headers.Add("X-HTTP-Method", xMethod);
                // Added without validation because IF-MATCH values such as * or a quoted etag
                // could fail the typed header parsing.
                if (etag != null)
                    req.Headers.TryAddWithoutValidation("IF-MATCH", etag);
                // A status like 401 or 404 is still returned as a response; only exceptions give
                // null.
                return await client.SendAsync(req);
            }
            catch (Exception e)
            {
                Logger.WriteLine("Request failed: " + method + " " + url + " " + e.Message);
                return null;
            }
        }

        static async Task<string> GetDigest(HttpClient client)
        {
            // The cache is used only for the current shared client and only before it expires.
            if (Digest != null && DateTime.UtcNow < DigestExpiry && client == Client)
            {
                return Digest;
            }
            // The URL is SiteUrl followed directly by "_api/contextinfo", so SiteUrl must end with
            // '/'. Exceptions here reach the catch in Send.
            var req = new HttpRequestMessage(HttpMethod.Post, Configuration.SiteUrl + "_api/contextinfo");
            req.Headers.Accept.ParseAdd(JSON_LIGHT);
            var res = await client.SendAsync(req);
            if (!res.IsSuccessStatusCode)
            {
                return null;
            }
            var info = JObject.Parse(await res.Content.ReadAsStringAsync());
            var digest = (string)info["FormDigestValue"];
            if (client == Client)
            {
                Digest = digest;
                // Expiry is one minute early: a timeout of 1800 seconds keeps the digest for 1740.
                // A reply without a timeout is treated as 1800.
                DigestExpiry = DateTime.UtcNow.AddSeconds(((int?)info["FormDigestTimeoutSeconds"] ?? 1800) - 60);
            }
            return digest;
        }
    }
}
