/*
 * Holds the fixed list of supported countries and answers lookups on it: dialling code, valid
 * mobile lengths, and conversions between the internal name and the localised display name.
 * Lookups match Name exactly and case-sensitively. Unknown names give false, an empty string, null
 * or -1, depending on the method. FillPicker fills a picker in list order, so a picker index
 * equals the index GetIndex returns.
 */
using Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Dorbelia.Translations;

namespace Dorbelia.Utils
{
    public static class CountryUtil
    {
        public static bool ValidateMobile(string countryName, string mobile)
        {
            // The mobile must be one or more digits, with no '+', spaces or dashes, before its
            // length is checked.
            if (countryName == null || mobile == null || !Regex.IsMatch(mobile, @"^\d+$"))
                return false;
            var country = Countries.FirstOrDefault(c => c.Name.Equals(countryName));
            if (country == null)
                return false;
            var isValid = mobile.Length == country.MobileLength;
                // The second allowed length is tried only when the first fails. Example:
                // Bangladesh accepts 8 or 10 digits, so a 10-digit number passes here and a
                // 9-digit one fails.
                if (!isValid && country.MobileLength_Second != null)
                    isValid = country.MobileLength_Second == mobile.Length;
            return isValid;
        }

        public static string GetCountryCode(string countryName)
        {
            if (countryName == null)
                return "";
            var country = Countries.FirstOrDefault(c => c.Name.Equals(countryName));
            if (country == null)
                return "";
            return country.Code ?? "";
        }

        /// <summary>
        /// Lists the allowed lengths for display, for example "8, 10" for Bangladesh or "10" for
        /// India.
        /// </summary>
        public static string GetMobileLength(string countryName)
        {
            if (countryName == null)
                return "";
            var country = Countries.FirstOrDefault(c => c.Name.Equals(countryName));
            if (country == null)
                return "";
            var str = country.MobileLength.ToString() ?? "";
            if (country.MobileLength_Second != null)
                str += ", " + country.MobileLength_Second;
            return str;
        }
        /// <summary>
        /// Name is the key used by every lookup. DisplayName is read from AppStrings once, when
        /// this static field is initialised.
        /// </summary>
        public static List<Country> Countries = new List<Country>
        {
            new Country
            {
                Name = "India",
                DisplayName = AppStrings.CountryIndia,
                Code = "91",
                MobileLength = 10
            },
            new Country
            {
                Name = "Bangladesh",
                DisplayName = AppStrings.CountryBangladesh,
                Code = "880",
                MobileLength = 8,
                MobileLength_Second = 10
            },
            new Country
            {
                Name = "Bhutan",
                DisplayName = AppStrings.CountryBhutan,
                Code = "975",
                MobileLength = 8
            },
            new Country
            {
                Name = "Nepal",
                DisplayName = AppStrings.CountryNepal,
                Code = "977",
                MobileLength = 10
            },
            new Country
            {
                Name = "Maldives",
                DisplayName = AppStrings.CountryMaldives,
                Code = "960",
                MobileLength = 7
            }
        };

        public static void FillPicker(Picker picker)
        {
            picker.Items.Clear();
            foreach (var country in Countries.Select(c=>c.DisplayName).ToList())
            {
                picker.Items.Add(country);
            }
        }

        /// <summary>
        /// Reverses the display names shown by FillPicker; returns null when no country matches.
        /// </summary>
        public static string GetNameByDisplayName(string countryDisplayName)
        {
            for (int i = 0; i < Countries.Count; i++)
            {
                if (Countries[i].DisplayName.Equals(countryDisplayName))
                    return Countries[i].Name;
            }
            return null;
        }
        public static string GetDisplayNameByName(string countryName)
        {
            for (int i = 0; i < Countries.Count; i++)
            {
                if (Countries[i].Name.Equals(countryName))
                    return Countries[i].DisplayName;
            }
            return null;
        }

        /// <summary>
        /// Returns -1 for a name not in the list.
        /// </summary>
        public static int GetIndex(string countryName)
        {
            for (int i = 0; i < Countries.Count; i++)
            {
                if (Countries[i].Name.Equals(countryName))
                    return i;
            }
            return -1;
        }
    }

    public class Country
    {
        public string Name;
        public string Code;
        public string DisplayName;
        public int MobileLength;
        public int? MobileLength_Second;
    }
}
