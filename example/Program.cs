// The start: loads the plug-in as BepInEx would, runs one command, then unloads it.
//   new DIR SEED STARS [2|3]   generate a galaxy, print it and write DIR/save.json
//   load DIR                   load DIR/save.json and print the planets
//   defense DIR SCENARIO.json  build a planet from the scenario and tick its ground combat
//   travel DIR                 one fleet move, one carrier trip and one sail launch
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using GalacticScale;

static class Program
{
    static int Main(string[] args)
    {
        // && binds tighter than ||, so new needs DIR SEED STARS and defense needs DIR SCENARIO. A
        // shorter or unknown command prints the usage and exits with 2.
        if (args.Length < 2 || !new[] { "new", "load", "defense", "travel" }.Contains(args[0]) || args[0] == "new" && args.Length < 4 || args[0] == "defense" && args.Length < 3)
        {
            Console.Error.WriteLine("usage: example new DIR SEED STARS [2|3] | load DIR | defense DIR SCENARIO.json | travel DIR");
            return 2;
        }
        string dir = args[1];
        // Created up front so that save.json can be written there.
        Directory.CreateDirectory(dir);
        // Plug-ins are loaded for every command, travel included.
        var plugins = Host.LoadPlugins(dir);
        switch (args[0])
        {
            case "new":
                // The generator number is optional and defaults to 2. A non-numeric argument makes
                // int.Parse throw.
                var data = Host.NewGame(int.Parse(args[2]), int.Parse(args[3]), args.Length > 4 ? int.Parse(args[4]) : 2);
                PrintGalaxy();
                PrintBirthVeins(data);
                Host.Save(dir, data);
                Console.WriteLine("saved " + Path.Combine(dir, "save.json"));
                break;
            case "load":
                var loaded = Host.Load(dir);
                Console.WriteLine($"sun: {GSSettings.BirthStar?.Name} radius {GSSettings.BirthStar?.radius}");
                foreach (var star in loaded.galaxy.stars) Console.WriteLine($"{star.name}: " + string.Join(", ", star.planets.Select(p => p.name)));
                Console.WriteLine($"name changes notified: {loaded.galaxy.astroNameChanges.Count}");
                break;
            case "defense":
                // The first plug-in found receives the scenario's setting changes.
                Host.RunDefense(plugins[0], Host.ParseScenario(File.ReadAllText(args[2])), Console.WriteLine);
                break;
            case "travel":
                var t = Host.RunTravel();
                Console.WriteLine($"fleet: prototype speed {t.prototypeSpeed}, unit speed {t.unitSpeed}");
                Console.WriteLine($"carrier: cruise limit {t.carrierLimit}");
                Console.WriteLine($"cargo: matter loaded {t.matterLoaded}, debited {t.matterDebited}; energy loaded {t.energyLoaded}, debited {t.energyDebited}");
                Console.WriteLine($"sail: life {t.sailLife} s (solarSailLife {t.solarSailLife} s)");
                break;
        }
        // After the command, each plug-in gets one Update and then OnDestroy. An exception from
        // the command skips this step.
        foreach (var plugin in plugins) { Host.Call(plugin, "Update"); Host.Call(plugin, "OnDestroy"); }
        return 0;
    }

    /// <summary>
    /// Formats with at most three decimals in invariant culture: 1.23456 prints as 1.235 and 2 as
    /// 2.
    /// </summary>
    static string F(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    static void PrintGalaxy()
    {
        foreach (var star in GSSettings.Stars)
        {
            // -1 marks a star with no balancedProfile value, since a missing key reads as an empty
            // Val.
            Console.WriteLine($"{star.Name} [{star.Spectr} {star.Type}, profile {star.genData.Get("balancedProfile").Int(-1)}]");
            foreach (var planet in star.Planets) PrintBody(planet, "  ");
        }
    }

    static void PrintBody(GSPlanet body, string indent)
    {
        // Moons recurse, with two more spaces of indent per level.
        Console.WriteLine($"{indent}{body.Name}: radius {body.Radius}, scale {F(body.Scale)}, {body.Theme}, orbit {F(body.OrbitRadius)}" + (body.Name == GSSettings.BirthPlanetName ? " (birth)" : ""));
        foreach (var moon in body.Moons) PrintBody(moon, indent + "  ");
    }

    static void PrintBirthVeins(GameData data)
    {
        var birth = GSSettings.BirthPlanet;
        Console.WriteLine($"birth planet {birth.Name} vein table:");
        foreach (var type in birth.veinSettings.VeinTypes)
            Console.WriteLine($"  {type.type}: " + string.Join(" ", type.veins.Select(v => $"{v.count}x{F(v.richness)}")));
        var planet = birth.planetData;
        Console.WriteLine($"birth planet vein groups:");
        // Group 0 is skipped because GenerateVeinsGS2 leaves it empty and AddVeinToPlanet stores
        // group i at index i + 1.
        foreach (var group in planet.veinGroups.Skip(1)) Console.WriteLine($"  {group.type}: {group.count} nodes, amount {group.amount}");
        // Only slots below veinCursor are read, and id 0 marks an empty slot. DefaultIfEmpty makes
        // the line print 0 when the planet has no oil.
        var oil = planet.data.veinPool.Take(planet.data.veinCursor).Where(v => v.id > 0 && v.type == EVeinType.Oil).Select(v => v.amount * VeinData.oilSpeedMultiplier);
        Console.WriteLine($"max oil per second: {F(oil.DefaultIfEmpty(0).Max())}");
    }
}
