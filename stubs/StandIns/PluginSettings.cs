// Stand-in for Xam.Plugins.Settings (Plugin.Settings): values persist in a file in the app's home
// folder (Environment.GetFolderPath(Personal)), so they survive a restart.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        bool GetValueOrDefault(string key, bool defaultValue);
        int GetValueOrDefault(string key, int defaultValue);
        string GetValueOrDefault(string key, string defaultValue);
        bool AddOrUpdateValue(string key, bool value);
        bool AddOrUpdateValue(string key, int value);
        bool AddOrUpdateValue(string key, string value);
    }
}

namespace Plugin.Settings
{
    using Plugin.Settings.Abstractions;

    public static class CrossSettings
    {
        public static ISettings Current { get; } = new SettingsFile();

        class SettingsFile : ISettings
        {
            string path;
            Dictionary<string, string> values;

            // The file follows the current home folder, so a new home starts with no values.
            Dictionary<string, string> Values()
            {
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), "shared_prefs", "settings.json");
                if (p != path)
                {
                    path = p;
                    values = File.Exists(p) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(p)) : new Dictionary<string, string>();
                }
                return values;
            }

            T Get<T>(string key, T defaultValue)
            {
                lock (this)
                    return Values().TryGetValue(key, out string s) ? (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            }

            bool Set(string key, IConvertible value)
            {
                lock (this)
                {
                    Values()[key] = value?.ToString(CultureInfo.InvariantCulture);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, JsonSerializer.Serialize(values));
                    return true;
                }
            }

            public bool GetValueOrDefault(string key, bool defaultValue) => Get(key, defaultValue);
            public int GetValueOrDefault(string key, int defaultValue) => Get(key, defaultValue);
            public string GetValueOrDefault(string key, string defaultValue) => Get(key, defaultValue);
            public bool AddOrUpdateValue(string key, bool value) => Set(key, value);
            public bool AddOrUpdateValue(string key, int value) => Set(key, value);
            public bool AddOrUpdateValue(string key, string value) => Set(key, value);
        }
    }
}
