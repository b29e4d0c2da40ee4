// Stand-in for Xam.Plugins.Settings (Plugin.Settings.CrossSettings): values kept in $DEVICE_DIR/settings.json.
using System;
using System.IO;
using System.Text.Json.Nodes;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        static readonly ISettings settings = new FileSettings();

        public static ISettings Current => settings;
    }

    /// <summary>
    /// Values are kept in one JSON file instead of the platform's preference store. The file is
    /// read once per path and rewritten whole on each change, so outside edits to it go unseen
    /// until DEVICE_DIR names another folder.
    /// </summary>
    class FileSettings : ISettings
    {
        readonly object gate = new object();
        string loadedPath;
        JsonObject values;

        static string FilePath
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("DEVICE_DIR");
                if (String.IsNullOrEmpty(dir))
                {
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dorbelia-device");
                }
                return Path.Combine(dir, "settings.json");
            }
        }

        JsonObject Values()
        {
            var path = FilePath;
            if (values == null || loadedPath != path)
            {
                values = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
                values = values ?? new JsonObject();
                loadedPath = path;
            }
            return values;
        }

        public string GetValueOrDefault(string key, string defaultValue)
        {
            lock (gate)
            {
                var node = Values()[key];
                return node == null ? defaultValue : node.ToString();
            }
        }

        public bool GetValueOrDefault(string key, bool defaultValue)
        {
            lock (gate)
            {
                var node = Values()[key] as JsonValue;
                if (node != null && node.TryGetValue(out bool b))
                {
                    return b;
                }
                return node != null && bool.TryParse(node.ToString(), out b) ? b : defaultValue;
            }
        }

        public void AddOrUpdateValue(string key, string value)
        {
            Save(key, value == null ? null : JsonValue.Create(value));
        }

        public void AddOrUpdateValue(string key, bool value)
        {
            Save(key, JsonValue.Create(value));
        }

        void Save(string key, JsonNode value)
        {
            lock (gate)
            {
                var all = Values();
                if (value == null)
                {
                    all.Remove(key);
                }
                else
                {
                    all[key] = value;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(loadedPath));
                File.WriteAllText(loadedPath, all.ToJsonString());
            }
        }
    }
}
