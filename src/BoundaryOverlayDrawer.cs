/*
 * Draws three rectangular outlines on the current map, one each for the buildable, zone and
 * settlement borders, in colors taken from the active settings. DrawCurrentMapOverlay returns
 * early unless settings and a map exist, the persistent overlay option is on, the game is playing
 * and the map is not an orbit or space map. It then passes each border inset to DrawBorder, which
 * turns it into four line segments.
 */
using UnityEngine;
using Verse;

namespace DynamicMapSize;

internal static class BoundaryOverlayDrawer
{
    internal static void DrawCurrentMapOverlay()
    {
        var settings = DynamicMapSizeSettingsProvider.ActiveSettings;
        var map = Find.CurrentMap;
        if (settings == null || map == null)
        {
            return;
        }

        if (!settings.PersistentBoundaryOverlay)
        {
            return;
        }

        if (Current.ProgramState != ProgramState.Playing)
        {
            return;
        }

        if (OdysseyOrbitUtility.IsOrbitOrSpaceMap(map))
        {
            return;
        }

        DrawBorder(map, PlayableAreaUtility.GetBuildableBorder(map), (SimpleColor)settings.BuildableOverlayColor);
        DrawBorder(map, PlayableAreaUtility.GetZoneBorder(map), (SimpleColor)settings.ZoneOverlayColor);
        DrawBorder(map, PlayableAreaUtility.GetSettlementBorder(map), (SimpleColor)settings.SettlementOverlayColor);
    }

    /// <summary>
    /// border is an inset in cells from every map edge; e.g. a 250x250 map with border 10 gives
    /// corners (10,10) and (239,239), each shifted by 0.5 so the lines run through cell centers.
    /// </summary>
    private static void DrawBorder(Map map, int border, SimpleColor color)
    {
        int minX = Mathf.Clamp(border, 0, map.Size.x - 1);
        int minZ = Mathf.Clamp(border, 0, map.Size.z - 1);
        int maxX = Mathf.Clamp(map.Size.x - 1 - border, 0, map.Size.x - 1);
        int maxZ = Mathf.Clamp(map.Size.z - 1 - border, 0, map.Size.z - 1);

        // An inset of half the map or more collapses the rectangle, so nothing is drawn instead of
        // an inverted or zero-size outline.
        if (maxX <= minX || maxZ <= minZ)
        {
            return;
        }

        float y = AltitudeLayer.MetaOverlays.AltitudeFor();
        Vector3 a = new Vector3(minX + 0.5f, y, minZ + 0.5f);
        Vector3 b = new Vector3(maxX + 0.5f, y, minZ + 0.5f);
        Vector3 c = new Vector3(maxX + 0.5f, y, maxZ + 0.5f);
        Vector3 d = new Vector3(minX + 0.5f, y, maxZ + 0.5f);

        GenDraw.DrawLineBetween(a, b, color, 0.35f);
        GenDraw.DrawLineBetween(b, c, color, 0.35f);
        GenDraw.DrawLineBetween(c, d, color, 0.35f);
        GenDraw.DrawLineBetween(d, a, color, 0.35f);
    }
}
