namespace Apollo11Mod.Items
{
    /// <summary>Static gameplay settings for the fixed-value gold fuse item.</summary>
    public static class GoldScrapSettings
    {
        /// <summary>Fixed monetary value of the gold scrap (spawns never roll a random value).</summary>
        public static int FixedValue = 500;

        /// <summary>Minimum random fuse length in seconds.</summary>
        public static float FuseMin = 20f;

        /// <summary>Maximum random fuse length in seconds.</summary>
        public static float FuseMax = 60f;

        /// <summary>Seconds of audible beeping before the blast.</summary>
        public static float WarningSeconds = 5f;

        /// <summary>When true, the fuse runs whenever the item is carried, not only while in hand.</summary>
        public static bool HeldMeansInInventory = false;

        /// <summary>Minimum seconds between random whispers while held.</summary>
        public static float WhisperIntervalMin = 7f;

        /// <summary>Maximum seconds between random whispers while held.</summary>
        public static float WhisperIntervalMax = 18f;

        /// <summary>Volume of the whisper clips.</summary>
        public static float WhisperVolume = 0.75f;

        /// <summary>Whether nearby crewmates can hear someone else's whispers.</summary>
        public static bool OthersHearWhispers = true;

        /// <summary>Audible range in meters for other crewmates hearing whispers.</summary>
        public static float OthersWhisperRange = 6f;

        /// <summary>Explosion kill radius.</summary>
        public static float KillRange = 5.7f;

        /// <summary>Explosion damage radius.</summary>
        public static float DamageRange = 6.4f;

        /// <summary>Explosion non-lethal damage amount.</summary>
        public static int NonLethalDamage = 50;

        /// <summary>Volume of the warning beep.</summary>
        public static float BeepVolume = 0.9f;
    }
}
