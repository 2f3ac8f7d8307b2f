using GameNetcodeStuff;

namespace LGUEmotes;

/// <summary>
/// Held-item reads that survive a slot index past the end of ItemSlots, as when the utility belt
/// slot is the suit itself.
/// </summary>
internal static class UtilityBelt
{
    internal static GrabbableObject ItemInSlot(PlayerControllerB player, int slot)
    {
        var slots = player.ItemSlots;
        return slots != null && slot >= 0 && slot < slots.Length ? slots[slot] : null;
    }
}
