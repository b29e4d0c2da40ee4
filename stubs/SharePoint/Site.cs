// Stands in for a SharePoint Online site: its lists and document libraries, kept as one JSON file per list in the data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SharePointStandIn
{
    public class SpList
    {
        public string Title, Entity, File;
        public bool Library;
        public JObject Fields, Serial, Copy;
        public int NextId;
        public List<JObject> Items = new List<JObject>();
        public Dictionary<int, JObject> ById = new Dictionary<int, JObject>();

        public string Folder => Title.Replace(" ", "");
        public string Type => "SP.Data." + Entity + (Library ? "Item" : "ListItem");
    }

    public class Site
    {
        static readonly string[] Groups = { "text", "number", "bool", "date", "multi" };
        static readonly HashSet<string> ReadOnly = new HashSet<string> { "Id", "ID", "Created", "Modified", "FileLeafRef", "LinkFilename", "FileRef" };
        public static readonly JsonSerializerSettings Json = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double };

        public readonly object Gate = new object();
        public string Name, DataDir, HubName, HubKeyName, HubKey;
        public Dictionary<string, string> Accounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, SpList> Lists = new Dictionary<string, SpList>(StringComparer.OrdinalIgnoreCase);
        public Action<string> Log = s => { };

        public static JObject ReadJson(string path) =>
            JsonConvert.DeserializeObject<JObject>(System.IO.File.ReadAllText(path), Json);

        public Site(string siteFile, string dataDir)
        {
            var def = ReadJson(siteFile);
            DataDir = dataDir;
            Directory.CreateDirectory(Path.Combine(dataDir, "files"));
            Name = (string)def["site"];
            foreach (var a in def["accounts"])
                Accounts[(string)a["user"]] = (string)a["password"];
            HubName = (string)def["hub"]["name"];
            HubKeyName = (string)def["hub"]["keyName"];
            HubKey = (string)def["hub"]["key"];
            foreach (var p in ((JObject)def["lists"]).Properties())
            {
                var d = (JObject)p.Value;
                var list = new SpList { Title = p.Name, Entity = (string)d["entity"] ?? p.Name.Replace(" ", ""), Library = (bool?)d["library"] ?? false };
                list.File = Path.Combine(dataDir, list.Folder + ".json");
                list.Serial = d["serial"] as JObject;
                list.Copy = d["copy"] as JObject;
                Lists[list.Title] = list;
                if (System.IO.File.Exists(list.File))
                {
                    var saved = ReadJson(list.File);
                    list.Fields = (JObject)saved["fields"];
                    list.NextId = (int)saved["nextId"];
                    foreach (JObject it in saved["items"])
                        Add(list, it);
                    continue;
                }
                list.Fields = new JObject();
                foreach (var g in Groups)
                    foreach (var f in ((string)d[g] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        list.Fields[f] = g;
                foreach (var l in (d["lookup"] as JObject ?? new JObject()).Properties())
                    list.Fields[l.Name] = "lookup:" + (string)l.Value;
                list.NextId = 1;
            }
            foreach (var p in ((JObject)def["lists"]).Properties())
            {
                var list = Lists[p.Name];
                if (System.IO.File.Exists(list.File))
                    continue;
                foreach (JObject row in p.Value["rows"] ?? new JArray())
                    Create(list, row);
                Save(list);
            }
        }

        public SpList List(string title) =>
            Lists.TryGetValue(title, out var l) ? l : throw new SpError(404, "List '" + title + "' does not exist at site with URL '/sites/" + Name + "'.", "-1, System.ArgumentException");

        public SpList ListBySet(string set) =>
            Lists.Values.FirstOrDefault(l => l.Folder.Equals(set, StringComparison.OrdinalIgnoreCase) || l.Entity.Equals(set, StringComparison.OrdinalIgnoreCase))
            ?? throw new SpError(404, "Resource not found for the segment '" + set + "'.");

        public JObject Item(SpList list, int id) =>
            list.ById.TryGetValue(id, out var it) ? it : throw new SpError(404, "Item does not exist. It may have been deleted by another user.", "-2130575338, Microsoft.SharePoint.SPException");

        void Add(SpList list, JObject it)
        {
            list.Items.Add(it);
            list.ById[(int)it["Id"]] = it;
        }

        public void Save(SpList list)
        {
            var o = new JObject { ["title"] = list.Title, ["entity"] = list.Entity, ["library"] = list.Library, ["fields"] = list.Fields, ["nextId"] = list.NextId, ["items"] = new JArray(list.Items) };
            string tmp = list.File + ".tmp";
            System.IO.File.WriteAllText(tmp, o.ToString(Formatting.Indented));
            System.IO.File.Move(tmp, list.File, true);
        }

        static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        public JObject Create(SpList list, JObject body)
        {
            var it = new JObject { ["Id"] = list.NextId, ["Created"] = Now(), ["Modified"] = Now(), ["_etag"] = 1 };
            Apply(list, it, body);
            // The site's workflow numbers new items in the fields named by "serial".
            foreach (var s in list.Serial?.Properties() ?? Enumerable.Empty<JProperty>())
                if (string.IsNullOrEmpty((string)it[s.Name]))
                    it[s.Name] = string.Format(CultureInfo.InvariantCulture, (string)s.Value, list.NextId);
            // The site's workflow fills the fields named by "copy" from the new item's fields they name.
            foreach (var c in list.Copy?.Properties() ?? Enumerable.Empty<JProperty>())
                if (it[(string)c.Value] is JToken v)
                    it[c.Name] = v.DeepClone();
            list.NextId++;
            Add(list, it);
            return it;
        }

        public void Update(SpList list, JObject it, JObject body)
        {
            var copy = (JObject)it.DeepClone();
            Apply(list, copy, body);
            foreach (var p in copy.Properties())
                it[p.Name] = p.Value;
            it["Modified"] = Now();
            it["_etag"] = (int)it["_etag"] + 1;
        }

        public void Delete(SpList list, JObject it)
        {
            list.Items.Remove(it);
            list.ById.Remove((int)it["Id"]);
        }

        // Field type by name: exact name first, then the same name in another case; null when unknown.
        public string FieldName(SpList list, string name)
        {
            if (list.Fields[name] != null) return name;
            return list.Fields.Properties().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Name;
        }

        void Apply(SpList list, JObject it, JObject body)
        {
            foreach (var p in body.Properties())
            {
                if (p.Name == "__metadata" || p.Name.StartsWith("odata.") || ReadOnly.Contains(p.Name))
                    continue;
                // Written names are exact, and a lookup is set only through <Name>Id, as SharePoint Online takes them.
                string name = p.Name, type = name == "Title" ? "text" : (string)list.Fields[name];
                if (type != null && type.StartsWith("lookup:"))
                    type = null;
                if (type == null && p.Name.EndsWith("Id") && ((string)list.Fields[p.Name.Substring(0, p.Name.Length - 2)] ?? "").StartsWith("lookup:"))
                {
                    name = p.Name.Substring(0, p.Name.Length - 2);
                    type = (string)list.Fields[name];
                }
                if (type == null)
                    throw new SpError(400, "The property '" + p.Name + "' does not exist on type 'SP.Data." + list.Title.Replace(" ", "") + "ListItem'. Make sure to only use property names that are defined by the type.");
                if (type.StartsWith("lookup:"))
                    it[name + "Id"] = Convert(p.Value, "number", p.Name, true);
                else
                    it[name] = Convert(p.Value, type, p.Name, false);
            }
        }

        public static string NormDate(string s) =>
            DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
                ? d.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) : null;

        static JToken Convert(JToken v, string type, string field, bool integer)
        {
            if (v.Type == JTokenType.Null || (v.Type == JTokenType.String && (string)v == "" && type != "text"))
                return JValue.CreateNull();
            JToken r = null;
            switch (type)
            {
                case "number":
                    double? d = Filter.Num(v);
                    if (d != null && v.Type != JTokenType.Boolean && (!integer || d == Math.Floor(d.Value)))
                        r = d == Math.Floor(d.Value) && Math.Abs(d.Value) < 1e15 ? new JValue((long)d.Value) : new JValue(d.Value);
                    break;
                case "bool":
                    string b = Filter.Text(v)?.ToLowerInvariant();
                    r = b == "true" || b == "1" || b == "yes" ? new JValue(true) : b == "false" || b == "0" || b == "no" ? new JValue(false) : null;
                    break;
                case "date":
                    string n = v.Type == JTokenType.String ? NormDate((string)v) : null;
                    r = n == null ? null : new JValue(n);
                    break;
                case "multi":
                    var arr = v.Type == JTokenType.Object ? v["results"] as JArray : v as JArray ?? new JArray(v);
                    r = arr == null ? null : new JArray(arr.Select(x => Filter.Text(x)));
                    break;
                default:
                    r = v.Type == JTokenType.Object || v.Type == JTokenType.Array ? null : new JValue(Filter.Text(v) ?? "");
                    break;
            }
            return r ?? throw new SpError(400, "Cannot convert the value '" + v.ToString(Formatting.None) + "' of field '" + field + "' to the expected type '" + type + "'.", "-1, Microsoft.SharePoint.Client.InvalidClientQueryException");
        }

        // Resolves a column or a lookup path (Lookup/Column) of a list for filters, sorting and paging.
        public Col Resolve(SpList list, string path)
        {
            int slash = path.IndexOf('/');
            if (slash > 0)
            {
                string look = FieldName(list, path.Substring(0, slash));
                string t = look == null ? null : (string)list.Fields[look];
                if (t == null || !t.StartsWith("lookup:"))
                    throw new SpError(400, "The field '" + path.Substring(0, slash) + "' is not a lookup column of list '" + list.Title + "'.");
                var target = List(t.Substring(7));
                var inner = Resolve(target, path.Substring(slash + 1));
                return new Col { Name = path, Type = inner.Type, Get = it => Target(target, it[look + "Id"]) is JObject ti ? inner.Get(ti) : null };
            }
            if (path == "Id" || path == "ID")
                return new Col { Name = path, Type = "number", Get = it => it["Id"] };
            if (path == "Title")
                return new Col { Name = path, Type = "text", Get = it => it["Title"] };
            if (path == "Created" || path == "Modified")
                return new Col { Name = path, Type = "date", Get = it => it[path] };
            if (list.Library && (path == "FileLeafRef" || path == "LinkFilename"))
                return new Col { Name = path, Type = "text", Get = it => it["FileLeafRef"] };
            if (list.Library && path == "FileRef")
                return new Col { Name = path, Type = "text", Get = it => "/sites/" + Name + "/Lists/" + list.Folder + "/" + (string)it["FileLeafRef"] };
            string name = FieldName(list, path);
            string type = name == null ? null : (string)list.Fields[name];
            if (type == null && path.EndsWith("Id"))
            {
                name = FieldName(list, path.Substring(0, path.Length - 2));
                type = name == null ? null : (string)list.Fields[name];
                if (type == null || !type.StartsWith("lookup:"))
                    type = null;
            }
            if (type == null)
                throw new SpError(400, "Column '" + path + "' does not exist. It may have been deleted by another user.");
            if (type.StartsWith("lookup:"))
                return new Col { Name = path, Type = "number", Get = it => it[name + "Id"] };
            return new Col { Name = path, Type = type, Get = it => it[name] };
        }

        public JObject Target(SpList target, JToken id) =>
            id != null && id.Type == JTokenType.Integer && target.ById.TryGetValue((int)id, out var ti) ? ti : null;

        public static string Etag(JObject it) => "\"" + (int)it["_etag"] + "\"";

        public string ItemUri(string baseUrl, SpList list, int id) =>
            baseUrl + "/sites/" + Name + "/_api/Web/Lists/getbytitle('" + Uri.EscapeDataString(list.Title.Replace("'", "''")) + "')/Items(" + id + ")";

        JObject Meta(string baseUrl, SpList list, JObject it, bool meta, bool nested)
        {
            var o = new JObject();
            if (meta)
            {
                // odata.id and odata.editLink name the list by its title here. SharePoint's JSON
                // light names the list by its GUID, as Web/Lists(guid'...').
                o["odata.type"] = list.Type;
                o["odata.id"] = ItemUri(baseUrl, list, (int)it["Id"]);
                if (nested)
                    return o;
                o["odata.etag"] = Etag(it);
                o["odata.editLink"] = "Web/Lists/getbytitle('" + list.Title + "')/Items(" + (int)it["Id"] + ")";
            }
            return o;
        }

        // An item as SharePoint's JSON light shows it, for a $select list (null or "*" = all columns) and $expand list.
        public JObject Project(string baseUrl, SpList list, JObject it, string[] select, string[] expand, bool meta = true, bool nested = false)
        {
            var o = Meta(baseUrl, list, it, meta, nested);
            bool all = select == null || select.Length == 0 || select.Contains("*");
            // With no $select, the item's columns here are Id, Title, the fields declared for the
            // list, ID, Created and Modified. SharePoint also returns built-in columns such as
            // AuthorId, EditorId, GUID and ContentTypeId.
            if (all)
            {
                o["Id"] = it["Id"];
                o["Title"] = it["Title"] ?? JValue.CreateNull();
                foreach (var f in list.Fields.Properties())
                {
                    bool look = ((string)f.Value).StartsWith("lookup:");
                    o[look ? f.Name + "Id" : f.Name] = it[look ? f.Name + "Id" : f.Name] ?? JValue.CreateNull();
                }
                o["ID"] = it["Id"];
                o["Created"] = it["Created"];
                o["Modified"] = it["Modified"];
            }
            foreach (var s in select ?? new string[0])
            {
                if (s == "*" || s.Contains('/') || (expand ?? new string[0]).Contains(s))
                    continue;
                o[s] = Resolve(list, s).Get(it) ?? JValue.CreateNull();
            }
            foreach (var e in expand ?? new string[0])
            {
                string look = FieldName(list, e);
                string t = look == null ? null : (string)list.Fields[look];
                if (t == null || !t.StartsWith("lookup:"))
                    throw new SpError(400, "The field or property '" + e + "' does not exist.", "-1, Microsoft.SharePoint.Client.InvalidClientQueryException");
                var target = List(t.Substring(7));
                o[look + "Id"] = it[look + "Id"] ?? JValue.CreateNull();
                var ti = Target(target, it[look + "Id"]);
                if (ti == null)
                {
                    o[e] = JValue.CreateNull();
                    continue;
                }
                var cols = (select ?? new string[0]).Where(s => s.StartsWith(e + "/")).Select(s => s.Substring(e.Length + 1)).ToArray();
                o[e] = Project(baseUrl, target, ti, cols.Length == 0 ? new[] { "Id" } : cols, null, meta, true);
            }
            foreach (var s in select ?? new string[0])
            {
                int slash = s.IndexOf('/');
                if (slash > 0 && !(expand ?? new string[0]).Contains(s.Substring(0, slash)))
                    throw new SpError(400, "The query to field '" + s.Substring(0, slash) + "' is not valid. The $select query string must specify the target fields and the $expand query string must contains " + s.Substring(0, slash) + ".", "-1, Microsoft.SharePoint.SPException");
            }
            return o;
        }
    }
}
