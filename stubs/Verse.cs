// Stand-in for the game's Verse API (not the game): only the members the mod calls, with plain
// working behaviour. Maps are sizes with pawns on them, settings are saved as XML, and edge checks
// are computed from the map's size. Methods the mod patches are kept from inlining.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    public class Def
    {
        public string defName;
        public string label;
        public override string ToString() => defName;
    }

    public class BiomeDef : Def { }
    public class MapGeneratorDef : Def { }
    public class MessageTypeDef : Def { }
    public class GenStepWithParams { }

    public enum ProgramState { Entry, MapInitializing, Playing }
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, PostLoadInit }
    public enum WipeMode { Vanish }
    public enum AltitudeLayer { Terrain = 0, MetaOverlays = 30 }
    public enum SimpleColor { White, Red, Green, Blue, Magenta, Yellow, Cyan, Orange }

    public static class Altitudes
    {
        public static float AltitudeFor(this AltitudeLayer layer) => (int)layer * 0.385f;
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string text) => string.IsNullOrEmpty(text);
    }

    public static class Log
    {
        public static void Message(string text) => StandInHost.Print(text);
        public static void Warning(string text) => StandInHost.Print("[warning] " + text);
        public static void Error(string text) => StandInHost.Print("[error] " + text);
    }

    public static class Messages
    {
        /// <summary>
        /// The game shows the text as an on-screen message of the given type and, when historical
        /// is true, keeps it in the message history. This stub only prints one line and ignores
        /// historical.
        /// </summary>
        public static void Message(string text, MessageTypeDef def, bool historical = true) =>
            StandInHost.Print($"[message {def?.defName}] {text}");
    }

    public static class Current
    {
        public static Game Game { get; set; }
        public static ProgramState ProgramState { get; set; } = ProgramState.Entry;
    }

    public static class Find
    {
        public static WindowStack WindowStack { get; } = new WindowStack();
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static WorldInterface WorldInterface => Current.Game?.WorldInterface;
        public static WorldSelector WorldSelector => WorldInterface?.selector;
    }

    public class ModContentPack
    {
        public ModContentPack(string packageId) { PackageIdPlayerFacing = packageId; }
        public string PackageIdPlayerFacing { get; }
    }

    public static class LoadedModManager
    {
        private static readonly List<Mod> runningModClasses = new List<Mod>();
        public static List<ModContentPack> RunningModsListForReading { get; } = new List<ModContentPack>();
        internal static IEnumerable<Mod> RunningMods => runningModClasses;

        internal static void Register(Mod mod)
        {
            runningModClasses.Add(mod);
            if (!RunningModsListForReading.Contains(mod.Content)) RunningModsListForReading.Add(mod.Content);
        }

        public static T GetMod<T>() where T : Mod => runningModClasses.OfType<T>().FirstOrDefault();
    }

    /// <summary>
    /// In the game this is the Config folder inside the user's save data folder, which lasts
    /// between runs. Here it is a temporary folder named after the process id, so settings written
    /// in one run are not found by the next.
    /// </summary>
    public static class GenFilePaths
    {
        /// <summary>Where mod settings are written; the host may point it elsewhere.</summary>
        public static string ConfigFolderPath { get; set; } =
            Path.Combine(Path.GetTempPath(), "StandInHost", System.Diagnostics.Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
    }

    public abstract class Mod
    {
        private ModSettings modSettings;

        protected Mod(ModContentPack content)
        {
            Content = content;
            LoadedModManager.Register(this);
        }

        public ModContentPack Content { get; }

        private string SettingsPath => Path.Combine(GenFilePaths.ConfigFolderPath, $"Mod_{Content?.PackageIdPlayerFacing}_{GetType().Name}.xml");

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T();
                if (File.Exists(SettingsPath)) Scribe.LoadFromFile(SettingsPath, modSettings);
            }

            return (T)modSettings;
        }

        public void WriteSettings()
        {
            if (modSettings == null) return;
            Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
            Scribe.SaveToFile(SettingsPath, modSettings);
        }

        public virtual string SettingsCategory() => string.Empty;
        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }

    public abstract class ModSettings : IExposable
    {
        public virtual void ExposeData() { }
    }

    /// <summary>Saves one exposable object as an XML file of plain values and loads it back.</summary>
    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XElement curNode;

        public static void SaveToFile(string path, IExposable obj)
        {
            curNode = new XElement("root");
            mode = LoadSaveMode.Saving;
            try { obj.ExposeData(); new XDocument(curNode).Save(path); }
            finally { mode = LoadSaveMode.Inactive; curNode = null; }
        }

        public static void LoadFromFile(string path, IExposable obj)
        {
            curNode = XDocument.Load(path).Root;
            try
            {
                mode = LoadSaveMode.LoadingVars;
                obj.ExposeData();
                mode = LoadSaveMode.PostLoadInit;
                obj.ExposeData();
            }
            finally { mode = LoadSaveMode.Inactive; curNode = null; }
        }
    }

    public static class Scribe_Values
    {
        /// <summary>
        /// Saving writes every value, even one equal to defaultValue, while the game leaves such
        /// values out of the file unless forced. On loading, both give defaultValue for a missing
        /// element, so the loaded result is the same.
        /// </summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default(T))
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.curNode.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement node = Scribe.curNode?.Element(label);
                value = node == null
                    ? defaultValue
                    : typeof(T).IsEnum
                        ? (T)Enum.Parse(typeof(T), node.Value)
                        : (T)Convert.ChangeType(node.Value, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentOnGUI() { }
        public virtual void GameComponentUpdate() { }
        public virtual void ExposeData() { }
    }

    public class Game
    {
        public List<GameComponent> components = new List<GameComponent>();
        public List<Map> Maps { get; } = new List<Map>();
        public Map CurrentMap { get; set; }
        public IntVec3 InitialMapSize = new IntVec3(250, 1, 250);
        public WorldInterface WorldInterface { get; } = new WorldInterface();

        /// <summary>Like the game, creates one of every GameComponent subclass the running mods hold.</summary>
        public Game()
        {
            foreach (Type type in LoadedModManager.RunningMods.Select(m => m.GetType().Assembly).Distinct().SelectMany(a => a.GetTypes()))
            {
                if (!type.IsAbstract && typeof(GameComponent).IsAssignableFrom(type))
                    components.Add((GameComponent)Activator.CreateInstance(type, this));
            }
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        public void DeinitAndRemoveMap(Map map, bool notifyPlayer)
        {
            Maps.Remove(map);
            map.mapPawns.AllPawnsSpawned.Clear();
            if (CurrentMap == map) CurrentMap = Maps.FirstOrDefault();
        }

        /// <summary>One GUI pass and one frame, as the host's loop calls them; both go on while paused.</summary>
        public void OnGUI() => components.ForEach(c => c.GameComponentOnGUI());
        public void Update() => components.ForEach(c => c.GameComponentUpdate());
    }

    public struct IntVec3
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct CellRect
    {
        public int minX, minZ, maxX, maxZ;
        public bool Contains(IntVec3 c) => c.x >= minX && c.x <= maxX && c.z >= minZ && c.z <= maxZ;
    }

    public class MapPawns
    {
        public List<Pawn> AllPawnsSpawned { get; } = new List<Pawn>();
    }

    public class Map
    {
        public IntVec3 Size { get; set; }
        public IntVec3 Center => new IntVec3(Size.x / 2, 0, Size.z / 2);
        public BiomeDef Biome { get; set; }
        public MapParent Parent { get; set; }
        public MapPawns mapPawns = new MapPawns();
        public override string ToString() => $"Map {Size.x}x{Size.z}";
    }

    public class Pawn
    {
        public string Name;
        public Faction Faction;
        public Map Map { get; private set; }
        public IntVec3 Position { get; internal set; }
        public bool Spawned => Map != null;
        public bool Destroyed { get; set; }
        public bool Dead { get; set; }
        public bool IsSlaveOfColony { get; set; }
        public bool IsPrisonerOfColony { get; set; }
        public bool IsColonistPlayerControlled => Spawned && !Dead && Faction == Faction.OfPlayer;

        internal void SpawnAt(Map map, IntVec3 cell)
        {
            Map = map;
            Position = cell;
            map.mapPawns.AllPawnsSpawned.Add(this);
        }

        public void DeSpawn()
        {
            Map?.mapPawns.AllPawnsSpawned.Remove(this);
            Map = null;
        }

        public override string ToString() => Name ?? "pawn";
    }

    public static class GenSpawn
    {
        public static Pawn Spawn(Pawn pawn, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish)
        {
            pawn.SpawnAt(map, loc);
            return pawn;
        }
    }

    public static class CellFinder
    {
        private static readonly System.Random random = new System.Random();

        /// <summary>Every cell of the stand-in map is walkable, so any in-bounds cell within the radius will do.</summary>
        public static IntVec3 RandomClosewalkCellNear(IntVec3 root, Map map, int radius)
        {
            int x = Mathf.Clamp(root.x + random.Next(-radius, radius + 1), 0, map.Size.x - 1);
            int z = Mathf.Clamp(root.z + random.Next(-radius, radius + 1), 0, map.Size.z - 1);
            return new IntVec3(x, 0, z);
        }
    }

    public static class MapGenerator
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Map GenerateMap(IntVec3 mapSize, MapParent parent, MapGeneratorDef mapGenerator,
            IEnumerable<GenStepWithParams> extraGenStepDefs = null, Action<Map> extraInitBeforeContentGen = null)
        {
            // mapGenerator and extraGenStepDefs are ignored, so the map has a size and a parent
            // but no terrain or things. In the game, the generator def's gen steps fill the map.
            Map map = new Map { Size = mapSize, Parent = parent };
            extraInitBeforeContentGen?.Invoke(map);
            Current.Game?.Maps.Add(map);
            if (Current.Game != null && Current.Game.CurrentMap == null) Current.Game.CurrentMap = map;
            StandInHost.Print($"[host] generated map {mapSize.x}x{mapSize.z} for {parent?.Label ?? "no parent"}");
            return map;
        }
    }

    public static class GenGrid
    {
        public static bool InBounds(this IntVec3 c, Map map) =>
            c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;

        public static bool CloseToEdge(this IntVec3 c, Map map, int edgeDist) =>
            c.x < edgeDist || c.z < edgeDist || c.x >= map.Size.x - edgeDist || c.z >= map.Size.z - edgeDist;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool InNoBuildEdgeArea(this IntVec3 c, Map map) => c.CloseToEdge(map, 10);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool InNoZoneEdgeArea(this IntVec3 c, Map map) => c.CloseToEdge(map, 5);

        /// <summary>The map's cells, contracted by the given number of cells on every side.</summary>
        public static CellRect BoundsRect(Map map, int contractedBy) => new CellRect
        {
            minX = contractedBy,
            minZ = contractedBy,
            maxX = map.Size.x - 1 - contractedBy,
            maxZ = map.Size.z - 1 - contractedBy
        };
    }

    /// <summary>A renderer stand-in: each drawn line is printed.</summary>
    public static class GenDraw
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawNoBuildEdgeLines() => DrawMapEdgeLines(10);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawNoZoneEdgeLines() => DrawMapEdgeLines(5);

        private static void DrawMapEdgeLines(int edgeDist)
        {
            Map map = Find.CurrentMap;
            if (map == null) return;
            float y = AltitudeLayer.MetaOverlays.AltitudeFor();
            Vector3 a = new Vector3(edgeDist, y, edgeDist);
            Vector3 b = new Vector3(map.Size.x - edgeDist, y, edgeDist);
            Vector3 c = new Vector3(map.Size.x - edgeDist, y, map.Size.z - edgeDist);
            Vector3 d = new Vector3(edgeDist, y, map.Size.z - edgeDist);
            DrawLineBetween(a, b, SimpleColor.White);
            DrawLineBetween(b, c, SimpleColor.White);
            DrawLineBetween(c, d, SimpleColor.White);
            DrawLineBetween(d, a, SimpleColor.White);
        }

        /// <summary>
        /// lineWidth, which sets the thickness of the drawn line in the game, is ignored here.
        /// </summary>
        public static void DrawLineBetween(Vector3 A, Vector3 B, SimpleColor color, float lineWidth = 0.2f) =>
            StandInHost.Print($"[draw] line {A} -> {B} {color}");
    }

    public abstract class Command { }

    public class Command_Action : Command
    {
        public Action action;
    }
}
