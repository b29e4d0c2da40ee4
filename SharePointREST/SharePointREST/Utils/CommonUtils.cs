/*
 * Cuts a paging link down to the query string after its first "items?" marker.
 */
using System;

namespace SharePointREST.Utils
{
    public static class CommonUtils
    {
        public static string StripBaseAddress(string url)
        {
            var sep = "items?";
            return url.Substring(url.IndexOf(sep, StringComparison.Ordinal)+sep.Length);
        }
    }
}
