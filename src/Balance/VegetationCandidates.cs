/*
 * Gathers the ids of plants whose colliders may lie inside a sphere on the planet, for
 * GroundFireSafety's line-of-sight test. It samples points on a plane facing away from the planet
 * centre to choose physics chunks. It then scans each chosen chunk's colliders and adds every
 * qualifying plant id once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterSolarSystem.Balance;
internal static class VegetationCandidates
{
    /// <summary>
    /// Scratch sets for each thread, cleared on every call: one holds the chunk indices to scan,
    /// the other the plant ids already output, so a plant found in two chunks is listed once.
    /// </summary>
    [ThreadStatic] static HashSet<int> chunkIds;
    [ThreadStatic] static HashSet<int> plantIds;

    internal static void Collect(ColliderContainer[] chunks, Vector3 center, float radius, List<int> output)
    {
        output.Clear();
        if (chunks is null) return;
        chunkIds ??= new HashSet<int>();
        chunkIds.Clear();
        plantIds ??= new HashSet<int>();
        plantIds.Clear();
        radius = Math.Max(0f, radius);
        var normal = center.normalized;
        var u = Vector3.Cross(normal, Vector3.up).normalized;
        Vector3 v;
        // The cross product with up is zero when the centre lies on the vertical axis, and
        // normalized keeps it zero, so world right and forward are used as the plane instead.
        if (u.sqrMagnitude < 0.25f)
        {
            u = Vector3.right;
            v = Vector3.forward;
        }
        else
        {
            v = Vector3.Cross(u, normal).normalized;
        }

        // Samples 17 points of a 5 by 5 grid spaced half of radius plus 3 (the inner 3 by 3, and
        // the axes and diagonals of the outer ring), so chunks the sphere touches are found; each
        // chunk is scanned once thanks to the set.
        u *= (radius + 3f) * 0.5f;
        v *= (radius + 3f) * 0.5f;
        Mark(center, chunks.Length);
        Mark(center + u, chunks.Length);
        Mark(center - u, chunks.Length);
        Mark(center + v, chunks.Length);
        Mark(center - v, chunks.Length);
        Mark(center + u + v, chunks.Length);
        Mark(center - u + v, chunks.Length);
        Mark(center + u - v, chunks.Length);
        Mark(center - u - v, chunks.Length);
        Mark(center + u * 2f, chunks.Length);
        Mark(center - u * 2f, chunks.Length);
        Mark(center + v * 2f, chunks.Length);
        Mark(center - v * 2f, chunks.Length);
        Mark(center + u * 2f + v * 2f, chunks.Length);
        Mark(center - u * 2f + v * 2f, chunks.Length);
        Mark(center + u * 2f - v * 2f, chunks.Length);
        Mark(center - u * 2f - v * 2f, chunks.Length);

        var squared = radius * radius;
        foreach (var chunk in chunkIds)
        {
            var container = chunks[chunk];
            var colliders = container?.colliderPool;
            if (colliders is null) continue;

            // Slot 0 is skipped, and slots past the cursor or the end of the array are ignored.
            var usedDataRange = Math.Min(container.cursor, colliders.Length);
            for (var index = 1; index < usedDataRange; index++)
            {
                var collider = colliders[index];
                if (collider.idType == 0 || collider.isForBuild || collider.objType != EObjectType.Vegetable) continue;
                // A loose bound that widens the radius by the collider's extent. With radius 10
                // and ext (1,2,2), a collider 10.4 units away is kept, because 108.16 ≤ 100 + 9.
                if ((collider.pos - center).sqrMagnitude > squared + collider.ext.sqrMagnitude) continue;
                if (plantIds.Add(collider.objId)) output.Add(collider.objId);
            }
        }
    }

    /// <summary>
    /// Hash indices outside the chunk array are dropped.
    /// </summary>
    static void Mark(Vector3 point, int count)
    {
        var index = PlanetPhysics.HashPhysBlock(point);
        if (index >= 0 && index < count) chunkIds.Add(index);
    }
}
