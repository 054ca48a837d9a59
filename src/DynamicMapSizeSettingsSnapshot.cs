/*
 * Carries a flat, JSON-serialisable copy of the fifteen profile values used for export and import.
 * FromSettings copies a profile into a snapshot, and ToJson turns it into indented text through
 * Unity's JsonUtility. TryApplyJson parses text back into a snapshot and copies every value onto a
 * target profile before clamping it.
 */
using System;
using UnityEngine;

namespace DynamicMapSize
{
    [Serializable]
    internal sealed class DynamicMapSizeSettingsSnapshot
    {
        /// <summary>
        /// JsonUtility writes the public fields of a Serializable class, so these field names are
        /// the JSON keys. Renaming one makes older exported text import that value as its default.
        /// </summary>
        public int mapWidth;
        public int mapHeight;
        public bool alwaysOverride;
        public bool nextMapOnlyPending;
        public bool popupEnabled;
        public bool overridePlayableArea;
        public bool removeMapLimit;
        public int buildableBorderCells;
        public int zoneBorderCells;
        public int settlementBorderCells;
        public int selectedPreset;
        public bool persistentBoundaryOverlay;
        public int buildableOverlayColor;
        public int zoneOverlayColor;
        public int settlementOverlayColor;

        internal static DynamicMapSizeSettingsSnapshot FromSettings(DynamicMapSizeSettings settings)
        {
            return new DynamicMapSizeSettingsSnapshot
            {
                mapWidth = settings.MapWidth,
                mapHeight = settings.MapHeight,
                alwaysOverride = settings.AlwaysOverride,
                nextMapOnlyPending = settings.NextMapOnlyPending,
                popupEnabled = settings.PopupEnabled,
                overridePlayableArea = settings.OverridePlayableArea,
                removeMapLimit = settings.RemoveMapLimit,
                buildableBorderCells = settings.BuildableBorderCells,
                zoneBorderCells = settings.ZoneBorderCells,
                settlementBorderCells = settings.SettlementBorderCells,
                selectedPreset = settings.SelectedPreset,
                persistentBoundaryOverlay = settings.PersistentBoundaryOverlay,
                buildableOverlayColor = settings.BuildableOverlayColor,
                zoneOverlayColor = settings.ZoneOverlayColor,
                settlementOverlayColor = settings.SettlementOverlayColor
            };
        }

        internal string ToJson()
        {
            return JsonUtility.ToJson(this, true);
        }

        /// <summary>
        /// Returns false with a reason for a missing profile, blank text, text that parses to
        /// nothing, or a parse exception. The profile is changed only after parsing succeeds.
        /// </summary>
        internal static bool TryApplyJson(string json, DynamicMapSizeSettings settings, out string failureReason)
        {
            if (settings == null)
            {
                failureReason = "settings are unavailable.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                failureReason = "import text is empty.";
                return false;
            }

            try
            {
                DynamicMapSizeSettingsSnapshot snapshot = JsonUtility.FromJson<DynamicMapSizeSettingsSnapshot>(json);
                if (snapshot == null)
                {
                    failureReason = "import text did not contain a valid settings object.";
                    return false;
                }

                // Keys absent from the text leave the snapshot fields at 0 or false, and those are
                // copied too. Example: text holding only mapWidth 300 sets width 300, height 0 and
                // every flag off, leaving range correction to Clamp.
                settings.MapWidth = snapshot.mapWidth;
                settings.MapHeight = snapshot.mapHeight;
                settings.AlwaysOverride = snapshot.alwaysOverride;
                settings.NextMapOnlyPending = snapshot.nextMapOnlyPending;
                settings.PopupEnabled = snapshot.popupEnabled;
                settings.OverridePlayableArea = snapshot.overridePlayableArea;
                settings.RemoveMapLimit = snapshot.removeMapLimit;
                settings.BuildableBorderCells = snapshot.buildableBorderCells;
                settings.ZoneBorderCells = snapshot.zoneBorderCells;
                settings.SettlementBorderCells = snapshot.settlementBorderCells;
                settings.SelectedPreset = snapshot.selectedPreset;
                settings.PersistentBoundaryOverlay = snapshot.persistentBoundaryOverlay;
                settings.BuildableOverlayColor = snapshot.buildableOverlayColor;
                settings.ZoneOverlayColor = snapshot.zoneOverlayColor;
                settings.SettlementOverlayColor = snapshot.settlementOverlayColor;
                settings.Clamp();
                failureReason = null;
                return true;
            }
            catch (Exception ex)
            {
                // Malformed JSON throws during parsing, and the exception message becomes the
                // failure reason.
                failureReason = ex.Message;
                return false;
            }
        }

    }
}
