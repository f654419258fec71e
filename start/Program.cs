// The start: the host's part of the game (a stand-in, not a rebuild of the game). It builds the
// world and the placeholder asset bundle, starts the plug-in as the loader does and plays one round
// on 11 Apollo; the plug-in's log goes to the console.
using System;

namespace Apollo11Start
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            float seconds = args.Length > 0 && float.TryParse(args[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float s) ? s : 20f;
            Console.WriteLine($"[Host] settings: {BepInEx.Paths.ConfigPath}");
            GameHost.Boot();
            Console.WriteLine($"[Host] round on {GameHost.Apollo.PlanetName}, {seconds} s at {GameHost.Step} s per frame");
            GameHost.PlayRound(seconds);
            Console.WriteLine("[Host] ship has left, scene unloaded.");
            return 0;
        }
    }
}
