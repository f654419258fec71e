// Stand-in for the LethalLevelLoader level library: extended mods and levels, their registration
// into PatchedContent, and the setup / lobby events. The host completes setup (CompleteSetup) and
// starts lobbies (InitializeLobby).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;

namespace LethalLevelLoader
{
    public static class Plugin
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("LethalLevelLoader");

        public static event Action onSetupComplete;
        public static event Action onLobbyInitialized;
        public static bool IsSetupComplete { get; private set; }

        // Host side: the loader has registered all content.
        public static void CompleteSetup()
        {
            IsSetupComplete = true;
            onSetupComplete?.Invoke();
        }

        // Host side: a lobby has started.
        public static void InitializeLobby() => onLobbyInitialized?.Invoke();
    }

    public static class PatchedContent
    {
        public static List<ExtendedMod> ExtendedMods { get; } = new List<ExtendedMod>();
        public static List<ExtendedLevel> ExtendedLevels { get; } = new List<ExtendedLevel>();
    }

    public class ExtendedLevel : ScriptableObject
    {
        public SelectableLevel SelectableLevel;
        // the route price the terminal shows (the loader's own, over SelectableLevel's)
        public int RoutePrice;
    }

    public class ExtendedMod : ScriptableObject
    {
        public string ModName;
        public List<ExtendedLevel> ExtendedLevels = new List<ExtendedLevel>();

        // Registers a level: the loader reads its planet prefab's animator controller (an override
        // controller's base) and fails when there is none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void RegisterExtendedContent(ExtendedLevel extendedLevel)
        {
            GameObject planet = extendedLevel.SelectableLevel != null ? extendedLevel.SelectableLevel.planetPrefab : null;
            Animator animator = planet != null ? planet.GetComponentInChildren<Animator>(true) : null;
            RuntimeAnimatorController controller = animator != null ? animator.runtimeAnimatorController : null;
            if (controller is AnimatorOverrideController o) controller = o.runtimeAnimatorController;
            if (controller == null)
                throw new NullReferenceException($"{extendedLevel.name}: planet prefab has no animator controller");
            if (!ExtendedLevels.Contains(extendedLevel)) ExtendedLevels.Add(extendedLevel);
            if (!PatchedContent.ExtendedLevels.Contains(extendedLevel)) PatchedContent.ExtendedLevels.Add(extendedLevel);
        }
    }

    public static class LethalBundleManager
    {
        // Registers a mod and each of its levels; a level that fails is logged and left out.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterExtendedMod(ExtendedMod extendedMod)
        {
            if (!PatchedContent.ExtendedMods.Contains(extendedMod)) PatchedContent.ExtendedMods.Add(extendedMod);
            foreach (ExtendedLevel level in extendedMod.ExtendedLevels.ToList())
            {
                try { extendedMod.RegisterExtendedContent(level); }
                catch (Exception e) { Plugin.Log.LogError($"Failed to register {level.name} of {extendedMod.ModName}: {e.Message}"); }
            }
        }
    }
}
