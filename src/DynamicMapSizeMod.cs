/*
 * Holds the settings model with its save and load logic, the size preset tables, the mod entry
 * point that owns the settings window, and a per-game component. The mod constructor loads the
 * global settings and applies Harmony patches. On each GUI pass, paused or not, the game component
 * polls the shortcut key and opens the settings window on a fresh press, and each frame it draws
 * the map overlay. It can also keep a per-save copy of the settings, seeded from the global ones on
 * first request. The settings are clamped before drawing, after loading and whenever they are
 * copied or handed out per save.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace DynamicMapSize
{
    public sealed class DynamicMapSizeGameComponent : GameComponent
    {
        /// <summary>
        /// Key state from the previous GUI pass. The window opens only on the up-to-down transition,
        /// so holding the key down opens it just once.
        /// </summary>
        private bool hotkeyWasDown;
        /// <summary>
        /// Saved with the game, so a loaded save keeps its own settings instead of having them
        /// overwritten from the global settings on the first request.
        /// </summary>
        private bool perSaveSettingsInitialized;
        private DynamicMapSizeSettings perSaveSettings = new DynamicMapSizeSettings();

        public DynamicMapSizeGameComponent(Game game)
        {
        }

        /// <summary>
        /// Returns this game's settings. On the first call for a game that was never seeded, it
        /// copies in the global settings. It clamps on every call and always returns the same
        /// instance, so edits to it are saved with the game.
        /// </summary>
        public DynamicMapSizeSettings GetOrCreatePerSaveSettings(DynamicMapSizeSettings globalSettings)
        {
            if (perSaveSettings == null)
            {
                perSaveSettings = new DynamicMapSizeSettings();
            }

            if (!perSaveSettingsInitialized)
            {
                perSaveSettings.CopyFrom(globalSettings);
                perSaveSettingsInitialized = true;
            }

            perSaveSettings.Clamp();
            return perSaveSettings;
        }

        public override void GameComponentOnGUI()
        {
            DynamicMapSizeSettings globalSettings = DynamicMapSizeSettingsProvider.GlobalSettings;

            if (globalSettings == null)
            {
                // Resetting here means that once settings or a shortcut are available again, a key
                // that is still held counts as a new press.
                hotkeyWasDown = false;
                return;
            }

            KeyCode settingsHotkey = globalSettings.SettingsHotkey;

            if (settingsHotkey == KeyCode.None)
            {
                hotkeyWasDown = false;
                return;
            }

            bool down = Input.GetKey(settingsHotkey);

            if (down && !hotkeyWasDown)
            {
                DynamicMapSizeMod.OpenSettingsWindow();
            }

            hotkeyWasDown = down;
        }

        public override void GameComponentUpdate()
        {
            BoundaryOverlayDrawer.DrawCurrentMapOverlay();
        }

        public override void ExposeData()
        {
            Scribe_Values.Look(ref perSaveSettingsInitialized, "perSaveSettingsInitialized", false);

            if (perSaveSettings == null)
            {
                perSaveSettings = new DynamicMapSizeSettings();
            }

            // Called directly rather than through Scribe_Deep, so the settings keys are written as
            // plain values in this component's own node, next to perSaveSettingsInitialized. The
            // Clamp in its PostLoadInit branch also applies to these loaded values.
            perSaveSettings.ExposeData();
        }
    }

    public sealed class DynamicMapSizeMod : Mod
    {
        /// <summary>
        /// Starting and minimum height of the scrollable settings content. The drawer can change it
        /// through its ref parameter.
        /// </summary>
        private const float DefaultSettingsContentHeight = 900f;

        public static DynamicMapSizeSettings Settings;

        private Vector2 settingsScrollPosition;

        internal DynamicMapSizeSettingsTab SelectedSettingsTab { get; private set; }

        private float settingsContentHeight = DefaultSettingsContentHeight;

        public DynamicMapSizeMod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<DynamicMapSizeSettings>();

            Harmony harmony = new Harmony("selretor.dynamicmapsize.snapshot");
            harmony.PatchAll();
        }

        public override string SettingsCategory()
        {
            return "Dynamic Map Size (Snapshot)";
        }

        public static string FormatHotkey(KeyCode hotkey)
        {
            return hotkey == KeyCode.None ? "Disabled" : hotkey.ToString();
        }

        /// <summary>
        /// Opens this mod's settings dialog from the hotkey. It does nothing when no window stack
        /// exists, when any mod settings dialog is already open (so repeated presses do not stack
        /// dialogs), or when the mod instance cannot be found.
        /// </summary>
        public static void OpenSettingsWindow()
        {
            if (Find.WindowStack == null)
            {
                return;
            }

            if (Find.WindowStack.WindowOfType<Dialog_ModSettings>() != null)
            {
                return;
            }

            DynamicMapSizeMod mod = LoadedModManager.GetMod<DynamicMapSizeMod>();

            if (mod == null)
            {
                return;
            }

            // Resets scroll, height and tab first, so every hotkey open starts at the top of the
            // Overview tab.
            mod.ResetSettingsUiState();
            Find.WindowStack.Add(new Dialog_ModSettings(mod));
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            // Clamps every frame before drawing, so values changed elsewhere, such as by an
            // import, are in range before the controls show them.
            Settings.Clamp();
            // Keeps the content height from falling below the default, for example after a draw
            // that reported a shorter page.
            settingsContentHeight = Mathf.Max(settingsContentHeight, DefaultSettingsContentHeight);

            try
            {
                DynamicMapSizeSettingsDrawer drawer = new DynamicMapSizeSettingsDrawer(this, Settings);
                drawer.Draw(inRect, ref settingsScrollPosition, ref settingsContentHeight);
            }
            catch (System.Exception ex)
            {
                // Re-enables the GUI so that a throw in the middle of a disabled section does not
                // leave later controls greyed out.
                GUI.enabled = true;
                Log.Error($"[DynamicMapSize] Settings UI draw failed: {ex}");
                Widgets.Label(inRect, "Dynamic Map Size Snapshot settings failed to render. Check Player.log for details.");
            }
        }

        private void ResetSettingsUiState()
        {
            settingsScrollPosition = Vector2.zero;
            settingsContentHeight = DefaultSettingsContentHeight;
            SelectedSettingsTab = DynamicMapSizeSettingsTab.Overview;
        }

        /// <summary>
        /// Switching tabs scrolls back to the top and resets the height. Selecting the tab that is
        /// already open keeps the scroll position.
        /// </summary>
        internal void SelectSettingsTab(DynamicMapSizeSettingsTab tab)
        {
            if (SelectedSettingsTab == tab)
            {
                return;
            }

            SelectedSettingsTab = tab;
            settingsScrollPosition = Vector2.zero;
            settingsContentHeight = DefaultSettingsContentHeight;
        }
    }

    internal static class DynamicMapSizePresetUtility
    {
        /// <summary>
        /// FindMatchingPreset tests presets in this order. Custom comes last and is skipped there.
        /// </summary>
        internal static readonly DynamicMapSizePreset[] OrderedPresets =
        {
            DynamicMapSizePreset.Vanilla,
            DynamicMapSizePreset.Large,
            DynamicMapSizePreset.Wide,
            DynamicMapSizePreset.Tall,
            DynamicMapSizePreset.Mega,
            DynamicMapSizePreset.Custom
        };

        /// <summary>
        /// Custom and any unknown value give 0 by 0, so a zero size means the preset has no fixed
        /// size.
        /// </summary>
        internal static void GetSize(DynamicMapSizePreset preset, out int width, out int height)
        {
            switch (preset)
            {
                case DynamicMapSizePreset.Large:
                    width = 300;
                    height = 300;
                    break;
                case DynamicMapSizePreset.Wide:
                    width = 500;
                    height = 300;
                    break;
                case DynamicMapSizePreset.Tall:
                    width = 300;
                    height = 500;
                    break;
                case DynamicMapSizePreset.Mega:
                    width = 500;
                    height = 500;
                    break;
                case DynamicMapSizePreset.Vanilla:
                    width = 250;
                    height = 250;
                    break;
                default:
                    width = 0;
                    height = 0;
                    break;
            }
        }

        /// <summary>
        /// Maps a size back to the first preset with exactly that width and height, otherwise
        /// Custom. Example: 500 by 300 gives Wide, 300 by 500 gives Tall, and 400 by 400 gives
        /// Custom.
        /// </summary>
        internal static DynamicMapSizePreset FindMatchingPreset(int width, int height)
        {
            foreach (DynamicMapSizePreset preset in OrderedPresets)
            {
                if (preset == DynamicMapSizePreset.Custom)
                {
                    continue;
                }

                GetSize(preset, out int presetWidth, out int presetHeight);

                if (width == presetWidth && height == presetHeight)
                {
                    return preset;
                }
            }

            return DynamicMapSizePreset.Custom;
        }

        /// <summary>
        /// An unknown value falls back to the Vanilla label, while ClampPreset falls back to
        /// Custom.
        /// </summary>
        internal static string GetLabel(DynamicMapSizePreset preset)
        {
            switch (preset)
            {
                case DynamicMapSizePreset.Large:
                    return "Large 300x300";
                case DynamicMapSizePreset.Wide:
                    return "Wide 500x300";
                case DynamicMapSizePreset.Tall:
                    return "Tall 300x500";
                case DynamicMapSizePreset.Mega:
                    return "Mega 500x500";
                case DynamicMapSizePreset.Custom:
                    return "Custom";
                default:
                    return "Vanilla 250x250";
            }
        }

        internal static DynamicMapSizePreset ClampPreset(int value)
        {
            return System.Enum.IsDefined(typeof(DynamicMapSizePreset), value)
                ? (DynamicMapSizePreset)value
                : DynamicMapSizePreset.Custom;
        }

        /// <summary>
        /// Rates map area: up to 122500 tiles is Safe, up to 250000 is Heavy, and anything above is
        /// Extreme, with negative sides counted as zero. Examples: Large 300x300 is 90000 tiles and
        /// Safe, Wide 500x300 is 150000 and Heavy, Mega 500x500 is exactly 250000 and still Heavy,
        /// and 1000x1000 is Extreme.
        /// </summary>
        internal static DynamicMapSizePerformanceTier GetPerformanceTier(int width, int height)
        {
            int tiles = Mathf.Max(0, width) * Mathf.Max(0, height);

            if (tiles <= 122500)
            {
                return DynamicMapSizePerformanceTier.Safe;
            }

            return tiles <= 250000
                ? DynamicMapSizePerformanceTier.Heavy
                : DynamicMapSizePerformanceTier.Extreme;
        }
    }

    /// <summary>
    /// Settings model used both for the global mod settings and for the per-save copy. The preset
    /// and colors are stored as ints and checked by Clamp.
    /// </summary>
    public sealed class DynamicMapSizeSettings : ModSettings
    {
        public const int MinSizePerDimension = 30;
        public const int MaxSizePerDimension = 1000;
        public const int DefaultMapDimension = 250;
        public const int RecommendedMinDimension = 250;
        public const int RecommendedMaxDimension = 350;

        public int MapWidth = DefaultMapDimension;
        public int MapHeight = DefaultMapDimension;
        /// <summary>
        /// Either flag makes ShouldOverride true. Only NextMapOnlyPending is cleared by
        /// ConsumeOneShot, so AlwaysOverride stays on across maps.
        /// </summary>
        public bool AlwaysOverride;
        public bool NextMapOnlyPending;
        public bool PopupEnabled = true;
        public KeyCode SettingsHotkey = KeyCode.RightShift;
        /// <summary>
        /// New settings start true; only a file saved without the key loads false and is migrated.
        /// </summary>
        public bool MigratedRightShiftDefault = true;
        public bool UsePerSaveSettings;
        public bool ShowExperimentalTools = true;
        public bool OverridePlayableArea;
        public bool RemoveMapLimit;
        public int BuildableBorderCells = PlayableAreaUtility.VanillaBuildableBorder;
        public int ZoneBorderCells = PlayableAreaUtility.VanillaZoneBorder;
        public int SettlementBorderCells = PlayableAreaUtility.VanillaSettlementBorder;
        public int SelectedPreset;
        public bool PersistentBoundaryOverlay;
        public int BuildableOverlayColor = (int)SimpleColor.Cyan;
        public int ZoneOverlayColor = (int)SimpleColor.Yellow;
        public int SettlementOverlayColor = (int)SimpleColor.Orange;

        public bool ShouldOverride => AlwaysOverride || NextMapOnlyPending;

        /// <summary>
        /// Brings every int field into range: width and height to 30 through 1000, border widths to
        /// 0 through 500, an unknown preset to Custom, and unknown colors to each field's default
        /// color. Example: a width of 5000 becomes 1000, and a border of -3 becomes 0.
        /// </summary>
        public void Clamp()
        {
            MapWidth = Mathf.Clamp(MapWidth, MinSizePerDimension, MaxSizePerDimension);
            MapHeight = Mathf.Clamp(MapHeight, MinSizePerDimension, MaxSizePerDimension);
            BuildableBorderCells = Mathf.Clamp(BuildableBorderCells, 0, 500);
            ZoneBorderCells = Mathf.Clamp(ZoneBorderCells, 0, 500);
            SettlementBorderCells = Mathf.Clamp(SettlementBorderCells, 0, 500);

            if (!System.Enum.IsDefined(typeof(DynamicMapSizePreset), SelectedPreset))
            {
                SelectedPreset = (int)DynamicMapSizePreset.Custom;
            }

            BuildableOverlayColor = ClampSimpleColor(BuildableOverlayColor, SimpleColor.Cyan);
            ZoneOverlayColor = ClampSimpleColor(ZoneOverlayColor, SimpleColor.Yellow);
            SettlementOverlayColor = ClampSimpleColor(SettlementOverlayColor, SimpleColor.Orange);
        }

        /// <summary>
        /// Clears the one-time flag, after which ShouldOverride depends only on AlwaysOverride. It
        /// does nothing when no flag is pending.
        /// </summary>
        public void ConsumeOneShot()
        {
            if (NextMapOnlyPending)
            {
                NextMapOnlyPending = false;
            }
        }

        /// <summary>
        /// Copies all fields except UsePerSaveSettings and ShowExperimentalTools, which keep this
        /// instance's values, then clamps the result.
        /// </summary>
        public void CopyFrom(DynamicMapSizeSettings source)
        {
            if (source == null)
            {
                return;
            }

            MapWidth = source.MapWidth;
            MapHeight = source.MapHeight;
            AlwaysOverride = source.AlwaysOverride;
            NextMapOnlyPending = source.NextMapOnlyPending;
            PopupEnabled = source.PopupEnabled;
            SettingsHotkey = source.SettingsHotkey;
            MigratedRightShiftDefault = source.MigratedRightShiftDefault;
            OverridePlayableArea = source.OverridePlayableArea;
            RemoveMapLimit = source.RemoveMapLimit;
            BuildableBorderCells = source.BuildableBorderCells;
            ZoneBorderCells = source.ZoneBorderCells;
            SettlementBorderCells = source.SettlementBorderCells;
            SelectedPreset = source.SelectedPreset;
            PersistentBoundaryOverlay = source.PersistentBoundaryOverlay;
            BuildableOverlayColor = source.BuildableOverlayColor;
            ZoneOverlayColor = source.ZoneOverlayColor;
            SettlementOverlayColor = source.SettlementOverlayColor;
            Clamp();
        }

        public override void ExposeData()
        {
            // Reads a single legacy size key and uses it as the default for both width and height.
            // Example: a file with mapSize 300 and no mapWidth or mapHeight loads as 300 by 300.
            int legacySavedSize = DefaultMapDimension;
            Scribe_Values.Look(ref legacySavedSize, "mapSize", DefaultMapDimension);
            Scribe_Values.Look(ref MapWidth, "mapWidth", legacySavedSize);
            Scribe_Values.Look(ref MapHeight, "mapHeight", legacySavedSize);
            Scribe_Values.Look(ref AlwaysOverride, "alwaysOverride", false);
            Scribe_Values.Look(ref NextMapOnlyPending, "nextMapOnlyPending", false);
            Scribe_Values.Look(ref PopupEnabled, "popupEnabled", true);
            Scribe_Values.Look(ref MigratedRightShiftDefault, "migratedRightShiftDefault", false);
            Scribe_Values.Look(ref UsePerSaveSettings, "usePerSaveSettings", false);
            Scribe_Values.Look(ref ShowExperimentalTools, "showExperimentalTools", true);
            Scribe_Values.Look(ref OverridePlayableArea, "overridePlayableArea", false);
            Scribe_Values.Look(ref RemoveMapLimit, "removeMapLimit", false);
            Scribe_Values.Look(ref BuildableBorderCells, "buildableBorderCells", PlayableAreaUtility.VanillaBuildableBorder);
            Scribe_Values.Look(ref ZoneBorderCells, "zoneBorderCells", PlayableAreaUtility.VanillaZoneBorder);
            Scribe_Values.Look(ref SettlementBorderCells, "settlementBorderCells", PlayableAreaUtility.VanillaSettlementBorder);
            Scribe_Values.Look(ref SelectedPreset, "selectedPreset", (int)DynamicMapSizePreset.Vanilla);
            Scribe_Values.Look(ref PersistentBoundaryOverlay, "persistentBoundaryOverlay", false);
            Scribe_Values.Look(ref BuildableOverlayColor, "buildableOverlayColor", (int)SimpleColor.Cyan);
            Scribe_Values.Look(ref ZoneOverlayColor, "zoneOverlayColor", (int)SimpleColor.Yellow);
            Scribe_Values.Look(ref SettlementOverlayColor, "settlementOverlayColor", (int)SimpleColor.Orange);

            // The hotkey is saved as an int. A loaded value that is not a KeyCode falls back to
            // RightShift.
            int savedHotkey = (int)SettingsHotkey;
            Scribe_Values.Look(ref savedHotkey, "settingsHotkey", (int)KeyCode.RightShift);
            SettingsHotkey = System.Enum.IsDefined(typeof(KeyCode), savedHotkey) ? (KeyCode)savedHotkey : KeyCode.RightShift;

            // One-time migration: a LeftShift hotkey from a file that was not yet migrated becomes
            // RightShift. The flag is then set to true, so a LeftShift chosen later is kept.
            if (!MigratedRightShiftDefault && SettingsHotkey == KeyCode.LeftShift)
            {
                SettingsHotkey = KeyCode.RightShift;
            }

            MigratedRightShiftDefault = true;

            // Clamps only after loading finishes, so saving writes the values exactly as they are
            // in memory.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                Clamp();
            }
        }

        private static int ClampSimpleColor(int value, SimpleColor fallback)
        {
            return System.Enum.IsDefined(typeof(SimpleColor), value) ? value : (int)fallback;
        }
    }
}
