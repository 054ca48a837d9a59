// Example host: does the game's part with the stand-in host in stubs/ and runs each job of the mod
// once. Usage: dotnet run --project example -- <width> <height>
using System;
using System.Collections.Generic;
using System.IO;
using DynamicMapSize;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

// Runs the mod once through each of its jobs in a fixed script and prints what each step leaves
// behind. Click only queues a label and an optional value with StandInHost.Enqueue, and Frame
// draws the whole window stack once, so every group of clicks is followed by a Frame. All steps
// share Current.Game, the window stack and DynamicMapSizeMod.Settings, so later steps see what
// earlier ones chose. The world reroll opened in step 7 is confirmed last, because confirming it
// drops the running game.
int.TryParse(args.Length > 0 ? args[0] : null, out int width);
// A missing or non-numeric argument makes TryParse fail and leave 0; for example, running with 300
// 200 gives width 300 and height 200, and running with no arguments gives 0 for both.
int.TryParse(args.Length > 1 ? args[1] : null, out int height);
void Step(string title) => Console.WriteLine($"\n--- {title} ---");
void Frame() => Find.WindowStack.WindowStackOnGUI();
void Click(string label, string value = null) => StandInHost.Enqueue(label, value);
DynamicMapSizeSettings Settings() => DynamicMapSizeMod.Settings;

Step("1. Load the mod and start a game");
LoadedModManager.RunningModsListForReading.Add(new ModContentPack("host.odyssey"));
var mod = new DynamicMapSizeMod(new ModContentPack("selretor.dynamicmapsize"));
Current.Game = new Game();
Current.ProgramState = ProgramState.Playing;
Console.WriteLine($"{mod.SettingsCategory()} loaded; game components: {Current.Game.components.Count}");

Step($"2. Settings window: every tab, a preset, size {width}x{height}, one-time override, borders, overlay");
Find.WindowStack.Add(new Dialog_ModSettings(mod));
Frame();
Click("Map Size"); Click("Large"); Click("Width", width.ToString()); Click("Height", height.ToString()); Click("Arm one-time override");
Frame();
Click("Playable Area"); Click("Override playable", "true"); Click("Buildable border cells", "20");
Click("Zone border cells", "8"); Click("Settlement border cells", "15"); Click("Show persistent boundary overlay", "true");
Click("Buildable overlay color");
Frame();
Click("Reroll Tools");
Frame();
Click("Utilities");
Frame();
Console.WriteLine($"Chosen size {Settings().MapWidth}x{Settings().MapHeight}, one-time override armed: {Settings().NextMapOnlyPending}");
Find.WindowStack.WindowOfType<Dialog_ModSettings>().Close();

Step("3. Hotkey opens the settings; choose a new shortcut");
Input.Hold(Settings().SettingsHotkey);
Current.Game.OnGUI();
// Releases RightShift by name, which matches the key held above only while the hotkey is still the
// default from DynamicMapSizeConstants.
Input.Release(KeyCode.RightShift);
Click("Utilities"); Click("Choose shortcut key");
Frame();
// Event.current is a static field, so the next frame sees this F8 press, and it must be cleared
// afterwards or every later frame would read the same press again.
Event.current = new Event { type = EventType.KeyDown, keyCode = KeyCode.F8 };
Frame();
Event.current = null;
Console.WriteLine("Shortcut: " + DynamicMapSizeMod.FormatHotkey(Settings().SettingsHotkey));
Find.WindowStack.WindowOfType<Dialog_ModSettings>().Close();

Step("4. Settle: the size prompt opens; confirm it");
var caravan = new Caravan { Tile = 7, def = new WorldObjectDef { defName = "Caravan", label = "caravan" } };
caravan.pawns.Add(new Pawn { Name = "Ada", Faction = Faction.OfPlayer });
caravan.pawns.Add(new Pawn { Name = "Bo", Faction = Faction.OfPlayer });
((Command_Action)SettleInEmptyTileUtility.SettleCommand(caravan)).action();
// With the settle patch in place, the action above only opens Dialog_NextMapSizePrompt; this
// confirmation runs the kept original action, which generates the map and spawns Ada and Bo.
Click("Apply and continue");
Frame();

Step("5. Map size override");
Map map = Find.CurrentMap;
Console.WriteLine($"Settled map: {map.Size.x}x{map.Size.z}; one-time override consumed: {!Settings().NextMapOnlyPending}");
Map second = MapGenerator.GenerateMap(Current.Game.InitialMapSize, new MapParent(), null);
Console.WriteLine($"Next map: {second.Size.x}x{second.Size.z}");
// Removing the extra map matters because ForCurrentMapReroll blocks while more than one map is
// open, so step 6 would stop at that blocker.
Current.Game.DeinitAndRemoveMap(second, false);

Step($"6. Reroll the current map at {height}x{width}");
DynamicMapSizeMod.OpenSettingsWindow();
Click("Reroll Tools"); Click("Open current map reroll");
Frame();
// The confirmation is needed because Ada and Bo are spawned player pawns, which
// ForCurrentMapReroll turns into a warning that 2 colony pawns will be moved.
Click("Confirm");
Frame();
// Width and height are swapped here, so running with 300 200 rerolls the current map at 200x300.
Click("Width", height.ToString()); Click("Height", width.ToString()); Click("Reroll current map");
Frame();
Console.WriteLine($"Current map now {Find.CurrentMap.Size.x}x{Find.CurrentMap.Size.z} with {Find.CurrentMap.mapPawns.AllPawnsSpawned.Count} pawns");

Step("7. World reroll: check and open (go back for now)");
Console.WriteLine($"World reroll available: {WorldRerollUtility.CanOpenWorldReroll(out string reason)} {reason}");
Click("Open world reroll");
Frame();
Click("Go back");
Frame();

Step("8. Export the settings, change a value, import them back");
Click("Utilities"); Click("Export active settings");
Frame();
Click("Copy export text");
Frame();
Console.WriteLine(GUIUtility.systemCopyBuffer);
// The width is changed after the text was copied, so applying the import puts back the exported
// width, and the next print shows it is no longer 123.
Settings().MapWidth = 123;
Click("Paste clipboard");
Frame();
Click("Apply import");
Frame();
Console.WriteLine($"Width after import: {Settings().MapWidth}");
Find.WindowStack.WindowOfType<Dialog_ModSettings>().Close();

Step("9. Per-save settings saved and loaded with the game");
var component = Current.Game.GetComponent<DynamicMapSizeGameComponent>();
component.GetOrCreatePerSaveSettings(Settings()).MapWidth = 444;
string savePath = Path.GetTempFileName();
Scribe.SaveToFile(savePath, component);
var loaded = new Game().GetComponent<DynamicMapSizeGameComponent>();
Scribe.LoadFromFile(savePath, loaded);
Console.WriteLine($"Loaded per-save width: {loaded.GetOrCreatePerSaveSettings(Settings()).MapWidth}");

Step("10. Boundary overlay");
Current.Game.Update();

Step("11. Playable-area rules");
map = Find.CurrentMap;
// The x values fall below 8, between 8 and 15, between 15 and 20, and at 20, which are the zone,
// settlement and buildable borders set in step 2.
foreach (var cell in new[] { new IntVec3(4, 0, 100), new IntVec3(10, 0, 100), new IntVec3(19, 0, 100), new IntVec3(20, 0, 100) })
{
    Console.WriteLine($"{cell}: no-build {cell.InNoBuildEdgeArea(map)}, no-zone {cell.InNoZoneEdgeArea(map)}, settlement allowed {new GenStep_Settlement().CanScatterAt(cell, map)}");
}
GenDraw.DrawNoBuildEdgeLines();

Step("12. Shuttle drop at (2, 0, 2)");
var passenger = new Pawn { Name = "Trader" };
TransportersArrivalActionUtility.DropShuttle(new List<Pawn> { passenger }, map, new IntVec3(2, 0, 2));
Console.WriteLine($"{passenger} landed at {passenger.Position}");

Step("13. Orbit: the override stands aside");
DynamicMapSizeMod.OpenSettingsWindow();
// The override is rearmed because step 5 used it up, so the orbit map below can show whether it is
// left armed.
Click("Map Size"); Click("Arm one-time override");
Frame();
Find.WindowStack.WindowOfType<Dialog_ModSettings>().Close();
var orbit = new MapParent { def = new WorldObjectDef { defName = "OrbitalPlatform", label = "orbital platform" } };
Map orbitMap = MapGenerator.GenerateMap(Current.Game.InitialMapSize, orbit, null);
Console.WriteLine($"Orbit map: {orbitMap.Size.x}x{orbitMap.Size.z}; one-time override still armed: {Settings().NextMapOnlyPending}");

Step("7 (end). Confirm the world reroll");
Current.Game.DeinitAndRemoveMap(orbitMap, false);
DynamicMapSizeMod.OpenSettingsWindow();
Click("Reroll Tools"); Click("Open world reroll");
Frame();
Click("Confirm");
Frame();
// Confirming runs GenScene.GoToMainMenu, which sets Current.Game to null before
// Page_SelectScenario is added, so a working flow prints True and then False.
Console.WriteLine($"New colony flow open: {Find.WindowStack.WindowOfType<Page_SelectScenario>() != null}; game running: {Current.Game != null}");
