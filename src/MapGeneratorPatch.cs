/*
 * Changes map generation and edge rules through Harmony patches. A prefix on each
 * MapGenerator.GenerateMap overload that takes an IntVec3 overwrites that size with the configured
 * width and height. It skips this when no settings are active, when the override is off, or when
 * OdysseyOrbitUtility sees an orbit or space context, and it consumes a pending one-time override
 * after a successful overwrite. OdysseyOrbitUtility checks for Odyssey by package id once, then
 * spots orbit through reflected members and "orbit" or "space" substrings in names and labels. A
 * DropShuttle prefix keeps ground drop cells six cells from the edge. Transpilers pass the
 * no-build and no-zone checks and their edge-line drawing, with literals 10 and 5, to
 * PatchInstructionUtility along with PlayableAreaUtility getters, and rewrite the settlement
 * scatter bounds call directly.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace DynamicMapSize
{
    /// <summary>
    /// With no target type on the attribute, Harmony calls TargetMethods and applies this same
    /// Prefix to every method it returns.
    /// </summary>
    [HarmonyPatch]
    public static class MapGeneratorPatch
    {
        /// <summary>
        /// Maps each patched overload to the positions of its IntVec3 parameters, so the parameter
        /// list is reflected over once per overload instead of on every generation; CacheLock
        /// guards it because Dictionary does not support concurrent writers.
        /// </summary>
        private static readonly Dictionary<System.Reflection.MethodBase, int[]> SizeArgumentIndexCache =
            new Dictionary<System.Reflection.MethodBase, int[]>();

        private static readonly object CacheLock = new object();

        /// <summary>
        /// GetDeclaredMethods sees only methods declared on MapGenerator itself, and the filters
        /// ensure every returned overload has at least one IntVec3 parameter.
        /// </summary>
        public static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Patch only MapGenerator.GenerateMap overloads that accept a concrete IntVec3 map-size argument.
            return AccessTools.GetDeclaredMethods(typeof(MapGenerator))
                .Where(m => m.Name == "GenerateMap")
                .Where(m => m.GetParameters().Any(p => p.ParameterType == typeof(IntVec3)));
        }

        /// <summary>
        /// Harmony passes the live argument array, so writing into __args changes what GenerateMap
        /// receives. Clamp runs before ShouldOverride is read, so the override decision and the
        /// width and height written below both see the state Clamp leaves.
        /// </summary>
        public static void Prefix(object[] __args, System.Reflection.MethodBase __originalMethod)
        {
            if (!(DynamicMapSizeSettingsProvider.ActiveSettings is DynamicMapSizeSettings settings))
            {
                return;
            }

            // Keep vanilla map generation while in orbit.
            if (OdysseyOrbitUtility.IsOrbitContextForArguments(__args))
            {
                return;
            }

            settings.Clamp();

            if (!settings.ShouldOverride || __args == null || __originalMethod == null)
            {
                return;
            }

            int[] sizeArgIndexes = GetSizeArgumentIndexes(__originalMethod);
            if (sizeArgIndexes.Length == 0)
            {
                return;
            }

            // Y is fixed at 1 because map sizes are one cell tall; settings of 275 by 300 produce
            // IntVec3(275, 1, 300), with x as width and z as height.
            var size = new IntVec3(settings.MapWidth, 1, settings.MapHeight);
            bool replacedAny = false;

            // Every IntVec3 parameter position receives the same size, not only the first, and an
            // index past the array length is skipped instead of throwing.
            for (int i = 0; i < sizeArgIndexes.Length; i++)
            {
                int idx = sizeArgIndexes[i];
                if (idx >= __args.Length)
                {
                    continue;
                }

                __args[idx] = size;
                replacedAny = true;
            }

            if (!replacedAny)
            {
                return;
            }

            // The one-time override is consumed only after at least one argument was actually
            // replaced, so any earlier return leaves it armed for the next generation;
            // NotifyActiveSettingsChanged is called after the change.
            if (settings.NextMapOnlyPending)
            {
                settings.ConsumeOneShot();
                DynamicMapSizeSettingsProvider.NotifyActiveSettingsChanged();
            }
        }

        /// <summary>
        /// Positions count declared parameters from zero, matching the __args layout. An overload
        /// with no IntVec3 caches an empty array, which Prefix treats as nothing to replace.
        /// </summary>
        private static int[] GetSizeArgumentIndexes(System.Reflection.MethodBase method)
        {
            lock (CacheLock)
            {
                if (SizeArgumentIndexCache.TryGetValue(method, out int[] cached))
                {
                    return cached;
                }

                int[] discovered = method.GetParameters()
                    .Select((parameter, index) => new { parameter, index })
                    .Where(item => item.parameter.ParameterType == typeof(IntVec3))
                    .Select(item => item.index)
                    .ToArray();

                SizeArgumentIndexCache[method] = discovered;
                return discovered;
            }
        }
    }

    public static class OdysseyOrbitUtility
    {
        /// <summary>
        /// Member names that IsOrbitOrSpaceObject follows on arguments that are neither maps nor
        /// world objects, to reach the map or world object they refer to.
        /// </summary>
        private static readonly string[] OrbitContextMemberNames =
        {
            "MapParent",
            "Parent",
            "WorldObject",
            "Destination",
            "Target"
        };

        /// <summary>
        /// Null until the first IsOdysseyActive call; after that the result, true or false, is
        /// reused for the rest of the process.
        /// </summary>
        private static bool? odysseyActiveCached;

        /// <summary>
        /// Odyssey counts as active when any running mod's player-facing package id contains
        /// "odyssey", ignoring case; a null mod list or null entries leave the result false, and
        /// that false is cached too.
        /// </summary>
        public static bool IsOdysseyActive()
        {
            if (odysseyActiveCached.HasValue)
            {
                return odysseyActiveCached.Value;
            }

            bool active = false;
            var runningMods = LoadedModManager.RunningModsListForReading;
            if (runningMods != null)
            {
                foreach (var mod in runningMods)
                {
                    string packageId = mod?.PackageIdPlayerFacing;
                    if (!packageId.NullOrEmpty() &&
                        packageId.IndexOf("odyssey", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        active = true;
                        break;
                    }
                }
            }

            odysseyActiveCached = active;
            return active;
        }

        /// <summary>
        /// Outside ProgramState.Playing the answer is false. Otherwise two sources are checked in
        /// turn: the map currently shown, then the single selected world object, which is read only
        /// while a world interface exists.
        /// </summary>
        public static bool IsOrbitContext()
        {
            if (!IsOdysseyActive())
            {
                return false;
            }

            if (Current.ProgramState != ProgramState.Playing)
            {
                return false;
            }

            try
            {
                if (IsOrbitOrSpaceMap(Find.CurrentMap))
                {
                    return true;
                }

                WorldObject selected = null;
                if (Find.WorldInterface != null)
                {
                    selected = Find.WorldSelector?.SingleSelectedObject;
                }

                if (selected != null && IsOrbitOrSpaceWorldObject(selected))
                {
                    return true;
                }
            }
            catch
            {
                // Fail open so non-orbit generation is not accidentally disabled.
                return false;
            }

            return false;
        }

        /// <summary>
        /// Each argument is inspected, and one match is enough; the map being made decides, not
        /// the map on screen. Only without arguments does the ambient check answer.
        /// </summary>
        public static bool IsOrbitContextForArguments(object[] args)
        {
            if (!IsOdysseyActive())
            {
                return false;
            }

            if (args == null || args.Length == 0)
            {
                return IsOrbitContext();
            }

            foreach (object arg in args)
            {
                if (IsOrbitOrSpaceObject(arg))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The two bool members are read by reflection, so a map type without them still works:
        /// TryGetBoolMember then reports false and the name checks decide.
        /// </summary>
        public static bool IsOrbitOrSpaceMap(Map map)
        {
            if (map == null)
            {
                return false;
            }

            bool exposedToSpace;
            if (TryGetBoolMember(map, "ExposedToSpace", out exposedToSpace) && exposedToSpace)
            {
                return true;
            }

            bool isSpace;
            if (TryGetBoolMember(map, "IsSpace", out isSpace) && isSpace)
            {
                return true;
            }

            if (ContainsOrbitOrSpace(map.Biome?.defName) ||
                ContainsOrbitOrSpace(map.Biome?.label) ||
                ContainsOrbitOrSpace(map.Parent?.def?.defName) ||
                ContainsOrbitOrSpace(map.Parent?.GetType().Name))
            {
                return true;
            }

            return false;
        }

        public static bool IsOrbitOrSpaceWorldObject(WorldObject worldObject)
        {
            if (worldObject == null)
            {
                return false;
            }

            if (ContainsOrbitOrSpace(worldObject.def?.defName) ||
                ContainsOrbitOrSpace(worldObject.Label) ||
                ContainsOrbitOrSpace(worldObject.GetType().Name))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps and world objects go to their own checks. Anything else matches on its type name,
        /// then on each member listed in OrbitContextMemberNames, recursing into that member's
        /// value; the ReferenceEquals test skips a member that returns the object itself.
        /// </summary>
        private static bool IsOrbitOrSpaceObject(object value)
        {
            if (value == null)
            {
                return false;
            }

            if (value is Map map)
            {
                return IsOrbitOrSpaceMap(map);
            }

            if (value is WorldObject worldObject)
            {
                return IsOrbitOrSpaceWorldObject(worldObject);
            }

            if (ContainsOrbitOrSpace(value.GetType().Name))
            {
                return true;
            }

            for (int i = 0; i < OrbitContextMemberNames.Length; i++)
            {
                if (TryGetObjectMember(value, OrbitContextMemberNames[i], out object member) &&
                    member != null &&
                    !ReferenceEquals(member, value) &&
                    IsOrbitOrSpaceObject(member))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The return value says whether a bool member was found, not what it holds, so callers
        /// test both. A property of another type falls through to the getter lookup, which then
        /// fails the same type test.
        /// </summary>
        private static bool TryGetBoolMember(object instance, string memberName, out bool value)
        {
            value = false;
            if (instance == null || memberName.NullOrEmpty())
            {
                return false;
            }

            var type = instance.GetType();

            var prop = AccessTools.Property(type, memberName);
            if (prop != null && prop.PropertyType == typeof(bool))
            {
                value = (bool)prop.GetValue(instance, null);
                return true;
            }

            var method = AccessTools.Method(type, "get_" + memberName);
            if (method != null && method.ReturnType == typeof(bool) && method.GetParameters().Length == 0)
            {
                value = (bool)method.Invoke(instance, null);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lookup order is a property without index parameters, then a field, then a parameterless
        /// get_ method. Any value type is accepted, and a found member holding null still returns
        /// true with value null.
        /// </summary>
        private static bool TryGetObjectMember(object instance, string memberName, out object value)
        {
            value = null;
            if (instance == null || memberName.NullOrEmpty())
            {
                return false;
            }

            var type = instance.GetType();

            var prop = AccessTools.Property(type, memberName);
            if (prop != null && prop.GetIndexParameters().Length == 0)
            {
                value = prop.GetValue(instance, null);
                return true;
            }

            var field = AccessTools.Field(type, memberName);
            if (field != null)
            {
                value = field.GetValue(instance);
                return true;
            }

            var method = AccessTools.Method(type, "get_" + memberName);
            if (method != null && method.GetParameters().Length == 0)
            {
                value = method.Invoke(instance, null);
                return true;
            }

            return false;
        }

        /// <summary>
        /// This is a plain substring test in any letter case, so "MyOrbitalStation" and "SPACE"
        /// both match.
        /// </summary>
        private static bool ContainsOrbitOrSpace(string value)
        {
            if (value.NullOrEmpty())
            {
                return false;
            }

            return value.IndexOf("orbit", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.IndexOf("space", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// Harmony binds __1 and __2 by position to DropShuttle's second and third arguments; the cell
    /// is taken by ref so the prefix can move it before the original runs.
    /// </summary>
    [HarmonyPatch(typeof(TransportersArrivalActionUtility), nameof(TransportersArrivalActionUtility.DropShuttle))]
    public static class OdysseyShuttleSafetyPatch
    {
        private const int EdgeMargin = 6;

        // Prevent shuttle/trade-ship drops from landing in tiny edge pockets by nudging them inward a few cells.
        public static void Prefix(Map __1, ref IntVec3 __2)
        {
            if (__1 == null)
            {
                return;
            }

            if (OdysseyOrbitUtility.IsOrbitOrSpaceMap(__1))
            {
                return;
            }

            // Allowed coordinates run from 6 to size minus 7; on a 250-wide map x is clamped into
            // 6..243, so a drop at x = 2 lands at x = 6.
            int minX = EdgeMargin;
            int minZ = EdgeMargin;
            int maxX = __1.Size.x - EdgeMargin - 1;
            int maxZ = __1.Size.z - EdgeMargin - 1;

            // For tiny test maps, margin can exceed usable space.
            if (maxX < minX)
            {
                // On a 10-wide map maxX would be 10 - 6 - 1 = 3, below 6, so the whole 0..9 range
                // is used and Clamp never receives an inverted window.
                minX = 0;
                maxX = __1.Size.x - 1;
            }

            if (maxZ < minZ)
            {
                minZ = 0;
                maxZ = __1.Size.z - 1;
            }

            int clampedX = Mathf.Clamp(__2.x, minX, maxX);
            int clampedZ = Mathf.Clamp(__2.z, minZ, maxZ);

            // The cell is rebuilt only when a coordinate moved, and y is kept; an in-range drop
            // passes through untouched.
            if (clampedX != __2.x || clampedZ != __2.z)
            {
                __2 = new IntVec3(clampedX, __2.y, clampedZ);
            }
        }
    }

    /// <summary>
    /// Hands the IL of InNoBuildEdgeArea to PatchInstructionUtility with the literal 10, the
    /// three-argument CloseToEdge overload and PlayableAreaUtility.GetBuildableBorder; the zone
    /// patch below does the same with 5 and GetZoneBorder.
    /// </summary>
    [HarmonyPatch(typeof(GenGrid), nameof(GenGrid.InNoBuildEdgeArea))]
    public static class GenGridInNoBuildEdgeAreaPatch
    {
        /// <summary>
        /// Resolved once when the class initializes; the explicit parameter types select the
        /// CloseToEdge(IntVec3, Map, int) overload.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CloseToEdgeMethod =
            AccessTools.Method(
                typeof(GenGrid),
                nameof(GenGrid.CloseToEdge),
                new[] { typeof(IntVec3), typeof(Map), typeof(int) }
            );

        private static readonly System.Reflection.MethodInfo GetDynamicBorderMethod =
            AccessTools.Method(
                typeof(PlayableAreaUtility),
                nameof(PlayableAreaUtility.GetBuildableBorder)
            );

        public static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions
        )
        {
            return PatchInstructionUtility.ReplaceCloseToEdgeConstant(
                instructions,
                PlayableAreaUtility.VanillaBuildableBorder,
                CloseToEdgeMethod,
                GetDynamicBorderMethod,
                nameof(GenGrid.InNoBuildEdgeArea)
            );
        }
    }

    [HarmonyPatch(typeof(GenGrid), nameof(GenGrid.InNoZoneEdgeArea))]
    public static class GenGridInNoZoneEdgeAreaPatch
    {
        private static readonly System.Reflection.MethodInfo CloseToEdgeMethod =
            AccessTools.Method(
                typeof(GenGrid),
                nameof(GenGrid.CloseToEdge),
                new[] { typeof(IntVec3), typeof(Map), typeof(int) }
            );

        private static readonly System.Reflection.MethodInfo GetDynamicBorderMethod =
            AccessTools.Method(
                typeof(PlayableAreaUtility),
                nameof(PlayableAreaUtility.GetZoneBorder)
            );

        public static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions
        )
        {
            return PatchInstructionUtility.ReplaceCloseToEdgeConstant(
                instructions,
                PlayableAreaUtility.VanillaZoneBorder,
                CloseToEdgeMethod,
                GetDynamicBorderMethod,
                nameof(GenGrid.InNoZoneEdgeArea)
            );
        }
    }

    /// <summary>
    /// DrawMapEdgeLines(int) is looked up by string rather than nameof. The drawing patches pass
    /// the current-map border getters, whereas the GenGrid patches pass GetBuildableBorder and
    /// GetZoneBorder.
    /// </summary>
    [HarmonyPatch(typeof(GenDraw), nameof(GenDraw.DrawNoBuildEdgeLines))]
    public static class GenDrawNoBuildEdgeLinesPatch
    {
        private static readonly System.Reflection.MethodInfo DrawMapEdgeLinesMethod =
            AccessTools.Method(
                typeof(GenDraw),
                "DrawMapEdgeLines",
                new[] { typeof(int) }
            );

        private static readonly System.Reflection.MethodInfo GetDynamicBorderMethod =
            AccessTools.Method(
                typeof(PlayableAreaUtility),
                nameof(PlayableAreaUtility.GetBuildableBorderForCurrentMap)
            );

        public static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions
        )
        {
            return PatchInstructionUtility.ReplaceConstantBeforeMethodCall(
                instructions,
                PlayableAreaUtility.VanillaBuildableBorder,
                DrawMapEdgeLinesMethod,
                GetDynamicBorderMethod,
                $"{nameof(GenDraw)}.{nameof(GenDraw.DrawNoBuildEdgeLines)}"
            );
        }
    }

    [HarmonyPatch(typeof(GenDraw), nameof(GenDraw.DrawNoZoneEdgeLines))]
    public static class GenDrawNoZoneEdgeLinesPatch
    {
        private static readonly System.Reflection.MethodInfo DrawMapEdgeLinesMethod =
            AccessTools.Method(
                typeof(GenDraw),
                "DrawMapEdgeLines",
                new[] { typeof(int) }
            );

        private static readonly System.Reflection.MethodInfo GetDynamicBorderMethod =
            AccessTools.Method(
                typeof(PlayableAreaUtility),
                nameof(PlayableAreaUtility.GetZoneBorderForCurrentMap)
            );

        public static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions
        )
        {
            return PatchInstructionUtility.ReplaceConstantBeforeMethodCall(
                instructions,
                PlayableAreaUtility.VanillaZoneBorder,
                DrawMapEdgeLinesMethod,
                GetDynamicBorderMethod,
                $"{nameof(GenDraw)}.{nameof(GenDraw.DrawNoZoneEdgeLines)}"
            );
        }
    }

    [HarmonyPatch(typeof(RimWorld.GenStep_Settlement), "CanScatterAt")]
    public static class GenStepSettlementCanScatterAtPatch
    {
        private static readonly System.Reflection.MethodInfo BoundsRectMethod =
            AccessTools.Method(
                typeof(GenGrid),
                nameof(GenGrid.BoundsRect),
                new[] { typeof(Map), typeof(int) }
            );

        private static readonly System.Reflection.MethodInfo GetSettlementBorderMethod =
            AccessTools.Method(
                typeof(PlayableAreaUtility),
                nameof(PlayableAreaUtility.GetSettlementBorder)
            );

        /// <summary>
        /// Finds the first instruction that IsLoadInt matches against 12 directly before a
        /// BoundsRect(Map, int) call. It turns that instruction into ldarg.2, which is the second
        /// declared parameter because argument 0 is the instance, and inserts a GetSettlementBorder
        /// call after it, so that argument is passed in and the result takes the place of 12.
        /// </summary>
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            bool patched = false;

            // If either method lookup failed, the IL goes back unchanged with a warning, and the
            // original value stays in place.
            if (BoundsRectMethod == null || GetSettlementBorderMethod == null)
            {
                Log.Warning("[DynamicMapSize] Settlement border patch skipped because method discovery failed.");
                return list;
            }

            // The Count - 1 bound keeps list[i + 1] valid. The break stops after one rewrite,
            // which also matters because the Insert has shifted every later index by one.
            for (int i = 0; i < list.Count - 1; i++)
            {
                if (PatchInstructionUtility.IsLoadInt(list[i], PlayableAreaUtility.VanillaSettlementBorder) &&
                    list[i + 1].Calls(BoundsRectMethod))
                {
                    list[i] = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_2);
                    list.Insert(i + 1, new CodeInstruction(System.Reflection.Emit.OpCodes.Call, GetSettlementBorderMethod));
                    patched = true;
                    break;
                }
            }

            // A missing pattern is only logged; CanScatterAt then runs with its original
            // instructions.
            if (!patched)
            {
                Log.Warning("[DynamicMapSize] Could not patch settlement border contraction in GenStep_Settlement.CanScatterAt.");
            }

            return list;
        }
    }
}
