/*
 * Loads region, country, state and city lookup lists from SharePoint through SharePointBroker,
 * choosing the list by the requested item type. Each method returns the items on success and null
 * on failure, so callers must tell a failed query apart from an empty list. States are filtered by
 * country id and cities by state id, which gives a country, then state, then city drill-down.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dorbelia.Model;
using SharePointREST.Client;
using SharePointREST.List;

namespace Dorbelia.Api
{
    public static class RegionsAPI
    {
        public static async Task<List<RegionItem>> GetAllRegions()
        {
            ListResponse<RegionItem> r = await SharePointBroker.QueryList<RegionItem>(SPQuery.FETCH_ALL);
            if (r.IsSuccess)
                return r.Items;
            return null;
        }
        public static async Task<List<RegionCountriesMap>> GetRegionsMap()
        {
            ListResponse<RegionCountriesMap> r = await SharePointBroker.QueryList<RegionCountriesMap>(SPQuery.FETCH_ALL);
            if (r.IsSuccess)
                return r.Items;
            return null;
        }
        public static async Task<List<CountryItem>> GetAllCountries()
        {
            ListResponse<CountryItem> r = await SharePointBroker.QueryList<CountryItem>(SPQuery.FETCH_ALL);
            if (r.IsSuccess)
                return r.Items;
            return null;
        }
        public static async Task<List<State>> GetStates(int countryId)
        {
            // For countryId 5 the filter is CountryId eq 5.
            ListResponse<State> r = await SharePointBroker.QueryList<State>(new SPQuery { Filter = $"CountryId eq {countryId}"});
            if (r.IsSuccess)
                return r.Items;
            return null;
        }
        public static async Task<List<City>> GetCities(int stateId)
        {
            ListResponse<City> r = await SharePointBroker.QueryList<City>(new SPQuery { Filter = $"StateId eq {stateId}"});
            if (r.IsSuccess)
                return r.Items;
            return null;
        }
    }
}
