// Stand-in for ModelReplacementAPI's held-item patch: keeps a player's held item in its replacement model's hand.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;

namespace ModelReplacement.Patches
{
    public static class LocateHeldObjectsOnModelReplacementPatch
    {
        /// <summary>The API's postfix on the player's LateUpdate; here BodyReplacementBase.LateUpdate
        /// calls it for its controller. The slot is read as ItemSlots[currentItemSlot] (LGUEmotes
        /// rewrites that read).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LateUpdatePatch(PlayerControllerB __instance)
        {
            GrabbableObject item = __instance.ItemSlots[__instance.currentItemSlot];
            if (item == null) return;
            if (!ModelReplacementAPI.GetPlayerModelReplacement(__instance, out BodyReplacementBase body)) return;
            if (body.PutInRightHand(item)) body.lastLocatedItem = item;
        }
    }
}
