using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LightBat;

internal static class UtilityFlashlightInventory
{
    /// <summary>
    /// Used as the currentItemSlot value that means ItemOnlySlot is selected, and returned by
    /// FindStoredSlot for a flashlight stored there; it is never used to index ItemSlots.
    /// </summary>
    internal const int UtilitySlotIndex = 50;

    /// <summary>
    /// AccessTools returns null when a member is not found, so every use of these reflected members
    /// checks for null first.
    /// </summary>
    private static readonly MethodInfo SwitchToItemSlotMethod = AccessTools.Method(
        typeof(PlayerControllerB),
        "SwitchToItemSlot",
        [typeof(int), typeof(GrabbableObject)]);

    private static readonly MethodInfo SwitchToSlotServerRpcMethod = AccessTools.Method(
        typeof(PlayerControllerB),
        "SwitchToSlotServerRpc",
        [typeof(int)]);

    private static readonly FieldInfo ThrowingObjectField = AccessTools.Field(
        typeof(PlayerControllerB),
        "throwingObject");

    private static readonly FieldInfo GrabbedObjectValidatedField = AccessTools.Field(
        typeof(PlayerControllerB),
        "grabbedObjectValidated");

    private static readonly FieldInfo GrabInvalidatedField = AccessTools.Field(
        typeof(PlayerControllerB),
        "grabInvalidated");

    internal static bool IsInUtilitySlot(
        PlayerControllerB player,
        FlashlightItem flashlight)
    {
        return player != null
            && flashlight != null
            && player.ItemOnlySlot == flashlight;
    }

    /// <summary>
    /// Callers must pass a non-null player; only ItemSlots itself is null-checked.
    /// </summary>
    internal static int FindNormalSlot(
        PlayerControllerB player,
        FlashlightItem flashlight)
    {
        if (player.ItemSlots == null)
        {
            return -1;
        }

        // Returns the first matching slot, so a duplicate reference in a later slot is never
        // reported.
        for (int slot = 0; slot < player.ItemSlots.Length; slot++)
        {
            if (player.ItemSlots[slot] == flashlight)
            {
                return slot;
            }
        }

        return -1;
    }

    internal static bool IsStoredByPlayer(
        PlayerControllerB player,
        FlashlightItem flashlight)
    {
        // Broader than FindStoredSlot: a flashlight that is only pocketed or held, with no slot
        // entry, still counts as stored.
        return IsInUtilitySlot(player, flashlight)
            || FindNormalSlot(player, flashlight) >= 0
            || player.pocketedFlashlight == flashlight
            || player.currentlyHeldObjectServer == flashlight
            || player.currentlyHeldObject == flashlight;
    }

    internal static int FindStoredSlot(
        PlayerControllerB player,
        FlashlightItem flashlight)
    {
        // The utility slot is checked first, so a flashlight referenced both there and in a normal
        // slot reports UtilitySlotIndex.
        if (IsInUtilitySlot(player, flashlight))
        {
            return UtilitySlotIndex;
        }

        return FindNormalSlot(player, flashlight);
    }

    internal static bool IsInActiveHand(
        PlayerControllerB player,
        FlashlightItem flashlight)
    {
        // A pocketed flashlight is never in the active hand, even if its slot is selected.
        if (
            player == null
            || flashlight == null
            || flashlight.isPocketed)
        {
            return false;
        }

        bool selectedCorrectly;
        if (player.currentItemSlot == UtilitySlotIndex)
        {
            selectedCorrectly = player.ItemOnlySlot == flashlight;
        }
        else
        {
            // Bounds are checked because currentItemSlot may hold any value outside the utility
            // case.
            selectedCorrectly = player.ItemSlots != null
                && player.currentItemSlot >= 0
                && player.currentItemSlot < player.ItemSlots.Length
                && player.ItemSlots[player.currentItemSlot] == flashlight;
        }

        // For a non-owner, the selected slot alone decides. The owner must also have the
        // flashlight as its held object, so a switch that did not take effect reads as not in
        // hand.
        return selectedCorrectly
            && (!player.IsOwner
                || player.currentlyHeldObjectServer == flashlight
                || player.currentlyHeldObject == flashlight);
    }

    internal static bool SwitchToStoredFlashlight(
        PlayerControllerB player,
        FlashlightItem flashlight)
    {
        // FindStoredSlot returns UtilitySlotIndex or a normal slot index, and -1 when the
        // flashlight is in neither. Pocketed or held-only references do not count here, unlike
        // IsStoredByPlayer.
        int targetSlot = FindStoredSlot(player, flashlight);
        // The utility index skips the ItemSlots bounds check because it never indexes that array.
        if (
            SwitchToItemSlotMethod == null
            || SwitchToSlotServerRpcMethod == null
            || targetSlot < 0
            || (
                targetSlot != UtilitySlotIndex
                && (
                    player.ItemSlots == null
                    || targetSlot >= player.ItemSlots.Length)))
        {
            return false;
        }

        // Refuses to switch in the middle of a grab animation or a throw.
        if (
            player.isGrabbingObjectAnimation
            || IsThrowingObject(player))
        {
            return false;
        }

        FlashlightItem heldFlashlight =
            player.currentlyHeldObjectServer as FlashlightItem
                ?? player.currentlyHeldObject as FlashlightItem;
        // Another held flashlight that is locked blocks the switch, but re-selecting the same
        // flashlight is allowed.
        if (
            heldFlashlight != null
            && heldFlashlight != flashlight
            && LightBatAI.IsFlashlightInteractionLocked(heldFlashlight))
        {
            return false;
        }

        try
        {
            // The switch runs locally first with no fill item. Because Harmony patches the method
            // itself, this call passes through LockedFlashlightInventorySlotPatch, and a blocked
            // switch shows up as the flashlight not being in hand.
            SwitchToItemSlotMethod.Invoke(player, [targetSlot, null]);
            if (!IsInActiveHand(player, flashlight))
            {
                return false;
            }

            // The server RPC is sent only after the local switch is confirmed, so the server is
            // not told about a switch that never happened.
            SwitchToSlotServerRpcMethod.Invoke(player, [targetSlot]);
            return true;
        }
        catch (System.Exception exception)
        {
            // Exceptions thrown by the invoked methods are logged, and the method reports failure
            // instead of letting them propagate.
            Plugin.Logger.LogError(
                $"Could not deploy a stored flashlight into hand: {exception}");
            return false;
        }
    }

    internal static bool IsThrowingObject(PlayerControllerB player)
    {
        // A missing field or a non-bool value reads as not throwing.
        object value = ThrowingObjectField?.GetValue(player);
        return value is bool isThrowing && isThrowing;
    }

    internal static bool IsWaitingForGrabbedObject(PlayerControllerB player)
    {
        object value = GrabbedObjectValidatedField?.GetValue(player);
        // Counts as waiting only when the field exists and is false. If the field is missing,
        // StalledGrabRecoveryPatch never triggers.
        return value is bool arrived && !arrived;
    }

    internal static void InvalidateGrab(PlayerControllerB player)
    {
        // Does nothing when the field could not be resolved.
        GrabInvalidatedField?.SetValue(player, true);
    }
}

[HarmonyPatch(typeof(FlashlightItem), nameof(FlashlightItem.ItemActivate))]
internal static class LockedFlashlightActivationPatch
{
    [HarmonyPrefix]
    private static bool AllowActivation(FlashlightItem __instance)
    {
        // Returning false from a Harmony prefix skips ItemActivate, so use input is ignored while
        // the flashlight is locked.
        return !LightBatAI.IsFlashlightInteractionLocked(__instance);
    }
}

[HarmonyPatch(typeof(FlashlightItem), nameof(FlashlightItem.PocketItem))]
internal static class LockedFlashlightPocketPatch
{
    [HarmonyPrefix]
    private static bool AllowPocketing(FlashlightItem __instance)
    {
        // Unlocked flashlights pocket normally.
        if (!LightBatAI.IsFlashlightInteractionLocked(__instance))
        {
            return true;
        }

        // A locked flashlight may be pocketed only if a player holds it and it is not the
        // active-hand item. With no holder, pocketing is blocked.
        PlayerControllerB player = __instance.playerHeldBy;
        return player != null
            && !UtilityFlashlightInventory.IsInActiveHand(player, __instance);
    }
}

[HarmonyPatch(typeof(FlashlightItem), nameof(FlashlightItem.Update))]
internal static class LockedFlashlightUpdatePatch
{
    // Keeps a locked flashlight lit while its battery still holds charge.
    [HarmonyPostfix]
    private static void KeepAttachedFlashlightOn(FlashlightItem __instance)
    {
        // The property pattern rejects both a null battery and one marked empty; the charge check
        // then covers a battery that is not flagged empty but has no charge.
        if (!LightBatAI.IsFlashlightInteractionLocked(__instance)
            || __instance.insertedBattery is not { empty: false }
            || __instance.insertedBattery.charge <= 0f)
        {
            return;
        }

        // isBeingUsed is reasserted every frame. SwitchFlashlight is called only when the bulb is
        // off, so it does not run on every frame.
        __instance.isBeingUsed = true;
        if (__instance.flashlightBulb != null
            && !__instance.flashlightBulb.enabled)
        {
            __instance.SwitchFlashlight(true);
        }
    }
}

/// <summary>
/// Recovers the local player whose grab never received the grabbed object.
///
/// Without this a player could stay stuck in the "playing the grab animation,
/// waiting for the item" state indefinitely. After a few seconds the grab is
/// marked invalidated.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Update))]
internal static class StalledGrabRecoveryPatch
{
    /// <summary>
    /// One static timestamp is enough because only the local player's Update gets past the first
    /// check. The value -1 means no stall is being timed.
    /// </summary>
    private const float StalledGrabTimeout = 5f;
    private static float stallStartedAt = -1f;

    [HarmonyPostfix]
    private static void RecoverStalledGrab(PlayerControllerB __instance)
    {
        if (GameNetworkManager.Instance == null
            || GameNetworkManager.Instance.localPlayerController != __instance)
        {
            return;
        }

        if (!__instance.isGrabbingObjectAnimation
            || !UtilityFlashlightInventory.IsWaitingForGrabbedObject(__instance))
        {
            // Clearing the timestamp when the stall ends means a later stall is timed from its own
            // start.
            stallStartedAt = -1f;
            return;
        }

        // The first stalled frame only records the start time.
        if (stallStartedAt < 0f)
        {
            stallStartedAt = Time.time;
            return;
        }

        // For example, a stall first seen at 10.0 s keeps waiting at 14.9 s (4.9 elapsed) and is
        // invalidated at 15.0 s.
        if (Time.time - stallStartedAt < StalledGrabTimeout)
        {
            return;
        }

        // Reset before invalidating, so if the stall persists it is timed again from scratch.
        stallStartedAt = -1f;
        Plugin.Logger.LogWarning(
            $"A pickup has been stuck for {StalledGrabTimeout:0.#}s without "
                + "the item ever arriving. Cancelling it so the player is not "
                + "left unable to interact.");
        UtilityFlashlightInventory.InvalidateGrab(__instance);
    }
}

[HarmonyPatch(
    typeof(PlayerControllerB),
    nameof(PlayerControllerB.BeginGrabObject))]
internal static class LockedFlashlightGrabPatch
{
    [HarmonyPrefix]
    private static bool AllowGrab(PlayerControllerB __instance)
    {
        // The server-side held object is preferred, with the local reference as a fallback.
        FlashlightItem heldFlashlight =
            __instance.currentlyHeldObjectServer as FlashlightItem
                ?? __instance.currentlyHeldObject as FlashlightItem;
        // While a locked flashlight is held, BeginGrabObject is skipped entirely, so no new pickup
        // can start.
        return heldFlashlight == null
            || !LightBatAI.IsFlashlightInteractionLocked(heldFlashlight);
    }
}

/// <summary>
/// Blocks the owner's own slot switching while the held flashlight is locked.
/// Switches that fill a slot with an item, or that target the current slot,
/// are let through.
/// </summary>
[HarmonyPatch(
    typeof(PlayerControllerB),
    nameof(PlayerControllerB.SwitchToItemSlot))]
internal static class LockedFlashlightInventorySlotPatch
{
    [HarmonyPrefix]
    private static bool AllowSlotSwitch(
        PlayerControllerB __instance,
        int slot,
        GrabbableObject fillSlotWithItem)
    {
        // Switches on non-owned players pass through, so only the owner's own switching is ever
        // blocked.
        if (!__instance.IsOwner)
        {
            return true;
        }

        if (fillSlotWithItem != null)
        {
            return true;
        }

        if (slot == __instance.currentItemSlot)
        {
            return true;
        }

        FlashlightItem heldFlashlight =
            __instance.currentlyHeldObjectServer as FlashlightItem
                ?? __instance.currentlyHeldObject as FlashlightItem;
        return heldFlashlight == null
            || !LightBatAI.IsFlashlightInteractionLocked(heldFlashlight);
    }
}

[HarmonyPatch(
    typeof(PlayerControllerB),
    nameof(PlayerControllerB.DiscardHeldObject))]
internal static class LockedFlashlightDiscardPatch
{
    // Internal so the discard input patch can reuse the same check.
    [HarmonyPrefix]
    internal static bool AllowDiscard(PlayerControllerB __instance)
    {
        // Dead players may always discard, so a locked flashlight never stops the drop on death.
        if (__instance.isPlayerDead)
        {
            return true;
        }

        FlashlightItem heldFlashlight =
            __instance.currentlyHeldObjectServer as FlashlightItem
                ?? __instance.currentlyHeldObject as FlashlightItem;
        return heldFlashlight == null
            || !LightBatAI.IsFlashlightInteractionLocked(heldFlashlight);
    }
}

/// <summary>
/// Blocks the drop input while the held flashlight is locked, using the same
/// check as the DiscardHeldObject patch.
/// </summary>
[HarmonyPatch(
    typeof(PlayerControllerB),
    nameof(PlayerControllerB.Discard_performed))]
internal static class LockedFlashlightDiscardInputPatch
{
    [HarmonyPrefix]
    private static bool AllowDiscardInput(PlayerControllerB __instance)
    {
        // Sharing one check keeps the input path and the direct call from disagreeing.
        return LockedFlashlightDiscardPatch.AllowDiscard(__instance);
    }
}
