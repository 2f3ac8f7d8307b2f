// Stand-in for the MoreCompany mod's cosmetics: the sync config, a registry of two placeholder cosmetic prefabs and the per-rig cosmetic application.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using MoreCompany.Cosmetics;
using UnityEngine;

namespace MoreCompany
{
    [BepInPlugin("me.swipez.melonloader.morecompany", "MoreCompany", "1.0.0")]
    public class MainClass : BaseUnityPlugin
    {
        public static ConfigEntry<bool> cosmeticsSyncOther;

        private void Awake()
        {
            cosmeticsSyncOther = Config.Bind("Cosmetics", "Show cosmetics of other players", true,
                "Show the cosmetics other players wear.");
            CosmeticRegistry.LoadPlaceholderCosmetics();
        }
    }
}

namespace MoreCompany.Cosmetics
{
    public enum CosmeticType
    {
        HAT = 0,
        WRIST = 1,
        CHEST = 2,
        R_LOWER_ARM = 3,
        HIP = 4,
        L_SHIN = 5,
        R_SHIN = 6
    }

    public class CosmeticInstance : MonoBehaviour
    {
        public string cosmeticId;
        public CosmeticType cosmeticType;
    }

    public static class CosmeticRegistry
    {
        /// <summary>Prefab instances by cosmetic id.</summary>
        public static Dictionary<string, CosmeticInstance> cosmeticInstances = new Dictionary<string, CosmeticInstance>();
        public static List<string> locallySelectedCosmetics = new List<string>();

        /// <summary>Blank placeholder prefabs (inactive, an empty MeshRenderer each): "hat" and "chestplate".</summary>
        internal static void LoadPlaceholderCosmetics()
        {
            AddPlaceholder("hat", CosmeticType.HAT);
            AddPlaceholder("chestplate", CosmeticType.CHEST);
        }

        private static void AddPlaceholder(string id, CosmeticType type)
        {
            if (cosmeticInstances.TryGetValue(id, out var existing) && existing != null)
                return;

            var go = new GameObject(id);
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            go.AddComponent<MeshRenderer>();
            var instance = go.AddComponent<CosmeticInstance>();
            instance.cosmeticId = id;
            instance.cosmeticType = type;
            cosmeticInstances[id] = instance;
        }
    }

    /// <summary>Sits on a player's "ScavengerModel/metarig"; spawns cosmetics on the rig bones.</summary>
    public class CosmeticApplication : MonoBehaviour
    {
        public List<CosmeticInstance> spawnedCosmetics = new List<CosmeticInstance>();
        public List<string> spawnedCosmeticsIds = new List<string>();
        public bool detachedHead;

        public void ApplyCosmetic(string cosmeticId, bool startEnabled)
        {
            if (string.IsNullOrEmpty(cosmeticId) || spawnedCosmeticsIds.Contains(cosmeticId))
                return;
            if (!CosmeticRegistry.cosmeticInstances.TryGetValue(cosmeticId, out var prefab) || prefab == null)
                return;

            var bone = FindDescendant(transform, BoneName(prefab.cosmeticType)) ?? transform;
            var clone = Object.Instantiate(prefab.gameObject, bone, false);
            clone.name = cosmeticId;
            clone.SetActive(startEnabled);
            spawnedCosmetics.Add(clone.GetComponent<CosmeticInstance>());
            spawnedCosmeticsIds.Add(cosmeticId);
        }

        private static string BoneName(CosmeticType type)
        {
            switch (type)
            {
                case CosmeticType.HAT: return "spine.004";
                case CosmeticType.WRIST: return "hand.L";
                case CosmeticType.CHEST: return "spine.003";
                case CosmeticType.R_LOWER_ARM: return "arm.R_lower";
                case CosmeticType.HIP: return "spine";
                case CosmeticType.L_SHIN: return "shin.L";
                case CosmeticType.R_SHIN: return "shin.R";
                default: return null;
            }
        }

        private static Transform FindDescendant(Transform root, string name)
        {
            if (name == null)
                return null;
            foreach (Transform child in root)
            {
                if (child.name == name)
                    return child;
                var found = FindDescendant(child, name);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
