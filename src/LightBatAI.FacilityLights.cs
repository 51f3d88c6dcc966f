/*
 * Drives how the bat targets lights: it finds facility light fixtures, held or dropped flashlights
 * and item lamps. It works out a perch point near each one and checks that the bat can reach it by
 * navmesh and fly up to it, and it drains or flickers facility lights the same way on every
 * client. Facility fixtures are found by index in RoundManager's powered-light animator list. They
 * are keyed by animator instance ID in static dictionaries: one holds the shared drain state and
 * perch slots, one caches each fixture's light list. A drain or pulse goes through a ServerRpc,
 * which checks the index and then calls a ClientRpc. On each client that ClientRpc runs a
 * coroutine that scales the fixture's light intensities. ClearSharedFacilityLights empties every
 * one of these static caches.
 */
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
		/// <summary>
		/// Removes this bat's entry, keyed by reservedPerchOwnerId, from the perch slots of the
		/// fixture it reserved. It then resets all four reservation fields to their empty values,
		/// so GetFacilityPerchPosition falls back to the bare perch center.
		/// </summary>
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
		/// <summary>
		/// Null, unreserved lamps and lamps reserved under this bat's own stable owner ID all give
		/// false; only an entry owned by a different ID counts as taken.
		/// </summary>
		private bool LampIsReservedByAnotherBat(GrabbableObject lamp)
		{
			if (lamp != null && reservedItemLamps.TryGetValue(lamp.GetInstanceID(), out var ownerId))
			{
				return ownerId != GetStablePerchOwnerId();
			}
			return false;
		}
		/// <summary>
		/// The previous reservation is released first, so a bat holds at most one lamp entry. The
		/// indexer assignment overwrites any existing owner of the same lamp.
		/// </summary>
		private void ReserveItemLamp(GrabbableObject lamp)
		{
			ReleaseItemLampReservation();
			if (lamp != null)
			{
				int instanceId = lamp.GetInstanceID();
				reservedItemLamps[instanceId] = GetStablePerchOwnerId();
				reservedLampInstanceId = instanceId;
			}
		}
		/// <summary>
		/// The shared entry is removed only while it still names this bat, so a lamp another bat
		/// has claimed since keeps its reservation; the local ID is cleared in every case.
		/// </summary>
		private void ReleaseItemLampReservation()
		{
			if (reservedLampInstanceId >= 0 && reservedItemLamps.TryGetValue(reservedLampInstanceId, out var ownerId) && ownerId == GetStablePerchOwnerId())
			{
				reservedItemLamps.Remove(reservedLampInstanceId);
			}
			reservedLampInstanceId = -1;
		}
		/// <summary>
		/// Falls back to the bat's own position when the target kind has no live object, which
		/// leaves no distance to travel. Flashlights use the raid attachment point only while
		/// flying to or attached to a raid flashlight.
		/// </summary>
		private Vector3 GetTargetPosition()
		{
			if (targetKind == TargetKind.FacilityLight && TryGetFacilityAnimator(targetFacilityLightIndex, out var animator))
			{
				return GetFacilityPerchPosition(animator);
			}
			if (targetKind == TargetKind.Flashlight && targetFlashlight != null)
			{
				State state = (State)currentBehaviourStateIndex;
				if (state == State.FlyingToRaidFlashlight || state == State.AttachedToFlashlight)
				{
					return GetRaidAttachmentPosition(targetFlashlight);
				}
				return GetFlashlightPerchPosition(targetFlashlight);
			}
			if (targetKind == TargetKind.ItemLamp && targetLamp != null)
			{
				return GetItemLampPerchPosition(targetLamp);
			}
			return transform.position;
		}
		private Vector3 GetFacilityPerchPosition(Animator animator)
		{
			Vector3 facilityPerchCenter = GetFacilityPerchCenter(animator);
			// The stored offset belongs to one animator, so it is added only when the reservation
			// matches this animator's instance ID.
			if (reservedPerchSlot < 0 || reservedFacilityAnimatorId != animator.GetInstanceID())
			{
				return facilityPerchCenter;
			}
			return facilityPerchCenter + reservedPerchOffset;
		}
		private static Vector3 GetFacilityPerchCenter(Animator animator)
		{
			// Defaults to below the fixture's transform; the first usable light found moves the
			// center to below that bulb instead.
			Vector3 perchCenter = animator.transform.position + Vector3.down * FacilityPerchOffset;
			Light[] facilityLights = GetFacilityLights(animator);
			foreach (Light light in facilityLights)
			{
				if (IsUsableFacilityLight(light))
				{
					perchCenter = light.transform.position + Vector3.down * FacilityPerchOffset;
					break;
				}
			}
			return perchCenter;
		}
		/// <summary>
		/// Slots fill rings of PerchSlotsPerRing positions. PerchSlotOrder spaces them in 30°
		/// steps, each ring is turned a further 15° and pushed out by AdditionalPerchRingSpacing.
		/// For example, an order value of 2 on ring 1 gives an angle of 2·30 + 15 = 75° at radius
		/// SharedLampPerchRadius + AdditionalPerchRingSpacing. The result is then shortened against
		/// walls.
		/// </summary>
		private static Vector3 CalculateFacilityPerchOffset(Animator animator, int perchSlot)
		{
			int ring = perchSlot / PerchSlotsPerRing;
			int slotPosition = PerchSlotOrder[perchSlot % PerchSlotsPerRing];
			float angle = (slotPosition * 30f + ring * 15f) * Mathf.Deg2Rad;
			float radius = SharedLampPerchRadius + ring * AdditionalPerchRingSpacing;
			Vector3 requestedOffset = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
			return ClampPerchOffsetAgainstWalls(animator, GetFacilityPerchCenter(animator), requestedOffset);
		}
		private static Vector3 ClampPerchOffsetAgainstWalls(Animator animator, Vector3 perchCenter, Vector3 requestedOffset)
		{
			// With no round instance there is no collision mask to probe with, and offsets shorter
			// than about 0.03 would make the division below unstable, so both are returned as they
			// are.
			if (StartOfRound.Instance == null || requestedOffset.sqrMagnitude < 0.001f)
			{
				return requestedOffset;
			}
			float requestedDistance = requestedOffset.magnitude;
			Vector3 direction = requestedOffset / requestedDistance;
			// Sweeps a 0.16-radius sphere from the center along the offset; perchProbeHits is a
			// shared fixed buffer, so only as many hits as it holds are seen.
			int hitCount = Physics.SphereCastNonAlloc(perchCenter, 0.16f, direction, perchProbeHits, requestedDistance, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
			float allowedDistance = requestedDistance;
			for (int i = 0; i < hitCount; i++)
			{
				RaycastHit raycastHit = perchProbeHits[i];
				// Hits on the fixture's own hierarchy are ignored, as are hits within 0.03, which
				// the sweep reports when it starts touching a collider. Every other hit caps the
				// distance at 0.08 short of the contact. For example, a 1.0 offset with a wall at
				// 0.5 becomes 0.42, and the result is never negative.
				if (raycastHit.collider != null && !raycastHit.collider.transform.IsChildOf(animator.transform) && raycastHit.distance > 0.03f)
				{
					allowedDistance = Mathf.Min(allowedDistance, raycastHit.distance - 0.08f);
				}
			}
			return direction * Mathf.Max(0f, allowedDistance);
		}
		/// <summary>
		/// A held flashlight gives a point 0.65 ahead of and 0.12 below the holder's camera; a
		/// dropped one gives a point DroppedFlashlightPerchOffset above the item.
		/// </summary>
		private static Vector3 GetFlashlightPerchPosition(FlashlightItem flashlight)
		{
			if (flashlight.playerHeldBy != null)
			{
				Transform viewpoint = flashlight.playerHeldBy.gameplayCamera.transform;
				return viewpoint.position + viewpoint.forward * 0.65f - viewpoint.up * 0.12f;
			}
			return flashlight.transform.position + Vector3.up * DroppedFlashlightPerchOffset;
		}
		/// <summary>
		/// The first lit bulb is taken as the lamp's light source. With a renderer, the perch sits
		/// over the bounds' horizontal center, ItemLampPerchOffset below the bulb or below the top
		/// of the bounds. Without a renderer it sits below the bulb, or 0.6 above the lamp if
		/// nothing is lit.
		/// </summary>
		private static Vector3 GetItemLampPerchPosition(GrabbableObject lamp)
		{
			Vector3? litBulbPosition = null;
			Light[] itemLampLights = GetItemLampLights(lamp);
			foreach (Light light in itemLampLights)
			{
				if (light != null && light.gameObject.activeInHierarchy && light.enabled && light.intensity > 0.01f)
				{
					litBulbPosition = light.transform.position;
					break;
				}
			}
			if (lamp.mainObjectRenderer != null)
			{
				Bounds bounds = lamp.mainObjectRenderer.bounds;
				float perchY = litBulbPosition.HasValue ? litBulbPosition.Value.y - ItemLampPerchOffset : bounds.max.y - ItemLampPerchOffset;
				return new Vector3(bounds.center.x, perchY, bounds.center.z);
			}
			if (litBulbPosition.HasValue)
			{
				return litBulbPosition.Value + Vector3.down * ItemLampPerchOffset;
			}
			return lamp.transform.position + Vector3.up * 0.6f;
		}
		/// <summary>
		/// On failure both outputs keep zero and infinity. The agent must be enabled and on the
		/// navmesh before any sampling.
		/// </summary>
		private bool TryGetReachableNavigationPosition(Vector3 targetPosition, out Vector3 navigationPosition, out float pathDistance)
		{
			navigationPosition = Vector3.zero;
			pathDistance = float.PositiveInfinity;
			if (!agent.enabled || !agent.isOnNavMesh)
			{
				return false;
			}
			NavMeshHit hit;
			if (!NavMesh.SamplePosition(targetPosition, out hit, NavMeshProjectionRadius, agent.areaMask))
			{
				// A target high above the floor may be out of sampling range, so the second try
				// samples at the agent's own height under the target.
				Vector3 sourcePosition = targetPosition;
				sourcePosition.y = agent.nextPosition.y;
				if (!NavMesh.SamplePosition(sourcePosition, out hit, NavMeshProjectionRadius, agent.areaMask))
				{
					return false;
				}
			}
			// A navmesh point too far sideways from the target would leave the bat unable to reach
			// it from there, so it is rejected.
			if (HorizontalDistance(hit.position, targetPosition) > MaximumTargetNavOffset)
			{
				return false;
			}
			// One NavMeshPath is reused across calls to avoid allocating a new one for each
			// candidate; only complete paths are accepted.
			if (reusableCandidatePath == null)
			{
				reusableCandidatePath = new NavMeshPath();
			}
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
			if (StartOfRound.Instance == null)
			{
				return true;
			}
			// The climb is the target's height above the navigation point less 0.35, at least
			// MinimumFlightHeight, and capped at cruise height. For example, a target 3 units up
			// gives 2.65, which a cruise height of 2 caps to 2.
			float climbHeight = Mathf.Max(MinimumFlightHeight, targetPosition.y - navigationPosition.y - 0.35f);
			float approachHeight = Mathf.Min(GetCruiseHeight(), climbHeight);
			Vector3 approachStart = navigationPosition + Vector3.up * approachHeight;
			Vector3 direction = targetPosition - approachStart;
			float magnitude = direction.magnitude;
			if (magnitude <= FinalTargetAllowance)
			{
				return true;
			}
			direction /= magnitude;
			RaycastHit raycastHit;
			// The sweep stops FinalTargetAllowance short of the target, so the fixture itself does
			// not count as an obstacle; any other hit marks the approach as blocked.
			return !Physics.SphereCast(approachStart, FinalPathProbeRadius, direction, out raycastHit, Mathf.Max(0f, magnitude - FinalTargetAllowance), StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
		}
		/// <summary>
		/// An expired block is removed when it is looked up, so an entry stays in the dictionary
		/// until its index is queried after the expiry time.
		/// </summary>
		private bool FacilityTargetIsBlocked(int index)
		{
			if (!blockedFacilityTargets.TryGetValue(index, out var blockedUntil))
			{
				return false;
			}
			if (Time.time < blockedUntil)
			{
				return true;
			}
			blockedFacilityTargets.Remove(index);
			return false;
		}
		private bool FacilityTargetIsStuck()
		{
			if (targetKind != TargetKind.FacilityLight)
			{
				return false;
			}
			// Progress counts only when the path gets more than 0.2 shorter than the best seen so
			// far. From a best of 10, 9.9 does not reset the timer but 9.7 does. The target is
			// stuck once FacilityTargetStuckTime passes without such a gain.
			if (targetPathDistance < bestTargetPathDistance - 0.2f)
			{
				bestTargetPathDistance = targetPathDistance;
				timeAtLastTargetProgress = Time.time;
			}
			return Time.time - timeAtLastTargetProgress >= FacilityTargetStuckTime;
		}
		private void BlockCurrentFacilityTarget(string reason)
		{
			if (targetKind != TargetKind.FacilityLight || targetFacilityLightIndex < 0)
			{
				return;
			}
			// Sets the time until which FacilityTargetIsBlocked will skip this index, then logs
			// the fixture name, or "unknown" if the animator is gone.
			blockedFacilityTargets[targetFacilityLightIndex] = Time.time + FailedFacilityTargetCooldown;
			string lightName = TryGetFacilityAnimator(targetFacilityLightIndex, out var animator) ? animator.name : "unknown";
			Plugin.Logger.LogInfo($"LightBat skipped facility light #{targetFacilityLightIndex} ({lightName}): {reason}.");
		}
		private static int CopyPathCorners(NavMeshPath path)
		{
			// A completely full buffer may mean corners were cut off, so the shared static buffer
			// doubles and the corners are fetched again until the count comes out below its
			// length. The grown buffer is kept for later calls.
			int cornerCount = path.GetCornersNonAlloc(pathCornerBuffer);
			for (; cornerCount == pathCornerBuffer.Length; cornerCount = path.GetCornersNonAlloc(pathCornerBuffer))
			{
				pathCornerBuffer = new Vector3[pathCornerBuffer.Length * 2];
			}
			return cornerCount;
		}
		/// <summary>
		/// Sums the straight segments between consecutive corners; a path with zero or one corner
		/// has length 0.
		/// </summary>
		private static float GetPathDistance(NavMeshPath path)
		{
			int cornerCount = CopyPathCorners(path);
			float distance = 0f;
			for (int i = 1; i < cornerCount; i++)
			{
				distance += Vector3.Distance(pathCornerBuffer[i - 1], pathCornerBuffer[i]);
			}
			return distance;
		}
		/// <summary>
		/// The filter does not look at whether a light is on, so a cached list stays valid while
		/// lights switch on and off. The array is compacted in place and copied out only when some
		/// lights were dropped.
		/// </summary>
		private static Light[] GetFacilityLights(Animator animator)
		{
			int instanceID = animator.GetInstanceID();
			if (facilityLightCache.TryGetValue(instanceID, out var cachedLights))
			{
				return cachedLights;
			}
			Light[] lights = animator.GetComponentsInChildren<Light>(true);
			int keptCount = 0;
			for (int i = 0; i < lights.Length; i++)
			{
				if (FacilityLightCanEverBeUsable(lights[i]))
				{
					lights[keptCount++] = lights[i];
				}
			}
			Light[] keptLights = keptCount == lights.Length ? lights : new Light[keptCount];
			if (keptCount != lights.Length)
			{
				Array.Copy(lights, keptLights, keptCount);
			}
			facilityLightCache[instanceID] = keptLights;
			return keptLights;
		}
		/// <summary>
		/// Lights tagged IndirectLightSource and directional lights are never counted as part of a
		/// fixture.
		/// </summary>
		private static bool FacilityLightCanEverBeUsable(Light light)
		{
			if (light != null && !light.CompareTag("IndirectLightSource"))
			{
				return light.type != LightType.Directional;
			}
			return false;
		}
		/// <summary>
		/// Item lamp lights are cached by instance ID without filtering, including inactive ones.
		/// </summary>
		private static Light[] GetItemLampLights(GrabbableObject lamp)
		{
			int instanceID = lamp.GetInstanceID();
			if (itemLampLightCache.TryGetValue(instanceID, out var cachedLights))
			{
				return cachedLights;
			}
			Light[] lights = lamp.GetComponentsInChildren<Light>(true);
			itemLampLightCache[instanceID] = lights;
			return lights;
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
		/// <summary>
		/// Needs an active, enabled light with range above 0.5 and intensity above 0.01. A fully
		/// drained light is disabled, so a drained fixture reads as off here.
		/// </summary>
		private static bool IsUsableFacilityLight(Light light)
		{
			if (light != null && light.gameObject.activeInHierarchy && light.range > 0.5f && light.enabled)
			{
				return light.intensity > 0.01f;
			}
			return false;
		}
		private static bool FlashlightIsUsableTarget(FlashlightItem flashlight)
		{
			// Needs an unlocked flashlight inside the facility with a battery that is present, not
			// empty and holding more than 0.01 charge, and the light switched on.
			if (flashlight != null && !IsFlashlightInteractionLocked(flashlight) && FlashlightIsInsideFacility(flashlight) && flashlight.insertedBattery != null && !flashlight.insertedBattery.empty && flashlight.insertedBattery.charge > 0.01f)
			{
				return FlashlightIsSwitchedOn(flashlight);
			}
			return false;
		}
		private static bool FlashlightIsInsideFacility(FlashlightItem flashlight)
		{
			// A held item takes the holder's indoor flag; a loose item uses its own.
			if (flashlight.isHeld && flashlight.playerHeldBy != null)
			{
				return flashlight.playerHeldBy.isInsideFactory;
			}
			return flashlight.isInFactory;
		}
		private static bool TargetCandidateWins(int tier, float distance, int bestTier, float bestDistance)
		{
			// Candidates 80 or more away never win. A lower tier beats a higher one at any
			// distance, and only ties fall to distance. For example, tier 0 at 50 beats tier 1 at
			// 5.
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
			int instanceID = lamp.GetInstanceID();
			if (itemLampIdentityCache.TryGetValue(instanceID, out var cachedIsFancyLamp))
			{
				return cachedIsFancyLamp;
			}
			string itemName = lamp.itemProperties != null ? lamp.itemProperties.itemName : string.Empty;
			// Matches either item name, ignoring case, or an object name prefix.
			bool isFancyLamp = string.Equals(itemName, "Fancy lamp", StringComparison.OrdinalIgnoreCase) || string.Equals(itemName, "Lamp", StringComparison.OrdinalIgnoreCase) || lamp.gameObject.name.StartsWith("FancyLamp", StringComparison.OrdinalIgnoreCase);
			// The result is cached only once item properties exist, so a lamp checked before they
			// are set gets checked again later.
			if (lamp.itemProperties != null)
			{
				itemLampIdentityCache[instanceID] = isFancyLamp;
			}
			return isFancyLamp;
		}
		private static bool LampIsUsableTarget(GrabbableObject lamp)
		{
			if (lamp == null || !LampIsFancyLamp(lamp))
			{
				return false;
			}
			// A spawned NetworkObject is required because BeginDrain passes the lamp to the server
			// through it.
			if (!lamp.gameObject.activeInHierarchy || lamp.itemProperties == null || lamp.isPocketed || LampIsDischarged(lamp) || !LampIsInsideFacility(lamp) || !lamp.TryGetComponent<NetworkObject>(out var networkObject) || !networkObject.IsSpawned)
			{
				return false;
			}
			Light[] itemLampLights = GetItemLampLights(lamp);
			foreach (Light light in itemLampLights)
			{
				if (light != null && light.gameObject.activeInHierarchy && light.enabled && light.intensity > 0.01f)
				{
					return true;
				}
			}
			return false;
		}
		private static bool LampIsInsideFacility(GrabbableObject lamp)
		{
			if (lamp.isHeld && lamp.playerHeldBy != null)
			{
				return lamp.playerHeldBy.isInsideFactory;
			}
			return lamp.isInFactory;
		}
		/// <summary>
		/// A lamp counts as discharged if it is used up or its item name reads "Discharged lamp".
		/// </summary>
		private static bool LampIsDischarged(GrabbableObject lamp)
		{
			if (!lamp.itemUsedUp)
			{
				if (lamp.itemProperties != null)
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
			// Fails for a missing manager or list, an index out of range, or a destroyed animator
			// still listed.
			if (RoundManager.Instance == null || RoundManager.Instance.allPoweredLightsAnimators == null || index < 0 || index >= RoundManager.Instance.allPoweredLightsAnimators.Count)
			{
				return false;
			}
			animator = RoundManager.Instance.allPoweredLightsAnimators[index];
			return animator != null;
		}
		/// <summary>
		/// Facility lights ask for a 12-second drain and flashlights for 1.5; item lamps take no
		/// duration. A flashlight or lamp without a NetworkObject is silently skipped.
		/// </summary>
		private void BeginDrain()
		{
			switch (targetKind)
			{
			case TargetKind.FacilityLight:
				DrainFacilityLightServerRpc(targetFacilityLightIndex, 12f);
				break;
			case TargetKind.Flashlight:
				if (targetFlashlight != null && targetFlashlight.TryGetComponent<NetworkObject>(out var flashlightNetworkObject))
				{
					DrainFlashlightServerRpc(flashlightNetworkObject, 1.5f);
				}
				break;
			case TargetKind.ItemLamp:
				if (targetLamp != null && targetLamp.TryGetComponent<NetworkObject>(out var lampNetworkObject))
				{
					DrainItemLampServerRpc(lampNetworkObject);
				}
				break;
			}
		}
		[ServerRpc(RequireOwnership = false)]
		public void PulseFacilityLightServerRpc(int lightIndex)
		{
			// Any client may call this, so the index is checked on the server before the pulse is
			// broadcast.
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
			// Restarts the flicker window on the shared state. A new pulse on the same fixture
			// also resets any flicker already running there.
			sharedState.FlickerStartedAt = Time.time;
			sharedState.FlickerEndsAt = Time.time + LandingFlickerDuration;
			// Each bat runs at most one flicker coroutine, so a new pulse replaces its previous
			// one.
			if (facilityFlickerCoroutine != null)
			{
				StopCoroutine(facilityFlickerCoroutine);
			}
			facilityFlickerCoroutine = StartCoroutine(RenderFacilityFlicker(sharedState));
		}
		private IEnumerator RenderFacilityFlicker(SharedFacilityLightState sharedState)
		{
			while (sharedState.Animator != null && Time.time < sharedState.FlickerEndsAt)
			{
				ApplySharedFacilityLightState(sharedState);
				yield return null;
			}
			// One last apply after the window settles the lights at their drained level rather
			// than leaving the final flicker frame.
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
			// The duration is clamped to 0.5–30 seconds before every client runs the drain.
			DrainFacilityLightClientRpc(lightIndex, Mathf.Clamp(duration, 0.5f, 30f));
		}
		[ClientRpc]
		public void DrainFacilityLightClientRpc(int lightIndex, float duration)
		{
			// Each bat runs at most one drain coroutine; a new drain replaces the one it had
			// running.
			if (facilityDrainCoroutine != null)
			{
				StopCoroutine(facilityDrainCoroutine);
			}
			facilityDrainCoroutine = StartCoroutine(DrainFacilityLightLocally(lightIndex, duration));
		}
		private IEnumerator DrainFacilityLightLocally(int lightIndex, float duration)
		{
			if (!TryGetSharedFacilityLightState(lightIndex, out var sharedState))
			{
				facilityDrainCoroutine = null;
				yield break;
			}
			float elapsed = 0f;
			while (elapsed < duration && sharedState.Animator != null && sharedState.RemainingEnergy > 0f)
			{
				float deltaTime = Time.deltaTime;
				elapsed += deltaTime;
				// Energy drops by deltaTime/duration each frame from its current level, so a full
				// light of 1 empties over the duration. A light at 0.5 reaches zero after 6
				// seconds of a 12-second drain, which ends the loop early.
				sharedState.RemainingEnergy = Mathf.Max(0f, sharedState.RemainingEnergy - deltaTime / duration);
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
		/// <summary>
		/// State is created once per animator instance ID. A stored entry is reused only if it
		/// still points at the same animator object.
		/// </summary>
		private static bool TryGetSharedFacilityLightState(int lightIndex, out SharedFacilityLightState sharedState)
		{
			sharedState = null;
			if (!TryGetFacilityAnimator(lightIndex, out var animator))
			{
				return false;
			}
			int instanceID = animator.GetInstanceID();
			if (sharedFacilityLights.TryGetValue(instanceID, out sharedState) && sharedState.Animator == animator)
			{
				return true;
			}
			// The unfiltered light list is kept so indexes line up with FullIntensities. Excluded
			// lights keep 0 and are never touched by the apply step.
			Light[] lights = animator.GetComponentsInChildren<Light>(true);
			float[] fullIntensities = new float[lights.Length];
			for (int i = 0; i < lights.Length; i++)
			{
				Light light = lights[i];
				if (light != null && !light.CompareTag("IndirectLightSource") && light.type != LightType.Directional)
				{
					// Each eligible light's intensity at the moment of creation is recorded as its
					// full value.
					fullIntensities[i] = Mathf.Max(0f, light.intensity);
				}
			}
			sharedState = new SharedFacilityLightState
			{
				Animator = animator,
				Lights = lights,
				FullIntensities = fullIntensities
			};
			sharedFacilityLights[instanceID] = sharedState;
			return true;
		}
		private static void ApplySharedFacilityLightState(SharedFacilityLightState sharedState)
		{
			if (sharedState.Animator == null)
			{
				return;
			}
			float level = sharedState.RemainingEnergy;
			bool flickering = Time.time < sharedState.FlickerEndsAt;
			if (flickering)
			{
				// The two summed sines switch between a bright phase and a dim phase. The bright
				// phase eases from 1 down to the energy level. The dim phase rises from 12% of the
				// energy level to the full energy level. At progress 0 these are 1 and
				// 0.12×energy; at progress 1 both equal the energy.
				float flickerProgress = Mathf.Clamp01((Time.time - sharedState.FlickerStartedAt) / LandingFlickerDuration);
				float flickerTime = Time.time - sharedState.FlickerStartedAt;
				level = Mathf.Sin(flickerTime * 67f) + Mathf.Sin(flickerTime * 113f) * 0.35f > 0f ? Mathf.Lerp(1f, sharedState.RemainingEnergy, flickerProgress) : sharedState.RemainingEnergy * Mathf.Lerp(0.12f, 1f, flickerProgress);
			}
			for (int i = 0; i < sharedState.Lights.Length; i++)
			{
				Light light = sharedState.Lights[i];
				float fullIntensity = sharedState.FullIntensities[i];
				if (light != null && fullIntensity > 0f)
				{
					light.intensity = fullIntensity * level;
					// Lights are lit only while facility power is on and the fixture is flickering
					// or still has energy.
					light.enabled = LightBatPowerSwitchPatch.FacilityPowerIsOn && (flickering || sharedState.RemainingEnergy > 0f);
				}
			}
			if (!flickering && sharedState.RemainingEnergy <= 0f)
			{
				// Whether the animator has an "on" parameter is looked up once and stored on the
				// state. A fully drained fixture that is not flickering is then switched off
				// through that parameter.
				bool hasOnParameter = sharedState.HasOnParameter ?? HasAnimatorParameter(sharedState.Animator, "on");
				if (!sharedState.HasOnParameter.HasValue)
				{
					sharedState.HasOnParameter = hasOnParameter;
				}
				if (sharedState.HasOnParameter.Value)
				{
					sharedState.Animator.SetBool("on", false);
				}
			}
		}
		/// <summary>
		/// Re-applies every state below full energy. Destroyed animators are collected first and
		/// removed after the loop, because changing a dictionary while enumerating it throws.
		/// </summary>
		internal static void ReapplyDrainedFacilityLights()
		{
			List<int> destroyedIds = null;
			foreach (KeyValuePair<int, SharedFacilityLightState> pair in sharedFacilityLights)
			{
				SharedFacilityLightState sharedState = pair.Value;
				if (sharedState.Animator == null)
				{
					if (destroyedIds == null)
					{
						destroyedIds = new List<int>();
					}
					destroyedIds.Add(pair.Key);
				}
				else if (sharedState.RemainingEnergy < 1f)
				{
					ApplySharedFacilityLightState(sharedState);
				}
			}
			if (destroyedIds != null)
			{
				foreach (int destroyedId in destroyedIds)
				{
					sharedFacilityLights.Remove(destroyedId);
				}
			}
		}
		/// <summary>
		/// Empties every static light, lamp and item cache and sets the item scan timestamp back to
		/// -1.
		/// </summary>
		internal static void ClearSharedFacilityLights()
		{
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
