// The rules the jobs rest on: settings ranges and one-shot, presets and tiers, import, the settle
// prompt's bypass, borders, shortcut keys, settings migration, shuttle margins and reroll blockers.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Xunit;
using static DynamicMapSize.Tests.Host;

namespace DynamicMapSize.Tests
{
    /// <summary>
    /// Tests that use the shared Settings, maps or windows call Start first; the rest build their
    /// own DynamicMapSizeSettings.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void ClampBringsEveryFieldIntoRange()
        {
            // Every field starts out of range: width above the cap, height below the floor, a
            // negative buildable border, an oversized zone border, and preset and colour indexes
            // that match no enum value.
            var settings = new DynamicMapSizeSettings
            {
                MapWidth = 5000, MapHeight = 0, BuildableBorderCells = -3, ZoneBorderCells = 600,
                SelectedPreset = 99, ZoneOverlayColor = 999
            };
            settings.Clamp();
            // Width 5000 drops to 1000 and height 0 rises to 30, so each map axis is held to
            // 30..1000.
            Assert.Equal((1000, 30), (settings.MapWidth, settings.MapHeight));
            // Borders are held to 0..500: -3 becomes 0 and 600 becomes 500.
            Assert.Equal((0, 500), (settings.BuildableBorderCells, settings.ZoneBorderCells));
            // An unknown preset index falls back to Custom, not to the nearest preset, and an
            // unknown colour falls back to Yellow.
            Assert.Equal((int)DynamicMapSizePreset.Custom, settings.SelectedPreset);
            Assert.Equal((int)SimpleColor.Yellow, settings.ZoneOverlayColor);
        }

        [Fact]
        public void ConsumeOneShotLeavesAlwaysOverrideOn()
        {
            var settings = new DynamicMapSizeSettings { AlwaysOverride = true, NextMapOnlyPending = true };
            // ConsumeOneShot clears only the next-map-only flag, so AlwaysOverride still keeps
            // ShouldOverride true; once AlwaysOverride is off, nothing else keeps it true.
            settings.ConsumeOneShot();
            Assert.False(settings.NextMapOnlyPending);
            Assert.True(settings.ShouldOverride);
            settings.AlwaysOverride = false;
            Assert.False(settings.ShouldOverride);
        }

        [Fact]
        public void PresetSizesAndPerformanceTiers()
        {
            // Expected width and height for each named preset other than Custom.
            var sizes = new Dictionary<DynamicMapSizePreset, (int, int)>
            {
                [DynamicMapSizePreset.Vanilla] = (250, 250), [DynamicMapSizePreset.Large] = (300, 300),
                [DynamicMapSizePreset.Wide] = (500, 300), [DynamicMapSizePreset.Tall] = (300, 500),
                [DynamicMapSizePreset.Mega] = (500, 500)
            };
            foreach (var pair in sizes)
            {
                DynamicMapSizePresetUtility.GetSize(pair.Key, out int width, out int height);
                Assert.Equal(pair.Value, (width, height));
                // FindMatchingPreset maps each exact size back to the preset that produced it.
                Assert.Equal(pair.Key, DynamicMapSizePresetUtility.FindMatchingPreset(width, height));
            }

            // 400x400 matches no preset and reports Custom, and preset index 42 clamps to Custom
            // as well.
            Assert.Equal(DynamicMapSizePreset.Custom, DynamicMapSizePresetUtility.FindMatchingPreset(400, 400));
            Assert.Equal(DynamicMapSizePreset.Custom, DynamicMapSizePresetUtility.ClampPreset(42));
            // Tier edges: 350x350 is Safe, 351x350 is already Heavy, 500x500 is still Heavy and
            // 501x500 is Extreme; a negative size reports Safe.
            Assert.Equal(DynamicMapSizePerformanceTier.Safe, DynamicMapSizePresetUtility.GetPerformanceTier(350, 350));
            Assert.Equal(DynamicMapSizePerformanceTier.Heavy, DynamicMapSizePresetUtility.GetPerformanceTier(351, 350));
            Assert.Equal(DynamicMapSizePerformanceTier.Heavy, DynamicMapSizePresetUtility.GetPerformanceTier(500, 500));
            Assert.Equal(DynamicMapSizePerformanceTier.Extreme, DynamicMapSizePresetUtility.GetPerformanceTier(501, 500));
            Assert.Equal(DynamicMapSizePerformanceTier.Safe, DynamicMapSizePresetUtility.GetPerformanceTier(-1000, -1000));
        }

        [Fact]
        public void ImportRejectsBadTextAndClampsMissingKeys()
        {
            var settings = new DynamicMapSizeSettings { MapWidth = 400 };
            // Blank text fails with the empty-text reason, the JSON literal null fails as not
            // being a settings object, and truncated JSON fails with a non-empty parser reason.
            Assert.False(DynamicMapSizeSettingsSnapshot.TryApplyJson("  ", settings, out string reason));
            Assert.Equal("import text is empty.", reason);
            Assert.False(DynamicMapSizeSettingsSnapshot.TryApplyJson("null", settings, out reason));
            Assert.Equal("import text did not contain a valid settings object.", reason);
            Assert.False(DynamicMapSizeSettingsSnapshot.TryApplyJson("{\"mapWidth\": 3", settings, out reason));
            Assert.False(string.IsNullOrEmpty(reason));
            // After three failed imports the width is still 400, so a rejected import changes
            // nothing.
            Assert.Equal(400, settings.MapWidth);

            // An object with only mapWidth succeeds; the omitted height ends at the 30 floor and
            // PopupEnabled ends false.
            Assert.True(DynamicMapSizeSettingsSnapshot.TryApplyJson("{\"mapWidth\": 300}", settings, out reason));
            Assert.Equal((300, 30), (settings.MapWidth, settings.MapHeight));
            Assert.False(settings.PopupEnabled);
        }

        [Fact]
        public void SettlePromptBypassAndDroppedSecondRequest()
        {
            Start();
            int runs = 0;
            // With the popup off, the action runs at once, so runs becomes 1.
            Settings.PopupEnabled = false;
            SettlePopupFlow.RunWithPrompt(() => runs++);
            Assert.Equal(1, runs);

            Settings.PopupEnabled = true;
            // With the popup on, the first request opens one window, and the third request is
            // dropped while it is open. After Apply and a frame, runs is 1 + 1 + 10 = 12: the
            // first action adds 1, its nested request runs directly and adds 10, and the +100
            // request never runs.
            SettlePopupFlow.RunWithPrompt(() => { runs++; SettlePopupFlow.RunWithPrompt(() => runs += 10); });
            SettlePopupFlow.RunWithPrompt(() => runs += 100);
            Assert.Single(Find.WindowStack.Windows);
            Click("Apply and continue");
            Frame();
            Assert.Equal(12, runs);
            Assert.False(SettlePopupFlow.IsBypassActive);

            Click("Cancel");
            // A new request does not run by itself across a frame, so runs stays 12.
            SettlePopupFlow.RunWithPrompt(() => runs++);
            Frame();
            Assert.Equal(12, runs);

            // In ProgramState.Entry the prompt is skipped even with the popup on, and the action
            // runs at once, making 13.
            Current.ProgramState = ProgramState.Entry;
            SettlePopupFlow.RunWithPrompt(() => runs++);
            Assert.Equal(13, runs);
        }

        [Fact]
        public void BordersFollowOverrideAndMapLimit()
        {
            Start();
            Map map = NewMap();
            // With OverridePlayableArea off, the map reports borders of 10, 5 and 12, not the
            // requested 20, 8 and 15.
            Settings.BuildableBorderCells = 20; Settings.ZoneBorderCells = 8; Settings.SettlementBorderCells = 15;
            Assert.Equal((10, 5, 12), (PlayableAreaUtility.GetBuildableBorder(map), PlayableAreaUtility.GetZoneBorder(map), PlayableAreaUtility.GetSettlementBorder(map)));
            // x 9 lies in the no-build edge and x 10 does not, matching the buildable border of
            // 10.
            Assert.True(new IntVec3(9, 0, 100).InNoBuildEdgeArea(map));
            Assert.False(new IntVec3(10, 0, 100).InNoBuildEdgeArea(map));

            // With the override on, the current-map getters return the settings' own 20 and 8.
            Settings.OverridePlayableArea = true;
            Assert.Equal((20, 8), (PlayableAreaUtility.GetBuildableBorderForCurrentMap(), PlayableAreaUtility.GetZoneBorderForCurrentMap()));

            // RemoveMapLimit makes the settlement border 0, takes even x 0 out of the no-build
            // edge, and lets settlement generation scatter at x 1.
            Settings.RemoveMapLimit = true;
            Assert.Equal(0, PlayableAreaUtility.GetSettlementBorder(map));
            Assert.False(new IntVec3(0, 0, 100).InNoBuildEdgeArea(map));
            Assert.True(new GenStep_Settlement().CanScatterAt(new IntVec3(1, 0, 100), map));
        }

        [Fact]
        public void ShortcutKeyEscapeKeepsAndBackspaceClears()
        {
            Start();
            DynamicMapSizeMod.OpenSettingsWindow();
            // Escape runs first, so it closes the dialog and keeps the existing RightShift hotkey;
            // Backspace then closes it and sets the hotkey to None.
            foreach (KeyCode key in new[] { KeyCode.Escape, KeyCode.Backspace })
            {
                Click("Utilities"); Click("Choose shortcut key");
                Frame();
                // The key event is set between two frames and then cleared, so only one GUI pass
                // sees the key press.
                Event.current = new Event { type = EventType.KeyDown, keyCode = key };
                Frame();
                Event.current = null;
                Assert.Null(Find.WindowStack.WindowOfType<Dialog_SetShortcutKey>());
                Assert.Equal(key == KeyCode.Escape ? KeyCode.RightShift : KeyCode.None, Settings.SettingsHotkey);
            }

            Find.WindowStack.WindowOfType<Dialog_ModSettings>().Close();
            // The hotkey is now None, so holding RightShift during the game's GUI pass opens no
            // window.
            Input.Hold(KeyCode.RightShift);
            Current.Game.OnGUI();
            Assert.Empty(Find.WindowStack.Windows);
        }

        [Fact]
        public void SettingsLoadReadsLegacySizeMigratesShiftAndClamps()
        {
            string path = Path.GetTempFileName();
            // The file has the legacy single mapSize key, a LeftShift hotkey and a negative zone
            // border.
            File.WriteAllText(path, $"<root><mapSize>300</mapSize><settingsHotkey>{(int)KeyCode.LeftShift}</settingsHotkey><zoneBorderCells>-4</zoneBorderCells></root>");
            var settings = new DynamicMapSizeSettings();
            Scribe.LoadFromFile(path, settings);
            // mapSize 300 fills both width and height, the zone border -4 clamps to 0, and the
            // loaded LeftShift becomes RightShift.
            Assert.Equal((300, 300, 0), (settings.MapWidth, settings.MapHeight, settings.ZoneBorderCells));
            Assert.Equal(KeyCode.RightShift, settings.SettingsHotkey);

            // A LeftShift that this code saved itself loads back as LeftShift, so the change to
            // RightShift applies only to the earlier file form.
            settings.SettingsHotkey = KeyCode.LeftShift;
            Scribe.SaveToFile(path, settings);
            Scribe.LoadFromFile(path, settings = new DynamicMapSizeSettings());
            Assert.Equal(KeyCode.LeftShift, settings.SettingsHotkey);
        }

        [Fact]
        public void ShuttleUsesWholeTinyMapAndLeavesOrbitAlone()
        {
            Start();
            var pawn = new Pawn { Name = "Pilot" };
            // On a 10x10 map the pawn lands on the corner cell (9, 0, 0) it was sent to, so no
            // edge margin moves it inward.
            TransportersArrivalActionUtility.DropShuttle(new List<Pawn> { pawn }, NewMap(10, 10), new IntVec3(9, 0, 0));
            Assert.Equal(new IntVec3(9, 0, 0), pawn.Position);

            // A map whose parent def is OrbitalPlatform also keeps the drop at (1, 0, 1), next to
            // the edge.
            var orbit = new MapParent { def = new WorldObjectDef { defName = "OrbitalPlatform", label = "orbital platform" } };
            Map orbitMap = MapGenerator.GenerateMap(new IntVec3(250, 1, 250), orbit, null);
            TransportersArrivalActionUtility.DropShuttle(new List<Pawn> { pawn }, orbitMap, new IntVec3(1, 0, 1));
            Assert.Equal(new IntVec3(1, 0, 1), pawn.Position);
        }

        [Fact]
        public void RerollsBlockedBySafetyReport()
        {
            Start();
            // With no map loaded, resize fails with the no-map reason.
            Assert.False(CurrentMapResizeUtility.TryResizeCurrentMap(300, 300, out string reason));
            Assert.Equal("no active map is loaded.", reason);

            Map first = NewMap();
            NewMap();
            // With two maps open, resize is refused, the first map stays current and its size
            // stays 250x250.
            Assert.False(CurrentMapResizeUtility.TryResizeCurrentMap(300, 300, out reason));
            Assert.Equal("multiple maps are open. Keep only one map open first.", reason);
            Assert.Same(first, Find.CurrentMap);
            Assert.Equal("250x250", Size(first));

            // With a scenario page open, the reroll menu opens no message box and a "[message"
            // line is logged instead, and CanOpenWorldReroll reports that a reroll is in progress.
            Find.WindowStack.Add(new Page_SelectScenario());
            WorldRerollUtility.OpenWorldRerollMenu();
            Assert.Null(Find.WindowStack.WindowOfType<Dialog_MessageBox>());
            Assert.Contains(Lines, l => l.StartsWith("[message"));
            Assert.False(WorldRerollUtility.CanOpenWorldReroll(out reason));
            Assert.Equal("world reroll is already in progress.", reason);

            Current.ProgramState = ProgramState.Entry;
            // Outside a save, the first blocker in the current-map reroll report is the
            // not-in-a-save reason.
            Assert.Equal("not in an active save.", RerollSafetyDiagnostics.ForCurrentMapReroll().FirstBlocker);
        }

        [Fact]
        public void ResizeClampsSizeAndWarnsOnExtremeTier()
        {
            Start();
            NewMap();
            // 600x600 is past the 500x500 Heavy edge, so the warning summary names the Extreme
            // tier.
            Settings.MapWidth = 600; Settings.MapHeight = 600;
            Assert.Contains("Extreme", RerollSafetyDiagnostics.ForCurrentMapReroll().WarningSummary);
            // Resizing to 1200x10 succeeds, with each axis clamped into 30..1000, so the map
            // becomes 1000x30.
            Assert.True(CurrentMapResizeUtility.TryResizeCurrentMap(1200, 10, out _));
            Assert.Equal("1000x30", Size(Find.CurrentMap));
        }
    }
}
