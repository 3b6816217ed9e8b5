/*
 * Rewrites the vein tables of planets in a loaded galaxy that balanced generation does not manage,
 * once per galaxy, taking each planet's theme vein settings as the reference. Each reference vein
 * is split into more groups on larger planets. Completion is recorded by adding a private theme
 * named Marker, cloned from Barren, to the theme library, so later calls return 0. The return
 * value counts the tables changed.
 */
using GalacticScale;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace BetterSolarSystem
{
    public static class LegacyVeins
    {
        public const string Marker = "GS2Tweaks.LegacyRepaired.v2";
        public static int Repair(float baseRadius = 200f, float exponent = 1f, bool scaleRare = false)
        {
            var themes = GSSettings.ThemeLibrary;
            // None of these early exits adds the marker.
            if (themes == null || BalancedGeneration.IsManagedGalaxy || themes.ContainsKey(Marker)) return 0;
            int count = 0;
            foreach (var star in GSSettings.Stars) foreach (var rootPlanet in star.Planets)
            foreach (var planet in BalancedGeneration.Bodies(rootPlanet))
            {
                // Bodies with Scale 10 are skipped, as are planets with no vein settings or with a
                // theme missing from the library.
                if (planet.Scale == 10f || planet.veinSettings == null || !themes.ContainsKey(planet.Theme)) continue;
                var reference = themes[planet.Theme].VeinSettings;
                // Example: with base 200 and exponent 1, radius 400 gives 2, radius 100 rounds 0.5
                // to 0 and is clamped to 1, and radius 1000 gives 5, clamped to 4. A base below 1
                // is treated as 1.
                int multiplier = Mathf.Clamp(Mathf.RoundToInt(Mathf.Pow(planet.Radius / Mathf.Max(1f, baseRadius), exponent)), 1, 4);
                foreach (var vt in planet.veinSettings.VeinTypes)
                {
                    if (vt.veins == null || vt.veins.Count == 0) continue;
                    // On the birth planet, non-rare tables of these four types are left exactly as
                    // saved.
                    if (planet.Name == GSSettings.BirthPlanetName && !vt.rare &&
                        (vt.type == EVeinType.Bamboo || vt.type == EVeinType.Crysrub ||
                         vt.type == EVeinType.Grat || vt.type == EVeinType.Diamond)) continue;
                    var source = reference?.VeinTypes.FirstOrDefault(t => t.type == vt.type);
                    // When the theme has no table of this type, a list is only changed if it is a
                    // non-uniform mirror; for 6 veins, the last 3 are removed.
                    if (source == null) { if (NonUniformMirror(vt.veins)) { vt.veins.RemoveRange(vt.veins.Count / 2, vt.veins.Count / 2); count++; } continue; }
                    if (source.veins.Count == 0) continue;
                    var repaired = new List<GSVein>();
                    foreach (var vein in source.veins)
                    {
                        // A negative count in the reference is treated as 12 nodes.
                        int baseCount = vein.count < 0 ? 12 : vein.count;
                        int copies = vt.rare && !scaleRare ? 1 : multiplier;
                        // Capping non-oil copies at the node count guarantees at least one node
                        // per group.
                        if (vt.type != EVeinType.Oil) copies = Math.Min(copies, Math.Max(1, baseCount));
                        for (int i = 0; i < copies; i++)
                        {
                            // Example: 10 nodes in 4 copies gives groups of 3, 3, 2 and 2, and
                            // richness 1 becomes 10/3 or 10/2 per group. Each oil copy is a single
                            // node that keeps its richness.
                            int groupCount = vt.type == EVeinType.Oil ? 1 : baseCount / copies + (i < baseCount % copies ? 1 : 0);
                            if (groupCount > 0) repaired.Add(new GSVein(groupCount, vt.type == EVeinType.Oil ? vein.richness : vein.richness * baseCount / groupCount));
                        }
                    }
                    // The table is replaced wholesale, and the count grows once per table, not
                    // once per vein.
                    vt.veins = repaired; count++;
                }
            }
            // Barren is the template for the marker, so the method throws if that theme is
            // missing.
            if (!themes.ContainsKey("Barren")) throw new InvalidOperationException("Legacy repair needs Barren marker template");
            var marker = themes["Barren"].Clone(); marker.Name = Marker; marker.ThemeType = EThemeType.Private;
            marker.DisplayName = "GS2Tweaks historical vein repair version 2"; themes.Add(Marker, marker);
            return count;
        }

        /// <summary>
        /// True only for an even count of at least 4 whose second half matches the first entry by
        /// entry, with richness within 0.0001, and whose first half is not all one shape. For
        /// example, counts 3,5,3,5 pass, 4,4,4,4 fails and 3,5,4,5 fails.
        /// </summary>
        static bool NonUniformMirror(List<GSVein> veins)
        {
            if (veins.Count < 4 || veins.Count % 2 != 0) return false;
            int half = veins.Count / 2; bool allOneShape = true;
            for (int i = 0; i < half; i++)
            {
                if (veins[i].count != veins[i + half].count ||
                    Math.Abs(veins[i].richness - veins[i + half].richness) > 0.0001f) return false;
                if (i > 0 && (veins[i].count != veins[0].count || Math.Abs(veins[i].richness - veins[0].richness) > 0.0001f)) allOneShape = false;
            }
            return !allOneShape;
        }
    }
}
