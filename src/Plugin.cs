/*
 * Sets the mod up when the loader wakes the plug-in. It first stores the logger and runs the
 * assembly's static initializer methods. Next it loads the asset bundle from the DLL's folder and
 * registers the lamp, apparatus, sound and enemy assets from it. Last it applies every Harmony
 * patch in the assembly.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;

namespace LightBat;

// The plug-in's start: registers the bat, its items and states, and applies the Harmony patches.
[BepInPlugin(Guid, Name, Version)]
[BepInDependency(LethalLibGuid)]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid = "lightbat";
    internal const string Name = "LightBat";
    internal const string Version = "1.0.0";
    private const string LethalLibGuid = "evaisa.lethallib";
    // The asset bundle sits beside the plug-in's DLL.
    private const string BundleFileName = "lightbat.bundle";
    private const int SpawnRarity = 40;

    internal static new ManualLogSource Logger;

    internal static AudioClip ApparatusDrainCompleteSFX;

    private void Awake()
    {
        Logger = base.Logger;
        // This runs before the bundle is loaded, so the initializers still run when the bundle is
        // missing.
        InitializeRpcs();

        string directory = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(directory, BundleFileName));
        if (bundle == null)
        {
            Logger.LogError($"The asset bundle {BundleFileName} could not be loaded.");
        }
        else
        {
            DischargedLampRegistry.Register(bundle);
            DepletedApparatusRegistry.Register(bundle);
            ApparatusDrainCompleteSFX = bundle.LoadAsset<AudioClip>("ApparatusDrainComplete");
            RegisterEnemy(bundle);
        }

        // The patches are applied even when the bundle failed to load and nothing was registered.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo($"{Name} {Version} loaded.");
    }

    // Runs each [RuntimeInitializeOnLoadMethod] method of this assembly, which registers the RPC handlers.
    private static void InitializeRpcs()
    {
        foreach (System.Type type in typeof(Plugin).Assembly.GetTypes())
        {
            foreach (MethodInfo method in type.GetMethods(
                         BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Only static methods are scanned, so Invoke is given no target object.
                if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null)
                {
                    method.Invoke(null, null);
                }
            }
        }
    }

    private static void RegisterEnemy(AssetBundle bundle)
    {
        var enemyType = bundle.LoadAsset<EnemyType>("LightBat");
        // The method returns before any registration, so a missing prefab leaves the network
        // prefab list and the enemy list unchanged.
        if (enemyType == null || enemyType.enemyPrefab == null)
        {
            Logger.LogError("The asset bundle is missing the LightBat EnemyType or its prefab.");
            return;
        }

        NetworkPrefabs.RegisterNetworkPrefab(enemyType.enemyPrefab);
        // The enemy can spawn on all level types at rarity 40.
        Enemies.RegisterEnemy(enemyType, SpawnRarity, Levels.LevelTypes.All, null, null);
        Logger.LogInfo("Registered the LightBat enemy.");
    }
}
