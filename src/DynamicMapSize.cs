/*
 * Lets the player choose the width and height used for newly generated maps and, as an experiment,
 * rebuild the current map at a chosen size. DynamicMapSizeMod holds the one shared
 * DynamicMapSizeSettings instance that every window and utility here reads and writes. The
 * settings window, the settle prompt and the resize prompt all edit the same MapWidth, MapHeight
 * and NextMapOnlyPending fields and save them through WriteSettings. DynamicMapSizeGameComponent
 * polls a hotkey on each GUI pass to open the settings window. Resizing goes through
 * CurrentMapResizeUtility, which removes the current map, regenerates its parent at the requested
 * size through reflection and respawns the colony's pawns, falling back to the old size when
 * generation fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace DynamicMapSize
{
    /// <summary>
    /// Mod entry point, built once when the game loads mods, so the static Settings is filled
    /// before any window or game component here reads it.
    /// </summary>
    public sealed class DynamicMapSizeMod : Mod
    {
        /// <summary>
        /// Shared settings instance used by every class in this file; it is null only before the
        /// constructor runs, which is why several readers check for null.
        /// </summary>
        public static DynamicMapSizeSettings Settings;

        public DynamicMapSizeMod(ModContentPack content) : base(content)
        {
            // Settings are loaded first, so the static field is already populated when PatchAll
            // applies this assembly's Harmony patches.
            Settings = GetSettings<DynamicMapSizeSettings>();
            var harmony = new Harmony("exampleauthor.dynamicmapsize");
            harmony.PatchAll();
        }

        public override string SettingsCategory()
        {
            return "Dynamic Map Size";
        }

        /// <summary>
        /// Gives the key label used by both the settings window and the shortcut dialog;
        /// KeyCode.None means the shortcut is off and shows as Disabled.
        /// </summary>
        public static string FormatHotkey(KeyCode hotkey)
        {
            return hotkey == KeyCode.None ? "Disabled" : hotkey.ToString();
        }

        /// <summary>
        /// Each guard returns silently: no window stack yet, a mod settings dialog already open (so
        /// holding or repeating the hotkey never stacks duplicates), or the mod instance not found.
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

            var mod = LoadedModManager.GetMod<DynamicMapSizeMod>();
            if (mod == null)
            {
                return;
            }

            Find.WindowStack.Add(new Dialog_ModSettings(mod));
        }

        /// <summary>
        /// Runs on every GUI event, so each control reads and writes Settings directly. Checkbox
        /// and slider changes only update Settings in memory here, whereas the buttons below call
        /// WriteSettings right away.
        /// </summary>
        public override void DoSettingsWindowContents(Rect inRect)
        {
            var listing = new Listing_Standard();
            listing.Begin(inRect);

            // The orbit notice is informational only; every control below stays editable so the
            // values apply to a later planet map.
            var inOrbit = OdysseyOrbitUtility.IsOrbitContext();
            if (inOrbit)
            {
                listing.Label("Odyssey orbit detected: runtime override is disabled in orbit.");
                listing.Label("You can still edit settings here for the next planet map.");
                listing.GapLine();
            }

            listing.Label("Control how big the next generated map should be.");
            listing.Gap();

            listing.CheckboxLabeled(
                "Always override new map size",
                ref Settings.AlwaysOverride,
                "If disabled, use the one-time option below.");

            listing.CheckboxLabeled(
                "Enable settle popup override",
                ref Settings.PopupEnabled,
                "Intercepts the Settle action and asks for map width/height before generating a map.");

            listing.Gap();

            listing.Label($"Selected size: {Settings.MapWidth}x{Settings.MapHeight}");
            var widthRect = listing.GetRect(24f);

            // The slider returns a float, and RoundToInt with a step of 1 keeps whole tiles; for
            // example, dragging to 312.6 stores 313.
            Settings.MapWidth = Mathf.RoundToInt(Widgets.HorizontalSlider(
                widthRect,
                Settings.MapWidth,
                DynamicMapSizeSettings.MinSizePerDimension,
                DynamicMapSizeSettings.MaxSizePerDimension,
                true,
                "Width",
                DynamicMapSizeSettings.MinSizePerDimension.ToString(),
                DynamicMapSizeSettings.MaxSizePerDimension.ToString(),
                1f));

            var heightRect = listing.GetRect(24f);
            Settings.MapHeight = Mathf.RoundToInt(Widgets.HorizontalSlider(
                heightRect,
                Settings.MapHeight,
                DynamicMapSizeSettings.MinSizePerDimension,
                DynamicMapSizeSettings.MaxSizePerDimension,
                true,
                "Height",
                DynamicMapSizeSettings.MinSizePerDimension.ToString(),
                DynamicMapSizeSettings.MaxSizePerDimension.ToString(),
                1f));

            listing.Label($"Range: {DynamicMapSizeSettings.MinSizePerDimension} to {DynamicMapSizeSettings.MaxSizePerDimension}");
            listing.Label("Performance note: larger maps can significantly reduce TPS/FPS and increase loading time.");
            listing.Label("Recommended size: 250x250 to 350x350 for most systems.");
            listing.GapLine();

            listing.Label("Settings shortcut key: " + FormatHotkey(Settings.SettingsHotkey));
            if (listing.ButtonText("Set shortcut key"))
            {
                // The callback runs only once the dialog captures a key and saves it at once;
                // KeyCode.None arrives here when the player clears the shortcut in that dialog.
                Find.WindowStack.Add(new Dialog_SetShortcutKey(Settings.SettingsHotkey, selectedKey =>
                {
                    Settings.SettingsHotkey = selectedKey;
                    WriteSettings();
                }));
            }
            if (listing.ButtonText("Disable shortcut key"))
            {
                Settings.SettingsHotkey = KeyCode.None;
                WriteSettings();
            }

            listing.GapLine();

            // Arming the one-time override does not copy a size; the next map uses whatever
            // MapWidth and MapHeight hold at that time.
            if (!Settings.NextMapOnlyPending)
            {
                if (listing.ButtonText("Apply to next generated map"))
                {
                    Settings.NextMapOnlyPending = true;
                    WriteSettings();
                }
            }
            else
            {
                listing.Label("One-time override armed for the next generated map.");
                if (listing.ButtonText("Cancel one-time override"))
                {
                    Settings.NextMapOnlyPending = false;
                    WriteSettings();
                }
            }

            listing.GapLine();
            listing.Label("Current map tools (experimental)");
            listing.Label("Resize current map recreates the current tile map using the selected size.");
            listing.Label("Buildings, items, terrain and filth are regenerated on the recreated map.");
            listing.Label("Use this only when you are on a stable ground map, not in combat.");

            // resizeReason is null when resizing is possible, and it is only shown otherwise.
            var canResizeCurrentMap = CurrentMapResizeUtility.CanResizeCurrentMap(out var resizeReason);
            if (!canResizeCurrentMap)
            {
                listing.Label("Unavailable now: " + resizeReason);
            }

            // GUI.enabled is global IMGUI state. The resize button is greyed out when resizing is
            // not possible, and combining with the earlier value respects an outer disabled state.
            // Restoring it right after keeps later controls unaffected.
            var originalEnabled = GUI.enabled;
            GUI.enabled = originalEnabled && canResizeCurrentMap;
            if (listing.ButtonText("Resize current map now"))
            {
                // The prompt starts from the selected size. Its callback runs only after a
                // successful resize and stores and saves the size that was actually used.
                Find.WindowStack.Add(new Dialog_CurrentMapResizePrompt(
                    Settings.MapWidth,
                    Settings.MapHeight,
                    (width, height) =>
                    {
                        Settings.MapWidth = width;
                        Settings.MapHeight = height;
                        Settings.Clamp();
                        WriteSettings();
                    }));
            }
            GUI.enabled = originalEnabled;

            // Clamping runs on every pass as a last guard, so both values stay within 30 to 1000
            // whatever changed them above.
            Settings.Clamp();
            listing.End();
        }
    }

    /// <summary>
    /// Persisted mod settings. Clamp keeps each dimension between MinSizePerDimension and
    /// MaxSizePerDimension, and AlwaysOverride with NextMapOnlyPending decides ShouldOverride.
    /// </summary>
    public sealed class DynamicMapSizeSettings : ModSettings
    {
        public const int MinSizePerDimension = 30;
        public const int MaxSizePerDimension = 1000;
        /// <summary>
        /// Derived area bounds: 30 × 30 = 900 and 1000 × 1000 = 1,000,000 cells.
        /// </summary>
        public const int MinMapCells = MinSizePerDimension * MinSizePerDimension;
        public const int MaxMapCells = MaxSizePerDimension * MaxSizePerDimension;
        public const int DefaultMapDimension = 250;
        public const int RecommendedMinDimension = 250;
        public const int RecommendedMaxDimension = 350;

        public int MapWidth = DefaultMapDimension;
        public int MapHeight = DefaultMapDimension;
        public bool AlwaysOverride;
        public bool NextMapOnlyPending;
        /// <summary>
        /// ExposeData sets this to true on every pass, so the F8 rewrite there happens at most once
        /// per settings file. New settings start true, since only a file without the key needs it.
        /// </summary>
        public bool MigratedRightShiftDefault = true;
        public bool PopupEnabled = true;
        public KeyCode SettingsHotkey = KeyCode.RightShift;

        /// <summary>
        /// Example: with AlwaysOverride false and NextMapOnlyPending true this is true, and it
        /// stays true until ConsumeOneShot clears the flag.
        /// </summary>
        public bool ShouldOverride => AlwaysOverride || NextMapOnlyPending;

        public void Clamp()
        {
            MapWidth = Mathf.Clamp(MapWidth, MinSizePerDimension, MaxSizePerDimension);
            MapHeight = Mathf.Clamp(MapHeight, MinSizePerDimension, MaxSizePerDimension);
        }

        /// <summary>
        /// Clears only the one-time flag. When nothing is armed it changes nothing, and
        /// AlwaysOverride is never touched.
        /// </summary>
        public void ConsumeOneShot()
        {
            if (NextMapOnlyPending)
            {
                NextMapOnlyPending = false;
            }
        }

        /// <summary>
        /// Handles both saving and loading; each Look call reads or writes depending on
        /// Scribe.mode, and the third argument is the value used when the key is absent.
        /// </summary>
        public override void ExposeData()
        {
            // Older files stored one square size under mapSize, which serves as the fallback for
            // the separate keys. For example, a file with mapSize 300 and no mapWidth or mapHeight
            // loads as 300x300, and a file with none of these keys loads as 250x250.
            int legacyMapSize = DefaultMapDimension;
            Scribe_Values.Look(ref legacyMapSize, "mapSize", DefaultMapDimension);
            Scribe_Values.Look(ref MapWidth, "mapWidth", legacyMapSize);
            Scribe_Values.Look(ref MapHeight, "mapHeight", legacyMapSize);
            Scribe_Values.Look(ref AlwaysOverride, "alwaysOverride", false);
            Scribe_Values.Look(ref NextMapOnlyPending, "nextMapOnlyPending", false);
            Scribe_Values.Look(ref PopupEnabled, "popupEnabled", true);
            Scribe_Values.Look(ref MigratedRightShiftDefault, "migratedRightShiftDefault", false);

            // KeyCode is stored as its integer, and the current value is copied in first so saving
            // writes the right number. On load, a number that is not a defined KeyCode falls back
            // to RightShift.
            int hotkeyValue = (int)SettingsHotkey;
            Scribe_Values.Look(ref hotkeyValue, "settingsHotkey", (int)KeyCode.RightShift);
            SettingsHotkey = Enum.IsDefined(typeof(KeyCode), hotkeyValue)
                ? (KeyCode)hotkeyValue
                : KeyCode.RightShift;

            // One-time migration: an F8 hotkey from a file written before the flag existed becomes
            // RightShift. Because the flag is set right after, an F8 the player picks later is
            // kept.
            if (!MigratedRightShiftDefault && SettingsHotkey == KeyCode.F8)
            {
                SettingsHotkey = KeyCode.RightShift;
            }

            MigratedRightShiftDefault = true;

            // Clamping runs only once loading has finished, so out-of-range values from an edited
            // file are corrected, while saving writes the values as they are.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                Clamp();
            }
        }
    }

    /// <summary>
    /// Modal dialog that waits for the next key press and reports it through onSelected; it never
    /// writes settings itself.
    /// </summary>
    public sealed class Dialog_SetShortcutKey : Window
    {
        private readonly KeyCode currentKey;
        private readonly Action<KeyCode> onSelected;

        public override Vector2 InitialSize => new Vector2(520f, 220f);

        public Dialog_SetShortcutKey(KeyCode currentKey, Action<KeyCode> onSelected)
        {
            this.currentKey = currentKey;
            this.onSelected = onSelected;
            // The dialog pauses the game and absorbs input around itself so the key being captured
            // does not reach other bindings. Turning off closeOnAccept keeps the window's own
            // accept handling from closing it.
            forcePause = true;
            doCloseX = true;
            absorbInputAroundWindow = true;
            closeOnClickedOutside = false;
            closeOnAccept = false;
        }

        public override void DoWindowContents(Rect inRect)
        {
            var listing = new Listing_Standard();
            listing.Begin(inRect);
            listing.Label("Press any key to assign a shortcut for opening Dynamic Map Size settings.");
            listing.Label("Current key: " + DynamicMapSizeMod.FormatHotkey(currentKey));
            listing.Label("Backspace/Delete clears the shortcut. Escape cancels.");
            listing.GapLine();
            if (listing.ButtonText("Cancel"))
            {
                Close();
            }
            listing.End();

            // Key capture runs after the listing on the same GUI event; layout, repaint and mouse
            // events stop here.
            var evt = Event.current;
            if (evt == null || evt.type != EventType.KeyDown)
            {
                return;
            }

            var keyCode = evt.keyCode;
            // The event is consumed before any branch so the press is not also handled by other
            // windows or bindings.
            evt.Use();

            // Escape closes without calling onSelected, so the stored key stays as it was.
            if (keyCode == KeyCode.Escape)
            {
                Close();
                return;
            }

            if (keyCode == KeyCode.Backspace || keyCode == KeyCode.Delete)
            {
                onSelected?.Invoke(KeyCode.None);
                Close();
                return;
            }

            // Unity also sends KeyDown events that carry only a typed character with KeyCode.None;
            // these are ignored and the dialog keeps waiting.
            if (keyCode == KeyCode.None)
            {
                return;
            }

            onSelected?.Invoke(keyCode);
            Close();
        }
    }

    /// <summary>
    /// Per-game component that polls the settings hotkey; the Game argument is not used.
    /// </summary>
    public sealed class DynamicMapSizeGameComponent : GameComponent
    {
        /// <summary>
        /// Records whether the hotkey was held on the previous GUI pass, so the window opens only
        /// when the key goes from up to down.
        /// </summary>
        private bool hotkeyWasDown;

        public DynamicMapSizeGameComponent(Game game)
        {
        }

        /// <summary>
        /// Runs on GUI passes, which go on while the game is paused. Example: a key held for five
        /// passes reads as down each time, but only the first sees hotkeyWasDown false, so the
        /// window opens once. Resetting the flag when settings are missing or the key is disabled
        /// means that a newly assigned key already held opens the window on the next pass.
        /// </summary>
        public override void GameComponentOnGUI()
        {
            var settings = DynamicMapSizeMod.Settings;
            if (settings == null)
            {
                hotkeyWasDown = false;
                return;
            }

            var hotkey = settings.SettingsHotkey;
            if (hotkey == KeyCode.None)
            {
                hotkeyWasDown = false;
                return;
            }

            var hotkeyDown = Input.GetKey(hotkey);
            if (hotkeyDown && !hotkeyWasDown)
            {
                DynamicMapSizeMod.OpenSettingsWindow();
            }

            hotkeyWasDown = hotkeyDown;
        }
    }

    /// <summary>
    /// Shown before a settle action. The size lives in local fields until Confirm, so Cancel leaves
    /// Settings untouched. Confirm arms the one-time override and then runs onConfirm to continue
    /// the action.
    /// </summary>
    public sealed class Dialog_NextMapSizePrompt : Window
    {
        private int chosenWidth;
        private int chosenHeight;
        private readonly Action onConfirm;

        public override Vector2 InitialSize => new Vector2(560f, 320f);

        public Dialog_NextMapSizePrompt(Action onConfirm = null)
        {
            doCloseX = true;
            forcePause = true;
            absorbInputAroundWindow = true;
            closeOnClickedOutside = false;
            closeOnAccept = false;
            this.onConfirm = onConfirm;

            // Starts from the saved size, or from 250x250 when Settings is not available.
            chosenWidth = DynamicMapSizeMod.Settings?.MapWidth ?? DynamicMapSizeSettings.DefaultMapDimension;
            chosenHeight = DynamicMapSizeMod.Settings?.MapHeight ?? DynamicMapSizeSettings.DefaultMapDimension;
        }

        public override void DoWindowContents(Rect inRect)
        {
            var listing = new Listing_Standard();
            listing.Begin(inRect);

            // In orbit no sliders are shown. Continue runs the pending action without arming any
            // override, while Close drops it because onConfirm is never called.
            if (OdysseyOrbitUtility.IsOrbitContext())
            {
                listing.Label("Odyssey orbit detected: Dynamic Map Size is disabled in orbit.");
                listing.Label("Leave orbit to use map size override again.");
                listing.GapLine();

                if (listing.ButtonText("Continue without override"))
                {
                    // A failing continuation is logged instead of thrown, so Close still runs.
                    try
                    {
                        onConfirm?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"[DynamicMapSize] Failed to continue settle flow while orbit-locked: {ex}");
                    }

                    Close();
                }
                if (listing.ButtonText("Close"))
                {
                    Close();
                }

                listing.End();
                return;
            }

            listing.Label("Set width and height for the next generated map.");
            listing.Gap();

            var widthRect = listing.GetRect(24f);
            chosenWidth = Mathf.RoundToInt(Widgets.HorizontalSlider(
                widthRect,
                chosenWidth,
                DynamicMapSizeSettings.MinSizePerDimension,
                DynamicMapSizeSettings.MaxSizePerDimension,
                true,
                "Width",
                DynamicMapSizeSettings.MinSizePerDimension.ToString(),
                DynamicMapSizeSettings.MaxSizePerDimension.ToString(),
                1f));

            var heightRect = listing.GetRect(24f);
            chosenHeight = Mathf.RoundToInt(Widgets.HorizontalSlider(
                heightRect,
                chosenHeight,
                DynamicMapSizeSettings.MinSizePerDimension,
                DynamicMapSizeSettings.MaxSizePerDimension,
                true,
                "Height",
                DynamicMapSizeSettings.MinSizePerDimension.ToString(),
                DynamicMapSizeSettings.MaxSizePerDimension.ToString(),
                1f));

            listing.Label($"Next map size: {chosenWidth}x{chosenHeight}");
            listing.Label("Performance note: large maps can heavily impact TPS/FPS.");
            listing.Label($"Recommended size: {DynamicMapSizeSettings.RecommendedMinDimension}x{DynamicMapSizeSettings.RecommendedMinDimension} to {DynamicMapSizeSettings.RecommendedMaxDimension}x{DynamicMapSizeSettings.RecommendedMaxDimension}.");
            listing.GapLine();

            if (listing.ButtonText("Confirm and apply to next map"))
            {
                // The chosen size is stored, clamped, armed as one-time and saved before onConfirm
                // runs, so the values are already in place when the action continues.
                var settings = DynamicMapSizeMod.Settings;
                if (settings != null)
                {
                    settings.MapWidth = chosenWidth;
                    settings.MapHeight = chosenHeight;
                    settings.Clamp();
                    settings.NextMapOnlyPending = true;
                    // If the mod lookup returns null, the changes stay in memory only.
                    LoadedModManager.GetMod<DynamicMapSizeMod>()?.WriteSettings();
                }

                try
                {
                    onConfirm?.Invoke();
                }
                catch (Exception ex)
                {
                    Log.Error($"[DynamicMapSize] Failed to continue settle flow after confirmation: {ex}");
                }

                Close();
            }
            // Cancel closes without calling onConfirm and without changing settings.
            if (listing.ButtonText("Cancel"))
            {
                Close();
            }

            listing.End();
        }
    }

    /// <summary>
    /// Asks for a target size and runs the current-map resize. onApplied is called only after a
    /// successful resize.
    /// </summary>
    public sealed class Dialog_CurrentMapResizePrompt : Window
    {
        private int chosenWidth;
        private int chosenHeight;
        private readonly Action<int, int> onApplied;

        public override Vector2 InitialSize => new Vector2(620f, 360f);

        public Dialog_CurrentMapResizePrompt(int initialWidth, int initialHeight, Action<int, int> onApplied)
        {
            this.onApplied = onApplied;
            // The initial values come from the caller, so they are clamped to the same range the
            // sliders use.
            chosenWidth = Mathf.Clamp(
                initialWidth,
                DynamicMapSizeSettings.MinSizePerDimension,
                DynamicMapSizeSettings.MaxSizePerDimension);
            chosenHeight = Mathf.Clamp(
                initialHeight,
                DynamicMapSizeSettings.MinSizePerDimension,
                DynamicMapSizeSettings.MaxSizePerDimension);

            forcePause = true;
            doCloseX = true;
            absorbInputAroundWindow = true;
            closeOnClickedOutside = false;
            closeOnAccept = false;
        }

        public override void DoWindowContents(Rect inRect)
        {
            var listing = new Listing_Standard();
            listing.Begin(inRect);

            listing.Label("Resize current map (experimental)");
            listing.Label("This recreates the current map tile at the selected size.");
            listing.Label("Buildings, items, terrain and filth are regenerated.");
            listing.Label("Save before using this option.");
            listing.GapLine();

            var widthRect = listing.GetRect(24f);
            chosenWidth = Mathf.RoundToInt(Widgets.HorizontalSlider(
                widthRect,
                chosenWidth,
                DynamicMapSizeSettings.MinSizePerDimension,
                DynamicMapSizeSettings.MaxSizePerDimension,
                true,
                "Width",
                DynamicMapSizeSettings.MinSizePerDimension.ToString(),
                DynamicMapSizeSettings.MaxSizePerDimension.ToString(),
                1f));

            var heightRect = listing.GetRect(24f);
            chosenHeight = Mathf.RoundToInt(Widgets.HorizontalSlider(
                heightRect,
                chosenHeight,
                DynamicMapSizeSettings.MinSizePerDimension,
                DynamicMapSizeSettings.MaxSizePerDimension,
                true,
                "Height",
                DynamicMapSizeSettings.MinSizePerDimension.ToString(),
                DynamicMapSizeSettings.MaxSizePerDimension.ToString(),
                1f));

            listing.Label($"Target current map size: {chosenWidth}x{chosenHeight}");
            listing.Label($"Recommended size: {DynamicMapSizeSettings.RecommendedMinDimension}x{DynamicMapSizeSettings.RecommendedMinDimension} to {DynamicMapSizeSettings.RecommendedMaxDimension}x{DynamicMapSizeSettings.RecommendedMaxDimension}.");
            listing.GapLine();

            if (listing.ButtonText("Resize current map now"))
            {
                // On success the callback stores the size and the window closes. On failure the
                // reason is shown as a rejection message and the window stays open so another size
                // can be tried.
                if (CurrentMapResizeUtility.TryResizeCurrentMap(chosenWidth, chosenHeight, out var failureReason))
                {
                    onApplied?.Invoke(chosenWidth, chosenHeight);
                    Close();
                }
                else
                {
                    Messages.Message(
                        "[DynamicMapSize] Current map resize failed: " + failureReason,
                        MessageTypeDefOf.RejectInput,
                        false);
                }
            }

            if (listing.ButtonText("Cancel"))
            {
                Close();
            }

            listing.End();
        }
    }

    /// <summary>
    /// Rebuilds the current map at a new size while keeping the colony's pawns.
    /// </summary>
    public static class CurrentMapResizeUtility
    {
        /// <summary>
        /// The checks run in order and the first failing one sets reason: a game in play, a current
        /// map, not an orbit or space map, a world parent to regenerate from, and only one open
        /// map. reason is null only when it returns true.
        /// </summary>
        public static bool CanResizeCurrentMap(out string reason)
        {
            if (Current.ProgramState != ProgramState.Playing)
            {
                reason = "not in an active save.";
                return false;
            }

            var map = Find.CurrentMap;
            if (map == null)
            {
                reason = "no active map is loaded.";
                return false;
            }

            if (OdysseyOrbitUtility.IsOrbitOrSpaceMap(map))
            {
                reason = "current map is in Odyssey orbit/space.";
                return false;
            }

            if (map.Parent == null)
            {
                reason = "current map has no valid world parent.";
                return false;
            }

            if (Find.Maps != null && Find.Maps.Count > 1)
            {
                reason = "multiple maps are open. Keep only one map open first.";
                return false;
            }

            reason = null;
            return true;
        }

        /// <summary>
        /// Steps in order: validate, clamp, swap in the requested settings, despawn colony pawns,
        /// remove the map, generate a new map for the same parent, then respawn the pawns. It
        /// changes settings only in memory, and saving is left to the caller's callback.
        /// </summary>
        public static bool TryResizeCurrentMap(int width, int height, out string failureReason)
        {
            if (!CanResizeCurrentMap(out failureReason))
            {
                return false;
            }

            // Callers may pass any values, so they are clamped again here; for example, 20x1200
            // becomes 30x1000.
            width = Mathf.Clamp(width, DynamicMapSizeSettings.MinSizePerDimension, DynamicMapSizeSettings.MaxSizePerDimension);
            height = Mathf.Clamp(height, DynamicMapSizeSettings.MinSizePerDimension, DynamicMapSizeSettings.MaxSizePerDimension);

            // For the duration of regeneration the requested size goes into the shared settings
            // and the one-time flag is cleared. The previous values are kept so that every failure
            // path can put them back through RestoreSettingsOnFailure.
            var settings = DynamicMapSizeMod.Settings;
            var previousWidth = 0;
            var previousHeight = 0;
            var previousNextMapOnlyPending = false;
            if (settings != null)
            {
                previousWidth = settings.MapWidth;
                previousHeight = settings.MapHeight;
                previousNextMapOnlyPending = settings.NextMapOnlyPending;

                settings.MapWidth = width;
                settings.MapHeight = height;
                settings.NextMapOnlyPending = false;
                settings.Clamp();
            }

            // The parent and old size are read before removal because the recovery path
            // regenerates the same parent at originalSize.
            var sourceMap = Find.CurrentMap;
            var parent = sourceMap.Parent;
            var originalSize = sourceMap.Size;

            // Distinct drops duplicates so no pawn is spawned twice, and a missing pawn list
            // yields an empty list.
            var respawnPawns = sourceMap.mapPawns?.AllPawnsSpawned
                ?.Where(ShouldRespawnPawn)
                .Distinct()
                .ToList() ?? new List<Pawn>();

            for (var i = 0; i < respawnPawns.Count; i++)
            {
                var pawn = respawnPawns[i];
                // Only pawns still spawned on this map are taken off. DestroyMode.Vanish despawns
                // rather than destroys them, and they stay in respawnPawns for placement on the
                // new map.
                if (pawn == null || pawn.Destroyed || !pawn.Spawned || pawn.Map != sourceMap)
                {
                    continue;
                }

                pawn.DeSpawn(DestroyMode.Vanish);
            }

            // If removal fails the old map is still in place, so the pawns go back onto it.
            if (!TryDeinitAndRemoveMap(sourceMap, out failureReason))
            {
                RespawnPawns(sourceMap, respawnPawns);
                RestoreSettingsOnFailure(settings, previousWidth, previousHeight, previousNextMapOnlyPending);
                return false;
            }

            // In IntVec3, x is the width and z is the height, with y fixed at 1.
            var requestedSize = new IntVec3(width, 1, height);
            // If the requested size fails, the parent is rebuilt at its old size so the game keeps
            // a map there; for example, a failed 1000x1000 attempt on a 250x250 map retries
            // 250x250. Both of these outcomes return false.
            if (!TryGenerateMap(parent, requestedSize, out var generatedMap, out var requestedFailure))
            {
                if (!TryGenerateMap(parent, originalSize, out var recoveredMap, out var recoveryFailure))
                {
                    RestoreSettingsOnFailure(settings, previousWidth, previousHeight, previousNextMapOnlyPending);
                    failureReason = $"failed to generate resized map ({requestedFailure}). Recovery also failed ({recoveryFailure}).";
                    return false;
                }

                RespawnPawns(recoveredMap, respawnPawns);
                RestoreSettingsOnFailure(settings, previousWidth, previousHeight, previousNextMapOnlyPending);
                failureReason = $"failed to generate requested size ({requestedFailure}); recovered original map size.";
                return false;
            }

            RespawnPawns(generatedMap, respawnPawns);

            Messages.Message(
                $"Current map recreated at {width}x{height}.",
                MessageTypeDefOf.PositiveEvent,
                false);

            // On success the new size stays selected and the one-time flag gets its earlier value
            // back, so an override that was armed before resizing is kept.
            if (settings != null)
            {
                settings.MapWidth = width;
                settings.MapHeight = height;
                settings.NextMapOnlyPending = previousNextMapOnlyPending;
                settings.Clamp();
            }

            failureReason = null;
            return true;
        }

        /// <summary>
        /// Puts back the values saved before the resize. With null settings nothing was saved, so
        /// it does nothing, which also keeps the zero placeholders from ever being written.
        /// </summary>
        private static void RestoreSettingsOnFailure(
            DynamicMapSizeSettings settings,
            int previousWidth,
            int previousHeight,
            bool previousNextMapOnlyPending)
        {
            if (settings == null)
            {
                return;
            }

            settings.MapWidth = previousWidth;
            settings.MapHeight = previousHeight;
            settings.NextMapOnlyPending = previousNextMapOnlyPending;
            settings.Clamp();
        }

        /// <summary>
        /// Keeps pawns that belong to the colony: player-controlled colonists, colony slaves and
        /// prisoners, and any other pawn of the player's faction. Dead or destroyed pawns are
        /// excluded.
        /// </summary>
        private static bool ShouldRespawnPawn(Pawn pawn)
        {
            if (pawn == null || pawn.Destroyed || pawn.Dead)
            {
                return false;
            }

            return pawn.IsColonistPlayerControlled || pawn.IsSlaveOfColony || pawn.IsPrisonerOfColony || pawn.Faction == Faction.OfPlayer;
        }

        /// <summary>
        /// Places each kept pawn near the centre of the new map. Pawns that were destroyed, died or
        /// were already spawned in the meantime are skipped, so nothing is spawned twice.
        /// </summary>
        private static void RespawnPawns(Map map, List<Pawn> pawns)
        {
            if (map == null || pawns == null || pawns.Count == 0)
            {
                return;
            }

            for (var i = 0; i < pawns.Count; i++)
            {
                var pawn = pawns[i];
                if (pawn == null || pawn.Destroyed || pawn.Dead || pawn.Spawned)
                {
                    continue;
                }

                // Looks for a walkable cell within 12 cells of the centre; if the result is
                // invalid or out of bounds, the centre itself is used.
                var spawnCell = CellFinder.RandomClosewalkCellNear(map.Center, map, 12);
                if (!spawnCell.IsValid || !spawnCell.InBounds(map))
                {
                    spawnCell = map.Center;
                }

                GenSpawn.Spawn(pawn, spawnCell, map);
            }
        }

        /// <summary>
        /// Calls the game's DeinitAndRemoveMap through reflection so that either overload works.
        /// The (Map, bool) form is preferred and called with true, and the one-argument form is
        /// used otherwise.
        /// </summary>
        private static bool TryDeinitAndRemoveMap(Map map, out string failureReason)
        {
            var game = Current.Game;
            if (game == null || map == null)
            {
                failureReason = "game or map state is invalid.";
                return false;
            }

            var twoArgMethod = AccessTools.Method(typeof(Game), "DeinitAndRemoveMap", new[] { typeof(Map), typeof(bool) });
            var oneArgMethod = AccessTools.Method(typeof(Game), "DeinitAndRemoveMap", new[] { typeof(Map) });

            try
            {
                if (twoArgMethod != null)
                {
                    twoArgMethod.Invoke(game, new object[] { map, true });
                    failureReason = null;
                    return true;
                }

                if (oneArgMethod != null)
                {
                    oneArgMethod.Invoke(game, new object[] { map });
                    failureReason = null;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // MethodInfo.Invoke wraps thrown exceptions in TargetInvocationException, so the
                // inner message is reported when there is one.
                failureReason = "failed to remove current map: " + (ex.InnerException?.Message ?? ex.Message);
                return false;
            }

            failureReason = "game API for removing the current map was not found.";
            return false;
        }

        /// <summary>
        /// Candidates are the declared GenerateMap methods that return a Map and take both an
        /// IntVec3 and a MapParent, tried from the shortest signature up and invoked as static. The
        /// first result that is a Map wins. An exception records its message and moves on, so the
        /// final reason is the last exception, or the initial text when no candidate matched.
        /// </summary>
        private static bool TryGenerateMap(MapParent parent, IntVec3 size, out Map generatedMap, out string failureReason)
        {
            generatedMap = null;
            failureReason = "no suitable MapGenerator.GenerateMap method was found.";

            if (parent == null)
            {
                failureReason = "map parent is null.";
                return false;
            }

            var candidateMethods = AccessTools.GetDeclaredMethods(typeof(MapGenerator))
                .Where(m => m.Name == "GenerateMap")
                .Where(m => typeof(Map).IsAssignableFrom(m.ReturnType))
                .Where(m =>
                {
                    var parameters = m.GetParameters();
                    var hasSizeParam = parameters.Any(p => p.ParameterType == typeof(IntVec3));
                    var hasParentParam = parameters.Any(p => typeof(MapParent).IsAssignableFrom(p.ParameterType));
                    return hasSizeParam && hasParentParam;
                })
                .OrderBy(m => m.GetParameters().Length);

            foreach (var method in candidateMethods)
            {
                try
                {
                    var args = BuildGenerateMapArgs(method, size, parent);
                    var result = method.Invoke(null, args);
                    if (result is Map map)
                    {
                        generatedMap = map;
                        failureReason = null;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    failureReason = ex.InnerException?.Message ?? ex.Message;
                }
            }

            return false;
        }

        /// <summary>
        /// Fills arguments by parameter type: every IntVec3 gets size, anything assignable to
        /// MapParent gets parent, other optional parameters get their default, and remaining value
        /// types get zero while references get null. Example: (IntVec3, MapParent, int n, string s,
        /// bool flag = true) gives [size, parent, 0, null, true].
        /// </summary>
        private static object[] BuildGenerateMapArgs(MethodInfo method, IntVec3 size, MapParent parent)
        {
            var parameters = method.GetParameters();
            var args = new object[parameters.Length];

            for (var i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                var paramType = parameter.ParameterType;

                if (paramType == typeof(IntVec3))
                {
                    args[i] = size;
                    continue;
                }

                if (typeof(MapParent).IsAssignableFrom(paramType))
                {
                    args[i] = parent;
                    continue;
                }

                if (parameter.HasDefaultValue)
                {
                    args[i] = parameter.DefaultValue;
                    continue;
                }

                if (paramType.IsValueType)
                {
                    args[i] = Activator.CreateInstance(paramType);
                    continue;
                }

                args[i] = null;
            }

            return args;
        }
    }
}
