/*
 * Fills a Picker with "Country - Region" labels and keeps the country map so that a country name
 * can later be turned back into an index.
 */
using System.Collections.Generic;
using System.Linq;
using Dorbelia.Api;
using Dorbelia.Model;
using Xamarin.Forms;

namespace Dorbelia.Utils
{
    public static class RegionsUtil
    {
        public static List<RegionCountriesMap> RegionCountriesMaps = new List<RegionCountriesMap>();

        public static void FillPicker(Picker picker, List<RegionCountriesMap> RegionCountries, List<RegionItem> Regions)
        {

            // GetIndex reads this stored list, so FillPicker must run first; before that the list
            // is empty and GetIndex returns -1.
            RegionCountriesMaps = RegionCountries;
            picker.Items.Clear();
            // A region with no map entry for its Id is skipped. Picker positions therefore match
            // GetIndex results only when every region has an entry and the maps are in the same
            // order.
            for (int i = 0; i < Regions.Count; i++)
            {
                RegionItem item = Regions.ElementAtOrDefault(i);
                RegionCountriesMap regionCountry = RegionCountries.FirstOrDefault(c => c.RegionIDId == item.Id);
                if (item != null && regionCountry != null)
                {
                    picker.Items.Add(regionCountry.CountryName + " - " + item.Region);
                }
            }
        }

        public static int GetIndex(string countryName)
        {
            for (var i = 0; i < RegionCountriesMaps.Count; i++)
            {
                if (RegionCountriesMaps[i].CountryName.Equals(countryName))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
