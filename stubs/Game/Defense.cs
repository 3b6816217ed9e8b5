// Stand-in for the game's defence code (global namespace): item prototypes, the planet factory
// with its defence system, ground and space enemies, turrets that search, check and shoot in a
// ground combat tick, and the space sector. Plain behaviour: no damage, no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum ETurretType { None, Gauss, Laser, Cannon, Plasma, Missile, LocalPlasma }
public enum ETargetType { None, Enemy }

public class PrefabDesc
{
    public bool isTurret, isBeacon, isBattleBase;
    public ETurretType turretType;
    public float turretMaxAttackRange, turretSpaceAttackRange, turretPitchUpMax = 70, turretPitchDownMax = 10;
    public float beaconSignalRadius, battleBasePickRange, constructionRange;
    public float unitMarchMovementSpeed, unitMaxMovementSpeed, unitMaxMovementAcceleration;
}

public class ItemProto
{
    public int ID;
    public string Name;
    public PrefabDesc prefabDesc;
}

public class ItemProtoSet
{
    public ItemProto[] dataArray;
    public ItemProto Select(int id) => dataArray.FirstOrDefault(item => item.ID == id);
}

public static class LDB
{
    public static ItemProtoSet items;
}

public static class VFPreload
{
    /// <summary>The game's data has finished loading: the item prototypes are made anew.</summary>
    public static void InvokeOnLoadWorkEnded()
    {
        ItemProto Turret(int id, string name, ETurretType type, float ground, float space)
            => new ItemProto { ID = id, Name = name, prefabDesc = new PrefabDesc { isTurret = true, turretType = type, turretMaxAttackRange = ground, turretSpaceAttackRange = space } };
        LDB.items = new ItemProtoSet { dataArray = new[] {
            Turret(3001, "Gauss turret", ETurretType.Gauss, 40, 0),
            Turret(3002, "Laser turret", ETurretType.Laser, 36, 0),
            Turret(3003, "Plasma turret", ETurretType.Plasma, 0, 6500),
            Turret(3004, "Missile turret", ETurretType.Missile, 0, 5000),
            Turret(3005, "Local plasma turret", ETurretType.LocalPlasma, 50, 0),
            new ItemProto { ID = 3006, Name = "Signal tower", prefabDesc = new PrefabDesc { isBeacon = true, beaconSignalRadius = 60 } },
            new ItemProto { ID = 3007, Name = "Battlefield base", prefabDesc = new PrefabDesc { isBattleBase = true, battleBasePickRange = 60, constructionRange = 60 } },
        } };
    }
}

public struct SkillTarget
{
    public int id, astroId;
    public ETargetType type;
}

public struct TimedSkillTarget
{
    public int id, astroId, lifeTick;
    public ETargetType type;
}

public struct EntityData
{
    public int id, protoId;
    public Vector3 pos;
}

public struct EnemyData
{
    public int id, protoId, modelId, astroId, originAstroId;
    /// <summary>Relative to the astro object astroId (for ground enemies, the planet's centre).</summary>
    public VectorLF3 pos;
    public bool isSpace, isInvincible, positionIsValid;
}

public struct BeaconComponent
{
    public int id, entityId;
}

public class BattleBaseComponent
{
    public int id, entityId;
    public float pickRange, constructRange;
}

public class DataPool<T>
{
    public T[] buffer = new T[1];
    public int cursor = 1;
    /// <summary>
    /// This stub pool only appends at the cursor and never reuses a slot. The game's DataPool
    /// recycles the ids of removed entries, so ids here only grow.
    /// </summary>
    public int Add(Func<int, T> make)
    {
        int id = Pools.Next(ref buffer, ref cursor);
        buffer[id] = make(id);
        return id;
    }
}

public class ObjectPool<T> : DataPool<T> where T : class { }

static class Pools
{
    /// <summary>The next free slot at the cursor, growing the pool when full; slot 0 stays unused.</summary>
    internal static int Next<T>(ref T[] pool, ref int cursor)
    {
        if (cursor >= pool.Length) Array.Resize(ref pool, cursor * 2);
        return cursor++;
    }
}

public struct GeneralProjectile
{
    public SkillTarget target;
    public int turretId, life, lifemax;
    public double speed;
    public VectorLF3 uVel;
}

public struct LocalGeneralProjectile
{
    public SkillTarget target;
    public int turretId, life, lifemax;
}

public class DefenseSystem
{
    public DataPool<TurretComponent> turrets = new DataPool<TurretComponent>();
    public DataPool<BeaconComponent> beacons = new DataPool<BeaconComponent>();
    public ObjectPool<BattleBaseComponent> battleBases = new ObjectPool<BattleBaseComponent>();
    public TimedSkillTarget[] globalTargets = new TimedSkillTarget[8];
    public int localGlobalTargetCursor;

    public void AddGlobalTargets(ref TimedSkillTarget target)
    {
        if (localGlobalTargetCursor >= globalTargets.Length) Array.Resize(ref globalTargets, globalTargets.Length * 2);
        globalTargets[localGlobalTargetCursor++] = target;
    }

    /// <summary>Turrets here search with the live prototype ranges, so there is no pair cache to rebuild.</summary>
    public void RefreshTurretSearchPair() { }
}

public class PlanetFactory
{
    public PlanetData planet;
    public SpaceSector sector;
    public DefenseSystem defenseSystem = new DefenseSystem();
    public EntityData[] entityPool = new EntityData[1];
    public EnemyData[] enemyPool = new EnemyData[1];
    public VegeData[] vegePool = new VegeData[1];
    public int entityCursor = 1, enemyCursor = 1, vegeCursor = 1;
    public readonly List<GeneralProjectile> projectiles = new List<GeneralProjectile>();
    public readonly List<LocalGeneralProjectile> localProjectiles = new List<LocalGeneralProjectile>();
    public readonly List<SkillTarget> laserHits = new List<SkillTarget>();
    public int planetId => planet.id;
    public VeinData[] veinPool => planet.data.veinPool;
    public int veinCursor => planet.data.veinCursor;
    public VeinGroup[] veinGroups => planet.veinGroups;

    /// <summary>Builds a prototype's entity at a planet-local position, with its turret, tower or base.</summary>
    public int AddEntity(int protoId, Vector3 pos)
    {
        int id = Pools.Next(ref entityPool, ref entityCursor);
        entityPool[id] = new EntityData { id = id, protoId = protoId, pos = pos };
        var desc = LDB.items.Select(protoId).prefabDesc;
        if (desc.isTurret) defenseSystem.turrets.Add(t => new TurretComponent { id = t, entityId = id, type = desc.turretType, muzzleWPos = pos + pos.normalized * 3f });
        if (desc.isBeacon) defenseSystem.beacons.Add(b => new BeaconComponent { id = b, entityId = id });
        if (desc.isBattleBase) defenseSystem.battleBases.Add(b => new BattleBaseComponent { id = b, entityId = id, pickRange = desc.battleBasePickRange, constructRange = desc.constructionRange });
        return id;
    }

    public int AddGroundEnemy(Vector3 pos)
    {
        int id = Pools.Next(ref enemyPool, ref enemyCursor);
        enemyPool[id] = new EnemyData { id = id, astroId = planet.astroId, originAstroId = planet.astroId, pos = pos, positionIsValid = true };
        return id;
    }

    /// <summary>A plant with one collider of the given shape, size (half extents) and radius.</summary>
    public int AddVegetable(Vector3 pos, EColliderShape shape, Vector3 ext, float radius)
    {
        int id = Pools.Next(ref vegePool, ref vegeCursor);
        int colliderId = planet.physics.AddColliderData(new ColliderData { idType = 1, objType = EObjectType.Vegetable, objId = id, shape = shape,
            pos = pos, ext = ext, radius = radius, q = Quaternion.identity, notForBuild = true });
        vegePool[id] = new VegeData { id = id, colliderId = colliderId, pos = pos };
        return id;
    }
}

public class EnemyDFHiveSystem
{
    public int hiveAstroId;
    public StarData starData;
}

public class SpaceSector
{
    public GalaxyData galaxy;
    public EnemyData[] enemyPool = new EnemyData[1];
    public int enemyCursor = 1;
    public readonly List<EnemyDFHiveSystem> hives = new List<EnemyDFHiveSystem>();

    public bool IsHiveAstro(int astroId) => GetHiveByAstroId(astroId) != null;
    public EnemyDFHiveSystem GetHiveByAstroId(int astroId) => hives.FirstOrDefault(h => h.hiveAstroId == astroId);

    /// <summary>Universe position of a position relative to a star (id × 100), planet or hive (at its star).</summary>
    public void TransformFromAstro_ref(int astroId, ref VectorLF3 upos, ref VectorLF3 lpos)
    {
        var hive = GetHiveByAstroId(astroId);
        var origin = hive != null ? hive.starData.uPosition : astroId % 100 == 0 ? galaxy.stars[astroId / 100 - 1].uPosition : galaxy.PlanetById(astroId).uPosition;
        // This stub only adds the local position to the origin and applies no rotation. The game's
        // transform also rotates the local position by the astro body's orientation, so spinning
        // planets and moving hives give other universe positions there.
        upos = origin + lpos;
    }

    /// <summary>Adds a space enemy in the lowest freed slot, else at the cursor.</summary>
    public int AddEnemy(int astroId, int originAstroId, VectorLF3 pos, int modelId, int protoId)
    {
        int id = Array.FindIndex(enemyPool, 1, enemyCursor - 1, e => e.id == 0);
        if (id < 0) id = Pools.Next(ref enemyPool, ref enemyCursor);
        enemyPool[id] = new EnemyData { id = id, astroId = astroId, originAstroId = originAstroId, pos = pos, modelId = modelId, protoId = protoId, isSpace = true, positionIsValid = true };
        return id;
    }

    /// <summary>
    /// This stub only resets the pool slot to default, which frees it for AddEnemy to refill. The
    /// game's method also removes the enemy's attached components.
    /// </summary>
    public void RemoveEnemyWithComponents(int id) => enemyPool[id] = default;
}

public struct TurretComponent
{
    public int id, entityId;
    public ETurretType type;
    public SkillTarget target;
    /// <summary>Planet-local muzzle position.</summary>
    public Vector3 muzzleWPos;

    /// <summary>Native search for space enemies: only those flying near this turret's own planet.</summary>
    public void Search_Missile(PlanetFactory factory, PrefabDesc pdesc, long tick) => SearchSpace(factory, pdesc);
    public void Search_Plasma(PlanetFactory factory, PrefabDesc pdesc, long tick) => SearchSpace(factory, pdesc);

    /// <summary>Native search for the nearest ground enemy in range.</summary>
    public void Search_Ground(PlanetFactory factory, PrefabDesc pdesc, long tick)
    {
        ref var entity = ref factory.entityPool[entityId];
        float best = float.MaxValue;
        for (int i = 1; i < factory.enemyCursor; i++)
        {
            ref var enemy = ref factory.enemyPool[i];
            if (enemy.id != i || enemy.isSpace) continue;
            var candidate = new SkillTarget { id = i, astroId = factory.planet.astroId, type = ETargetType.Enemy };
            float distance = ((Vector3)enemy.pos - entity.pos).sqrMagnitude;
            if (distance < best && CheckEnemyIsInAttackRange(factory, pdesc, ref entity, ref candidate)) { best = distance; target = candidate; }
        }
    }

    void SearchSpace(PlanetFactory factory, PrefabDesc pdesc)
    {
        ref var entity = ref factory.entityPool[entityId];
        float best = float.MaxValue;
        for (int i = 1; i < factory.sector.enemyCursor; i++)
        {
            ref var enemy = ref factory.sector.enemyPool[i];
            if (enemy.id != i || !enemy.isSpace || enemy.astroId != factory.planet.astroId) continue;
            var candidate = new SkillTarget { id = i, astroId = enemy.originAstroId, type = ETargetType.Enemy };
            float distance = ((Vector3)LocalPosition(factory, candidate) - entity.pos).sqrMagnitude;
            if (distance < best && CheckEnemyIsInAttackRange(factory, pdesc, ref entity, ref candidate)) { best = distance; target = candidate; }
        }
    }

    /// <summary>
    /// A ground target (astroId of this planet) must be within the ground range; a space target within
    /// the space range and above the horizon plane of the turret on a planet of radius 200.
    /// </summary>
    public bool CheckEnemyIsInAttackRange(PlanetFactory factory, PrefabDesc pdesc, ref EntityData entity, ref SkillTarget target)
    {
        var enemies = target.astroId == factory.planet.astroId ? factory.enemyPool : factory.sector.enemyPool;
        if (target.id <= 0 || target.id >= enemies.Length || enemies[target.id].id != target.id) return false;
        var local = (Vector3)LocalPosition(factory, target);
        var offset = local - entity.pos;
        if (target.astroId == factory.planet.astroId) return offset.sqrMagnitude <= pdesc.turretMaxAttackRange * pdesc.turretMaxAttackRange;
        return Vector3.Dot(local, entity.pos.normalized) > 200f && offset.sqrMagnitude <= pdesc.turretSpaceAttackRange * pdesc.turretSpaceAttackRange;
    }

    /// <summary>The native verdict before a shot: the target is alive and still in range; otherwise it is dropped.</summary>
    public bool CheckTargetValidBeforeShoot(PlanetFactory factory, PrefabDesc pdesc)
    {
        var candidate = target;
        if (candidate.id > 0 && CheckEnemyIsInAttackRange(factory, pdesc, ref factory.entityPool[entityId], ref candidate)) return true;
        target = default;
        return false;
    }

    public void Shoot_Plasma(PlanetFactory factory, PrefabDesc pdesc)
    {
        var projectile = new GeneralProjectile { target = target, turretId = id };
        projectile.speed = 20000.0;
        projectile.uVel = Aim(factory) * 20000.0;
        projectile.life = 120;
        projectile.lifemax = 120;
        factory.projectiles.Add(projectile);
    }

    public void Shoot_Missile(PlanetFactory factory, PrefabDesc pdesc)
        => factory.projectiles.Add(new GeneralProjectile { target = target, turretId = id, speed = 8000.0, uVel = Aim(factory) * 8000.0, life = 600, lifemax = 600 });

    public void Shoot_Gauss(PlanetFactory factory, PrefabDesc pdesc)
    {
        var projectile = new LocalGeneralProjectile { target = target, turretId = id };
        projectile.life = 30;
        projectile.lifemax = 30;
        factory.localProjectiles.Add(projectile);
    }

    public void Shoot_LocalPlasma(PlanetFactory factory, PrefabDesc pdesc)
    {
        var projectile = new LocalGeneralProjectile { target = target, turretId = id };
        projectile.life = 40;
        projectile.lifemax = 40;
        factory.localProjectiles.Add(projectile);
    }

    public void Shoot_Laser(PlanetFactory factory, PrefabDesc pdesc) => factory.laserHits.Add(target);

    /// <summary>A target's position relative to the centre of the turret's planet.</summary>
    static VectorLF3 LocalPosition(PlanetFactory factory, SkillTarget target)
    {
        if (target.astroId == factory.planet.astroId) return factory.enemyPool[target.id].pos;
        ref var enemy = ref factory.sector.enemyPool[target.id];
        VectorLF3 upos = default;
        factory.sector.TransformFromAstro_ref(enemy.astroId, ref upos, ref enemy.pos);
        return upos - factory.planet.uPosition;
    }

    VectorLF3 Aim(PlanetFactory factory) => (LocalPosition(factory, target) - muzzleWPos).normalized;
}

public class CombatGroundSystem
{
    public PlanetFactory factory;

    /// <summary>Each turret searches when it has no target, checks the target, then shoots.</summary>
    public void GameTick(long tick)
    {
        var turrets = factory.defenseSystem.turrets;
        for (int i = 1; i < turrets.cursor; i++)
        {
            ref var turret = ref turrets.buffer[i];
            if (turret.id != i) continue;
            var pdesc = LDB.items.Select(factory.entityPool[turret.entityId].protoId).prefabDesc;
            if (turret.target.id == 0)
            {
                if (turret.type == ETurretType.Missile) turret.Search_Missile(factory, pdesc, tick);
                else if (turret.type == ETurretType.Plasma) turret.Search_Plasma(factory, pdesc, tick);
                else turret.Search_Ground(factory, pdesc, tick);
            }
            if (turret.target.id == 0 || !turret.CheckTargetValidBeforeShoot(factory, pdesc)) continue;
            switch (turret.type)
            {
                case ETurretType.Gauss: turret.Shoot_Gauss(factory, pdesc); break;
                case ETurretType.Laser: turret.Shoot_Laser(factory, pdesc); break;
                case ETurretType.Plasma: turret.Shoot_Plasma(factory, pdesc); break;
                case ETurretType.Missile: turret.Shoot_Missile(factory, pdesc); break;
                case ETurretType.LocalPlasma: turret.Shoot_LocalPlasma(factory, pdesc); break;
            }
        }
    }
}
