/*
 * Boolean flags stored through Settings under fixed keys; each property access reads or writes
 * Settings directly, with no caching here.
 */
using SharePointREST.Helpers;

namespace Dorbelia.Utils
{
    public static class Preferences
    {
        private const string KEY_REGISTERED = "is_wpns_registered";
        private static readonly string ExperimentKey = "ExperimentMode";

        public static bool ExperimentalMode
        {
            get =>  Settings.ReadBool(ExperimentKey);
            set => Settings.Write(ExperimentKey, value);
        }

        public static bool IsRegistered
        {
            get => Settings.ReadBool(KEY_REGISTERED);
            set => Settings.Write(KEY_REGISTERED, value);
        }
    }

}
