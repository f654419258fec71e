/*
 * Tuning for the Doppel's movement, combat, fleeing and voice mimicry, grouped in that order. The
 * fields are static and not readonly, so every Doppel shares one set of values and any assignment
 * takes effect for all of them at once.
 */
namespace Apollo11Mod.Enemies
{
    /// <summary>
    /// Mutable static tuning values read by the Doppel's logic and its voice recorder; the
    /// registration overwrites them from the config.
    /// </summary>
    public static class DoppelSettings
    {
        /// <summary>
        /// Each value here holds its default until something assigns it. Code that copied a value
        /// into a local or field earlier keeps the old number after a later assignment.
        /// </summary>
        public static float FollowDistance = 6.0f;
        public static float WalkSpeed = 3.5f;
        public static float ApproachSpeed = 4.5f;
        public static float CrouchSpeed = 2.0f;
        public static float CrouchSneakDistance = 4.0f;
        public static int ShovelDamage = 20;
        public static float HitCooldown = 8.0f;
        public static float LookFovDegrees = 45.0f;
        public static int MaxHP = 6;

        /// <summary>
        /// The flee group pairs a bool switch with its distances and times. HideSecondsMin and
        /// HideSecondsMax default to 20 and 40.
        /// </summary>
        public static bool FleeWhenAttacked = true;
        public static float FleeSpeed = 8.5f;
        public static float FleeDistance = 22f;
        public static float HideSecondsMin = 20f;
        public static float HideSecondsMax = 40f;
        public static float ThreatRange = 5f;

        /// <summary>
        /// The voice group below holds four bool switches followed by numeric limits; the clip
        /// lengths default to 1 to 4.
        /// </summary>
        public static bool EnableVoiceMimic = true;
        public static bool VoiceUseOwnOnly = false;
        public static bool ShareVoiceClips = true;
        public static bool RecordOnlyWhileTransmitting = true;
        public static int MaxClipsPerPlayer = 20;
        public static float MinClipLength = 1f;
        public static float MaxClipLength = 4f;
        public static float VoiceVadThreshold = 0.012f;
        public static float VoiceSendMinInterval = 2f;
        public static float VoiceIntervalMin = 8f;
        public static float VoiceIntervalMax = 20f;
        public static float NearPlayerIntervalMultiplier = 0.5f;
        public static float MimicVoiceVolume = 1f;
    }
}
