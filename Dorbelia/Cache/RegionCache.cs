using Dorbelia;
using Dorbelia.Api;
using Dorbelia.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dorbelia.Cache
{
    /// <summary>
    /// To avoid the duplicate service requests to SP. We cache the Countries, States, Cities and Regions into memory. This class provide the related services. <br/>
    /// We also provide APIs to cache all the contents at one time, just put it at the startup service.
    /// </summary>
    public class RegionCache
    {

        #region Cache Set
        public static List<RegionItem> REGIONS = new List<RegionItem>();

        public static List<RegionCountriesMap> COUNTRIES = new List<RegionCountriesMap>();

        public static List<CountryItem> COUNTRIESLIST = new List<CountryItem>();

        public static List<State> STATES = new List<State>();

        public static List<City> CITIES = new List<City>();
        #endregion

        #region Boolean Properties

        /// <summary>
        /// Check RegionCache.Completed first.
        /// </summary>
        public static List<string> StatesNameList
        {
            get
            {
                // Null when STATES is null; order follows the cached list.
                return STATES?.Select(state => state.Title).ToList();
            }
        }

        /// <summary>
        /// Check RegionCache.Completed first.
        /// </summary>
        public static List<string> CitiesNameList
        {
            get
            {
                return CITIES?.Select(city => city.Title).ToList();
            }
        }

        /// <summary>
        /// All caches are finish or not.
        /// </summary>
        public static bool Completed
        {
            get
            {
                // Both lists must be non-null and non-empty; a fetch returning an empty list
                // leaves this false, so the next call fetches again.
                return !(REGIONS == null || COUNTRIES == null) && REGIONS.Count > 0 && COUNTRIES.Count > 0;
            }
        }

        #endregion

        #region APIs
        /// <summary>
        /// This method will cache all the Regions --> Countries Object list.
        /// </summary>
        /// <remarks>
        /// 1. We use region id as a conjunction term. <br/>
        /// 2. The method will cache two sets of data (Regions and Countries) from SharePoint. <br/>
        /// 3. It will not override the existing cache unless it failed.
        /// </remarks>
        /// <returns>call back after complete caching all the data.</returns>
        public static async Task CacheOnDemand(Func<bool, bool> callback = null)
        {
            // Only the REGIONS and COUNTRIES pair is checked here; COUNTRIESLIST, STATES and
            // CITIES fill separately through their own methods.
            if (!Completed)
            {
                REGIONS = await RegionsAPI.GetAllRegions();
                COUNTRIES = await RegionsAPI.GetRegionsMap();

                // Names are attached only when both lists came back non-empty, because
                // GetCountryName returns null while Completed is false.
                if (Completed)
                {
                    foreach (var region in REGIONS)
                    {
                        // Matches on RegionIDId; a region with no map entry gets a null Country.
                        region.Country = GetCountryName(region.Id);
                    }
                }
            }

            if (callback != null)
            {
                // The callback's return value is ignored; it only receives whether both lists are
                // non-empty.
                callback(Completed);
            }
        }

        /// <summary>
        /// This method will cache all the Countries.
        /// </summary>
        public static async Task GetAllCountries(Func<bool, bool> callback = null)
        {
            // Fetched only while empty; an empty server result is retried on every call.
            if ( COUNTRIESLIST.Count == 0)
            {
                COUNTRIESLIST = await RegionsAPI.GetAllCountries();
            }

            if (null != callback)
            {
                callback(COUNTRIESLIST.Count > 0);
            }
        }

        /// <summary>
        /// This method will cache the corresponding States of the given country.
        /// </summary>
        public static async Task GetStates(string countryName, Func<bool, bool> callback = null)
        {
            // GetCountryId dereferences the lookup result, so a name not in COUNTRIESLIST (or an
            // empty list) throws; call GetAllCountries first.
            int countryId = GetCountryId(countryName);
            // Only one country's states are held at a time; the first item's CountryId stands for
            // the whole list, so an empty result is refetched on every call.
            if (STATES.Count == 0 || STATES[0].CountryId != countryId)
            {
                STATES = await RegionsAPI.GetStates(countryId);
            }

            if (null != callback)
            {
                callback(STATES.Count > 0);
            }
        }

        /// <summary>
        /// This method will cache the corresponding Cities of the given state.
        /// </summary>
        public static async Task GetCities(string stateName, Func<bool, bool> callback = null)
        {
            // The state name must be present in STATES, so GetStates for the right country has to
            // run first or the lookup throws.
            int stateId = GetStateId(stateName);
            // Only one state's cities are held; the first item's StateId decides whether the
            // cached list still matches.
            if (CITIES.Count == 0 || CITIES[0].StateId != stateId)
            {
                CITIES = await RegionsAPI.GetCities(stateId);
            }

            if (null != callback)
            {
                callback(CITIES.Count > 0);
            }
        }
        #endregion

        #region Privates

        private static string GetCountryName(int regionId)
        {
            if (Completed == false)
            {
                return null;
            }

            var map = COUNTRIES.FirstOrDefault((c) =>
            {
                return c.RegionIDId == regionId;
            });

            return map?.CountryName;
        }

        private static int GetCountryId(string countryName)
        {
            return COUNTRIESLIST.FirstOrDefault((country) =>
            {
                return country.Title == countryName;
            }).Id;
        }

        private static int GetStateId(string stateName)
        {
            return STATES.FirstOrDefault((state) =>
            {
                return state.Title == stateName;
            }).Id;
        }
        #endregion
    }
}
