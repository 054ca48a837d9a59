/*
 * The size presets, the performance tiers a size falls into and the settings window's tabs.
 */
namespace DynamicMapSize
{
    public enum DynamicMapSizePreset
    {
        Vanilla,
        Large,
        Wide,
        Tall,
        Mega,
        Custom
    }

    public enum DynamicMapSizePerformanceTier
    {
        Safe,
        Heavy,
        Extreme
    }

    public enum DynamicMapSizeSettingsTab
    {
        Overview,
        MapSize,
        PlayableArea,
        RerollTools,
        Utilities
    }
}
