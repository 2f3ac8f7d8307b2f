// Stand-in for small UnityEngine types: LayerMask (layer name table), HideFlags, UnityException, Debug (console log).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        // Unity's built-in layers plus the game's named layers.
        private static readonly Dictionary<string, int> s_Layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 },
            { "Props", 6 }, { "Room", 8 }, { "InteractableObject", 9 }, { "Colliders", 11 }, { "Enemies", 19 },
            { "PlayerRagdoll", 20 }, { "MapHazards", 21 }, { "ScanNode", 22 }, { "EnemiesNotRendered", 23 },
        };

        public static int NameToLayer(string layerName)
            => layerName != null && s_Layers.TryGetValue(layerName, out var layer) ? layer : -1;

        public static string LayerToName(int layer)
        {
            foreach (var pair in s_Layers)
                if (pair.Value == layer) return pair.Key;
            return "";
        }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    /// <summary>Unity's console log, written to the process console (warnings and errors to stderr).</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }
}
