/*
 * Fixed key strings, each equal to its own name, kept in one place so every user of a key spells
 * it the same way; the class neither reads nor writes them itself.
 */
namespace SharePointREST.Auth
{
    public static class Contants
    {
        public const string ActiveSite = "ActiveSite";
        public const string StoredSites = "StoredSites";
        public const string AzureEndpoint = "AzureEndpoint";
        public const string AzureHubName = "AzureHubName";
        public const string ActiveDomain = "ActiveDomain";
        public const string ActiveUsername = "ActiveUsername";
        public const string ActivePassword = "ActivePassword";
        public const string StoredTenants = "StoredTenants";
        public const string RTFACookie = "RTFACookie";
        public const string FedAuthCookie = "FedAuthCookie";
    }
}
