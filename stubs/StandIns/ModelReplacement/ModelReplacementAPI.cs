// Stand-in for ModelReplacementAPI's registration API: suit name -> body replacement, applied to players by a hidden watcher.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement
{
    public static class ModelReplacementAPI
    {
        /// <summary>True when a type "MoreCompany.MainClass" is loaded (evaluated on registration and
        /// when the watcher starts).</summary>
        public static bool moreCompanyPresent;

        private static readonly Dictionary<string, Type> SuitReplacements =
            new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private static SuitWatcher watcher;

        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type bodyReplacementType)
        {
            if (suitNameToReplace == null || bodyReplacementType == null
                || !typeof(BodyReplacementBase).IsAssignableFrom(bodyReplacementType))
            {
                Debug.LogError($"ModelReplacementAPI: cannot register {bodyReplacementType} for suit \"{suitNameToReplace}\".");
                return;
            }
            SuitReplacements[suitNameToReplace] = bodyReplacementType;
            moreCompanyPresent = DetectMoreCompany();
            EnsureWatcher();
        }

        /// <summary>Creates the hidden watcher when there are registrations and it does not exist
        /// (first registration; again after it was destroyed).</summary>
        public static void EnsureWatcher()
        {
            if (SuitReplacements.Count == 0 || watcher != null) return;
            var go = new GameObject("ModelReplacementAPI.SuitWatcher");
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            watcher = go.AddComponent<SuitWatcher>();
        }

        public static bool GetPlayerModelReplacement(PlayerControllerB player, out BodyReplacementBase modelReplacement)
        {
            modelReplacement = null;
            if (player == null) return false;
            foreach (BodyReplacementBase c in player.GetComponents<BodyReplacementBase>())
            {
                if (c != null && c.isActive) { modelReplacement = c; return true; }
            }
            return false;
        }

        internal static bool DetectMoreCompany()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    if (asm.GetType("MoreCompany.MainClass", false) != null) return true;
                }
                catch (Exception) { }
            }
            return false;
        }

        /// <summary>The registered replacement type for a suit name, or null.</summary>
        internal static Type ReplacementFor(string suitName)
        {
            if (suitName == null) return null;
            return SuitReplacements.TryGetValue(suitName, out Type t) ? t : null;
        }

        /// <summary>Each frame: gives every controlled player the body replacement of its suit.</summary>
        private sealed class SuitWatcher : MonoBehaviour
        {
            private void Start()
            {
                moreCompanyPresent = DetectMoreCompany();
            }

            private void Update()
            {
                StartOfRound round = StartOfRound.Instance;
                if (round == null || round.allPlayerScripts == null) return;
                var unlockables = round.unlockablesList != null ? round.unlockablesList.unlockables : null;
                foreach (PlayerControllerB player in round.allPlayerScripts)
                {
                    if (player == null || !player.isPlayerControlled) continue;
                    Type wanted = null;
                    int suit = player.currentSuitID;
                    if (unlockables != null && suit >= 0 && suit < unlockables.Count && unlockables[suit] != null)
                        wanted = ReplacementFor(unlockables[suit].unlockableName);

                    bool has = false;
                    foreach (BodyReplacementBase existing in player.GetComponents<BodyReplacementBase>())
                    {
                        if (existing == null) continue;
                        if (!has && existing.GetType() == wanted) { has = true; continue; }
                        Destroy(existing);
                    }
                    if (wanted != null && !has)
                        player.gameObject.AddComponent(wanted);
                }
            }
        }
    }
}
