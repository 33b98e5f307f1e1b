// Stand-in for the host's shared helpers (Lanralin.Misc): settings read from the host's app config.
using System.Configuration;

namespace Lanralin.Misc
{
    public static class Misc
    {
        /// <summary>
        /// The value of the setting named key in the applicationSettings section at the given
        /// path, or defaultValue when the section or the setting is missing.
        /// </summary>
        public static string GetAppConfigString(string section, string key, string defaultValue)
        {
            ClientSettingsSection settings = ConfigurationManager.GetSection(section) as ClientSettingsSection;
            SettingElement setting = settings == null ? null : settings.Settings.Get(key);
            if (setting == null || setting.Value.ValueXml == null)
            {
                return defaultValue;
            }
            return setting.Value.ValueXml.InnerText;
        }

        public static bool GetAppConfigBool(string section, string key, bool defaultValue)
        {
            bool value;
            if (!bool.TryParse(GetAppConfigString(section, key, null), out value))
            {
                return defaultValue;
            }
            return value;
        }
    }
}
