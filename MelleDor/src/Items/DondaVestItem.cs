/*
 * A grabbable scrap item whose use button asks the shield manager to equip the vest for the player
 * holding it. Start and OnNetworkSpawn each give it a default battery if none is set and fill in
 * fallback item sounds; spawning also registers the shield handlers. A use goes through only on
 * button-down, from the owning holder while that holder is alive, and at most once every 0.5
 * seconds.
 */
using Unity.Netcode;
using UnityEngine;

namespace MelleDor.Items
{
    public sealed class DondaVestItem : GrabbableObject
    {
        private const float UseDebounceSeconds = 0.5f;

        private float _lastUseAt = float.NegativeInfinity;

        public override void Start()
        {
            if (insertedBattery == null)
            {
                insertedBattery = new Battery(false, 1f);
            }

            DondaVestRegistry.EnsureFallbackItemSfx(itemProperties);
            base.Start();
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();

            if (insertedBattery == null)
            {
                insertedBattery = new Battery(false, 1f);
            }

            DondaVestRegistry.EnsureFallbackItemSfx(itemProperties);
            DondaVestShieldManager.EnsureHandlersRegistered();
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);

            if (!buttonDown || playerHeldBy == null || !playerHeldBy.IsOwner || playerHeldBy.isPlayerDead)
            {
                return;
            }

            // Unscaled time keeps the debounce independent of time scale. Because _lastUseAt
            // starts at negative infinity, the difference is infinite on the first press, so that
            // press is never blocked.
            if (Time.unscaledTime - _lastUseAt < UseDebounceSeconds)
            {
                return;
            }

            _lastUseAt = Time.unscaledTime;
            DondaVestShieldManager.RequestEquipFromLocalClient(this, playerHeldBy);
        }
    }
}
