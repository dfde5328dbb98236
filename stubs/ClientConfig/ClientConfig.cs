// Stand-in for the host's client configuration module (CALBEREL.Atlas.ClientConfig), loader object
// "ClientConfig.Manager" of module "ClientConfig": the client template that applies to a user is a set of settings
// by key; CCHelper reads typed values from it.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;

namespace CALBEREL.Atlas.ClientConfig
{
    public interface IATCCSrvManager
    {
        /// <summary>The name of the client template that applies to the user, and its settings.</summary>
        (string TemplateName, IReadOnlyDictionary<string, string> Settings) GetClientTemplateForUser(ATGuid a_userGuid);
    }

    public static class CCHelper
    {
        public static bool GetBool(IReadOnlyDictionary<string, string> a_settings, string a_key, bool a_default)
        {
            string text = GetString(a_settings, a_key, null);
            return bool.TryParse(text, out bool value) ? value : text == "1" ? true : text == "0" ? false : a_default;
        }

        public static int GetInt(IReadOnlyDictionary<string, string> a_settings, string a_key, int a_default)
        {
            return int.TryParse(GetString(a_settings, a_key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : a_default;
        }

        /// <summary>The setting; the default where the settings lack the key.</summary>
        public static string GetString(IReadOnlyDictionary<string, string> a_settings, string a_key, string a_default)
        {
            return a_settings != null && a_settings.TryGetValue(a_key, out string value) ? value : a_default;
        }
    }

    /// <summary>The host's client configuration; register it with ATLoaderServices.SetObject("ClientConfig", "ClientConfig.Manager", ...).
    /// Every user gets the template "Default" with the default settings, overlaid with the settings set for that user.</summary>
    public class ATClientConfigManager : IATCCSrvManager
    {
        private readonly ConcurrentDictionary<(ATGuid, string), string> m_settings = new ConcurrentDictionary<(ATGuid, string), string>();

        /// <summary>Host setup: a setting of every user (a_userGuid null) or of one user.</summary>
        public void SetSetting(string a_key, string a_value, ATGuid? a_userGuid = null)
        {
            m_settings[(a_userGuid ?? ATGuid.Empty, a_key)] = a_value;
        }

        public (string TemplateName, IReadOnlyDictionary<string, string> Settings) GetClientTemplateForUser(ATGuid a_userGuid)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>();
            foreach (KeyValuePair<(ATGuid, string), string> setting in m_settings)
            {
                if (setting.Key.Item1.IsEmptyGuid && !settings.ContainsKey(setting.Key.Item2))
                    settings[setting.Key.Item2] = setting.Value;
                else if (setting.Key.Item1 == a_userGuid)
                    settings[setting.Key.Item2] = setting.Value;
            }
            return ("Default", settings);
        }
    }
}
