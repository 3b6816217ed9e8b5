/*
 * Builds star systems to fixed rules, then adjusts their deposits and checks the result. Configure
 * pushes generator settings. PrepareStars then gives each star a profile index and sets up the
 * birth star. BuildSystem fills each star's planet list: BuildSolar handles the birth star and
 * BuildVaried handles the rest. It then scales every orbit by OrbitScale and fills the caller's
 * orbit cache. Finish edits vein settings on every non-gas body, adds placeholder marker themes to
 * ThemeLibrary and calls Validate, which throws when any layout, naming, size or deposit rule
 * fails. Because the markers make IsManagedGalaxy true, Finish runs its body pass only once per
 * galaxy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalacticScale;
using GalacticScale.Generators;
using UnityEngine;

namespace BetterSolarSystem
{
    public static class BalancedGeneration
    {
        /// <summary>
        /// IsManagedGalaxy checks whether ThemeLibrary holds this key, and Finish adds it, so a
        /// later Finish call returns before touching any body.
        /// </summary>
        public const string SaveMarker = "GS2Tweaks.Balanced.v2";
        public const string ResourceMarker = "GS2Tweaks.Resources.v2.2";
        public const string LayoutMarker = "GS2Tweaks.Layout.v2.3";
        /// <summary>
        /// BuildSystem applies this factor after a system is built, to every planet and moon radius
        /// and to the star's orbit bounds; a base orbit of 1 ends at 1.5.
        /// </summary>
        public const float OrbitScale = 1.5f;
        /// <summary>
        /// Finish, ApplySolarResourceRoles and UpgradeSun match bodies by these exact strings, and
        /// BuildSolar gives the same constants to the bodies it creates, so a change here moves
        /// both sides together.
        /// </summary>
        public const string JupiterName="\u6728\u661f",
            IoName="\u6728\u536b\u4e00",HomeName="\u6728\u536b\u4e8c",
            GanymedeName="\u6728\u536b\u4e09",CallistoName="\u6728\u536b\u56db",
            SunMarker="GS2Tweaks.Sun.v2.1";
        public static bool Enabled=true;
        /// <summary>
        /// These are base orbits for BuildSolar's eight planets, before OrbitScale. Each body's
        /// luminosity is 1/r² of this value, then clamped by Place.
        /// </summary>
        public static readonly float[] SolarOrbits={0.387f,0.723f,1,1.524f,5.203f,9.537f,19.191f,30.069f};
        /// <summary>
        /// The seven entries follow the order of the profile indices 0 to 6, the same order Layouts
        /// uses.
        /// </summary>
        public static readonly string[] Profiles={"温带多行星","紧凑岩质","外侧巨行星","热木星","海洋群岛","巨星远轨","遗迹资源"};
        static readonly string[] StarLetters={"K","M","G","F","A","B","O","WD","RG","YG","WG","BG","NS","BH"};
        /// <summary>
        /// Paired by index with StarLetters, so both arrays must keep 14 entries in the same order.
        /// </summary>
        static readonly int[] Frequencies={16,16,14,12,9,7,5,5,3,2,2,3,3,3};
        /// <summary>
        /// Indexed by the profile value PrepareStars stores. BuildVaried samples count evenly
        /// spaced points along a row and interpolates between neighbouring entries.
        /// </summary>
        static readonly float[][] Layouts={
            new[]{0.4f,0.75f,1,1.3f,1.7f,3.1f,6},      // temperate
            new[]{0.28f,0.48f,0.73f,1,1.32f,1.8f,3},  // compact rocky
            new[]{0.42f,0.8f,1.15f,2.5f,4.5f,8,13},   // sparse gas giants
            new[]{0.3f,0.8f,1.1f,1.55f,3f,6.5f},      // hot Jupiter
            new[]{0.45f,0.83f,1.08f,1.35f,2f,4.8f,9}, // ocean
            new[]{1,1.8f,3,5.3f,9,15},                // giant distant
            new[]{0.4f,0.7f,1.2f,2.1f,4f,7.5f}
        };
        public static bool IsManagedGalaxy=>GSSettings.ThemeLibrary!=null&&
            GSSettings.ThemeLibrary.ContainsKey(SaveMarker);
        /// <summary>
        /// Runs before generation. It feeds each named option to the generator through OnUpdate
        /// wrapped in a Val.
        /// </summary>
        public static void Configure(GS2Generator2 gen,int starCount)
        {
            // Reseeds the shared vein random from the galaxy seed, so the same seed repeats vein
            // draws.
            GSVeinType.random=new GS2.Random(GSSettings.Seed);
            GSSettings.BirthIron=new GSVein(18,.1f);
            GSSettings.BirthCopper=new GSVein(18,.1f);
            Action<string,object> set=(k,v)=>gen.OnUpdate(k,new Val(v));
            set("birthStar",3);set("birthPlanetSize",300);set("birthPlanetMoon",true);
            set("birthPlanetGasMoon",true);set("birthPlanetUnlock",true);
            set("birthPlanetSiTi",false);set("birthRareDisable",false);
            set("noRaresStartingSystem",true);set("starSizeMulti",2f);
            set("galaxyDensity",11);
            set("luminosityBoost",1f);set("binaryChance",0);
            set("secondarySatellites",false);set("hugeGasGiants",true);
            set("cometsEnabled",false);
            // Only sizes 50, 200 and 300 are switched on, the same rocky sizes Validate accepts.
            foreach(int radius in new[]{20,50,100,200,300,400,500})
                set("limitPlanetSize"+radius,radius==50||radius==200||radius==300);
            for(int i=0;i<StarLetters.Length;i++)
            {
                string letter=StarLetters[i];
                set("freq"+letter,Frequencies[i]);
                // Sets minimum star counts per type from the galaxy size: 128 stars gives 2, NS
                // and BH double to 4, and O triples to 6. With 40 stars every type gets 1 and
                // nothing is multiplied. Below 32 stars every type gets 0.
                int per64=starCount>=32?Math.Max(1,starCount/64):0;
                if(starCount>=64 && (letter=="BH"||letter=="NS"))per64*=2;
                if(starCount>=64 && letter=="O") per64*=3;
                set(letter+"minStars",per64);
                set(letter+"luminosityBoost",1f);
            }
        }
        /// <summary>
        /// Must run before BuildSystem, because BuildVaried reads the balancedProfile value written
        /// here.
        /// </summary>
        public static void PrepareStars(GSStar birthStar)
        {
            // XOR with a fixed constant makes this stream differ from others seeded from the same
            // galaxy seed.
            var rng=new GS2.Random(GSSettings.Seed^0x53656374);
            var normals=GSSettings.Stars.Where(s=>!s.Decorative && s!=birthStar &&
                s.Type==EStarType.MainSeqStar).ToList();
            // A Fisher-Yates shuffle, so profile assignment is random but repeatable for a seed.
            for(int i=normals.Count-1;i>0;i--)
            {
                int j=rng.Next(i+1);var temp=normals[i];normals[i]=normals[j];normals[j]=temp;
            }
            // Cycling i%5 spreads profiles 0 to 4 nearly evenly. With 12 stars, profiles 0 and 1
            // get three stars each and profiles 2 to 4 get two each.
            for(int i=0;i<normals.Count;i++)
                normals[i].genData.Set("balancedProfile",i%5);
            // This loop also covers decorative stars and the birth star. The birth star's value is
            // overwritten with -1 below, and BuildSolar never reads it.
            foreach(var s in GSSettings.Stars)if(s.Type==EStarType.GiantStar)
                s.genData.Set("balancedProfile",5);
            else if(s.Type!=EStarType.MainSeqStar)s.genData.Set("balancedProfile",6);
            birthStar.Name="\u592A\u9633 · Sol";
            birthStar.radius=6;birthStar.physicsRadius=7200;birthStar.mass=1;
            birthStar.luminosity=1;birthStar.temperature=5772;birthStar.age=.46f;
            birthStar.dysonRadius=1;
            birthStar.genData.Set("balancedProfile",-1);
            // Ordinal dedupe: the first star with a name keeps it, and later duplicates try the
            // base name plus " · 2", " · 3" and so on until one is free. Three stars named A
            // become A, A · 2 and A · 3. Validate throws on duplicate star names.
            var names=new HashSet<string>(StringComparer.Ordinal);
            foreach(var s in GSSettings.Stars)
            {
                string name=s.Name;
                for(int suffix=2;!names.Add(s.Name);suffix++)
                    s.Name=name+" · "+suffix;
            }
        }
        /// <summary>
        /// Returns false only when disabled. Otherwise it discards the star's existing planets,
        /// builds new ones and records one Orbit entry per planet in orbitCache under this star.
        /// </summary>
        public static bool BuildSystem(GSStar star,bool birth,ref GSPlanet birthPlanet,
            Dictionary<GSStar,List<GS2Generator2.Orbit>> orbitCache)
        {
            if(!Enabled)return false;
            // Imported saves are refused with an exception instead of being rebuilt.
            if(GSSettings.Instance.imported) throw new InvalidOperationException(
                "Balanced generation cannot rebuild an imported save.");
            // Seeded per star, so each system is repeatable no matter what order stars are built
            // in.
            var rng=new GS2.Random(star.Seed^0x506C616E);
            star.Planets=new GSPlanets();
            if(birth)BuildSolar(star,rng,ref birthPlanet);
            else BuildVaried(star,rng);
            // Both builders set genData bounds in base units. Orbits and these four keys are
            // scaled together, so their ratios stay unchanged.
            foreach(var planet in star.Planets)ExpandOrbits(planet);
            foreach(var key in new[]{"minOrbit","maxOrbit","minHZ","maxHZ"})
                star.genData.Set(key,star.genData.Get(key).Float(-1)*OrbitScale);
            star.MaxOrbit*=OrbitScale;
            var orbits=new List<GS2Generator2.Orbit>();
            // Each planet gets its own Orbit holding just that planet, in the same order as
            // star.Planets.
            foreach(var planet in star.Planets){var o=new GS2Generator2.Orbit(planet.OrbitRadius);
                o.planets.Add(planet);orbits.Add(o);}
            orbitCache[star]=orbits;
            star.genData.Set("balancedBuilt",true);
            return true;
        }
        /// <summary>
        /// Scales a body's orbit and recurses into its moons, so every moon radius measured from
        /// its host grows by the same factor.
        /// </summary>
        static void ExpandOrbits(GSPlanet body)
        {
            bool locked=Math.Abs(body.RotationPeriod-body.OrbitalPeriod)<.001;
            body.OrbitRadius*=OrbitScale;
            body.OrbitalPeriod=Utils.CalculateOrbitPeriod(body.OrbitRadius,.0005f);
            if(locked)body.RotationPeriod=body.OrbitalPeriod;
            foreach(var moon in body.Moons)ExpandOrbits(moon);
        }
        /// <summary>
        /// Gas bodies get Scale 10, so radius 330 acts as 3300; Validate requires at least 1000.
        /// Vein settings are cloned from the theme so per-body edits leave the library theme
        /// unchanged. Every later value drawn from the same rng depends on how many draws happen
        /// here and in what order.
        /// </summary>
        static GSPlanet Body(string name,string theme,int radius,bool gas,GS2.Random rng)
            =>new GSPlanet(name,theme,radius,0,0,1,rng.Next(360),0,600,rng.Next(360))
            {Scale=gas?10:1,Seed=rng.Next(),OrbitLongitude=rng.Next(360),
             Obliquity=rng.NextFloat(0,28),OrbitInclination=rng.NextFloat(0,4),
             RotationPeriod=gas?rng.Next(240,720):rng.Next(420,1800),
             veinSettings=GSSettings.ThemeLibrary[theme].VeinSettings.Clone()};
        /// <summary>
        /// Luminosity is clamped to .06–4. Mercury's 1/0.387² ≈ 6.68 becomes 4, and Neptune's ≈
        /// .0011 becomes .06.
        /// </summary>
        static void Place(GSPlanet body,float orbit,float solar)
        {
            body.OrbitRadius=orbit;body.OrbitalPeriod=Utils.CalculateOrbitPeriod(orbit,.0005f);
            body.Luminosity=Mathf.Clamp(solar,.06f,4);
        }
        /// <summary>
        /// Every moon's rotation period equals its orbital period, so ExpandOrbits treats it as
        /// locked. The luminosity of 1 set by Place is replaced by the host's value in each caller,
        /// except for the birth moon in BuildSolar.
        /// </summary>
        static void AddMoon(GSPlanet host,string name,string theme,int radius,float orbit,GS2.Random rng)
        {
            var moon=Body(name,theme,radius,false,rng);
            Place(moon,orbit,1);moon.genData.Set("hosttype","planet");moon.genData.Set(
                "hostname",host.Name);moon.OrbitInclination=rng.NextFloat(0,8);
            moon.RotationPeriod=moon.OrbitalPeriod;
            host.Moons.Add(moon);
        }
        static void BuildSolar(GSStar star,GS2.Random rng,ref GSPlanet birthPlanet)
        {
            string[] names={"\u6c34\u661f","\u91d1\u661f","\u5730\u7403","\u706b\u661f",JupiterName,"\u571f\u661f","\u5929\u738b\u661f","\u6d77\u738b\u661f"};
            string[] themes={"Barren","VolcanicAsh","Mediterranean","Gobi","GasGiant","GasGiant2","IceGiant","IceGiant2"};
            int[] radii={200,300,300,200,330,280,120,120};
            float[] inclination={7,3.4f,0,1.85f,1.3f,2.49f,.77f,1.77f};
            float[] obliquity={.034f,177.4f,23.44f,25.19f,3.13f,26.73f,97.77f,28.32f};
            // Indices 4 and up (Jupiter outwards) are built as gas bodies.
            for(int i=0;i<SolarOrbits.Length;i++)
            {
                var p=Body(names[i],themes[i],radii[i],i>=4,rng);
                p.OrbitInclination=inclination[i];p.Obliquity=obliquity[i];
                Place(p,SolarOrbits[i],1/(SolarOrbits[i]*SolarOrbits[i]));
                p.genData.Set("hosttype","star");p.genData.Set("hostname",star.Name);
                star.Planets.Add(p);
            }
            AddMoon(star.Planets[2],"\u6708\u7403","Barren",200,.04f,rng);
            var jupiter=star.Planets[4];
            AddMoon(jupiter,IoName,"Lava",200,.115f,rng);
            AddMoon(jupiter,HomeName,"Prairie",300,.175f,rng);
            AddMoon(jupiter,GanymedeName,"IceGelisol",200,.245f,rng);
            AddMoon(jupiter,CallistoName,"IceGelisol2",200,.325f,rng);
            AddMoon(jupiter,"\u6728\u536b\u4e94","Barren",50,.395f,rng);
            // Moons[1] is the second moon added to Jupiter: the Prairie body of radius 300.
            // Validate requires the birth body to be exactly such a moon.
            birthPlanet=jupiter.Moons[1];
            birthPlanet.genData.Set("birthPlanet",true);
            birthPlanet.RotationPeriod=600;birthPlanet.Obliquity=8;
            AddMoon(star.Planets[5],"\u571f\u536b\u4e8c","IceLake",200,.11f,rng);
            AddMoon(star.Planets[5],"\u571f\u536b\u516d","AshenGelisol",200,.19f,rng);
            AddMoon(star.Planets[5],"\u571f\u536b\u516b","IceGelisol2",200,.28f,rng);
            AddMoon(star.Planets[6],"\u5929\u536b\u4e09","IceGelisol3",200,.07f,rng);
            AddMoon(star.Planets[6],"\u5929\u536b\u56db","CrystalDesert",200,.13f,rng);
            AddMoon(star.Planets[7],"\u6d77\u536b\u4e00","IceGelisol",200,.08f,rng);
            // At 2.77 it lies between the fourth and fifth base orbits; the sort moves it into
            // place.
            var ceres=Body("\u8c37\u795e\u661f","Barren",50,false,rng);Place(ceres,2.77f,.13f);
            star.Planets.Add(ceres);
            var pluto=Body("\u51a5\u738b\u661f","IceGelisol",50,false,rng);Place(pluto,39.482f,.06f);
            pluto.OrbitInclination=17.16f;
            AddMoon(pluto,"\u5361\u620e","IceGelisol2",50,.025f,rng);star.Planets.Add(pluto);
            // Validate walks planets in list order and needs ascending orbits, so the appended
            // bodies must be sorted in.
            star.Planets.Sort((a,b)=>a.OrbitRadius.CompareTo(b.OrbitRadius));
            // These values are in base units; BuildSystem multiplies them by 1.5, so maxOrbit 42
            // becomes 63, beyond the outermost body at 39.482 × 1.5 ≈ 59.2.
            star.genData.Set("minOrbit",.3f);star.genData.Set("maxOrbit",42);
            star.genData.Set("minHZ",.95f);star.genData.Set("maxHZ",1.67f);
            foreach(var p in star.Planets)foreach(var m in p.Moons)
                m.Luminosity=m==birthPlanet?1:p.Luminosity;
        }
        /// <summary>
        /// Chooses the gas slots for each profile. With 7 slots, profile 0 puts gas at slots 5 and
        /// 6, and profile 2 at slots 3 to 6. Profile 3 puts gas at the first and last slots, and
        /// profiles 1 and 6 at the last slot only.
        /// </summary>
        static bool GasSlot(int profile,int i,int length)
        {
            if(profile==2)return i>=3;if(profile==3)return i==0||i==length-1;
            if(profile==1||profile==6)return i==length-1;return i>=length-2;
        }
        /// <summary>
        /// Maps an unscaled layout distance to a heat band; 1.0 gives Temperate and 5 gives Frozen.
        /// </summary>
        static EThemeHeat Heat(float distance)
        {
            if(distance<.5f)return EThemeHeat.Hot;
            if(distance<.82f)return EThemeHeat.Warm;
            if(distance<=1.7f)return EThemeHeat.Temperate;
            if(distance<5)return EThemeHeat.Cold;
            return EThemeHeat.Frozen;
        }
        static string Theme(GS2.Random rng,EThemeHeat heat,int radius,bool moon,bool habitable,
            HashSet<string> used)
        {
            // The band for heat index i runs from limits[i] up to limits[i-1], or up to 6 when i
            // is 0. Index 2 therefore accepts theme temperatures in [0, 1).
            float[] limits={3,1,0,-3,-6,6};int i=(int)heat;
            float low=limits[i],high= i==0?6:limits[i-1];
            var valid=GSSettings.ThemeLibrary.Values.Where(t=>(t.ThemeType==EThemeType.RockyPlanet||
                t.ThemeType==(moon?EThemeType.MoonAnomaly:EThemeType.GasGiant))&&
                t.PlanetType!=EPlanetType.Gas&&t.MinRadius<=radius&&t.MaxRadius>=radius&&
                t.Temperature>=low&&t.Temperature<high&&(!habitable||t.Habitable))
                .Select(t=>t.Name).Distinct().OrderBy(n=>n,StringComparer.Ordinal).ToList();
            if(valid.Count==0)throw new InvalidOperationException(
                "No supported theme for "+heat+"/"+radius);
            // Themes not yet used in this star are preferred; once every match is used, repeats
            // are allowed.
            var fresh=valid.Where(n=>!used.Contains(n)).ToList();
            if(fresh.Count>0)valid=fresh;
            var chosen=valid[rng.Next(valid.Count)];used.Add(chosen);return chosen;
        }
        static void BuildVaried(GSStar star,GS2.Random rng)
        {
            int profile=star.genData.Get("balancedProfile").Int();
            // Count and outer-body draws use their own stream, so they stay the same however many
            // draws the main rng makes.
            var countRng=new GS2.Random(star.Seed^0x436F756E);
            int draw=countRng.Next(100);
            // Planet counts by chance: 1 at 12%, 2 at 20%, 3 at 22%, 4 at 18%, 5 at 12%, 6 at 8%,
            // 7 at 5% and 8 at 3%.
            int count=draw<12?1:draw<32?2:draw<54?3:draw<72?4:draw<84?5:draw<92?6:draw<97?7:8;
            star.genData.Set("primaryCount",count);
            var layout=Layouts[profile];var orbits=new float[count];
            for(int i=0;i<count;i++)
            {
                // With 3 planets and a 7-entry row, i=1 gives pos 3 and takes layout[3] exactly. A
                // single planet uses pos .3×6=1.8, which lerps 80% of the way from layout[1] to
                // layout[2]; profile 6 uses .55 instead.
                float pos=(count==1?(profile==6?.55f:.3f):(float)i/(count-1))*(layout.Length-1);
                int lo=(int)pos,hi=Math.Min(lo+1,layout.Length-1);
                orbits[i]=Mathf.Lerp(layout[lo],layout[hi],pos-lo);
            }
            // The fourth root of luminosity stretches the layout: luminosity 16 gives 2.
            // Luminosity is floored at .05 before the root, and the result is clamped to .7–2.2.
            float scale=Mathf.Clamp((float)Math.Pow(Math.Max(.05f,star.luminosity),.25),.7f,2.2f);
            float habLow=star.RadiusAU*1.3f;var used=new HashSet<string>();
            // cursor is the outer edge of the last placed envelope, so the next body can be pushed
            // clear of it.
            float cursor=star.RadiusAU+.05f;
            for(int i=0;i<orbits.Length;i++)
            {
                // A lone planet is never gas, and slot 0 is gas only for profile 3.
                bool gas=count>1&& GasSlot(profile,i,orbits.Length)&&(i>0 || profile==3);
                // Distant slots, at 4 or more layout units, get the smaller ice giant
                // sizes of 120 to 180 and the IceGiant themes. Closer slots get 220 to 400 with
                // the GasGiant themes.
                bool distant=orbits[i]>=4f;
                // A two-planet profile-3 system gets only its inner slot as gas.
                if(profile==3 && count==2 && i==1)gas=false;
                // Gas radii run 120–180 when distant and 220–400 otherwise, in steps of 10. Rocky
                // bodies are 300 with 55% chance, else 200.
                int radius=gas?(distant?rng.Next(12,19)*10:rng.Next(22,41)*10):
                    (rng.NextDouble()<.55?300:200);
                // Profile 6 ignores distance: its first three slots are Cold and later ones
                // Frozen.
                EThemeHeat heat=profile==6? (i<3?EThemeHeat.Cold:EThemeHeat.Frozen):Heat(orbits[i]);
                string theme=gas?(distant?(i%2==0?"IceGiant":"IceGiant2"):(i%2==0?"GasGiant":"GasGiant2")):
                    Theme(rng,heat,radius,false,profile==4&&heat==EThemeHeat.Temperate,used);
                // Gas bodies get 1–3 moons in profile 2 and 0–2 otherwise. A rocky body of radius
                // 300 gets one moon 15% of the time.
                var p=Body(star.Name+" "+(i+1),theme,radius,gas,rng);int moonCount=gas?(profile==2?rng.Next(1,4):rng.Next(0,3)):
                (radius==300&&rng.NextDouble()<.15?1:0);
                // The first moon sits .035 beyond the host's radius, and later moons are spaced
                // .035–.06 apart.
                float moonOrbit=p.RadiusAU+.035f;
                for(int j=0;j<moonCount;j++)
                {
                    string moonTheme=Theme(rng,heat,200,true,false,used);
                    AddMoon(p,p.Name+"-"+(j+1),moonTheme,200,moonOrbit,rng);
                    moonOrbit+=.035f+rng.NextFloat(0,.025f);
                }
                // Takes the larger of two orbits: the scaled layout orbit with ±3% jitter, or a
                // spot clearing the previous envelope plus this one with a .06 gap. The second
                // keeps envelopes apart as Validate requires.
                float desired=Math.Max(habLow+orbits[i]*scale*rng.NextFloat(.97f,1.03f),
                    cursor+Envelope(p)+.06f);
                // Luminosity comes from the unscaled layout distance, not from the orbit actually
                // used.
                Place(p,desired,1/(orbits[i]*orbits[i]));
                foreach(var moon in p.Moons)moon.Luminosity=p.Luminosity;
                p.genData.Set("hosttype","star");p.genData.Set("hostname",star.Name);
                star.Planets.Add(p);cursor=desired+Envelope(p);
            }
            {
                // Adds at most one small outer body, with 65% chance in profile 6 and 25% in the
                // others.
                int outer=countRng.NextDouble()<(profile==6?.65:.25)?1:0;
                for(int i=0;i<outer;i++)
                {
                    string theme=Theme(rng,i==0?EThemeHeat.Frozen:EThemeHeat.Cold,50,false,false,used);
                    var p=Body(star.Name+" · "+(i==0?"外带":"碎片"),theme,50,false,rng);
                    Place(p,cursor+.35f+.3f*i,.06f);p.OrbitInclination=rng.NextFloat(8,24);
                    star.Planets.Add(p);cursor=p.OrbitRadius+p.RadiusAU;
                }
            }
            var asteroidRng=new GS2.Random(star.Seed^0x536D616C);
            // Only gas hosts with two or more moons can take a small moon here.
            var sandHosts=star.Planets.Where(p=>p.Scale==10&&p.Moons.Count>=2).ToList();
            int plannedMoons=star.Planets.Sum(p=>p.Moons.Count);
            // One small moon per three planned moons, capped by the number of hosts: 7 moons and 3
            // hosts give 2. Every moon built above has radius 200, so small moons stay fewer than
            // normal ones, as Validate demands.
            int asteroids=Math.Min(sandHosts.Count,plannedMoons/3);
            for(int i=0;i<asteroids;i++)
            {
                var host=sandHosts[i];
                float firstMoonInnerEdge=host.Moons[0].OrbitRadius-host.Moons[0].RadiusAU;
                // Halfway between the host's surface and the first moon's inner edge; for example
                // radius .01 and an inner edge of .05 give .03.
                float orbit=host.RadiusAU+(firstMoonInnerEdge-host.RadiusAU)*.5f;
                AddMoon(host,host.Name+" · 星砂",host.Theme.StartsWith("IceGiant")?"IceGelisol2":"Barren",
                    50,orbit,asteroidRng);
                // Re-sorting keeps moons in ascending order, which the moon-overlap check in
                // Validate needs.
                host.Moons.Sort((a,b)=>a.OrbitRadius.CompareTo(b.OrbitRadius));
                foreach(var moon in host.Moons)moon.Luminosity=host.Luminosity;
            }
            star.genData.Set("minOrbit",star.RadiusAU+.05f);
            star.genData.Set("maxOrbit",cursor+1);
            star.genData.Set("minHZ",habLow+.82f*scale);star.genData.Set("maxHZ",habLow+1.7f*scale);
        }
        /// <summary>
        /// Returns how far a body's system reaches from its centre, recursing through moons. Radius
        /// .01 with a moon at .05 of radius .002 gives .052.
        /// </summary>
        public static float Envelope(GSPlanet body)
        {
            float furthest=body.RadiusAU;
            foreach(var moon in body.Moons)furthest=Math.Max(furthest,moon.OrbitRadius+Envelope(moon));
            return furthest;
        }
        /// <summary>
        /// Pre-order walk: the body first, then each moon's subtree. Callers use Skip(1) to get
        /// only moons.
        /// </summary>
        public static IEnumerable<GSPlanet> Bodies(GSPlanet body)
        {
            yield return body;
            foreach(var moon in body.Moons)foreach(var child in Bodies(moon))yield return child;
        }
        /// <summary>
        /// Keeps an existing non-rare type if any of its veins has a positive count. Otherwise it
        /// creates or overwrites the type with `groups` identical veins.
        /// </summary>
        static void EnsureVein(GSPlanet body,EVeinType kind,int groups,int count,float richness)
        {
            var type=body.veinSettings.VeinTypes.FirstOrDefault(v=>v.type==kind);
            if(type!=null && !type.rare && type.veins.Any(v=>v.count>0))return;
            if(type==null){type=new GSVeinType(kind);body.veinSettings.VeinTypes.Add(type);}
            type.rare=false;type.veins=new List<GSVein>();
            for(int i=0;i<groups;i++)type.veins.Add(new GSVein(count,richness));
        }
        /// <summary>
        /// Removing the type first forces EnsureVein to rebuild it with the given values.
        /// </summary>
        static void SetVein(GSPlanet body,EVeinType kind,int groups,int count,float richness)
        {
            body.veinSettings.VeinTypes.RemoveAll(v=>v.type==kind);
            EnsureVein(body,kind,groups,count,richness);
        }
        internal static void ApplySolarResourceRoles(GSPlanet body,bool birth)
        {
            if(birth)
            {
                // Removes every vein type whose enum value is above 7 from the birth body.
                body.veinSettings.VeinTypes.RemoveAll(v=>(int)v.type>7);
                SetVein(body,EVeinType.Silicium,1,16,.35f);
                SetVein(body,EVeinType.Titanium,1,16,.35f);
                SetVein(body,EVeinType.Bamboo,1,16,.45f);
                EnsureVein(body,EVeinType.Iron,6,20,.8f);
                EnsureVein(body,EVeinType.Copper,4,20,.8f);
                EnsureVein(body,EVeinType.Coal,4,20,.8f);
                EnsureVein(body,EVeinType.Stone,4,20,.7f);
                EnsureVein(body,EVeinType.Oil,6,1,.7f);
                return;
            }
            if(body.Name==GanymedeName)
            {
                SetVein(body,EVeinType.Fireice,3,20,.9f);
                SetVein(body,EVeinType.Grat,2,20,.8f);
            }
            else if(body.Name==CallistoName)
            {
                SetVein(body,EVeinType.Silicium,3,20,1);
                SetVein(body,EVeinType.Titanium,3,20,1);
                SetVein(body,EVeinType.Fractal,2,20,.8f);
            }
            else if(body.Name=="地球")
            {
                EnsureVein(body,EVeinType.Bamboo,2,20,.8f);
                EnsureVein(body,EVeinType.Crysrub,2,20,.8f);
            }
        }
        /// <summary>
        /// 80 nodes for radius 50, 384 for the birth body and 420 otherwise. NormalizeResources
        /// trims to this base figure.
        /// </summary>
        static int BaseNodeBudget(GSPlanet body)
            =>body.Radius==50?80:(body.genData?.Get("birthPlanet")?.Bool()??false)?384:420;
        /// <summary>
        /// Radius-300 bodies get double because NormalizeResources duplicates their non-oil veins
        /// after trimming to the base budget.
        /// </summary>
        public static int NodeBudget(GSPlanet body)
            =>BaseNodeBudget(body) * (body.Radius==300 ? 2 : 1);
        /// <summary>
        /// An oil group counts as one node; any other vein counts its own count, at least 1.
        /// </summary>
        public static int Nodes(GSPlanet body)
        {
            if(body.veinSettings==null)return 0;int total=0;
            foreach(var type in body.veinSettings.VeinTypes)foreach(var vein in type.veins)
                total+=type.type==EVeinType.Oil?1:Math.Max(1,vein.count);
            return total;
        }
        /// <summary>
        /// Gas bodies are skipped. For the rest it rerolls vein counts, trims to the base budget
        /// while keeping each type's total count×richness, and then doubles veins on radius-300
        /// bodies.
        /// </summary>
        public static void NormalizeResources(GSPlanet body)
        {
            if(body.Scale==10 || body.veinSettings==null)return;
            var types=body.veinSettings.VeinTypes;types.RemoveAll(vt=>vt.veins.Count==0);
            // Small bodies keep up to five types: those with enum values above 7 first, then by
            // ascending value. Each keeps one vein at a quarter of its richness, floored at .1
            // first, so .8 becomes .2.
            if(body.Radius==50)
            {
                // Keep one deposit from up to five resource classes.
                var retained=types.OrderByDescending(vt=>(int)vt.type>7)
                    .ThenBy(vt=>(int)vt.type).Take(5).ToList();
                types.RemoveAll(vt=>!retained.Contains(vt));
                foreach(var type in types)
                    type.veins=type.veins.Take(1).Select(v=>new GSVein(v.count,
                        Math.Max(.1f,v.richness)*.25f)).ToList();
            }
            var rng=new GS2.Random(body.Seed^0x4F726532);
            // Records each type's total yield before rerolling. Negative counts count as 20, and
            // richness that is not finite or not positive counts as .6. Two veins of count 10 at
            // richness .5 give 10.
            var before=new Dictionary<GSVeinType,double>();
            foreach(var type in types.OrderBy(vt=>(int)vt.type))
            {
                if(type.type==EVeinType.Oil){
                    // Oil keeps up to 12 groups, or 1 on small bodies, each fixed at count 1 and
                    // richness .7. Oil is left out of the yield map.
                    type.veins=type.veins.Take(body.Radius==50?1:12).ToList();
                    foreach(var fixedOil in type.veins){fixedOil.count=1;fixedOil.richness=.7f;}
                    continue;
                }
                before[type]=type.veins.Sum(v=>(double)Math.Max(1,v.count<0?20:v.count)*
                    (Finite(v.richness)&&v.richness>0?v.richness:.6f));
                // Counts are redrawn at 12–16 on small bodies and 16–24 elsewhere.
                foreach(var v in type.veins)
                    v.count=body.Radius==50?rng.Next(12,17):rng.Next(16,25);
            }
            // Drops the last vein of the non-oil type with the most veins, ties going to the lower
            // enum value, until the base budget fits. It throws if every type is down to one vein.
            while(Nodes(body)>BaseNodeBudget(body))
            {
                var target=types.Where(vt=>vt.type!=EVeinType.Oil && vt.veins.Count>1)
                    .OrderByDescending(vt=>vt.veins.Count).ThenBy(vt=>(int)vt.type)
                    .FirstOrDefault();
                if(target==null)throw new InvalidOperationException(
                    "Cannot fit natural deposits: "+body.Name);
                target.veins.RemoveAt(target.veins.Count-1);
            }
            foreach(var type in types)
            {
                if(type.type!=EVeinType.Oil)
                {
                    // Spreads the saved yield over the new counts: a yield of 10 over a total
                    // count of 20 gives richness .5 per vein.
                    float richness=(float)(before[type]/type.veins.Sum(v=>v.count));
                    foreach(var v in type.veins)v.richness=richness;
                }
                // Doubling after the trim is why NodeBudget allows twice the base figure for
                // radius-300 bodies.
                if(body.Radius==300 && type.type!=EVeinType.Oil)type.veins.AddRange(
                    type.veins.Select(v=>v.Clone()).ToList());
                type.veins=type.veins.OrderBy(v=>v.count).ThenBy(v=>v.richness).ToList();
            }
            body.randomizeVeinCounts=false;
        }
        /// <summary>
        /// Gives a repeatable amount per planet seed and group: a base of 1.5–6 is divided by the
        /// multiplier and rounded half to even, with a floor of 1. A base of 5 at multiplier 2
        /// gives 2.5, which rounds to 2.
        /// </summary>
        public static int OilAmount(int planetSeed,int groupIndex,float speedMultiplier)
        {
            // A multiplier that is NaN, infinite, zero or negative throws before any division.
            if(!Finite(speedMultiplier) || speedMultiplier<=0)
                throw new ArgumentOutOfRangeException(nameof(speedMultiplier));
            var rng=new GS2.Random(planetSeed^(groupIndex*16777619)^0x4F494C32);
            double bare=1.5+rng.NextDouble()*4.5;
            return Math.Max(1,(int)Math.Round(bare/speedMultiplier,MidpointRounding.ToEven));
        }
        /// <summary>
        /// Clones the Barren theme as a placeholder named after the key; the key check stops it
        /// being added twice.
        /// </summary>
        public static void AddMarker(string key)
        {
            if(GSSettings.ThemeLibrary.ContainsKey(key))return;
            var marker=GSSettings.ThemeLibrary["Barren"].Clone();
            marker.Name=marker.DisplayName=key;
            marker.ThemeType=EThemeType.Placeholder;
            GSSettings.ThemeLibrary.Add(key,marker);
        }
        /// <summary>
        /// Changes the sun only when the galaxy is managed, has no SunMarker yet and its birth star
        /// still has the name PrepareStars gives it. It then sets the marker so the change happens
        /// once.
        /// </summary>
        public static bool UpgradeSun()
        {
            if(!IsManagedGalaxy||GSSettings.ThemeLibrary.ContainsKey(SunMarker))return false;
            var sun=GSSettings.BirthStar;
            if(sun==null||sun.Name!="\u592A\u9633 · Sol")return false;
            sun.radius=6;
            sun.physicsRadius=7200;AddMarker(SunMarker);return true;
        }
        /// <summary>
        /// Returns at once on a managed galaxy. Otherwise it edits every body around every star,
        /// adds the markers and validates.
        /// </summary>
        public static void Finish()
        {
            if(IsManagedGalaxy)return;
            var birth=GSSettings.BirthPlanet;
            foreach(var star in GSSettings.Stars)foreach(var planet in star.Planets)
            foreach(var body in Bodies(planet))
            {
                // Gas bodies get empty vein settings, which NormalizeResources skips and Validate
                // leaves out of budget checks.
                if(body.Scale==10)body.veinSettings=new GSVeinSettings();
                else
                {
                    if(body.veinSettings==null)body.veinSettings=body.GsTheme.VeinSettings.Clone();
                    // EnsureVein leaves a usable existing type alone, so these lines only fill
                    // types that are missing, empty or rare.
                    if(body==birth)
                    {
                        EnsureVein(body,EVeinType.Stone,5,10,.7f);
                        EnsureVein(body,EVeinType.Iron,7,12,.8f);
                        EnsureVein(body,EVeinType.Copper,5,10,.8f);
                        EnsureVein(body,EVeinType.Coal,5,10,.8f);
                        EnsureVein(body,EVeinType.Oil,8,1,.7f);
                        EnsureVein(body,EVeinType.Silicium,3,8,.6f);
                        EnsureVein(body,EVeinType.Titanium,3,8,.6f);
                        foreach(var restored in new[]{EVeinType.Bamboo,EVeinType.Crysrub})
                            EnsureVein(body,restored,2,20,.8f);
                        body.randomizeVeinCounts=false;
                    }
                    // Bodies of radius 200 or more get Mag around neutron stars and black holes,
                    // and Grat and Fireice around white dwarfs.
                    if(body.Radius>=200 && (star.Type==EStarType.NeutronStar||
                        star.Type==EStarType.BlackHole))EnsureVein(body,EVeinType.Mag,4,8,.75f);
                    if(body.Radius>=200&&star.Type==EStarType
                        .WhiteDwarf)
                    {
                        EnsureVein(body,EVeinType.Grat,3,8,.7f);
                        EnsureVein(body,EVeinType.Fireice,3,8,.7f);
                    }
                    // Bodies() includes the host planet itself, so randomizeVeinCounts is switched
                    // off for the named planet and each of its moons.
                    if(star==GSSettings.BirthStar && planet.Name==JupiterName)
                    {
                        if(body.Name==IoName)EnsureVein(body,EVeinType.Diamond,2,20,.8f);
                        if(body.Name==GanymedeName)EnsureVein(body,EVeinType.Grat,2,20,.8f);
                        if(body.Name==CallistoName)
                        {
                            EnsureVein(body,EVeinType.Silicium,3,20,.8f);
                            EnsureVein(body,EVeinType.Titanium,3,20,.8f);
                        }
                        body.randomizeVeinCounts=false;
                    }
                    // Small moons get one role type. The two named ones get Fractal; the rest pick
                    // by seed: masking with int.MaxValue keeps the index in 0–3, so seed 7 picks
                    // Fireice.
                    if(body.Radius==50 && body!=planet)
                    {
                        var role=body.Name.StartsWith("卡戎") || body.Name=="\u6728\u536b\u4e94" ?
                            EVeinType.Fractal:new[]{EVeinType.Fractal,
                            EVeinType.Diamond,EVeinType.Grat,EVeinType.Fireice}
                            [((body.Seed&int.MaxValue)%4)];
                        EnsureVein(body,role,1,16,2);
                        if(body.Name.StartsWith("卡戎"))EnsureVein(body,EVeinType.Fireice,1,16,2);
                    }
                    if(star==GSSettings.BirthStar && body.Name==CallistoName)
                        EnsureVein(body,EVeinType.Fractal,2,20,.8f);
                    // Runs after the EnsureVein steps so its SetVein calls win; Callisto's silicon
                    // and titanium end at richness 1, not .8.
                    if(star==GSSettings.BirthStar)
                        ApplySolarResourceRoles(body,body==birth);
                    // Runs last so the node budget covers every deposit added above.
                    NormalizeResources(body);
                }
            }
            // The markers are added after the body pass; from here on IsManagedGalaxy is true.
            AddMarker(SaveMarker);AddMarker(ResourceMarker);AddMarker(SunMarker);
            AddMarker(LayoutMarker);
            AddMarker("LivingWorlds.Generation.v1");
            AddMarker(SurfaceGeneration.Marker);
            AddMarker("BetterSolarSystem.Resources.v3.3");
            // Throws if any rule below fails, after the markers are already in the library.
            Validate();
        }
        public static void Validate()
        {
            int birthMoons=0;var birth=GSSettings.BirthPlanet;
            var starNames=new HashSet<string>(StringComparer.Ordinal);
            var bodyNames=new HashSet<string>(StringComparer.Ordinal);
            foreach(var star in GSSettings.Stars)
            {
                // Star names must be unique across all stars, decorative ones included, before
                // decorative stars are skipped.
                if(!starNames.Add(star.Name))
                    throw new InvalidOperationException("Duplicate star name: "+star.Name);
                if(star.Decorative)continue;
                float furthest= star.RadiusAU;
                foreach(var planet in star.Planets)
                {
                    // Each planet's inner edge must lie beyond the previous outer edge, beginning
                    // at the star's surface, so planets must be listed in ascending orbit order.
                    if(planet.OrbitRadius-Envelope(planet)<=furthest)
                        throw new InvalidOperationException("Orbit envelopes overlap: "+planet.Name);
                    furthest=planet.OrbitRadius+Envelope(planet);
                    foreach(var body in Bodies(planet))
                    {
                        // Body names must be unique across the whole galaxy, not only within a
                        // star.
                        if(!bodyNames.Add(body.Name))
                            throw new InvalidOperationException("Duplicate body name: "+body.Name);
                        bool moon=body!=planet;
                        if(body==birth)
                        {
                            birthMoons++;
                            if(!moon || body.Radius!=300||body.Theme!="Prairie")
                                throw new InvalidOperationException("Invalid birth moon");
                        }
                        else if(moon && (body.Radius!=200 && body.Radius!=50 || body.Scale!=1))
                            throw new InvalidOperationException("Invalid moon size: "+body.Name);
                        if(body.Scale!=10 && body.Radius!=50&&body.Radius!=200&&body.Radius!=300)
                            throw new InvalidOperationException("Invalid planet size: "+body.Name);
                        // Gas size is radius times Scale: 120 × 10 = 1200 passes.
                        if(body.Scale==10 && body.Radius*body.Scale<1000)
                            throw new InvalidOperationException("Gas giant too small");
                        if(!Finite(body.OrbitRadius)||body.OrbitRadius<=0||!Finite(body.OrbitalPeriod)||body.OrbitalPeriod<=0)
                            throw new InvalidOperationException("Invalid orbit: "+body.Name);
                        // Moons follow the same no-overlap rule around their host, starting from
                        // the host's radius.
                        float innerMoon=body.RadiusAU;
                        foreach(var child in body.Moons)
                        {
                            if(child.OrbitRadius-Envelope(child)<=innerMoon)
                                throw new InvalidOperationException("Moon orbit overlap: "+child.Name);
                            innerMoon=child.OrbitRadius+Envelope(child);
                        }
                        // Uses NodeBudget, so radius-300 bodies may hold twice the base node
                        // count.
                        if(body.Scale!=10 && Nodes(body)>NodeBudget(body))
                            throw new InvalidOperationException("Vein budget exceeded: "+body.Name);
                    }
                }
                // Bodies().Skip(1) counts moons at any depth, including moons of moons.
                int smallMoons=star.Planets.SelectMany(p=>Bodies(p).Skip(1)).Count(p=>p.Radius==50);
                int normalMoons=star.Planets.SelectMany(p=>Bodies(p).Skip(1)).Count(p=>p.Radius==200);
                // Two small and three normal moons pass; two and two fail. A star with no small
                // moons always passes.
                if(smallMoons>0&&smallMoons>=normalMoons)throw new InvalidOperationException(
                    "Small moons must remain a minority: "+star.Name);
                // Fails when a star has 100 or more bodies, or when the last planet's envelope
                // reaches past MaxOrbit.
                if(star.bodyCount>=100||furthest>star.MaxOrbit)throw new InvalidOperationException(
                    "System capacity exceeded: "+star.Name);
            }
            // Exactly one birth moon must be found; finding none also fails.
            if(birthMoons!=1)throw new InvalidOperationException("Birth moon is not unique");
        }
        static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
    }
}
