/*
 * Process-wide settings store: named values live in a static dictionary created on first use, and
 * GetSetting returns null for any name never set.
 */
using System.Collections.Generic;

namespace BriveTix {
    public class Settings {
        public static bool EnableCompressionOnRecord = true;

        static Dictionary<string, object> _settings;
        static void CheckSettings() {
            if (_settings == null) {
                _settings = new Dictionary<string, object>();
            }
        }

        public static object GetSetting(string settingName) {
            CheckSettings();

            if (_settings.ContainsKey(settingName)) {
                return _settings[settingName];
            }

            return null;
        }

        /// <summary>
        /// Overwrites an existing name or adds a new one, so the last value set wins.
        /// </summary>
        public static void SetSetting(string settingName, object value) {
            CheckSettings();
            if (_settings.ContainsKey(settingName)) {
                _settings[settingName] = value;
            } else {
                _settings.Add(settingName, value);
            }
        }
    }
}
