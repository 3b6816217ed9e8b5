namespace BetterSolarSystem;

/// <summary>
/// Custom presumably leaves distance settings as the user set them.
/// </summary>
public enum BalancePreset { Custom, GalaxyOnly, Recommended, EnhancedDefense }
