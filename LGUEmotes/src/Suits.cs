using System;
using System.Collections.Generic;
using UnityEngine;

namespace LGUEmotes;

/// <summary>
/// The suits this plug-in adds, and the model prefab loaded for each body replacement.
/// </summary>
internal static class Suits
{
    internal static readonly SuitDefinition Whistleblower = new SuitDefinition(
        "Whistleblower",
        "Whistleblower",
        "Enabled",
        "Adds the Whistleblower suit to the ship store.",
        "Price of the Whistleblower suit in the ship store.",
        60,
        "whistleblower.bundle",
        "Whistleblower",
        "WhistleblowerRack",
        typeof(WhistleblowerBodyReplacement));

    internal static readonly SuitDefinition[] All = { Whistleblower };

    private static readonly Dictionary<Type, GameObject> ModelPrefabs = new();

    /// <summary>
    /// Null until the suit's bundle has been loaded.
    /// </summary>
    internal static GameObject ModelPrefabFor(Type bodyReplacement) =>
        ModelPrefabs.TryGetValue(bodyReplacement, out var prefab) ? prefab : null;

    internal static void SetModelPrefab(Type bodyReplacement, GameObject prefab) =>
        ModelPrefabs[bodyReplacement] = prefab;
}
