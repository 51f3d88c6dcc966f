/*
 * Networked object that points at one Apparatus through a replicated reference and keeps it
 * looking depleted on the server and on every client. The server spawns it through the registry,
 * then calls Initialize, which writes the target, the value and the initialized flag. Each replica
 * tries to apply the look right away, whether it finds initialized already true at spawn or gets
 * the change callback. If the target is not yet resolvable, a coroutine retries every frame for up
 * to 15 real seconds. Afterwards, Update reapplies the look every 0.75 s while the target exists,
 * and the server despawns the state after 5 s of continuous absence.
 */
using System.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LightBat;

// Replicates the depleted look of one Apparatus to every client. It never creates or destroys
// the Apparatus itself; the server despawns this state once its target is gone.
public sealed class DepletedApparatusState : NetworkBehaviour
{
    /// <summary>
    /// ResolveTimeout is measured with realtimeSinceStartup. The despawn delay accumulates scaled
    /// deltaTime, and enforcement compares against Time.time.
    /// </summary>
    private const float ResolveTimeout = 15f;
    private const float MissingTargetDespawnDelay = 5f;
    private const float StateEnforcementInterval = 0.75f;

    private readonly NetworkVariable<NetworkObjectReference> targetApparatus = new();
    private readonly NetworkVariable<bool> initialized = new();
    /// <summary>
    /// Replicas read 30 until the server's write arrives, and only the server writes it.
    /// </summary>
    internal readonly NetworkVariable<int> finalScrapValue = new(30);

    /// <summary>
    /// At most one resolving coroutine runs, because StartResolvingTarget stops the previous one
    /// before starting another.
    /// </summary>
    private Coroutine resolveCoroutine;
    private float missingTargetTime;
    private float nextStateEnforcementTime;

    // Server-only. Every replica resolves the target once it has replicated.
    internal void Initialize(NetworkObjectReference apparatusReference, int finalScrapValue)
    {
        if (!IsServer || !IsSpawned)
        {
            Plugin.Logger.LogError(
                "Tried to initialize a depleted Apparatus state before its network object was spawned.");
            return;
        }

        targetApparatus.Value = apparatusReference;
        // "this." is required because the parameter shadows the network variable.
        this.finalScrapValue.Value = finalScrapValue;
        // Written last, so anything keyed on the flag finds the target and value already set.
        initialized.Value = true;
        StartResolvingTarget();
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        targetApparatus.OnValueChanged += OnTargetChanged;
        initialized.OnValueChanged += OnInitializedChanged;

        // A replica that receives an already-initialized state gets no change callback, so it must
        // check here.
        if (initialized.Value)
        {
            StartResolvingTarget();
        }
    }

    public override void OnNetworkDespawn()
    {
        // On clients the registry map was never filled, so this call finds nothing there.
        DepletedApparatusRegistry.UnregisterState(this);
        targetApparatus.OnValueChanged -= OnTargetChanged;
        initialized.OnValueChanged -= OnInitializedChanged;

        if (resolveCoroutine != null)
        {
            StopCoroutine(resolveCoroutine);
            resolveCoroutine = null;
        }

        base.OnNetworkDespawn();
    }

    // Reapplies the depleted look at a throttled interval so it stays in place after the game
    // changes the apparatus; the server despawns this state when the target stays missing.
    private void Update()
    {
        if (!IsSpawned || !initialized.Value)
        {
            return;
        }

        if (targetApparatus.Value.TryGet(out var apparatusObject) &&
            apparatusObject.TryGetComponent(out LungProp apparatus))
        {
            // Resetting here means only an unbroken stretch of absence counts toward despawning.
            missingTargetTime = 0f;
            // For example, after an apply at 10.0 s the next enforcement happens at or after 10.75
            // s.
            if (Time.time >= nextStateEnforcementTime)
            {
                DepletedApparatusRegistry.ApplyState(apparatus, finalScrapValue.Value);
                nextStateEnforcementTime = Time.time + StateEnforcementInterval;
            }
            return;
        }

        // Clients never despawn the state; they only stop enforcing while the target is missing.
        if (!IsServer)
        {
            return;
        }

        // Update is summed frame by frame, so at 60 fps roughly 300 frames of absence reach the 5
        // s limit.
        missingTargetTime += Time.deltaTime;
        if (missingTargetTime >= MissingTargetDespawnDelay)
        {
            NetworkObject.Despawn();
        }
    }

    private void OnTargetChanged(NetworkObjectReference previous, NetworkObjectReference current)
    {
        if (initialized.Value)
        {
            StartResolvingTarget();
        }
    }

    private void OnInitializedChanged(bool previous, bool current)
    {
        if (current)
        {
            StartResolvingTarget();
        }
    }

    private void StartResolvingTarget()
    {
        if (!IsSpawned)
        {
            return;
        }

        // An immediate success means no coroutine is started.
        if (TryApplyState())
        {
            return;
        }

        if (resolveCoroutine != null)
        {
            StopCoroutine(resolveCoroutine);
        }

        // Restarting also restarts the 15 s timeout window.
        resolveCoroutine = StartCoroutine(ResolveTarget());
    }

    private IEnumerator ResolveTarget()
    {
        var startedAt = Time.realtimeSinceStartup;

        // The loop ends on despawn, on initialized turning false, or after 15 real seconds, and it
        // retries once per frame.
        while (IsSpawned && initialized.Value
               && Time.realtimeSinceStartup - startedAt < ResolveTimeout)
        {
            if (TryApplyState())
            {
                resolveCoroutine = null;
                yield break;
            }

            yield return null;
        }

        resolveCoroutine = null;

        // The warning appears only while the state is still live; Update will still apply the look
        // if the target resolves later.
        if (IsSpawned && initialized.Value)
        {
            Plugin.Logger.LogWarning(
                "Could not resolve the Apparatus for a replicated depleted Apparatus state.");
        }
    }

    private bool TryApplyState()
    {
        if (!initialized.Value
            || !targetApparatus.Value.TryGet(
                out var apparatusObject,
                NetworkManager.Singleton)
            || !apparatusObject.TryGetComponent(out LungProp apparatus))
        {
            return false;
        }

        DepletedApparatusRegistry.ApplyState(apparatus, finalScrapValue.Value);
        // Pushes the next enforcement back so Update does not repeat the work immediately.
        nextStateEnforcementTime = Time.time + StateEnforcementInterval;
        return true;
    }
}
