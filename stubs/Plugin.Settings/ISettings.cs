// Stand-in for Xam.Plugins.Settings (Plugin.Settings.Abstractions.ISettings): the members SharePointREST's Settings calls.
namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        string GetValueOrDefault(string key, string defaultValue);
        bool GetValueOrDefault(string key, bool defaultValue);
        void AddOrUpdateValue(string key, string value);
        void AddOrUpdateValue(string key, bool value);
    }
}
