/*
 * Tests of galaxy generation through the GalacticScale host: the balanced generator's layout
 * around Sol, the naming of generator 3's stars, star class minimums and validation. Other tests
 * call single steps directly: star renaming, resource normalisation against a node budget, oil
 * amounts and the weakened birth bias. Tests that call GSSettings.Reset work on global settings
 * without a loaded game, so they build their own stars and bodies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BetterSolarSystem;
using GalacticScale;
using UnityEngine;
using Xunit;

public class GenerationTests
{
    static IEnumerable<GSPlanet> AllBodies() => GSSettings.Stars.SelectMany(s => s.Planets).SelectMany(BalancedGeneration.Bodies);

    [Fact]
    public void Generator2BuildsTheBalancedGalaxyAroundSol()
    {
        using var game = new Loaded();
        Host.NewGame(1234, 64, 2);
        // The balanced generator prints one validation line naming the seed, the star count, the
        // body count and the birth planet.
        Assert.Matches(@"\[BALANCED\] Validated seed=1234 stars=64 bodies=\d+ birth=木卫二", game.Output);
        var sol = GSSettings.BirthStar;
        Assert.Same(GSSettings.Stars[0], sol);
        Assert.Equal("太阳 · Sol", sol.Name);
        Assert.Equal(new[] { "水星", "金星", "地球", "火星", "谷神星", "木星", "土星", "天王星", "海王星", "冥王星" }, sol.Planets.Select(p => p.Name));
        var eight = sol.Planets.Where(p => p.Name != "谷神星" && p.Name != "冥王星").Select(p => p.OrbitRadius);
        // The orbit check skips the two bodies excluded by name and expects the other eight at the
        // base solar orbits scaled by 1.5.
        Assert.Equal(BalancedGeneration.SolarOrbits.Select(r => r * 1.5f), eight);
        var birth = GSSettings.BirthPlanet;
        Assert.Equal(("Prairie", 300), (birth.Theme, birth.Radius));
        Assert.Contains(birth, sol.Planets.Single(p => p.Name == "木星").Moons);
        var charon = sol.Planets.Single(p => p.Name == "冥王星").Moons.Single();
        Assert.Superset(new HashSet<EVeinType> { EVeinType.Fractal, EVeinType.Fireice }, charon.veinSettings.VeinTypes.Select(t => t.type).ToHashSet());
        Assert.Equal(64, GSSettings.Stars.Select(s => s.Name).Distinct().Count());
        // Every star after Sol must be marked as built by the balanced generator in its genData.
        Assert.All(GSSettings.Stars.Skip(1), s => Assert.True(s.genData.Get("balancedBuilt").Bool()));
        BalancedGeneration.Validate();
        var first = GSSettings.Stars.Select(s => s.Name + s.bodyCount).ToList();
        // A second seed must change at least one star's name or body count, so the layout depends
        // on the seed.
        Host.NewGame(1235, 64, 2);
        Assert.NotEqual(first, GSSettings.Stars.Select(s => s.Name + s.bodyCount));
    }

    [Fact]
    public void Generator3NamesItsStarsThroughTheRepairedCall()
    {
        using var game = new Loaded();
        Host.NewGame(7, 16, 3);
        Assert.All(GSSettings.Stars, s => Assert.Matches("^[A-Z][a-z]+$", s.Name));
        // Generator 3 stays outside the balanced path, so none of its output may carry the
        // balanced tag.
        Assert.DoesNotContain("[BALANCED]", game.Output);
    }

    [Fact]
    public void StarClassesGetTheirMinimumCounts()
    {
        using var game = new Loaded();
        Host.NewGame(5, 128, 2);
        var counts = GSSettings.Stars.GroupBy(s => s.Spectr).ToDictionary(g => g.Key, g => g.Count());
        foreach (var letter in new[] { "K", "M", "F", "G", "A", "B", "WD", "RG", "YG", "WG", "BG" }) Assert.True(counts[letter] >= 2, letter);
        Assert.True(counts["NS"] >= 4 && counts["BH"] >= 4 && counts["O"] >= 6);
    }

    [Fact]
    public void PrepareStarsRenamesTheBirthStarAndSuffixesRepeatedNames()
    {
        GSSettings.Reset(1);
        foreach (var name in new[] { "Home", "Vega", "Vega", "Vega · 2", "Vega" }) GSSettings.Stars.Add(new GSStar { Name = name });
        BalancedGeneration.PrepareStars(GSSettings.Stars[0]);
        // Home becomes Sol. The second Vega takes "Vega · 2"; the existing "Vega · 2" then
        // collides and gains its own suffix; the last Vega skips the taken 2 and gets "Vega · 3".
        Assert.Equal(new[] { "太阳 · Sol", "Vega", "Vega · 2", "Vega · 2 · 2", "Vega · 3" }, GSSettings.Stars.Select(s => s.Name));
    }

    [Theory]
    [InlineData(200, 420)]
    [InlineData(300, 840)]
    [InlineData(50, 80)]
    public void NormalizeResourcesFitsTheNodeBudgetAndKeepsEachTypesTotal(int radius, int budget)
    {
        GSSettings.Reset(1);
        // Each of the four types gets 14 veins of count 20 and richness 1, 280 in total per type.
        var body = new GSPlanet("Test", "Barren", radius, 1, 0, 1, 0, 0, 600, 0) { Seed = 3, veinSettings = new GSVeinSettings() };
        foreach (var type in new[] { EVeinType.Iron, EVeinType.Copper, EVeinType.Stone, EVeinType.Oil })
            body.veinSettings.VeinTypes.Add(new GSVeinType(type) { veins = Enumerable.Range(0, 14).Select(i => new GSVein(20, 1)).ToList() });
        BalancedGeneration.NormalizeResources(body);
        Assert.Equal(budget, BalancedGeneration.NodeBudget(body));
        Assert.InRange(BalancedGeneration.Nodes(body), 1, budget);
        var iron = body.veinSettings.VeinTypes.Single(t => t.type == EVeinType.Iron).veins;
        // Iron keeps its 280 at radius 200, doubles to 560 at 300, and drops to a quarter of one
        // vein, 5, at radius 50, where the budget is only 80 nodes.
        float total = radius == 50 ? 20 * .25f : 14 * 20;
        Assert.Equal(total * (radius == 300 ? 2 : 1), iron.Sum(v => v.count * v.richness), 2);
        // Every oil vein is expected to end as a single node of richness 0.7.
        Assert.All(body.veinSettings.VeinTypes.Single(t => t.type == EVeinType.Oil).veins, v => Assert.Equal((1, .7f), (v.count, v.richness)));
    }

    [Fact]
    public void ValidateRejectsOverlappingOrbitEnvelopes()
    {
        using var game = new Loaded();
        Host.NewGame(1234, 8, 2);
        var sol = GSSettings.BirthStar.Planets;
        // Moving the second planet just past the first makes their orbit envelopes overlap, which
        // Validate must reject.
        sol[1].OrbitRadius = sol[0].OrbitRadius + .001f;
        Assert.Contains("Orbit envelopes overlap", Assert.Throws<InvalidOperationException>(BalancedGeneration.Validate).Message);
    }

    [Fact]
    public void VeinGenerationTakesOilFromOilAmountAddsNoSpecialVeinsAndWeakensTheBirthBias()
    {
        using var game = new Loaded();
        var data = Host.NewGame(1234, 16, 2);
        int rocky = AllBodies().Count(b => b.GsTheme.PlanetType != EPlanetType.Gas);
        // One DONE line is expected for each body that is not a gas giant.
        Assert.Equal(rocky, Regex.Matches(game.Output, @"\[VEIN\] DONE '[^']+' veinCursor=\d+ poolLen=\d+ solidGroupNodes=\d+-\d+ maxOilPerSec=[\d.]+").Count);
        // Only the first factoryCount factories and each one's first veinCursor veins are live,
        // and id 0 marks an empty slot.
        var oil = data.factories.Take(data.factoryCount).SelectMany(f => f.veinPool.Take(f.veinCursor).Where(v => v.id > 0 && v.type == EVeinType.Oil).Select(v => (f.planet, v))).ToList();
        Assert.NotEmpty(oil);
        foreach (var (planet, vein) in oil)
        {
            // groupIndex starts at 1, so the expected amount uses the zero-based group number.
            Assert.Equal(BalancedGeneration.OilAmount(planet.seed, vein.groupIndex - 1, VeinData.oilSpeedMultiplier), vein.amount);
            Assert.InRange(vein.amount * VeinData.oilSpeedMultiplier, 1.5, 6.0001);
        }
        var birth = GSSettings.BirthPlanet;
        // The birth planet has one more vein group than configured veins.
        Assert.Equal(birth.veinSettings.VeinTypes.Sum(t => t.veins.Count), birth.planetData.veinGroups.Length - 1);
        Assert.Equal(.18f, VeinAlgorithms.InitVeinGroupVector(birth.planetData, true).magnitude, 4);
    }

    [Fact]
    public void OilAmountStaysInRangeRoundsToWholeAmountsAndRefusesABadMultiplier()
    {
        for (int seed = 0; seed < 300; seed++)
        {
            Assert.InRange(BalancedGeneration.OilAmount(seed * 7919, seed % 12, 1f), 2, 6);
            // Even with a tiny multiplier, the rate (amount times multiplier) stays between 1.5
            // and 6.
            Assert.InRange(BalancedGeneration.OilAmount(seed, 0, .00004f) * .00004f, 1.5, 6.0001);
        }
        Assert.Equal(1, BalancedGeneration.OilAmount(1, 0, 100f));
        // A zero or NaN multiplier is refused with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => BalancedGeneration.OilAmount(1, 0, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => BalancedGeneration.OilAmount(1, 0, float.NaN));
    }

    [Fact]
    public void BirthBiasIsWeakenedOnlyForBirthGroupsOfAManagedGalaxy()
    {
        var bias = new Vector3(0, 0, .6f);
        // AdjustBirthBias writes through ref, so each call starts from a fresh copy of the 0.6
        // bias.
        Vector3 Adjusted(bool birth) { var result = bias; SurfaceGeneration.AdjustBirthBias(birth, ref result); return result; }
        GSSettings.Reset(1);
        Assert.Equal(.6f, Adjusted(true).magnitude, 4);
        // The save marker alone leaves the bias unchanged; only SurfaceGeneration's marker enables
        // the weakening.
        BalancedGeneration.AddMarker(BalancedGeneration.SaveMarker);
        Assert.Equal(.6f, Adjusted(true).magnitude, 4);
        BalancedGeneration.AddMarker(SurfaceGeneration.Marker);
        // With that marker, a birth group's bias of 0.6 along z drops to 0.18; a non-birth group
        // keeps 0.6.
        Assert.Equal((0f, .18f), (Adjusted(true).x, Adjusted(true).z));
        Assert.Equal(.6f, Adjusted(false).magnitude, 4);
    }
}
