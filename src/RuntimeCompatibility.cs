/*
 * Redirects a call to the two-parameter NameGen._RandomStarName, or a call whose target is
 * unresolved, to RandomStarName, which reaches the three-parameter overload through reflection.
 * The transpiler edits instructions in place and refuses to patch when it finds more than one such
 * call.
 */
using System.Linq;
namespace BetterSolarSystem;

public static class RuntimeCompatibility {
  /// <summary>
  /// Resolved once when the type initializes; if the overload is absent this is null, and
  /// RandomStarName throws on first use.
  /// </summary>
  static readonly System.Reflection.MethodInfo StarName=HarmonyLib.AccessTools.Method(typeof(NameGen),"_RandomStarName",new[]{typeof(int),typeof(int),typeof(StarData)});
  /// <summary>
  /// 1033 is always passed as the middle argument of the three-parameter overload.
  /// </summary>
  public static string RandomStarName(int seed,StarData star){ return StarName==null?throw new System.MissingMethodException("NameGen._RandomStarName(int,int,StarData)"):(string)StarName.Invoke(null,new object[]{seed,1033,star}); }
  public static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> RepairStarNameCall(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> source){
    var code=source.ToList();int hits=0;
    foreach(var instruction in code){if(instruction.opcode==System.Reflection.Emit.OpCodes.Call&&(instruction.operand==null||(instruction.operand is System.Reflection.MethodInfo m&&m.DeclaringType==typeof(NameGen)&&m.Name=="_RandomStarName"&&m.GetParameters().Length==2))){instruction.operand=HarmonyLib.AccessTools.Method(typeof(RuntimeCompatibility),nameof(RandomStarName));hits++;}}
    // With no match, the code is returned unchanged.
    if(hits>1)throw new System.InvalidOperationException("Ambiguous GS2 obsolete naming call; refusing patch.");return code;
  }
}
