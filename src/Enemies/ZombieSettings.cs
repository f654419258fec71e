/*
 * Tuning values for zombie enemies, held as public static fields that are not readonly, so any
 * code can change them at runtime and later reads see the new values.
 */
using HarmonyLib;

namespace Apollo11Mod.Enemies {
    public static class ZombieSettings {
        public static float Speed      = 2.2f;
        public static float AnimSpeed  = 0.75f;
        public static int   MaxHP      = 4;

        public static bool SpawnFromKills = true;
        public static int  MaxTotal       = 8;

        public static float KillDuration  = 2.2f;

        /// <summary>
        /// The lower and upper bounds of the groan interval.
        /// </summary>
        public static float GroanIntervalMin = 4f;
        public static float GroanIntervalMax = 9f;
        public static float GroanVolume   = 1.0f;

        public static bool PaleTint = true;
    }
}
