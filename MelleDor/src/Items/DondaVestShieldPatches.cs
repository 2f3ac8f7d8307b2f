/*
 * Harmony patches that let shield HP absorb a player's damage, remove the vest when a player dies,
 * and clear all shields when the ship resets. The damage prefix runs only for the owning, living
 * player who has a shield. It passes the hit through DondaVestShieldMath, reports the new shield
 * HP through the manager, and lets the game apply only the damage left over.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace MelleDor.Items;

internal static class DondaVestShieldPatches
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
    private static bool OnDamagePlayerPrefix(PlayerControllerB __instance, ref int damageNumber)
    {
        // Only the owner runs this, so each hit lowers the shield once rather than once per
        // client.
        if (__instance == null || !__instance.IsOwner || __instance.isPlayerDead || damageNumber <= 0)
            return true;

        if (!DondaVestShieldManager.TryGetNetworkedShieldClientId(__instance, out var clientId))
            return true;

        int shieldHp = DondaVestShieldManager.GetShieldHp(clientId);
        if (shieldHp <= 0)
            return true;

        var result = DondaVestShieldMath.ApplyDamage(shieldHp, damageNumber);
        // The report goes out before the early return, so the server still learns the lowered HP
        // when the whole hit is absorbed.
        DondaVestShieldManager.ReportLocalShieldUpdate(clientId, result.NewShieldHp);

        // The shield took the whole hit: skip the original damage entirely.
        if (result.RemainingHealthDamage <= 0)
        {
            damageNumber = 0;
            return false;
        }

        damageNumber = result.RemainingHealthDamage;
        return true;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    private static void OnKillPlayerPostfix(PlayerControllerB __instance)
    {
        if (__instance == null)
            return;

        if (!DondaVestShieldManager.TryGetNetworkedShieldClientId(__instance, out var clientId))
        {
            // A non-host controller reporting client id 0 has no shield key, so only its local
            // cosmetic is cleared.
            DondaVestCosmeticMount.ClearUnnetworkedPlayer(__instance);
            return;
        }

        // Every client that sees the death unmounts the cosmetic, but only the owner sends the
        // zero-HP report.
        DondaVestCosmeticMount.UnmountPlayer(clientId, __instance);

        // Shield HP is intentionally reset on death.
        if (__instance.IsOwner && DondaVestShieldManager.GetShieldHp(clientId) > 0)
            DondaVestShieldManager.ReportLocalShieldUpdate(clientId, 0);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
    private static void OnShipLeave()
    {
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ResetShip))]
    private static void OnResetShip()
    {
        // Called once player objects are reset for a new round.
        DondaVestShieldManager.ClearAllShieldsForNewRound();
    }
}
