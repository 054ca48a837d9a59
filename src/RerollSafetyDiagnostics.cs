/*
 * Judges whether a current-map or world reroll may run now. Blockers stop the tool and the first
 * one is shown as the reason; warnings let it run but are listed and, for the current map, need a
 * confirmation first. Everything is read from the running game's state.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace DynamicMapSize
{
    public sealed class RerollSafetyReport
    {
        private readonly List<string> blockers = new List<string>();
        private readonly List<string> warnings = new List<string>();

        public bool CanProceed => blockers.Count == 0;

        /// <summary>Null when nothing blocks.</summary>
        public string FirstBlocker => blockers.FirstOrDefault();

        public bool HasWarnings => warnings.Count > 0;

        public string WarningSummary => string.Join("; ", warnings);

        internal void AddBlocker(string reason) => blockers.Add(reason);

        internal void AddWarning(string warning) => warnings.Add(warning);

        /// <summary>The caller's warning text, followed by the safety warnings when there are any.</summary>
        public string BuildConfirmationText(string prefix)
        {
            return HasWarnings ? prefix + "\n\n" + DynamicMapSizeText.RerollWarnings(WarningSummary) : prefix;
        }
    }

    public static class RerollSafetyDiagnostics
    {
        /// <summary>
        /// Blocks unless a save is in play with one ground map that has a world parent to
        /// regenerate from. Warns when the colony's pawns will be moved and when the target size
        /// is in the Extreme tier.
        /// </summary>
        public static RerollSafetyReport ForCurrentMapReroll()
        {
            var report = new RerollSafetyReport();
            Map map = Find.CurrentMap;

            if (Current.ProgramState != ProgramState.Playing || Current.Game == null)
            {
                report.AddBlocker("not in an active save.");
            }
            else if (map == null)
            {
                report.AddBlocker("no active map is loaded.");
            }
            else if (OdysseyOrbitUtility.IsOrbitOrSpaceMap(map))
            {
                report.AddBlocker("current map is in Odyssey orbit/space.");
            }
            else if (map.Parent == null)
            {
                report.AddBlocker("current map has no valid world parent.");
            }
            else if (Current.Game.Maps.Count > 1)
            {
                report.AddBlocker("multiple maps are open. Keep only one map open first.");
            }

            if (!report.CanProceed)
            {
                return report;
            }

            int colonyPawns = map.mapPawns?.AllPawnsSpawned?.Count(p => p != null && !p.Dead && p.Faction == Faction.OfPlayer) ?? 0;
            if (colonyPawns > 0)
            {
                report.AddWarning($"{colonyPawns} colony pawns will be moved to the new map's center");
            }

            DynamicMapSizeSettings settings = DynamicMapSizeSettingsProvider.ActiveSettings;
            if (settings != null &&
                DynamicMapSizePresetUtility.GetPerformanceTier(settings.MapWidth, settings.MapHeight) == DynamicMapSizePerformanceTier.Extreme)
            {
                report.AddWarning($"target size {settings.MapWidth}x{settings.MapHeight} is in the Extreme performance tier");
            }

            return report;
        }

        /// <summary>
        /// Blocks while the new-game flow is already open or when no save is in play. Warns that
        /// the loaded maps will be discarded.
        /// </summary>
        public static RerollSafetyReport ForWorldReroll()
        {
            var report = new RerollSafetyReport();

            if (Find.WindowStack?.WindowOfType<Page_SelectScenario>() != null)
            {
                report.AddBlocker("world reroll is already in progress.");
                return report;
            }

            if (Current.ProgramState != ProgramState.Playing || Current.Game == null)
            {
                report.AddBlocker("not in an active save.");
                return report;
            }

            if (Current.Game.Maps.Count > 0)
            {
                report.AddWarning($"{Current.Game.Maps.Count} loaded maps and this colony will be discarded");
            }

            return report;
        }
    }
}
