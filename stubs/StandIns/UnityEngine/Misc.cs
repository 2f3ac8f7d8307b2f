// Stand-in for small UnityEngine types: LayerMask (layer name table), HideFlags, UnityException, Debug (console log).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        // Unity's built-in layers plus the game's named layers.
        private static readonly Dictionary<string, int> s_Layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 },
            { "Props", 6 }, { "Room", 8 }, { "InteractableObject", 9 }, { "Colliders", 11 }, { "Enemies", 19 },
            { "PlayerRagdoll", 20 }, { "MapHazards", 21 }, { "ScanNode", 22 }, { "EnemiesNotRendered", 23 },
        };

        public static int NameToLayer(string layerName)
            => layerName != null && s_Layers.TryGetValue(layerName, out var layer) ? layer : -1;
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    /// <summary>Unity's console log, written to the process console (warnings and errors to stderr).</summary>
    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }
}
