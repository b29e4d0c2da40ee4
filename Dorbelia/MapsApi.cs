/*
 * Reverse-geocodes a map position to its city name using the configured geocoding web service, and
 * returns an empty string on any failure instead of throwing.
 */
using System;
using System.Globalization;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Xamarin.Forms.Maps;

using Newtonsoft.Json.Linq;
using System.Net.Http;
using Dorbelia.Config;

namespace Dorbelia {
    public static class MapsApi {
        public static async Task<string> getLocality(Position coordinate) {
            try {
                // InvariantCulture keeps the decimal separator a dot, so 48.85 and 2.35 give
                // latlng=48.85,2.35 even when the device locale uses decimal commas.
                var geoCodeUrl = string.Format(CultureInfo.InvariantCulture, "{0}/maps/api/geocode/json?latlng={1},{2}&sensor=false&key=", DorbeliaConfiguration.GEOCODE_API_URL, coordinate.Latitude, coordinate.Longitude);
                global::Utils.Logger.WriteLine(geoCodeUrl);
                // The key is appended after logging, so the logged URL ends at key= without it.
                var GeoCodeAPI = geoCodeUrl + DorbeliaConfiguration.GEOCODE_API_KEY;
                var client = new HttpClient() {
                    DefaultRequestHeaders = { { "Accept", "application/json" } }
                };

                var response = await client.GetAsync(GeoCodeAPI);
                if(!response.IsSuccessStatusCode) {
                    return "";
                }
                
                var json = await response.Content.ReadAsStringAsync();
                global::Utils.Logger.WriteLine(json);
                if(json == null) {
                    return "";
                }

                var jsonResult = JObject.Parse(json);
                // Results are searched only when the status is OK. The first result's components
                // are scanned, and the first one whose leading type is locality supplies
                // long_name.
                if (((jsonResult["status"]).ToString()).Equals("OK")) {                    
                    var addressComponents = jsonResult["results"].First["address_components"];
                    global::Utils.Logger.WriteLine(addressComponents.ToString());
                    foreach (var component in addressComponents) {
                        if(((component["types"].First).ToString()).Equals("locality")) {
                            return (component["long_name"]).ToString();
                        }
                    }
                }
               
                // Reached when the status is not OK or when no component has locality as its first
                // type.
                return "";
            } catch(Exception e) {
                global::Utils.Logger.WriteLine("Reverse geocoding error" + e.Message);
                return "";
            }
        }
    }
}
