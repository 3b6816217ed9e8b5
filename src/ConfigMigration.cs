/*
 * Carries settings over from older plugins' config files so that new entries start with the user's
 * previous values. LegacyValue opens each legacy file at most once per guid and caches it, and
 * BindLegacy and BindDefense pass that value as the default of a new entry. Because a default only
 * applies when the key is absent, values already saved in the new config win.
 */
using BepInEx;
using BepInEx.Configuration;
using System.Collections.Generic;
using System.IO;

namespace BetterSolarSystem
{
    static class ConfigMigration
    {
        /// <summary>
        /// Keyed by guid; a stored null records that the file is absent, so later lookups skip the
        /// disk check.
        /// </summary>
        static readonly Dictionary<string, ConfigFile> LegacyFiles = new Dictionary<string, ConfigFile>();
        public static T LegacyValue<T>(string guid, string section, string key, T fallback)
        {
            if (!LegacyFiles.TryGetValue(guid, out ConfigFile file))
            {
                string path = Path.Combine(Paths.ConfigPath, guid + ".cfg");
                // With saveOnInit false and SaveOnConfigSet false, opening the legacy file and
                // reading it through Bind do not write to it.
                LegacyFiles[guid] = file = File.Exists(path) ? new ConfigFile(path, false) { SaveOnConfigSet = false } : null;
            }
            // Bind returns the stored legacy value when the key exists, otherwise the fallback.
            return file != null ? file.Bind(section, key, fallback).Value : fallback;
        }
        public static ConfigEntry<T> BindLegacy<T>(ConfigFile config, string guid, string section, string key, T fallback, string description)
            => config.Bind(section, key, LegacyValue(guid, section, key, fallback), description);
        /// <summary>
        /// The new entry lives under a prefixed section, while the legacy lookup uses the bare
        /// section name and the same key in one fixed legacy file.
        /// </summary>
        public static ConfigEntry<T> BindDefense<T>(ConfigFile config, string section, string key, T fallback, ConfigDescription description)
            => config.Bind("Balance - Defense / 防御 - " + section, key, LegacyValue("com.myself.globalsignaltower", section, key, fallback), description);
        public static ConfigEntry<T> BindDefense<T>(ConfigFile config, string section, string key, T fallback, string description)
            => BindDefense(config, section, key, fallback, new ConfigDescription(description));
    }
}
