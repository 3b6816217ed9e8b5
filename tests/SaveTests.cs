/*
 * Drives the save-import path. SaveEditLoad generates a galaxy, writes it to save.json, hands the
 * parsed JSON to the test for editing, then loads the edited file back. The tests then check the
 * log lines and the loaded data. Removing the sun marker triggers the sun upgrade. MakeLegacy
 * removes every Placeholder theme so the save reads as legacy, which switches on vein-table repair
 * and game-style naming. The last two tests call LegacyVeins.Repair and RuntimeVeins.RepairPool
 * directly on hand-built data, where each expected number can be traced.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using BetterSolarSystem;
using GalacticScale;
using Xunit;

public class SaveTests
{
    /// <summary>Generates a small managed galaxy, saves it, lets the test edit the save, then loads it.</summary>
    static GameData SaveEditLoad(Loaded game, Action<JsonNode> edit)
    {
        Host.Save(game.Dir, Host.NewGame(1234, 8, 2));
        var path = Path.Combine(game.Dir, "save.json");
        var save = JsonNode.Parse(File.ReadAllText(path));
        edit(save);
        File.WriteAllText(path, save.ToJsonString());
        return Host.Load(game.Dir);
    }

    static JsonNode Body(JsonNode save, string name)
    {
        // The search is depth-first through each body's Moons and returns the first body whose
        // Name matches, or null.
        JsonNode Find(JsonArray bodies) => bodies.Select(b => (string)b["Name"] == name ? b : Find(b["Moons"].AsArray())).FirstOrDefault(b => b != null);
        // Stars and their planets are searched in order. First throws if no star contains the
        // name, so a misspelt body fails the test at once.
        return save["galacticScale"]["stars"].AsArray().Select(s => Find(s["Planets"].AsArray())).First(b => b != null);
    }

    static void MakeLegacy(JsonNode save)
    {
        var library = save["galacticScale"]["themeLibrary"].AsObject();
        // The keys are copied with ToList first, so the removals don't modify the object that is
        // being enumerated.
        foreach (var marker in library.Where(t => (string)t.Value["ThemeType"] == "Placeholder").Select(t => t.Key).ToList()) library.Remove(marker);
    }

    [Fact]
    public void ImportUpgradesTheSunOfAnOldManagedSave()
    {
        using var game = new Loaded();
        SaveEditLoad(game, save =>
        {
            // Without the marker and with a radius of 2, the save looks like an older managed
            // save. The import then sets radius 6 and physicsRadius 7200 and puts the marker back.
            save["galacticScale"]["themeLibrary"].AsObject().Remove(BalancedGeneration.SunMarker);
            save["galacticScale"]["stars"][0]["radius"] = 2;
        });
        Assert.Contains("[UPGRADE] Sun radius=6, physicsRadius=7200; planetary orbits preserved.", game.Output);
        Assert.Equal((6f, 7200f), (GSSettings.BirthStar.radius, GSSettings.BirthStar.physicsRadius));
        Assert.True(GSSettings.ThemeLibrary.ContainsKey(BalancedGeneration.SunMarker));
    }

    [Fact]
    public void ImportRepairsTheVeinTablesOfALegacySaveOnce()
    {
        using var game = new Loaded();
        SaveEditLoad(game, save =>
        {
            MakeLegacy(save);
            // Each vein type's list is doubled with deep clones, so this body has tables that
            // differ from its theme's table.
            foreach (var type in Body(save, "水星")["veinSettings"]["VeinTypes"].AsArray()) type["veins"] = new JsonArray(type["veins"].AsArray().Concat(type["veins"].AsArray()).Select(v => v.DeepClone()).ToArray());
        });
        Assert.Matches(@"\[LEGACY\] One-time repair: [1-9]\d* tables; saved geometry preserved\.", game.Output);
        // Mercury (radius 200) gets its theme's table back: Barren has three iron groups of 10.
        var mercury = GSSettings.BirthStar.Planets[0];
        Assert.Equal(new[] { (10, 1f), (10, 1f), (10, 1f) }, mercury.veinSettings.VeinTypes.Single(t => t.type == EVeinType.Iron).veins.Select(v => (v.count, v.richness)));
        // A second call finds nothing to repair, which shows the repair happens only once.
        Assert.Equal(0, LegacyVeins.Repair());
    }

    [Fact]
    public void WithSanitizeOffOnlyTheSunUpgradeRuns()
    {
        using var game = new Loaded(("elvilix.BetterSolarSystem.cfg", "[4 - Legacy saves / 旧存档修复]\nSanitize on load / 读档时修复 = false\n"));
        SaveEditLoad(game, save =>
        {
            save["galacticScale"]["themeLibrary"].AsObject().Remove(BalancedGeneration.SunMarker);
            // A spring of 500000 would be repaired if sanitizing were on, as the oil test shows.
            // With it off, no [OIL] line may appear.
            save["game"]["factories"][0]["veinPool"].AsArray().First(v => (string)v["type"] == "Oil")["amount"] = 500000;
        });
        Assert.Contains("[UPGRADE]", game.Output);
        Assert.DoesNotContain("[OIL]", game.Output);
        // The same Loaded is reused, so Output builds up across both loads and the check covers
        // each of them.
        SaveEditLoad(game, MakeLegacy);
        Assert.DoesNotContain("[LEGACY]", game.Output);
    }

    [Fact]
    public void GameImportRestoresStandardNamesAndRepairsExcessiveOil()
    {
        using var game = new Loaded();
        int id = 0, planetId = 0;
        long groupBefore = 0;
        var data = SaveEditLoad(game, save =>
        {
            Body(save, "木卫一")["Name"] = "木卫一 · 烬火之诗";
            var factory = save["game"]["factories"][0];
            var vein = factory["veinPool"].AsArray().First(v => (string)v["type"] == "Oil");
            (id, planetId, groupBefore) = ((int)vein["id"], (int)factory["planetId"], (long)factory["veinGroups"][(int)vein["groupIndex"]]["amount"]);
            vein["amount"] = 500000;
        });
        Assert.Contains("木卫一", data.galaxy.stars[0].planets.Select(p => p.name));
        Assert.Contains("[OIL] Repaired 1 excessive saved springs; deposits, buildings and miners preserved.", game.Output);
        var planet = data.galaxy.PlanetById(planetId);
        var repaired = planet.data.veinPool[id];
        // The repaired amount is recomputed from the planet seed and groupIndex - 1.
        Assert.Equal(BalancedGeneration.OilAmount(planet.seed, repaired.groupIndex - 1, VeinData.oilSpeedMultiplier), repaired.amount);
        // The group's total moves by the change from 500000 to the repaired amount, e.g.
        // groupBefore + 30000 - 500000 if the spring becomes 30000.
        Assert.Equal(groupBefore + repaired.amount - 500000, planet.veinGroups[repaired.groupIndex].amount);
    }

    [Fact]
    public void RenamingKeepsTheRestoredNameInAManagedGalaxyAndTheGamesNameOtherwise()
    {
        using var game = new Loaded();
        var io = SaveEditLoad(game, save => Body(save, "木卫一")["Name"] = "木卫一 · 烬火之诗").galaxy.stars[0].planets.Single(p => p.name == "木卫一");
        io.galaxy.astroNameChanges.Clear();
        io.name = "Renamed";
        // In a managed galaxy, regenerating the name brings back the restored name instead of
        // "Renamed" and records this body's astroId once.
        io.RegenerateName(true);
        Assert.Equal("木卫一", io.name);
        Assert.Equal(new[] { io.astroId }, io.galaxy.astroNameChanges);
        io.overrideName = "Mine";
        // An overrideName doesn't change the restored name, and no second change is recorded.
        io.RegenerateName(true);
        Assert.Equal(("木卫一", 1), (io.name, io.galaxy.astroNameChanges.Count));
        var legacy = SaveEditLoad(game, MakeLegacy).galaxy.stars[0].planets[0];
        // In a legacy galaxy the game's own naming applies, which is the star name followed by "
        // 1".
        Assert.Equal(legacy.star.name + " 1", legacy.name);
    }

    [Fact]
    public void LegacyRepairSplitsThemeVeinsIntoCopiesThatKeepTheirNodesAndRichness()
    {
        // The settings are built from scratch here. The Gobi theme is replaced with one table per
        // type: iron 10 nodes at richness 1, oil 1 at 0.7, and fractal at -1.
        GSSettings.Reset(1);
        var theme = GSSettings.ThemeLibrary["Gobi"].VeinSettings.VeinTypes;
        theme.Clear();
        theme.Add(new GSVeinType(EVeinType.Iron) { veins = { new GSVein(10, 1) } });
        theme.Add(new GSVeinType(EVeinType.Oil) { veins = { new GSVein(1, .7f) } });
        theme.Add(new GSVeinType(EVeinType.Fractal) { veins = { new GSVein(-1, 1) } });
        GSPlanet Planet(string name, int radius) => new GSPlanet(name, "Gobi", radius, 1, 0, 1, 0, 0, 600, 0) { veinSettings = new GSVeinSettings { VeinTypes = {
            new GSVeinType(EVeinType.Iron) { veins = { new GSVein(1, 1) } }, new GSVeinType(EVeinType.Oil) { veins = { new GSVein(1, 1) } },
            new GSVeinType(EVeinType.Fractal) { rare = true, veins = { new GSVein(1, 1) } }, new GSVeinType(EVeinType.Bamboo) { veins = { new GSVein(2, 1), new GSVein(3, 1), new GSVein(2, 1), new GSVein(3, 1) } } } } };
        GSSettings.Stars.Add(new GSStar { Name = "S", Planets = new GSPlanets { Planet("Big", 600) } });
        // Four tables come back repaired from the planet's four vein types.
        Assert.Equal(4, LegacyVeins.Repair(200, 1, false));
        var types = GSSettings.Stars[0].Planets[0].veinSettings.VeinTypes.ToDictionary(t => t.type, t => t.veins.Select(v => (v.count, v.richness)).ToArray());
        // The theme's 10 iron nodes are split into three copies of 4, 3 and 3. Each copy's
        // richness is 10 divided by its count (10/4 = 2.5, 10/3), so the count times richness
        // always comes to 10.
        Assert.Equal(new[] { (4, 2.5f), (3, 10f / 3), (3, 10f / 3) }, types[EVeinType.Iron]);
        Assert.Equal(new[] { (1, .7f), (1, .7f), (1, .7f) }, types[EVeinType.Oil]);
        Assert.Equal(new[] { (12, 1f) }, types[EVeinType.Fractal]);
        // Bamboo has no theme entry. Its repeated pair is dropped and the first (2, 1), (3, 1) are
        // kept.
        Assert.Equal(new[] { (2, 1f), (3, 1f) }, types[EVeinType.Bamboo]);
        Assert.Equal(0, LegacyVeins.Repair());
    }

    [Fact]
    public void RepairPoolFixesOnlyLiveOilVeinsOfOilGroups()
    {
        VeinData Oil(int id, short group) => new VeinData { id = id, type = EVeinType.Oil, amount = 300000, groupIndex = group };
        // The pool holds an id-0 oil vein, a second id 0 at index 2, an iron vein, an oil vein in
        // the iron group, and an oil vein at index 5, which is past the count of 5.
        var pool = new[] { Oil(0, 1), Oil(1, 1), Oil(0, 1), new VeinData { id = 3, type = EVeinType.Iron, amount = 300000, groupIndex = 2 }, Oil(4, 2), Oil(5, 1) };
        var groups = new[] { default, new VeinGroup { type = EVeinType.Oil, amount = 600000 }, new VeinGroup { type = EVeinType.Iron, amount = 600000 } };
        // Only index 1 is repaired. With seed 42 and groupIndex 1, its new amount is OilAmount(42,
        // 0, ...).
        Assert.Equal(1, RuntimeVeins.RepairPool(pool, 5, groups, 42));
        int corrected = BalancedGeneration.OilAmount(42, 0, VeinData.oilSpeedMultiplier);
        Assert.Equal(new[] { 300000, corrected, 300000, 300000, 300000, 300000 }, pool.Select(v => v.amount));
        // Group 1 moves from 600000 by the difference, and the iron group is left alone.
        Assert.Equal((600000L - 300000 + corrected, 600000L), (groups[1].amount, groups[2].amount));
    }
}
