/*
 * Handles the bat's visual presentation and several flight helpers. A burn dissolve keeps each
 * submesh's triangles, pre-sorted by burn score, in one buffer and shows a leading body range and
 * a following glowing edge range that both shrink as progress rises. The body's lift, weave, pitch
 * and roll are derived from measured root motion and the flap cycle. The flap cycle also times the
 * wing sounds, and ceiling and wall probes cap flight height and sideways weave. Animator state,
 * flight progress, clearance probes, weave probes and death-pose samples are cached per frame or
 * per interval, so repeated calls in one frame reuse one result. A death fall drops the body to
 * the ground, raised by how far the baked death pose hangs below the root.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LightBat
{
    public sealed partial class LightBatAI : EnemyAI
    {
        /// <summary>
        /// Offsets the position from bounds.min and divides by the largest bounds dimension, so the
        /// longest axis spans 0..1 and the other axes keep their proportions. For example, min
        /// (0,0,0), size (2,1,0.5) and position (1,0.5,0.25) give (0.5,0.25,0.125). The 0.001 floor
        /// prevents division by zero on flat or empty bounds.
        /// </summary>
        private static Vector3 NormalizeBurnPosition(Vector3 position, Bounds bounds)
        {
            float normalizedScale = Mathf.Max(0.001f, Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)));
            return (position - bounds.min) / normalizedScale;
        }

        /// <summary>
        /// Uses farthest-point sampling. The first point is the candidate nearest the centroid, and
        /// each later point is the candidate whose squared distance to its nearest already chosen
        /// point is largest. For example, candidates at x = 0, 1 and 4 with a count of 2 have a
        /// centroid at x ≈ 1.67, so x = 1 is picked first and then x = 4, which lies 9 away in
        /// squared distance. Ties keep the earlier candidate because the comparison is strict.
        /// </summary>
        private static Vector3[] SelectBurnIgnitionPoints(List<Vector3> candidates, int requestedCount)
        {
            if (candidates.Count == 0)
            {
                // Returning one zero point instead of an empty array means
                // DistanceToNearestBurnPoint always returns a finite distance.
                return new[] { Vector3.zero };
            }

            // The count is clamped to between 1 and the number of candidates, so a request of zero
            // or less still yields one point, and oversized requests stop at the candidate count.
            int pointCount = Mathf.Clamp(requestedCount, 1, candidates.Count);
            Vector3[] points = new Vector3[pointCount];
            Vector3 centroid = Vector3.zero;
            foreach (Vector3 candidate in candidates)
            {
                centroid += candidate;
            }

            centroid /= candidates.Count;
            float nearestToCentroid = float.PositiveInfinity;
            foreach (Vector3 candidate in candidates)
            {
                float distance = (candidate - centroid).sqrMagnitude;
                if (distance < nearestToCentroid)
                {
                    nearestToCentroid = distance;
                    points[0] = candidate;
                }
            }

            for (int selected = 1; selected < pointCount; selected++)
            {
                // Starting below zero lets a candidate at distance zero win when every candidate
                // already coincides with a chosen point, so each slot is still filled, possibly
                // with a duplicate.
                float bestMinimumDistance = -1f;
                Vector3 bestCandidate = candidates[0];
                foreach (Vector3 candidate in candidates)
                {
                    float minimumDistance = float.PositiveInfinity;
                    for (int previous = 0; previous < selected; previous++)
                    {
                        minimumDistance = Mathf.Min(minimumDistance, (candidate - points[previous]).sqrMagnitude);
                    }

                    if (minimumDistance > bestMinimumDistance)
                    {
                        bestMinimumDistance = minimumDistance;
                        bestCandidate = candidate;
                    }
                }

                points[selected] = bestCandidate;
            }

            return points;
        }

        /// <summary>
        /// Returns positive infinity for an empty array. SelectBurnIgnitionPoints never produces an
        /// empty array.
        /// </summary>
        private static float DistanceToNearestBurnPoint(Vector3 position, Vector3[] points)
        {
            float nearest = float.PositiveInfinity;
            foreach (Vector3 point in points)
            {
                nearest = Mathf.Min(nearest, Vector3.Distance(position, point));
            }

            return nearest;
        }

        /// <summary>
        /// Lower scores lie nearer an ignition point. Because triangles are kept only while their
        /// score is at least the burn threshold, those near an ignition point vanish first.
        /// Dividing by the maximum distance and clamping maps the distance to 0..1. Noise then
        /// shifts the score by at most ±0.08. For example, a distance of 0.3 with a maximum of 0.6
        /// gives 0.5, and noise of 0.75 adds 0.04, giving 0.54.
        /// </summary>
        private static float CalculateObjectSpaceBurnScore(Vector3 normalizedPosition, Vector3[] ignitionPoints,
            float maximumIgnitionDistance)
        {
            float ignitionDistance = Mathf.Clamp01(DistanceToNearestBurnPoint(normalizedPosition, ignitionPoints) /
                Mathf.Max(0.001f, maximumIgnitionDistance));
            // Three 2D Perlin samples over different axis pairs, each with its own offset, are
            // averaged to approximate noise that varies along all three axes.
            float noise = (Mathf.PerlinNoise(normalizedPosition.x * 2.7f + 5.7f,
                normalizedPosition.z * 2.7f + 9.1f) +
                Mathf.PerlinNoise(normalizedPosition.y * 2.7f + 13.4f,
                    normalizedPosition.x * 2.7f + 2.8f) +
                Mathf.PerlinNoise(normalizedPosition.z * 2.7f + 17.2f,
                    normalizedPosition.y * 2.7f + 6.6f)) / 3f;
            return Mathf.Clamp01(ignitionDistance + (noise - 0.5f) * 0.16f);
        }

        /// <summary>
        /// Runs once. The flag is set before the check, so when the material or meshes are absent
        /// the warning is logged once and the method does not try again. For each usable mesh it
        /// shows the trimmed body mesh and enables the edge renderer.
        /// </summary>
        private void ApplyBurnDissolveMaterial()
        {
            if (burnMaterialApplied)
            {
                return;
            }

            burnMaterialApplied = true;
            if (burnEdgeMaterial == null || burnMeshes.Count == 0)
            {
                Plugin.Logger.LogWarning("LightBat object-space burn mesh or fiery edge material is missing.");
                return;
            }

            foreach (BurnMeshState state in burnMeshes)
            {
                if (state.BodyRenderer == null || state.EdgeRenderer == null)
                {
                    continue;
                }

                EnsureBurnBuffers(state);
                state.BodyRenderer.sharedMesh = state.BodyMesh;
                state.EdgeRenderer.enabled = true;
            }
        }

        /// <summary>
        /// Progress is eased with SmoothStep and mapped to a burn threshold from 0 to 1.12. Since
        /// scores are clamped to 1, full progress removes every triangle. Scores at or above
        /// bodyThreshold remain body, and scores in [burnThreshold, bodyThreshold) form the glowing
        /// edge. For example, progress 0.5 eases to 0.5, which gives a burn threshold of 0.56.
        /// </summary>
        private void ApplyBurnDissolveProgress(float progress)
        {
            if (burnProperties == null || burnMeshes.Count == 0)
            {
                return;
            }

            float smoothedProgress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress));
            float burnThreshold = Mathf.Lerp(0f, 1.12f, smoothedProgress);
            // The edge range below has length keptCount - bodyCount, so this width must stay
            // non-negative to keep bodyThreshold at or above burnThreshold.
            float bodyThreshold = burnThreshold + SunlightBurnEdgeWidth;
            // The pulse swings between 0.87 and 1.13, so the edge emission runs from about 6.1 up
            // to about 18.1. The flicker ping-pongs between the two ember colours about every 0.24
            // s.
            float pulse = 1f + Mathf.Sin(Time.time * 15f) * 0.13f;
            float emissionWeight = Mathf.Lerp(7f, 16f, Mathf.Clamp01(progress)) * pulse;
            float flicker = Mathf.PingPong(Time.time * 4.2f, 1f);
            Color ember = Color.Lerp(new Color(1f, 0.055f, 0.002f, 1f), new Color(1f, 0.4f, 0.018f, 1f), flicker);
            Color hdrEmission = ember * emissionWeight;
            foreach (BurnMeshState state in burnMeshes)
            {
                if (state.BodyRenderer == null || state.EdgeRenderer == null)
                {
                    continue;
                }

                EnsureBurnBuffers(state);

                // Each submesh's triangles are sorted by burn score, so the body and the glowing edge are
                // two consecutive ranges of the same sorted buffer.
                for (int submesh = 0; submesh < state.SourceTriangles.Length; submesh++)
                {
                    int[] sortedTriangles = state.SortedTriangles[submesh];
                    float[] sortedScores = state.SortedScores[submesh];
                    // Because body triangles occupy the first bodyCount entries, the sorted scores
                    // must run from highest to lowest. The two counts then split the buffer into
                    // body, edge and burned-away ranges.
                    int bodyCount = CountBurnTrianglesAtLeast(sortedScores, bodyThreshold);
                    int keptCount = CountBurnTrianglesAtLeast(sortedScores, burnThreshold);
                    // Triangles are re-uploaded only when a count changes, so frames where the
                    // thresholds cross no scores leave both meshes untouched.
                    if (state.AppliedBodyCount[submesh] != bodyCount || state.AppliedKeptCount[submesh] != keptCount)
                    {
                        state.AppliedBodyCount[submesh] = bodyCount;
                        state.AppliedKeptCount[submesh] = keptCount;
                        // The start and length arguments count indices rather than triangles,
                        // hence the multiplication by 3. The edge takes the indices that
                        // immediately follow the body's.
                        state.BodyMesh.SetTriangles(sortedTriangles, 0, bodyCount * 3, submesh, calculateBounds: false);
                        state.EdgeMesh.SetTriangles(sortedTriangles, bodyCount * 3, (keptCount - bodyCount) * 3, submesh,
                            calculateBounds: false);
                    }
                }

                // Bounds are not recalculated on SetTriangles, so both meshes take the body
                // renderer's local bounds. This keeps the edge culled in step with the body.
                state.BodyMesh.bounds = state.BodyRenderer.localBounds;
                state.EdgeMesh.bounds = state.BodyRenderer.localBounds;

                // Set the emission on every material slot of the edge renderer.
                int materialCount = state.EdgeMaterialCount;
                for (int slot = 0; slot < materialCount; slot++)
                {
                    // One shared block is reused for every slot, so it is cleared and refilled
                    // from that slot's current overrides before the emission values are written.
                    burnProperties.Clear();
                    state.EdgeRenderer.GetPropertyBlock(burnProperties, slot);
                    burnProperties.SetColor(EmissiveColorProperty, ember);
                    burnProperties.SetColor(EmissiveColorLdrProperty, ember);
                    burnProperties.SetFloat(EmissiveIntensityProperty, emissionWeight);
                    burnProperties.SetColor(StandardEmissionColorProperty, hdrEmission);
                    state.EdgeRenderer.SetPropertyBlock(burnProperties, slot);
                }
            }
        }

        /// <summary>
        /// Only the owner turns the bat. Below a squared speed of 0.05 (about 0.22 m/s) the heading
        /// is held. SmoothDampAngle handles the wrap at 360 and limits turning to 240 degrees per
        /// second.
        /// </summary>
        private void FaceMovementDirection()
        {
            if (!IsOwner || agent == null || agent.velocity.sqrMagnitude < 0.05f)
                return;
            float desiredYaw = Quaternion.LookRotation(agent.velocity.normalized, Vector3.up).eulerAngles.y;
            smoothedYaw = Mathf.SmoothDampAngle(smoothedYaw, desiredYaw, ref yawVelocity, 0.3f,
                240f, Time.deltaTime);
            transform.rotation = Quaternion.Euler(0f, smoothedYaw, 0f);
        }

        /// <summary>
        /// Flight states get procedural lift, weave, surge, pitch and roll. All other states settle
        /// back to the resting offset and a level pose. Speeds are measured from the root's
        /// movement since the previous call and smoothed exponentially. At 60 fps the blend factor
        /// 1 - e^(-5dt) is about 0.08 per frame.
        /// </summary>
        private void UpdateVisualHeight()
        {
            if (visualRoot == null)
                return;
            bool ownedFlight = currentBehaviourStateIndex == (int)State.SearchingForLight
                || currentBehaviourStateIndex == (int)State.FlyingToLight || currentBehaviourStateIndex == (int)State.Fleeing
                || currentBehaviourStateIndex == (int)State.FlyingToRaidFlashlight
                || currentBehaviourStateIndex == (int)State.OrbitingFlashlightPlayer
                || currentBehaviourStateIndex == (int)State.FlyingToHeldApparatus
                || currentBehaviourStateIndex == (int)State.FlyingToDroppedApparatus;
            float flapProgress = GetFlightAnimationProgress();
            float wingLiftPulse = GetWingLiftPulse();

            // The measured root motion drives the visual body's lift, weave and tilt.
            float deltaTime = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 positionDelta = transform.position - previousRootPosition;
            float measuredSpeed = positionDelta.magnitude / deltaTime;
            float measuredVerticalSpeed = positionDelta.y / deltaTime;
            previousRootPosition = transform.position;
            float speedBlend = 1f - Mathf.Exp(-5f * Time.deltaTime);
            smoothedRootSpeed = Mathf.Lerp(smoothedRootSpeed, measuredSpeed, speedBlend);
            smoothedVerticalSpeed = Mathf.Lerp(smoothedVerticalSpeed, measuredVerticalSpeed, speedBlend);
            // Motion confidence rises from 0 at 0.05 m/s to 1 at 3.4 m/s, so weave and surge fade
            // out when the bat is nearly stationary.
            float movementConfidence = Mathf.InverseLerp(0.05f,
                3.4f, smoothedRootSpeed);
            // With the pulse in 0..1, lift ranges from -0.084 to 0.196. The weave is at most ±0.2
            // and is phase-shifted by enemy index so several bats do not sway in unison.
            float wingLiftTarget = ownedFlight ? (wingLiftPulse - 0.3f) * 0.28f : 0f;
            float sideBodyWeave = ownedFlight
                ? Mathf.Sin(flapProgress * Mathf.PI * 2f + thisEnemyIndex * 0.91f) * 0.2f * movementConfidence
                : 0f;
            // The weave is clamped only after the wall probe, so a wall beside the bat shortens
            // the sideways offset rather than cancelling it.
            sideBodyWeave = ClampWeaveAgainstWalls(sideBodyWeave);
            float forwardBodySurge = ownedFlight ? (wingLiftPulse - 0.5f) * 0.12f * movementConfidence : 0f;

            Vector3 visualStart = visualRootStartPosition;
            visualStart.y += wingLiftTarget;
            visualStart.x += sideBodyWeave;
            visualStart.z += forwardBodySurge;
            visualRoot.localPosition = visualStart;

            // Roll follows the measured yaw change of the root.
            float rootYaw = transform.eulerAngles.y;
            // DeltaAngle handles the wrap, so a change from 359 to 1 degree counts as +2, not
            // -358.
            float measuredTurnRate = Mathf.DeltaAngle(previousRootYaw, rootYaw) / deltaTime;
            previousRootYaw = rootYaw;
            smoothedVisualTurnRate = Mathf.Lerp(smoothedVisualTurnRate, measuredTurnRate,
                1f - Mathf.Exp(-4f * Time.deltaTime));
            // Climbing tilts the nose down by 3.5 degrees per m/s, adjusted by the wing pulse, and
            // the result is limited to ±16. For example, a climb at 2 m/s with a pulse of 0.5
            // gives -7 degrees.
            float forwardPitch = ownedFlight
                ? Mathf.Clamp(-smoothedVerticalSpeed * 3.5f + (0.5f - wingLiftPulse)
                    * 3f, -16f, 16f)
                : 0f;
            // Roll leans against the turn. A turn of 90 degrees per second gives -14.4 degrees,
            // limited to ±22.
            float visualRoll = ownedFlight ? Mathf.Clamp(-smoothedVisualTurnRate * 0.16f,
                -22f, 22f) : 0f;
            // The Slerp factor is response × deltaTime, so outside flight the body returns to
            // level faster (7) than it changes pose in flight (4).
            float visualResponse = ownedFlight ? 4f : 7f;
            visualRoot.localRotation = Quaternion.Slerp(visualRoot.localRotation,
                Quaternion.Euler(forwardPitch, 0f, visualRoll), visualResponse * Time.deltaTime);
        }

        /// <summary>
        /// Searches inactive children too and takes the first renderer with more than one material.
        /// ApplyEyeGlow(0) writes the dark glow only if the last applied charge was non-zero.
        /// </summary>
        private void InitializeEyeGlow()
        {
            foreach (Renderer candidate in visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                // The eye uses material slot 1 of the first renderer with more than one material.
                if (candidate.sharedMaterials.Length > 1)
                {
                    eyeGlowRenderer = candidate;
                    eyeGlowProperties = new MaterialPropertyBlock();
                    ApplyEyeGlow(0f);
                    return;
                }
            }

            // When no renderer qualifies, ApplyEyeGlow returns early on the null renderer, so
            // later UpdateEyeGlow calls do nothing.
            Plugin.Logger.LogWarning("LightBat eye material slot was not found; eye charging glow is disabled.");
        }

        /// <summary>
        /// Setting updateWhenOffscreen makes each skinned renderer recompute its bounds from the
        /// skeleton. This is enabled outside the settled states and while burning out, and disabled
        /// otherwise. The renderers are touched only when the mode actually changes.
        /// </summary>
        private void UpdateVisualBoundsMode()
        {
            // Renderers update their bounds off screen only while the bat is not in one of its settled states.
            State state = (State)currentBehaviourStateIndex;
            bool settledPerch = isEnemyDead || (!syncedBurningOut.Value && (state == State.SearchingForLight
                || state == State.FlyingToLight || state == State.Perching || state == State.Draining
                || state == State.Fleeing));
            bool requireSkeletonBounds = !settledPerch;
            if (requireSkeletonBounds == boundsFollowSkeleton)
            {
                return;
            }

            boundsFollowSkeleton = requireSkeletonBounds;
            foreach (BurnMeshState meshState in burnMeshes)
            {
                if (meshState.BodyRenderer != null)
                {
                    meshState.BodyRenderer.updateWhenOffscreen = boundsFollowSkeleton;
                }
                if (meshState.EdgeRenderer != null)
                {
                    meshState.EdgeRenderer.updateWhenOffscreen = boundsFollowSkeleton;
                }
            }
        }

        /// <summary>
        /// The glow charges at 4 per second when energized and 0.65 per second otherwise, so a
        /// claim alone takes about 1.5 s to reach full glow. It always fades at 1.4 per second,
        /// about 0.7 s from full to dark.
        /// </summary>
        private void UpdateEyeGlow()
        {
            State state = (State)currentBehaviourStateIndex;
            bool isClaiming = !isEnemyDead && (state == State.Perching || state == State.Draining
                || state == State.FlyingToFlashlightFromGround);

            bool showEye = !isEnemyDead && (isClaiming || syncedEnergized.Value);
            float fadeSpeed = syncedEnergized.Value ? 4f : 0.65f;
            eyeGlowCharge = Mathf.MoveTowards(eyeGlowCharge, showEye ? 1f : 0f, Time.deltaTime *
                (showEye ? fadeSpeed : 1.4f));
            ApplyEyeGlow(eyeGlowCharge);
        }

        /// <summary>
        /// Emission runs from 0.03 up to 16 and pulses by up to ±8% in proportion to the eased
        /// charge. The values go into the eye's material slot through a property block rather than
        /// a material instance.
        /// </summary>
        private void ApplyEyeGlow(float charge)
        {
            if (eyeGlowRenderer == null || eyeGlowProperties == null)
            {
                return;
            }

            // Nothing to do while the eye stays fully dark.
            if (charge <= 0f && appliedEyeGlow == 0f)
            {
                return;
            }

            appliedEyeGlow = charge;
            float smoothCharge = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(charge));
            float pulse = 1f + Mathf.Sin(Time.time * 5.5f) * 0.08f * smoothCharge;
            float emissionWeight = Mathf.Lerp(0.03f, 16f, smoothCharge) * pulse;
            eyeGlowRenderer.GetPropertyBlock(eyeGlowProperties, EyeGlowMaterialIndex);
            eyeGlowProperties.SetColor(EmissiveColorProperty, EyeEnergyColor);
            eyeGlowProperties.SetColor(EmissiveColorLdrProperty, EyeEnergyColor);
            eyeGlowProperties.SetFloat(EmissiveIntensityProperty, emissionWeight);
            eyeGlowProperties.SetColor(StandardEmissionColorProperty, EyeEnergyColor * emissionWeight);
            eyeGlowRenderer.SetPropertyBlock(eyeGlowProperties, EyeGlowMaterialIndex);
        }

        /// <summary>
        /// Probes run at most every 0.1 s. Between probes the cached height caps the request. Each
        /// probe measures headroom at the start of the corridor and then along the NavMesh path, or
        /// straight ahead when no path is sampled. The lowest clearance found is clamped to the
        /// range from MinimumFlightHeight to desiredHeight, so a very low ceiling still yields the
        /// minimum height.
        /// </summary>
        private float ClampFlightHeightForObstacles(float desiredHeight)
        {
            if (StartOfRound.Instance == null)
            {
                return desiredHeight;
            }

            if (Time.time < nextClearanceProbeTime)
            {
                return Mathf.Min(desiredHeight, cachedSafeFlightHeight);
            }
            nextClearanceProbeTime = Time.time + 0.1f;

            Vector3 travelDirection = transform.forward;
            if (agent != null && agent.velocity.sqrMagnitude > 0.05f)
            {
                travelDirection = agent.velocity.normalized;
                travelDirection.y = 0f;
                travelDirection.Normalize();
            }

            int levelMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            // On the NavMesh, nextPosition is used as the floor point. Otherwise the floor is
            // estimated as the desired height below the root.
            Vector3 corridorStart = agent != null && agent.enabled && agent.isOnNavMesh
                ? agent.nextPosition
                : transform.position - Vector3.up * desiredHeight;
            // Each probe receives the running safe height, and ProbeCeilingClearance never returns
            // more than it receives. The result is therefore the minimum over all samples.
            float safeHeight = ProbeCeilingClearance(corridorStart, desiredHeight, levelMask);

            // Follow the NavMesh path corners first; a straight forward probe is only the fallback when no
            // path is available.
            bool sampledPath = false;
            if (agent != null && agent.hasPath)
            {
                Vector3 previous = corridorStart;
                float remainingLookAhead = ClearanceLookAheadDistance;
                int cornerCount = CopyPathCorners(agent.path);
                for (int corner = 0; corner < cornerCount; corner++)
                {
                    Vector3 next = pathCornerBuffer[corner];
                    Vector3 segment = next - previous;
                    float segmentRemaining = segment.magnitude;
                    // Very short segments are skipped without probing, but the walk still moves on
                    // to their end.
                    if (segmentRemaining <= 0.08f)
                    {
                        previous = next;
                        continue;
                    }

                    Vector3 segmentDirection = segment / segmentRemaining;
                    while (segmentRemaining > 0.08f && remainingLookAhead > 0.08f)
                    {
                        // Each step is the smallest of the probe spacing, the rest of the segment
                        // and the rest of the look-ahead. For example, a spacing of 0.5 along a
                        // 1.2 segment probes after 0.5, 1.0 and 1.2.
                        float advance = Mathf.Min(ClearanceProbeSpacing, segmentRemaining, remainingLookAhead);
                        previous += segmentDirection * advance;
                        segmentRemaining -= advance;
                        remainingLookAhead -= advance;
                        sampledPath = true;
                        safeHeight = ProbeCeilingClearance(previous, safeHeight, levelMask);
                    }

                    if (remainingLookAhead <= 0.08f)
                    {
                        break;
                    }
                }
            }

            if (!sampledPath)
            {
                // The fallback samples at each multiple of the spacing up to 3.81 along the flat
                // travel direction.
                for (float d = ClearanceProbeSpacing; d <= 3.81f; d += ClearanceProbeSpacing)
                {
                    safeHeight = ProbeCeilingClearance(corridorStart + travelDirection * d, safeHeight, levelMask);
                }
            }

            cachedSafeFlightHeight = Mathf.Clamp(safeHeight, MinimumFlightHeight, desiredHeight);
            return cachedSafeFlightHeight;
        }

        /// <summary>
        /// Sphere-casts upward from 0.24 above the floor to the body's head height plus a 0.55
        /// margin. On a hit, the clearance is the hit height minus the floor, the half height and
        /// 0.12. For example, a floor at 0, a hit at 2.0 and a half height of 0.3 give 1.58. The
        /// result can be negative, and the caller clamps it.
        /// </summary>
        private static float ProbeCeilingClearance(Vector3 floorPosition, float desiredHeight, int collisionMask)
        {
            Vector3 origin = floorPosition + Vector3.up * 0.24f;
            float originToHeadDistance = desiredHeight + ModelHalfHeight + 0.55f - 0.24f;
            RaycastHit ceilingHit;
            if (!Physics.SphereCast(origin, ClearanceProbeRadius, Vector3.up,
                    out ceilingHit, originToHeadDistance, collisionMask, QueryTriggerInteraction.Ignore))
            {
                return desiredHeight;
            }

            float ceilingClearance = ceilingHit.point.y - floorPosition.y - ModelHalfHeight - 0.12f;
            return Mathf.Min(desiredHeight, ceilingClearance);
        }

        /// <summary>
        /// The last result is reused for the probe interval while the weave keeps the same sign. A
        /// sign flip probes at once, because the other side may be blocked. For example, a weave of
        /// 0.15 with a wall hit at 0.1 is limited to 0.04.
        /// </summary>
        private float ClampWeaveAgainstWalls(float weave)
        {
            if (Mathf.Abs(weave) < 0.001f || StartOfRound.Instance == null)
            {
                return weave;
            }

            float direction = Mathf.Sign(weave);
            if (Time.time < nextWeaveProbeTime && Mathf.Approximately(direction, cachedWeaveSign))
            {
                return Mathf.Clamp(weave, -Mathf.Abs(cachedWeaveLimit), Mathf.Abs(cachedWeaveLimit));
            }
            nextWeaveProbeTime = Time.time + WeaveProbeInterval;
            cachedWeaveSign = direction;

            Vector3 lateralDirection = transform.right * direction;
            Vector3 origin = transform.position;
            float probeDistance = Mathf.Abs(weave) + 0.06f;
            int levelMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            RaycastHit hit;
            if (!Physics.SphereCast(origin, ModelCollisionRadius, lateralDirection, out hit,
                    probeDistance, levelMask, QueryTriggerInteraction.Ignore))
            {
                // An infinite limit records that the side was clear, so the cached clamp leaves
                // the weave unchanged.
                cachedWeaveLimit = float.PositiveInfinity;
                return weave;
            }

            float allowedDistance = Mathf.Max(0f, hit.distance - 0.06f);
            cachedWeaveLimit = allowedDistance;
            return direction * Mathf.Min(Mathf.Abs(weave), allowedDistance);
        }

        /// <summary>
        /// Reads the state of animator layer 0 at most once per frame. Without an animator it
        /// reports false and a default state for the rest of that frame.
        /// </summary>
        private bool TryGetAnimatorState(out AnimatorStateInfo stateInfo)
        {
            int frame = Time.frameCount;
            if (animatorStateFrame != frame)
            {
                animatorStateFrame = frame;
                if (creatureAnimator != null)
                {
                    cachedAnimatorStateValid = true;
                    cachedAnimatorState = creatureAnimator.GetCurrentAnimatorStateInfo(0);
                }
                else
                {
                    cachedAnimatorStateValid = false;
                    cachedAnimatorState = default(AnimatorStateInfo);
                }
            }

            stateInfo = cachedAnimatorState;
            return cachedAnimatorStateValid;
        }

        /// <summary>
        /// While the Fly state plays, progress is the fractional part of its normalized time.
        /// Otherwise a time-based cycle of 1.6 per second stands in.
        /// </summary>
        private float GetFlightAnimationProgress()
        {
            int frame = Time.frameCount;
            if (flightProgressFrame == frame)
            {
                return cachedFlightProgress;
            }
            flightProgressFrame = frame;

            AnimatorStateInfo stateInfo;
            if (TryGetAnimatorState(out stateInfo) && stateInfo.shortNameHash == FlyStateHash)
            {
                cachedFlightProgress = Mathf.Repeat(stateInfo.normalizedTime, 1f);
                return cachedFlightProgress;
            }

            // Keeps wing/body motion continuous while the Animator is not reporting Fly.
            cachedFlightProgress = Mathf.Repeat(Time.time * 1.6f, 1f);
            return cachedFlightProgress;
        }

        /// <summary>
        /// Doubling the progress gives two lift pulses per flight cycle, and the power of 1.35
        /// sharpens each peak. For example, progress 0.125 gives a cycle value of 0.25, sin(π/4) ≈
        /// 0.707, and a pulse of about 0.63.
        /// </summary>
        private float GetWingLiftPulse()
        {
            float pulseCycle = Mathf.Repeat(GetFlightAnimationProgress() * 2f, 1f);
            float upstroke = Mathf.Max(0f, Mathf.Sin(pulseCycle * Mathf.PI));
            return Mathf.Pow(upstroke, 1.35f);
        }

        private void UpdateWingFlapAudio()
        {
            State state = (State)currentBehaviourStateIndex;
            bool inOwnedFlight = !isEnemyDead && (state == State.SearchingForLight || state == State.FlyingToLight || state == State.Fleeing
                || state == State.FlyingToRaidFlashlight || state == State.OrbitingFlashlightPlayer || state == State.FlyingToHeldApparatus
                || state == State.FlyingToDroppedApparatus);

            // Flapping while attached stops once the apparatus ground pose has been applied.
            bool inAttachedFlap = !isEnemyDead && !apparatusGroundPoseApplied
                && (state == State.AttachedToFlashlight || state == State.PerchedOnHeldApparatus || state == State.CarryingApparatus);
            if ((!inOwnedFlight && !inAttachedFlap) || creatureAnimator == null || creatureSFX == null || flapSounds == null
                || flapSounds.Length == 0)
            {
                wingFlapTrackingActive = false;
                return;
            }

            AnimatorStateInfo stateInfo;
            TryGetAnimatorState(out stateInfo);
            // In flight the Fly state counts as flapping, while attached states require the
            // AttachedToLight state. Any other animator state stops tracking.
            bool isFlapping = inOwnedFlight
                ? stateInfo.shortNameHash == FlyStateHash
                : stateInfo.shortNameHash == AttachedToLightStateHash;
            if (!isFlapping)
            {
                wingFlapTrackingActive = false;
                return;
            }

            // Doubling normalized time gives two sound cycles per animation loop, which matches
            // the two lift pulses from GetWingLiftPulse.
            float cycleProgress = Mathf.Repeat(stateInfo.normalizedTime * 2f, 1f);
            // The first frame of tracking only records the phase, so entering flight part-way
            // through a cycle plays no sound.
            if (!wingFlapTrackingActive)
            {
                previousWingCycle = cycleProgress;
                wingFlapTrackingActive = true;
                return;
            }

            // Each wrap of the flap cycle plays one flap sound.
            if (cycleProgress < previousWingCycle)
            {
                PlayWingFlapSound();
            }
            previousWingCycle = cycleProgress;
        }

        /// <summary>
        /// A repeat of the previous clip is avoided by shifting the index by 1 to count-1 modulo
        /// count, which always lands on a different clip. For example, with 4 clips, last index 2,
        /// a roll of 2 and a shift of 3, index 1 plays. A null clip plays nothing and leaves the
        /// last index unchanged.
        /// </summary>
        private void PlayWingFlapSound()
        {
            int soundCount = flapSounds.Length;
            int soundIndex = UnityEngine.Random.Range(0, soundCount);
            if (soundCount > 1 && soundIndex == lastFlapSoundIndex)
            {
                soundIndex = (soundIndex + UnityEngine.Random.Range(1, soundCount)) % soundCount;
            }

            AudioClip flapSound = flapSounds[soundIndex];
            if (flapSound == null)
            {
                return;
            }

            lastFlapSoundIndex = soundIndex;
            // Pitch is set on the shared source before PlayOneShot, so each flap gets its own
            // random pitch.
            creatureSFX.pitch = UnityEngine.Random.Range(MinimumFlapPitch, MaximumFlapPitch);
            creatureSFX.PlayOneShot(flapSound, FlapSoundVolume);
        }

        private float GetCruiseHeight()
        {
            // The synced offset is added to the base flight height, and the sum is kept within the
            // minimum and maximum flight heights.
            return Mathf.Clamp(FlightHeight + syncedCruiseHeightOffset.Value, MinimumFlightHeight,
                MaximumFlightHeight);
        }

        /// <summary>
        /// Only the owner decides whether the final climb is active. It applies in the FlyingTo
        /// states when the path distance is within the release distance and the direct line is
        /// clear. The network value is written only when it changes.
        /// </summary>
        private void SyncFinalClimb(Vector3 targetWorldPosition)
        {
            if (!IsOwner)
            {
                return;
            }

            State state = (State)currentBehaviourStateIndex;
            bool finalFreeFlightSegment = (state == State.FlyingToLight || state == State.FlyingToRaidFlashlight
                || state == State.FlyingToHeldApparatus
                || state == State.FlyingToDroppedApparatus) && targetPathDistance <= FinalObstacleReleaseDistance
                && FinalFlightPathIsClear(targetWorldPosition);
            if (syncedFinalClimb.Value != finalFreeFlightSegment)
            {
                syncedFinalClimb.Value = finalFreeFlightSegment;
            }
        }

        /// <summary>
        /// A sphere cast from the visual body toward the target stops short by the allowance, so
        /// the target's own surroundings do not count as blocking. Targets within the allowance, or
        /// a missing level or visual root, count as clear.
        /// </summary>
        private bool FinalFlightPathIsClear(Vector3 targetWorldPosition)
        {
            if (StartOfRound.Instance == null || visualRoot == null)
            {
                return true;
            }

            Vector3 visualPosition = visualRoot.position;
            Vector3 directionToTarget = targetWorldPosition - visualPosition;
            float distanceToTarget = directionToTarget.magnitude;
            if (distanceToTarget <= FinalTargetAllowance)
            {
                return true;
            }

            directionToTarget /= distanceToTarget;
            RaycastHit hit;
            return !Physics.SphereCast(visualPosition, FinalPathProbeRadius, directionToTarget, out hit,
                Mathf.Max(0f, distanceToTarget - FinalTargetAllowance),
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Performs a linear scan of the animator's parameters by exact name.
        /// </summary>
        private static bool HasAnimatorParameter(Animator animator, string parameterName)
        {
            foreach (var parameter in animator.parameters)
            {
                if (parameter.name == parameterName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Flattens the y components of local struct copies, so the caller's vectors stay
        /// unchanged.
        /// </summary>
        private static float HorizontalDistance(Vector3 first, Vector3 second)
        {
            first.y = 0f;
            second.y = 0f;
            return Vector3.Distance(first, second);
        }

        /// <summary>
        /// An empty override replaces the EnemyAI base implementation for player contact.
        /// </summary>
        public override void OnCollideWithPlayer(Collider other)
        {
            // Collisions with players are deliberately ignored.
        }

        /// <summary>
        /// Fall speed grows by 22 m/s² up to a cap of 11 m/s, which is reached after 0.5 s. Each
        /// frame a ray cast from just above the root looks ahead by that frame's drop plus the pose
        /// sink plus 0.5. On a hit the body settles at ground + sink + 0.25. If there is no hit
        /// before the timeout, the visual is hidden and the method does nothing further.
        /// </summary>
        private void UpdateDeathFall()
        {
            if (deathFallAbandoned)
            {
                return;
            }

            if (!deathFallInitialized)
            {
                deathFallInitialized = true;
                deathFallSettled = false;
                deathFallAbandoned = false;
                deathFallSpeed = 0f;
                deathPoseElapsed = 0f;
                deathPoseLastSampleAt = -1f;
                deathPoseSamplingComplete = false;
                deathPoseSink = 0f;
            }

            deathPoseElapsed += Time.deltaTime;

            if (!deathFallSettled && deathPoseElapsed >= DeathFallTimeout)
            {
                // No ground was found within the fall time; hide the body instead of falling further.
                deathFallAbandoned = true;
                if (visualRoot != null)
                {
                    visualRoot.gameObject.SetActive(false);
                }
                return;
            }

            if (visualRoot != null)
            {
                // The flight offsets and tilt are cleared first, so the baked pose measures only
                // the death animation.
                visualRoot.localPosition = visualRootStartPosition;
                visualRoot.localRotation = Quaternion.identity;
            }

            float measuredSink = MeasureDeathPoseSink();
            Vector3 bodyPosition = transform.position;
            // A mask of -1 tests every layer when there is no round instance.
            int groundMask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;

            if (deathFallSettled)
            {
                // Once settled, the height is recomputed each frame from the latest sink, so the
                // body follows later pose samples.
                bodyPosition.y = deathGroundY + measuredSink + 0.25f;
            }
            else
            {
                deathFallSpeed = Mathf.Min(deathFallSpeed + 22f * Time.deltaTime, 11f);
                float frameDrop = deathFallSpeed * Time.deltaTime;
                RaycastHit hit;
                if (Physics.Raycast(bodyPosition + Vector3.up * 0.15f, Vector3.down,
                        out hit, frameDrop + measuredSink + 0.5f, groundMask,
                        QueryTriggerInteraction.Ignore))
                {
                    deathGroundY = hit.point.y;
                    deathFallSettled = true;
                    bodyPosition.y = deathGroundY + measuredSink + 0.25f;
                }
                else
                {
                    bodyPosition.y -= frameDrop;
                }
            }

            // Only yaw is kept, which clears any pitch or roll left on the root.
            transform.SetPositionAndRotation(bodyPosition, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
            if (IsOwner)
            {
                serverPosition = transform.position;
            }
        }

        /// <summary>
        /// Bakes the skinned mesh and finds its lowest world-space vertex. The sink is the root
        /// height minus that vertex, kept within 0..3. For example, a root at 5.0 with a lowest
        /// vertex at 4.4 gives a sink of 0.6. After the final sample, or when there is no renderer,
        /// the sink stays fixed.
        /// </summary>
        private float MeasureDeathPoseSink()
        {
            if (deathPoseSamplingComplete)
            {
                return deathPoseSink;
            }

            // The death pose is sampled at most once per frame and every 0.4s, with a final sample after 1.5s.
            bool finalSample = deathPoseElapsed >= DeathPoseSettleTime;
            if (deathPoseLastBakeFrame == Time.frameCount || (!finalSample && deathPoseLastSampleAt >= 0f
                && deathPoseElapsed - deathPoseLastSampleAt < DeathPoseSampleInterval))
            {
                return deathPoseSink;
            }

            SkinnedMeshRenderer renderer = ResolveDeathPoseRenderer();
            if (renderer == null)
            {
                deathPoseSamplingComplete = true;
                return deathPoseSink;
            }

            // The scratch mesh is created on first use and reused by every later bake.
            if (deathPoseScratchMesh == null) deathPoseScratchMesh = new Mesh();
            renderer.BakeMesh(deathPoseScratchMesh);
            deathPoseScratchMesh.GetVertices(deathPoseVertexScratch);
            deathPoseLastBakeFrame = Time.frameCount;
            deathPoseLastSampleAt = deathPoseElapsed;
            if (finalSample)
            {
                deathPoseSamplingComplete = true;
            }

            // An empty bake keeps the previous sink value.
            if (deathPoseVertexScratch.Count == 0)
            {
                return deathPoseSink;
            }

            // Find the lowest baked vertex in world space.
            Matrix4x4 localToWorld = renderer.transform.localToWorldMatrix;
            float lowestY = float.PositiveInfinity;
            foreach (Vector3 localVertex in deathPoseVertexScratch)
            {
                lowestY = Mathf.Min(lowestY, localToWorld.MultiplyPoint3x4(localVertex).y);
            }

            // The check covers the case where no vertex yields a finite height.
            if (!float.IsPositiveInfinity(lowestY))
            {
                deathPoseSink = Mathf.Clamp(transform.position.y - lowestY, 0f, 3f);
            }

            return deathPoseSink;
        }
    }
}
