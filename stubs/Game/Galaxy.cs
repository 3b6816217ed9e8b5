// Stand-in for the game (global namespace): galaxy, stars, planets, veins, star names, the game's
// data and its save part. Plain data holders with the behaviour the plug-in's patches act on; no
// rendering and no simulation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

public enum EStarType { MainSeqStar, GiantStar, WhiteDwarf, NeutronStar, BlackHole }
public enum EPlanetType { None, Vocano, Ocean, Desert, Ice, Gas }
public enum EVeinType { None, Iron, Copper, Silicium, Titanium, Stone, Coal, Oil, Fireice, Diamond, Fractal, Crysrub, Grat, Bamboo, Mag }

public struct VectorLF3
{
    public double x, y, z;
    public VectorLF3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static VectorLF3 operator +(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static VectorLF3 operator *(VectorLF3 a, double d) => new VectorLF3(a.x * d, a.y * d, a.z * d);
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);
    public VectorLF3 normalized => magnitude > 0 ? this * (1 / magnitude) : this;
    public static implicit operator VectorLF3(UnityEngine.Vector3 v) => new VectorLF3(v.x, v.y, v.z);
    public static explicit operator UnityEngine.Vector3(VectorLF3 v) => new UnityEngine.Vector3((float)v.x, (float)v.y, (float)v.z);
}

public struct VeinData
{
    /// <summary>Amount times this is an oil spring's output per second.</summary>
    public const float oilSpeedMultiplier = 0.00004f;
    public int id, amount;
    public EVeinType type;
    /// <summary>The vein group's index + 1; veinGroups[0] is unused.</summary>
    public short groupIndex;
    public UnityEngine.Vector3 pos;
}

public struct VeinGroup
{
    public EVeinType type;
    public int count;
    public long amount;
    public UnityEngine.Vector3 pos;
}

public class PlanetRawData
{
    public VeinData[] veinPool;
    public int veinCursor;
    /// <summary>The terrain is a plain sphere of this radius.</summary>
    public float radius;
    public float QueryHeight(UnityEngine.Vector3 vpos) => radius;
}

public class GalaxyData
{
    public int seed;
    public StarData[] stars;
    /// <summary>Astro ids whose names the game was told have changed.</summary>
    public readonly List<int> astroNameChanges = new List<int>();
    public void NotifyAstroNameChange(int astroId) => astroNameChanges.Add(astroId);
    public PlanetData PlanetById(int id) => stars.SelectMany(s => s.planets).FirstOrDefault(p => p.id == id);
}

public class StarData
{
    public int id, index, seed;
    public string name;
    public EStarType type;
    public float radius;
    public VectorLF3 uPosition;
    public PlanetData[] planets = new PlanetData[0];
    public GalaxyData galaxy;
    public int astroId => id * 100;
}

public class PlanetData
{
    public int id, index, seed;
    public string name, overrideName;
    public float radius, realRadius;
    public StarData star;
    public GalaxyData galaxy;
    public VectorLF3 uPosition;
    public PlanetRawData data;
    public VeinGroup[] veinGroups;
    public PlanetPhysics physics;
    public int astroId => id;

    /// <summary>The game's own naming: the user's name, else the star's name and the planet's number.</summary>
    public void RegenerateName(bool notifychange)
    {
        name = string.IsNullOrEmpty(overrideName) ? star.name + " " + (index + 1) : overrideName;
        if (notifychange) galaxy?.NotifyAstroNameChange(astroId);
    }
}

public static class NameGen
{
    static readonly string[] Syllables = { "al", "be", "cor", "da", "el", "fa", "gar", "hy", "ir", "ka", "lum", "mi", "nor", "os", "pra", "quin", "ra", "sel", "tau", "ul", "ve", "xan", "yr", "zed" };

    /// <summary>The overload the current game removed; the generators still call it.</summary>
    public static string _RandomStarName(int seed, StarData starData) => throw new MissingMethodException(nameof(NameGen), nameof(_RandomStarName));

    public static string _RandomStarName(int seed, int lcid, StarData starData)
    {
        var rng = new Random(seed);
        var name = string.Concat(Enumerable.Range(0, rng.Next(2, 4)).Select(_ => Syllables[rng.Next(Syllables.Length)]));
        return char.ToUpperInvariant(name[0]) + name.Substring(1);
    }
}

public class GameHistoryData
{
    /// <summary>Seconds a newly launched solar sail lives.</summary>
    public float solarSailLife = 90;
}

public static class GameMain
{
    public static GameData data;
    public static GameHistoryData history = new GameHistoryData();
    public static long gameTick;
    public static void Begin() => gameTick = 0;
}

public class GameData
{
    public GalaxyData galaxy;
    public PlanetFactory[] factories = new PlanetFactory[0];
    public int factoryCount;

    public PlanetFactory GetOrCreateFactory(PlanetData planet)
    {
        var factory = factories.Take(factoryCount).FirstOrDefault(f => f.planet == planet);
        if (factory != null) return factory;
        if (factoryCount == factories.Length) Array.Resize(ref factories, factoryCount * 2 + 1);
        return factories[factoryCount++] = new PlanetFactory { planet = planet };
    }

    sealed class SavedGame
    {
        public Dictionary<int, string> overrideNames = new Dictionary<int, string>();
        public List<SavedFactory> factories = new List<SavedFactory>();
    }
    sealed class SavedFactory
    {
        public int planetId, veinCursor;
        public VeinData[] veinPool;
        public VeinGroup[] veinGroups;
    }

    /// <summary>The game's part of a save, as JSON: each factory's veins and the user's planet names.</summary>
    public string Export()
    {
        var saved = new SavedGame();
        foreach (var planet in galaxy.stars.SelectMany(s => s.planets).Where(p => !string.IsNullOrEmpty(p.overrideName))) saved.overrideNames[planet.id] = planet.overrideName;
        foreach (var factory in factories.Take(factoryCount))
            saved.factories.Add(new SavedFactory { planetId = factory.planet.id, veinCursor = factory.veinCursor, veinPool = factory.veinPool.Take(factory.veinCursor).ToArray(), veinGroups = factory.veinGroups });
        return JsonSerializer.Serialize(saved, GalacticScale.GS2.SaveJson);
    }

    /// <summary>Rebuilds the galaxy from GSSettings and the factories from the save, then names the planets.</summary>
    public void Import(string json)
    {
        var saved = JsonSerializer.Deserialize<SavedGame>(json, GalacticScale.GS2.SaveJson);
        galaxy = GalacticScale.GS2.CreateGalaxy();
        factories = new PlanetFactory[0]; factoryCount = 0;
        foreach (var entry in saved.factories)
        {
            var planet = galaxy.PlanetById(entry.planetId);
            if (planet == null) continue;
            planet.data = new PlanetRawData { veinPool = entry.veinPool, veinCursor = entry.veinCursor, radius = planet.realRadius };
            planet.veinGroups = entry.veinGroups;
            GetOrCreateFactory(planet);
        }
        foreach (var planet in galaxy.stars.SelectMany(s => s.planets))
        {
            planet.overrideName = saved.overrideNames.TryGetValue(planet.id, out var name) ? name : null;
            planet.RegenerateName(true);
        }
    }
}
