/*
 * Loads the Discharged lamp item and a state prefab from the asset bundle, registers them with
 * LethalLib, and turns any given GrabbableObject into a discharged lamp. Register must run first.
 * SpawnState runs on the server and spawns a DischargedLampState aimed at a lamp, whose replicas
 * call ApplyState on their own machine. No map of states is kept, so every successful SpawnState
 * call creates another state object. ApplyState also swaps the item properties, value, scan header
 * and the local player's slot icon. A Harmony postfix on StartOfRound.Start rotates the item's
 * spawn-prefab model.
 */
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace LightBat;

// Registers the Discharged lamp item and its replicated state, and applies the discharged look.
internal static class DischargedLampRegistry
{
    private static readonly int EmissiveColorProperty =
        Shader.PropertyToID("_EmissiveColor");
    private static readonly int EmissiveColorLdrProperty =
        Shader.PropertyToID("_EmissiveColorLDR");
    private static readonly int EmissiveIntensityProperty =
        Shader.PropertyToID("_EmissiveIntensity");
    private static readonly int StandardEmissionColorProperty =
        Shader.PropertyToID("_EmissionColor");
    // 180-degree X correction applied on top of the lamp model's authored rotation.
    private static readonly Vector3 SpawnedLampMeshCorrection = new(180f, 0f, 0f);
    /// <summary>
    /// Null until CorrectSpawnedLampMesh first finds the Model child; after that it holds the
    /// rotation seen on that first call.
    /// </summary>
    private static Quaternion? authoredModelRotation;

    /// <summary>
    /// Non-null only after a successful Register, and Register uses it as its done flag.
    /// </summary>
    internal static Item Item { get; private set; }

    private static GameObject StatePrefab { get; set; }

    internal static bool Register(AssetBundle assets)
    {
        if (Item != null)
        {
            return true;
        }

        var item = assets.LoadAsset<Item>("DischargedLamp");
        var statePrefab = assets.LoadAsset<GameObject>("DischargedLampState");
        // Both assets are loaded first, and the item is checked before the state prefab.
        if (item == null)
        {
            Plugin.Logger.LogError(
                "The asset bundle is missing the Discharged lamp Item.");
            return false;
        }

        if (statePrefab == null
            || statePrefab.GetComponent<NetworkObject>() == null
            || statePrefab.GetComponent<DischargedLampState>() == null)
        {
            Plugin.Logger.LogError(
                "The asset bundle is missing the Discharged lamp network state prefab.");
            return false;
        }

        var spawnPrefab = item.spawnPrefab;
        var physicsProp = spawnPrefab != null
            ? spawnPrefab.GetComponent<PhysicsProp>()
            : null;
        // The spawn prefab must carry both a NetworkObject and a PhysicsProp.
        if (spawnPrefab == null || spawnPrefab.GetComponent<NetworkObject>() == null
            || physicsProp == null)
        {
            Plugin.Logger.LogError(
                "The Discharged lamp Item has an invalid network prefab.");
            return false;
        }

        // Renames the asset and its display name, then links the prop back to this Item so spawned
        // props report it.
        item.name = "DischargedLamp";
        item.itemName = "Discharged lamp";
        physicsProp.itemProperties = item;

        NetworkPrefabs.RegisterNetworkPrefab(spawnPrefab);
        NetworkPrefabs.RegisterNetworkPrefab(statePrefab);
        Items.RegisterItem(item);

        // Assigned only at the end, so a failed attempt leaves Item null and a later call can
        // retry.
        Item = item;
        StatePrefab = statePrefab;
        Plugin.Logger.LogInfo("Registered Discharged lamp as a non-spawning LethalLib item.");
        return true;
    }

    internal static bool SpawnState(GrabbableObject lamp, int scrapValue)
    {
        // Clients, a missing NetworkManager, an unregistered prefab and an unspawned lamp all
        // return false.
        if (lamp == null || StatePrefab == null || NetworkManager.Singleton == null
            || !NetworkManager.Singleton.IsServer ||
            !lamp.TryGetComponent(out NetworkObject lampNetworkObject)
            || !lampNetworkObject.IsSpawned)
        {
            return false;
        }

        var stateObject = Object.Instantiate(
            StatePrefab,
            Vector3.zero,
            Quaternion.identity);
        var networkObject = stateObject.GetComponent<NetworkObject>();
        var state = stateObject.GetComponent<DischargedLampState>();
        if (networkObject == null || state == null)
        {
            Object.Destroy(stateObject);
            return false;
        }

        // Spawn must precede Initialize, because Initialize requires IsSpawned.
        networkObject.Spawn();
        state.Initialize(new NetworkObjectReference(lampNetworkObject), scrapValue);
        return true;
    }

    // Turns off the lamp's lights and emission while keeping its components in place, then
    // swaps in the Discharged lamp item properties, value and scan text.
    internal static void ApplyState(GrabbableObject lamp, int scrapValue)
    {
        if (lamp == null)
        {
            return;
        }

        // Replaces the inserted battery with a new Battery built from true and a charge of 0.
        lamp.insertedBattery = new Battery(true, 0f);
        lamp.isBeingUsed = false;
        lamp.itemUsedUp = false;
        foreach (var childLight in lamp.GetComponentsInChildren<Light>(true))
        {
            if (childLight == null) continue;
            childLight.intensity = 0f;
            childLight.enabled = false;
        }

        var propertyBlock = new MaterialPropertyBlock();
        foreach (var renderer in lamp.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || renderer.transform.name.StartsWith(
                    "ScanNode",
                    System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            renderer.GetPropertyBlock(propertyBlock);
            propertyBlock.SetColor(EmissiveColorProperty, Color.black);
            propertyBlock.SetColor(EmissiveColorLdrProperty, Color.black);
            propertyBlock.SetColor(StandardEmissionColorProperty, Color.black);
            propertyBlock.SetFloat(EmissiveIntensityProperty, 0f);
            renderer.SetPropertyBlock(propertyBlock);
            propertyBlock.Clear();
        }

        // When Register has not succeeded, the lamp keeps its current item properties.
        if (Item != null)
        {
            lamp.itemProperties = Item;
        }
        // Negative values clamp to zero.
        lamp.SetScrapValue(Mathf.Max(0, scrapValue));

        // Takes the first ScanNodeProperties in the hierarchy, including inactive children.
        var scanNode = lamp.GetComponentInChildren<ScanNodeProperties>(true);
        if (scanNode != null)
        {
            scanNode.headerText = "Discharged lamp";
        }

        // Runs on every machine, but it only touches the HUD of that machine's local player.
        RefreshLocalInventoryIcon(lamp);
    }

    // Rotates the spawn prefab's Model child relative to its authored rotation, which is
    // captured once so repeated calls do not stack the correction.
    internal static void CorrectSpawnedLampMesh()
    {
        var prefab = Item != null ? Item.spawnPrefab : null;
        // Both the missing prefab and the missing Model child end in a silent return.
        var model = prefab != null ? prefab.transform.Find("Model") : null;
        if (model == null)
        {
            return;
        }

        // ??= records the rotation only on the first call. For example, if the first call stores
        // R, both the first and second calls set R × Euler(180,0,0), so the correction never
        // doubles. The prefab is edited in memory, so later instances inherit the rotation.
        authoredModelRotation ??= model.localRotation;
        model.localRotation = authoredModelRotation.Value * Quaternion.Euler(SpawnedLampMeshCorrection);
    }

    // Updates the local player's inventory slot icon when the lamp is held there.
    private static void RefreshLocalInventoryIcon(GrabbableObject lamp)
    {
        if (Item == null || Item.itemIcon == null || GameNetworkManager.Instance == null
            || HUDManager.Instance == null)
        {
            return;
        }

        var localPlayer = GameNetworkManager.Instance.localPlayerController;
        if (localPlayer == null || localPlayer.ItemSlots == null)
        {
            return;
        }

        for (var i = 0; i < localPlayer.ItemSlots.Length; i++)
        {
            // Compares by reference and acts on the first slot holding this lamp.
            if (localPlayer.ItemSlots[i] != lamp)
            {
                continue;
            }

            // Type.GetField(string) searches public fields only. If the field is missing, is not
            // an array or is shorter than the slot index, nothing changes.
            var iconField = typeof(HUDManager).GetField("itemSlotIcons");
            if (iconField?.GetValue(HUDManager.Instance) is not System.Array icons
                || i >= icons.Length)
            {
                return;
            }

            var image = icons.GetValue(i);
            // The null-conditional chain means a missing image or a missing sprite property leaves
            // the icon untouched.
            image?.GetType().GetProperty("sprite")?.SetValue(image, Item.itemIcon);
            return;
        }
    }
}

/// <summary>
/// Runs after every StartOfRound.Start, and because of the captured rotation, repeated runs reapply
/// the same correction.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), "Start")]
internal static class SpawnedLampMeshPatch
{
    [HarmonyPostfix]
    private static void CorrectSpawnedLampMesh()
    {
        DischargedLampRegistry.CorrectSpawnedLampMesh();
    }
}
