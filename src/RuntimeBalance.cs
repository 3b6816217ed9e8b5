/*
 * Binds the balance settings and, in Apply, installs Harmony transpilers that scale Dark Fog fleet
 * movement, carrier cruise speed and cargo, and solar sail lifetime. Configure should run before
 * Apply; otherwise the null toggles count as enabled and the accessors fall back to their
 * defaults. Each transpiler either multiplies a field read by an accessor's result or swaps a
 * literal for a call to an accessor. As a result, the multipliers are read every time patched code
 * runs, while the toggles are checked only once, in Apply.
 */
using System.Linq;
using HarmonyLib;
namespace BetterSolarSystem;
public static class RuntimeBalance {
  static BepInEx.Configuration.ConfigEntry<bool> fogEnabled,sailsEnabled;
  static BepInEx.Configuration.ConfigEntry<float> fleetMultiplier,carrierMultiplier,sailMultiplier;
  static BepInEx.Configuration.ConfigEntry<int> cargoMultiplier;
  public static void Configure(BepInEx.Configuration.ConfigFile config){
    fogEnabled=config.Bind("Balance - Modules / 平衡模块","Dark Fog / 黑雾航行",true,"Restart required. / 修改后重启。");
    sailsEnabled=config.Bind("Balance - Modules / 平衡模块","Solar sails / 太阳帆寿命",true,"Restart required. / 修改后重启。");
    fleetMultiplier=config.Bind("Balance - Travel / 航行","Fleet speed multiplier / 舰队速度倍率",2f,new BepInEx.Configuration.ConfigDescription("Stacks with the current modded speed. / 在现有模组速度上叠加。",new BepInEx.Configuration.AcceptableValueRange<float>(.25f,10f)));
    carrierMultiplier=config.Bind("Balance - Travel / 航行","Carrier speed multiplier / 补给速度倍率",2f,new BepInEx.Configuration.ConfigDescription("",new BepInEx.Configuration.AcceptableValueRange<float>(.25f,10f)));
    // Integer from 1 to 10; both capacities below scale by it, so matter and energy change
    // together.
    cargoMultiplier=config.Bind("Balance - Travel / 航行","Carrier cargo multiplier / 补给容量倍率",2,new BepInEx.Configuration.ConfigDescription("Load, source debit and dispatch threshold use the same multiplier. / 装载、扣款与门槛同步。",new BepInEx.Configuration.AcceptableValueRange<int>(1,10)));
    sailMultiplier=config.Bind("Balance - Travel / 航行","Sail lifetime multiplier / 帆寿命倍率",4f,new BepInEx.Configuration.ConfigDescription("Newly emitted sails; existing expiry timestamps are preserved. / 新发射生效。",new BepInEx.Configuration.AcceptableValueRange<float>(1f,10f)));
  }
  /// <summary>
  /// Falls back to 2 when Configure has not run; the value and its default both go through
  /// BalancePresets.Travel.
  /// </summary>
  public static float FleetMultiplier()=>BalancePresets.Travel(fleetMultiplier?.Value??2,2);
  /// <summary>
  /// 1800 is the literal that CarrierSpeed replaces, so the game sees this product instead; a
  /// Travel result of 2 gives 3600.
  /// </summary>
  public static float CarrierLimit()=>1800f*BalancePresets.Travel(carrierMultiplier?.Value??2,2);
  /// <summary>
  /// The Travel result is cast to int before multiplying, so a fractional result is truncated, e.g.
  /// 2.5 gives 6000*2 = 12000.
  /// </summary>
  public static int MatterCapacity()=>6000*(int)BalancePresets.Travel(cargoMultiplier?.Value??2,2);
  public static int EnergyCapacity()=>5000000*(int)BalancePresets.Travel(cargoMultiplier?.Value??2,2);
  public static float SailMultiplier()=>BalancePresets.Travel(sailMultiplier?.Value??4,4);
  public static void Apply(HarmonyLib.Harmony harmony){
    var flags=System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Instance;
    // A missing entry counts as enabled; the fleet, carrier speed and cargo patches all depend on
    // this one toggle.
    if(BalancePresets.TravelEnabled(fogEnabled==null||fogEnabled.Value)){
      // Only methods whose names contain one of these fragments and whose original IL reads a
      // movement field are patched.
      foreach(var m in typeof(EnemyUnitComponent).GetMethods(flags))
        if((m.Name.Contains("_Space")||m.Name.Contains("_SLancer")||m.Name.Contains("_SHumpback")||m.Name.Contains("_SFortress"))&&HarmonyLib.PatchProcessor.GetOriginalInstructions(m).Any(IsMovementField))
          harmony.Patch(m,transpiler:new HarmonyLib.HarmonyMethod(typeof(RuntimeBalance),nameof(FleetSpeed)));
      // Each of these three methods must contain the 1800 literal, or CarrierSpeed throws and the
      // patch fails.
      foreach(var n in new[]{"CarrierSailLogic","CarrierSailLogicVirtual","SetCarrierRealized"})
        harmony.Patch(HarmonyLib.AccessTools.Method(typeof(DFRelayComponent),n),transpiler:new HarmonyLib.HarmonyMethod(typeof(RuntimeBalance),nameof(CarrierSpeed)));
      harmony.Patch(HarmonyLib.AccessTools.Method(typeof(DFRelayComponent),"LogicTickLogisticsOrders"),transpiler:new HarmonyLib.HarmonyMethod(typeof(RuntimeBalance),nameof(CarrierCargo)));
    }
    if(BalancePresets.TravelEnabled(sailsEnabled==null||sailsEnabled.Value))
      foreach(var t in new[]{typeof(DysonSwarm),typeof(DysonSphereLayer),typeof(PlayerMove_Sail),typeof(ItemProto),typeof(UIDESphereInfo),typeof(UIDESwarmOrbitInfo),typeof(UITechTree),typeof(UIStatisticDysonSphereGraph)})
        foreach(var m in t.GetMethods(flags|System.Reflection.BindingFlags.DeclaredOnly)) if(m.GetMethodBody()!=null&&ReadsSailLife(m))
          harmony.Patch(m,transpiler:new HarmonyLib.HarmonyMethod(typeof(RuntimeBalance),nameof(SailLife)));
  }
  static bool ReadsSailLife(System.Reflection.MethodInfo method){
    var field=HarmonyLib.AccessTools.Field(typeof(GameHistoryData),"solarSailLife");
    return HarmonyLib.PatchProcessor.GetOriginalInstructions(method).Any(c=>c.LoadsField(field));
  }
  public static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> FleetSpeed(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> source){
    // After each movement-field load, the accessor's result is pushed and multiplied, so the stack
    // holds field*multiplier; a speed of 10 with a multiplier of 2 becomes 20.
    foreach(var code in source){yield return code;if(IsMovementField(code)){yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call,HarmonyLib.AccessTools.Method(typeof(RuntimeBalance),nameof(FleetMultiplier)));yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Mul);}}
  }
  /// <summary>
  /// Only ldfld on PrefabDesc is matched, so address loads and same-named fields on other types are
  /// ignored.
  /// </summary>
  public static bool IsMovementField(HarmonyLib.CodeInstruction code)=>code.opcode==System.Reflection.Emit.OpCodes.Ldfld&&code.operand is System.Reflection.FieldInfo f&&f.DeclaringType==typeof(PrefabDesc)&&(f.Name=="unitMarchMovementSpeed"||f.Name=="unitMaxMovementSpeed"||f.Name=="unitMaxMovementAcceleration");
  public static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> CarrierSpeed(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> source){
    // The literal instruction is mutated in place rather than replaced, so any labels and
    // exception blocks attached to it are kept.
    int hits=0;foreach(var c in source){if(c.opcode==System.Reflection.Emit.OpCodes.Ldc_R4&&(float)c.operand==1800f){c.opcode=System.Reflection.Emit.OpCodes.Call;c.operand=HarmonyLib.AccessTools.Method(typeof(RuntimeBalance),nameof(CarrierLimit));hits++;}yield return c;}
    // This check runs only after every instruction has been yielded, when Harmony finishes
    // enumerating, so a method without the literal fails the whole patch.
    if(hits==0)throw new System.InvalidOperationException("Carrier cruise-speed constant changed.");
  }
  public static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> CarrierCargo(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> source){
    int matter=0,energy=0;foreach(var c in source){
      if(c.LoadsConstant(6000)){c.opcode=System.Reflection.Emit.OpCodes.Call;c.operand=HarmonyLib.AccessTools.Method(typeof(RuntimeBalance),nameof(MatterCapacity));matter++;}
      else if(c.LoadsConstant(5000000)){c.opcode=System.Reflection.Emit.OpCodes.Call;c.operand=HarmonyLib.AccessTools.Method(typeof(RuntimeBalance),nameof(EnergyCapacity));energy++;}
      yield return c;
    }
    // Exact counts are required: any other number of 6000 or 5000000 sites aborts the patch
    // instead of scaling only some of them.
    if(matter!=6||energy!=4)throw new System.InvalidOperationException($"Carrier cargo/debit contract changed: {matter}/{energy}");
  }
  public static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> SailLife(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> source){
    var field=HarmonyLib.AccessTools.Field(typeof(GameHistoryData),"solarSailLife");
    // Same pattern as FleetSpeed: each solarSailLife read is followed by a multiply with
    // SailMultiplier.
    foreach(var c in source){yield return c;if(c.LoadsField(field)){yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call,HarmonyLib.AccessTools.Method(typeof(RuntimeBalance),nameof(SailMultiplier)));yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Mul);}}
  }
}
