/*
 * Contract for looking up settings by name and saving name-value pairs.
 */
using System.Collections.Generic;

namespace ConnectorWFMV3
{
    public interface ISettingsService
    {
        Dictionary<string, string> GetSettings(HashSet<string> setting_names);
        void SaveSettings(Dictionary<string, string> settings);
    }
}
