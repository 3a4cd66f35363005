/*
 * Stores settings as Name=Value lines in a file beside the program. GetSettings and SaveSettings
 * each reread the whole file through ReadSettings, so no state is kept between calls. GetSettings
 * answers exactly the names asked for. SaveSettings lays the given values over the stored ones and
 * rewrites the file, so names not passed in keep their values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ConnectorWFMV3
{
    /// <summary>
    /// The server settings, kept in WFMSettings.txt in the program's folder, one Name=Value a line.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        private const string SETTINGS_FILE = "WFMSettings.txt";

        private static string SettingsPath
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SETTINGS_FILE);
            }
        }

        public Dictionary<string, string> GetSettings(HashSet<string> setting_names)
        {
            Dictionary<string, string> stored_settings = ReadSettings();
            // A name absent from the file gives an empty string rather than a missing key, so
            // callers can index every requested name.
            return setting_names.ToDictionary(name => name, name => stored_settings.ContainsKey(name) ? stored_settings[name] : string.Empty);
        }

        public void SaveSettings(Dictionary<string, string> settings)
        {
            Dictionary<string, string> stored_settings = ReadSettings();
            foreach (KeyValuePair<string, string> setting in settings)
            {
                stored_settings[setting.Key] = setting.Value;
            }
            File.WriteAllLines(SettingsPath, stored_settings.Select(setting => setting.Key + "=" + setting.Value));
        }

        private static Dictionary<string, string> ReadSettings()
        {
            Dictionary<string, string> settings = new Dictionary<string, string>();
            if (File.Exists(SettingsPath))
            {
                foreach (string line in File.ReadAllLines(SettingsPath))
                {
                    // Only the first '=' splits, so a value may itself contain '='. A line with no
                    // '=', or one that starts with '=', is skipped, and a later duplicate name
                    // overwrites an earlier one.
                    int separator = line.IndexOf('=');
                    if (separator > 0)
                    {
                        settings[line.Substring(0, separator)] = line.Substring(separator + 1);
                    }
                }
            }
            return settings;
        }
    }
}
