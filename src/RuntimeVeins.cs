/*
 * Recomputes oil vein amounts in each loaded factory through BalancedGeneration.OilAmount, and
 * shifts each vein group's total by the same difference.
 */
namespace BetterSolarSystem;

public static class RuntimeVeins {
  public static int RepairPool(VeinData[] pool,int cursor,VeinGroup[] groups,int seed){
    if(pool==null||groups==null)return 0;int repaired=0;for(int i=1;i<System.Math.Min(cursor,pool.Length);i++){
      // Only live oil slots (id equal to the index, rate at least 10) in an oil group are fixed; a
      // vein of 300 corrected to 500 adds 200 to its group.
      var vein=pool[i];if(vein.id==i&&vein.type==EVeinType.Oil&&vein.amount*VeinData.oilSpeedMultiplier>=10&&vein.groupIndex>0&&vein.groupIndex<groups.Length&&groups[vein.groupIndex].type==EVeinType.Oil){int corrected=BalancedGeneration.OilAmount(seed,vein.groupIndex-1,VeinData.oilSpeedMultiplier);groups[vein.groupIndex].amount+=(long)corrected-vein.amount;pool[i].amount=corrected;repaired++;}}
    return repaired;
  }
  public static int RepairLoadedOil(GameData game){
    int repaired=0;if(game?.factories==null)return repaired;
    for(int i=0;i<System.Math.Min(game.factoryCount,game.factories.Length);i++){var factory=game.factories[i];if(factory?.planet!=null)repaired+=RepairPool(factory.veinPool,factory.veinCursor,factory.veinGroups,factory.planet.seed);}return repaired;
  }
}
