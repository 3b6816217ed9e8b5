// The host's part, as BepInEx, Unity and the game would play it: loads the plug-in, then fires
// the game's events for one command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using BepInEx;
using GalacticScale;
using GalacticScale.Generators;
using UnityEngine;

public static class Host
{
    static readonly JsonSerializerOptions Indented = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Creates each [BepInPlugin] class with its config in DIR/BepInEx/config and calls its Awake.</summary>
    public static List<BaseUnityPlugin> LoadPlugins(string dir)
    {
        // This must be set before any plug-in is created, because the BaseUnityPlugin constructor
        // builds its .cfg path from Paths.ConfigPath. A plug-in with GUID g therefore uses
        // DIR/BepInEx/config/g.cfg.
        Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
        // Each type in the plug-in's assembly that carries [BepInPlugin] is built through its
        // parameterless constructor and cast to BaseUnityPlugin. Program passes the first one in
        // this list to RunDefense.
        var plugins = typeof(BetterSolarSystem.Plugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttribute<BepInPlugin>() != null).Select(t => (BaseUnityPlugin)Activator.CreateInstance(t)).ToList();
        // Awake runs only after every plug-in has been created.
        foreach (var plugin in plugins) Call(plugin, "Awake");
        return plugins;
    }

    /// <summary>Calls a Unity message method (Awake, Update, OnDestroy) as Unity does, by reflection.</summary>
    public static void Call(BaseUnityPlugin plugin, string message)
        => plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);

    /// <summary>Galactic Scale generates a galaxy, the game creates it and generates every planet's veins.</summary>
    public static GameData NewGame(int seed, int stars, int generator)
    {
        // Replaces GSSettings.Instance with one holding this seed and the default theme library.
        // The generators read both, so this call must come first.
        GSSettings.Reset(seed);
        // Any number other than 3, not only 2, selects generator 2.
        if (generator == 3) new GS2Generator3().Generate(stars);
        else new GS2Generator2().Generate(stars);
        // CreateGalaxy sets each body's planetData, which GenerateVeinsGS2 needs.
        var data = GameMain.data = new GameData { galaxy = GS2.CreateGalaxy() };
        foreach (var planet in data.galaxy.stars.SelectMany(s => s.planets))
        {
            // Decodes the planet id: 203 gives star index 1 and the third body, counted depth
            // first.
            var body = GS2.GetGSPlanet(planet);
            // GenerateVeinsGS2 also creates planet.data, which CreateGalaxy leaves unset. As a
            // result, only non-gas planets reach GetOrCreateFactory below.
            if (body.GsTheme.PlanetType != EPlanetType.Gas) VeinAlgorithms.GenerateVeinsGS2(body);
            if (planet.data != null) data.GetOrCreateFactory(planet);
        }
        return data;
    }

    public static void Save(string dir, GameData data)
    {
        // Both exports are parsed back into nodes, so the file nests them as JSON objects rather
        // than escaped strings. Load splits them apart by the same two keys.
        var save = new JsonObject { ["galacticScale"] = JsonNode.Parse(GS2.Export()), ["game"] = JsonNode.Parse(data.Export()) };
        File.WriteAllText(Path.Combine(dir, "save.json"), save.ToJsonString(Indented));
    }

    /// <summary>Loads DIR/save.json in the game's order: Galactic Scale's part, then the game's.</summary>
    public static GameData Load(string dir)
    {
        var save = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "save.json")));
        // When Import returns false, this throws before GameMain.data is replaced, and the game's
        // part is never read.
        if (!GS2.Import(save["galacticScale"].ToJsonString())) throw new InvalidDataException("Galactic Scale could not read the save.");
        var data = GameMain.data = new GameData();
        data.Import(save["game"].ToJsonString());
        return data;
    }

    public sealed class Travel
    {
        public float prototypeSpeed = 1500, unitSpeed, carrierLimit;
        /// <summary>
        /// Loaded is what the carrier holds; debited is the starting stock minus what the stock
        /// keeps. Comparing the two pairs shows whether the trip took exactly what it loaded.
        /// </summary>
        public int matterLoaded, energyLoaded, matterDebited, energyDebited;
        public float sailLife, solarSailLife;
    }

    /// <summary>One dark-fog fleet move, one relay carrier trip with a logistics order and one sail launch.</summary>
    public static Travel RunTravel()
    {
        var result = new Travel { solarSailLife = GameMain.history.solarSailLife };
        // One value, 1500, serves as march speed, top speed and acceleration, so unitSpeed can be
        // compared with a single figure.
        var prototype = new PrefabDesc { unitMarchMovementSpeed = result.prototypeSpeed, unitMaxMovementSpeed = result.prototypeSpeed, unitMaxMovementAcceleration = result.prototypeSpeed };
        var unit = new EnemyUnitComponent();
        unit.RunBehavior_Engage_Space(prototype, 1f);
        result.unitSpeed = unit.speed;
        // The order equals the stock that is set up below, so a full load would empty that stock.
        var relay = new DFRelayComponent { orderMatter = 100000, orderEnergy = 100000000 };
        relay.CarrierSailLogic(60f);
        relay.SetCarrierRealized();
        result.carrierLimit = relay.carrierSpeed;
        var source = new DFRelayStock { matter = 100000, energy = 100000000 };
        relay.LogicTickLogisticsOrders(source);
        (result.matterLoaded, result.energyLoaded) = (relay.carrierMatter, relay.carrierEnergy);
        (result.matterDebited, result.energyDebited) = (100000 - source.matter, 100000000 - source.energy);
        var swarm = new DysonSwarm();
        swarm.AddSolarSail(0);
        // sailExpiry[0] is read as the sail's expiry in ticks, and dividing by 60 turns ticks into
        // seconds: 5400 ticks give 90.
        result.sailLife = swarm.sailExpiry[0] / 60f;
        return result;
    }

    public sealed class Scenario
    {
        public float planetRadius = 200;
        public int ticks = 2;
        public List<Placed> turrets = new List<Placed>();
        /// <summary>
        /// Each array is a direction from the planet centre, and only its first three numbers are
        /// read.
        /// </summary>
        public List<float[]> signalTowers = new List<float[]>(), battleBases = new List<float[]>(), groundEnemies = new List<float[]>();
        public List<SpaceEnemy> spaceEnemies = new List<SpaceEnemy>();
        public List<Plant> plants = new List<Plant>();
        /// <summary>Setting changes made through the plug-in's Config after the game begins, as a settings window would.</summary>
        public List<Setting> settings = new List<Setting>();
    }
    /// <summary>Positions on the planet are directions from its centre, placed on the surface.</summary>
    public sealed class Placed { public string type; public float[] pos; }
    /// <summary>A space enemy near the planet or near star 1 or 2 (pos relative to it), from star hiveStar's hive (0: none).</summary>
    public sealed class SpaceEnemy { public bool nearPlanet; public int star = 1, hiveStar, removeAtTick; public float[] pos; }
    /// <summary>
    /// shape must match an EColliderShape name exactly, or Enum.Parse throws. height lifts the
    /// plant's position off the surface.
    /// </summary>
    public sealed class Plant { public string shape = "Sphere"; public float[] pos, size = { 0, 0, 0 }; public float radius = 2, height = 2; }
    /// <summary>
    /// A numeric value is bound as a float setting and anything else as a boolean, so GetBoolean
    /// throws when the value is a string.
    /// </summary>
    public sealed class Setting { public string section, key; public JsonElement value; }

    /// <summary>
    /// IncludeFields is needed because these types use public fields, which System.Text.Json skips
    /// by default. Name matching stays case-sensitive, so JSON keys must be spelt exactly like
    /// planetRadius.
    /// </summary>
    public static Scenario ParseScenario(string json) => JsonSerializer.Deserialize<Scenario>(json, new JsonSerializerOptions { IncludeFields = true });

    /// <summary>
    /// Game data finishes loading, one planet of star 1 is built from the scenario (star 2 lies 4 light
    /// years away; each star has a hive), a game begins, the settings change, and the ground combat
    /// system ticks.
    /// </summary>
    public static PlanetFactory RunDefense(BaseUnityPlugin plugin, Scenario scenario, Action<string> print)
    {
        // Ranges are printed here as a baseline, before any setting changes, and printed again
        // afterwards only if there were changes.
        VFPreload.InvokeOnLoadWorkEnded();
        PrintRanges(print);
        var galaxy = new GalaxyData();
        // x = 9,600,000 uses the same 2,400,000 units per light year that CreateGalaxy uses.
        galaxy.stars = new[] { new StarData { id = 1, name = "Home", galaxy = galaxy }, new StarData { id = 2, name = "Neighbour", galaxy = galaxy, uPosition = new VectorLF3(4 * 2400000.0, 0, 0) } };
        float radius = scenario.planetRadius;
        // Id 101 fits GetGSPlanet's scheme (star 1, first body), and 40000 equals orbit radius 1
        // at CreateGalaxy's scale.
        var planet = new PlanetData { id = 101, name = "Home 1", star = galaxy.stars[0], galaxy = galaxy, radius = radius, realRadius = radius,
            uPosition = new VectorLF3(40000, 0, 0), physics = new PlanetPhysics(), data = new PlanetRawData { radius = radius } };
        galaxy.stars[0].planets = new[] { planet };
        var sector = new SpaceSector { galaxy = galaxy };
        // Hive ids are 1000000 plus the star id, and space enemies name their hive with the same
        // formula.
        foreach (var star in galaxy.stars) sector.hives.Add(new EnemyDFHiveSystem { hiveAstroId = 1000000 + star.id, starData = star });
        var factory = (GameMain.data = new GameData { galaxy = galaxy }).GetOrCreateFactory(planet);
        factory.sector = sector;
        Vector3 Surface(float[] direction, float height) => new Vector3(direction[0], direction[1], direction[2]).normalized * (radius + height);
        // Returns the ID of the first item whose prefab matches. First throws when none matches,
        // for example a turret type that no item has.
        int Proto(Func<PrefabDesc, bool> kind) => LDB.items.dataArray.First(item => kind(item.prefabDesc)).ID;
        foreach (var turret in scenario.turrets) factory.AddEntity(Proto(d => d.isTurret && d.turretType.ToString() == turret.type), Surface(turret.pos, 0));
        foreach (var tower in scenario.signalTowers) factory.AddEntity(Proto(d => d.isBeacon), Surface(tower, 0));
        foreach (var battleBase in scenario.battleBases) factory.AddEntity(Proto(d => d.isBattleBase), Surface(battleBase, 0));
        foreach (var enemy in scenario.groundEnemies) factory.AddGroundEnemy(Surface(enemy, 1.5f));
        // The anchor is the planet's astro id when nearPlanet is set, otherwise star × 100 (star 2
        // gives 200). The hive is 1000000 + hiveStar, or 0 for none. pos is used as given, not
        // placed on the surface.
        foreach (var enemy in scenario.spaceEnemies)
            sector.AddEnemy(enemy.nearPlanet ? planet.astroId : enemy.star * 100, enemy.hiveStar > 0 ? 1000000 + enemy.hiveStar : 0, new VectorLF3(enemy.pos[0], enemy.pos[1], enemy.pos[2]), 1, 1);
        foreach (var plant in scenario.plants)
            factory.AddVegetable(Surface(plant.pos, plant.height), Enum.Parse<EColliderShape>(plant.shape), new Vector3(plant.size[0], plant.size[1], plant.size[2]), plant.radius);
        GameMain.Begin();
        foreach (var setting in scenario.settings)
        {
            // Bind returns the plug-in's existing entry for this key, so the Value setter fires
            // that entry's SettingChanged. A key bound with another type fails the cast in Bind,
            // and a key not bound yet is created with default 0 or false.
            if (setting.value.ValueKind == JsonValueKind.Number) plugin.Config.Bind(setting.section, setting.key, 0f).Value = setting.value.GetSingle();
            else plugin.Config.Bind(setting.section, setting.key, false).Value = setting.value.GetBoolean();
            print($"set {setting.key} = {setting.value}");
        }
        if (scenario.settings.Count > 0) PrintRanges(print);
        var bases = factory.defenseSystem.battleBases;
        for (int i = 1; i < bases.cursor; i++) print($"battle base {i}: pick range {bases.buffer[i].pickRange}, build range {bases.buffer[i].constructRange}");
        var combat = new CombatGroundSystem { factory = factory };
        for (long tick = 1; tick <= scenario.ticks; tick++)
        {
            // Removal happens before the combat step and uses i + 1, treating list order as enemy
            // ids starting at 1. removeAtTick 0 never matches, because ticks start at 1.
            for (int i = 0; i < scenario.spaceEnemies.Count; i++)
                if (scenario.spaceEnemies[i].removeAtTick == tick) { sector.RemoveEnemyWithComponents(i + 1); print($"tick {tick}: space enemy {i + 1} removed"); }
            // Counts are taken before the tick so that the Skip calls below print only what this
            // tick added.
            int projectiles = factory.projectiles.Count, local = factory.localProjectiles.Count, lasers = factory.laserHits.Count;
            combat.GameTick(tick);
            var turrets = factory.defenseSystem.turrets;
            for (int i = 1; i < turrets.cursor; i++)
            {
                // A target id of 0 means no target. A target on the planet's astro id is reported
                // as ground, and any other as space.
                var target = turrets.buffer[i].target;
                print($"tick {tick}: turret {i} {turrets.buffer[i].type} -> " + (target.id == 0 ? "none" : $"{(target.astroId == planet.astroId ? "ground" : "space")} enemy {target.id}"));
            }
            foreach (var shot in factory.projectiles.Skip(projectiles)) print($"tick {tick}: turret {shot.turretId} fired a projectile at enemy {shot.target.id}: speed {shot.speed}, life {shot.life}");
            foreach (var shot in factory.localProjectiles.Skip(local)) print($"tick {tick}: turret {shot.turretId} fired a ground projectile at enemy {shot.target.id}: life {shot.life}");
            foreach (var hit in factory.laserHits.Skip(lasers)) print($"tick {tick}: laser hit enemy {hit.id}");
        }
        var defense = factory.defenseSystem;
        print("global targets: " + (defense.localGlobalTargetCursor == 0 ? "none" : string.Join(", ", defense.globalTargets.Take(defense.localGlobalTargetCursor).Select(t => $"enemy {t.id} (life {t.lifeTick})"))));
        return factory;
    }

    /// <summary>
    /// Any item that is neither a turret nor a beacon prints pick and build ranges, whether it is a
    /// battle base or not.
    /// </summary>
    static void PrintRanges(Action<string> print)
    {
        foreach (var item in LDB.items.dataArray)
        {
            var d = item.prefabDesc;
            print($"{item.Name}: " + (d.isTurret ? $"ground {d.turretMaxAttackRange}, space {d.turretSpaceAttackRange}" :
                d.isBeacon ? $"signal {d.beaconSignalRadius}" : $"pick {d.battleBasePickRange}, build {d.constructionRange}"));
        }
    }
}
