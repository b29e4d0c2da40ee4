// Stands in for SharePoint Online's REST API: list items (_api/web/lists), file upload/download and ListData.svc counts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SharePointStandIn
{
    public class Reply
    {
        public int Status = 200;
        public string Type = "application/json;odata=minimalmetadata;streaming=true;charset=utf-8";
        public byte[] Body;
        public string ETag;
        public string[] Cookies;

        public static Reply Json(int status, JToken body, string etag = null) =>
            new Reply { Status = status, Body = System.Text.Encoding.UTF8.GetBytes(body.ToString(Formatting.None)), ETag = etag };

        public static Reply Text(int status, string text, string type = "text/plain;charset=utf-8") =>
            new Reply { Status = status, Type = type, Body = System.Text.Encoding.UTF8.GetBytes(text) };

        public static Reply Error(SpError e) =>
            Json(e.Status, new JObject { ["odata.error"] = new JObject { ["code"] = e.Code, ["message"] = new JObject { ["lang"] = "en-US", ["value"] = e.Message } } });
    }

    public class Rest
    {
        static readonly Regex ListPath = new Regex(@"^/_api/web/lists/getbytitle\('((?:[^']|'')*)'\)(/.*)?$", RegexOptions.IgnoreCase);
        static readonly Regex ItemPath = new Regex(@"^/items(?:\((\d+)\))?/?$", RegexOptions.IgnoreCase);
        static readonly Regex FolderPath = new Regex(@"^/_api/web/GetFolderByServerRelativeUrl\('((?:[^']|'')*)'\)(/.*)$", RegexOptions.IgnoreCase);
        static readonly Regex AddPath = new Regex(@"^/(?:RootFolder/)?Files/add\(url='((?:[^']|'')*)',overwrite=(true|false)\)$", RegexOptions.IgnoreCase);
        static readonly Regex CountPath = new Regex(@"^/_vti_bin/ListData\.svc/([^/]+)/\$count$", RegexOptions.IgnoreCase);

        Site site;
        string baseUrl;

        public Rest(Site site, string baseUrl)
        {
            this.site = site;
            this.baseUrl = baseUrl;
        }

        public static List<KeyValuePair<string, string>> ParseQuery(string raw)
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (var part in (raw ?? "").TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string k = eq < 0 ? part : part.Substring(0, eq), v = eq < 0 ? "" : part.Substring(eq + 1);
                list.Add(new KeyValuePair<string, string>(Uri.UnescapeDataString(k), Uri.UnescapeDataString(v)));
            }
            return list;
        }

        static string First(List<KeyValuePair<string, string>> q, string key) => q.Where(p => p.Key == key).Select(p => p.Value).FirstOrDefault();

        static string[] Names(string s) => s?.Split(',').Select(x => x.Trim()).Where(x => x != "").ToArray();

        // Serves a request below /sites/{site}; path is the rest after the site, method already resolved from X-HTTP-Method.
        public Reply Serve(string method, string path, string rawQuery, byte[] body, string ifMatch, bool noMeta)
        {
            var q = ParseQuery(rawQuery);
            Match m;
            if ((m = CountPath.Match(path)).Success && method == "GET")
            {
                var list = site.ListBySet(m.Groups[1].Value);
                var pred = Filter.Parse(First(q, "$filter"), p => site.Resolve(list, p));
                return Reply.Text(200, list.Items.Count(pred).ToString());
            }
            if ((m = FolderPath.Match(path)).Success)
            {
                // The library is chosen by the folder's last path segment alone, and files land
                // directly in it. SharePoint resolves the full server-relative path, so there a
                // subfolder URL addresses that subfolder.
                string folder = m.Groups[1].Value.Replace("''", "'").TrimEnd('/');
                var list = site.ListBySet(folder.Substring(folder.LastIndexOf('/') + 1));
                return Files(list, method, m.Groups[2].Value, body);
            }
            if (path.StartsWith("/Lists/", StringComparison.OrdinalIgnoreCase) && method == "GET")
                return Download(path.Substring(7));
            if (!(m = ListPath.Match(path)).Success)
                throw new SpError(404, "The endpoint '" + path + "' is not served by this site.", "-1, Microsoft.SharePoint.Client.ResourceNotFoundException");
            var l = site.List(m.Groups[1].Value.Replace("''", "'"));
            string rest = m.Groups[2].Value;
            if (!(m = ItemPath.Match(rest)).Success)
                return Files(l, method, rest, body);
            if (!m.Groups[1].Success)
            {
                if (method == "GET")
                    return Items(l, q, noMeta);
                if (method != "POST")
                    throw new SpError(405, "The HTTP method '" + method + "' cannot be used on an item collection.");
                var created = site.Create(l, Body(body));
                site.Save(l);
                var o = site.Project(baseUrl, l, created, null, null, !noMeta);
                o.AddFirst(new JProperty("odata.metadata", Metadata(l) + "/@Element"));
                return Reply.Json(201, o, Site.Etag(created));
            }
            var it = site.Item(l, int.Parse(m.Groups[1].Value));
            if (method == "GET")
            {
                var o = site.Project(baseUrl, l, it, Names(First(q, "$select")), Names(First(q, "$expand")), !noMeta);
                o.AddFirst(new JProperty("odata.metadata", Metadata(l) + "/@Element"));
                return Reply.Json(200, o, Site.Etag(it));
            }
            string want = (ifMatch ?? "*").Replace("W/", "").Trim().Trim('"');
            if (want != "*" && want != ((int)it["_etag"]).ToString())
                throw new SpError(412, "The request ETag value '" + ifMatch + "' does not match the object's ETag value '" + Site.Etag(it) + "'.", "-1, Microsoft.SharePoint.Client.ClientServiceException");
            if (method == "MERGE" || method == "PATCH")
            {
                site.Update(l, it, Body(body));
                site.Save(l);
                return new Reply { Status = 204, Body = new byte[0], ETag = Site.Etag(it) };
            }
            if (method == "DELETE")
            {
                site.Delete(l, it);
                if (l.Library)
                    File.Delete(FilePath(l, (string)it["FileLeafRef"]));
                site.Save(l);
                return new Reply { Status = 200, Body = new byte[0] };
            }
            throw new SpError(405, "The HTTP method '" + method + "' cannot be used on a list item.");
        }

        static JObject Body(byte[] body)
        {
            try
            {
                return JsonConvert.DeserializeObject<JObject>(System.Text.Encoding.UTF8.GetString(body), Site.Json) ?? new JObject();
            }
            catch (JsonException e)
            {
                throw new SpError(400, "Invalid JSON. " + e.Message, "-1, Microsoft.SharePoint.Client.InvalidClientQueryException");
            }
        }

        string Metadata(SpList l) => baseUrl + "/sites/" + site.Name + "/_api/$metadata#SP.ListData." + l.Entity + (l.Library ? "Items" : "ListItems");

        Reply Items(SpList list, List<KeyValuePair<string, string>> q, bool noMeta)
        {
            string filter = First(q, "$filter");
            var orderby = q.Where(p => p.Key == "$orderby").SelectMany(p => Names(p.Value)).ToList();
            string[] select = Names(First(q, "$select")), expand = Names(First(q, "$expand"));
            int top = Math.Min(5000, int.TryParse(First(q, "$top"), out int t) && t > 0 ? t : 100);
            var pred = Filter.Parse(filter, p => site.Resolve(list, p));
            var terms = orderby.Select(o => o.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Select(w => (col: site.Resolve(list, w[0]), desc: w.Length > 1 && w[1].Equals("desc", StringComparison.OrdinalIgnoreCase))).ToList();
            if (!terms.Any(x => x.col.Name == "Id" || x.col.Name == "ID"))
                terms.Add((site.Resolve(list, "ID"), terms.Count > 0 && terms[terms.Count - 1].desc));
            Func<object[], object[], int> cmp = (a, b) =>
            {
                for (int i = 0; i < terms.Count; i++)
                {
                    int c = Filter.CompareKeys(a[i], b[i]);
                    if (c != 0) return terms[i].desc ? -c : c;
                }
                return 0;
            };
            var rows = list.Items.Where(pred).Select(it => (it, keys: terms.Select(x => Filter.Key(x.col, x.col.Get(it))).ToArray())).ToList();
            rows.Sort((a, b) => cmp(a.keys, b.keys));
            string skip = First(q, "$skiptoken");
            if (skip != null)
            {
                var token = ParseQuery(skip).ToDictionary(p => p.Key, p => p.Value);
                var cursor = terms.Select(x => Filter.KeyFromText(x.col, token.TryGetValue("p_" + x.col.Name, out var v) ? v : null)).ToArray();
                rows = rows.Where(r => cmp(r.keys, cursor) > 0).ToList();
            }
            var page = rows.Take(top).ToList();
            var res = new JObject
            {
                ["odata.metadata"] = Metadata(list),
                ["value"] = new JArray(page.Select(r => site.Project(baseUrl, list, r.it, select, expand, !noMeta)))
            };
            if (noMeta)
                res.Remove("odata.metadata");
            if (rows.Count > top)
            {
                var last = page[page.Count - 1].keys;
                string token = "Paged=TRUE" + string.Concat(terms.Select((x, i) => last[i] == null ? "" : "&p_" + x.col.Name + "=" + Uri.EscapeDataString(Filter.KeyText(last[i]))));
                var parts = new List<string> { "%24skiptoken=" + Uri.EscapeDataString(token) };
                if (filter != null) parts.Add("%24filter=" + Uri.EscapeDataString(filter));
                if (orderby.Count > 0) parts.Add("%24orderby=" + Uri.EscapeDataString(string.Join(",", orderby)));
                if (select != null) parts.Add("%24select=" + Uri.EscapeDataString(string.Join(",", select)));
                if (expand != null) parts.Add("%24expand=" + Uri.EscapeDataString(string.Join(",", expand)));
                parts.Add("%24top=" + top);
                res["odata.nextLink"] = baseUrl + "/sites/" + site.Name + "/_api/web/lists/getbytitle('" + Uri.EscapeDataString(list.Title.Replace("'", "''")) + "')/items?" + string.Join("&", parts);
            }
            return Reply.Json(200, res);
        }

        string FilePath(SpList lib, string name) => Path.Combine(site.DataDir, "files", lib.Folder, name);

        Reply Files(SpList lib, string method, string rest, byte[] body)
        {
            var m = AddPath.Match(rest);
            if (!m.Success || method != "POST")
                throw new SpError(404, "The endpoint '" + rest + "' is not served for '" + lib.Title + "'.", "-1, Microsoft.SharePoint.Client.ResourceNotFoundException");
            if (!lib.Library)
                throw new SpError(400, "'" + lib.Title + "' is not a document library.");
            string name = m.Groups[1].Value.Replace("''", "'");
            if (name == "" || name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                throw new SpError(400, "The file name '" + name + "' is not valid.");
            var it = lib.Items.FirstOrDefault(i => string.Equals((string)i["FileLeafRef"], name, StringComparison.OrdinalIgnoreCase));
            if (it != null && m.Groups[2].Value.ToLowerInvariant() != "true")
                throw new SpError(400, "A file with the name '" + name + "' already exists.", "-2130575257, Microsoft.SharePoint.SPException");
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath(lib, name)));
            File.WriteAllBytes(FilePath(lib, name), body);
            if (it == null)
            {
                it = site.Create(lib, new JObject());
                it["FileLeafRef"] = name;
            }
            else
            {
                site.Update(lib, it, new JObject());
            }
            site.Save(lib);
            // This SP.File object carries only a few of SharePoint's file properties, and
            // ListItemAllFields comes inline. SharePoint leaves that navigation property deferred
            // unless it is expanded.
            var o = new JObject
            {
                ["odata.type"] = "SP.File",
                ["Name"] = name,
                ["ServerRelativeUrl"] = "/sites/" + site.Name + "/Lists/" + lib.Folder + "/" + name,
                ["Length"] = body.Length,
                ["TimeCreated"] = it["Created"],
                ["TimeLastModified"] = it["Modified"],
                ["ListItemAllFields"] = site.Project(baseUrl, lib, it, null, null)
            };
            return Reply.Json(200, o, Site.Etag(it));
        }

        Reply Download(string rest)
        {
            int slash = rest.IndexOf('/');
            var lib = slash > 0 ? site.ListBySet(rest.Substring(0, slash)) : null;
            string name = slash > 0 ? rest.Substring(slash + 1) : null;
            var it = lib?.Items.FirstOrDefault(i => string.Equals((string)i["FileLeafRef"], name, StringComparison.OrdinalIgnoreCase));
            if (it == null || !File.Exists(FilePath(lib, (string)it["FileLeafRef"])))
                throw new SpError(404, "File Not Found.", "-2130575338, System.IO.FileNotFoundException");
            new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider().TryGetContentType(name, out string type);
            return new Reply { Type = type ?? "application/octet-stream", Body = File.ReadAllBytes(FilePath(lib, (string)it["FileLeafRef"])), ETag = Site.Etag(it) };
        }
    }
}
