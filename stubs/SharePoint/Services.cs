// Stands in for the Azure Notification Hub installations API (SAS-checked) and Google's geocoding API (from places.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SharePointStandIn
{
    public class Services
    {
        Site site;
        string placesFile;
        Action<string> log;

        public Services(Site site, string placesFile, Action<string> log)
        {
            this.site = site;
            this.placesFile = placesFile;
            this.log = log;
        }

        static Reply HubError(int status, string detail) =>
            Reply.Text(status, "<Error><Code>" + status + "</Code><Detail>" + System.Security.SecurityElement.Escape(detail) + "</Detail></Error>", "application/xml; charset=utf-8");

        // PUT/GET/DELETE {hub}/installations/{id}?api-version=2015-04 with a SharedAccessSignature signed by the hub key.
        public Reply Hub(string method, string id, string path, List<KeyValuePair<string, string>> q, string auth, byte[] body)
        {
            // Only the presence of api-version is checked, so any value passes here, whereas
            // Notification Hubs rejects API versions it does not support.
            if (!q.Any(p => p.Key == "api-version"))
                return HubError(400, "The api-version query parameter is required.");
            string problem = CheckSas(auth, path);
            if (problem != null)
                return HubError(401, problem);
            lock (site.Gate)
            {
                string file = Path.Combine(site.DataDir, "hub.json");
                var all = File.Exists(file) ? Site.ReadJson(file) : new JObject();
                if (method == "GET")
                    return all[id] is JObject found ? Reply.Json(200, found) : HubError(404, "Installation not found.");
                if (method == "DELETE")
                {
                    all.Remove(id);
                    File.WriteAllText(file, all.ToString(Formatting.Indented));
                    return new Reply { Status = 204 };
                }
                if (method != "PUT")
                    return HubError(405, "The method is not allowed.");
                JObject inst;
                try
                {
                    inst = JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(body), Site.Json);
                }
                catch (JsonException e)
                {
                    return HubError(400, "Invalid installation: " + e.Message);
                }
                if (inst == null || string.IsNullOrEmpty((string)inst["platform"]) || string.IsNullOrEmpty((string)inst["pushChannel"]))
                    return HubError(400, "The installation needs a platform and a pushChannel.");
                inst["installationId"] = id;
                inst["lastUpdate"] = DateTime.UtcNow.ToString("o");
                all[id] = inst;
                File.WriteAllText(file, all.ToString(Formatting.Indented));
                log("[hub] installation " + id + " platform=" + inst["platform"] + " pushChannel=" + inst["pushChannel"] + " tags=" + string.Join(",", (inst["tags"] as JArray ?? new JArray()).Select(t => (string)t)));
                return new Reply { Status = 200 };
            }
        }

        string CheckSas(string auth, string path)
        {
            const string prefix = "SharedAccessSignature ";
            if (auth == null || !auth.StartsWith(prefix))
                return "MissingToken: the Authorization header is missing or is not a SharedAccessSignature.";
            var kv = auth.Substring(prefix.Length).Split('&').Select(p => p.Split('=', 2)).ToDictionary(a => a[0].Trim(), a => a.Length > 1 ? a[1] : "");
            if (!kv.TryGetValue("sr", out var sr) || !kv.TryGetValue("sig", out var sig) || !kv.TryGetValue("se", out var se) || !kv.TryGetValue("skn", out var skn))
                return "MalformedToken: sr, sig, se and skn are all required.";
            if (skn != site.HubKeyName)
                return "InvalidSignature: unknown key name '" + skn + "'.";
            if (!long.TryParse(se, out long expiry) || expiry < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return "ExpiredToken: the token has expired.";
            string expected = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(site.HubKey), Encoding.UTF8.GetBytes(sr + "\n" + se)));
            if (expected != Uri.UnescapeDataString(sig))
                return "InvalidSignature: the token signature does not match.";
            if (!Uri.TryCreate(Uri.UnescapeDataString(sr), UriKind.Absolute, out var resource) || !path.StartsWith(resource.AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                return "InvalidAudience: the token is not for this resource.";
            return null;
        }

        // Google geocoding JSON: latlng=LAT,LNG (nearest place within radiusKm) or address=TEXT (places named in it).
        public Reply Geocode(List<KeyValuePair<string, string>> q)
        {
            // No key parameter is read, so requests without an API key still get results here,
            // whereas Google's service answers REQUEST_DENIED without a valid key.
            var doc = Site.ReadJson(placesFile);
            var places = ((JArray)doc["places"]).Cast<JObject>().ToList();
            string latlng = q.Where(p => p.Key == "latlng").Select(p => p.Value).FirstOrDefault();
            string address = q.Where(p => p.Key == "address").Select(p => p.Value).FirstOrDefault();
            var results = new JArray();
            if (latlng != null)
            {
                var parts = latlng.Split(',');
                if (parts.Length != 2 || !double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lat)
                    || !double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lng))
                    return Reply.Json(200, new JObject { ["results"] = new JArray(), ["status"] = "INVALID_REQUEST", ["error_message"] = "Invalid request. Invalid 'latlng' parameter." });
                var near = places.Select(p => (p, km: Km(lat, lng, (double)p["lat"], (double)p["lng"]))).OrderBy(x => x.km).FirstOrDefault();
                // Reverse geocoding answers only with the single nearest place from the file, and
                // only within radiusKm, as one sublocality result and one locality result; Google
                // returns results at many address levels for most coordinates.
                if (near.p != null && near.km <= (double)doc["radiusKm"])
                {
                    results.Add(Result(near.p, true));
                    results.Add(Result(near.p, false));
                }
            }
            else if (!string.IsNullOrWhiteSpace(address))
            {
                string[] keys = { "sublocality", "locality", "postalCode", "district", "state" };
                // Address lookup here is substring matching against the file rather than address
                // parsing: each of sublocality, locality, postalCode, district and state found in
                // the text adds 10 minus its position, so naming a locality and its state scores 9
                // + 6 = 15, and the five best places are kept.
                foreach (var p in places.Select(p => (p, score: keys.Select((k, i) => !string.IsNullOrEmpty((string)p[k]) && address.IndexOf((string)p[k], StringComparison.OrdinalIgnoreCase) >= 0 ? 10 - i : 0).Sum()))
                    .Where(x => x.score > 0).OrderByDescending(x => x.score).Take(5))
                    results.Add(Result(p.p, p.p["sublocality"] != null && address.IndexOf((string)p.p["sublocality"], StringComparison.OrdinalIgnoreCase) >= 0));
            }
            else
            {
                return Reply.Json(200, new JObject { ["results"] = new JArray(), ["status"] = "INVALID_REQUEST", ["error_message"] = "Invalid request. Missing the 'address' or 'latlng' parameter." });
            }
            return Reply.Json(200, new JObject { ["results"] = results, ["status"] = results.Count > 0 ? "OK" : "ZERO_RESULTS" });
        }

        static JObject Result(JObject p, bool withSublocality)
        {
            var comps = new JArray();
            void Add(string name, string shortName, params string[] types)
            {
                if (!string.IsNullOrEmpty(name))
                    comps.Add(new JObject { ["long_name"] = name, ["short_name"] = shortName ?? name, ["types"] = new JArray(types) });
            }
            if (withSublocality)
                Add((string)p["sublocality"], null, "sublocality_level_1", "sublocality", "political");
            Add((string)p["locality"], null, "locality", "political");
            Add((string)p["district"], null, "administrative_area_level_3", "political");
            Add((string)p["state"], (string)p["stateCode"], "administrative_area_level_1", "political");
            Add((string)p["country"], (string)p["countryCode"], "country", "political");
            Add((string)p["postalCode"], null, "postal_code");
            var names = comps.Where(c => (string)c["types"][0] != "postal_code" && (string)c["types"][0] != "country").Select(c => (string)c["long_name"]).ToList();
            string formatted = string.Join(", ", names.Distinct()) + " " + p["postalCode"] + ", " + p["country"];
            // place_id is a readable name built from the place, not one of Google's opaque place
            // IDs, and location_type is always APPROXIMATE.
            return new JObject
            {
                ["address_components"] = comps,
                ["formatted_address"] = formatted,
                ["geometry"] = new JObject { ["location"] = new JObject { ["lat"] = p["lat"], ["lng"] = p["lng"] }, ["location_type"] = "APPROXIMATE" },
                ["place_id"] = "standin-" + ((string)p[withSublocality ? "sublocality" : "locality"] ?? "").Replace(' ', '-').ToLowerInvariant(),
                ["types"] = withSublocality ? new JArray("political", "sublocality", "sublocality_level_1") : new JArray("locality", "political")
            };
        }

        static double Km(double lat1, double lng1, double lat2, double lng2)
        {
            double r = Math.PI / 180, dLat = (lat2 - lat1) * r, dLng = (lng2 - lng1) * r;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
            return 6371 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }
    }
}
