// Stand-in for the Galactic Scale 2 generator mod: settings, stars, planets, themes, vein tables,
// generators 2 and 3, vein generation and the save import, with plain behaviour that lets each
// of the plug-in's patches run. Not the real mod: generation here is deliberately simple.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace GalacticScale
{
    /// <summary>A stored preference or generation value, kept as invariant text.</summary>
    public sealed class Val
    {
        public string Text;
        public Val() { }
        public Val(object value) { Text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture); }
        public bool Bool(bool fallback = false) => bool.TryParse(Text, out var v) ? v : fallback;
        public int Int(int fallback = 0) => int.TryParse(Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;
        public float Float(float fallback = 0) => float.TryParse(Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;
    }

    public sealed class GSGenData : Dictionary<string, Val>
    {
        /// <summary>A missing key gives an empty value, whose readers return their fallback.</summary>
        public Val Get(string key) => TryGetValue(key, out var value) ? value : new Val();
        public void Set(string key, object value) => this[key] = new Val(value);
    }

    public sealed class GSVein
    {
        public int count;
        public float richness;
        public GSVein() { }
        public GSVein(int count, float richness) { this.count = count; this.richness = richness; }
        public GSVein Clone() => new GSVein(count, richness);
    }

    public sealed class GSVeinType
    {
        public static GS2.Random random = new GS2.Random(0);
        public EVeinType type;
        public bool rare;
        public List<GSVein> veins = new List<GSVein>();
        public GSVeinType() { }
        public GSVeinType(EVeinType type) { this.type = type; }
        public GSVeinType Clone() => new GSVeinType(type) { rare = rare, veins = veins.Select(v => v.Clone()).ToList() };
    }

    public sealed class GSVeinSettings
    {
        public List<GSVeinType> VeinTypes = new List<GSVeinType>();
        public GSVeinSettings Clone() => new GSVeinSettings { VeinTypes = VeinTypes.Select(t => t.Clone()).ToList() };
    }

    public enum EThemeType { RockyPlanet, MoonAnomaly, GasGiant, Placeholder, Private }
    public enum EThemeHeat { Hot, Warm, Temperate, Cold, Frozen }

    public sealed class GSTheme
    {
        public string Name, DisplayName;
        public EThemeType ThemeType;
        public EPlanetType PlanetType;
        public float Temperature;
        public int MinRadius = 5, MaxRadius = 510;
        public bool Habitable;
        public GSVeinSettings VeinSettings = new GSVeinSettings();
        public GSTheme Clone() { var copy = (GSTheme)MemberwiseClone(); copy.VeinSettings = VeinSettings.Clone(); return copy; }

        /// <summary>The themes a new galaxy starts with: rocky ones carry a plain vein table.</summary>
        internal static Dictionary<string, GSTheme> Library()
        {
            var library = new Dictionary<string, GSTheme>();
            void Add(string name, float temperature, bool gas = false, bool habitable = false, int maxRadius = 510)
            {
                var theme = new GSTheme { Name = name, DisplayName = name, Temperature = temperature, Habitable = habitable, MaxRadius = maxRadius,
                    ThemeType = gas ? EThemeType.GasGiant : EThemeType.RockyPlanet, PlanetType = gas ? EPlanetType.Gas : habitable ? EPlanetType.Ocean : EPlanetType.Desert };
                if (!gas)
                    foreach (var (type, groups, count, richness) in new[] { (EVeinType.Iron, 3, 10, 1f), (EVeinType.Copper, 2, 10, 1f), (EVeinType.Silicium, 1, 8, .8f),
                        (EVeinType.Titanium, 1, 8, .8f), (EVeinType.Stone, 2, 10, 1f), (EVeinType.Coal, 2, 10, 1f), (EVeinType.Oil, 2, 1, .7f) })
                    {
                        var veinType = new GSVeinType(type);
                        for (int i = 0; i < groups; i++) veinType.veins.Add(new GSVein(count, richness));
                        theme.VeinSettings.VeinTypes.Add(veinType);
                    }
                library.Add(name, theme);
            }
            Add("Barren", 0, maxRadius: 250); Add("VolcanicAsh", 4); Add("Mediterranean", 0, habitable: true); Add("Gobi", 1); Add("Lava", 5);
            Add("Prairie", 0, habitable: true); Add("IceGelisol", -5); Add("IceGelisol2", -5); Add("IceGelisol3", -5); Add("IceLake", -2);
            Add("AshenGelisol", -1); Add("CrystalDesert", .08f);
            library["Mediterranean"].MinRadius = 30;
            Add("GasGiant", 2, gas: true); Add("GasGiant2", 0, gas: true); Add("IceGiant", -1, gas: true); Add("IceGiant2", -4, gas: true);
            return library;
        }
    }

    public sealed class GSPlanets : List<GSPlanet> { }

    public sealed class GSPlanet
    {
        public string Name, Theme;
        public int Radius, Seed;
        public float Scale = 1, OrbitRadius, OrbitInclination, OrbitalPeriod, OrbitPhase, OrbitLongitude, Obliquity, RotationPeriod, RotationPhase, Luminosity = 1;
        public bool randomizeVeinCounts = true;
        public GSVeinSettings veinSettings;
        public GSGenData genData = new GSGenData();
        public GSPlanets Moons = new GSPlanets();
        /// <summary>The game's planet made from this body; not saved.</summary>
        [JsonIgnore] public PlanetData planetData;
        public GSPlanet() { }
        public GSPlanet(string name, string theme, int radius, float orbitRadius, float orbitInclination, float orbitalPeriod, float orbitPhase,
            float obliquity, float rotationPeriod, float rotationPhase)
        {
            Name = name; Theme = theme; Radius = radius; OrbitRadius = orbitRadius; OrbitInclination = orbitInclination; OrbitalPeriod = orbitalPeriod;
            OrbitPhase = orbitPhase; Obliquity = obliquity; RotationPeriod = rotationPeriod; RotationPhase = rotationPhase;
        }
        public float RadiusAU => Radius * Scale * 0.000025f;
        public GSTheme GsTheme => GSSettings.ThemeLibrary.TryGetValue(Theme, out var theme) ? theme : null;
        /// <summary>This body and all its moons, depth first.</summary>
        internal IEnumerable<GSPlanet> Bodies() => new[] { this }.Concat(Moons.SelectMany(m => m.Bodies()));
    }

    public sealed class GSStar
    {
        public string Name;
        public int Seed;
        public EStarType Type;
        public string Spectr;
        public float radius, physicsRadius, mass, luminosity, temperature, age, dysonRadius;
        public float MaxOrbit = 100;
        public bool Decorative;
        /// <summary>Position in the galaxy, in light years.</summary>
        public Vector3 position;
        public GSPlanets Planets = new GSPlanets();
        public GSGenData genData = new GSGenData();
        public float RadiusAU => radius * 0.02f;
        public int bodyCount => Bodies.Count();
        internal IEnumerable<GSPlanet> Bodies => Planets.SelectMany(p => p.Bodies());
    }

    public sealed class GSSettings
    {
        public static GSSettings Instance = new GSSettings();
        public int seed;
        public bool imported;
        public string birthPlanetName;
        public GSVein birthIron = new GSVein(), birthCopper = new GSVein();
        public List<GSStar> stars = new List<GSStar>();
        public Dictionary<string, GSTheme> themeLibrary = GSTheme.Library();

        /// <summary>Starts a new galaxy with this seed and the default theme library.</summary>
        public static void Reset(int seed) => Instance = new GSSettings { seed = seed };
        public static int Seed { get => Instance.seed; set => Instance.seed = value; }
        public static List<GSStar> Stars => Instance.stars;
        public static Dictionary<string, GSTheme> ThemeLibrary => Instance.themeLibrary;
        public static string BirthPlanetName { get => Instance.birthPlanetName; set => Instance.birthPlanetName = value; }
        public static GSVein BirthIron { get => Instance.birthIron; set => Instance.birthIron = value; }
        public static GSVein BirthCopper { get => Instance.birthCopper; set => Instance.birthCopper = value; }
        public static int StarCount => Stars.Count;
        public static int PlanetCount => Stars.Sum(s => s.bodyCount);
        public static GSPlanet BirthPlanet => Stars.SelectMany(s => s.Bodies).FirstOrDefault(p => p.Name == BirthPlanetName);
        public static GSStar BirthStar => Stars.FirstOrDefault(s => s.Bodies.Any(p => p.Name == BirthPlanetName));
    }

    public static class Utils
    {
        public static float CalculateOrbitPeriod(float orbitRadius, float speed = 0.0005f)
            => orbitRadius <= 0 ? 100000f : (float)(2 * Math.PI * orbitRadius / speed);
    }

    public static class GS2
    {
        public static bool SaveOrLoadWindowOpen, Vanilla;

        public sealed class Random
        {
            readonly System.Random random;
            public Random(int seed) { random = new System.Random(seed); }
            public int Next() => random.Next();
            public int Next(int max) => random.Next(max);
            public int Next(int min, int max) => random.Next(min, max);
            public double NextDouble() => random.NextDouble();
            public float NextFloat(float min, float max) => min + (float)random.NextDouble() * (max - min);
        }

        internal static readonly JsonSerializerOptions SaveJson = new JsonSerializerOptions
        {
            IncludeFields = true, IgnoreReadOnlyProperties = true, WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>Galactic Scale's part of a save, as JSON.</summary>
        public static string Export() => JsonSerializer.Serialize(GSSettings.Instance, SaveJson);

        /// <summary>Reads Galactic Scale's part of a save into GSSettings; false when it cannot be read.</summary>
        public static bool Import(string json)
        {
            GSSettings settings;
            try { settings = JsonSerializer.Deserialize<GSSettings>(json, SaveJson); }
            catch (JsonException) { return false; }
            if (settings?.stars == null || settings.themeLibrary == null) return false;
            settings.imported = true;
            GSSettings.Instance = settings;
            return true;
        }

        /// <summary>Planet ids are star id × 100 + body index + 1, bodies counted depth first.</summary>
        public static GSPlanet GetGSPlanet(PlanetData planet)
        {
            int star = planet.id / 100 - 1, body = planet.id % 100 - 1;
            if (star < 0 || star >= GSSettings.StarCount || body < 0) return null;
            return GSSettings.Stars[star].Bodies.Skip(body).FirstOrDefault();
        }

        /// <summary>Makes the game's galaxy from GSSettings, linking each body to its planet.</summary>
        public static GalaxyData CreateGalaxy()
        {
            var galaxy = new GalaxyData { seed = GSSettings.Seed, stars = new StarData[GSSettings.StarCount] };
            for (int s = 0; s < galaxy.stars.Length; s++)
            {
                var gsStar = GSSettings.Stars[s];
                var star = galaxy.stars[s] = new StarData { id = s + 1, index = s, name = gsStar.Name, seed = gsStar.Seed, type = gsStar.Type, galaxy = galaxy,
                    radius = gsStar.radius, uPosition = (VectorLF3)gsStar.position * 2400000.0 };
                var bodies = gsStar.Bodies.ToList();
                star.planets = new PlanetData[bodies.Count];
                for (int i = 0; i < bodies.Count; i++)
                {
                    var body = bodies[i];
                    var host = gsStar.Planets.Contains(body) ? null : star.planets.Take(i).LastOrDefault(p => bodies[p.index].Moons.Contains(body));
                    double angle = body.OrbitPhase * Math.PI / 180;
                    star.planets[i] = body.planetData = new PlanetData { id = star.id * 100 + i + 1, index = i, seed = body.Seed, name = body.Name, star = star, galaxy = galaxy,
                        radius = body.Radius * body.Scale, realRadius = body.Radius * body.Scale,
                        uPosition = (host?.uPosition ?? star.uPosition) + new VectorLF3(Math.Cos(angle), 0, Math.Sin(angle)) * (body.OrbitRadius * 40000.0) };
                }
            }
            return galaxy;
        }
    }

    public static class VeinAlgorithms
    {
        /// <summary>Plain amounts per unit of richness: solid nodes, and oil (0.7 gives 1.4 per second).</summary>
        const float SolidAmount = 60000, OilAmount = 50000;

        public static void GenerateVeinsGS2(GSPlanet gsPlanet)
        {
            var planet = gsPlanet.planetData;
            bool birth = gsPlanet.Name == GSSettings.BirthPlanetName;
            planet.data = new PlanetRawData { veinPool = new VeinData[64], veinCursor = 1, radius = planet.realRadius };
            planet.veinGroups = new VeinGroup[1];
            if (birth) AddSpecialVeins(gsPlanet);
            var rng = new GS2.Random(planet.seed);
            var bias = InitVeinGroupVector(planet, birth);
            foreach (var type in gsPlanet.veinSettings?.VeinTypes ?? new List<GSVeinType>())
                foreach (var vein in type.veins) AddGroup(planet, type.type, vein, bias, rng);
        }

        /// <summary>The birth planet's guaranteed iron and copper, placed like its other groups.</summary>
        public static void AddSpecialVeins(GSPlanet gsPlanet)
        {
            var planet = gsPlanet.planetData;
            var rng = new GS2.Random(planet.seed ^ 0x5350);
            var bias = InitVeinGroupVector(planet, true);
            AddGroup(planet, EVeinType.Iron, GSSettings.BirthIron, bias, rng);
            AddGroup(planet, EVeinType.Copper, GSSettings.BirthCopper, bias, rng);
        }

        /// <summary>Birth planets pull every group toward one side; elsewhere groups spread evenly.</summary>
        public static Vector3 InitVeinGroupVector(PlanetData planet, bool birth)
            => birth ? RandomDirection(new GS2.Random(planet.seed ^ 0x4249)) * 0.6f : Vector3.zero;

        /// <summary>Adds one node; the group index is 0-based and is stored in the node as index + 1.</summary>
        public static int AddVeinToPlanet(int amount, EVeinType veinType, Vector3 position, short groupIndex, PlanetData planet)
        {
            var raw = planet.data;
            if (raw.veinCursor >= raw.veinPool.Length) Array.Resize(ref raw.veinPool, raw.veinPool.Length * 2);
            int id = raw.veinCursor++;
            raw.veinPool[id] = new VeinData { id = id, type = veinType, amount = amount, pos = position, groupIndex = (short)(groupIndex + 1) };
            planet.veinGroups[groupIndex + 1].count++;
            planet.veinGroups[groupIndex + 1].amount += amount;
            return id;
        }

        static void AddGroup(PlanetData planet, EVeinType type, GSVein vein, Vector3 bias, GS2.Random rng)
        {
            short index = (short)(planet.veinGroups.Length - 1);
            var direction = (RandomDirection(rng) + bias).normalized;
            Array.Resize(ref planet.veinGroups, planet.veinGroups.Length + 1);
            planet.veinGroups[index + 1] = new VeinGroup { type = type, pos = direction };
            int nodes = type == EVeinType.Oil ? 1 : Math.Max(1, vein.count);
            int amount = Math.Max(1, (int)(vein.richness * (type == EVeinType.Oil ? OilAmount : SolidAmount)));
            for (int i = 0; i < nodes; i++)
                AddVeinToPlanet(amount, type, (direction + RandomDirection(rng) * .04f).normalized * planet.realRadius, index, planet);
        }

        internal static Vector3 RandomDirection(GS2.Random rng)
        {
            double z = rng.NextDouble() * 2 - 1, angle = rng.NextDouble() * 2 * Math.PI, r = Math.Sqrt(1 - z * z);
            return new Vector3((float)(r * Math.Cos(angle)), (float)(r * Math.Sin(angle)), (float)z);
        }
    }
}

namespace GalacticScale.Generators
{
    /// <summary>Star classes in the order of the birthStar preference (3 = G).</summary>
    static class StarClasses
    {
        internal static readonly string[] Letters = { "K", "M", "F", "G", "A", "B", "O", "WD", "RG", "YG", "WG", "BG", "NS", "BH" };

        internal static GSStar Make(int letter, int seed, string name, GS2.Random rng)
        {
            var (type, radius, luminosity, temperature) = Letters[letter] switch
            {
                "K" => (EStarType.MainSeqStar, .8f, .4f, 4500f), "M" => (EStarType.MainSeqStar, .5f, .08f, 3200f),
                "F" => (EStarType.MainSeqStar, 1.2f, 2.5f, 6500f), "G" => (EStarType.MainSeqStar, 1f, 1f, 5800f),
                "A" => (EStarType.MainSeqStar, 1.7f, 15f, 8500f), "B" => (EStarType.MainSeqStar, 3f, 400f, 20000f),
                "O" => (EStarType.MainSeqStar, 7f, 10000f, 35000f), "WD" => (EStarType.WhiteDwarf, .3f, .03f, 12000f),
                "NS" => (EStarType.NeutronStar, .2f, .01f, 600000f), "BH" => (EStarType.BlackHole, .2f, .001f, 0f),
                _ => (EStarType.GiantStar, 20f, 150f, 4000f),
            };
            return new GSStar { Name = name, Seed = seed, Type = type, Spectr = Letters[letter], radius = radius, physicsRadius = radius * 1200,
                luminosity = luminosity, temperature = temperature, mass = radius, dysonRadius = radius * 2,
                position = VeinAlgorithms.RandomDirection(rng) * (float)(Math.Sqrt(rng.NextDouble()) * 40) };
        }

        /// <summary>A star's own plain system: one planet at 1 AU.</summary>
        internal static GSPlanet PlainPlanet(GSStar star, bool birth, GS2.Random rng)
        {
            string theme = birth ? "Mediterranean" : "Barren";
            // Each star gets exactly one planet, with no moons, at orbit radius 1, whereas the
            // real Galactic Scale generators give systems several planets.
            var planet = new GSPlanet(star.Name + " 1", theme, 200, 1, 0, Utils.CalculateOrbitPeriod(1), 0, 0, 600, 0)
                { Seed = rng.Next(), veinSettings = GSSettings.ThemeLibrary[theme].VeinSettings.Clone() };
            star.Planets = new GSPlanets { planet };
            return planet;
        }
    }

    public class GS2Generator2
    {
        readonly Dictionary<string, Val> preferences = new Dictionary<string, Val>();
        Dictionary<GSStar, List<Orbit>> starOrbits = new Dictionary<GSStar, List<Orbit>>();
        GSStar birthStar;
        GSPlanet birthPlanet;
        GS2.Random random;

        public class Orbit
        {
            public float radius;
            public List<GSPlanet> planets = new List<GSPlanet>();
            public Orbit(float radius) { this.radius = radius; }
        }

        public void OnUpdate(string key, Val val) => preferences[key] = val;
        Val Preference(string key) => preferences.TryGetValue(key, out var value) ? value : new Val();

        public void Generate(int starCount)
        {
            random = new GS2.Random(GSSettings.Seed);
            GenerateStars(starCount);
            foreach (var star in GSSettings.Stars)
                if (!star.Decorative) { GeneratePlanetsForStar(star); NamePlanets(star); }
            foreach (var orbits in starOrbits.Values)
                foreach (var orbit in orbits)
                {
                    float start = random.NextFloat(0, 360);
                    for (int i = 0; i < orbit.planets.Count; i++) orbit.planets[i].OrbitPhase = (start + i * 360f / orbit.planets.Count) % 360;
                }
            GSSettings.BirthPlanetName = birthPlanet.Name;
        }

        /// <summary>The birth star first, then each class's minimum, then draws weighted by the freq preferences.</summary>
        void GenerateStars(int starCount)
        {
            var letters = new List<int> { Preference("birthStar").Int(3) };
            for (int i = 0; i < StarClasses.Letters.Length; i++)
                for (int n = Preference(StarClasses.Letters[i] + "minStars").Int(); n > 0; n--) letters.Add(i);
            var weights = StarClasses.Letters.Select(l => Math.Max(0, Preference("freq" + l).Int(1))).ToArray();
            while (letters.Count < starCount)
            {
                int draw = random.Next(Math.Max(1, weights.Sum())), pick = 0;
                while (pick < weights.Length - 1 && draw >= weights[pick]) draw -= weights[pick++];
                letters.Add(pick);
            }
            GSSettings.Stars.Clear();
            for (int i = 0; i < starCount; i++)
            {
                GSSettings.Stars.Add(StarClasses.Make(letters[i], random.Next(), NameGen._RandomStarName(random.Next(), null), random));
            }
            birthStar = GSSettings.Stars[0];
        }

        void GeneratePlanetsForStar(GSStar star)
        {
            var planet = StarClasses.PlainPlanet(star, star == birthStar, random);
            var orbit = new Orbit(planet.OrbitRadius);
            orbit.planets.Add(planet);
            starOrbits[star] = new List<Orbit> { orbit };
            if (star == birthStar) birthPlanet = planet;
        }

        public void NamePlanets(GSStar star)
        {
            for (int i = 0; i < star.Planets.Count; i++) star.Planets[i].Name = star.Name + " " + (i + 1);
        }
    }

    public class GS2Generator3
    {
        GS2.Random random;

        public void Generate(int starCount)
        {
            random = new GS2.Random(GSSettings.Seed);
            GenerateStars(starCount);
            foreach (var star in GSSettings.Stars) StarClasses.PlainPlanet(star, star == GSSettings.Stars[0], random);
            GSSettings.BirthPlanetName = GSSettings.Stars[0].Planets[0].Name;
        }

        void GenerateStars(int starCount)
        {
            GSSettings.Stars.Clear();
            for (int i = 0; i < starCount; i++)
                GSSettings.Stars.Add(StarClasses.Make(i == 0 ? 3 : random.Next(7), random.Next(), NameGen._RandomStarName(random.Next(), null), random));
        }
    }
}
