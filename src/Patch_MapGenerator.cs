/*
 * Resizes newly generated maps by rewriting the IntVec3 size arguments of every GenerateMap
 * overload from the mod settings, unless an orbit or space context is detected. That detection
 * works only when a running mod's package id contains "odyssey", and it matches member values and
 * names by reflection. Shuttle drop cells on ordinary maps are clamped away from the edges. Before
 * settling, a size prompt is inserted by wrapping the SettleCommand action, or, if that method is
 * absent, by intercepting the caravan settle Arrived method. The prompt's continuation sets a
 * bypass flag so that re-entering the patched code runs straight through.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Verse;

namespace DynamicMapSize
{
    [HarmonyPatch]
    public static class MapGeneratorPatch
    {
        /// <summary>
        /// Selects every declared GenerateMap overload with at least one IntVec3 parameter, because
        /// overloads without one leave the prefix nothing to replace.
        /// </summary>
        public static IEnumerable<MethodBase> TargetMethods()
        {
            IEnumerable<MethodInfo> methods = AccessTools.GetDeclaredMethods(typeof(MapGenerator));
            return methods
                .Where(m => m.Name == "GenerateMap")
                .Where(m =>
                {
                    ParameterInfo[] parameters = m.GetParameters();
                    return parameters.Any(p => p.ParameterType == typeof(IntVec3));
                });
        }

        /// <summary>
        /// Runs the orbit check first, then calls Clamp before reading ShouldOverride, so the width
        /// and height used are already bounded; __args is Harmony's argument array, and writing
        /// into it changes what the original method receives.
        /// </summary>
        public static void Prefix(object[] __args, MethodBase __originalMethod)
        {
            var settings = DynamicMapSizeMod.Settings;
            if (settings == null || OdysseyOrbitUtility.IsOrbitContextForArguments(__args))
                return;

            settings.Clamp();
            if (!settings.ShouldOverride)
                return;

            if (__args == null || __originalMethod == null)
                return;

            // Width goes to x and height to z, with y fixed at 1; settings of 300 by 200 give
            // (300, 1, 200).
            var targetSize = new IntVec3(settings.MapWidth, 1, settings.MapHeight);
            ParameterInfo[] parameters = __originalMethod.GetParameters();
            bool replaced = false;
            // Every IntVec3 parameter gets the same size, and the loop stops at the shorter of the
            // parameter and argument arrays.
            for (int i = 0; i < parameters.Length && i < __args.Length; i++)
            {
                if (parameters[i].ParameterType == typeof(IntVec3))
                {
                    __args[i] = targetSize;
                    replaced = true;
                }
            }

            // The one-shot request is consumed only after a size was actually written, so a call
            // where nothing was replaced leaves it pending.
            if (!replaced) return;

            if (settings.NextMapOnlyPending)
            {
                settings.ConsumeOneShot();
                // Saves the settings so the cleared one-shot flag is persisted; the
                // null-conditional skips saving if the mod instance is not found.
                LoadedModManager.GetMod<DynamicMapSizeMod>()?.WriteSettings();
            }
        }
    }

    public static class OdysseyOrbitUtility
    {
        /// <summary>
        /// Member names probed on argument objects to reach a nested map or world object that may
        /// reveal an orbit context.
        /// </summary>
        private static readonly string[] OrbitContextMemberNames = { "MapParent", "Parent", "WorldObject", "Destination", "Target" };
        /// <summary>
        /// Null until the first check, after which the scan result is reused for the rest of the
        /// session, so later changes to the mod list are not seen.
        /// </summary>
        private static bool? odysseyActiveCached;

        public static bool IsOdysseyActive()
        {
            if (odysseyActiveCached.HasValue) return odysseyActiveCached.Value;

            bool active = false;
            var mods = LoadedModManager.RunningModsListForReading;
            if (mods != null)
            {
                foreach (ModContentPack mod in mods)
                {
                    string packageId = mod?.PackageIdPlayerFacing;
                    // Case-insensitive substring match, so any package id containing the word
                    // counts.
                    if (!packageId.NullOrEmpty() && packageId.IndexOf("odyssey", System.StringComparison.OrdinalIgnoreCase) >= 0)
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
        /// Looks at the current map and at the single selected world object; any exception during
        /// the lookup is reported as "not orbit".
        /// </summary>
        public static bool IsOrbitContext()
        {
            if (!IsOdysseyActive()) return false;
            if (Current.ProgramState != ProgramState.Playing) return false;

            try
            {
                if (IsOrbitOrSpaceMap(Find.CurrentMap)) return true;

                RimWorld.Planet.WorldObject selectedWorldObject = null;
                if (Find.WorldInterface != null)
                {
                    selectedWorldObject = Find.WorldSelector?.SingleSelectedObject;
                }

                if (selectedWorldObject != null && IsOrbitOrSpaceWorldObject(selectedWorldObject))
                    return true;
            }
            catch
            {
                return false;
            }
            return false;
        }

        public static bool IsOrbitContextForArguments(object[] args)
        {
            if (!IsOdysseyActive()) return false;
            // The map being made decides, not the map on screen; only without arguments does the
            // ambient check answer.
            if (args == null || args.Length == 0) return IsOrbitContext();

            foreach (object item in args)
            {
                if (IsOrbitOrSpaceObject(item)) return true;
            }

            return false;
        }

        public static bool IsOrbitOrSpaceMap(Map map)
        {
            if (map == null) return false;

            // Read by reflection so a map type without these members still works; only a member
            // that exists and is true counts.
            if (TryGetBoolMember(map, "ExposedToSpace", out bool exposedToSpace) && exposedToSpace)
                return true;
            if (TryGetBoolMember(map, "IsSpace", out bool isSpace) && isSpace)
                return true;

            // Name heuristic fallback: "orbit" or "space" anywhere in the biome def name or label,
            // or in the parent's def name or type name.
            return ContainsOrbitOrSpace(map.Biome?.defName) ||
                   ContainsOrbitOrSpace(map.Biome?.label) ||
                   ContainsOrbitOrSpace(map.Parent?.def?.defName) ||
                   ContainsOrbitOrSpace(map.Parent?.GetType().Name);
        }

        public static bool IsOrbitOrSpaceWorldObject(RimWorld.Planet.WorldObject worldObject)
        {
            if (worldObject == null) return false;

            return ContainsOrbitOrSpace(worldObject.def?.defName) ||
                   ContainsOrbitOrSpace(worldObject.Label) ||
                   ContainsOrbitOrSpace(worldObject.GetType().Name);
        }

        /// <summary>
        /// Checks the value directly, then by its type name, then recursively through the members
        /// named in OrbitContextMemberNames; only a member that returns the object itself is
        /// excluded from recursion.
        /// </summary>
        private static bool IsOrbitOrSpaceObject(object value)
        {
            if (value == null) return false;

            if (value is Map map) return IsOrbitOrSpaceMap(map);
            if (value is RimWorld.Planet.WorldObject worldObject) return IsOrbitOrSpaceWorldObject(worldObject);
            if (ContainsOrbitOrSpace(value.GetType().Name)) return true;

            for (int i = 0; i < OrbitContextMemberNames.Length; i++)
            {
                if (TryGetObjectMember(value, OrbitContextMemberNames[i], out object nested) &&
                    !ReferenceEquals(nested, value) &&
                    IsOrbitOrSpaceObject(nested))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tries a bool property first, then a parameterless bool getter found by name; a non-bool
        /// property falls through to the getter check, which also requires bool.
        /// </summary>
        private static bool TryGetBoolMember(object instance, string memberName, out bool value)
        {
            value = false;
            if (instance == null || memberName.NullOrEmpty()) return false;

            var type = instance.GetType();
            var property = AccessTools.Property(type, memberName);
            if (property != null && property.PropertyType == typeof(bool))
            {
                value = (bool)property.GetValue(instance, null);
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
        /// Lookup order is non-indexed property, then field, then parameterless getter; the first
        /// member found wins even when its value is null.
        /// </summary>
        private static bool TryGetObjectMember(object instance, string memberName, out object value)
        {
            value = null;
            if (instance == null || memberName.NullOrEmpty()) return false;

            var type = instance.GetType();
            var property = AccessTools.Property(type, memberName);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                value = property.GetValue(instance, null);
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
        /// A name such as "OrbitalPlatform" matches on "orbit"; null or empty strings never match.
        /// </summary>
        private static bool ContainsOrbitOrSpace(string value)
        {
            if (value.NullOrEmpty()) return false;
            return value.IndexOf("orbit", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("space", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    [HarmonyPatch(typeof(RimWorld.Planet.TransportersArrivalActionUtility), "DropShuttle")]
    public static class OdysseyShuttleSafetyPatch
    {
        /// <summary>
        /// Minimum distance, in cells, kept between a shuttle drop cell and every map edge.
        /// </summary>
        private const int EdgeMargin = 6;

        /// <summary>
        /// __1 and __2 are Harmony's positional second and third arguments of DropShuttle; the cell
        /// is taken by ref so the clamped value replaces the one the original uses.
        /// </summary>
        public static void Prefix(Map __1, ref IntVec3 __2)
        {
            if (__1 == null) return;
            if (OdysseyOrbitUtility.IsOrbitOrSpaceMap(__1)) return;

            int minX = EdgeMargin;
            int minZ = EdgeMargin;
            // On a 250-wide map the allowed x range is 6 to 243.
            int maxX = __1.Size.x - EdgeMargin - 1;
            int maxZ = __1.Size.z - EdgeMargin - 1;

            // If map is too small for the default margin, use full-map bounds.
            if (maxX < minX)
            {
                minX = 0;
                maxX = __1.Size.x - 1;
            }
            if (maxZ < minZ)
            {
                minZ = 0;
                maxZ = __1.Size.z - 1;
            }

            // On a 250-wide map, x = 2 becomes 6 and x = 248 becomes 243; on a 10-wide map maxX is
            // 3, below 6, so the full range 0 to 9 is used instead.
            int safeX = UnityEngine.Mathf.Clamp(__2.x, minX, maxX);
            int safeZ = UnityEngine.Mathf.Clamp(__2.z, minZ, maxZ);

            // Reassigns only when a coordinate changed, and keeps the original y.
            if (safeX != __2.x || safeZ != __2.z)
                __2 = new IntVec3(safeX, __2.y, safeZ);
        }

    }
}
