// Test helper: starts the mod once per run as the game does (settings, Harmony PatchAll on the
// stand-in host in stubs/), and gives each test a fresh game with default settings.
using System.Collections.Generic;
using System.Linq;
using DynamicMapSize;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DynamicMapSize.Tests
{
    internal static class Host
    {
        internal static readonly List<string> Lines = new List<string>();
        private static DynamicMapSizeMod mod;

        internal static DynamicMapSizeSettings Settings => DynamicMapSizeMod.Settings;

        internal static DynamicMapSizeMod Start()
        {
            // The mod is built only once per test run. Its constructor registers it with
            // LoadedModManager and applies the patches, so building it again would register and
            // patch a second time.
            if (mod == null)
            {
                StandInHost.Output = Lines.Add;
                LoadedModManager.RunningModsListForReading.Add(new ModContentPack("host.odyssey"));
                mod = new DynamicMapSizeMod(new ModContentPack("selretor.dynamicmapsize"));
            }

            foreach (Window window in Find.WindowStack.Windows.ToList()) Find.WindowStack.TryRemove(window);
            StandInHost.ClearInput();
            Event.current = null;
            Input.Release(KeyCode.RightShift);
            // Each test starts from default settings, copied into the instance the mod holds. Then
            // per-save settings are turned off and experimental tools are shown.
            Settings.CopyFrom(new DynamicMapSizeSettings());
            Settings.UsePerSaveSettings = false;
            Settings.ShowExperimentalTools = true;
            // The game must be created after the mod exists, because the Game constructor creates
            // components only from the assemblies of mods already registered.
            Current.Game = new Game();
            Current.ProgramState = ProgramState.Playing;
            // Output is cleared last, so lines printed during setup, such as closed windows, are
            // never seen by a test.
            Lines.Clear();
            return mod;
        }

        internal static Map NewMap(int width = 250, int height = 250) =>
            MapGenerator.GenerateMap(new IntVec3(width, 1, height), new MapParent(), null);

        internal static void Click(string label, string value = null) => StandInHost.Enqueue(label, value);

        internal static void Frame() => Find.WindowStack.WindowStackOnGUI();

        internal static string Size(Map map) => $"{map.Size.x}x{map.Size.z}";
    }
}
