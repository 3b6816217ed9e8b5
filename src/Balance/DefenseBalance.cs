/*
 * Scales defense prototype ranges from saved unscaled baselines and adds Harmony patches that
 * widen turret space targeting, plasma flight and ground signal marking. Initialize binds the
 * settings and applies the patches only when the module is enabled. ApplyRanges runs after
 * preload, at each game start and on any range setting change. Missile and plasma searches fall
 * back to a per-star k-d index of space enemies, rebuilt at most every 6 ticks. Each index entry
 * carries an incarnation count that is bumped on enemy removal, so recycled pool slots are
 * rejected. Caches keyed by planet, star and enemy id are cleared on game start and shutdown.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace BetterSolarSystem.Balance
{
    public static class DefenseBalance
    {
        /// <summary>
        /// Unscaled ground range per descriptor, recorded by ApplyRanges before the prototype's
        /// range is overwritten.
        /// </summary>
        static readonly ConcurrentDictionary<PrefabDesc, float> nativeGroundRanges=new ConcurrentDictionary<PrefabDesc, float>();
        /// <summary>
        /// Largest scaled plasma space range, read by PlasmaLife from patched game code; volatile
        /// so readers see the latest value written by ApplyRanges.
        /// </summary>
        static volatile float effectivePlasmaReach=26000;
        /// <summary>
        /// Falls back to the descriptor's current range when no baseline is recorded, which gives a
        /// ratio of 1 in GroundProjectileLife, and to 0 for a null descriptor.
        /// </summary>
        internal static float NativeGroundRange(PrefabDesc descriptor){
            if(descriptor==null||!nativeGroundRanges.TryGetValue(descriptor,out var value))return descriptor?.turretMaxAttackRange??0;
            return value;
        }
        /// <summary>
        /// Stretches a projectile lifetime by how far the current ground range exceeds the native
        /// one, never shortening it: 60 ticks with native 50 and scaled 75 gives ceil(60*1.5) = 90.
        /// Results beyond int range clamp to int.MaxValue.
        /// </summary>
        internal static int GroundProjectileLife(int originalTicks,PrefabDesc descriptor){
            var nativeRange=NativeGroundRange(descriptor);double relativeReach=nativeRange>0?Math.Max(1,descriptor.turretMaxAttackRange/nativeRange):1;
            return(int)Math.Min(int.MaxValue,Math.Ceiling(originalTicks*relativeReach));
        }
        /// <summary>
        /// Ticks needed to cover reach at speed units per second at 60 ticks per second, plus 120
        /// ticks of margin, with a 300-tick floor: reach 104000 at speed 20000 gives 312+120 = 432,
        /// while reach 26000 gives 198 and so 300.
        /// </summary>
        internal static int FlightTicks(double reach,double speed)=>Math.Max(300,(int)Math.Ceiling(reach/speed*60)+120);
        internal static int PlasmaLife()=>FlightTicks(effectivePlasmaReach,PlasmaSpeed());
        static ConfigEntry<float> groundRange, spaceRange, signalRange, plasmaRange, missileRange, pickRange, buildRange;
        static ConfigEntry<bool> signals, plasma;
        public static bool Enabled { get; private set; }
        /// <summary>
        /// Per-planet signal caches keyed by planet id; State replaces an entry whose factory
        /// instance differs.
        /// </summary>
        static readonly ConcurrentDictionary<int,PlanetState> planets = new ConcurrentDictionary<int,PlanetState>();
        /// <summary>
        /// Per-star enemy index caches keyed by star id; each Gate serializes rebuilding and
        /// reading that star's index.
        /// </summary>
        static readonly ConcurrentDictionary<int,StarState> stars = new ConcurrentDictionary<int,StarState>();
        /// <summary>
        /// Removal count per enemy id, stored in each candidate as Revision so an index entry stops
        /// matching once its slot has been retired.
        /// </summary>
        static readonly ConcurrentDictionary<int,int> incarnations = new ConcurrentDictionary<int,int>();
        /// <summary>
        /// Unscaled prototype values per item id; a plain Dictionary, touched only from ApplyRanges
        /// and Shutdown.
        /// </summary>
        static readonly Dictionary<int,Baseline> baselines = new Dictionary<int,Baseline>();

        sealed class PlanetState {
            /// <summary>
            /// SignalSlots maps enemy id to its globalTargets slot and is rebuilt on each refresh;
            /// SignalTick is the last refresh tick, starting at -1 so the first call always runs.
            /// </summary>
            internal readonly PlanetFactory Factory; internal readonly object Gate = new object(); internal readonly Dictionary<int,int> SignalSlots = new Dictionary<int,int>(); internal long SignalTick = -1;
            internal PlanetState(PlanetFactory factory){ Factory = factory; }
        }
        /// <summary>
        /// Sector and Tick record when Index was built, so Snapshot can tell whether it is stale.
        /// </summary>
        sealed class StarState { internal SpaceSector Sector; internal EnemyCandidateIndex Index; internal readonly object Gate = new object(); internal long Tick = -1; }
        sealed class Baseline {
            internal PrefabDesc Descriptor; internal float Ground, Space, Signal, Pick, Build;
        }
        /// <summary>
        /// Enabled is read once here, so toggling the module needs a restart, while the
        /// SettingChanged handlers let range edits take effect live through ApplyRanges. The
        /// transpilers throw if the game method no longer matches the expected pattern, which makes
        /// Patch fail here.
        /// </summary>
        public static void Initialize(ConfigFile config, Harmony harmony) {
            groundRange = ConfigMigration.BindDefense(config,"1. 范围增强","全局范围倍率(其他炮塔/信号塔)",1.5f,"Ground range in Custom. Historical key retained; space and signal settings below are independent. / Custom 地面射程，保留旧键名；对空和信号范围在下方独立设置。");
            // The space default follows the ground setting under the Custom preset and is 4
            // otherwise.
            spaceRange = config.Bind("Balance - Defense / 防御 - 1. 范围增强","Space range multiplier / 对空射程倍率", BalancePresets.Current==BalancePreset.Custom ? groundRange.Value:4f, RangeDescription());
            signalRange = config.Bind("Balance - Defense / 防御 - 1. 范围增强","Signal radius multiplier / 信号覆盖倍率", groundRange.Value, RangeDescription());
            plasmaRange = ConfigMigration.BindDefense(config,"1. 范围增强","电浆炮对天射程倍率",4f,RangeDescription());
            missileRange = ConfigMigration.BindDefense(config,"1. 范围增强","导弹塔额外对天倍率",1f,RangeDescription());
            pickRange = ConfigMigration.BindDefense(config,"2. 战场基站","拾取范围",110f,new ConfigDescription("", new AcceptableValueRange<float>(100,700)));
            buildRange = ConfigMigration.BindDefense(config,"2. 战场基站","建造范围",110f,new ConfigDescription("", new AcceptableValueRange<float>(50,700)));
            signals = ConfigMigration.BindDefense(config,"3. 开关","启用全局标记",true,"Registers ground targets only on planets with a signal tower.");
            plasma = ConfigMigration.BindDefense(config,"3. 开关","启用电浆炮增强",true,"Enables extended plasma targeting.");
            ConfigMigration.BindDefense(config,"4. 性能优化","标记逻辑使用内层锁",false,"Legacy key retained; each planet cache now owns its synchronization.");
            Enabled = BalancePresets.DefenseEnabled(config.Bind("Balance - Modules / 平衡模块","Defense / 防御增强",true,"Custom preset; restart required. / Custom 预设下生效，修改后重启。").Value);
            // Handlers are attached even when the module is disabled; ApplyRanges then returns at
            // once.
            foreach(var e in new[]{groundRange,spaceRange,signalRange,plasmaRange,missileRange,pickRange,buildRange}) e.SettingChanged += (sender,args)=>ApplyRanges();
            if(!Enabled)return;
            foreach(var type in new[]{typeof(LoadRanges),typeof(ResetSession),typeof(RefreshGroundSignals),typeof(SupplementSearch),typeof(ScaledPlanetRadius),typeof(PlasmaFlight),typeof(RetiredEnemy)})harmony.CreateClassProcessor(type).Patch();
            GroundFireSafety.Apply(harmony);
        }
        static ConfigDescription RangeDescription()=>new ConfigDescription("Applied from the original prototype value.", new AcceptableValueRange<float>(1,10));
        public static void Shutdown(){ Enabled=false; planets.Clear(); stars.Clear(); incarnations.Clear(); baselines.Clear(); nativeGroundRanges.Clear(); }
        public static void Tick(){}
        /// <summary>
        /// GetOrAdd alone would keep a state tied to an earlier factory for the same planet id, so
        /// a mismatch swaps in a fresh state with an empty slot map.
        /// </summary>
        static PlanetState State(PlanetFactory factory) {
            var state=planets.GetOrAdd(factory.planetId,id=>new PlanetState(factory));
            if(!ReferenceEquals(state.Factory,factory)){ state=new PlanetState(factory); planets[factory.planetId]=state; }
            return state;
        }
        /// <summary>
        /// Rescales every turret, beacon and battle base prototype from its stored baseline, so
        /// repeated calls never compound.
        /// </summary>
        static void ApplyRanges(){
            if(!Enabled||LDB.items?.dataArray==null)return;
            float plasmaReach=0;
            foreach(var item in LDB.items.dataArray){var p=item?.prefabDesc;if(p==null||!(p.isTurret||p.isBeacon||p.isBattleBase))continue;
                // A baseline is captured the first time an item is seen, or when its descriptor
                // object changes, from the values present at that moment.
                if(!baselines.TryGetValue(item.ID,out var baseline)||!ReferenceEquals(baseline.Descriptor,p)){ baseline=new Baseline{Descriptor=p,Ground=p.turretMaxAttackRange,Space=p.turretSpaceAttackRange,Signal=p.beaconSignalRadius,Pick=p.battleBasePickRange,Build=p.constructionRange};baselines[item.ID]=baseline;}
                // Plasma ground range is scaled from the space baseline, not the ground one. The
                // missile extra multiplier applies only under the Custom preset.
                if(p.isTurret){bool plasmaType=p.turretType==ETurretType.Plasma;nativeGroundRanges[p]=baseline.Ground;p.turretMaxAttackRange=plasmaType?baseline.Space*BalancePresets.Space(plasmaRange.Value):baseline.Ground*BalancePresets.Ground(groundRange.Value);p.turretSpaceAttackRange=baseline.Space*(plasmaType?BalancePresets.Space(plasmaRange.Value):BalancePresets.Space(spaceRange.Value)*(p.turretType==ETurretType.Missile&&BalancePresets.Current==BalancePreset.Custom?missileRange.Value:1));if(plasmaType){p.turretPitchUpMax=89;p.turretPitchDownMax=0;plasmaReach=Math.Max(plasmaReach,p.turretSpaceAttackRange);}}
                if(p.isBeacon)p.beaconSignalRadius=baseline.Signal*BalancePresets.Signal(signalRange.Value);
                // Battle base ranges are absolute config values, not multiples of a baseline.
                if(p.isBattleBase){p.battleBasePickRange=BalancePresets.Station(pickRange.Value);p.constructionRange=BalancePresets.Station(buildRange.Value);}
            }
            // With no plasma turret found, the reach falls back to 6500 times the plasma
            // multiplier, e.g. 26000 at the default of 4.
            effectivePlasmaReach=plasmaReach>0?plasmaReach:6500*plasmaRange.Value;
            var factories=GameMain.data?.factories;
            if(factories!=null)foreach(var factory in factories)if(factory?.defenseSystem!=null){
                // Live battle base components hold their own pick and construct ranges, so
                // existing ones are updated in place; slots whose id differs from their index are
                // free and are skipped.
                factory.defenseSystem.RefreshTurretSearchPair();ObjectPool<BattleBaseComponent> pool=factory.defenseSystem.battleBases;if(pool?.buffer!=null)for(int i=1;i<Math.Min(pool.cursor,pool.buffer.Length);i++){var b=pool.buffer[i];if(b!=null&&b.id==i){b.pickRange=BalancePresets.Station(pickRange.Value);b.constructRange=BalancePresets.Station(buildRange.Value);}}}
        }
        /// <summary>
        /// Returns the star's cached index while the sector is unchanged and the tick is 0 to 5
        /// ahead of the build tick. For example, an index built at tick 100 serves ticks 100
        /// through 105 and is rebuilt at 106, or as soon as the tick goes back.
        /// </summary>
        static EnemyCandidateIndex Snapshot(PlanetFactory factory,long tick) {
            var star=factory.planet.star;var state=stars.GetOrAdd(star.id,id=>new StarState());
            lock(state.Gate){if(state.Index!=null&&ReferenceEquals(state.Sector,factory.sector)&&tick>=state.Tick&&tick-state.Tick<6)return state.Index;
                var candidates=new List<EnemyCandidateIndex.Candidate>();var sector=factory.sector;
                // Keeps live, targetable space enemies that belong to this star: hive enemies by
                // their hive's star, others by the star nearest their world position. Non-finite
                // positions are dropped so the index never holds NaN.
                if(sector?.enemyPool!=null)for(int i=1;i<Math.Min(sector.enemyCursor,sector.enemyPool.Length);i++){ref var e=ref sector.enemyPool[i];if(e.id!=i||!e.isSpace||e.isInvincible||!e.positionIsValid)continue;var hive=sector.IsHiveAstro(e.originAstroId)?sector.GetHiveByAstroId(e.originAstroId):null;if(hive!=null&&!ReferenceEquals(hive.starData,star))continue;VectorLF3 p=default;sector.TransformFromAstro_ref(e.astroId,ref p,ref e.pos);if(!Finite(p.x)||!Finite(p.y)||!Finite(p.z))continue;if(hive==null&&NearestStar(sector.galaxy,p)!=star.id)continue;
                        // Coordinates are stored relative to the star so the turret query can use
                        // the same origin.
                        candidates.Add(new EnemyCandidateIndex.Candidate{Id=i,Origin=e.originAstroId,Model=e.modelId,Prototype=e.protoId,Revision=Incarnation(i),X=p.x-star.uPosition.x,Y=p.y-star.uPosition.y,Z=p.z-star.uPosition.z});}
                state.Index=new EnemyCandidateIndex(candidates);state.Tick=tick;state.Sector=sector;return state.Index;}
        }
        /// <summary>
        /// Linear scan by squared distance; the first star wins a tie, and an empty galaxy returns
        /// 0.
        /// </summary>
        static int NearestStar(GalaxyData galaxy,VectorLF3 point){double best=double.MaxValue;int id=0;foreach(var star in galaxy.stars){double dx=point.x-star.uPosition.x,dy=point.y-star.uPosition.y,dz=point.z-star.uPosition.z,distance=dx*dx+dy*dy+dz*dz;if(distance<best){best=distance;id=star.id;}}return id;}
        /// <summary>
        /// Runs after the native search and fills a target only when that search left none. The
        /// index is queried with 2000 extra range because its positions can be up to 5 ticks old.
        /// The callback then rechecks the enemy's identity and current position against the exact
        /// range and the game's own range check.
        /// </summary>
        static void Search(ref TurretComponent turret,PlanetFactory factory,PrefabDesc descriptor,long tick) {
            if(!Enabled||factory?.planet?.star==null||factory.sector==null||turret.target.id>0||(turret.type==ETurretType.Plasma&&!plasma.Value)||turret.entityId<=0||turret.entityId>=factory.entityPool.Length||descriptor.turretSpaceAttackRange<=0)return;
            ref EntityData turretEntity=ref factory.entityPool[turret.entityId];if(turretEntity.id!=turret.entityId)return;
            // The turret and entity are copied because ref locals cannot be captured by the
            // lambda.
            VectorLF3 world=default;VectorLF3 local=turretEntity.pos;factory.sector.TransformFromAstro_ref(factory.planet.astroId,ref world,ref local);var star=factory.planet.star;var checkTurret=turret;var checkEntity=turretEntity;
            var hit=Snapshot(factory,tick).Nearest(world.x-star.uPosition.x,world.y-star.uPosition.y,world.z-star.uPosition.z,descriptor.turretSpaceAttackRange+2000,candidate=>{
                var pool=factory.sector.enemyPool;if(candidate.Id<=0||candidate.Id>=Math.Min(factory.sector.enemyCursor,pool.Length))return false;ref var entity=ref pool[candidate.Id];if(!EnemyCandidateIndex.Matches(candidate,entity.id,entity.originAstroId,entity.modelId,entity.protoId,Incarnation(candidate.Id))||!entity.isSpace||entity.isInvincible||!entity.positionIsValid)return false;
                VectorLF3 point=default;factory.sector.TransformFromAstro_ref(entity.astroId,ref point,ref entity.pos);double dx=point.x-world.x,dy=point.y-world.y,dz=point.z-world.z,distance=dx*dx+dy*dy+dz*dz;
                // Comparing squared values avoids a square root; the range is widened to double
                // first so the product is computed in double.
                if(!Finite(distance)||distance>(double)descriptor.turretSpaceAttackRange*descriptor.turretSpaceAttackRange)return false;SkillTarget target=new SkillTarget{id=entity.id,astroId=entity.originAstroId,type=ETargetType.Enemy};return checkTurret.CheckEnemyIsInAttackRange(factory,descriptor,ref checkEntity,ref target);});
            if(hit.HasValue)turret.target=new SkillTarget{id=hit.Value.Id,astroId=hit.Value.Origin,type=ETargetType.Enemy};
        }
        /// <summary>
        /// Marks every live, non-invincible ground enemy of a planet as a global target, but only
        /// while the planet has at least one live beacon whose entity still exists.
        /// </summary>
        static void GroundSignals(PlanetFactory factory,long tick) {
            if(!Enabled||!BalancePresets.GlobalSignals(signals.Value)||factory?.defenseSystem==null||factory.enemyPool==null)return;
            var beaconPool=factory.defenseSystem.beacons;bool tower=false;if(beaconPool?.buffer!=null)for(int i=1;i<Math.Min(beaconPool.cursor,beaconPool.buffer.Length);i++){var b=beaconPool.buffer[i];if(b.id==i&&b.entityId>0&&b.entityId<factory.entityPool.Length&&factory.entityPool[b.entityId].id==b.entityId){tower=true;break;}}
            if(!tower)return;
            var state=State(factory);lock(state.Gate){
                // Allows at most one refresh per planet in any 6-tick window, and restarts the
                // window if the tick goes backwards.
                if(tick>=state.SignalTick&&tick-state.SignalTick<6)return;state.SignalTick=tick;
                var defense=factory.defenseSystem;state.SignalSlots.Clear();int limit=Math.Min(defense.localGlobalTargetCursor,defense.globalTargets.Length);
                // Existing entries for this planet's enemies are found first, so an enemy is
                // refreshed rather than added twice.
                for(int i=0;i<limit;i++){var existing=defense.globalTargets[i];if(existing.type==ETargetType.Enemy&&existing.astroId==factory.planet.astroId&&existing.id>0)state.SignalSlots[existing.id]=i;}
                for(int i=1;i<Math.Min(factory.enemyCursor,factory.enemyPool.Length);i++){ref var enemy=ref factory.enemyPool[i];if(enemy.id!=i||enemy.isSpace||enemy.isInvincible)continue;
                    // A lifeTick of 12 is twice the 6-tick refresh interval; an existing entry
                    // keeps a longer lifetime if it already has one.
                    if(state.SignalSlots.TryGetValue(i,out int slot))defense.globalTargets[slot].lifeTick=Math.Max(12,defense.globalTargets[slot].lifeTick);
                    else{var t=new TimedSkillTarget{id=i,astroId=factory.planet.astroId,type=ETargetType.Enemy,lifeTick=12};defense.AddGlobalTargets(ref t);state.SignalSlots[i]=defense.localGlobalTargetCursor-1;}
                }}
        }

        /// <summary>
        /// Applies the ranges once game data has finished loading.
        /// </summary>
        [HarmonyPatch(typeof(VFPreload),"InvokeOnLoadWorkEnded")]static class LoadRanges { static void Postfix()=>ApplyRanges(); }
        /// <summary>
        /// Session caches are cleared on each game start, while baselines are kept so prototypes
        /// are still scaled from unscaled values.
        /// </summary>
        [HarmonyPatch(typeof(GameMain),"Begin")]static class ResetSession { static void Postfix(){planets.Clear();stars.Clear();incarnations.Clear();ApplyRanges();} }
        /// <summary>
        /// Bumping the incarnation before removal makes any index entry for this id fail Matches.
        /// </summary>
        [HarmonyPatch(typeof(SpaceSector),"RemoveEnemyWithComponents")]static class RetiredEnemy { static void Prefix([HarmonyArgument(0)]int id){if(Enabled)Retire(id);} }
        [HarmonyPatch(typeof(CombatGroundSystem),"GameTick")]static class RefreshGroundSignals { static void Postfix(CombatGroundSystem __instance,[HarmonyArgument(0)]long tick)=>GroundSignals(__instance.factory,tick); }
        [HarmonyPatch] static class SupplementSearch {
            /// <summary>
            /// The missile and plasma searches both get the fallback search.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods(){yield return AccessTools.Method(typeof(TurretComponent),"Search_Missile");yield return AccessTools.Method(typeof(TurretComponent),"Search_Plasma");}
            static void Postfix(ref TurretComponent __instance,PlanetFactory factory,PrefabDesc pdesc,[HarmonyArgument(2)]long tick)=>Search(ref __instance,factory,pdesc,tick);
        }
        /// <summary>
        /// Substituted by the transpiler below for the hard-coded radius constant.
        /// </summary>
        internal static float ActualRadius(PlanetFactory factory)=>factory.planet.realRadius;
        [HarmonyPatch(typeof(TurretComponent),"CheckEnemyIsInAttackRange")]static class ScaledPlanetRadius {
            /// <summary>
            /// Replaces the single 200f literal with the factory argument, loaded by ldarg_1
            /// because argument 0 is the turret, followed by a call to ActualRadius. Any other
            /// count of literals throws, so a changed game method is never patched blindly.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input){var code=new List<CodeInstruction>(input);int replacements=0;for(int i=0;i<code.Count;i++)if(code[i].opcode==OpCodes.Ldc_R4&&Equals(code[i].operand,200f)){code[i].opcode=OpCodes.Ldarg_1;code[i].operand=null;code.Insert(++i,new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(DefenseBalance),nameof(ActualRadius))));replacements++;}
                if(replacements!=1)throw new InvalidOperationException("Unsupported native turret radius API: "+replacements);return code; }
        }
        /// <summary>
        /// Plasma speed scales with the same space multiplier as plasma reach; 4 is used when the
        /// setting is not yet bound.
        /// </summary>
        internal static double PlasmaSpeed()=>20000*BalancePresets.Space(plasmaRange?.Value??4);
        [HarmonyPatch(typeof(TurretComponent),"Shoot_Plasma")]static class PlasmaFlight {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input){var code=new List<CodeInstruction>(input);int speed=0,life=0;
                // Each 20000d speed literal becomes a PlasmaSpeed call, which leaves a double on
                // the stack just as the literal did.
                for(int i=0;i<code.Count;i++){if(code[i].opcode==OpCodes.Ldc_R8&&Equals(code[i].operand,20000d)){code[i].opcode=OpCodes.Call;code[i].operand=AccessTools.Method(typeof(DefenseBalance),nameof(PlasmaSpeed));speed++;}
                    // The value stored into the projectile's life and lifemax must be the literal
                    // 120, which is swapped for a PlasmaLife call; the patch expects exactly two
                    // speeds and two lifetimes and throws otherwise.
                    if(i>0&&code[i].opcode==OpCodes.Stfld&&code[i].operand is FieldInfo field&&field.DeclaringType==typeof(GeneralProjectile)&&(field.Name=="life"||field.Name=="lifemax")){if(!code[i-1].LoadsConstant(120L))throw new InvalidOperationException("Unsupported plasma lifetime API.");code[i-1].opcode=OpCodes.Call;code[i-1].operand=AccessTools.Method(typeof(DefenseBalance),nameof(PlasmaLife));life++;}}
                if(speed!=2||life!=2)throw new InvalidOperationException("Unsupported native plasma API: "+speed+"/"+life);return code;}
        }
        static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
        /// <summary>
        /// Enemies that were never removed have incarnation 0, which matches the default revision.
        /// </summary>
        static int Incarnation(int id){int value;return incarnations.TryGetValue(id,out value)?value:0;}
        /// <summary>
        /// Ids of 0 or below are ignored; the first removal stores 1.
        /// </summary>
        static void Retire(int id){if(id>0)incarnations.AddOrUpdate(id,1,(key,prior)=>prior+1);}
    }
    /// <summary>
    /// Static k-d tree over enemy candidates stored in one array. The middle element of each
    /// subrange is a node that splits on x, y and z in turn by depth, with its lower half on the
    /// left and its upper half on the right.
    /// </summary>
    internal sealed class EnemyCandidateIndex
    {
        readonly Candidate[] points;

        internal int Count => points.Length;

        internal EnemyCandidateIndex(List<Candidate> source){
            points=source.ToArray();
            // An empty list builds an empty tree, for which Nearest returns null.
            Partition(0,points.Length,0);
        }

        void Partition(int start,int end,int depth){
            if(end-start<2)return;
            int center=start+(end-start)/2;
            int axis=depth%3;

            // QuickSelect the median along this node's axis with an
            // iterative selection loop, then build both halves.
            int low=start,high=end-1;
            while(low<high){
                double pivot=points[low+(high-low)/2].Axis(axis);
                int left=low,right=high;
                do{
                    while(points[left].Axis(axis)<pivot)left++;
                    while(points[right].Axis(axis)>pivot)right--;
                    if(left<=right){
                        Candidate swap=points[left];
                        points[left++]=points[right];
                        points[right--]=swap;
                    }
                }while(left<=right);

                // After a Hoare pass, elements left of left are no greater than the pivot and
                // elements right of right are no smaller. The loop narrows to the side that holds
                // center; if center falls between right and left, it already equals the pivot and
                // selection ends.
                if(center<=right)high=right;
                else if(center>=left)low=left;
                else break;
            }
            // Each half is built with the next axis, matching the axis Visit uses at the same
            // depth.
            Partition(start,center,depth+1);
            Partition(center+1,end,depth+1);
        }

        /// <summary>
        /// Returns the nearest candidate within range of the query point that passes valid, or
        /// null; a non-positive, NaN or infinite range gives null.
        /// </summary>
        internal Candidate? Nearest(
            double x,double y,double z,double range,
            Func<Candidate,bool> valid)
        {
            if(range<=0||double.IsNaN(range)||double.IsInfinity(range))return null;
            // Starting from range squared means points beyond range never qualify.
            double bestDistance=range*range;Candidate? result=null;
            Visit(0,points.Length,0,x,y,z,valid,ref bestDistance,ref result);return result;
        }

        void Visit(int start,int end,int depth,double x,double y,double z,
            Func<Candidate,bool> valid,ref double bestDistance,ref Candidate? result)
        {
            if(start>=end)return;
            int center=start+(end-start)/2;var point=points[center];
            double dx=point.X-x,dy=point.Y-y,dz=point.Z-z;
            double distance=dx*dx+dy*dy+dz*dz;
            // valid is called only for points no farther than the current best, and a tie at equal
            // distance goes to the later point visited.
            if(distance<=bestDistance&&valid(point)){bestDistance=distance;result=point;}
            int axis=depth%3;
            // delta is the node's coordinate minus the query's along the split axis, so a positive
            // value means the query lies on the lower side.
            double delta=axis==0?dx:axis==1?dy:dz;

            // Descend into the target side first, then cross the splitting
            // plane only when it can contain a better point.
            if(delta>0)
            {
                Visit(start,center,depth+1,x,y,z,valid,ref bestDistance,ref result);
                // delta squared is the squared distance to the splitting plane; the far side can
                // hold a closer point only if this is within bestDistance.
                if(delta*delta<=bestDistance)
                    Visit(center+1,end,depth+1,x,y,z,valid,ref bestDistance,ref result);
            }
            else
            {
                Visit(center+1,end,depth+1,x,y,z,valid,ref bestDistance,ref result);
                if(delta*delta<=bestDistance)
                    Visit(start,center,depth+1,x,y,z,valid,ref bestDistance,ref result);
            }
        }

        /// <summary>
        /// id must be positive and every stored field must equal the live entity's values,
        /// including revision, so a slot reused by another enemy is rejected.
        /// </summary>
        internal static bool Matches(Candidate candidate,int id,int origin,int model,int prototype,int revision=0)
        {
            return id>0
                && candidate.Id==id
                && candidate.Origin==origin
                && candidate.Model==model
                && candidate.Prototype==prototype
                && candidate.Revision==revision;
        }

        internal struct Candidate
        {
            internal int Id,Origin,Model,Prototype,Revision;
            internal double X,Y,Z;
            /// <summary>
            /// Axis 0 is X, 1 is Y and anything else is Z, as used by Partition and Visit with
            /// depth modulo 3.
            /// </summary>
            internal double Axis(int axis)=>axis==0?X:axis==1?Y:Z;
        }
    }
}
