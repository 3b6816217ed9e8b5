/*
 * Adds a postfix to GS2's vein group vector for the birth planet. In a managed galaxy whose theme
 * library holds Marker, that vector keeps its direction but its length drops to BirthOreBias.
 */
namespace BetterSolarSystem;

public static class SurfaceGeneration {
  public const string Marker="BetterSolarSystem.Surface.v3.1";
  public const float BirthOreBias=.18f;
  public static UnityEngine.Vector3 WeakenBias(UnityEngine.Vector3 original)=>original.normalized*BirthOreBias;
  public static void Apply(HarmonyLib.Harmony harmony){
    var method=HarmonyLib.AccessTools.Method(typeof(GalacticScale.VeinAlgorithms),"InitVeinGroupVector");
    // Throws rather than patching when the method or its Vector3 return type is absent.
    if(method==null||method.ReturnType!=typeof(UnityEngine.Vector3))throw new System.MissingMethodException("GS2 birth vein bias method changed.");
    harmony.Patch(method,postfix:new HarmonyLib.HarmonyMethod(typeof(SurfaceGeneration),nameof(AdjustBirthBias)));
  }
  public static void AdjustBirthBias(bool birth,ref UnityEngine.Vector3 __result){
    if(birth&&BalancedGeneration.IsManagedGalaxy&&GalacticScale.GSSettings.ThemeLibrary.ContainsKey(Marker))__result=WeakenBias(__result);
  }
}
