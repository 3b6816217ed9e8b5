/*
 * Stops ground turrets from firing past their native range when the planet, terrain or a plant
 * blocks the path. The range check and the pre-shot check get Harmony postfixes, and the laser
 * shot gets a prefix. All three call Clear, which tests distance, then AboveSurface, then
 * ClearVegetation; a failed test turns true into false and, at shot time, also resets the turret's
 * target. A transpiler also routes projectile lifetimes in the gauss and plasma shots through
 * DefenseBalance.GroundProjectileLife.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace BetterSolarSystem.Balance;
internal static class GroundFireSafety
{
    /// <summary>
    /// One list per thread, reused on every call; Collect clears it before filling it.
    /// </summary>
    [ThreadStatic] static List<int> vegetation;

    internal static void Apply(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(TurretComponent), nameof(TurretComponent.Shoot_Gauss)),
            transpiler: new HarmonyMethod(typeof(GroundFireSafety), nameof(ProjectileLife)));
        harmony.Patch(AccessTools.Method(typeof(TurretComponent), nameof(TurretComponent.Shoot_LocalPlasma)),
            transpiler: new HarmonyMethod(typeof(GroundFireSafety), nameof(ProjectileLife)));
        harmony.Patch(AccessTools.Method(typeof(TurretComponent), nameof(TurretComponent.Shoot_Laser)),
            prefix: new HarmonyMethod(typeof(GroundFireSafety), nameof(CheckLaser)));
        harmony.Patch(AccessTools.Method(typeof(TurretComponent), nameof(TurretComponent.CheckEnemyIsInAttackRange)),
            postfix: new HarmonyMethod(typeof(GroundFireSafety), nameof(CheckCandidate)));
        harmony.Patch(AccessTools.Method(typeof(TurretComponent), nameof(TurretComponent.CheckTargetValidBeforeShoot)),
            postfix: new HarmonyMethod(typeof(GroundFireSafety), nameof(CheckShot)));
    }

    /// <summary>
    /// Before each store into life or lifemax of either projectile type, pushes IL argument 2 and
    /// calls GroundProjectileLife, whose return value is then stored in place of the original.
    /// </summary>
    static IEnumerable<CodeInstruction> ProjectileLife(IEnumerable<CodeInstruction> input)
    {
        var fields = 0;
        foreach (var code in input)
        {
            if (code.opcode == OpCodes.Stfld && code.operand is FieldInfo field &&
                (field.DeclaringType == typeof(LocalGeneralProjectile) || field.DeclaringType == typeof(GeneralProjectile)) &&
                (field.Name == "life" || field.Name == "lifemax"))
            {
                var argument = new CodeInstruction(OpCodes.Ldarg_2);
                // Labels and exception blocks move to the inserted load, so branches that targeted
                // the store now run the new call as well.
                argument.labels.AddRange(code.labels); code.labels.Clear();
                argument.blocks.AddRange(code.blocks); code.blocks.Clear();
                yield return argument;
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(DefenseBalance), nameof(DefenseBalance.GroundProjectileLife)));
                fields++;
            }
            yield return code;
        }
        // Exactly two stores must be rewritten. This is an iterator, so the throw only happens
        // once Harmony has read every instruction.
        if (fields != 2)
        {
            throw new InvalidOperationException("Unsupported ground projectile lifetime API: " + fields);
        }
    }
    /// <summary>
    /// Can only turn an in-range result into false; the target comes from the original's fourth
    /// parameter.
    /// </summary>
    static void CheckCandidate(TurretComponent __instance, PlanetFactory factory, PrefabDesc pdesc, [HarmonyArgument(3)] ref SkillTarget target, ref bool __result)
    {
        if (__result) __result = Clear(__instance, factory, pdesc, target);
    }
    /// <summary>
    /// A blocked shot also resets the target, and the ref makes that write reach the patched
    /// turret.
    /// </summary>
    static void CheckShot(ref TurretComponent __instance, PlanetFactory factory, PrefabDesc pdesc, ref bool __result)
    {
        if (__result && !Clear(__instance, factory, pdesc, __instance.target)) { __result = false; __instance.target = default; }
    }
    /// <summary>
    /// Returning false makes Harmony skip the original laser shot once the target has been cleared.
    /// </summary>
    static bool CheckLaser(ref TurretComponent __instance, PlanetFactory factory, PrefabDesc pdesc)
    {
        if (Clear(__instance, factory, pdesc, __instance.target)) return true;
        __instance.target = default;
        return false;
    }
    /// <summary>
    /// Returns true, meaning no objection, when the feature is off, for other turret types, with no
    /// planet, for non-enemy or off-planet targets, or for an id outside the enemy pool. A slot
    /// whose id no longer matches blocks the shot.
    /// </summary>
    static bool Clear(TurretComponent turret, PlanetFactory factory, PrefabDesc desc, SkillTarget target)
    {
        if (!DefenseBalance.Enabled || (turret.type != ETurretType.Gauss && turret.type != ETurretType.Laser && turret.type != ETurretType.LocalPlasma) ||
            factory?.planet is null || target.type != ETargetType.Enemy || target.astroId != factory.planet.astroId ||
            factory.enemyPool is null || target.id <= 0 || target.id >= factory.enemyPool.Length) return true;
        var enemy = factory.enemyPool[target.id]; if (enemy.id != target.id) return false;
        var muzzle = (Vector3)turret.muzzleWPos; var enemyPosition = (Vector3)enemy.pos;
        if (muzzle.sqrMagnitude < 1f) return true;
        var range = DefenseBalance.NativeGroundRange(desc);
        // Targets inside the native range pass. Shots that reach further are tested against a
        // solid sphere two units under the surface radius.
        if ((enemyPosition - muzzle).sqrMagnitude <= range * range) return true;
        var planet = factory.planet;
        if (!AboveSurface(muzzle, enemyPosition, planet.realRadius - 2f, planet.data is null ? null : p => planet.data.QueryHeight(p))) return false;
        return ClearVegetation(factory, muzzle, enemyPosition);
    }
    internal static bool AboveSurface(Vector3 start, Vector3 end, float solidRadius, Func<Vector3, float> height = null)
    {
        var delta = end - start; var squared = delta.sqrMagnitude;
        if (squared < 0.000001f) return true;
        // Finds the point on the segment closest to the planet centre. For example, start
        // (-20,5,0) and end (20,5,0) give 800/1600 = 0.5, so the point is (0,5,0) at squared
        // distance 25, which a solid radius of 10 blocks.
        var nearest = Mathf.Clamp01(-Vector3.Dot(start, delta) / squared);
        if ((start + delta * nearest).sqrMagnitude < solidRadius * solidRadius) return false;
        if (height is null) return true;
        // Samples roughly every 8 units, clamped to 4 to 64 steps. A 100 unit segment gets 13
        // steps, which tests 12 interior points and neither end.
        var steps = Math.Max(4, Math.Min(64, (int)Math.Ceiling(Math.Sqrt(squared) / 8.0)));
        for (var step = 1; step < steps; step++)
        {
            var point = start + delta * (step / (float)steps);
            // A point is underground when its distance from the centre plus 0.25 is below the
            // terrain height there.
            if (point.magnitude + 0.25f < height(point)) return false;
        }
        return true;
    }
    static bool ClearVegetation(PlanetFactory factory, Vector3 start, Vector3 end)
    {
        var physics = factory.planet.physics;
        if (physics?.nearColliderLogic is null || factory.vegePool is null) return true;
        // The ray stops two units short of the enemy, so segments of two units or less always
        // pass.
        var delta = end - start; var distance = delta.magnitude - 2f; if (distance <= 0f) return true;
        var direction = delta.normalized;
        vegetation ??= new List<int>(512);
        // Searches a sphere around the midpoint that reaches 32 units past either end of the
        // segment.
        VegetationCandidates.Collect(physics.colChunks, (start + end) * 0.5f, delta.magnitude * 0.5f + 32f, vegetation);
        foreach (var id in vegetation)
        {
            if (id <= 0 || id >= factory.vegePool.Length || factory.vegePool[id].id != id) continue;
            var colliderId = factory.vegePool[id].colliderId;
            // Follows the plant's collider chain through link for at most 16 hops. It stops at a
            // bad index or at a collider belonging to anything else.
            for (var guard = 0; colliderId > 0 && guard < 16; guard++)
            {
                ColliderData collider;
                try { collider = physics.GetColliderData(colliderId); } catch (IndexOutOfRangeException) { break; }
                if (collider.objType != EObjectType.Vegetable || collider.objId != id) break;
                // Only colliders marked notForBuild, or the last one in the chain, are ray-tested.
                if ((collider.notForBuild || collider.link == 0) && Blocks(collider, start, direction, distance)) return false;
                colliderId = collider.link;
            }
        }
        return true;
    }
    /// <summary>
    /// Casts the ray against a sphere, box or capsule; the capsule runs from pos minus ext to pos
    /// plus ext, and any other shape never blocks.
    /// </summary>
    internal static bool Blocks(ColliderData collider, Vector3 start, Vector3 direction, float distance)
    {
        RCHCPU hit = default; return collider.shape == EColliderShape.Sphere && Phys.RayCastSphere(start, direction, distance, collider.pos, collider.radius, ref hit) ||
            collider.shape == EColliderShape.Box && Phys.RayCastOBB(start, direction, distance, collider.ext, collider.pos, collider.q, ref hit) ||
            collider.shape == EColliderShape.Capsule && Phys.RayCastCapsule(start, direction, distance, collider.pos - collider.ext, collider.pos + collider.ext, collider.radius, ref hit);
    }
}
