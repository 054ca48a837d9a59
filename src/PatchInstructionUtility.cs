/*
 * IL helpers for the border transpilers. Each finds an int literal loaded right before a given
 * call and replaces it with a call to a border getter, so the patched method reads the border
 * from PlayableAreaUtility instead of the game's constant. When a lookup failed or the pattern is
 * missing, the IL goes back unchanged with a warning naming the patch.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Verse;

namespace DynamicMapSize
{
    public static class PatchInstructionUtility
    {
        /// <summary>
        /// For an edge check written as c.CloseToEdge(map, constant): the literal becomes ldarg.1,
        /// the map, followed by a call to getBorder(map), whose result is the new edge distance.
        /// </summary>
        public static IEnumerable<CodeInstruction> ReplaceCloseToEdgeConstant(
            IEnumerable<CodeInstruction> instructions,
            int constant,
            MethodInfo closeToEdgeMethod,
            MethodInfo getBorderMethod,
            string patchName)
        {
            return ReplaceConstant(instructions, constant, closeToEdgeMethod, getBorderMethod, patchName, true);
        }

        /// <summary>
        /// For a call such as DrawMapEdgeLines(constant): the literal becomes a call to the
        /// parameterless getBorder().
        /// </summary>
        public static IEnumerable<CodeInstruction> ReplaceConstantBeforeMethodCall(
            IEnumerable<CodeInstruction> instructions,
            int constant,
            MethodInfo targetMethod,
            MethodInfo getBorderMethod,
            string patchName)
        {
            return ReplaceConstant(instructions, constant, targetMethod, getBorderMethod, patchName, false);
        }

        /// <summary>
        /// True for any form of ldc.i4 that loads value: the short forms -1 to 8, ldc.i4.s and
        /// ldc.i4.
        /// </summary>
        public static bool IsLoadInt(CodeInstruction instruction, int value)
        {
            return instruction != null && instruction.LoadsConstant(value);
        }

        private static List<CodeInstruction> ReplaceConstant(
            IEnumerable<CodeInstruction> instructions,
            int constant,
            MethodInfo calledMethod,
            MethodInfo getBorderMethod,
            string patchName,
            bool passMap)
        {
            var list = new List<CodeInstruction>(instructions);

            if (calledMethod == null || getBorderMethod == null)
            {
                Log.Warning($"[DynamicMapSize] {patchName} patch skipped because method discovery failed.");
                return list;
            }

            bool patched = false;

            for (int i = 0; i < list.Count - 1; i++)
            {
                if (!IsLoadInt(list[i], constant) || !list[i + 1].Calls(calledMethod))
                {
                    continue;
                }

                var getBorderCall = new CodeInstruction(OpCodes.Call, getBorderMethod);

                if (passMap)
                {
                    // The literal's labels stay on its slot, which now loads the map.
                    list[i].opcode = OpCodes.Ldarg_1;
                    list[i].operand = null;
                    list.Insert(i + 1, getBorderCall);
                    i++;
                }
                else
                {
                    getBorderCall.labels.AddRange(list[i].labels);
                    getBorderCall.blocks.AddRange(list[i].blocks);
                    list[i] = getBorderCall;
                }

                patched = true;
            }

            if (!patched)
            {
                Log.Warning($"[DynamicMapSize] Could not patch the edge constant {constant} in {patchName}.");
            }

            return list;
        }
    }
}
