using System.Collections.Generic;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using SharePointREST.Auth;

namespace SharePointREST.Helpers
{
    /// <summary>
    /// This is the Settings static class that can be used in your Core solution or in any
    /// of your client applications. All settings are laid out the same exact way with getters
    /// and setters. 
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Resolved from CrossSettings.Current on every access rather than cached in a field, so
        /// each read or write goes to whatever store the plugin currently exposes.
        /// </summary>
        private static ISettings AppSettings => CrossSettings.Current;

        /// <summary>
        /// A public method to get the Setting with the remote setting key
        /// </summary>
        /// <param name="key">This will be the Key of the Setting usually rendered from a const in the app</param>
        public static string Read(string key)
        {
            // An absent key reads as an empty string, so callers cannot tell a missing setting
            // from one saved as empty.
            return AppSettings.GetValueOrDefault(key, string.Empty);
        }

        /// <summary>
        /// A public method to insert or update a setting
        /// </summary>
        public static void Write(string key, string value)
        {
            AppSettings.AddOrUpdateValue(key, value);
        }

        /// <summary>
        /// A public method to get the Setting with the remote setting key
        /// </summary>
        /// <param name="key">This will be the Key of the Setting usually rendered from a const in the app</param>
        public static bool ReadBool(string key)
        {
            // An absent key reads as false, the same result as a stored false.
            return AppSettings.GetValueOrDefault(key, false);
        }

        /// <summary>
        /// A public method to insert or update a setting
        /// </summary>
        public static void Write(string key, bool value)
        {
            // This overload is chosen over the string one only when the argument is a bool, so the
            // same key can be written through either.
            AppSettings.AddOrUpdateValue(key, value);
        }

        /// <summary>
        /// This will be the setting declaration for the General Settings
        /// </summary>
        private const string SettingsKey = "settings_key";
        /// <summary>
        /// Fallback for GeneralSettings when nothing has been saved under SettingsKey yet.
        /// </summary>
        private static readonly string SettingsDefault = string.Empty;
        #region Setting Constants

        /// <summary>
        /// This will be the setting that is saved on each device individually
        /// </summary>
        public static string GeneralSettings
        {
            get => AppSettings.GetValueOrDefault(SettingsKey, SettingsDefault);
            set => AppSettings.AddOrUpdateValue(SettingsKey, value);
        }

        /// <summary>
        /// Returns the current value of the active authenticated URL, if any
        /// </summary>
        public static string ActiveSite
        {
            get => AppSettings.GetValueOrDefault(Contants.ActiveSite, "");
            set => AppSettings.AddOrUpdateValue(Contants.ActiveSite, value);
        }

        /// <summary>
        /// Held as a single string, so any list of sites has to be encoded and parsed by callers.
        /// </summary>
        public static string StoredSites
        {
            get => AppSettings.GetValueOrDefault(Contants.StoredSites, "");
            set => AppSettings.AddOrUpdateValue(Contants.StoredSites, value);
        }

        public static string AzureEndpointName
        {
            get => AppSettings.GetValueOrDefault(Contants.AzureEndpoint, "");
            set => AppSettings.AddOrUpdateValue(Contants.AzureEndpoint, value);
        }
        
        public static string AzureHubName
        {
            get => AppSettings.GetValueOrDefault(Contants.AzureHubName, "");
            set => AppSettings.AddOrUpdateValue(Contants.AzureHubName, value);
        }

        /// <summary>
        /// Returns the active basic authentication domain
        /// </summary>
        public static string ActiveDomain
        {
            get => AppSettings.GetValueOrDefault(Contants.ActiveDomain, "");
            set => AppSettings.AddOrUpdateValue(Contants.ActiveDomain, value);
        }

        /// <summary>
        /// Returns the active basic authentication username
        /// </summary>
        public static string ActiveUsername
        {
            get => AppSettings.GetValueOrDefault(Contants.ActiveUsername, "");
            set => AppSettings.AddOrUpdateValue(Contants.ActiveUsername, value);
        }

        /// <summary>
        /// Returns the active basic authentication password
        /// </summary>
        public static string ActivePassword
        {
            get => AppSettings.GetValueOrDefault(Contants.ActivePassword, "");
            set => AppSettings.AddOrUpdateValue(Contants.ActivePassword, value);
        }

        /// <summary>
        /// Like StoredSites, one string; an unset value reads as empty.
        /// </summary>
        public static string StoredTenants
        {
            get => AppSettings.GetValueOrDefault(Contants.StoredTenants, "");
            set => AppSettings.AddOrUpdateValue(Contants.StoredTenants, value);
        }

        /// <summary>
        /// Returns the current value of the RTFA cookie, if any
        /// </summary>
        public static string RTFACookie
        {
            get => AppSettings.GetValueOrDefault(Contants.RTFACookie, "");
            set => AppSettings.AddOrUpdateValue(Contants.RTFACookie, value);
        }

        /// <summary>
        /// Stored and read separately from RTFACookie under its own key; each reads as empty until
        /// set.
        /// </summary>
        public static string FedAuthCookie
        {
            get => AppSettings.GetValueOrDefault(Contants.FedAuthCookie, "");
            set => AppSettings.AddOrUpdateValue(Contants.FedAuthCookie, value);
        }
        

        #endregion
    }
}
