/*
 * Acts as the BepInEx entry point: it binds settings, installs Harmony hooks on GalacticScale
 * generation, vein placement, save import and planet naming, and starts travel and defense
 * balance. Patches holds the static hooks; most of them defer to BalancedGeneration and act only
 * when it reports the galaxy as managed. Travel and defense each get their own Harmony id, so a
 * failure in either one unpatches only that id and leaves generation hooks active. OnDestroy
 * removes all three and shuts defense down.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BetterSolarSystem.Balance;
using GalacticScale;
using GalacticScale.Generators;
using HarmonyLib;
using UnityEngine;
using static BetterSolarSystem.Patches;

namespace BetterSolarSystem
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInIncompatibility("elvilix.GS2Tweaks")]
    [BepInIncompatibility("com.myself.globalsignaltower")]
    [BepInDependency("dsp.galactic-scale.2")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "elvilix.BetterSolarSystem", PluginName = "BetterSolarSystem", PluginVersion = "3.3.0";
        /// <summary>
        /// Three Harmony instances let travel and defense patches be dropped independently of the
        /// generation hooks.
        /// </summary>
        internal static ManualLogSource Log; Harmony harmony, travelHarmony, defenseHarmony;
        internal static ConfigEntry<float> VeinBaseRadius, VeinExponent;
        internal static ConfigEntry<bool> ScaleRareVeins, SanitizeLegacySaves;
        void Awake()
        {
            Log = Logger;
            // The preset is bound first so that later setup and the closing log line see the
            // configured value instead of the Custom fallback.
            BalancePresets.Configure(Config);
            // These four defaults are seeded from an older plugin's config file, and the settings
            // only drive legacy save repair.
            VeinBaseRadius = ConfigMigration.BindLegacy(Config, "elvilix.GS2Tweaks", "1 - Vein clusters / 矿团", "Base radius / 基准半径", 200f, "Legacy save repair only. New generation uses the balanced contract.");
            VeinExponent = ConfigMigration.BindLegacy(Config, "elvilix.GS2Tweaks", "1 - Vein clusters / 矿团", "Exponent / 指数", 1f, "Legacy save repair only.");
            ScaleRareVeins = ConfigMigration.BindLegacy(Config, "elvilix.GS2Tweaks", "1 - Vein clusters / 矿团", "Scale rare veins / 稀有矿也缩放", false, "Legacy save repair only.");
            SanitizeLegacySaves = ConfigMigration.BindLegacy(Config, "elvilix.GS2Tweaks", "4 - Legacy saves / 旧存档修复", "Sanitize on load / 读档时修复", true, "Repair historical vein tables; never alter saved geometry.");
            harmony = new Harmony(PluginGuid);
            Patch(typeof(GameData), "Import", null, nameof(GameImportPostfix));
            Patch(typeof(PlanetData), nameof(PlanetData.RegenerateName), nameof(PlanetNamePrefix));
            Patch(typeof(GS2Generator2), nameof(GS2Generator2.Generate), nameof(GeneratePrefix), nameof(GeneratePostfix));
            // GenerateStars is patched directly because it needs a transpiler; both generators get
            // the star-name transpiler, but only GS2Generator2 gets StarsPostfix.
            harmony.Patch(AccessTools.Method(typeof(GS2Generator2), "GenerateStars"), null, new HarmonyMethod(typeof(Patches), nameof(Patches.StarsPostfix)), new HarmonyMethod(typeof(RuntimeCompatibility), nameof(RuntimeCompatibility.RepairStarNameCall)));
            harmony.Patch(AccessTools.Method(typeof(GS2Generator3), "GenerateStars"), null, null, new HarmonyMethod(typeof(RuntimeCompatibility), nameof(RuntimeCompatibility.RepairStarNameCall)));
            Patch(typeof(GS2Generator2), "GeneratePlanetsForStar", nameof(SystemPrefix));
            Patch(typeof(GS2Generator2), nameof(GS2Generator2.NamePlanets), nameof(NamePrefix));
            Patch(typeof(VeinAlgorithms), nameof(VeinAlgorithms.AddSpecialVeins), nameof(SpecialVeinsPrefix));
            Patch(typeof(GS2), nameof(GS2.Import), null, nameof(ImportPostfix));
            Patch(typeof(VeinAlgorithms), nameof(VeinAlgorithms.GenerateVeinsGS2), null, nameof(VeinGenPostfix));
            Patch(typeof(VeinAlgorithms), nameof(VeinAlgorithms.AddVeinToPlanet), nameof(VeinAmountPrefix));
            SurfaceGeneration.Apply(harmony);
            RuntimeBalance.Configure(Config);
            // On failure, only this instance is unpatched, and galaxy generation keeps running.
            try { travelHarmony = new Harmony(PluginGuid + ".Balance.Travel"); RuntimeBalance.Apply(travelHarmony); }
            catch (Exception e) { travelHarmony?.UnpatchSelf(); travelHarmony = null; Log.LogError("Travel balance failed; galaxy generation remains active. " + e); }
            // Defense also gets Shutdown on failure, because setup may have begun before the
            // exception.
            try { defenseHarmony = new Harmony(PluginGuid + ".Balance.Defense"); DefenseBalance.Initialize(Config, defenseHarmony); }
            catch (Exception e) { defenseHarmony?.UnpatchSelf(); defenseHarmony = null; DefenseBalance.Shutdown(); Log.LogError("Defense balance failed; galaxy generation remains active. " + e); }
            Log.LogInfo($"{PluginName} {PluginVersion} enabled; balance preset={BalancePresets.Current}, defense={DefenseBalance.Enabled}.");
        }
        void Patch(Type type, string name, string prefix = null, string postfix = null)
        {
            // A missing target throws, which stops Awake rather than silently skipping a hook.
            var method = AccessTools.Method(type, name) ?? throw new MissingMethodException(type.FullName, name);
            harmony.Patch(method, prefix == null ? null : new HarmonyMethod(typeof(Patches), prefix), postfix == null ? null : new HarmonyMethod(typeof(Patches), postfix));
        }
        /// <summary>
        /// DefenseBalance.Tick runs once per frame.
        /// </summary>
        void Update() => DefenseBalance.Tick();
        void OnDestroy() { harmony?.UnpatchSelf(); travelHarmony?.UnpatchSelf(); defenseHarmony?.UnpatchSelf(); DefenseBalance.Shutdown(); }
    }
    static class Patches
    {
        /// <summary>
        /// The triple-underscore parameter is Harmony's injection of the generator's private field;
        /// clearing it stops orbits from an earlier generation leaking into this one.
        /// </summary>
        internal static void GeneratePrefix(GS2Generator2 __instance, int starCount,
            System.Collections.Generic.Dictionary<GSStar, System.Collections.Generic.List<GS2Generator2.Orbit>> ___starOrbits)
        { ___starOrbits.Clear(); BalancedGeneration.Configure(__instance, starCount); }

        internal static void StarsPostfix(GSStar ___birthStar) => BalancedGeneration.PrepareStars(___birthStar);

        /// <summary>
        /// Returning false skips the original GeneratePlanetsForStar when BuildSystem has built the
        /// star, and the ref parameter lets BuildSystem set the generator's birth planet.
        /// </summary>
        internal static bool SystemPrefix(GSStar star, GSStar ___birthStar, ref GSPlanet ___birthPlanet,
            System.Collections.Generic.Dictionary<GSStar, System.Collections.Generic.List<GS2Generator2.Orbit>> ___starOrbits)
            => !BalancedGeneration.BuildSystem(star, star == ___birthStar, ref ___birthPlanet, ___starOrbits);
        /// <summary>
        /// Stars flagged balancedBuilt in genData skip the stock naming.
        /// </summary>
        internal static bool NamePrefix(GSStar star) => !star.genData.Get("balancedBuilt").Bool();
        /// <summary>
        /// Managed galaxies skip the stock special veins entirely.
        /// </summary>
        internal static bool SpecialVeinsPrefix() => !BalancedGeneration.IsManagedGalaxy;

        internal static void GeneratePostfix()
        {
            BalancedGeneration.Finish();
            Plugin.Log.LogInfo($"[BALANCED] Validated seed={GSSettings.Seed} stars={GSSettings.StarCount} bodies={GSSettings.PlanetCount} birth={GSSettings.BirthPlanetName}");
        }

        /// <summary>
        /// Logs diagnostics only: the node-count range of non-oil groups with a positive count, and
        /// the highest oil output per second. When there are no such groups, the range is reported
        /// as 0-0.
        /// </summary>
        internal static void VeinGenPostfix(GSPlanet gsPlanet)
        {
            var raw = gsPlanet?.planetData?.data;
            int maxSolid = 0, minSolid = int.MaxValue;
            double maxOil = 0;
            if (gsPlanet?.planetData?.veinGroups != null)
            {
                foreach (var group in gsPlanet.planetData.veinGroups)
                    if (group.type != EVeinType.Oil && group.count > 0)
                    { minSolid = Math.Min(minSolid, group.count); maxSolid = Math.Max(maxSolid, group.count); }
            }
            if (raw?.veinPool != null)
                for (int i = 1; i < Math.Min(raw.veinCursor, raw.veinPool.Length); i++)
                    if (raw.veinPool[i].id == i && raw.veinPool[i].type == EVeinType.Oil)
                        maxOil = Math.Max(maxOil, (double)raw.veinPool[i].amount * VeinData.oilSpeedMultiplier);
            Plugin.Log.LogInfo($"[VEIN] DONE '{gsPlanet?.Name}' veinCursor={raw?.veinCursor ?? -1} poolLen={raw?.veinPool?.Length ?? -1} solidGroupNodes={(maxSolid == 0 ? 0 : minSolid)}-{maxSolid} maxOilPerSec={maxOil.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}");
        }

        internal static void ImportPostfix(bool __result)
        {
            // This acts only after a successful import of GalacticScale settings, outside the
            // save/load window and not in vanilla mode.
            if (!__result || GS2.SaveOrLoadWindowOpen || !GSSettings.Instance.imported || GS2.Vanilla) return;
            // The sun upgrade runs whether or not sanitizing is enabled; only the vein repair
            // below depends on it.
            if (BalancedGeneration.UpgradeSun()) Plugin.Log.LogInfo("[UPGRADE] Sun radius=6, physicsRadius=7200; planetary orbits preserved.");
            if (!Plugin.SanitizeLegacySaves.Value) return;
            int repaired = LegacyVeins.Repair(Plugin.VeinBaseRadius.Value, Plugin.VeinExponent.Value, Plugin.ScaleRareVeins.Value);
            if (repaired > 0) Plugin.Log.LogInfo($"[LEGACY] One-time repair: {repaired} tables; saved geometry preserved.");
        }
        internal static void VeinAmountPrefix(ref int amount, EVeinType veinType, short groupIndex, PlanetData planet)
        {
            // In managed galaxies, each oil amount is recomputed from the planet seed and group
            // index; other vein types keep the caller's amount.
            if (veinType == EVeinType.Oil && BalancedGeneration.IsManagedGalaxy)
                amount = BalancedGeneration.OilAmount(planet.seed, groupIndex, VeinData.oilSpeedMultiplier);
        }

        internal static void GameImportPostfix(GameData __instance)
        {
            if (!BalancedGeneration.IsManagedGalaxy) return;
            // Each loaded planet's name is restored from its GalacticScale counterpart; null
            // stars, planets or lists are skipped.
            if (__instance.galaxy?.stars != null) foreach (var star in __instance.galaxy.stars)
                if (star?.planets != null) foreach (var planet in star.planets)
                    if (planet != null) RuntimeNames.Restore(planet, GS2.GetGSPlanet(planet)?.Name);
            if (!Plugin.SanitizeLegacySaves.Value) return;
            int repaired = RuntimeVeins.RepairLoadedOil(__instance);
            if (repaired > 0) Plugin.Log.LogInfo($"[OIL] Repaired {repaired} excessive saved springs; deposits, buildings and miners preserved.");
        }

        internal static bool PlanetNamePrefix(PlanetData __instance, bool notifychange)
        {
            // Returning true runs the stock RegenerateName when the galaxy is unmanaged or no name
            // could be restored.
            if (!BalancedGeneration.IsManagedGalaxy || !RuntimeNames.Restore(__instance, GS2.GetGSPlanet(__instance)?.Name)) return true;
            // A change notice is sent only when requested and when no override name is set, and
            // returning false then skips the stock method.
            if (notifychange && string.IsNullOrEmpty(__instance.overrideName))
                __instance.galaxy?.NotifyAstroNameChange(__instance.astroId);
            return false;
        }
    }
}
