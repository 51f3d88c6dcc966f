/*
 * Runs the flashlight raid for this bat: one volunteer gets a player's stored flashlight into
 * their active hand, attaches to it and drains it, while the other members circle the player in
 * rings. The owner of the bat drives the steps. TryDeployRaidFlashlightIntoHand sends a request
 * that only the holding player's client acts on. That client's coroutine switches to the
 * flashlight and reports back, setting OwnerConfirmedEquipped, and then
 * CompleteRaidFlashlightAttachment locks the bat on and tells every client. Each request and
 * attachment carries the raid generation, and every client keeps a high-water mark of cancelled
 * generations so stale requests, confirmations and visuals are dropped. A raid ends through
 * EndFlashlightRaid, which removes it from the static registry keyed by flashlight id and detaches
 * every member.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using LethalLib.Modules;
using GameNetcodeStuff;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Type = System.Type;

namespace LightBat
{
    public sealed partial class LightBatAI : EnemyAI
    {
        /// <summary>
        /// Steers a follower toward its place on a circle around the raid's player. If there is no
        /// valid raid, or the flashlight is off while not being deployed, the bat ends its own raid
        /// instead.
        /// </summary>
        private void OrbitRaidPlayer()
        {
            if (!TryGetValidActiveRaid(out FlashlightRaid raid, true))
            {
                EndOwnFlashlightRaid(false);
                return;
            }

            // A slot of -1, which DetachFromFlashlightRaid sets, is clamped to 0. With 6 slots per
            // ring, slot 7 gives ring 1 and index 1.
            int currentRing = Mathf.Max(0, flashlightRaidOrbitSlot) / RaidOrbitSlotsPerRing;
            int orbitIndexInRing = Mathf.Max(0, flashlightRaidOrbitSlot) % RaidOrbitSlotsPerRing;
            // Counts the live followers that fall into this ring: all followers minus those
            // filling earlier rings, capped at one full ring. The floor of 1 keeps the division
            // below from hitting zero. With 6 per ring and 8 followers, ring 0 holds 6 and ring 1
            // holds 2.
            int followersInCurrentRing = Mathf.Min(RaidOrbitSlotsPerRing,
                Mathf.Max(1, CountRaidFollowers(raid) - currentRing * RaidOrbitSlotsPerRing));
            // The whole formation turns over time, bats in a ring are spaced evenly, and each
            // outer ring is turned a further 17 degrees. In the 2-bat ring the bats sit 180
            // degrees apart.
            float angle =
                (Time.time * RaidOrbitDegreesPerSecond +
                 orbitIndexInRing * (360f / followersInCurrentRing) +
                 currentRing * 17f) *
                Mathf.Deg2Rad;
            // Each outer ring sits farther from the player by RaidOrbitRingSpacing.
            float radius = RaidOrbitRadius + currentRing * RaidOrbitRingSpacing;
            Vector3 orbitTarget =
                raid.Player.transform.position +
                new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            // If the orbit point can't be reached, the player's own position is tried instead. If
            // neither can be reached, the method returns without setting a destination, so the
            // agent keeps its previous one.
            if (!TryGetReachableNavigationPosition(
                orbitTarget,
                out targetNavigationPosition,
                out targetPathDistance) &&
                !TryGetReachableNavigationPosition(
                    raid.Player.transform.position,
                    out targetNavigationPosition,
                    out targetPathDistance))
            {
                return;
            }

            syncedFinalClimb.Value = false;
            agent.speed = 3.6720002f;
            SetDestinationToPosition(targetNavigationPosition, false);
        }

        /// <summary>
        /// Asks the server to drain the flashlight, passing 18f. Nothing is sent if the flashlight
        /// has no NetworkObject.
        /// </summary>
        private void BeginRaidFlashlightDrain(FlashlightItem flashlight)
        {
            if (flashlight.TryGetComponent(out NetworkObject network))
            {
                DrainFlashlightServerRpc(new NetworkObjectReference(network), 18f);
            }
        }

        /// <summary>
        /// Owner-only final step of a raid, run once TryDeployRaidFlashlightIntoHand reports the
        /// flashlight settled in hand. It gives up if the raid is ending, is no longer this bat's
        /// raid, the light has left the active hand, or the flashlight isn't spawned on the
        /// network.
        /// </summary>
        private void CompleteRaidFlashlightAttachment(FlashlightRaid raid)
        {
            if (!IsOwner ||
                raid.Ending ||
                activeFlashlightRaid != raid ||
                !RaidFlashlightIsInActiveHand(raid) ||
                !raid.Flashlight.TryGetComponent(out NetworkObject network) ||
                !network.IsSpawned)
            {
                return;
            }

            PrepareForFlashlightAttachment();
            cachedRaidFlashlight = raid.Flashlight;
            // Publishing the flashlight through the network variable lets clients find it via
            // TryGetRaidAttachmentFlashlight.
            syncedRaidFlashlight.Value = new NetworkObjectReference(network);
            raid.DeployingFlashlight = false;
            LockToRaidFlashlight(raid.Flashlight);
            SetRaidFlashlightLocked(raid.Flashlight, true);
            nextRaidStressPulseTime = 0f;
            TransitionTo(State.AttachedToFlashlight);
            // The owner applies the visuals right away. The ClientRpc then applies the same
            // generation-tagged visuals on the other clients.
            ApplyConfirmedRaidAttachmentVisuals(raid.Flashlight, raid.RaidGeneration);
            ConfirmRaidAttachmentClientRpc(new NetworkObjectReference(network), raid.RaidGeneration);
            // The drain starts only after the bat is locked on and the attachment has been
            // broadcast.
            BeginRaidFlashlightDrain(raid.Flashlight);
        }

        /// <summary>
        /// Records the raid generation so that CancelFlashlightRaidGenerationClientRpc undoes this
        /// attachment only when the cancelled generation matches it.
        /// </summary>
        private void ApplyConfirmedRaidAttachmentVisuals(
            FlashlightItem flashlight,
            int raidGeneration)
        {
            localRaidAttachmentGeneration = raidGeneration;
            cachedRaidFlashlight = flashlight;
            ApplyRaidFlashlightLock(flashlight, true);
            EnsureFlashlightAttachmentVisuals();
            attachedAnimationEnabled = true;
            ApplyAttachedAnimation(true);
            LockToRaidFlashlight(flashlight);
        }

        [ClientRpc]
        private void ConfirmRaidAttachmentClientRpc(
            NetworkObjectReference flashlightReference,
            int raidGeneration)
        {
            // A client ignores the confirmation if this generation was already cancelled there, if
            // the bat is dead or burning out, or if the flashlight can't be resolved, isn't held
            // or has been pocketed.
            if (raidGeneration <= latestCancelledFlashlightRaidGeneration ||
                isEnemyDead ||
                syncedBurningOut.Value ||
                !flashlightReference.TryGet(out NetworkObject network) ||
                !network.TryGetComponent(out FlashlightItem flashlight) ||
                !flashlight.isHeld ||
                flashlight.isPocketed)
            {
                return;
            }

            ApplyConfirmedRaidAttachmentVisuals(flashlight, raidGeneration);
        }

        /// <summary>
        /// Returns true only after the flashlight has stayed in the player's active hand for
        /// FlashlightHandSettleTime. If it was already in hand before any deployment started, being
        /// in hand is enough. Once a deployment request is underway, it must also be acknowledged
        /// by the holding client. Otherwise the method starts or continues a deployment, resends
        /// requests at intervals, and ends the raid after a timeout.
        /// </summary>
        private bool TryDeployRaidFlashlightIntoHand(FlashlightRaid raid, bool canDeploy)
        {
            bool inHand = RaidFlashlightIsInActiveHand(raid);
            if (inHand)
            {
                if (!raid.DeployingFlashlight)
                {
                    raid.OwnerConfirmedEquipped = true;
                    // HandStableSince is -1 while the light is out of hand. The first frame it is
                    // seen in hand starts the settle timer.
                    if (raid.HandStableSince < 0f)
                    {
                        raid.HandStableSince = Time.time;
                    }

                    return Time.time - raid.HandStableSince >= FlashlightHandSettleTime;
                }

                // During a deployment, being in hand without OwnerConfirmedEquipped isn't trusted.
                // The code falls through to the timeout and retry checks below.
                if (raid.OwnerConfirmedEquipped)
                {
                    if (raid.HandStableSince < 0f)
                    {
                        raid.HandStableSince = Time.time;
                    }

                    if (Time.time - raid.HandStableSince >= FlashlightHandSettleTime)
                    {
                        raid.DeployingFlashlight = false;
                        return true;
                    }
                }
            }
            else
            {
                // Leaving the hand resets the settle timer, so the settle time must pass again
                // without a break.
                raid.HandStableSince = -1f;
            }

            if (!canDeploy)
            {
                return false;
            }

            // On the first call of a deployment, the request id is set to the raid generation so
            // the client's confirmation and any later cancellation can be matched to it.
            // NextDeploymentRequestAt is set to 0 so the first request goes out at once.
            if (!raid.DeployingFlashlight)
            {
                raid.DeployingFlashlight = true;
                raid.OwnerConfirmedEquipped = false;
                raid.DeploymentRequestId = raid.RaidGeneration;
                raid.DeploymentStartedAt = Time.time;
                raid.NextDeploymentRequestAt = 0f;
            }

            // On timeout the failure cooldown is written into the raid before it ends.
            // DetachFromFlashlightRaid reads ReturnCooldown for each member's next allowed raid
            // time and for ReturnToSearch.
            if (Time.time - raid.DeploymentStartedAt >= FlashlightDeploymentTimeout)
            {
                int storedSlot = UtilityFlashlightInventory.FindStoredSlot(
                    raid.Player,
                    raid.Flashlight);
                Plugin.Logger.LogWarning(
                    "Could not deploy the raid flashlight into the player's " +
                    $"active hand. slot={storedSlot}, " +
                    $"selected={raid.Player.currentItemSlot}, " +
                    $"pocketed={raid.Flashlight.isPocketed}, " +
                    $"ownerAck={raid.OwnerConfirmedEquipped}.");
                raid.ReturnCooldown = FlashlightDeploymentFailureCooldown;
                EndFlashlightRaid(raid, false);
                return false;
            }

            if (Time.time < raid.NextDeploymentRequestAt)
            {
                return false;
            }

            // Throttles requests to one per FlashlightDeploymentRetryInterval. The RPC reaches
            // every client, and each one filters by player id.
            raid.NextDeploymentRequestAt = Time.time + FlashlightDeploymentRetryInterval;
            if (raid.Flashlight.TryGetComponent(out NetworkObject network) && network.IsSpawned)
            {
                RequestFlashlightDeploymentClientRpc(
                    new NetworkObjectReference(network),
                    raid.Player.playerClientId,
                    raid.DeploymentRequestId);
            }

            // Sending a request never counts as success. The flashlight still has to be seen in
            // hand and settled on a later call.
            return false;
        }

        private static bool RaidFlashlightIsInActiveHand(FlashlightRaid raid)
        {
            return raid.Player != null &&
                   raid.Flashlight != null &&
                   raid.Flashlight.playerHeldBy == raid.Player &&
                   raid.Flashlight.isHeld &&
                   UtilityFlashlightInventory.IsInActiveHand(raid.Player, raid.Flashlight);
        }

        /// <summary>
        /// Runs on every client, but only the client that owns the named player acts, and only if
        /// that player still holds and stores the flashlight and the request isn't cancelled. A
        /// resent request with the same id is ignored while its coroutine runs, so retries don't
        /// restart it. A different id stops the older coroutine first.
        /// </summary>
        [ClientRpc]
        private void RequestFlashlightDeploymentClientRpc(
            NetworkObjectReference flashlightReference,
            ulong playerClientId,
            int requestId)
        {
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null ||
                !player.IsOwner ||
                player.playerClientId != playerClientId ||
                !flashlightReference.TryGet(out NetworkObject network) ||
                !network.TryGetComponent(out FlashlightItem flashlight) ||
                flashlight.playerHeldBy != player ||
                !UtilityFlashlightInventory.IsStoredByPlayer(player, flashlight) ||
                requestId <= latestCancelledFlashlightRaidGeneration)
            {
                return;
            }

            if (flashlightDeploymentCoroutine != null)
            {
                if (activeLocalFlashlightDeploymentGeneration == requestId)
                {
                    return;
                }

                StopCoroutine(flashlightDeploymentCoroutine);
                flashlightDeploymentCoroutine = null;
            }

            activeLocalFlashlightDeploymentGeneration = requestId;
            flashlightDeploymentCoroutine = StartCoroutine(
                DeployFlashlightFromOwner(player, flashlight, flashlightReference, requestId)
            );
        }

        /// <summary>
        /// Client-side deployment. It waits up to 2 s for any grab animation to finish. If a
        /// two-handed item is held, it drops that item and waits up to 1.75 s for it to leave the
        /// hands. It then switches to the flashlight and needs it in the active hand for two frames
        /// in a row within 2.5 s. The result is reported to the server unless the request became
        /// stale first.
        /// </summary>
        private IEnumerator DeployFlashlightFromOwner(
            PlayerControllerB player,
            FlashlightItem flashlight,
            NetworkObjectReference flashlightReference,
            int requestId)
        {
            // Stays false if a wait times out or the switch fails, and the server is then told of
            // the failure.
            bool success = false;
            if (!LocalFlashlightDeploymentIsCurrent(requestId))
            {
                FinishLocalFlashlightDeployment(requestId);
                yield break;
            }

            if (!UtilityFlashlightInventory.IsInActiveHand(player, flashlight))
            {
                float grabDeadline = Time.time + 2f;
                while (
                    LocalFlashlightDeploymentIsCurrent(requestId) &&
                    Time.time < grabDeadline &&
                    player.isGrabbingObjectAnimation)
                {
                    yield return null;
                }

                // If the player is still grabbing after 2 s, the coroutine stops without
                // reporting. FinishLocalFlashlightDeployment clears the request, so the server's
                // next retry with the same id is accepted.
                if (!LocalFlashlightDeploymentIsCurrent(requestId) ||
                    player.isGrabbingObjectAnimation)
                {
                    FinishLocalFlashlightDeployment(requestId);
                    yield break;
                }

                // Prefers the server-side held object and falls back to the local one.
                GrabbableObject heldItem =
                    player.currentlyHeldObjectServer ?? player.currentlyHeldObject;
                bool heldItemIsTwoHanded =
                    player.twoHanded ||
                    (heldItem != null &&
                     heldItem.itemProperties != null &&
                     heldItem.itemProperties.twoHanded);
                // Only drops the item if it is the two-handed item the player holds server-side
                // and isn't the flashlight itself.
                if (heldItemIsTwoHanded &&
                    heldItem != null &&
                    heldItem != flashlight &&
                    player.currentlyHeldObjectServer == heldItem)
                {
                    player.DiscardHeldObject(false, null, default, true);
                    float dropDeadline = Time.time + 1.75f;
                    while (
                        LocalFlashlightDeploymentIsCurrent(requestId) &&
                        Time.time < dropDeadline &&
                        (player.twoHanded ||
                         UtilityFlashlightInventory.IsThrowingObject(player) ||
                         player.currentlyHeldObjectServer == heldItem ||
                         player.currentlyHeldObject == heldItem))
                    {
                        yield return null;
                    }
                }

                if (!LocalFlashlightDeploymentIsCurrent(requestId))
                {
                    FinishLocalFlashlightDeployment(requestId);
                    yield break;
                }

                // The switch is tried only once the hands are free and the flashlight is still
                // held and stored by this player.
                if (!player.twoHanded &&
                    flashlight.playerHeldBy == player &&
                    UtilityFlashlightInventory.IsStoredByPlayer(player, flashlight) &&
                    UtilityFlashlightInventory.SwitchToStoredFlashlight(player, flashlight))
                {
                    float equipDeadline = Time.time + 2.5f;
                    // Any frame out of the active hand resets the count, so the two frames must be
                    // in a row.
                    int stableFrames = 0;
                    while (
                        LocalFlashlightDeploymentIsCurrent(requestId) &&
                        Time.time < equipDeadline)
                    {
                        if (UtilityFlashlightInventory.IsInActiveHand(player, flashlight))
                        {
                            stableFrames++;
                            if (stableFrames >= 2)
                            {
                                success = true;
                                break;
                            }
                        }
                        else
                        {
                            stableFrames = 0;
                        }

                        yield return null;
                    }
                }
            }
            else
            {
                // The flashlight is already in the active hand, so nothing needs switching.
                success = true;
            }

            // Checked again after the waits, so a request cancelled meanwhile is never confirmed
            // to the server.
            if (!LocalFlashlightDeploymentIsCurrent(requestId))
            {
                FinishLocalFlashlightDeployment(requestId);
                yield break;
            }

            ConfirmFlashlightDeploymentServerRpc(
                flashlightReference,
                player.playerClientId,
                requestId,
                success);
            FinishLocalFlashlightDeployment(requestId);
        }

        /// <summary>
        /// A request counts as current only while it is newer than every cancelled generation, is
        /// the one this client is running, and the bat is spawned and alive.
        /// </summary>
        private bool LocalFlashlightDeploymentIsCurrent(int requestId)
        {
            return requestId > latestCancelledFlashlightRaidGeneration &&
                   activeLocalFlashlightDeploymentGeneration == requestId &&
                   IsSpawned &&
                   !isEnemyDead;
        }

        /// <summary>
        /// Does nothing if a newer request has taken over, so an old coroutine that finishes late
        /// can't clear the newer one's state.
        /// </summary>
        private void FinishLocalFlashlightDeployment(int requestId)
        {
            if (activeLocalFlashlightDeploymentGeneration != requestId)
            {
                return;
            }

            activeLocalFlashlightDeploymentGeneration = 0;
            flashlightDeploymentCoroutine = null;
        }

        /// <summary>
        /// Any client may call this, so the sender must be the named player's actual client. The
        /// flashlight must map to a registered raid of this bat that is still deploying under the
        /// same request id, and the player must still hold and store the flashlight. A failure
        /// report changes nothing, so the server keeps resending until its timeout.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ConfirmFlashlightDeploymentServerRpc(
            NetworkObjectReference flashlightReference,
            ulong playerClientId,
            int requestId,
            bool success,
            ServerRpcParams rpcParams = default)
        {
            PlayerControllerB player = FindPlayerByClientId(playerClientId);
            if (player == null ||
                rpcParams.Receive.SenderClientId != player.actualClientId ||
                !flashlightReference.TryGet(out NetworkObject network) ||
                !network.TryGetComponent(out FlashlightItem flashlight) ||
                !activeFlashlightRaids.TryGetValue(network.NetworkObjectId, out FlashlightRaid raid) ||
                raid.Volunteer != this ||
                !raid.DeployingFlashlight ||
                raid.DeploymentRequestId != requestId ||
                raid.Player != player ||
                raid.Flashlight != flashlight ||
                flashlight.playerHeldBy != player ||
                !flashlight.isHeld ||
                !UtilityFlashlightInventory.IsStoredByPlayer(player, flashlight))
            {
                return;
            }

            if (success)
            {
                raid.OwnerConfirmedEquipped = true;
            }
        }

        /// <summary>
        /// Lets the owner relay a cancelled generation to all clients.
        /// </summary>
        [ServerRpc]
        private void CancelFlashlightRaidGenerationServerRpc(int raidGeneration)
        {
            CancelFlashlightRaidGenerationClientRpc(raidGeneration);
        }

        [ClientRpc]
        private void CancelFlashlightRaidGenerationClientRpc(int raidGeneration)
        {
            // Kept as a running maximum, so a late or repeated cancel never lowers it. Every RPC
            // handler compares generations against it.
            latestCancelledFlashlightRaidGeneration = Mathf.Max(
                latestCancelledFlashlightRaidGeneration,
                raidGeneration
            );

            // Stops this client's deployment coroutine only if it is working on the cancelled
            // generation.
            if (activeLocalFlashlightDeploymentGeneration == raidGeneration &&
                flashlightDeploymentCoroutine != null)
            {
                StopCoroutine(flashlightDeploymentCoroutine);
                flashlightDeploymentCoroutine = null;
                activeLocalFlashlightDeploymentGeneration = 0;
            }

            // The attachment visuals are undone only when they came from the cancelled generation.
            // A newer attachment is left in place.
            if (localRaidAttachmentGeneration != raidGeneration)
            {
                return;
            }

            if (cachedRaidFlashlight != null)
            {
                ApplyRaidFlashlightLock(cachedRaidFlashlight, false);
            }

            localRaidAttachmentGeneration = 0;
            cachedRaidFlashlight = null;
            attachedAnimationEnabled = false;
            ApplyAttachedAnimation(false);
        }

        /// <summary>
        /// Linear search of all player scripts. Returns null when no round instance or player list
        /// exists.
        /// </summary>
        private static PlayerControllerB FindPlayerByClientId(ulong playerClientId)
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
            {
                return null;
            }

            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player != null && player.playerClientId == playerClientId)
                {
                    return player;
                }
            }

            return null;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the light-on check applies only when
        /// requireLightOn is set and no deployment is underway.
        /// </summary>
        private bool TryGetValidActiveRaid(out FlashlightRaid raid, bool requireLightOn)
        {
            raid = activeFlashlightRaid;
            if (raid == null ||
                raid.Ending ||
                !RaidTargetIsStillHeld(raid) ||
                requireLightOn && !raid.DeployingFlashlight && !FlashlightIsSwitchedOn(raid.Flashlight))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The flashlight must also have a battery inserted.
        /// </summary>
        private static bool RaidTargetIsStillHeld(FlashlightRaid raid)
        {
            return raid.Flashlight != null &&
                   raid.Player != null &&
                   !raid.Player.isPlayerDead &&
                   raid.Flashlight.isHeld &&
                   UtilityFlashlightInventory.IsStoredByPlayer(raid.Player, raid.Flashlight) &&
                   raid.Flashlight.playerHeldBy == raid.Player &&
                   raid.Flashlight.insertedBattery != null;
        }

        /// <summary>
        /// A raid counts as live only while its volunteer is alive, still points back at this raid
        /// and is still marked as the volunteer.
        /// </summary>
        private static bool RaidRegistrationIsActive(FlashlightRaid raid)
        {
            return raid != null &&
                   !raid.Ending &&
                   raid.Volunteer != null &&
                   !raid.Volunteer.isEnemyDead &&
                   raid.Volunteer.activeFlashlightRaid == raid &&
                   raid.Volunteer.isFlashlightRaidVolunteer;
        }

        /// <summary>
        /// Counts only a flashlight that isn't interaction-locked, is held by a living player and
        /// passes FlashlightIsUsableTarget.
        /// </summary>
        private static bool IsHeldRaidFlashlightLit(FlashlightItem flashlight)
        {
            return flashlight != null &&
                   !IsFlashlightInteractionLocked(flashlight) &&
                   flashlight.isHeld &&
                   flashlight.playerHeldBy != null &&
                   !flashlight.playerHeldBy.isPlayerDead &&
                   FlashlightIsUsableTarget(flashlight);
        }

        /// <summary>
        /// Any one of these counts as on: in use, using the helmet light, pocketed with the
        /// holder's helmet light enabled, or the bulb enabled.
        /// </summary>
        private static bool FlashlightIsSwitchedOn(FlashlightItem flashlight)
        {
            return flashlight != null &&
                   (flashlight.isBeingUsed ||
                    flashlight.usingPlayerHelmetLight ||
                    (flashlight.playerHeldBy != null &&
                     flashlight.playerHeldBy.pocketedFlashlight == flashlight &&
                     flashlight.playerHeldBy.helmetLight != null &&
                     flashlight.playerHeldBy.helmetLight.enabled) ||
                    (flashlight.flashlightBulb != null && flashlight.flashlightBulb.enabled));
        }

        /// <summary>
        /// The volunteer and dead bats are left out, so only live orbiting bats are counted.
        /// </summary>
        private static int CountRaidFollowers(FlashlightRaid raid)
        {
            int count = 0;
            foreach (LightBatAI member in raid.Members)
            {
                if (member != null && !member.isEnemyDead && member != raid.Volunteer)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Finds the lowest slot that no live follower uses, starting the scan over after each hit.
        /// With used slots {0, 1, 3}, it checks 0, then 1, then 2, and returns 2.
        /// </summary>
        private static int FindOpenRaidOrbitSlot(FlashlightRaid raid)
        {
            int slot = 0;
            bool taken;
            do
            {
                taken = false;
                foreach (LightBatAI member in raid.Members)
                {
                    if (member != null &&
                        !member.isEnemyDead &&
                        member != raid.Volunteer &&
                        member.flashlightRaidOrbitSlot == slot)
                    {
                        taken = true;
                        slot++;
                        break;
                    }
                }
            } while (taken);

            return slot;
        }

        /// <summary>
        /// Renumbers live followers 0, 1, 2 and so on in Members order, removing gaps left by dead
        /// or departed bats.
        /// </summary>
        private static void ReassignRaidOrbitSlots(FlashlightRaid raid)
        {
            int slot = 0;
            foreach (LightBatAI member in raid.Members)
            {
                if (member != null && !member.isEnemyDead && member != raid.Volunteer)
                {
                    member.flashlightRaidOrbitSlot = slot++;
                }
            }
        }

        /// <summary>
        /// With no raid left to end, any leftover attachment is still released and the bat returns
        /// to search with RaidReturnCooldown.
        /// </summary>
        private void EndOwnFlashlightRaid(bool drainCompleted)
        {
            if (activeFlashlightRaid != null)
            {
                EndFlashlightRaid(activeFlashlightRaid, drainCompleted);
            }
            else
            {
                ReleaseOrphanedRaidAttachment();
                ReturnToSearch(RaidReturnCooldown);
            }
        }

        /// <summary>
        /// Can be called more than once. Later calls only make sure the registry entry is gone. An
        /// entry is removed only if it is this raid, so a newer raid on the same flashlight id
        /// stays registered.
        /// </summary>
        private static void EndFlashlightRaid(FlashlightRaid raid, bool drainCompleted)
        {
            if (raid.Ending)
            {
                if (activeFlashlightRaids.TryGetValue(raid.FlashlightId, out FlashlightRaid registered) &&
                    registered == raid)
                {
                    activeFlashlightRaids.Remove(raid.FlashlightId);
                }

                return;
            }

            raid.Ending = true;
            if (activeFlashlightRaids.TryGetValue(raid.FlashlightId, out FlashlightRaid activeRaid) &&
                activeRaid == raid)
            {
                activeFlashlightRaids.Remove(raid.FlashlightId);
            }

            // Loops over a snapshot, so changes to Members during a detach can't affect the loop.
            LightBatAI[] members = raid.Members.ToArray();
            foreach (LightBatAI member in members)
            {
                if (member != null)
                {
                    member.DetachFromFlashlightRaid(raid, drainCompleted);
                }
            }

            raid.Members.Clear();
        }

        /// <summary>
        /// Ignores a raid this bat no longer belongs to. Membership state is cleared first, before
        /// any network calls. Only the volunteer, and only on its owner, cancels the generation on
        /// clients, clears the synced flashlight, unlocks the flashlight and either becomes
        /// energized or cancels the drain.
        /// </summary>
        private void DetachFromFlashlightRaid(FlashlightRaid raid, bool drainCompleted)
        {
            if (activeFlashlightRaid != raid)
            {
                return;
            }

            bool detachingVolunteer = isFlashlightRaidVolunteer;
            activeFlashlightRaid = null;
            isFlashlightRaidVolunteer = false;
            flashlightRaidOrbitSlot = -1;
            // Uses the raid's ReturnCooldown, which a deployment timeout sets to
            // FlashlightDeploymentFailureCooldown.
            nextFlashlightRaidAllowedTime = Time.time + raid.ReturnCooldown;

            if (detachingVolunteer && IsOwner)
            {
                // The RPC and the network variable write are skipped when the bat isn't spawned on
                // the network.
                if (IsSpawned)
                {
                    CancelFlashlightRaidGenerationServerRpc(raid.RaidGeneration);
                }

                if (drainCompleted)
                {
                    ActivateEnergizedState();
                }

                if (IsSpawned)
                {
                    syncedRaidFlashlight.Value = new NetworkObjectReference();
                }

                SetRaidFlashlightLocked(raid.Flashlight, false);
                if (!drainCompleted)
                {
                    CancelActiveDrainServerRpc();
                }
            }

            // Clears the cache only if it still points at this raid's flashlight.
            if (detachingVolunteer && cachedRaidFlashlight == raid.Flashlight)
            {
                cachedRaidFlashlight = null;
            }

            if (IsOwner && !isEnemyDead)
            {
                ReturnToSearch(raid.ReturnCooldown);
            }
        }

        private void LockToRaidFlashlight(FlashlightItem flashlight)
        {
            cachedRaidFlashlight = flashlight;
            ApplyFlashlightAttachmentTransform(flashlight);
        }

        private void LockToBurnFlashlight(FlashlightItem flashlight)
        {
            cachedBurnFlashlight = flashlight;
            ApplyFlashlightAttachmentTransform(flashlight);
        }

        /// <summary>
        /// Snaps the bat to the lamp's perch. If a player holds the lamp, it turns the bat on the
        /// horizontal plane toward that player's camera, leaving the rotation unchanged when the
        /// camera is almost straight above or below.
        /// </summary>
        private void LockToItemLamp(GrabbableObject lamp)
        {
            Vector3 perchPosition = GetItemLampPerchPosition(lamp);
            transform.position = perchPosition;
            if (lamp.isHeld && lamp.playerHeldBy != null && lamp.playerHeldBy.gameplayCamera != null)
            {
                Vector3 awayFromPlayer = lamp.playerHeldBy.gameplayCamera.transform.position - perchPosition;
                awayFromPlayer.y = 0f;
                if (awayFromPlayer.sqrMagnitude > 0.001f)
                {
                    transform.rotation = Quaternion.LookRotation(awayFromPlayer.normalized, Vector3.up);
                }
            }

            // Resets the synced position and the yaw and position history to the snapped pose, so
            // later smoothing starts from there and not from the old pose.
            serverPosition = transform.position;
            smoothedYaw = transform.eulerAngles.y;
            previousRootYaw = smoothedYaw;
            previousRootPosition = transform.position;
        }

        /// <summary>
        /// Places the bat at the flashlight's attachment pose and resets the same tracking values
        /// as LockToItemLamp.
        /// </summary>
        private void ApplyFlashlightAttachmentTransform(FlashlightItem flashlight)
        {
            transform.SetPositionAndRotation(
                GetRaidAttachmentPosition(flashlight),
                GetRaidAttachmentRotation(flashlight));
            serverPosition = transform.position;
            smoothedYaw = transform.eulerAngles.y;
            previousRootYaw = smoothedYaw;
            previousRootPosition = transform.position;
        }

        /// <summary>
        /// Prefers the flashlight from the synced network variable and caches it. Otherwise it uses
        /// the cached one, but only while it is held, not pocketed and has a holder.
        /// </summary>
        private bool TryGetRaidAttachmentFlashlight(out FlashlightItem flashlight)
        {
            if (TryGetSyncedRaidFlashlight(out flashlight))
            {
                cachedRaidFlashlight = flashlight;
                return true;
            }

            if (cachedRaidFlashlight != null &&
                cachedRaidFlashlight.isHeld &&
                !cachedRaidFlashlight.isPocketed &&
                cachedRaidFlashlight.playerHeldBy != null)
            {
                flashlight = cachedRaidFlashlight;
                return true;
            }

            flashlight = null;
            return false;
        }
    }
}
