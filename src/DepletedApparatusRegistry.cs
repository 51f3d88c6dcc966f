/*
 * Keeps a server-side map from each Apparatus's network object id to the DepletedApparatusState
 * spawned for it, and holds the darkening routine that both this registry and the state replicas
 * call. Register must succeed first, because SpawnState returns false while StatePrefab is null.
 * SpawnState runs on the server and keeps at most one live state per apparatus id. The state
 * removes its own entry through UnregisterState when it despawns. ApplyState is purely local: it
 * edits fields, lights, particles and renderer property blocks only on the machine that calls it.
 */
using LethalLib.Modules;
using UnityEngine;
using Unity.Netcode;

namespace LightBat;

// Tracks one replicated depleted state per Apparatus and applies the depleted look locally.
internal static class DepletedApparatusRegistry
{
    /// <summary>
    /// Cached shader property ids for the emission inputs that ApplyState zeroes. They cover both
    /// the _Emissive* names and the standard-shader _EmissionColor, so renderers using either kind
    /// are darkened.
    /// </summary>
    private static readonly int EmissiveColorProperty =
        Shader.PropertyToID("_EmissiveColor");
    private static readonly int EmissiveColorLdrProperty =
        Shader.PropertyToID("_EmissiveColorLDR");
    private static readonly int EmissiveIntensityProperty =
        Shader.PropertyToID("_EmissiveIntensity");
    private static readonly int StandardEmissionColorProperty =
        Shader.PropertyToID("_EmissionColor");
    /// <summary>
    /// Keyed by the apparatus NetworkObjectId. A stored value may be a destroyed or despawned
    /// state, so SpawnState checks it before trusting it.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<ulong, DepletedApparatusState>
        ActiveStates = new();

    /// <summary>
    /// Stays null until Register succeeds, and SpawnState refuses to run while it is null.
    /// </summary>
    private static GameObject StatePrefab { get; set; }

    internal static bool Register(AssetBundle assets)
    {
        // Repeated calls return true without reloading or re-registering the prefab.
        if (StatePrefab != null)
        {
            return true;
        }

        var statePrefab = assets.LoadAsset<GameObject>("DepletedApparatusState");
        // The prefab must carry both a NetworkObject and a DepletedApparatusState; otherwise
        // nothing is registered and StatePrefab stays null.
        if (statePrefab == null || statePrefab.GetComponent<NetworkObject>() == null
            || statePrefab.GetComponent<DepletedApparatusState>() == null)
        {
            Plugin.Logger.LogError(
                "The asset bundle is missing the depleted Apparatus network state prefab.");
            return false;
        }

        NetworkPrefabs.RegisterNetworkPrefab(statePrefab);
        StatePrefab = statePrefab;
        Plugin.Logger.LogInfo(
            "Registered the persistent depleted Apparatus network state.");
        return true;
    }

    // Spawns a replicated state targeting `apparatus`. When a live state already exists for it,
    // the depleted look is reapplied instead. Returns false when not a live server or when the
    // apparatus or the state prefab is unusable.
    internal static bool SpawnState(LungProp apparatus, int scrapValue)
    {
        // Clients, a missing NetworkManager, an apparatus without a spawned NetworkObject and an
        // unregistered prefab all end here with false.
        if (apparatus == null || StatePrefab == null || NetworkManager.Singleton == null
            || !NetworkManager.Singleton.IsServer ||
            !apparatus.TryGetComponent(out NetworkObject apparatusNetworkObject)
            || !apparatusNetworkObject.IsSpawned)
        {
            return false;
        }

        var apparatusId = apparatusNetworkObject.NetworkObjectId;
        // Unity's overloaded null check catches a destroyed state, and IsSpawned catches a
        // despawned one. A second call for the same live apparatus only reapplies the look locally
        // on the server rather than spawning a second state.
        if (ActiveStates.TryGetValue(apparatusId, out var existingState)
            && existingState != null && existingState.IsSpawned)
        {
            ApplyState(apparatus, scrapValue);
            return true;
        }

        // Drops any stale entry left by a destroyed or despawned state before a replacement is
        // made.
        ActiveStates.Remove(apparatusId);

        var stateObject = Object.Instantiate(
            StatePrefab,
            Vector3.zero,
            Quaternion.identity);
        var networkObject = stateObject.GetComponent<NetworkObject>();
        var state = stateObject.GetComponent<DepletedApparatusState>();
        if (networkObject == null || state == null)
        {
            Object.Destroy(stateObject);
            return false;
        }

        // Spawn must come before Initialize, because Initialize refuses to run unless IsSpawned is
        // true.
        networkObject.Spawn();
        ActiveStates[apparatusId] = state;
        state.Initialize(new NetworkObjectReference(apparatusNetworkObject), scrapValue);
        return true;
    }

    internal static void UnregisterState(DepletedApparatusState state)
    {
        // A linear scan is used because the map is keyed by apparatus id, not by state. The
        // nullable key separates "not found" from an id of 0.
        ulong? targetKey = null;
        foreach (var item in ActiveStates)
        {
            if (item.Value == state)
            {
                targetKey = item.Key;
                break;
            }
        }

        if (targetKey.HasValue)
        {
            ActiveStates.Remove(targetKey.Value);
        }
    }

    // Searches every renderer in the object's hierarchy, including inactive children, while
    // leaving ScanNodes alone. A shared property block avoids unique material instances.
    internal static void ApplyState(LungProp apparatus, int scrapValue)
    {
        if (apparatus == null)
        {
            return;
        }

        // Hide only the visual light components rather than deactivating the GameObject.
        apparatus.isLungPowered = false;
        apparatus.isBeingUsed = false;
        apparatus.lungDeviceLightIntensity = 0f;
        // Negative values clamp to zero, for example -5 becomes 0.
        apparatus.SetScrapValue(Mathf.Max(0, scrapValue));
        foreach (var childLight in apparatus.GetComponentsInChildren<Light>(true))
        {
            if (childLight == null) continue;
            childLight.intensity = 0f;
            childLight.enabled = false;
        }
        foreach (var particle in apparatus.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (particle == null) continue;
            // With true, children are stopped too, and StopEmittingAndClear removes particles
            // already alive instead of letting them fade.
            particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        if (apparatus.sparkParticle != null) apparatus.sparkParticle.SetActive(false);

        var propertyBlock = new MaterialPropertyBlock();
        foreach (var renderer in apparatus.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || renderer.transform.name.StartsWith(
                    "ScanNode",
                    System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Loading the renderer's existing block keeps its other overrides; only the four
            // emission values are overwritten.
            renderer.GetPropertyBlock(propertyBlock);
            propertyBlock.SetColor(EmissiveColorProperty, Color.black);
            propertyBlock.SetColor(EmissiveColorLdrProperty, Color.black);
            propertyBlock.SetColor(StandardEmissionColorProperty, Color.black);
            propertyBlock.SetFloat(EmissiveIntensityProperty, 0f);
            renderer.SetPropertyBlock(propertyBlock);
            // Empties the reused block so one renderer's values do not carry over to the next.
            propertyBlock.Clear();
        }
    }
}
