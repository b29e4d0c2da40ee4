using DorbeLia.Api;
using Dorbelia.Config;
using Dorbelia.Model;
using Dorbelia.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Maps;

namespace Dorbelia.Cache
{
    /// <summary>
    /// Singleton class to provide light weight caching mechanism for Distributors
    /// </summary>
    public sealed class DistributorCache
    {
        private static DistributorCache Instance = null;

        private List<Distributor> Distributors;
        private DateTime LastSyncTime;

        DistributorCache()
        {
            Distributors = new List<Distributor>();
            // The list starts empty, so the first FetchAll still calls the API despite this
            // timestamp.
            LastSyncTime = DateTime.Now;
        }

        /// <summary>
        /// Get a static instance of the Distributor Cache for static access of Distributors
        /// </summary> 

        public static DistributorCache GetInstance()
        {
            if (Instance == null) //Only creates a new object first time it is required
            {
                Instance = new DistributorCache();
            }
            return Instance;
        }

        /// <summary>
        /// Fetch Distributor based on provided Expertise and Geo Location
        /// </summary>
        /// <param name="expertise">Distributor Expertise</param>
        /// <param name="position">Geo Location of Distributor</param>
        /// <param name="proximity">Distance from Geo Location</param>
        public async Task<List<Distributor>> FetchDistributors(DorbeLia.Api.Expertise expertise, Position? position = null, double? proximity = null)
        {
            // Filtering always goes through FetchAll, so it can trigger a network refresh.
            var distributors = await FetchAll();

            List<Distributor> filteredDistributors = new List<Distributor>();

            //Filter out Distributors if no proximity or position is provided
            if (proximity == null || position == null || position == LocationUtil.EMPTY_POSITION)
            {
                // Distributors with no Expertise are dropped in both branches.
                filteredDistributors = distributors.Where(d => (d.Expertise != null && d.Expertise.Contains(expertise.SPName))).ToList();
            }
            //Filter out Distributors which are present in given proximity and with provided Expertise
            else
            {
                // Missing coordinates count as 0,0. The proximity value must be in the unit
                // SpanDistance returns.
                filteredDistributors = distributors.Where(d => (d.Expertise != null && (d.Expertise.Contains(expertise.SPName))
                && MapUtils.SpanDistance(position.Value.Latitude, position.Value.Longitude, d.Latitude ?? 0, d.Longitude ?? 0) <= proximity)).ToList();
            }

            return filteredDistributors;
        }

        /// <summary>
        /// Fetch all Distributors
        /// </summary>
        /// <param name="force">Explicitly refetch all Distributors</param>
        public async Task<List<Distributor>> FetchAll(bool force = false)
        {
            // With CacheExpiry 30, data is refetched once the last sync is over 30 minutes old.
            var since = DateTime.Now - LastSyncTime;

            //Evaluate if data needs to be fetched again
            if (force || Distributors.Count == 0 || since > TimeSpan.FromMinutes(DorbeliaConfiguration.CacheExpiry))
            {
                // A null result keeps the old list and sync time, so the next call tries again. An
                // empty result refetches on every call.
                var distributors = await DistributorAPI.GetAllDistributors();

                //No Exception or Null Distributors
                if (distributors != null)
                {
                    // Clear and refill keep the same list instance that earlier callers hold.
                    Distributors.Clear();
                    Distributors.AddRange(distributors);
                    LastSyncTime = DateTime.Now;
                }
            }

            // This is the cached list itself, not a copy.
            return Distributors;
        }
    }
}
