/*
 * Two Harmony transpilers rewrite ModelReplacement's held-item lookups so that reading the item
 * array at the current slot index becomes a call to UtilityBelt.ItemInSlot. Both hand their
 * instructions to one shared rewrite, which edits opcodes in place and logs whether it matched
 * anything.
 */
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using ModelReplacement.Patches;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace LGUEmotes;

/// <summary>
/// When the suit itself is the utility belt, that slot must remain usable.
/// ModelReplacement's reads of ItemSlots[currentItemSlot] are redirected
/// through UtilityBelt.ItemInSlot.
/// </summary>
[HarmonyPatch]
internal static class SuitHeldItemPatches
{
    /// <summary>
    /// Sets how many instructions after the ItemSlots load are searched for the currentItemSlot
    /// load.
    /// </summary>
    private const int MaxIndexLoadDistance = 4;

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(BodyReplacementBase), nameof(BodyReplacementBase.UpdateItemTransform))]
    private static IEnumerable<CodeInstruction> UpdateItemTransformTranspiler(
        IEnumerable<CodeInstruction> instructions,
        MethodBase original) =>
        ReadSlotThroughUtilityBelt(instructions, original);

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(LocateHeldObjectsOnModelReplacementPatch), "LateUpdatePatch")]
    private static IEnumerable<CodeInstruction> LocateHeldObjectTranspiler(
        IEnumerable<CodeInstruction> instructions,
        MethodBase original) =>
        ReadSlotThroughUtilityBelt(instructions, original);

    private static IEnumerable<CodeInstruction> ReadSlotThroughUtilityBelt(
        IEnumerable<CodeInstruction> instructions,
        MethodBase original)
    {
        var itemSlots = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.ItemSlots));
        var currentItemSlot = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.currentItemSlot));
        var itemInSlot = AccessTools.Method(typeof(UtilityBelt), nameof(UtilityBelt.ItemInSlot));
        var instructionList = new List<CodeInstruction>(instructions);
        int replacements = 0;

        for (int i = 0; i < instructionList.Count; i++)
        {
            if (!instructionList[i].LoadsField(itemSlots))
                continue;

            // The count is clamped to the instructions remaining after i. For example, when the
            // ItemSlots load is second to last, only one instruction is searched, so FindIndex
            // never runs past the list.
            int currentSlot = instructionList.FindIndex(
                i + 1,
                Math.Min(MaxIndexLoadDistance, instructionList.Count - i - 1),
                instruction => instruction.LoadsField(currentItemSlot));
            // Only the exact ItemSlots[currentItemSlot] element read is rewritten; any other use
            // of ItemSlots is left alone.
            if (currentSlot < 0 || currentSlot + 1 >= instructionList.Count
                || instructionList[currentSlot + 1].opcode != OpCodes.Ldelem_Ref)
                continue;

            // The field load becomes a nop rather than being removed, so its position and any
            // labels on it stay intact. The object the field was read from stays on the stack.
            instructionList[i].opcode = OpCodes.Nop;
            instructionList[i].operand = null;
            // The call then receives that object and the slot index in place of the array and the
            // index.
            instructionList[currentSlot + 1].opcode = OpCodes.Call;
            instructionList[currentSlot + 1].operand = itemInSlot;
            replacements++;
        }

        string method = $"{original.DeclaringType?.Name}.{original.Name}";
        // With no match, the instructions are returned unchanged and a warning records it.
        if (replacements == 0)
            Plugin.Log.LogWarning($"Utility belt guard: {method} no longer reads ItemSlots[currentItemSlot]; left unchanged.");
        else
            Plugin.Log.LogInfo($"Utility belt guard: {method} reads the utility belt item through ItemOnlySlot.");

        return instructionList;
    }
}
