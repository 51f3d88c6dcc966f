/*
 * Networked object that points at one lamp and replays DischargedLampRegistry.ApplyState on every
 * replica. The server spawns it, then calls Initialize, which writes the target, the clamped value
 * and then the initialized flag. Replicas apply at spawn if the state is already initialized, or
 * on any later change callback. When the lamp cannot yet be resolved, a coroutine retries each
 * frame for up to 15 real seconds. Unlike the apparatus state, the look is applied once per
 * resolution with no periodic enforcement, and Update only lets the server despawn the state after
 * 5 s of missing target.
 */
using System.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LightBat;

// Replicates a Fancy lamp's discharged state and value to every client.
public sealed class DischargedLampState : NetworkBehaviour
{
    private const float ResolveTimeout = 15f;
    private const float MissingTargetDespawnDelay = 5f;

    private readonly NetworkVariable<NetworkObjectReference> targetLamp = new();
    /// <summary>
    /// A change after initialization triggers a reapply, so replicas pick up the new value.
    /// </summary>
    private readonly NetworkVariable<int> dischargedValue = new();
    private readonly NetworkVariable<bool> initialized = new();

    private Coroutine resolveCoroutine;
    private float missingTargetTime;

    internal void Initialize(
        NetworkObjectReference lampReference,
        int scrapValue)
    {
        if (!IsServer || !IsSpawned)
        {
            Plugin.Logger.LogError(
                "Tried to initialize a Discharged lamp state before its network object was spawned.");
            return;
        }

        targetLamp.Value = lampReference;
        // Clamped on write, for example -10 becomes 0; ApplyState clamps again.
        dischargedValue.Value = Mathf.Max(0, scrapValue);
        initialized.Value = true;
        StartResolvingTarget();
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        targetLamp.OnValueChanged += OnTargetChanged;
        dischargedValue.OnValueChanged += OnValueChanged;
        initialized.OnValueChanged += OnInitializedChanged;

        // A replica that receives an already-initialized state gets no change callback, so it
        // checks here.
        if (initialized.Value)
        {
            StartResolvingTarget();
        }
    }

    /// <summary>
    /// Nothing is unregistered here, because the lamp registry keeps no map of states.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        targetLamp.OnValueChanged -= OnTargetChanged;
        dischargedValue.OnValueChanged -= OnValueChanged;
        initialized.OnValueChanged -= OnInitializedChanged;

        if (resolveCoroutine != null)
        {
            StopCoroutine(resolveCoroutine);
            resolveCoroutine = null;
        }

        base.OnNetworkDespawn();
    }

    // Server-only watcher that despawns this state once its lamp has been missing for a while,
    // so targetless states do not accumulate.
    private void Update()
    {
        if (!IsServer || !IsSpawned || !initialized.Value)
        {
            return;
        }

        // Only checks that the reference resolves to an object, not that the object has a
        // GrabbableObject component.
        if (targetLamp.Value.TryGet(out _))
        {
            missingTargetTime = 0f;
            return;
        }

        missingTargetTime += Time.deltaTime;
        if (missingTargetTime >= MissingTargetDespawnDelay)
        {
            NetworkObject.Despawn();
        }
    }

    private void OnTargetChanged(
        NetworkObjectReference previous,
        NetworkObjectReference current)
    {
        if (initialized.Value)
        {
            StartResolvingTarget();
        }
    }

    private void OnValueChanged(int previous, int current)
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

        if (TryApplyState())
        {
            return;
        }

        if (resolveCoroutine != null)
        {
            StopCoroutine(resolveCoroutine);
        }

        // Replaces any running retry, which also restarts its 15 s window.
        resolveCoroutine = StartCoroutine(ResolveTarget());
    }

    private IEnumerator ResolveTarget()
    {
        var startedAt = Time.realtimeSinceStartup;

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

        // The warning is skipped when the state despawned or was reset during the wait.
        if (IsSpawned && initialized.Value)
        {
            Plugin.Logger.LogWarning(
                "Could not resolve the Fancy lamp for a replicated Discharged lamp state.");
        }
    }

    private bool TryApplyState()
    {
        if (!initialized.Value
            || !targetLamp.Value.TryGet(
                out var lampObject,
                NetworkManager.Singleton)
            || !lampObject.TryGetComponent(out GrabbableObject grabbable))
        {
            return false;
        }

        DischargedLampRegistry.ApplyState(grabbable, dischargedValue.Value);
        return true;
    }
}
