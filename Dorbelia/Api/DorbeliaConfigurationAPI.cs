/*
 * Reads the key/value rows whose Key starts with "mobile" from the "Configuration" list through an
 * OData-style filter, and returns the raw web response so callers can unpack SPSetup items.
 */
using System;
using DorbeLia.API;
using System.Threading.Tasks;

namespace Dorbelia.Api
{
    public class SPSetup {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public static class DorbeliaConfigurationAPI
    {
        public static readonly string CLIENT_VERSION = "1";

        public async static Task<WebResponse> GetConfiguration() {
            var wr = new WebResponse();
            return await GenericListAPI.QueryList<SPSetup>("Configuration", "startswith(Key,'mobile')");
        }

        /// <summary>
        /// Sends the same list name and filter as GetConfiguration, so it returns every
        /// mobile-prefixed row, not only version keys.
        /// </summary>
        public async static Task<WebResponse> GetVersionConfiguration()
        {
            var wr = new WebResponse();
            return await GenericListAPI.QueryList<SPSetup>("Configuration", "startswith(Key,'mobile')");
        }

    }
}
