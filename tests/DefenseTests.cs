/*
 * Tests of the plug-in's defense balance. Most tests load a game, run a scenario parsed from
 * defense.json and check the factory or the printed lines. Others call balance helpers directly,
 * or invoke private transpilers through reflection: the candidate index's nearest search and
 * incarnation matching, the flight-tick formula, the constant-count checks, line-of-fire tests
 * against the planet, terrain and collider shapes, and the plant search over physics chunks.
 * Scenario runs depend on the first loaded plug-in and on defense.json sitting beside the test
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json.Nodes;
using BetterSolarSystem.Balance;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class DefenseTests
{
    /// <summary>The example's scenario, edited by the test, run by the host; returns the factory and the printed lines.</summary>
    static (PlanetFactory, List<string>) Run(Loaded game, Action<JsonNode> edit = null)
    {
        // The scenario is parsed again on every call, so one test's edits never carry into the
        // next run.
        var scenario = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "defense.json")));
        edit?.Invoke(scenario);
        var lines = new List<string>();
        // The host receives lines.Add as its print sink, so the returned list holds every line the
        // run printed, in order.
        return (Host.RunDefense(game.Plugins[0], Host.ParseScenario(scenario.ToJsonString()), lines.Add), lines);
    }

    /// <summary>
    /// Builds one settings entry; the section name gets the shared defense prefix, so tests pass
    /// only the subsection.
    /// </summary>
    static JsonNode Setting(string section, string key, JsonNode value) => new JsonObject { ["section"] = "Balance - Defense / 防御 - " + section, ["key"] = key, ["value"] = value };
    static PrefabDesc Proto(int id) => LDB.items.Select(id).prefabDesc;

    [Fact]
    public void RangesScaleFromPrototypeBaselinesOnLoadAndOnSettingChange()
    {
        // Each Loaded lives only inside its own block, so the default run and the custom-preset
        // run never share one loaded game.
        using (var game = new Loaded())
        {
            var (factory, _) = Run(game);
            // 60 and 54 keep a 10:9 ratio, as do 120 and 108 below, because each prototype's own
            // baseline is scaled by one shared multiplier.
            Assert.Equal((60f, 54f, 75f), (Proto(3001).turretMaxAttackRange, Proto(3002).turretMaxAttackRange, Proto(3005).turretMaxAttackRange));
            Assert.Equal((26000f, 26000f, 20000f), (Proto(3003).turretSpaceAttackRange, Proto(3003).turretMaxAttackRange, Proto(3004).turretSpaceAttackRange));
            Assert.Equal((75f, 110f, 110f), (Proto(3006).beaconSignalRadius, Proto(3007).battleBasePickRange, Proto(3007).constructionRange));
            // Checks the battle base instance in slot 1 as well as the prototype, so existing
            // buildings must follow the scaled ranges.
            Assert.Equal((110f, 110f), (factory.defenseSystem.battleBases.buffer[1].pickRange, factory.defenseSystem.battleBases.buffer[1].constructRange));
        }
        using (var game = new Loaded(Loaded.Preset("Custom")))
        {
            // Assigning settings replaces the scenario's list; the range key appears twice, with 2
            // and then 3, and the pick range is set separately.
            var (factory, _) = Run(game, s => s["settings"] = new JsonArray(Setting("1. 范围增强", "全局范围倍率(其他炮塔/信号塔)", 2), Setting("1. 范围增强", "全局范围倍率(其他炮塔/信号塔)", 3), Setting("2. 战场基站", "拾取范围", 300)));
            Assert.Equal((120f, 108f), (Proto(3001).turretMaxAttackRange, Proto(3002).turretMaxAttackRange));
            Assert.Equal(300f, factory.defenseSystem.battleBases.buffer[1].pickRange);
        }
    }

    [Fact]
    public void PlasmaTurretWithoutANativeTargetAimsAtTheNearestSpaceEnemyOfItsStar()
    {
        using var game = new Loaded();
        var (factory, lines) = Run(game);
        // Enemy 3 is nearer but removed this tick, enemy 2 nearer but from the other star's hive.
        Assert.Contains("tick 1: turret 4 Plasma -> space enemy 1", lines);
        Assert.Equal(1, factory.defenseSystem.turrets.buffer[4].target.id);
        Assert.Contains(factory.projectiles, p => p.turretId == 4 && p.target.id == 1);
    }

    [Fact]
    public void PlanetsWithALiveSignalTowerRegisterTheirGroundEnemiesAsGlobalTargets()
    {
        using var game = new Loaded(Loaded.Preset("Custom"));
        var (factory, _) = Run(game);
        var defense = factory.defenseSystem;
        // Only the first localGlobalTargetCursor entries are live; the three ground enemies are
        // expected in id order, each with lifeTick 12.
        Assert.Equal(new[] { (1, 12), (2, 12), (3, 12) }, defense.globalTargets.Take(defense.localGlobalTargetCursor).Select(t => (t.id, t.lifeTick)));
        (factory, _) = Run(game, s => s["signalTowers"] = new JsonArray());
        Assert.Equal(0, factory.defenseSystem.localGlobalTargetCursor);
    }

    [Fact]
    public void PlasmaFliesWithTheRangeAndTheRangeCheckUsesThePlanetsRealRadius()
    {
        using var game = new Loaded();
        var (factory, _) = Run(game);
        Assert.All(factory.projectiles, p => Assert.Equal((80000.0, DefenseBalance.PlasmaLife(), DefenseBalance.PlasmaLife()), (p.speed, p.life, p.lifemax)));
        // Assert.All passes on an empty sequence, so this check makes sure the speed and life
        // checks above actually saw projectiles.
        Assert.NotEmpty(factory.projectiles);
        (factory, _) = Run(game, s =>
        {
            // On a planet of radius 100, an enemy at (0, 0, 150) sits 50 above the surface; turret
            // 4 targets it only if the range check measures from this radius.
            s["planetRadius"] = 100;
            s["spaceEnemies"] = JsonNode.Parse("[{\"nearPlanet\": true, \"pos\": [0, 0, 150]}]");
        });
        Assert.Equal(1, factory.defenseSystem.turrets.buffer[4].target.id);
    }

    [Fact]
    public void GroundTurretsBeyondTheirNativeRangeNeedAClearLineAndGetLongerLivedProjectiles()
    {
        using var game = new Loaded();
        var (factory, lines) = Run(game);
        // Turret 1 shoots 50 units, beyond its native 40; turret 2's line runs through a plant.
        Assert.Equal(Enumerable.Repeat(45, 6), factory.localProjectiles.Where(p => p.turretId == 1).Select(p => p.life));
        Assert.DoesNotContain(factory.localProjectiles, p => p.turretId == 2);
        Assert.Contains("tick 2: turret 2 Gauss -> none", lines);
        // Inside the native range the plant on the laser's line does not block.
        Assert.Equal(6, factory.laserHits.Count);
        (factory, _) = Run(game, s => { s["planetRadius"] = 50; s["groundEnemies"] = JsonNode.Parse("[[0.84, 0.54, 0]]"); });
        Assert.Equal(0, factory.defenseSystem.turrets.buffer[1].target.id);
        Assert.Empty(factory.localProjectiles);
    }

    [Fact]
    public void NearestMatchesABruteForceSearchOverValidCandidates()
    {
        // A fixed seed keeps the 300 candidates and 200 queries the same on every run.
        var random = new System.Random(5);
        var points = Enumerable.Range(1, 300).Select(i => new EnemyCandidateIndex.Candidate { Id = i, X = random.Next(-500, 500), Y = random.Next(-500, 500), Z = random.Next(-50, 50) }).ToList();
        var index = new EnemyCandidateIndex(points);
        for (int query = 0; query < 200; query++)
        {
            // Queries reach past the candidates' box (±600 against ±500), so some have no
            // candidate in range and test the empty result.
            double x = random.Next(-600, 600), y = random.Next(-600, 600), z = random.Next(-60, 60), range = random.Next(1, 300);
            double Distance(EnemyCandidateIndex.Candidate c) => (c.X - x) * (c.X - x) + (c.Y - y) * (c.Y - y) + (c.Z - z) * (c.Z - z);
            // Compares squared distances rather than ids, so a tie between equally near candidates
            // passes whichever one the index returns; ids divisible by 3 are filtered out, and -1
            // stands for no match.
            var expected = points.Where(c => c.Id % 3 != 0 && Distance(c) <= range * range).Select(Distance).DefaultIfEmpty(-1).Min();
            var found = index.Nearest(x, y, z, range, c => c.Id % 3 != 0);
            Assert.Equal(expected, found.HasValue ? Distance(found.Value) : -1);
        }
        // A NaN range must yield no candidate rather than one picked by NaN comparisons.
        Assert.Null(index.Nearest(0, 0, 0, double.NaN, c => true));
        Assert.Null(new EnemyCandidateIndex(new List<EnemyCandidateIndex.Candidate>()).Nearest(0, 0, 0, 10, c => true));
    }

    [Fact]
    public void CandidatesMatchOnlyTheSameEnemyIncarnationAndFlightTicksCoverTheReach()
    {
        // A match needs id, origin, model, prototype and revision all equal; a change in revision
        // or prototype alone is enough to reject it.
        var candidate = new EnemyCandidateIndex.Candidate { Id = 4, Origin = 9, Model = 2, Prototype = 3, Revision = 1 };
        Assert.True(EnemyCandidateIndex.Matches(candidate, 4, 9, 2, 3, 1));
        Assert.False(EnemyCandidateIndex.Matches(candidate, 4, 9, 2, 3, 2));
        Assert.False(EnemyCandidateIndex.Matches(candidate, 4, 9, 2, 4, 1));
        Assert.False(EnemyCandidateIndex.Matches(new EnemyCandidateIndex.Candidate(), 0, 0, 0, 0));
        // Expected tick counts for a reach of 104000 and of 26000 at speed 20000.
        Assert.Equal((432, 300), (DefenseBalance.FlightTicks(104000, 20000), DefenseBalance.FlightTicks(26000, 20000)));
    }

    static IEnumerable<CodeInstruction> Transpile(Type type, string name, params CodeInstruction[] code)
    {
        // ToList forces the transpiler's iterator to run inside the try, and the catch unwraps the
        // reflection wrapper, so Assert.Throws sees the transpiler's own exception.
        try { return ((IEnumerable<CodeInstruction>)type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { code })).ToList(); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    [Fact]
    public void TranspilersRefuseAChangedConstantCount()
    {
        var radius = typeof(DefenseBalance).GetNestedType("ScaledPlanetRadius", BindingFlags.NonPublic);
        var plasma = typeof(DefenseBalance).GetNestedType("PlasmaFlight", BindingFlags.NonPublic);
        var life = AccessTools.Field(typeof(GeneralProjectile), "life");
        CodeInstruction R4() => new CodeInstruction(OpCodes.Ldc_R4, 200f);
        // One 200f literal followed by Ret is accepted and comes out as three instructions; two
        // such literals must be refused.
        Assert.Equal(3, Transpile(radius, "Transpiler", R4(), new CodeInstruction(OpCodes.Ret)).Count());
        Assert.Throws<InvalidOperationException>(() => Transpile(radius, "Transpiler", R4(), R4()));
        // The plasma transpiler is expected to refuse one 20000 literal with a life of 120, and
        // two 20000 literals with a life of 90.
        Assert.Throws<InvalidOperationException>(() => Transpile(plasma, "Transpiler", new CodeInstruction(OpCodes.Ldc_R8, 20000d), new CodeInstruction(OpCodes.Ldc_I4, 120), new CodeInstruction(OpCodes.Stfld, life)));
        Assert.Throws<InvalidOperationException>(() => Transpile(plasma, "Transpiler", new CodeInstruction(OpCodes.Ldc_R8, 20000d), new CodeInstruction(OpCodes.Ldc_R8, 20000d), new CodeInstruction(OpCodes.Ldc_I4, 90), new CodeInstruction(OpCodes.Stfld, life)));
        Assert.Throws<InvalidOperationException>(() => Transpile(typeof(GroundFireSafety), "ProjectileLife", new CodeInstruction(OpCodes.Stfld, life)));
    }

    [Fact]
    public void AboveSurfaceRejectsChordsThroughThePlanetAndHigherTerrain()
    {
        var start = new Vector3(0, 203, 0);
        // The chord from (0, 203) to (50, 199) is nearest the origin at about (16.1, 201.7), 202.4
        // out, so it clears 198. The chord to (150, 140) has its midpoint (75, 171.5) only about
        // 187 from the origin, so it fails.
        Assert.True(GroundFireSafety.AboveSurface(start, new Vector3(50, 199, 0), 198));
        Assert.False(GroundFireSafety.AboveSurface(start, new Vector3(0, -203, 0), 198));
        Assert.False(GroundFireSafety.AboveSurface(start, new Vector3(150, 140, 0), 198));
        // A height of 200 everywhere still leaves that 202.4 clearance; raising x between 20 and
        // 30 to 210 blocks it, because the point at x 25 is only about 202.5 out.
        Assert.True(GroundFireSafety.AboveSurface(start, new Vector3(50, 199, 0), 198, p => 200));
        Assert.False(GroundFireSafety.AboveSurface(start, new Vector3(50, 199, 0), 198, p => p.x > 20 && p.x < 30 ? 210 : 200));
    }

    [Theory]
    [InlineData(EColliderShape.Sphere, 0f, true)]
    [InlineData(EColliderShape.Sphere, 4f, false)]
    [InlineData(EColliderShape.Box, 0f, true)]
    [InlineData(EColliderShape.Box, 4f, false)]
    [InlineData(EColliderShape.Capsule, 0f, true)]
    [InlineData(EColliderShape.Capsule, 4f, false)]
    public void BlocksTestsTheRayAgainstEachShape(EColliderShape shape, float offset, bool blocks)
    {
        // The quaternion turns the shape 45° about z. With offset 4, the sphere (radius 1.5), the
        // box (reach about 2.1 across the ray) and the capsule all miss the x axis, and with
        // offset 0 the ray passes through each centre.
        var collider = new ColliderData { shape = shape, pos = new Vector3(10, offset, 0), ext = new Vector3(1, 2, 1), radius = 1.5f, q = new Quaternion(0, 0, .3826834f, .9238795f) };
        Assert.Equal(blocks, GroundFireSafety.Blocks(collider, Vector3.zero, Vector3.right, 20));
        // A ray 5 long is expected to stop short of each shape centred 10 away, whatever the
        // offset.
        Assert.False(GroundFireSafety.Blocks(collider, Vector3.zero, Vector3.right, 5));
    }

    [Fact]
    public void VegetationCandidatesReportEachNearbyPlantOnce()
    {
        var physics = new PlanetPhysics();
        ColliderData Plant(int id, Vector3 pos, EObjectType type = EObjectType.Vegetable) => new ColliderData { idType = 1, objType = type, objId = id, pos = pos, notForBuild = true };
        physics.AddColliderData(Plant(1, new Vector3(0, 200, 0)));
        // A second collider for plant 1 checks that a plant with several colliders is reported
        // once.
        physics.AddColliderData(Plant(1, new Vector3(1, 200, 0)));
        physics.AddColliderData(Plant(2, new Vector3(0, 200, 30)));
        // Plant 3 is 290 from the query point, far outside radius 25 and in a different physics
        // chunk; plant 2 is 20 away and inside.
        physics.AddColliderData(Plant(3, new Vector3(0, 200, 300)));
        // This collider lies within range but is an entity, not a plant, so it must not be
        // reported.
        physics.AddColliderData(Plant(4, new Vector3(0, 200, 2), EObjectType.Entity));
        var found = new List<int>();
        VegetationCandidates.Collect(physics.colChunks, new Vector3(0, 200, 10), 25, found);
        Assert.Equal(new[] { 1, 2 }, found.OrderBy(i => i));
    }
}
