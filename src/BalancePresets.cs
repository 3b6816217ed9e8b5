/*
 * Picks a balance preset from the BepInEx config and maps each tunable value either to the
 * caller's own setting (under Custom) or to fixed preset numbers. Configure must run before the
 * accessors are trusted: until it binds the entry, Current reads Custom, so every accessor just
 * returns its argument. The default preset depends on what already exists: older settings in the
 * file, or a known legacy config file, default to Custom, and fresh installs default to
 * Recommended.
 */
using BepInEx.Configuration;
using System.IO;
using BepInEx;

namespace BetterSolarSystem
{
    public static class BalancePresets
    {
        static ConfigEntry<BalancePreset> selection;
        /// <summary>
        /// Null-conditional fallback keeps reads before Configure from throwing and makes them
        /// behave as Custom.
        /// </summary>
        public static BalancePreset Current => selection?.Value ?? BalancePreset.Custom;
        public static void Configure(ConfigFile config)
        {
            // The raw text is read before Bind because the default chosen here only applies when
            // the key is not yet in the file; marker text from older settings or a legacy file
            // keeps existing users on Custom.
            string text = File.Exists(config.ConfigFilePath) ? File.ReadAllText(config.ConfigFilePath) : "";
            bool legacy = text.Contains("Balance - Modules") || text.Contains("全局范围倍率") ||
                File.Exists(Path.Combine(Paths.ConfigPath, "com.myself.globalsignaltower.cfg"));
            selection = config.Bind("Balance / 平衡", "Preset / 预设", legacy ? BalancePreset.Custom : BalancePreset.Recommended,
                "GalaxyOnly: generation only. Recommended: 1.5x ground range, 4x space range and travel adjustments. " +
                "EnhancedDefense: wider signal coverage. Custom: use the individual settings below. Restart after changing. / " +
                "GalaxyOnly 只调星系；Recommended 对地 1.5 倍、对空 4 倍并调整航行；EnhancedDefense 扩大信号覆盖；Custom 使用下面的独立设置。修改后重启。已有配置默认 Custom。");
        }
        /// <summary>
        /// GalaxyOnly gives false, Recommended and EnhancedDefense give true, and Custom passes the
        /// argument through; TravelEnabled below follows the same rule.
        /// </summary>
        public static bool DefenseEnabled(bool custom) => Current == BalancePreset.Custom ? custom : Current != BalancePreset.GalaxyOnly;
        public static bool TravelEnabled(bool custom) => Current == BalancePreset.Custom ? custom : Current != BalancePreset.GalaxyOnly;
        /// <summary>
        /// Only Custom can turn global signals on; every fixed preset yields false whatever is
        /// passed.
        /// </summary>
        public static bool GlobalSignals(bool custom) => Current == BalancePreset.Custom && custom;
        public static float Ground(float custom) => Current == BalancePreset.Custom ? custom : Current == BalancePreset.GalaxyOnly ? 1f : 1.5f;
        public static float Space(float custom) => Current == BalancePreset.Custom ? custom : Current == BalancePreset.GalaxyOnly ? 1f : 4f;
        /// <summary>
        /// For example, GalaxyOnly gives 1, EnhancedDefense gives 2 and Recommended gives 1.25.
        /// </summary>
        public static float Signal(float custom) => Current == BalancePreset.Custom ? custom : Current == BalancePreset.GalaxyOnly ? 1f : Current == BalancePreset.EnhancedDefense ? 2f : 1.25f;
        /// <summary>
        /// Every non-Custom preset, GalaxyOnly included, gets 110.
        /// </summary>
        public static float Station(float custom) => Current == BalancePreset.Custom ? custom : 110f;
        /// <summary>
        /// The caller supplies the recommended number, which both Recommended and EnhancedDefense
        /// use.
        /// </summary>
        public static float Travel(float custom, float recommended) => Current == BalancePreset.Custom ? custom : Current == BalancePreset.GalaxyOnly ? 1f : recommended;
    }
}
