namespace BetterSolarSystem;

/// <summary>
/// Custom leaves distance settings as the user set them.
/// </summary>
public enum BalancePreset { Custom, GalaxyOnly, Recommended, EnhancedDefense }
