/*
 * Replaces known decorated planet names with their short form and stores the result on the planet;
 * unknown names pass through unchanged. A null planet or an empty name changes nothing and returns
 * false.
 */
namespace BetterSolarSystem;
public static class RuntimeNames {
  public static bool Restore(PlanetData planet,string authoredName){
    if(planet==null||string.IsNullOrEmpty(authoredName))return false;
    planet.name=StandardName(authoredName);return true;}
  public static string StandardName(string authoredName)=>authoredName switch{
    "木星 · 星海之冠"=>"木星","木卫一 · 烬火之诗"=>"木卫一","木卫二 · 青穹之约"=>"木卫二",
    "木卫三 · 霜海之镜"=>"木卫三","木卫四 · 暮雪之庭"=>"木卫四","木卫五 · 遗落星砂"=>"木卫五",
    "土卫二 · 冰湖"=>"土卫二","土卫六 · 荒原"=>"土卫六","土卫八 · 冻土"=>"土卫八",
    "谷神星 · 小行星带"=>"谷神星","冥王星 · 柯伊伯带"=>"冥王星","卡戎 · 冥河摆渡"=>"卡戎",_=>authoredName};
}
