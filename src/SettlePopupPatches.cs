/*
 * The settle popup hooks, moved here from the older Patch_MapGenerator.cs (which stays out of the
 * build): before settling, a size prompt is inserted by wrapping the SettleCommand action, or, if
 * that method is absent, by intercepting the caravan settle Arrived method. The prompt's
 * continuation sets a bypass flag so that re-entering the patched code runs straight through.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Verse;

namespace DynamicMapSize
{
    internal static class SettlePopupFlow
    {
        /// <summary>
        /// True only while a confirmed continuation runs, so the fallback prefix lets the reflected
        /// Arrived call through instead of prompting again; the finally block resets it even if the
        /// action throws.
        /// </summary>
        private static bool bypassPrompt;
        internal static bool IsBypassActive => bypassPrompt;

        /// <summary>
        /// context holds the settle call's arguments, so the settled tile decides the orbit check
        /// rather than the map on screen.
        /// </summary>
        internal static void RunWithPrompt(System.Action continueAction, object[] context = null)
        {
            if (continueAction == null) return;

            if (bypassPrompt)
            {
                continueAction();
                return;
            }
            if (OdysseyOrbitUtility.IsOrbitContextForArguments(context))
            {
                continueAction();
                return;
            }

            var settings = DynamicMapSizeMod.Settings;
            if (settings == null || !settings.PopupEnabled)
            {
                continueAction();
                return;
            }

            if (Current.ProgramState != ProgramState.Playing || Find.WindowStack == null)
            {
                continueAction();
                return;
            }

            // If a prompt is already open, this request is dropped rather than queued.
            if (Find.WindowStack.WindowOfType<Dialog_NextMapSizePrompt>() != null)
                return;

            // The dialog receives a wrapper that runs the original action with the bypass flag
            // set.
            Find.WindowStack.Add(new Dialog_NextMapSizePrompt(() =>
            {
                bypassPrompt = true;
                try
                {
                    continueAction();
                }
                finally
                {
                    bypassPrompt = false;
                }
            }, context));
        }
    }

    [HarmonyPatch]
    public static class SettleInEmptyTilePatch
    {
        private static MethodBase cachedTargetMethod;

        /// <summary>
        /// Resolves and caches the target; returning false makes Harmony skip this patch class, and
        /// the fallback class then takes over.
        /// </summary>
        public static bool Prepare()
        {
            cachedTargetMethod = AccessTools.Method(typeof(RimWorld.Planet.SettleInEmptyTileUtility), "SettleCommand");
            if (cachedTargetMethod == null)
            {
                Verse.Log.Warning("[DynamicMapSize] SettleInEmptyTileUtility.SettleCommand not found. Fallback patch will be used.");
                return false;
            }
            return true;
        }

        public static MethodBase TargetMethod()
        {
            return cachedTargetMethod;
        }

        /// <summary>
        /// Replaces the command's action with one that routes through the prompt, keeping the
        /// original delegate to run afterwards.
        /// </summary>
        public static void Postfix(object __result, object[] __args)
        {
            if (!(__result is Command_Action commandAction) || commandAction.action == null)
                return;

            System.Action originalAction = commandAction.action;
            commandAction.action = () => SettlePopupFlow.RunWithPrompt(originalAction, __args);
        }
    }

    [HarmonyPatch]
    public static class CaravanArrivalActionSettleFallbackPatch
    {
        private static MethodInfo arrivedMethod;
        private static MethodBase cachedTargetMethod;

        /// <summary>
        /// Applies only when SettleCommand is missing, so exactly one of the two settle patches is
        /// active.
        /// </summary>
        public static bool Prepare()
        {
            var normalTarget = AccessTools.Method(typeof(RimWorld.Planet.SettleInEmptyTileUtility), "SettleCommand");
            if (normalTarget != null)
                return false;

            var actionType = AccessTools.TypeByName("RimWorld.Planet.CaravanArrivalAction_Settle");
            if (actionType == null)
            {
                Verse.Log.Warning("[DynamicMapSize] Fallback type RimWorld.Planet.CaravanArrivalAction_Settle was not found.");
                return false;
            }

            var caravanType = AccessTools.TypeByName("RimWorld.Planet.Caravan");
            // Tries the exact Arrived(Caravan) signature first, then any instance Arrived method
            // with one parameter.
            MethodInfo methodInfo = caravanType == null
                ? null
                : AccessTools.Method(actionType, "Arrived", new[] { caravanType });
            if (methodInfo != null)
            {
                arrivedMethod = methodInfo;
                cachedTargetMethod = methodInfo;
                return true;
            }

            methodInfo = actionType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "Arrived" && m.GetParameters().Length == 1);
            if (methodInfo == null)
            {
                Verse.Log.Warning("[DynamicMapSize] CaravanArrivalAction_Settle.Arrived fallback was not found.");
                return false;
            }

            arrivedMethod = methodInfo;
            cachedTargetMethod = methodInfo;
            return true;
        }

        public static MethodBase TargetMethod()
        {
            return cachedTargetMethod;
        }

        /// <summary>
        /// Returning false skips the original call; it runs later through reflection once the
        /// prompt flow continues, and at that point the bypass flag makes this prefix return true.
        /// </summary>
        public static bool Prefix(object __instance, object __0)
        {
            if (__instance == null || __0 == null || SettlePopupFlow.IsBypassActive || arrivedMethod == null)
                return true;

            SettlePopupFlow.RunWithPrompt(() => arrivedMethod.Invoke(__instance, new[] { __0 }), new[] { __0 });
            return false;
        }
    }

    /// <summary>
    /// Hard size limits of 30 to 1000 are kept separate from the recommended range of 250 to 350.
    /// </summary>
    public static class DynamicMapSizeConstants
    {
        public const string HarmonyId = "dorravan.dynamicmapsize";

        public const int DefaultMapWidth = 250;
        public const int DefaultMapHeight = 250;
        public const int MinMapSize = 30;
        public const int MaxMapSize = 1000;

        public const int RecommendedMinMapSize = 250;
        public const int RecommendedMaxMapSize = 350;

        public const UnityEngine.KeyCode DefaultSettingsHotkey = UnityEngine.KeyCode.RightShift;
    }
}
