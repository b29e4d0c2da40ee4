/*
 * Keeps a fixed table of POD statuses, each pairing a stored SharePoint name with a display name,
 * and maps between the two names in either direction.
 */
using System.Linq;

namespace DorbeLia.API {
    public class PODStatus {
        /// <summary>
        /// Every entry uses the same text for both names, so each resolve method returns its input
        /// for these four values and null for anything else.
        /// </summary>
        private static PODStatus[] AllStatus = {
            new PODStatus("IND", "IND"),
            new PODStatus("CBS", "CBS"),
            new PODStatus("DBS", "DBS"),
            new PODStatus("WU", "WU"),
        };

        public string SPName { get; }
        public string DisplayName { get; }

        private PODStatus(string spname, string displayName) {
            SPName = spname;
            DisplayName = displayName;
        }

        public static string ResolveSPName(string displayName) {
            return AllStatus.FirstOrDefault(s => s.DisplayName == displayName)?.SPName;
        }

        public static string ResolveDisplayName(string spName) {
            return AllStatus.FirstOrDefault(s => s.SPName == spName)?.DisplayName;
        }

        public static string[] All() {
            return AllStatus.Select(r => r.DisplayName).ToArray();
        }
    }
}
