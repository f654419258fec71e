/*
 * Removes fog from the scene named "Apollo11Level" when it loads. It disables every
 * LocalVolumetricFog component in it and adds a global HDRP Volume whose profile overrides fog,
 * volumetric fog and volumetric clouds to off. Tick, called from the player update, sets that
 * volume to full weight outdoors and zero indoors. Nothing happens until Init subscribes to scene
 * loads.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Apollo11Mod{
    internal static class MoonFog{
        internal static bool Enabled=true;

        /// <summary>
        /// Holds the volume from the most recent Apollo load; each later load replaces it.
        /// </summary>
        private static Volume vol;

        internal static void Init()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if(!Enabled || scene.name != "Apollo11Level")
                return;
            int disabled = 0;
            foreach(var root in scene.GetRootGameObjects())
            {
                foreach(var lvf in root.GetComponentsInChildren<LocalVolumetricFog>(true))
                {
                    lvf.enabled = false;
                    disabled++;
                }
            }
            var go = new GameObject("Apollo11_NoFogVolume");
            // Moved into the loaded scene so the volume is unloaded along with the level rather
            // than staying in another scene.
            SceneManager.MoveGameObjectToScene(go, scene);
            vol = go.AddComponent<Volume>();
            vol.isGlobal = true;
            // Priority 1000 makes its overrides outrank any lower-priority volumes in the level.
            vol.priority = 1000f;
            vol.weight = 1f;
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var fog = profile.Add<Fog>(true);
            fog.enabled.Override(false);
            fog.enableVolumetricFog.Override(false);
            var clouds = profile.Add<VolumetricClouds>(true);
            clouds.enable.Override(false);
            vol.sharedProfile = profile;
            Plugin.Log.LogInfo($"MoonFog: no-fog volume added on {scene.name}, disabled {disabled} LocalVolumetricFog.");
        }

        internal static void Tick(bool inside)
        {
            // Before the first Apollo load, vol is null and Tick does nothing.
            if(vol != null)
                vol.weight = inside ? 0f : 1f;
        }
    }
}
