/*
 * Gives the edge distances that the patched building, zoning and settlement checks use. With no
 * active settings or no override they are the game's 10, 5 and 12 cells. Remove map limit makes
 * every cell playable (0 for all three); otherwise the playable-area override hands out the
 * configured border cells.
 */
using Verse;

namespace DynamicMapSize
{
    public static class PlayableAreaUtility
    {
        internal const int VanillaBuildableBorder = 10;
        internal const int VanillaZoneBorder = 5;
        internal const int VanillaSettlementBorder = 12;

        public static int GetBuildableBorder(Map map)
        {
            DynamicMapSizeSettings settings = DynamicMapSizeSettingsProvider.ActiveSettings;
            return GetBorder(settings, settings?.BuildableBorderCells ?? 0, VanillaBuildableBorder);
        }

        public static int GetZoneBorder(Map map)
        {
            DynamicMapSizeSettings settings = DynamicMapSizeSettingsProvider.ActiveSettings;
            return GetBorder(settings, settings?.ZoneBorderCells ?? 0, VanillaZoneBorder);
        }

        public static int GetSettlementBorder(Map map)
        {
            DynamicMapSizeSettings settings = DynamicMapSizeSettingsProvider.ActiveSettings;
            return GetBorder(settings, settings?.SettlementBorderCells ?? 0, VanillaSettlementBorder);
        }

        public static int GetBuildableBorderForCurrentMap()
        {
            return GetBuildableBorder(Find.CurrentMap);
        }

        public static int GetZoneBorderForCurrentMap()
        {
            return GetZoneBorder(Find.CurrentMap);
        }

        private static int GetBorder(DynamicMapSizeSettings settings, int configured, int vanilla)
        {
            if (settings == null)
            {
                return vanilla;
            }

            if (settings.RemoveMapLimit)
            {
                return 0;
            }

            return settings.OverridePlayableArea ? configured : vanilla;
        }
    }
}
