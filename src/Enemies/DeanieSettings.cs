namespace Apollo11Mod.Enemies
{
    /// <summary>
    /// Defaults live in public static fields that are neither const nor readonly, so any code can
    /// reassign them at runtime and every reader then sees the new value.
    /// </summary>
    public static class DeanieSettings
    {
        public static float FollowDistance = 3.0f;
        public static float FollowGiveUpDistance = 25.0f;
        public static float CuteSpeed = 3.5f;

        public static float AffectionPerPet = 20f;
        /// <summary>
        /// The minimum (40) sits below the maximum (80), and 40 is exactly two steps of
        /// AffectionPerPet (20).
        /// </summary>
        public static float AffectionThresholdMin = 40f;
        public static float AffectionThresholdMax = 80f;
        public static float AffectionDecayPerSecond = 1.5f;
        public static float AffectionOnHit = 45f;

        public static float WarnTwitch = 0.6f;
        public static float WarnRedEyes = 0.8f;
        public static float RedEyeTimer = 5.0f;

        public static float TransformDuration = 2.2f;
        public static float HuntSpeed = 7.5f;
        public static float CarrySpeed = 4.5f;
        public static float GrabRange = 1.7f;
        public static float GrabCooldown = 6.0f;

        /// <summary>
        /// Hit points and hit counts are whole numbers; the other tunings here are floats.
        /// </summary>
        public static int MonsterHP = 12;
        public static bool MonsterKillable = true;
        public static int HitsToDrop = 3;
        public static float StunAfterDrop = 3.0f;

        public static int PetDamage = 10;
        public static float PetTickInterval = 1.5f;
        public static float MaxCarryTime = 35f;

        public static bool RevertAfterKill = true;
        public static float RevertDelay = 6.0f;

        public static float CalmDownTime = 45.0f;
    }
}
