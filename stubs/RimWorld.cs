// Stand-in for the game's RimWorld and RimWorld.Planet API (not the game): only the members the
// mod calls, plus the few a host needs to settle, drop a shuttle and leave for a new game. Methods
// the mod patches are kept from inlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;

namespace RimWorld
{
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef RejectInput = new MessageTypeDef { defName = "RejectInput" };
        public static MessageTypeDef PositiveEvent = new MessageTypeDef { defName = "PositiveEvent" };
    }

    public class Faction
    {
        public static Faction OfPlayer { get; } = new Faction();
    }

    public class GenStep_Settlement
    {
        /// <summary>A settlement may be placed only inside the map contracted by 12 cells.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanScatterAt(IntVec3 c, Map map) => GenGrid.BoundsRect(map, 12).Contains(c);
    }

    /// <summary>The first page of the game's new-game flow.</summary>
    public class Page_SelectScenario : Window
    {
        public override void DoWindowContents(Rect inRect) => Widgets.Label(inRect, "Select scenario");
    }

    public static class GenScene
    {
        /// <summary>Leaves the running game: it is dropped and every window closes.</summary>
        public static void GoToMainMenu()
        {
            Current.Game = null;
            Current.ProgramState = ProgramState.Entry;
            Find.WindowStack.Clear();
            StandInHost.Print("[host] main menu");
        }
    }
}

namespace RimWorld.Planet
{
    public class WorldObjectDef : Def
    {
        public MapGeneratorDef mapGenerator;
    }

    public class WorldObject
    {
        public WorldObjectDef def;
        public int Tile;
        public virtual string Label => def?.label;
    }

    public class MapParent : WorldObject
    {
        public virtual MapGeneratorDef MapGeneratorDef => def?.mapGenerator;
        public virtual IEnumerable<GenStepWithParams> ExtraGenStepDefs => Enumerable.Empty<GenStepWithParams>();
    }

    public class Settlement : MapParent { }

    public class Caravan : WorldObject
    {
        public List<Pawn> pawns = new List<Pawn>();
    }

    public class WorldSelector
    {
        public WorldObject SingleSelectedObject { get; set; }
    }

    public class WorldInterface
    {
        public WorldSelector selector = new WorldSelector();
    }

    public static class SettleInEmptyTileUtility
    {
        /// <summary>The command founds a settlement on the caravan's tile, makes its map at the world's map size and moves the caravan onto it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Command SettleCommand(Caravan caravan)
        {
            return new Command_Action
            {
                action = () =>
                {
                    Settlement settlement = new Settlement
                    {
                        Tile = caravan.Tile,
                        def = new WorldObjectDef { defName = "Settlement", label = "settlement" }
                    };
                    Map map = MapGenerator.GenerateMap(Current.Game.InitialMapSize, settlement, settlement.MapGeneratorDef);
                    foreach (Pawn pawn in caravan.pawns)
                    {
                        GenSpawn.Spawn(pawn, CellFinder.RandomClosewalkCellNear(map.Center, map, 5), map);
                    }

                    caravan.pawns.Clear();
                    Current.Game.CurrentMap = map;
                }
            };
        }
    }

    public static class TransportersArrivalActionUtility
    {
        /// <summary>Lands the shuttle at the cell and puts its passengers there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DropShuttle(List<Pawn> pawns, Map map, IntVec3 cell, Faction faction = null)
        {
            foreach (Pawn pawn in pawns)
            {
                GenSpawn.Spawn(pawn, cell, map);
            }

            StandInHost.Print($"[host] shuttle landed at {cell}");
        }
    }
}
