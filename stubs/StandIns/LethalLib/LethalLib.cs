// Stand-in for LethalLib's registration modules: items, levels, network prefabs, unlockables.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class Levels
    {
        [Flags]
        public enum LevelTypes
        {
            ExperimentationLevel = 1 << 2,
            OffenseLevel = 1 << 5,
            All = ~0
        }
    }

    public static class Items
    {
        public class ScrapItem
        {
            public Item item;
            /// <summary>Rarity per set of moons (a key may hold several flags).</summary>
            public Dictionary<Levels.LevelTypes, int> levelRarities = new Dictionary<Levels.LevelTypes, int>();
            /// <summary>Rarity per modded moon name.</summary>
            public Dictionary<string, int> customLevelRarities = new Dictionary<string, int>();

            /// <summary>
            /// The rarity this item gets on one moon: the first registered set that contains the
            /// moon's flag; 0 when none does.
            /// </summary>
            public int RarityFor(Levels.LevelTypes level)
            {
                foreach (var pair in levelRarities)
                {
                    if ((pair.Key & level) == level) return pair.Value;
                }
                return 0;
            }
        }

        public class PlainItem
        {
            public Item item;
        }

        public static List<ScrapItem> scrapItems = new List<ScrapItem>();
        public static List<PlainItem> plainItems = new List<PlainItem>();

        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags)
        {
            var scrap = new ScrapItem { item = spawnableItem };
            scrap.levelRarities[levelFlags] = rarity;
            scrapItems.Add(scrap);
        }

        public static void RegisterScrap(Item spawnableItem, Dictionary<Levels.LevelTypes, int> levelRarities,
            Dictionary<string, int> customLevelRarities)
        {
            var scrap = new ScrapItem { item = spawnableItem };
            if (levelRarities != null)
            {
                foreach (var pair in levelRarities) scrap.levelRarities[pair.Key] = pair.Value;
            }
            if (customLevelRarities != null)
            {
                foreach (var pair in customLevelRarities) scrap.customLevelRarities[pair.Key] = pair.Value;
            }
            scrapItems.Add(scrap);
        }

        public static void RegisterItem(Item plainItem)
        {
            plainItems.Add(new PlainItem { item = plainItem });
        }
    }

    public static class NetworkPrefabs
    {
        public static List<GameObject> registeredPrefabs = new List<GameObject>();

        /// <summary>
        /// Remembers the prefab for every NetworkManager made later (the scene builder adds them)
        /// and adds it to the current one.
        /// </summary>
        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (registeredPrefabs.Contains(prefab)) return;
            registeredPrefabs.Add(prefab);
            if (NetworkManager.Singleton != null) NetworkManager.Singleton.AddNetworkPrefab(prefab);
        }
    }

    public static class Utilities
    {
        /// <summary>
        /// LethalLib points the prefab's AudioSources at the game's audio mixer groups. The stand-in
        /// has no audio mixer, so this only looks the AudioSources up and changes nothing.
        /// </summary>
        public static void FixMixerGroups(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            prefab.GetComponentsInChildren<AudioSource>(true);
        }
    }

    public enum StoreType
    {
        None,
        ShipUpgrade,
    }

    public static class Unlockables
    {
        public class RegisteredUnlockable
        {
            public UnlockableItem unlockable;
            public int price;
            public StoreType storeType;
        }

        /// <summary>In registration order; StartOfRound copies them into its unlockables list.</summary>
        public static List<RegisteredUnlockable> registeredUnlockables = new List<RegisteredUnlockable>();

        public static void RegisterUnlockable(UnlockableItem unlockable, int price, StoreType storeType)
        {
            if (unlockable == null) throw new ArgumentNullException(nameof(unlockable));
            registeredUnlockables.Add(new RegisteredUnlockable { unlockable = unlockable, price = price, storeType = storeType });
        }
    }
}
