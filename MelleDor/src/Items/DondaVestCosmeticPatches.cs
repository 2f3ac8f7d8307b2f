/*
 * Harmony postfix that runs after every player's LateUpdate, at the lowest priority so it comes
 * after other postfixes. While no vest shields are active, it clears any mounted cosmetics once.
 * Otherwise it syncs this player's vest cosmetic.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace MelleDor.Items
{
    internal static class DondaVestCosmeticPatches
    {
        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void OnPlayerLateUpdatePostfix(PlayerControllerB __instance)
        {
            if (__instance == null)
            {
                return;
            }

            if (!DondaVestShieldManager.HasAnyActiveShields)
            {
                if (DondaVestCosmeticMount.HasAnyMounted)
                {
                    DondaVestCosmeticMount.ClearAll();
                }

                return;
            }

            DondaVestCosmeticMount.SyncPlayer(__instance);
        }
    }
}
