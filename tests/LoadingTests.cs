/*
 * Loads the plug-in through Loaded and checks what startup leaves behind: the log line, the
 * Harmony patches, the config file and the chosen balance preset. Every test seeds config text
 * before the load, so each one acts as a fresh install with those files already present.
 * PatchedMethods counts patched methods that list any of the three owner IDs, so the first test
 * can show the count going from 30 to zero once Dispose has called OnDestroy. The theory reads
 * each BalancePresets accessor under the four presets, and the last test checks that values from
 * older add-on files are taken in as defaults.
 */
using System.IO;
using System.Linq;
using BetterSolarSystem;
using HarmonyLib;
using Xunit;

public class LoadingTests
{
    static readonly string[] Owners = { Plugin.PluginGuid, Plugin.PluginGuid + ".Balance.Travel", Plugin.PluginGuid + ".Balance.Defense" };
    /// <summary>
    /// A method patched by two of these owners is still counted once, because Count tests each
    /// method against Any owner.
    /// </summary>
    static int PatchedMethods() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Any(Owners.Contains));

    [Fact]
    public void AwakeInstallsEveryPatchAndWritesTheConfigOnDestroyRemovesThem()
    {
        // A try/finally is used instead of using because the patch count has to be read again
        // after Dispose, below.
        var game = new Loaded();
        try
        {
            Assert.Contains("[Info   :BetterSolarSystem] BetterSolarSystem 3.3.0 enabled; balance preset=Recommended, defense=True.", game.Output);
            Assert.DoesNotContain("[Error", game.Output);
            // 12 generation and save patches, 6 travel and 12 defence methods.
            Assert.Equal(30, PatchedMethods());
            var config = File.ReadAllText(Path.Combine(game.ConfigDir, "elvilix.BetterSolarSystem.cfg"));
            Assert.Contains("## Repair historical vein tables; never alter saved geometry.\n# Setting type: Boolean\n# Default value: True\nSanitize on load / 读档时修复 = True", config);
            Assert.Contains("# Default value: 1.5\n全局范围倍率(其他炮塔/信号塔) = 1.5", config);
            Assert.Contains("Carrier cargo multiplier / 补给容量倍率 = 2", config);
        }
        finally { game.Dispose(); }
        // Dispose has run OnDestroy on every loaded plug-in, so no method may still carry a patch
        // from any of the three owners.
        Assert.Equal(0, PatchedMethods());
    }

    [Fact]
    public void PresetDefaultsToRecommendedOnAFreshInstallAndToCustomWhereOlderAddOnsLeftATrace()
    {
        using (new Loaded()) Assert.Equal(BalancePreset.Recommended, BalancePresets.Current);
        using (new Loaded(("elvilix.BetterSolarSystem.cfg", "[Balance - Modules / 平衡模块]\nDefense / 防御增强 = true\n"))) Assert.Equal(BalancePreset.Custom, BalancePresets.Current);
        using (new Loaded(("elvilix.BetterSolarSystem.cfg", "[1. 范围增强]\n全局范围倍率 = 2\n"))) Assert.Equal(BalancePreset.Custom, BalancePresets.Current);
        // An empty legacy file is enough to select Custom, so it is the file's presence that
        // counts, not its content.
        using (new Loaded(("com.myself.globalsignaltower.cfg", ""))) Assert.Equal(BalancePreset.Custom, BalancePresets.Current);
    }

    [Theory]
    [InlineData("Custom", 3f, 3f, 3f, 300f, 3f, true, false)]
    [InlineData("GalaxyOnly", 1f, 1f, 1f, 110f, 1f, false, false)]
    [InlineData("Recommended", 1.5f, 4f, 1.25f, 110f, 2f, false, true)]
    [InlineData("EnhancedDefense", 1.5f, 4f, 2f, 110f, 2f, false, true)]
    public void EachAccessorFollowsThePreset(string preset, float ground, float space, float signal, float station, float travel, bool signals, bool defense)
    {
        using var game = new Loaded(Loaded.Preset(preset));
        // Each accessor gets a raw value. Under Custom it returns that value unchanged (3, 3, 3,
        // 300, and 3 from Travel(3, 2)). The other presets return fixed numbers instead; for
        // example, GalaxyOnly gives 1 for ground and 110 for station.
        Assert.Equal((ground, space, signal, station, travel), (BalancePresets.Ground(3), BalancePresets.Space(3), BalancePresets.Signal(3), BalancePresets.Station(300), BalancePresets.Travel(3, 2)));
        Assert.Equal(signals, BalancePresets.GlobalSignals(true));
        // The argument is true only for Custom, so Custom's expected result is the argument
        // itself. Every other preset decides on its own.
        Assert.Equal(defense || preset == "Custom", BalancePresets.DefenseEnabled(preset == "Custom"));
        // Custom gets false back, the value it passed in. Recommended and EnhancedDefense turn
        // travel on regardless.
        Assert.Equal(defense, BalancePresets.TravelEnabled(false));
    }

    [Fact]
    public void LegacyValuesBecomeTheDefaultsAndLegacyFilesAreNeverWritten()
    {
        const string signalTower = "[1. 范围增强]\n全局范围倍率(其他炮塔/信号塔) = 2\n";
        const string tweaks = "[1 - Vein clusters / 矿团]\nBase radius / 基准半径 = 320\nExponent / 指数 = 1.5\n";
        using var game = new Loaded(("com.myself.globalsignaltower.cfg", signalTower), ("elvilix.GS2Tweaks.cfg", tweaks));
        Assert.Equal(BalancePreset.Custom, BalancePresets.Current);
        // The two values from the GS2Tweaks file become the current values of the vein settings.
        Assert.Equal((320f, 1.5f), (Plugin.VeinBaseRadius.Value, Plugin.VeinExponent.Value));
        var config = File.ReadAllText(Path.Combine(game.ConfigDir, "elvilix.BetterSolarSystem.cfg"));
        Assert.Contains("# Default value: 2\n全局范围倍率(其他炮塔/信号塔) = 2", config);
        // Under Custom the space and signal entries start from the migrated ground value.
        Assert.Contains("Space range multiplier / 对空射程倍率 = 2", config);
        Assert.Contains("Signal radius multiplier / 信号覆盖倍率 = 2", config);
        // Both legacy files must still match their seeded text exactly after the load.
        Assert.Equal(signalTower, File.ReadAllText(Path.Combine(game.ConfigDir, "com.myself.globalsignaltower.cfg")));
        Assert.Equal(tweaks, File.ReadAllText(Path.Combine(game.ConfigDir, "elvilix.GS2Tweaks.cfg")));
    }
}
