// Stands in for the Xamarin.Forms.Maps Geocoder: asks the geocoding service at the device's "GeocodeUrl" setting (Google's JSON shape).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Forms.Maps
{
    public class Geocoder
    {
        static readonly HttpClient Http = new HttpClient();

        // The same setting MapsApi's address comes from, e.g. "https://localhost:PORT"; unset means no geocoding service.
        public static string ServiceUrl => Plugin.Settings.CrossSettings.Current.GetValueOrDefault("GeocodeUrl", string.Empty);

        public async Task<IEnumerable<Position>> GetPositionsForAddressAsync(string address)
        {
            if (address == null)
                throw new ArgumentNullException(nameof(address));
            var positions = new List<Position>();
            // An unset setting or a failed HTTP status gives an empty list here, whereas the
            // library's Geocoder asks the platform's geocoding service.
            if (string.IsNullOrEmpty(ServiceUrl))
                return positions;
            var response = await Http.GetAsync(ServiceUrl.TrimEnd('/') + "/maps/api/geocode/json?address=" + Uri.EscapeDataString(address));
            if (!response.IsSuccessStatusCode)
                return positions;
            using (var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync()))
            {
                if (json.RootElement.TryGetProperty("results", out var results))
                {
                    foreach (var result in results.EnumerateArray())
                    {
                        var location = result.GetProperty("geometry").GetProperty("location");
                        positions.Add(new Position(location.GetProperty("lat").GetDouble(), location.GetProperty("lng").GetDouble()));
                    }
                }
            }
            return positions;
        }
    }
}
