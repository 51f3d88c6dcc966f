// Stands in for LethalLib's registration modules: each keeps what was registered in a list the host and RoundManager read.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LethalLib.Modules
{
    /// <summary>
    /// Keeps registered prefabs, items and enemies in public lists.
    /// </summary>
    public static class NetworkPrefabs
    {
        public static readonly List<GameObject> Registered = new();

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!Registered.Contains(prefab))
            {
                Registered.Add(prefab);
            }
        }
    }

    public static class Items
    {
        public static readonly List<Item> Registered = new();

        public static void RegisterItem(Item item)
        {
            if (!Registered.Contains(item))
            {
                Registered.Add(item);
            }
        }
    }

    public static class Levels
    {
        [Flags]
        public enum LevelTypes
        {
            All = ~0,
        }
    }

    public static class Enemies
    {
        public class SpawnableEnemy
        {
            public EnemyType enemy;
        }

        public static readonly List<SpawnableEnemy> Registered = new();

        /// <summary>
        /// Rarity, level flags and terminal entries are ignored here; LethalLib keeps them with the
        /// enemy.
        /// </summary>
        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, TerminalNode infoNode = null, TerminalKeyword infoKeyword = null)
        {
            Registered.Add(new SpawnableEnemy
            {
                enemy = enemy,
            });
        }
    }
}
