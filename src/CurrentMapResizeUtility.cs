/*
 * Rebuilds the currently loaded map at a new size and carries the player's pawns across.
 * TryResizeCurrentMap checks the reroll diagnostics, clamps the size and writes it into the active
 * settings. It then despawns the pawns to keep, removes the map, generates a new one for the same
 * parent and respawns the pawns near the new center. Removal and generation go through reflection,
 * so whichever DeinitAndRemoveMap and GenerateMap overloads the game exposes can be used. On
 * failures after the settings change, the earlier values are restored and the pawns are respawned
 * onto whatever map remains, if any.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using System;
using System.Collections.Generic;
using System.Reflection;
using Verse;
using System.Linq;

namespace DynamicMapSize;

public static class CurrentMapResizeUtility
{
    /// <summary>
    /// Delegates entirely to the reroll diagnostics report; reason receives the report's first
    /// blocker.
    /// </summary>
    public static bool CanResizeCurrentMap(out string reason)
    {
        var report = RerollSafetyDiagnostics.ForCurrentMapReroll();
        reason = report.FirstBlocker;
        return report.CanProceed;
    }

    public static bool TryResizeCurrentMap(int width, int height, out string failureReason)
    {
        if (!CanResizeCurrentMap(out failureReason))
        {
            return false;
        }

        // Both sides are forced into 30..1000; e.g. a request of 1200x10 becomes 1000x30.
        width = Math.Max(DynamicMapSizeSettings.MinSizePerDimension, Math.Min(width, DynamicMapSizeSettings.MaxSizePerDimension));
        height = Math.Max(DynamicMapSizeSettings.MinSizePerDimension, Math.Min(height, DynamicMapSizeSettings.MaxSizePerDimension));

        var settings = DynamicMapSizeSettingsProvider.ActiveSettings;
        int previousWidth = 0;
        int previousHeight = 0;
        // The settings are snapshotted before they are overwritten, so each failure path can put
        // them back. While the map is rebuilt, settings hold the target size with
        // NextMapOnlyPending cleared.
        bool previousNextMapOnlyPending = false;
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

        var currentMap = Find.CurrentMap;
        // The parent and old size are captured before removal. The parent is reused to generate
        // the new map, and the old size is the fallback if the new size cannot be generated.
        var parent = currentMap.Parent;
        var currentSize = currentMap.Size;

        // Spawned pawns passing ShouldRespawnPawn, with duplicates removed; a null mapPawns yields
        // an empty list and the rest of the method runs unchanged.
        var pawnsToRestore = currentMap.mapPawns?.AllPawnsSpawned
            ?.Where(ShouldRespawnPawn)
            .Distinct()
            .ToList() ?? new List<Pawn>();

        // Pawns are despawned rather than destroyed before the map goes away, so the same Pawn
        // objects are still available to spawn on the rebuilt map.
        foreach (var pawn in pawnsToRestore)
        {
            if (pawn != null && !pawn.Destroyed && pawn.Spawned && pawn.Map == currentMap)
            {
                pawn.DeSpawn();
            }
        }

        // If removal fails the old map is still in place, so the pawns go back onto it.
        if (!TryDeinitAndRemoveMap(currentMap, out failureReason))
        {
            RespawnPawns(currentMap, pawnsToRestore);
            RestoreSettingsOnFailure(settings, previousWidth, previousHeight, previousNextMapOnlyPending);
            return false;
        }

        var targetSize = new IntVec3(width, 1, height);
        // If the requested size fails, a second attempt at the old size tries to give the player a
        // map back; the method returns false either way.
        if (!TryGenerateMap(parent, targetSize, out var regeneratedMap, out var generationFailure))
        {
            // When both attempts fail, only the settings are restored, because there is no map to
            // respawn the pawns onto.
            if (!TryGenerateMap(parent, currentSize, out var recoveredMap, out var recoveryFailure))
            {
                RestoreSettingsOnFailure(settings, previousWidth, previousHeight, previousNextMapOnlyPending);
                failureReason = $"failed to generate resized map ({generationFailure}). Recovery also failed ({recoveryFailure}).";
                return false;
            }

            RespawnPawns(recoveredMap, pawnsToRestore);
            RestoreSettingsOnFailure(settings, previousWidth, previousHeight, previousNextMapOnlyPending);
            failureReason = $"failed to generate requested size ({generationFailure}); recovered original map size.";
            return false;
        }

        RespawnPawns(regeneratedMap, pawnsToRestore);
        Messages.Message(DynamicMapSizeText.CurrentMapRecreated(width, height), MessageTypeDefOf.PositiveEvent, false);

        // After success the new size stays in settings and NextMapOnlyPending returns to the value
        // it had before the rebuild.
        if (settings != null)
        {
            settings.MapWidth = width;
            settings.MapHeight = height;
            settings.NextMapOnlyPending = previousNextMapOnlyPending;
            settings.Clamp();
            DynamicMapSizeSettingsProvider.NotifyActiveSettingsChanged();
        }

        failureReason = null;
        return true;
    }

    /// <summary>
    /// Reverts width, height and the pending flag to the saved values, then notifies listeners. A
    /// null settings object means nothing was changed, so it is ignored.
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
        DynamicMapSizeSettingsProvider.NotifyActiveSettingsChanged();
    }

    /// <summary>
    /// Only pawns that are alive and not destroyed qualify. Of those, it keeps player-controlled
    /// colonists, colony slaves and prisoners, and any pawn of the player faction.
    /// </summary>
    private static bool ShouldRespawnPawn(Pawn pawn)
    {
        if (pawn == null || pawn.Destroyed || pawn.Dead)
        {
            return false;
        }

        return pawn.IsColonistPlayerControlled
            || pawn.IsSlaveOfColony
            || pawn.IsPrisonerOfColony
            || pawn.Faction == Faction.OfPlayer;
    }

    private static void RespawnPawns(Map map, List<Pawn> pawns)
    {
        if (map == null || pawns == null || pawns.Count == 0)
        {
            return;
        }

        foreach (var pawn in pawns)
        {
            // Pawns that are already spawned are skipped, so a pawn is never spawned twice from
            // the list.
            if (pawn == null || pawn.Destroyed || pawn.Dead || pawn.Spawned)
            {
                continue;
            }

            // Looks for a walkable cell within 12 cells of the map center. If the result is
            // invalid or out of bounds, the center itself is used.
            var spawnCell = CellFinder.RandomClosewalkCellNear(map.Center, map, 12);
            if (!spawnCell.IsValid || !spawnCell.InBounds(map))
            {
                spawnCell = map.Center;
            }

            GenSpawn.Spawn(pawn, spawnCell, map, WipeMode.Vanish);
        }
    }

    private static bool TryDeinitAndRemoveMap(Map map, out string failureReason)
    {
        var game = Current.Game;
        if (game == null || map == null)
        {
            failureReason = "game or map state is invalid.";
            return false;
        }

        // The two-argument overload is preferred and called with true; the one-argument form is
        // the fallback. If neither exists, the method falls through to the not-found failure
        // below.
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
            // Method.Invoke wraps the thrown exception, so the inner message is reported when one
            // is present.
            failureReason = "failed to remove current map: " + (ex.InnerException?.Message ?? ex.Message);
            return false;
        }

        failureReason = "game API for removing the current map was not found.";
        return false;
    }

    private static bool TryGenerateMap(MapParent parent, IntVec3 size, out Map generatedMap, out string failureReason)
    {
        generatedMap = null;
        failureReason = "no suitable MapGenerator.GenerateMap method was found.";
        if (parent == null)
        {
            failureReason = "map parent is null.";
            return false;
        }

        // Candidates are the declared GenerateMap methods that return a Map and take both an
        // IntVec3 and a MapParent-compatible parameter. They are tried from the fewest parameters
        // up, and the first non-null result wins.
        var candidateMethods = AccessTools.GetDeclaredMethods(typeof(MapGenerator))
            .Where(m => m.Name == "GenerateMap")
            .Where(m => typeof(Map).IsAssignableFrom(m.ReturnType))
            .Where(m =>
            {
                var parameters = m.GetParameters();
                bool hasIntVec3 = parameters.Any(p => p.ParameterType == typeof(IntVec3));
                bool hasMapParent = parameters.Any(p => typeof(MapParent).IsAssignableFrom(p.ParameterType));
                return hasIntVec3 && hasMapParent;
            })
            .OrderBy(m => m.GetParameters().Length);

        foreach (var method in candidateMethods)
        {
            try
            {
                var args = BuildGenerateMapArgs(method, size, parent);
                var result = method.Invoke(null, args) as Map;
                if (result != null)
                {
                    generatedMap = result;
                    failureReason = null;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A candidate that throws only records its message and the loop moves on, so the
                // caller sees the last failure if no candidate succeeds.
                failureReason = ex.InnerException?.Message ?? ex.Message;
            }
        }

        return false;
    }

    /// <summary>
    /// Fills each parameter by its type: the size, the parent, then the parent's generator def and
    /// extra gen steps, and null for an Action&lt;Map&gt; callback. Any other parameter gets its
    /// declared default, else default(T) for value types or null for references.
    /// </summary>
    private static object[] BuildGenerateMapArgs(MethodInfo method, IntVec3 size, MapParent parent)
    {
        var parameters = method.GetParameters();
        object[] args = new object[parameters.Length];

        for (int i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];
            var type = p.ParameterType;

            if (type == typeof(IntVec3))
            {
                args[i] = size;
                continue;
            }

            if (typeof(MapParent).IsAssignableFrom(type))
            {
                args[i] = parent;
                continue;
            }

            if (type == typeof(MapGeneratorDef))
            {
                args[i] = parent.MapGeneratorDef;
                continue;
            }

            if (typeof(IEnumerable<GenStepWithParams>).IsAssignableFrom(type))
            {
                args[i] = parent.ExtraGenStepDefs;
                continue;
            }

            if (type == typeof(Action<Map>))
            {
                args[i] = null;
                continue;
            }

            // Defaults are checked only after the known types, so a known-type parameter with a
            // default still gets the value chosen above.
            if (p.HasDefaultValue)
            {
                args[i] = p.DefaultValue;
                continue;
            }

            if (type.IsValueType)
            {
                args[i] = Activator.CreateInstance(type);
            }
            else
            {
                args[i] = null;
            }
        }

        return args;
    }
}
