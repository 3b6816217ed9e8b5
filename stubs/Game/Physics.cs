// Stand-in for the game's planet physics (global namespace): collider chunks, plants and ray casts
// against spheres, boxes and capsules. Real geometry, no physics engine.
using System;
using UnityEngine;

public enum EObjectType { None, Entity, Vegetable, Enemy }
public enum EColliderShape { Sphere, Capsule, Box }

public struct ColliderData
{
    public int id, idType, objId, link;
    public EObjectType objType;
    public EColliderShape shape;
    /// <summary>Planet-local centre; for a box its half extents, for a capsule the half axis.</summary>
    public Vector3 pos, ext;
    public Quaternion q;
    public float radius;
    public bool notForBuild;
    public bool isForBuild => !notForBuild;
}

public struct VegeData
{
    public int id, protoId, colliderId;
    public Vector3 pos;
}

public class ColliderContainer
{
    public ColliderData[] colliderPool = new ColliderData[1];
    public int cursor = 1;
}

public class NearColliderLogic { }

public class PlanetPhysics
{
    /// <summary>Cubes of 64 units over ±640 around the planet's centre; a collider id is its chunk &lt;&lt; 16 | its slot.</summary>
    const int Cells = 20, CellSize = 64, SlotBits = 16;
    public NearColliderLogic nearColliderLogic = new NearColliderLogic();
    public ColliderContainer[] colChunks = new ColliderContainer[Cells * Cells * Cells];

    public PlanetPhysics() { for (int i = 0; i < colChunks.Length; i++) colChunks[i] = new ColliderContainer(); }

    public static int HashPhysBlock(Vector3 pos)
    {
        int Cell(float c) => Mathf.Clamp((int)Math.Floor(c / CellSize) + Cells / 2, 0, Cells - 1);
        return (Cell(pos.x) * Cells + Cell(pos.y)) * Cells + Cell(pos.z);
    }

    public int AddColliderData(ColliderData collider)
    {
        int chunk = HashPhysBlock(collider.pos);
        var container = colChunks[chunk];
        int slot = Pools.Next(ref container.colliderPool, ref container.cursor);
        collider.id = chunk << SlotBits | slot;
        container.colliderPool[slot] = collider;
        return collider.id;
    }

    public ColliderData GetColliderData(int id) => colChunks[id >> SlotBits].colliderPool[id & ((1 << SlotBits) - 1)];
}

public struct RCHCPU
{
    public Vector3 point;
    public float dist;
}

public static class Phys
{
    /// <summary>Whether the ray from origin along the unit direction meets the sphere within dist.</summary>
    public static bool RayCastSphere(Vector3 origin, Vector3 dir, float dist, Vector3 center, float radius, ref RCHCPU hit)
    {
        var offset = origin - center;
        float b = Vector3.Dot(offset, dir), c = offset.sqrMagnitude - radius * radius, disc = b * b - c;
        if (disc < 0) return false;
        float t = c <= 0 ? 0 : -b - (float)Math.Sqrt(disc);
        return t >= 0 && t <= dist && Hit(origin, dir, t, ref hit);
    }

    /// <summary>Slab test in the box's own frame; ext holds the half extents.</summary>
    public static bool RayCastOBB(Vector3 origin, Vector3 dir, float dist, Vector3 ext, Vector3 pos, Quaternion q, ref RCHCPU hit)
    {
        var inverse = Quaternion.Inverse(q);
        var o = inverse * (origin - pos);
        var d = inverse * dir;
        float near = 0, far = dist;
        for (int axis = 0; axis < 3; axis++)
        {
            float start = Axis(o, axis), step = Axis(d, axis), half = Axis(ext, axis);
            if (Math.Abs(step) < 1e-6f) { if (Math.Abs(start) > half) return false; continue; }
            float t1 = (-half - start) / step, t2 = (half - start) / step;
            near = Math.Max(near, Math.Min(t1, t2));
            far = Math.Min(far, Math.Max(t1, t2));
            if (near > far) return false;
        }
        return Hit(origin, dir, near, ref hit);
    }

    /// <summary>Whether the ray segment passes within radius of the capsule's axis from p1 to p2.</summary>
    public static bool RayCastCapsule(Vector3 origin, Vector3 dir, float dist, Vector3 p1, Vector3 p2, float radius, ref RCHCPU hit)
    {
        // Closest points of the segments origin + dir·s (0..dist) and p1 + axis·t (0..1).
        var axis = p2 - p1; var w = origin - p1;
        float a = axis.sqrMagnitude, b = Vector3.Dot(dir, axis), c = Vector3.Dot(dir, w), e = Vector3.Dot(axis, w);
        float denominator = a - b * b;
        float s = denominator > 1e-6f ? Mathf.Clamp((b * e - a * c) / denominator, 0, dist) : 0;
        float t = a > 1e-6f ? Mathf.Clamp01((e + b * s) / a) : 0;
        s = Mathf.Clamp(Vector3.Dot(p1 + axis * t - origin, dir), 0, dist);
        return (origin + dir * s - (p1 + axis * t)).sqrMagnitude <= radius * radius && Hit(origin, dir, s, ref hit);
    }

    static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    static bool Hit(Vector3 origin, Vector3 dir, float t, ref RCHCPU hit) { hit.dist = t; hit.point = origin + dir * t; return true; }
}
