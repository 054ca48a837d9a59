/*
 * Holds the mod's English interface text as constants and small formatting methods. Fixed strings
 * sit in nested static classes grouped by role: action captions, section headings, descriptions
 * and tooltips, shared field names, dialog text and tab captions. The methods splice numbers or
 * caller-supplied strings into fixed templates. WidthValue, HeightValue and the three border
 * methods build their text from the Common field names, so renaming a label there changes both the
 * caption and its value line. Every member is static, and no state is kept; each method depends
 * only on its arguments.
 */
using System;
using UnityEngine;
using Verse;

namespace DynamicMapSize
{
    internal static class DynamicMapSizeText
    {
        /// <summary>
        /// Takes its label from Common.Width, so the caption and this value line change together;
        /// WidthValue(250) gives "Width: 250".
        /// </summary>
        internal static string WidthValue(int width)
        {
            return string.Format("{0}: {1}", Common.Width, width);
        }

        internal static string HeightValue(int height)
        {
            return string.Format("{0}: {1}", Common.Height, height);
        }

        /// <summary>
        /// Width always comes first in the NxM strings here: SelectedSize(250, 300) reads "Selected
        /// size: 250x300", and NextMapSize, TargetMapRerollSize and CurrentMapRecreated follow the
        /// same width-then-height order.
        /// </summary>
        internal static string SelectedSize(int width, int height)
        {
            return string.Format("Selected size: {0}x{1}", width, height);
        }

        internal static string NextMapSize(int width, int height)
        {
            return string.Format("Next map size: {0}x{1}", width, height);
        }

        internal static string TargetMapRerollSize(int width, int height)
        {
            return string.Format("Target map size: {0}x{1}", width, height);
        }

        /// <summary>
        /// Both bounds are printed exactly as given, in argument order; Range(75, 1000) gives
        /// "Allowed range: 75 to 1000".
        /// </summary>
        internal static string Range(int min, int max)
        {
            return string.Format("Allowed range: {0} to {1}", min, max);
        }

        /// <summary>
        /// Each argument fills two slots, so this text can only describe square sizes:
        /// RecommendedSize(200, 325) yields "Recommended range: 200x200 to 325x325."
        /// </summary>
        internal static string RecommendedSize(int recommendedMin, int recommendedMax)
        {
            return string.Format(
                "Recommended range: {0}x{0} to {1}x{1}.",
                recommendedMin,
                recommendedMax
            );
        }

        /// <summary>
        /// This is plain concatenation. Here and in the other concatenating methods below, a null
        /// argument appears as an empty string, because C# string + treats null as empty.
        /// </summary>
        internal static string SelectedPreset(string presetLabel)
        {
            return "Selected preset: " + presetLabel;
        }

        internal static string SelectedNavigationTab(string label)
        {
            return "Current: " + label;
        }

        /// <summary>
        /// Only Safe and Heavy have their own text. Extreme and any other value of the enum,
        /// including a cast number with no named member, fall to the default Extreme warning, so a
        /// new tier needs its own case here.
        /// </summary>
        internal static string PerformanceTier(
            DynamicMapSizePerformanceTier tier
        )
        {
            switch (tier)
            {
                case DynamicMapSizePerformanceTier.Safe:
                    return "Performance indicator: Safe.";

                case DynamicMapSizePerformanceTier.Heavy:
                    return "Performance indicator: Heavy. Expect slower generation " +
                        "and lower TPS/FPS.";

                default:
                    return "Performance indicator: Extreme. Large maps may cause " +
                        "long generation, low TPS/FPS, and heavy saves.";
            }
        }

        /// <summary>
        /// The product is computed before formatting, and the n0 format adds group separators with
        /// no decimals using the current culture, so MapFootprint(250, 250) shows "62,500" under an
        /// English culture.
        /// </summary>
        internal static string MapFootprint(int width, int height)
        {
            return string.Format(
                "Map footprint: {0:n0} cells.",
                width * height
            );
        }

        /// <summary>
        /// The three border methods reuse the Common border labels; BuildableBorderCells(10) gives
        /// "Buildable border cells: 10".
        /// </summary>
        internal static string BuildableBorderCells(int value)
        {
            return string.Format(
                "{0}: {1}",
                Common.BuildableBorderCells,
                value
            );
        }

        internal static string ZoneBorderCells(int value)
        {
            return string.Format(
                "{0}: {1}",
                Common.ZoneBorderCells,
                value
            );
        }

        internal static string SettlementBorderCells(int value)
        {
            return string.Format(
                "{0}: {1}",
                Common.SettlementBorderCells,
                value
            );
        }

        /// <summary>
        /// The vanilla numbers come from the caller rather than being written into the template, so
        /// this line shows whatever values are passed, in buildable, zone, settlement order.
        /// </summary>
        internal static string VanillaDefaults(
            int buildable,
            int zone,
            int settlement
        )
        {
            return string.Format(
                "Vanilla defaults: buildable {0}, zone {1}, settlement {2} cells.",
                buildable,
                zone,
                settlement
            );
        }

        /// <summary>
        /// The colour arrives as an already formatted string; OverlayColor("Zone", "blue") returns
        /// "Zone overlay color: blue".
        /// </summary>
        internal static string OverlayColor(
            string label,
            string color
        )
        {
            return label + " overlay color: " + color;
        }

        /// <summary>
        /// Both shortcut methods expect the hotkey already formatted for display and only prefix
        /// it; this variant's wording adds the word "shortcut".
        /// </summary>
        internal static string SettingsShortcutKey(
            string formattedHotkey
        )
        {
            return "Current shortcut key: " + formattedHotkey;
        }

        internal static string CurrentKey(string formattedHotkey)
        {
            return "Current key: " + formattedHotkey;
        }

        /// <summary>
        /// UnavailableNow and RerollWarnings wrap a single string, so several reasons or warnings
        /// must be joined by the caller first.
        /// </summary>
        internal static string UnavailableNow(string reason)
        {
            return "Unavailable right now: " + reason;
        }

        internal static string RerollWarnings(string warnings)
        {
            return "Safety warnings: " + warnings;
        }

        /// <summary>
        /// Joins two caller strings with a colon, so ("Map reroll", Label.StatusBlocked) gives "Map
        /// reroll: Blocked".
        /// </summary>
        internal static string RerollStatus(
            string toolName,
            string status
        )
        {
            return toolName + ": " + status;
        }

        internal static string CurrentMapRecreated(int width, int height)
        {
            return string.Format(
                "Current map recreated at {0}x{1}.",
                width,
                height
            );
        }

        /// <summary>
        /// These five failure texts carry the same bracketed [DynamicMapSize] tag that the Harmony
        /// patches put on their Log.Warning lines, so they can be found together by that tag.
        /// </summary>
        internal static string MapRerollFailed(string reason)
        {
            return "[DynamicMapSize] Current map reroll failed: " + reason;
        }

        internal static string ImportFailed(string reason)
        {
            return "[DynamicMapSize] Settings import failed: " + reason;
        }

        internal static string WorldRerollUnavailable(string reason)
        {
            return "[DynamicMapSize] World reroll is unavailable: " + reason;
        }

        internal static string CleanSlateRerollFailed(string reason)
        {
            return "[DynamicMapSize] World reroll transition failed: " + reason;
        }

        internal static string WorldRerollFlowOpenFailed(string reason)
        {
            return "[DynamicMapSize] Could not open vanilla new-game flow: " + reason;
        }

        /// <summary>
        /// Each value is a verb phrase naming a user action, but field names and visible wording
        /// differ in places: ApplyNextMap reads "Arm one-time override". Search by field name, not
        /// by the text shown on screen.
        /// </summary>
        internal static class Action
        {
            internal const string SetShortcutKey = "Choose shortcut key";
            internal const string DisableShortcutKey = "Clear shortcut key";
            internal const string ApplyNextMap = "Arm one-time override";
            internal const string CancelOneTimeOverride =
                "Disarm one-time override";
            internal const string OpenMapRerollMenu =
                "Open current map reroll";
            internal const string ApplyMapRerollNow =
                "Reroll current map";
            internal const string OpenWorldRerollMenu =
                "Open world reroll";
            internal const string ConfirmApplyNextMap =
                "Apply and continue";
            internal const string ContinueWithoutOverride =
                "Continue without override";
            internal const string ExportSettings =
                "Export active settings";
            internal const string ImportSettings = "Import settings";
            internal const string CopyExport = "Copy export text";
            internal const string PasteClipboard = "Paste clipboard";
            internal const string ApplyImport = "Apply import";
        }

        /// <summary>
        /// Chapter.Overview and Chapter.Utilities repeat the words of Tab.Overview and
        /// Tab.Utilities, but they are separate constants, so renaming a tab does not rename the
        /// matching heading.
        /// </summary>
        internal static class Chapter
        {
            internal const string Overview = "Overview";
            internal const string GeneralMapSize = "Map Size Controls";
            internal const string PlayableAreaLimits =
                "Playable Area Rules";
            internal const string RerollTools =
                "Advanced Reroll Tools";
            internal const string Utilities = "Utilities";
            internal const string MapReroll =
                "Current Map Reroll";
            internal const string WorldReroll = "World Reroll";
            internal const string ShortcutControls =
                "Shortcut Controls";
            internal const string SettingsScope =
                "Settings Scope";
            internal const string PresetsAndPreview =
                "Presets and Preview";
            internal const string BoundaryOverlay =
                "Boundary Overlay";
            internal const string ImportExport =
                "Import / Export";
        }

        /// <summary>
        /// Longer sentences: the page header, one description per section, tooltips paired with
        /// their toggle captions by the Tooltip suffix, status words, and lock notices.
        /// </summary>
        internal static class Label
        {
            internal const string PageHeaderTitle =
                "Dynamic Map Size (Snapshot)";
            internal const string PageHeaderSubtitle =
                "Fine-tune map generation size, playable borders, and utility tools.";

            // Settings overview and section hints
            internal const string OverviewDescription =
                "Review the active profile, current target size, and key safety status.";
            internal const string GeneralSectionDescription =
                "Set the default width and height used for newly generated maps.";
            internal const string PlayableAreaSectionDescription =
                "Control how close building, zoning, and settlement checks can get to map edges.";
            internal const string RerollToolsDescription =
                "Use high-impact map and world recreation tools after reviewing diagnostics.";
            internal const string UtilitiesDescription =
                "Manage shortcut and portable settings profile tools.";
            internal const string MapRerollSectionDescription =
                "Recreate the currently loaded ground map tile using a new target size.";
            internal const string WorldRerollSectionDescription =
                "Return to the vanilla New Colony setup flow and generate a fresh world.";
            internal const string ShortcutSectionDescription =
                "Set a hotkey to open this settings panel while playing.";
            internal const string SettingsScopeDescription =
                "Choose whether this save uses global values or its own saved values.";
            internal const string PresetsAndPreviewDescription =
                "Apply common map shapes and check the selected footprint before generation.";
            internal const string BoundaryOverlayDescription =
                "Show persistent playable/buildable border guides on the current map.";
            internal const string ImportExportDescription =
                "Copy or paste a portable settings profile as plain JSON text.";
            /// <summary>
            /// These two orbit notices describe the state that OdysseyOrbitUtility detects in the
            /// map generator patch, where the size override is skipped.
            /// </summary>
            internal const string OrbitLockedRuntime =
                "Odyssey orbit detected: runtime map-size override is disabled while in orbit.";
            internal const string OrbitLockedEditOnly =
                "You can still edit values now; they will apply once you return to a ground map.";

            // Settings overrides and modes
            internal const string AlwaysOverride =
                "Always override new map size";
            internal const string AlwaysOverrideTooltip =
                "Applies the selected width/height to every newly generated map.";
            internal const string PopupOverride =
                "Enable settle popup override";
            internal const string PopupOverrideTooltip =
                "Intercepts Settle and asks for width/height before map generation.";
            internal const string OneTimeArmed =
                "One-time override is armed for the next generated map.";
            internal const string UsePerSaveSettings =
                "Use save-specific map settings";
            internal const string UsePerSaveSettingsTooltip =
                "When enabled, this save stores its own map size, border, and overlay values.";
            internal const string ActiveSettingsGlobal =
                "Active source: global mod settings.";
            internal const string ActiveSettingsSave =
                "Active source: this save file.";
            internal const string OverrideModeAlways =
                "Override mode: always active for new maps.";
            internal const string OverrideModeNextOnly =
                "Override mode: armed once for the next generated map.";
            internal const string OverrideModePopupOnly =
                "Override mode: settle popup only.";
            internal const string OverrideModeInactive =
                "Override mode: vanilla map generation; the settle popup is disabled.";


            // Status wording
            internal const string StatusReady = "Ready";
            /// <summary>
            /// Together with StatusReady just above, these are three readiness levels, mildest
            /// first.
            /// </summary>
            internal const string StatusReadyWithWarnings =
                "Ready with warnings";
            internal const string StatusBlocked = "Blocked";

            // Advanced tools
            internal const string ShowExperimentalTools =
                "Show advanced reroll tools";
            internal const string ShowExperimentalToolsTooltip =
                "Shows or hides current-map and world-reroll sections.";
            internal const string ExperimentalToolsHidden =
                "Advanced reroll tools are hidden. Enable them in Settings Scope to show those sections again.";

            // Border controls
            internal const string OverridePlayableArea =
                "Override playable/buildable border distances";
            internal const string OverridePlayableAreaTooltip =
                "Use custom border values for buildable area, zoning, and settlement edge checks.";
            /// <summary>
            /// The wording of BorderControlsUnavailable states the condition for editing the
            /// sliders: the border override on and this Remove map limit option off.
            /// </summary>
            internal const string RemoveMapLimit =
                "Remove map limit (100% playable/buildable)";
            internal const string RemoveMapLimitTooltip =
                "Disables edge restrictions and removes settlement border contraction.";
            internal const string BorderControlsUnavailable =
                "Enable border override and disable Remove map limit to edit border sliders.";

            // Overlay
            internal const string PersistentBoundaryOverlay =
                "Show persistent boundary overlay";
            internal const string PersistentBoundaryOverlayTooltip =
                "Draws buildable, zone, and settlement border guides while a map is loaded.";

            // Tool descriptions
            internal const string StandardRerollWarning =
                "Create a backup save first. Rerolls rebuild game state and " +
                "can increase load times or reduce performance.";
            internal const string MapRerollDescription =
                "Map reroll recreates the current ground map tile using your selected size.";
            internal const string MapRerollRegeneration =
                "Buildings, items, terrain, and filth are regenerated on the recreated map.";
            internal const string MapRerollSafety =
                "The tool blocks unsafe map states and warns before risky moments.";
            internal const string WorldRerollDescription =
                "World reroll returns you to vanilla New Colony setup with a fresh world.";
            /// <summary>
            /// Strings split with + between constants are joined at compile time, so these fields
            /// remain const.
            /// </summary>
            internal const string WorldRerollFlow =
                "You will continue through the vanilla setup chain " +
                "(Scenario, Ideology, starting pawns, and site).";
            internal const string WorldRerollParameters =
                "This opens vanilla world-generation settings " +
                "(seed, rainfall, temperature, population, and more).";
            internal const string ResizePromptDescription =
                "This recreates the current map tile at the selected size.";
            internal const string ResizePromptRegeneration =
                "Buildings, items, terrain, and filth are regenerated.";
            internal const string ResizePromptSave =
                "Save before using this option.";
            internal const string RerollReady =
                "Safety check passed. This tool is ready for the current state.";
            internal const string ImportSucceeded =
                "Settings import succeeded.";
            internal const string ShortcutDialogPrompt =
                "Press any key to assign a shortcut for opening Dynamic Map Size Snapshot settings.";
            internal const string ShortcutDialogHelp =
                "Backspace/Delete clears the shortcut. Escape closes this dialog.";
            internal const string SettlePromptHeader =
                "Set width and height for the next generated map.";
            internal const string OrbitDisabledInSettle =
                "Odyssey orbit detected: Dynamic Map Size Snapshot override is disabled in orbit.";
            internal const string OrbitDisabledInSettleHint =
                "Leave orbit to use map-size override again.";
            internal const string UiRenderFailed =
                "Dynamic Map Size Snapshot settings failed to render. Check Player.log for details.";

            /// <summary>
            /// ReadOnlyUntilSave, SectionLockedUntilSave and Common.Locked are three phrasings of
            /// the same lock that applies while no save is loaded.
            /// </summary>
            internal const string ReadOnlyUntilSave =
                "Settings are locked here. Load or start a save to unlock all controls.";
            internal const string SectionLockedUntilSave =
                "Interactive controls in this section are disabled until a save is loaded.";
        }

        /// <summary>
        /// Width, Height and the three border names also feed the value-line methods at the top of
        /// this class, so editing them changes both the field captions and the value lines.
        /// </summary>
        internal static class Common
        {
            internal const string Width = "Width";
            internal const string Height = "Height";
            internal const string BuildableBorderCells = "Buildable border cells";
            internal const string ZoneBorderCells = "Zone border cells";
            internal const string SettlementBorderCells =
                "Settlement border cells";
            internal const string PerformanceNote =
                "Performance note: Larger maps can significantly reduce " +
                "TPS/FPS and increase save/load times.";
            internal const string NextMapPerformanceNote =
                "Performance note: Very large maps can heavily impact TPS/FPS.";
            internal const string Cancel = "Cancel";
            internal const string Close = "Close";
            internal const string Locked =
                "Locked until a save is loaded";
        }

        /// <summary>
        /// Text for the world reroll confirmation dialog and the already-running notice; the notice
        /// carries the same [DynamicMapSize] tag as the failure messages.
        /// </summary>
        internal static class Message
        {
            internal const string WorldRerollWarningTitle =
                "Warning";
            internal const string WorldRerollWarningBody =
                "This returns you to vanilla New Colony flow and starts a fresh world reroll. Continue?";
            internal const string WorldRerollAlreadyInProgress =
                "[DynamicMapSize] World reroll is already in progress.";
        }


        /// <summary>
        /// Five tab captions, kept separate from the Chapter headings even where the words match.
        /// </summary>
        internal static class Tab
        {
            internal const string Overview = "Overview";
            internal const string MapSize = "Map Size";
            internal const string PlayableArea =
                "Playable Area";
            internal const string RerollTools =
                "Reroll Tools";
            internal const string Utilities = "Utilities";
        }
    }
}
