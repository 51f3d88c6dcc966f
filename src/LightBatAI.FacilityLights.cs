using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using LightBat;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
namespace LightBat
{
	public sealed partial class LightBatAI : EnemyAI
	{
		private void ReleaseFacilityPerchSlot()
		{
			if (reservedFacilityAnimatorId >= 0 && sharedFacilityLights.TryGetValue(reservedFacilityAnimatorId, out var state))
			{
				state.PerchSlots.Remove(reservedPerchOwnerId);
			}
			reservedFacilityAnimatorId = -1;
			reservedPerchOwnerId = 0uL;
			reservedPerchSlot = -1;
			reservedPerchOffset = Vector3.zero;
		}
		private bool LampIsReservedByAnotherBat(GrabbableObject lamp)
		{
			if ((UnityEngine.Object)lamp != (UnityEngine.Object)null && reservedItemLamps.TryGetValue(lamp.GetInstanceID(), out var ownerId))
			{
				return ownerId != GetStablePerchOwnerId();
			}
			return false;
		}
		private void ReserveItemLamp(GrabbableObject lamp)
		{
			// A bat holds at most one lamp reservation, so any earlier one is dropped first.
			ReleaseItemLampReservation();
			if (!((UnityEngine.Object)lamp == (UnityEngine.Object)null))
			{
				int instanceId = lamp.GetInstanceID();
				reservedItemLamps[instanceId] = GetStablePerchOwnerId();
				reservedLampInstanceId = instanceId;
			}
		}
		private void ReleaseItemLampReservation()
		{
			// Removes the entry only if this bat still owns it, so another bat's claim under the
			// same ID survives.
			if (reservedLampInstanceId >= 0 && reservedItemLamps.TryGetValue(reservedLampInstanceId, out var ownerId) && ownerId == GetStablePerchOwnerId())
			{
				reservedItemLamps.Remove(reservedLampInstanceId);
			}
			reservedLampInstanceId = -1;
		}
		private Vector3 GetTargetPosition()
		{
			if (targetKind == TargetKind.FacilityLight && TryGetFacilityAnimator(targetFacilityLightIndex, out var animator))
			{
				return GetFacilityPerchPosition(animator);
			}
			if (targetKind == TargetKind.Flashlight && (UnityEngine.Object)targetFlashlight != (UnityEngine.Object)null)
			{
				State state = (State)((EnemyAI)this).currentBehaviourStateIndex;
				// Raid states attach to the flashlight itself instead of perching near it.
				if (state == State.FlyingToRaidFlashlight || state == State.AttachedToFlashlight)
				{
					return GetRaidAttachmentPosition(targetFlashlight);
				}
				return GetFlashlightPerchPosition(targetFlashlight);
			}
			if (targetKind == TargetKind.ItemLamp && (UnityEngine.Object)targetLamp != (UnityEngine.Object)null)
			{
				return GetItemLampPerchPosition(targetLamp);
			}
			return ((Component)this).transform.position;
		}
		private Vector3 GetFacilityPerchPosition(Animator animator)
		{
			Vector3 facilityPerchCenter = GetFacilityPerchCenter(animator);
			// The slot offset applies only to the fixture it was reserved on. Any other fixture
			// gets its centre.
			if (reservedPerchSlot < 0 || reservedFacilityAnimatorId != animator.GetInstanceID())
			{
				return facilityPerchCenter;
			}
			return facilityPerchCenter + reservedPerchOffset;
		}
		private static Vector3 GetFacilityPerchCenter(Animator animator)
		{
			Vector3 vector = ((Component)animator).transform.position + Vector3.down * 0.25f;
			Light[] facilityLights = GetFacilityLights(animator);
			foreach (Light light in facilityLights)
			{
				if (IsUsableFacilityLight(light))
				{
					// Uses the first usable light 0.25 below it, or the animator's own position if
					// none is lit.
					vector = ((Component)light).transform.position + Vector3.down * 0.25f;
					break;
				}
			}
			return vector;
		}
		private static Vector3 CalculateFacilityPerchOffset(Animator animator, int perchSlot)
		{
			int num = perchSlot / 12;
			int num2 = PerchSlotOrder[perchSlot % 12];
			// Slots fill rings of 12, 30 degrees apart, and each outer ring turns 15 degrees and
			// widens by 0.42. Slot 13 is ring 1 at PerchSlotOrder[1] * 30 + 15 degrees, radius
			// 0.28 + 0.42 = 0.70.
			float num3 = ((float)num2 * 30f + (float)num * 15f) * (MathF.PI / 180f);
			float num4 = 0.28f + (float)num * 0.42f;
			Vector3 requestedOffset = new Vector3(Mathf.Cos(num3) * num4, 0f, Mathf.Sin(num3) * num4);
			return ClampPerchOffsetAgainstWalls(animator, GetFacilityPerchCenter(animator), requestedOffset);
		}
		private static Vector3 ClampPerchOffsetAgainstWalls(Animator animator, Vector3 perchCenter, Vector3 requestedOffset)
		{
			if ((UnityEngine.Object)StartOfRound.Instance == (UnityEngine.Object)null || requestedOffset.sqrMagnitude < 0.001f)
			{
				return requestedOffset;
			}
			float num = requestedOffset.magnitude;
			Vector3 vector = requestedOffset / num;
			int num2 = Physics.SphereCastNonAlloc(perchCenter, 0.16f, vector, perchProbeHits, num, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
			float num3 = num;
			for (int i = 0; i < num2; i++)
			{
				RaycastHit raycastHit = perchProbeHits[i];
				// Hits on the fixture's own children are ignored, and hits at 0.03 or closer count
				// as starting overlaps. Otherwise a lamp's housing or the surface it sits on would
				// collapse every offset to zero.
				if (!((UnityEngine.Object)raycastHit.collider == (UnityEngine.Object)null || ((Component)raycastHit.collider).transform.IsChildOf(((Component)animator).transform)) && !(raycastHit.distance <= 0.03f))
				{
					// Stops 0.08 short of the wall. A 0.70 request with a wall at 0.50 gives 0.42,
					// and a wall nearer than 0.08 gives 0.
					num3 = Mathf.Min(num3, raycastHit.distance - 0.08f);
				}
			}
			return vector * Mathf.Max(0f, num3);
		}
		private static Vector3 GetFlashlightPerchPosition(FlashlightItem flashlight)
		{
			if ((UnityEngine.Object)((GrabbableObject)flashlight).playerHeldBy != (UnityEngine.Object)null)
			{
				Transform transform = ((Component)((GrabbableObject)flashlight).playerHeldBy.gameplayCamera).transform;
				// For a held flashlight, the perch is 0.65 in front of the holder's camera and
				// 0.12 below it.
				return transform.position + transform.forward * 0.65f - transform.up * 0.12f;
			}
			return ((Component)flashlight).transform.position + Vector3.up * 0.65f;
		}
		private static Vector3 GetItemLampPerchPosition(GrabbableObject lamp)
		{
			Vector3? vector = null;
			Light[] itemLampLights = GetItemLampLights(lamp);
			foreach (Light light in itemLampLights)
			{
				if ((UnityEngine.Object)light != (UnityEngine.Object)null && ((Component)light).gameObject.activeInHierarchy && ((Behaviour)light).enabled && light.intensity > 0.01f)
				{
					vector = ((Component)light).transform.position;
					break;
				}
			}
			if ((UnityEngine.Object)lamp.mainObjectRenderer != (UnityEngine.Object)null)
			{
				Bounds bounds = ((Renderer)lamp.mainObjectRenderer).bounds;
				// The perch sits 0.28 below the lit bulb, or below the renderer's top if nothing
				// is lit, centred on the renderer.
				float num = (vector.HasValue ? (vector.Value.y - 0.28f) : (bounds.max.y - 0.28f));
				return new Vector3(bounds.center.x, num, bounds.center.z);
			}
			if (vector.HasValue)
			{
				return vector.Value + Vector3.down * 0.28f;
			}
			return ((Component)lamp).transform.position + Vector3.up * 0.6f;
		}
		private bool TryGetReachableNavigationPosition(Vector3 targetPosition, out Vector3 navigationPosition, out float pathDistance)
		{
			navigationPosition = Vector3.zero;
			pathDistance = float.PositiveInfinity;
			if (!((Behaviour)agent).enabled || !agent.isOnNavMesh)
			{
				return false;
			}
			NavMeshHit hit;
			if (!NavMesh.SamplePosition(targetPosition, out hit, 3f, agent.areaMask))
			{
				// Ceiling lights can be more than 3 m above the floor, so this samples again at
				// the agent's own height.
				Vector3 sourcePosition = targetPosition;
				sourcePosition.y = agent.nextPosition.y;
				if (!NavMesh.SamplePosition(sourcePosition, out hit, 3f, agent.areaMask))
				{
					return false;
				}
			}
			// Rejects nav points more than 1.15 sideways from the target, where the bat could not
			// perch.
			if (HorizontalDistance(hit.position, targetPosition) > 1.15f)
			{
				return false;
			}
			if (reusableCandidatePath == null)
			{
				reusableCandidatePath = new NavMeshPath();
			}
			// The path object is reused, so its corners are overwritten by the next candidate.
			NavMeshPath path = reusableCandidatePath;
			if (!agent.CalculatePath(hit.position, path) || path.status != NavMeshPathStatus.PathComplete)
			{
				return false;
			}
			navigationPosition = hit.position;
			pathDistance = GetPathDistance(path);
			return true;
		}
		private bool FacilityTargetHasClearApproach(Vector3 navigationPosition, Vector3 targetPosition)
		{
			if ((UnityEngine.Object)StartOfRound.Instance == (UnityEngine.Object)null)
			{
				return true;
			}
			// The bat rises at least 0.65, aims for 0.35 below the target, and never goes above
			// cruise height. A target 3.0 above the nav point gives min(cruise, 2.65).
			float num = Mathf.Max(0.65f, targetPosition.y - navigationPosition.y - 0.35f);
			float num2 = Mathf.Min(GetCruiseHeight(), num);
			Vector3 vector = navigationPosition + Vector3.up * num2;
			Vector3 vector2 = targetPosition - vector;
			float magnitude = vector2.magnitude;
			if (magnitude <= 0.28f)
			{
				return true;
			}
			vector2 /= magnitude;
			RaycastHit raycastHit;
			// The last 0.28 is left out of the cast so the fixture itself does not count as an
			// obstacle.
			return !Physics.SphereCast(vector, 0.16f, vector2, out raycastHit, Mathf.Max(0f, magnitude - 0.28f), StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
		}
		private bool FacilityTargetIsBlocked(int index)
		{
			if (!blockedFacilityTargets.TryGetValue(index, out var value))
			{
				return false;
			}
			if (Time.time < value)
			{
				return true;
			}
			// Expired blocks are removed here, on lookup.
			blockedFacilityTargets.Remove(index);
			return false;
		}
		private bool FacilityTargetIsStuck()
		{
			if (targetKind != TargetKind.FacilityLight)
			{
				return false;
			}
			// Progress counts only when the path shrinks by more than 0.2. After 4 s without it
			// the target is treated as stuck.
			if (targetPathDistance < bestTargetPathDistance - 0.2f)
			{
				bestTargetPathDistance = targetPathDistance;
				timeAtLastTargetProgress = Time.time;
			}
			return Time.time - timeAtLastTargetProgress >= 4f;
		}
		private void BlockCurrentFacilityTarget(string reason)
		{
			if (targetKind != TargetKind.FacilityLight || targetFacilityLightIndex < 0)
			{
				return;
			}
			// A blocked light is skipped for 10 minutes.
			blockedFacilityTargets[targetFacilityLightIndex] = Time.time + 600f;
			string text = (TryGetFacilityAnimator(targetFacilityLightIndex, out var animator) ? ((UnityEngine.Object)animator).name : "unknown");
			Plugin.Logger.LogInfo((object)$"LightBat skipped facility light #{targetFacilityLightIndex} ({text}): {reason}.");
		}
		private static int CopyPathCorners(NavMeshPath path)
		{
			int num = path.GetCornersNonAlloc(pathCornerBuffer);
			// A full buffer may mean the corners were cut off, so it doubles and retries until a
			// call returns fewer corners than it holds. The shared static buffer keeps its grown
			// size.
			for (; num == pathCornerBuffer.Length; num = path.GetCornersNonAlloc(pathCornerBuffer))
			{
				pathCornerBuffer = new Vector3[pathCornerBuffer.Length * 2];
			}
			return num;
		}
		private static float GetPathDistance(NavMeshPath path)
		{
			int num = CopyPathCorners(path);
			float num2 = 0f;
			for (int i = 1; i < num; i++)
			{
				num2 += Vector3.Distance(pathCornerBuffer[i - 1], pathCornerBuffer[i]);
			}
			return num2;
		}
		private static Light[] GetFacilityLights(Animator animator)
		{
			int instanceID = ((UnityEngine.Object)animator).GetInstanceID();
			if (facilityLightCache.TryGetValue(instanceID, out var value))
			{
				return value;
			}
			Light[] componentsInChildren = ((Component)animator).GetComponentsInChildren<Light>(true);
			int num = 0;
			for (int i = 0; i < componentsInChildren.Length; i++)
			{
				if (FacilityLightCanEverBeUsable(componentsInChildren[i]))
				{
					// Compacts the kept lights in place. Inactive children are included because
					// only properties that never change are filtered here.
					componentsInChildren[num++] = componentsInChildren[i];
				}
			}
			Light[] array = ((num == componentsInChildren.Length) ? componentsInChildren : new Light[num]);
			if (num != componentsInChildren.Length)
			{
				Array.Copy(componentsInChildren, array, num);
			}
			facilityLightCache[instanceID] = array;
			return array;
		}
		private static bool FacilityLightCanEverBeUsable(Light light)
		{
			if ((UnityEngine.Object)light != (UnityEngine.Object)null && !((Component)light).CompareTag("IndirectLightSource"))
			{
				return light.type != LightType.Directional;
			}
			return false;
		}
		private static Light[] GetItemLampLights(GrabbableObject lamp)
		{
			int instanceID = ((UnityEngine.Object)lamp).GetInstanceID();
			if (itemLampLightCache.TryGetValue(instanceID, out var value))
			{
				return value;
			}
			Light[] componentsInChildren = ((Component)lamp).GetComponentsInChildren<Light>(true);
			itemLampLightCache[instanceID] = componentsInChildren;
			return componentsInChildren;
		}
		private static bool FacilityLightIsOn(Animator animator)
		{
			Light[] facilityLights = GetFacilityLights(animator);
			foreach (Light light in facilityLights)
			{
				if (IsUsableFacilityLight(light))
				{
					return true;
				}
			}
			return false;
		}
		private static bool IsUsableFacilityLight(Light light)
		{
			if ((UnityEngine.Object)light != (UnityEngine.Object)null && ((Component)light).gameObject.activeInHierarchy && light.range > 0.5f && ((Behaviour)light).enabled)
			{
				return light.intensity > 0.01f;
			}
			return false;
		}
		private static bool FlashlightIsUsableTarget(FlashlightItem flashlight)
		{
			if ((UnityEngine.Object)flashlight != (UnityEngine.Object)null && !IsFlashlightInteractionLocked(flashlight) && FlashlightIsInsideFacility(flashlight) && ((GrabbableObject)flashlight).insertedBattery != null && !((GrabbableObject)flashlight).insertedBattery.empty && ((GrabbableObject)flashlight).insertedBattery.charge > 0.01f)
			{
				return FlashlightIsSwitchedOn(flashlight);
			}
			return false;
		}
		private static bool FlashlightIsInsideFacility(FlashlightItem flashlight)
		{
			if (((GrabbableObject)flashlight).isHeld && (UnityEngine.Object)((GrabbableObject)flashlight).playerHeldBy != (UnityEngine.Object)null)
			{
				return ((GrabbableObject)flashlight).playerHeldBy.isInsideFactory;
			}
			return ((GrabbableObject)flashlight).isInFactory;
		}
		private static bool TargetCandidateWins(int tier, float distance, int bestTier, float bestDistance)
		{
			// Anything 80 or more away never wins. A lower tier beats any distance, and an exact
			// tie keeps the current best.
			if (distance >= 80f)
			{
				return false;
			}
			if (tier == bestTier)
			{
				return distance < bestDistance;
			}
			return tier < bestTier;
		}
		private static bool LampIsFancyLamp(GrabbableObject lamp)
		{
			int instanceID = ((UnityEngine.Object)lamp).GetInstanceID();
			if (itemLampIdentityCache.TryGetValue(instanceID, out var value))
			{
				return value;
			}
			string text = (((UnityEngine.Object)lamp.itemProperties != (UnityEngine.Object)null) ? lamp.itemProperties.itemName : string.Empty);
			bool flag = string.Equals(text, "Fancy lamp", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "Lamp", StringComparison.OrdinalIgnoreCase) || ((UnityEngine.Object)((Component)lamp).gameObject).name.StartsWith("FancyLamp", StringComparison.OrdinalIgnoreCase);
			// Caches only once itemProperties exist, so an early lookup is tried again later.
			if ((UnityEngine.Object)lamp.itemProperties != (UnityEngine.Object)null)
			{
				itemLampIdentityCache[instanceID] = flag;
			}
			return flag;
		}
		private static bool LampIsUsableTarget(GrabbableObject lamp)
		{
			if ((UnityEngine.Object)lamp == (UnityEngine.Object)null || !LampIsFancyLamp(lamp))
			{
				return false;
			}
			if (!((Component)lamp).gameObject.activeInHierarchy || (UnityEngine.Object)lamp.itemProperties == (UnityEngine.Object)null || lamp.isPocketed || LampIsDischarged(lamp) || !LampIsInsideFacility(lamp) || !((Component)lamp).TryGetComponent<NetworkObject>(out var component) || !component.IsSpawned)
			{
				return false;
			}
			Light[] itemLampLights = GetItemLampLights(lamp);
			foreach (Light light in itemLampLights)
			{
				if ((UnityEngine.Object)light != (UnityEngine.Object)null && ((Component)light).gameObject.activeInHierarchy && ((Behaviour)light).enabled && light.intensity > 0.01f)
				{
					return true;
				}
			}
			return false;
		}
		private static bool LampIsInsideFacility(GrabbableObject lamp)
		{
			if (lamp.isHeld && (UnityEngine.Object)lamp.playerHeldBy != (UnityEngine.Object)null)
			{
				return lamp.playerHeldBy.isInsideFactory;
			}
			return lamp.isInFactory;
		}
		private static bool LampIsDischarged(GrabbableObject lamp)
		{
			if (!lamp.itemUsedUp)
			{
				if ((UnityEngine.Object)lamp.itemProperties != (UnityEngine.Object)null)
				{
					return string.Equals(lamp.itemProperties.itemName, "Discharged lamp", StringComparison.OrdinalIgnoreCase);
				}
				return false;
			}
			return true;
		}
		private static bool TryGetFacilityAnimator(int index, out Animator animator)
		{
			animator = null;
			if ((UnityEngine.Object)RoundManager.Instance == (UnityEngine.Object)null || RoundManager.Instance.allPoweredLightsAnimators == null || index < 0 || index >= RoundManager.Instance.allPoweredLightsAnimators.Count)
			{
				return false;
			}
			animator = RoundManager.Instance.allPoweredLightsAnimators[index];
			return (UnityEngine.Object)animator != (UnityEngine.Object)null;
		}
		private void BeginDrain()
		{
			switch (targetKind)
			{
			case TargetKind.FacilityLight:
				DrainFacilityLightServerRpc(targetFacilityLightIndex, 12f);
				break;
			case TargetKind.Flashlight:
				if ((UnityEngine.Object)targetFlashlight != (UnityEngine.Object)null && ((Component)targetFlashlight).TryGetComponent<NetworkObject>(out var component2))
				{
					DrainFlashlightServerRpc(component2, 1.5f);
				}
				break;
			case TargetKind.ItemLamp:
				if ((UnityEngine.Object)targetLamp != (UnityEngine.Object)null && ((Component)targetLamp).TryGetComponent<NetworkObject>(out var component))
				{
					DrainItemLampServerRpc(component);
				}
				break;
			}
		}
		[ServerRpc(RequireOwnership = false)]
		public void PulseFacilityLightServerRpc(int lightIndex)
		{
			// Bad indices are dropped before the broadcast, so clients only see valid lights.
			if (!TryGetFacilityAnimator(lightIndex, out var _))
			{
				return;
			}
			PulseFacilityLightClientRpc(lightIndex);
		}
		[ClientRpc]
		public void PulseFacilityLightClientRpc(int lightIndex)
		{
			if (!TryGetSharedFacilityLightState(lightIndex, out var sharedState))
			{
				return;
			}
			sharedState.FlickerStartedAt = Time.time;
			sharedState.FlickerEndsAt = Time.time + 0.7f;
			// A new pulse restarts the flicker and its 0.7 s window.
			if (facilityFlickerCoroutine != null)
			{
				((MonoBehaviour)this).StopCoroutine(facilityFlickerCoroutine);
			}
			facilityFlickerCoroutine = ((MonoBehaviour)this).StartCoroutine(RenderFacilityFlicker(sharedState));
		}
		private IEnumerator RenderFacilityFlicker(SharedFacilityLightState sharedState)
		{
			while ((UnityEngine.Object)sharedState.Animator != (UnityEngine.Object)null && Time.time < sharedState.FlickerEndsAt)
			{
				ApplySharedFacilityLightState(sharedState);
				yield return null;
			}
			// One last apply after the window ends, so the light settles at its drained level.
			ApplySharedFacilityLightState(sharedState);
			facilityFlickerCoroutine = null;
		}
		[ServerRpc(RequireOwnership = false)]
		public void DrainFacilityLightServerRpc(int lightIndex, float duration)
		{
			if (lightIndex < 0 || RoundManager.Instance.allPoweredLightsAnimators == null || lightIndex >= RoundManager.Instance.allPoweredLightsAnimators.Count)
			{
				return;
			}
			// The duration is clamped to 0.5..30 s on the server, and every client then runs the
			// same drain.
			DrainFacilityLightClientRpc(lightIndex, Mathf.Clamp(duration, 0.5f, 30f));
		}
		[ClientRpc]
		public void DrainFacilityLightClientRpc(int lightIndex, float duration)
		{
			// Each bat drains one facility light at a time, so a new drain stops the previous one
			// partway.
			if (facilityDrainCoroutine != null)
			{
				((MonoBehaviour)this).StopCoroutine(facilityDrainCoroutine);
			}
			facilityDrainCoroutine = ((MonoBehaviour)this).StartCoroutine(DrainFacilityLightLocally(lightIndex, duration));
		}
		private IEnumerator DrainFacilityLightLocally(int lightIndex, float duration)
		{
			if (!TryGetSharedFacilityLightState(lightIndex, out var sharedState))
			{
				facilityDrainCoroutine = null;
				yield break;
			}
			float elapsed = 0f;
			while (elapsed < duration && (UnityEngine.Object)sharedState.Animator != (UnityEngine.Object)null && sharedState.RemainingEnergy > 0f)
			{
				float num = Time.deltaTime;
				elapsed += num;
				// Energy falls at 1/duration per second, so a full light empties in duration
				// seconds and a half-drained one in half that.
				sharedState.RemainingEnergy = Mathf.Max(0f, sharedState.RemainingEnergy - num / duration);
				ApplySharedFacilityLightState(sharedState);
				yield return null;
			}
			if (elapsed >= duration)
			{
				// The full duration has passed, so float rounding must not leave a trace of energy.
				sharedState.RemainingEnergy = 0f;
			}
			ApplySharedFacilityLightState(sharedState);
			facilityDrainCoroutine = null;
		}
		private static bool TryGetSharedFacilityLightState(int lightIndex, out SharedFacilityLightState sharedState)
		{
			sharedState = null;
			if (!TryGetFacilityAnimator(lightIndex, out var animator))
			{
				return false;
			}
			int instanceID = ((UnityEngine.Object)animator).GetInstanceID();
			// Instance IDs can be reused, so the cached state is trusted only while it still
			// points at this same animator.
			if (sharedFacilityLights.TryGetValue(instanceID, out sharedState) && (UnityEngine.Object)sharedState.Animator == (UnityEngine.Object)animator)
			{
				return true;
			}
			// Intensities are taken when the state is first built and count as full brightness
			// from then on. Indirect and directional lights keep 0 and are never touched when
			// applying.
			Light[] componentsInChildren = ((Component)animator).GetComponentsInChildren<Light>(true);
			float[] array = new float[componentsInChildren.Length];
			for (int i = 0; i < componentsInChildren.Length; i++)
			{
				Light light = componentsInChildren[i];
				if (!((UnityEngine.Object)light == (UnityEngine.Object)null) && !((Component)light).CompareTag("IndirectLightSource") && light.type != LightType.Directional)
				{
					array[i] = Mathf.Max(0f, light.intensity);
				}
			}
			sharedState = new SharedFacilityLightState
			{
				Animator = animator,
				Lights = componentsInChildren,
				FullIntensities = array
			};
			sharedFacilityLights[instanceID] = sharedState;
			return true;
		}
		private static void ApplySharedFacilityLightState(SharedFacilityLightState sharedState)
		{
			if ((UnityEngine.Object)sharedState.Animator == (UnityEngine.Object)null)
			{
				return;
			}
			float num = sharedState.RemainingEnergy;
			bool flag = Time.time < sharedState.FlickerEndsAt;
			if (flag)
			{
				float num2 = Mathf.Clamp01((Time.time - sharedState.FlickerStartedAt) / 0.7f);
				float num3 = Time.time - sharedState.FlickerStartedAt;
				// Over the 0.7 s flicker, two sines at unrelated rates give an irregular on/off
				// pattern. Lit frames fade from full to the remaining energy, and dark frames rise
				// from 12% of it. At 0.35 s with 0.4 energy, that is 0.7 lit or about 0.22 dark.
				num = ((Mathf.Sin(num3 * 67f) + Mathf.Sin(num3 * 113f) * 0.35f > 0f) ? Mathf.Lerp(1f, sharedState.RemainingEnergy, num2) : (sharedState.RemainingEnergy * Mathf.Lerp(0.12f, 1f, num2)));
			}
			for (int i = 0; i < sharedState.Lights.Length; i++)
			{
				Light light = sharedState.Lights[i];
				float num4 = sharedState.FullIntensities[i];
				if (!((UnityEngine.Object)light == (UnityEngine.Object)null) && !(num4 <= 0f))
				{
					light.intensity = num4 * num;
					((Behaviour)light).enabled = LightBatPowerSwitchPatch.FacilityPowerIsOn && (flag || sharedState.RemainingEnergy > 0f);
				}
			}
			if (!flag && sharedState.RemainingEnergy <= 0f)
			{
				// Looks up the "on" parameter once and caches it, so later calls skip the check.
				bool valueOrDefault = sharedState.HasOnParameter ?? HasAnimatorParameter(sharedState.Animator, "on");
				if (!sharedState.HasOnParameter.HasValue)
				{
					sharedState.HasOnParameter = valueOrDefault;
				}
				if (sharedState.HasOnParameter.Value)
				{
					sharedState.Animator.SetBool("on", false);
				}
			}
		}
		internal static void ReapplyDrainedFacilityLights()
		{
			List<int> list = null;
			foreach (KeyValuePair<int, SharedFacilityLightState> sharedFacilityLight in sharedFacilityLights)
			{
				SharedFacilityLightState value = sharedFacilityLight.Value;
				if ((UnityEngine.Object)value.Animator == (UnityEngine.Object)null)
				{
					if (list == null)
					{
						list = new List<int>();
					}
					list.Add(sharedFacilityLight.Key);
				}
				else if (!(value.RemainingEnergy >= 1f))
				{
					ApplySharedFacilityLightState(value);
				}
			}
			if (list != null)
			{
				foreach (int item in list)
				{
					// Removal is done after the loop because a dictionary cannot change while it
					// is enumerated.
					sharedFacilityLights.Remove(item);
				}
			}
		}
		internal static void ClearSharedFacilityLights()
		{
			// Instance IDs can be reused, so every ID-keyed cache is cleared together.
			sharedFacilityLights.Clear();
			facilityLightCache.Clear();
			itemLampLightCache.Clear();
			itemLampIdentityCache.Clear();
			cachedFlashlights.Clear();
			cachedGrabbables.Clear();
			cachedApparatuses.Clear();
			itemScanRefreshedAt = -1f;
		}
	}
}
