/*
 * Drains flashlight batteries and item lamps over time on the server and mirrors each step on
 * every client. It also switches the bat between behaviour states and keeps the agent and
 * animation settings that go with each state. A server coroutine for each drain lowers the charge
 * in fixed ticks and pushes every tick through a client RPC. A finish RPC then leaves the item
 * empty on all machines. A lamp's scrap value falls with its charge; the value before draining is
 * worked out once and cached by network id, so a drain that stops and starts again scales from
 * that same value. Cancelling stops the coroutine and clears the drain bookkeeping, because a
 * stopped coroutine never reaches its own cleanup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LightBat
{
    public sealed partial class LightBatAI : EnemyAI
    {
        /// <summary>
        /// The numeric value of each member is passed to SwitchToBehaviourState as the behaviour
        /// state index, so reordering or inserting members changes which index each state uses.
        /// </summary>
        private enum State
        {
            SearchingForLight,
            Perching,
            FlyingToLight,
            Draining,
            FlyingToDroppedApparatus,
            DrainingApparatus,
            FlyingToHeldApparatus,
            PerchedOnHeldApparatus,
            CarryingApparatus,
            Fleeing,
            FlyingToRaidFlashlight,
            AttachedToFlashlight,
            OrbitingFlashlightPlayer,
            EnergizedChase,
            HoverAtApparatus,
            FlyingToFlashlightFromGround,
        }

        private enum TargetKind
        {
            None,
            FacilityLight,
            DroppedFlashlight,
            ItemLamp,
            HeldFlashlight,
            HeldLamp,
            RaidFlashlight,
            Flashlight,
        }

        /// <summary>
        /// Lights and FullIntensities are parallel arrays of equal length; each entry in
        /// FullIntensities is the intensity its light had when the lamp was first dimmed.
        /// </summary>
        private sealed class LampVisualState
        {
            public Light[] Lights;
            public float[] FullIntensities;
        }

        /// <summary>
        /// Keeps the lamp reference next to its value so that a cache entry keyed by network id is
        /// reused only for the same object.
        /// </summary>
        private sealed class LampValueState
        {
            public GrabbableObject Lamp;
            public int OriginalScrapValue;
        }

        /// <summary>
        /// Any client may request this because ownership is not required; the server clamps the
        /// duration and restarts the drain.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void DrainFlashlightServerRpc(NetworkObjectReference flashlightReference, float duration)
        {
            NetworkManager networkManager = NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
                return;

            // A client or host calling this outside the server stage writes the arguments and
            // sends them to the server; the body below runs only on the pass where the server
            // executes the call.
            if (__rpc_exec_stage != __RpcExecStage.Server && (networkManager.IsClient || networkManager.IsHost))
            {
                FastBufferWriter bufferWriter = __beginSendServerRpc(4034389065u, default, RpcDelivery.Reliable);
                bufferWriter.WriteValueSafe(in flashlightReference, default);
                bufferWriter.WriteValueSafe(in duration, default);
                __endSendServerRpc(ref bufferWriter, 4034389065u, default, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Server || (!networkManager.IsServer && !networkManager.IsHost))
                return;

            __rpc_exec_stage = __RpcExecStage.None;
            // Nothing happens if the reference no longer resolves, the object has no
            // FlashlightItem, or the flashlight has no battery.
            if (!flashlightReference.TryGet(out NetworkObject networkObject) ||
                !networkObject.TryGetComponent(out FlashlightItem flashlight) ||
                flashlight.insertedBattery == null)
                return;

            // Each bat runs only one flashlight drain, so a new request replaces any drain already
            // in progress.
            if (flashlightDrainCoroutine != null)
            {
                StopCoroutine(flashlightDrainCoroutine);
            }

            // The duration is held between 0.5 and 30 seconds, so a request for 60 drains over 30
            // and a request for 0.1 drains over 0.5.
            flashlightDrainCoroutine = StartCoroutine(
                DrainFlashlightOnServer(flashlight, flashlightReference, Mathf.Clamp(duration, 0.5f, 30f)));
        }

        /// <summary>
        /// Lowers the charge in a straight line from its starting value to zero, in 0.25 second
        /// ticks, and syncs the charge as a whole percentage after each tick.
        /// </summary>
        private IEnumerator DrainFlashlightOnServer(
            FlashlightItem flashlight,
            NetworkObjectReference flashlightReference,
            float duration)
        {
            float startingCharge = flashlight.insertedBattery.charge;
            float elapsed = 0f;

            while (elapsed < duration && flashlight != null && flashlight.insertedBattery != null)
            {
                // Elapsed time grows before the charge is applied, so the first tick already
                // drains. For example, with a duration of 2 and a starting charge of 0.8, the
                // first tick gives remaining 0.875 and charge 0.7.
                elapsed += 0.25f;
                float remaining = 1f - Mathf.Clamp01(elapsed / duration);
                // Taking the minimum means the drain never raises a charge that has already fallen
                // faster by other means.
                float charge = Mathf.Min(flashlight.insertedBattery.charge, startingCharge * remaining);
                flashlight.insertedBattery.charge = charge;
                flashlight.insertedBattery.empty = charge <= 0f;
                flashlight.SyncBatteryClientRpc(Mathf.RoundToInt(charge * 100f));
                yield return new WaitForSeconds(0.25f);
            }

            // If the flashlight object was destroyed, no final state is sent.
            if (flashlight == null)
            {
                flashlightDrainCoroutine = null;
                yield break;
            }

            // This also runs when the loop ended because the battery became null, so the
            // flashlight always ends up with an empty battery.
            flashlight.insertedBattery = new Battery(true, 0f);
            flashlight.SyncBatteryClientRpc(0);
            flashlightDrainCoroutine = null;
            FinishFlashlightDrainClientRpc(flashlightReference);
        }

        /// <summary>
        /// Ownership is required, so a client that does not own the bat logs an error and sends
        /// nothing.
        /// </summary>
        [ServerRpc]
        private void CancelActiveDrainServerRpc()
        {
            NetworkManager networkManager = NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
                return;

            if (__rpc_exec_stage != __RpcExecStage.Server && (networkManager.IsClient || networkManager.IsHost))
            {
                if (!IsOwner)
                {
                    if (networkManager.LogLevel <= LogLevel.Normal)
                        Debug.LogError(
                            "Only the owner can invoke a ServerRpc that requires ownership!");
                    return;
                }

                FastBufferWriter bufferWriter = __beginSendServerRpc(1704042943u, default, RpcDelivery.Reliable);
                __endSendServerRpc(ref bufferWriter, 1704042943u, default, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Server || (!networkManager.IsServer && !networkManager.IsHost))
                return;

            __rpc_exec_stage = __RpcExecStage.None;

            // A stopped flashlight drain keeps whatever charge was last synced; it is not
            // restored.
            if (flashlightDrainCoroutine != null)
            {
                StopCoroutine(flashlightDrainCoroutine);
                flashlightDrainCoroutine = null;
            }

            StopActiveLampDrainOnServer();
            // Facility drains run as coroutines on each client, so every client is told to stop
            // its own coroutine.
            CancelFacilityDrainClientRpc();
        }

        [ClientRpc]
        public void CancelFacilityDrainClientRpc()
        {
            NetworkManager networkManager = NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
                return;

            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                FastBufferWriter bufferWriter = __beginSendClientRpc(291995051u, default, RpcDelivery.Reliable);
                __endSendClientRpc(ref bufferWriter, 291995051u, default, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Execute || (!networkManager.IsClient && !networkManager.IsHost))
                return;

            __rpc_exec_stage = __RpcExecStage.None;

            if (facilityDrainCoroutine == null)
                return;

            StopCoroutine(facilityDrainCoroutine);
            facilityDrainCoroutine = null;
        }

        /// <summary>
        /// On each client, replaces the battery with an empty one, turns the flashlight off, and
        /// plays the out-of-battery clip when both the audio source and the clip are set.
        /// </summary>
        [ClientRpc]
        public void FinishFlashlightDrainClientRpc(NetworkObjectReference flashlightReference)
        {
            NetworkManager networkManager = NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
                return;

            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                FastBufferWriter bufferWriter = __beginSendClientRpc(340133216u, default, RpcDelivery.Reliable);
                bufferWriter.WriteValueSafe(in flashlightReference, default);
                __endSendClientRpc(ref bufferWriter, 340133216u, default, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Execute || (!networkManager.IsClient && !networkManager.IsHost))
                return;

            __rpc_exec_stage = __RpcExecStage.None;
            if (!flashlightReference.TryGet(out NetworkObject networkObject) ||
                !networkObject.TryGetComponent(out FlashlightItem flashlight))
                return;

            flashlight.insertedBattery = new Battery(true, 0f);
            flashlight.SwitchFlashlight(false);
            if (flashlight.flashlightAudio != null && flashlight.outOfBatteriesClip != null)
            {
                flashlight.flashlightAudio.PlayOneShot(flashlight.outOfBatteriesClip);
            }
        }

        [ServerRpc]
        private void DrainItemLampServerRpc(NetworkObjectReference lampReference)
        {
            NetworkManager networkManager = NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
                return;

            if (__rpc_exec_stage != __RpcExecStage.Server && (networkManager.IsClient || networkManager.IsHost))
            {
                if (!IsOwner)
                {
                    if (networkManager.LogLevel <= LogLevel.Normal)
                        Debug.LogError(
                            "Only the owner can invoke a ServerRpc that requires ownership!");
                    return;
                }

                FastBufferWriter bufferWriter = __beginSendServerRpc(4217082881u, default, RpcDelivery.Reliable);
                bufferWriter.WriteValueSafe(in lampReference, default);
                __endSendServerRpc(ref bufferWriter, 4217082881u, default, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Server || (!networkManager.IsServer && !networkManager.IsHost))
                return;

            __rpc_exec_stage = __RpcExecStage.None;
            // The request is ignored unless this bat's current target is still this item lamp, the
            // lamp is still usable, and no other bat has reserved it.
            if (!lampReference.TryGet(out NetworkObject networkObject) ||
                !networkObject.TryGetComponent(out GrabbableObject lamp) ||
                targetKind != TargetKind.ItemLamp ||
                targetLamp != lamp ||
                !LampIsUsableTarget(lamp) ||
                LampIsReservedByAnotherBat(lamp))
                return;

            ulong lampId = networkObject.NetworkObjectId;
            // An id in the active set that is not this bat's own current drain means another drain
            // already owns the lamp, so that drain is left alone.
            if (activeLampDrains.Contains(lampId) && (!hasActiveLampDrain || activeLampDrainId != lampId))
            {
                return;
            }

            // Any earlier lamp drain of this bat is stopped first, so the bat drains at most one
            // lamp at a time.
            StopActiveLampDrainOnServer();
            activeLampDrainId = lampId;
            hasActiveLampDrain = true;
            activeLampDrains.Add(lampId);

            // Every lamp drain lasts 12 seconds. The original value is fetched or rebuilt before
            // the drain starts, so the scrap value is always scaled from the undrained value.
            int originalScrapValue = GetOriginalLampScrapValue(lampId, lamp);
            lampDrainCoroutine = StartCoroutine(DrainItemLampOnServer(
                lamp,
                lampReference,
                lampId,
                originalScrapValue,
                12f));
        }

        private IEnumerator DrainItemLampOnServer(
            GrabbableObject lamp,
            NetworkObjectReference lampReference,
            ulong lampId,
            int originalScrapValue,
            float duration)
        {
            // A missing battery counts as full. A nearly empty one, at 0.01 or below, is also
            // treated as full, so the drain has a range to animate over.
            float startingCharge = Mathf.Clamp01(lamp.insertedBattery?.charge ?? 1f);
            if (startingCharge <= 0.01f)
            {
                startingCharge = 1f;
            }

            float elapsed = 0f;

            // The drain stops early if the lamp is destroyed, becomes discharged, or leaves the
            // facility.
            while (elapsed < duration && lamp != null && !LampIsDischarged(lamp) && LampIsInsideFacility(lamp))
            {
                // Each wait lasts 0.2 seconds or whatever is left of the duration, whichever is
                // shorter, and conditions are checked again after the wait because the lamp may
                // have changed meanwhile.
                float tickDuration = Mathf.Min(0.2f, duration - elapsed);
                yield return new WaitForSeconds(tickDuration);

                if (lamp == null || LampIsDischarged(lamp) || !LampIsInsideFacility(lamp))
                {
                    break;
                }

                elapsed += tickDuration;
                // The final tick is not applied here; reaching the full duration hands over to the
                // completion block, which sets the discharged state in one step.
                if (elapsed >= duration)
                {
                    break;
                }

                float remaining = 1f - Mathf.Clamp01(elapsed / duration);
                float charge = startingCharge * remaining;
                int currentScrapValue = CalculateLampScrapValue(originalScrapValue, charge);
                lamp.insertedBattery = new Battery(charge <= 0f, charge);
                lamp.SetScrapValue(currentScrapValue);
                ApplyItemLampDrainClientRpc(lampReference, charge, currentScrapValue);
            }

            // Completion needs the full duration to have passed while the lamp is still present,
            // not yet discharged, and inside the facility; otherwise the partial charge and value
            // stay as they were.
            bool completed = lamp != null && !LampIsDischarged(lamp) && LampIsInsideFacility(lamp) && elapsed >= duration;
            if (completed)
            {
                lamp.insertedBattery = new Battery(true, 0f);
                lamp.isBeingUsed = false;
                int dischargedValue = CalculateLampScrapValue(originalScrapValue, 0f);
                lamp.SetScrapValue(dischargedValue);
                if (!DischargedLampRegistry.SpawnState(lamp, dischargedValue))
                {
                    Plugin.Logger.LogError("Could not spawn the replicated Discharged lamp state.");
                }

                FinishItemLampDrainClientRpc(lampReference, dischargedValue);
                // The cached original value is dropped only when the drain completes, so a lamp
                // whose drain was cut short keeps its original value for the next drain.
                lampValueStates.Remove(lampId);
            }

            // This cleanup runs whether or not the drain completed; a drain stopped through
            // StopCoroutine never reaches it, which is why StopActiveLampDrainOnServer repeats it.
            activeLampDrains.Remove(lampId);
            if (activeLampDrainId == lampId)
            {
                activeLampDrainId = 0;
                hasActiveLampDrain = false;
            }

            lampDrainCoroutine = null;
        }

        [ClientRpc]
        private void ApplyItemLampDrainClientRpc(NetworkObjectReference lampReference, float charge, int scrapValue)
        {
            NetworkManager networkManager = NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
                return;

            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                FastBufferWriter bufferWriter = __beginSendClientRpc(958969641u, default, RpcDelivery.Reliable);
                bufferWriter.WriteValueSafe(in lampReference, default);
                bufferWriter.WriteValueSafe(in charge, default);
                BytePacker.WriteValueBitPacked(bufferWriter, scrapValue);
                __endSendClientRpc(ref bufferWriter, 958969641u, default, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Execute || (!networkManager.IsClient && !networkManager.IsHost))
                return;

            __rpc_exec_stage = __RpcExecStage.None;
            if (!lampReference.TryGet(out NetworkObject networkObject) ||
                !networkObject.TryGetComponent(out GrabbableObject lamp))
                return;

            // Values received are clamped again on each client before they are applied to the
            // battery, the scrap value and the light level.
            charge = Mathf.Clamp01(charge);
            lamp.insertedBattery = new Battery(charge <= 0f, charge);
            lamp.SetScrapValue(Mathf.Max(0, scrapValue));
            SetItemLampLightLevel(lamp, charge);
        }

        /// <summary>
        /// Rebuilds the undrained value by dividing the displayed value by the value ratio for the
        /// current charge. For example, a displayed 30 with a ratio of 0.6 gives 50. The result is
        /// never below the displayed value. A zero or negative displayed value gives 0.
        /// </summary>
        private static int GetOriginalLampScrapValue(ulong lampId, GrabbableObject lamp)
        {
            // A cached entry is reused only when it belongs to this exact lamp object, so a
            // network id taken over by another object is recalculated.
            if (lampValueStates.TryGetValue(lampId, out LampValueState existing) &&
                existing.Lamp == lamp)
            {
                return existing.OriginalScrapValue;
            }
            else
            {
                float remainingRatio = Mathf.Clamp01(lamp.insertedBattery?.charge ?? 1f);
                float displayedValueRatio = Mathf.Lerp(DischargedLampValueMultiplier, 1f, remainingRatio);
                int displayedScrapValue = Mathf.Max(0, lamp.scrapValue);
                int originalScrapValue = displayedScrapValue > 0
                    ? Mathf.Max(
                        displayedScrapValue,
                        Mathf.RoundToInt(displayedScrapValue / Mathf.Max(0.001f, displayedValueRatio)))
                    : 0;

                lampValueStates[lampId] = new LampValueState
                {
                    Lamp = lamp,
                    OriginalScrapValue = originalScrapValue,
                };

                return originalScrapValue;
            }
        }

        /// <summary>
        /// Maps the charge linearly between DischargedLampValueMultiplier at empty and 1 at full,
        /// then scales the original value by that ratio. For example, an original value of 50 at a
        /// ratio of 0.6 gives 30. Any positive original value yields at least 1.
        /// </summary>
        private static int CalculateLampScrapValue(int originalScrapValue, float remainingCharge)
        {
            if (originalScrapValue <= 0)
            {
                return 0;
            }

            float displayedValueRatio = Mathf.Lerp(DischargedLampValueMultiplier, 1f, Mathf.Clamp01(remainingCharge));
            return Mathf.Max(1, Mathf.RoundToInt(originalScrapValue * displayedValueRatio));
        }

        [ClientRpc]
        private void FinishItemLampDrainClientRpc(NetworkObjectReference lampReference, int dischargedValue)
        {
            NetworkManager networkManager = NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
                return;

            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                FastBufferWriter bufferWriter = __beginSendClientRpc(3499022575u, default, RpcDelivery.Reliable);
                bufferWriter.WriteValueSafe(in lampReference, default);
                BytePacker.WriteValueBitPacked(bufferWriter, dischargedValue);
                __endSendClientRpc(ref bufferWriter, 3499022575u, default, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Execute || (!networkManager.IsClient && !networkManager.IsHost))
                return;

            __rpc_exec_stage = __RpcExecStage.None;
            if (!lampReference.TryGet(out NetworkObject networkObject) ||
                !networkObject.TryGetComponent(out GrabbableObject lamp))
                return;

            // The cached full intensities are removed after the lights are set to zero, so a later
            // dimming of this lamp would record the lights' current intensities as the new full
            // values.
            SetItemLampLightLevel(lamp, 0f);
            lampVisualStates.Remove(lamp.GetInstanceID());
            DischargedLampRegistry.ApplyState(lamp, dischargedValue);
        }

        /// <summary>
        /// The first call for a lamp records each light's intensity as its full value, and every
        /// later call scales from those values, so repeated dimming never compounds. Lights at or
        /// below 0.001 are switched off.
        /// </summary>
        private static void SetItemLampLightLevel(GrabbableObject lamp, float remaining)
        {
            int lampId = lamp.GetInstanceID();
            if (!lampVisualStates.TryGetValue(lampId, out LampVisualState state))
            {
                Light[] lights = GetItemLampLights(lamp);
                float[] fullIntensities = new float[lights.Length];
                for (int i = 0; i < lights.Length; i++)
                {
                    fullIntensities[i] = lights[i] != null ? lights[i].intensity : 0f;
                }

                state = new LampVisualState
                {
                    Lights = lights,
                    FullIntensities = fullIntensities,
                };
                lampVisualStates[lampId] = state;
            }

            remaining = Mathf.Clamp01(remaining);
            for (int i = 0; i < state.Lights.Length; i++)
            {
                Light light = state.Lights[i];
                if (light == null)
                    continue;

                light.intensity = state.FullIntensities[i] * remaining;
                light.enabled = remaining > 0.001f;
            }
        }

        /// <summary>
        /// Removes cached lamp states whose lights have all been destroyed, including states with
        /// no lights at all. Ids are collected first because the dictionary cannot change while it
        /// is being enumerated.
        /// </summary>
        private static void PruneLampVisualStates()
        {
            List<int> invalidIds = null;
            foreach (KeyValuePair<int, LampVisualState> pair in lampVisualStates)
            {
                bool hasValidLight = false;
                foreach (Light light in pair.Value.Lights)
                {
                    if (light != null)
                    {
                        hasValidLight = true;
                        break;
                    }
                }

                if (hasValidLight)
                    continue;

                invalidIds ??= new List<int>();
                invalidIds.Add(pair.Key);
            }

            if (invalidIds == null)
                return;

            foreach (int invalidId in invalidIds)
            {
                _ = lampVisualStates.Remove(invalidId);
            }
        }

        /// <summary>
        /// Needed because StopCoroutine skips the coroutine's own cleanup. Without it the lamp id
        /// would stay in the active set and block later drains of that lamp.
        /// </summary>
        private void StopActiveLampDrainOnServer()
        {
            if (lampDrainCoroutine != null)
            {
                StopCoroutine(lampDrainCoroutine);
                lampDrainCoroutine = null;
            }

            if (hasActiveLampDrain)
            {
                _ = activeLampDrains.Remove(activeLampDrainId);
                activeLampDrainId = 0;
                hasActiveLampDrain = false;
            }
        }

        /// <summary>
        /// The state timer resets on every transition. Stationary states shrink the agent and turn
        /// off avoidance. Flying states reset the stall baseline to the current path distance and
        /// time. Attached states switch on the attached animation.
        /// </summary>
        private void TransitionTo(State newState)
        {
            stateTimer = 0f;
            SetPerchedNavigationMode(
                newState == State.Perching ||
                newState == State.Draining ||
                newState == State.AttachedToFlashlight ||
                newState == State.PerchedOnHeldApparatus ||
                newState == State.CarryingApparatus ||
                newState == State.DrainingApparatus);
            if (newState == State.FlyingToLight ||
                newState == State.FlyingToRaidFlashlight ||
                newState == State.FlyingToHeldApparatus ||
                newState == State.FlyingToDroppedApparatus)
            {
                bestTargetPathDistance = targetPathDistance;
                timeAtLastTargetProgress = Time.time;
            }

            SetAttachedAnimationState(
                newState == State.AttachedToFlashlight ||
                newState == State.PerchedOnHeldApparatus ||
                newState == State.CarryingApparatus ||
                newState == State.DrainingApparatus);
            base.SwitchToBehaviourState((int)newState);
        }

        private void SetAttachedAnimationState(bool attached)
        {
            // Leaving early when the value is unchanged stops repeated transitions from sending
            // the same RPC again.
            if (attachedAnimationEnabled == attached)
                return;

            attachedAnimationEnabled = attached;
            ApplyAttachedAnimation(attached);

            // Only the owner spreads the change. A server owner sends the client RPC directly,
            // while a client owner goes through the server, which relays it to all clients.
            if (!IsOwner)
                return;

            if (IsServer)
            {
                SetAttachedAnimationClientRpc(attached);
            }
            else
            {
                SetAttachedAnimationServerRpc(attached);
            }
        }

        private void ApplyAttachedAnimation(bool attached)
        {
            // The bool is set only when the controller has that parameter.
            if (creatureAnimator != null &&
                HasAnimatorParameter(creatureAnimator, "AttachedToFlashlight"))
            {
                creatureAnimator.SetBool("AttachedToFlashlight", attached);
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void SetAttachedAnimationServerRpc(bool attached)
        {
            NetworkManager networkManager = NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
                return;

            if (__rpc_exec_stage != __RpcExecStage.Server && (networkManager.IsClient || networkManager.IsHost))
            {
                FastBufferWriter bufferWriter = __beginSendServerRpc(2064685847u, default, RpcDelivery.Reliable);
                bufferWriter.WriteValueSafe(in attached, default);
                __endSendServerRpc(ref bufferWriter, 2064685847u, default, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Server || (!networkManager.IsServer && !networkManager.IsHost))
                return;

            __rpc_exec_stage = __RpcExecStage.None;
            SetAttachedAnimationClientRpc(attached);
        }

        [ClientRpc]
        private void SetAttachedAnimationClientRpc(bool attached)
        {
            NetworkManager networkManager = NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
                return;

            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                FastBufferWriter bufferWriter = __beginSendClientRpc(1591598730u, default, RpcDelivery.Reliable);
                bufferWriter.WriteValueSafe(in attached, default);
                __endSendClientRpc(ref bufferWriter, 1591598730u, default, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Execute || (!networkManager.IsClient && !networkManager.IsHost))
                return;

            __rpc_exec_stage = __RpcExecStage.None;
            attachedAnimationEnabled = attached;
            ApplyAttachedAnimation(attached);
            // On clients, turning attachment on also locks the bat onto the synced raid
            // flashlight, if one resolves, and prepares the attachment visuals.
            if (attached && TryGetSyncedRaidFlashlight(out FlashlightItem raidFlashlight))
            {
                cachedRaidFlashlight = raidFlashlight;
                EnsureFlashlightAttachmentVisuals();
                LockToRaidFlashlight(raidFlashlight);
            }
        }

        private void SetPerchedNavigationMode(bool perched)
        {
            if (agent == null)
                return;

            // Position updates from the agent stay off in every mode, so the agent never moves the
            // transform itself.
            agent.updatePosition = false;
            agent.radius = perched ? PerchedAgentRadius : ActiveAgentRadius;
            agent.obstacleAvoidanceType = perched
                ? ObstacleAvoidanceType.NoObstacleAvoidance
                : ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        }

        private void ReturnToSearch(float cooldown = 0.5f)
        {
            // Only the owner can send the cancel request, and only a bat in the Draining state has
            // one to cancel.
            if (IsOwner && currentBehaviourStateIndex == (int)State.Draining)
            {
                CancelActiveDrainServerRpc();
            }

            fleeFromPlayer = null;
            fleeDestination = transform.position;
            ClearTarget();
            retargetCooldown = cooldown;
            // A search already in progress is kept and not restarted from the current position.
            if (!currentSearch.inProgress)
            {
                StartSearch(transform.position, wideSearch);
            }
            TransitionTo(State.SearchingForLight);
        }

        private void ClearTarget()
        {
            // Reservations are released while the target fields still hold the current target.
            ReleaseFacilityPerchSlot();
            ReleaseItemLampReservation();
            targetKind = TargetKind.None;
            targetFacilityLightIndex = -1;
            targetFlashlight = null;
            targetLamp = null;
            targetNavigationPosition = Vector3.zero;
            // An infinite distance counts as no target and is the value TransitionTo copies as the
            // stall baseline.
            targetPathDistance = float.PositiveInfinity;
            if (IsOwner)
            {
                // Only the owner writes the synced climb flag.
                syncedFinalClimb.Value = false;
            }
        }
        private void StopMoving()
        {
            moveTowardsDestination = false;
            agent.speed = 0f;
            // ResetPath is called only on an enabled agent on the NavMesh, because Unity reports
            // an error otherwise.
            if (agent.enabled && agent.isOnNavMesh)
            {
                agent.ResetPath();
            }
        }

        /// <summary>
        /// Runs only while the bat is alive and burning out. It holds the bat still and pins it to
        /// the first synced burn target that resolves, checking the flashlight first, then the
        /// lamp, then the apparatus.
        /// </summary>
        private void MaintainSunlightBurnAttachment()
        {
            if (isEnemyDead || !syncedBurningOut.Value)
                return;

            moveTowardsDestination = false;
            if (IsOwner && agent != null)
            {
                agent.speed = 0f;
                if (agent.enabled && agent.isOnNavMesh && agent.hasPath)
                {
                    agent.ResetPath();
                }
            }

            if (TryGetSyncedBurnFlashlight(out FlashlightItem burnFlashlight))
            {
                LockToBurnFlashlight(burnFlashlight);
            }
            else if (TryGetSyncedBurnLamp(out GrabbableObject burnLamp))
            {
                LockToItemLamp(burnLamp);
            }
            else if (TryGetSyncedBurnApparatus(out LungProp burnApparatus, out int burnApparatusSlot))
            {
                LockToApparatus(burnApparatus, burnApparatusSlot);
            }

            // The visual root goes back to its starting local pose, so no movement offset stays
            // applied while the bat is pinned.
            if (visualRoot != null)
            {
                visualRoot.localPosition = visualRootStartPosition;
                visualRoot.localRotation = Quaternion.identity;
            }
        }
    }

}
