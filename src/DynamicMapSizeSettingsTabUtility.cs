/*
 * Supplies the display label for each settings tab and the order in which the drawer lays out the
 * tab buttons. GetLabel falls back to Overview for any unlisted value, matching the drawer's
 * default section.
 */
namespace DynamicMapSize
{
    internal static class DynamicMapSizeSettingsTabUtility
    {
        internal static string GetLabel(DynamicMapSizeSettingsTab tab)
        {
            switch (tab)
            {
                case DynamicMapSizeSettingsTab.MapSize:
                    return "Map Size";
                case DynamicMapSizeSettingsTab.PlayableArea:
                    return "Playable Area";
                case DynamicMapSizeSettingsTab.RerollTools:
                    return "Reroll Tools";
                case DynamicMapSizeSettingsTab.Utilities:
                    return "Utilities";
                default:
                    return "Overview";
            }
        }

        /// <summary>
        /// Order the navigation buttons are drawn in; a tab missing from this array gets no button.
        /// </summary>
        internal static readonly DynamicMapSizeSettingsTab[] OrderedTabs =
        {
            DynamicMapSizeSettingsTab.Overview,
            DynamicMapSizeSettingsTab.MapSize,
            DynamicMapSizeSettingsTab.PlayableArea,
            DynamicMapSizeSettingsTab.RerollTools,
            DynamicMapSizeSettingsTab.Utilities
        };
    }
}
