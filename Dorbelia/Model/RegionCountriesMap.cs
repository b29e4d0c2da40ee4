/*
 * Links a region id to a country name, one pair per record.
 */
using SharePointREST.List;

namespace Dorbelia.Model
{
    [SPMeta("RegionCountriesMap")]
    public class RegionCountriesMap
    {
        public int Id { get; set; }

        public int RegionIDId { get; set; }

        public string CountryName { get; set; }
    }
}
