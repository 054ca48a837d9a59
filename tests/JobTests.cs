// One test per job in SCOPE.md, each run from the mod's constructor on the stand-in host.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Xunit;
using static DynamicMapSize.Tests.Host;

namespace DynamicMapSize.Tests
{
    public class JobTests
    {
        [Fact]
        public void ModLoadPatchesMapGenerationOnce()
        {
            Start();
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(MapGenerator), nameof(MapGenerator.GenerateMap)));
            // Start runs in every test but builds the mod once per run, so a single prefix shows
            // the patches were applied only once.
            Assert.Single(patches.Prefixes);
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(GenGrid), nameof(GenGrid.InNoBuildEdgeArea))));
        }

        [Fact]
        public void SettingsWindowPresetAndSizeEntry()
        {
            DynamicMapSizeMod mod = Start();
            Find.WindowStack.Add(new Dialog_ModSettings(mod));
            // Each control drawn in the frame takes the first queued entry whose text begins its
            // label, so both clicks are used in one frame. The Wide preset gives 500 by 300.
            Click("Map Size"); Click("Wide");
            Frame();
            Assert.Equal((500, 300), (Settings.MapWidth, Settings.MapHeight));
            Click("Height", "420"); Click("Arm one-time override");
            Frame();
            Assert.Equal(420, Settings.MapHeight);
            Assert.True(Settings.NextMapOnlyPending);
            foreach (string tab in new[] { "Playable Area", "Reroll Tools", "Utilities", "Overview" }) { Click(tab); Frame(); }
            // An empty queue shows every tab button was drawn enabled and clicked, since a
            // disabled or undrawn control leaves its entry waiting.
            Assert.Equal(0, StandInHost.PendingInput);
        }

        [Fact]
        public void HotkeyOpensSettingsOnceAndShortcutDialogSetsKey()
        {
            Start();
            // Paused: the host runs GUI passes but no ticks.
            Input.Hold(KeyCode.RightShift);
            // Two GUI passes with the key still held open only one settings window, so a held key
            // does not open it again.
            Current.Game.OnGUI();
            Current.Game.OnGUI();
            Assert.Single(Find.WindowStack.Windows.OfType<Dialog_ModSettings>());
            // A fresh install saving LeftShift keeps it.
            Click("Utilities"); Click("Choose shortcut key");
            Frame();
            Event.current = new Event { type = EventType.KeyDown, keyCode = KeyCode.LeftShift };
            Frame();
            Assert.Equal(KeyCode.LeftShift, Settings.SettingsHotkey);
            // The key is read back from the file the mod wrote, at the path Mod builds from the
            // package id and the mod's type name. This shows it was saved, not only set in memory.
            var saved = new DynamicMapSizeSettings();
            Scribe.LoadFromFile(Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_selretor.dynamicmapsize_DynamicMapSizeMod.xml"), saved);
            Assert.Equal(KeyCode.LeftShift, saved.SettingsHotkey);

            Click("Choose shortcut key");
            Frame();
            Event.current = new Event { type = EventType.KeyDown, keyCode = KeyCode.F8 };
            Frame();
            Assert.Equal(KeyCode.F8, Settings.SettingsHotkey);
        }

        [Fact]
        public void SettlePromptRunsTheSettleActionOnceOnConfirm()
        {
            Start();
            var caravan = new Caravan { Tile = 3, def = new WorldObjectDef { defName = "Caravan", label = "caravan" } };
            ((Command_Action)SettleInEmptyTileUtility.SettleCommand(caravan)).action();
            Assert.NotNull(Find.WindowStack.WindowOfType<Dialog_NextMapSizePrompt>());
            Assert.Empty(Current.Game.Maps);
            Click("Apply and continue");
            Frame();
            Frame();
            Assert.Single(Current.Game.Maps);
        }

        [Fact]
        public void MapSizeOverrideAppliesOnceThenConsumes()
        {
            Start();
            Settings.MapWidth = 300; Settings.MapHeight = 200; Settings.NextMapOnlyPending = true;
            // With the override armed, the first map takes the set 300 by 200 and clears the flag.
            // The next map falls back to the game's initial 250 by 250.
            Assert.Equal("300x200", Size(NewMap()));
            Assert.False(Settings.NextMapOnlyPending);
            Assert.Equal("250x250", Size(NewMap()));
        }

        [Fact]
        public void CurrentMapRerollThroughPrompt()
        {
            Start();
            NewMap();
            DynamicMapSizeMod.OpenSettingsWindow();
            Click("Reroll Tools"); Click("Open current map reroll");
            Frame();
            // The assertions show the new 320 by 280 map replaced the old one, not one added
            // beside it.
            Click("Width", "320"); Click("Height", "280"); Click("Reroll current map");
            Frame();
            Assert.Equal("320x280", Size(Find.CurrentMap));
            Assert.Single(Current.Game.Maps);
        }

        [Fact]
        public void WorldRerollOpensNewColonyFlow()
        {
            Start();
            NewMap();
            Assert.True(WorldRerollUtility.CanOpenWorldReroll(out _));
            WorldRerollUtility.OpenWorldRerollMenu();
            Click("Confirm");
            Frame();
            // Confirming leaves no game running and opens scenario selection, where a new colony
            // starts.
            Assert.Null(Current.Game);
            Assert.NotNull(Find.WindowStack.WindowOfType<Page_SelectScenario>());
        }

        [Fact]
        public void ExportImportRoundTripsThroughClipboard()
        {
            Start();
            Settings.MapWidth = 480;
            DynamicMapSizeMod.OpenSettingsWindow();
            Click("Utilities"); Click("Export active settings");
            Frame();
            Click("Copy export text");
            Frame();
            // Setting the width to 123 after the export makes the import visible, because the
            // pasted text restores 480.
            Settings.MapWidth = 123;
            Click("Paste clipboard"); Click("Apply import");
            Frame();
            Frame();
            Assert.Equal(480, Settings.MapWidth);
        }

        [Fact]
        public void PerSaveSettingsSaveAndLoadWithTheGame()
        {
            Start();
            Settings.UsePerSaveSettings = true;
            var component = Current.Game.GetComponent<DynamicMapSizeGameComponent>();
            DynamicMapSizeSettingsProvider.ActiveSettings.MapWidth = 444;
            // With per-save settings on, writes through ActiveSettings go to the game's own
            // settings and leave the global width at 250.
            Assert.Equal(250, Settings.MapWidth);
            string path = Path.GetTempFileName();
            Scribe.SaveToFile(path, component);
            Current.Game = new Game();
            Scribe.LoadFromFile(path, Current.Game.GetComponent<DynamicMapSizeGameComponent>());
            // The global width is changed after loading, so the 444 read back can only come from
            // the saved game component.
            Settings.MapWidth = 300;
            Assert.Equal(444, DynamicMapSizeSettingsProvider.ActiveSettings.MapWidth);
        }

        [Fact]
        public void OverlayDrawsThreeBordersOnUpdate()
        {
            Start();
            NewMap();
            Settings.PersistentBoundaryOverlay = true;
            Current.Game.Update();
            // Twelve lines are three borders of four sides each. The half-cell coordinates 10.5
            // and 239.5 show these come from the mod's overlay, not from GenDraw's edge lines,
            // which use whole cells in white.
            Assert.Equal(12, Lines.Count(l => l.StartsWith("[draw] line")));
            Assert.Contains("[draw] line (10.5, 11.6, 10.5) -> (239.5, 11.6, 10.5) Cyan", Lines);
        }

        [Fact]
        public void PlayableAreaRulesUseConfiguredBorders()
        {
            Start();
            Map map = NewMap();
            Settings.OverridePlayableArea = true;
            Settings.BuildableBorderCells = 20; Settings.ZoneBorderCells = 8; Settings.SettlementBorderCells = 15;
            // Each border covers cells closer to the edge than its count. With 20 build cells, x
            // 19 is inside the no-build area and x 20 is not; the same holds for 7 and 8 with
            // zones and for 14 and 15 with settlements.
            Assert.True(new IntVec3(19, 0, 100).InNoBuildEdgeArea(map));
            Assert.False(new IntVec3(20, 0, 100).InNoBuildEdgeArea(map));
            Assert.True(new IntVec3(7, 0, 100).InNoZoneEdgeArea(map));
            Assert.False(new IntVec3(8, 0, 100).InNoZoneEdgeArea(map));
            Assert.False(new GenStep_Settlement().CanScatterAt(new IntVec3(14, 0, 100), map));
            Assert.True(new GenStep_Settlement().CanScatterAt(new IntVec3(15, 0, 100), map));
            GenDraw.DrawNoBuildEdgeLines();
            // The patched edge lines start at the configured 20 cells instead of the default 10.
            Assert.StartsWith("[draw] line (20.0,", Lines.Last(l => l.StartsWith("[draw]")));
        }

        [Fact]
        public void ShuttleDropIsClampedAwayFromTheEdge()
        {
            Start();
            Map map = NewMap();
            var pawn = new Pawn { Name = "Trader" };
            TransportersArrivalActionUtility.DropShuttle(new List<Pawn> { pawn }, map, new IntVec3(2, 0, 249));
            // The drop at (2, 249) lands at (6, 243), the nearest cell of the map shrunk by six
            // cells on every side. So x rises from 2 to 6, and z falls from 249 to 250 - 1 - 6.
            Assert.Equal(new IntVec3(6, 0, 243), pawn.Position);
        }

        [Fact]
        public void OrbitMapKeepsGameSizeAndOneShot()
        {
            Start();
            Settings.MapWidth = 300; Settings.NextMapOnlyPending = true;
            var orbit = new MapParent { def = new WorldObjectDef { defName = "OrbitalPlatform", label = "orbital platform" } };
            // An orbital platform map keeps the size it asked for and leaves the one-time override
            // armed.
            Assert.Equal("250x250", Size(MapGenerator.GenerateMap(new IntVec3(250, 1, 250), orbit, null)));
            Assert.True(Settings.NextMapOnlyPending);

            // While the orbit map is on screen, a ground map and a settle still get the override.
            Assert.Equal("300x250", Size(NewMap()));
            var caravan = new Caravan { Tile = 3, def = new WorldObjectDef { defName = "Caravan", label = "caravan" } };
            ((Command_Action)SettleInEmptyTileUtility.SettleCommand(caravan)).action();
            Click("Width", "400"); Click("Apply and continue");
            Frame();
            // The width typed into the prompt, 400, replaces the armed 300, while the height stays
            // at the default 250.
            Assert.Equal("400x250", Size(Current.Game.Maps.Last()));
        }
    }
}
