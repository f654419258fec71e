namespace Apollo11Mod.Enemies
{
    /// <summary>
    /// Runtime knobs for the Moon Rock.
    /// </summary>
    internal static class MoonRockSettings
    {
        /// <summary>In-game hour (0-24) at which the Moon Rock wakes up and starts throwing.</summary>
        internal static float TransformHour = 15f;

        /// <summary>Damage a thrown chunk deals if it connects.</summary>
        internal static int ThrowDamage = 30;

        /// <summary>Max lateral miss distance of a throw (metres).</summary>
        internal static float ThrowSpread = 6f;

        /// <summary>Seconds between throws while a target remains.</summary>
        internal static float ThrowInterval = 4.5f;

        /// <summary>Flight time of a thrown chunk (seconds).</summary>
        internal static float FlightTime = 1.9f;

        /// <summary>Radius (m) of the visible impact/damage marker when a chunk lands.</summary>
        internal static float ImpactRadius = 2.5f;

        /// <summary>Outermost distance a throw aims from (metres).</summary>
        internal static float ThrowRange = 45f;

        /// <summary>Walk speed when it needs to wander (m/s).</summary>
        internal static float Speed = 2.5f;

        /// <summary>Radius (metres) inside which it wakes.</summary>
        internal static float WakeRadius = 25f;

        /// <summary>Hit points of the rock.</summary>
        internal static int MaxHP = 12;

        /// <summary>Rumble loudness multiplier.</summary>
        internal static float Volume = 1.0f;
    }
}
