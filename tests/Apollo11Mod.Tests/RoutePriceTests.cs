/*
 * Checks the 11 Apollo route price on the level loader's ExtendedLevel. The price is 250 after
 * boot and set again after a lobby start, and it is 0 with FreeRoute on or with a negative
 * setting. The last part hides the loader's plugin entry, runs the registration again, and expects
 * only a warning with no setup hook added. Finally it undoes the enemies, Harmony patches and
 * scene hooks that this second run added.
 */
using System;
using System.Linq;
using System.Reflection;
using Apollo11Start;
using BepInEx.Bootstrap;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Xunit;

namespace Apollo11Mod.Tests
{
    // The route price of 11 Apollo, set on the level loader's ExtendedLevel.
    public class RoutePriceTests
    {
        [Fact]
        public void SetupAndEachLobbyStartSetTheApolloRoutePrice()
        {
            World.Boot();
            ExtendedLevel apollo = PatchedContent.ExtendedLevels.Single(e => e.SelectableLevel == GameHost.Apollo);
            Assert.Equal(250, apollo.RoutePrice);
            apollo.RoutePrice = 999; // a lobby start resets level data; the price is set again
            LethalLevelLoader.Plugin.InitializeLobby();
            Assert.Equal(250, apollo.RoutePrice);
        }

        [Fact]
        public void FreeRouteAndNegativePricesGiveZeroAndWithoutTheLoaderOnlyTheWarning()
        {
            // FreeRoute takes priority over a price of 100, and a negative price of -40 is also
            // turned into 0.
            Assert.Contains("Route price for '11 Apollo' set to 0", World.RunStart("[Testing]\nFreeRoute = true\n[Moon]\nRoutePrice = 100\n", 0.1f));
            Assert.Contains("Route price for '11 Apollo' set to 0", World.RunStart("[Moon]\nRoutePrice = -40\n", 0.1f));

            // The loader absent: Awake's Wall Crack/moon/route part again, with the patches and
            // scene hooks it adds a second time undone after.
            World.Boot();
            const string lll = "imabatby.lethallevelloader";
            var info = Chainloader.PluginInfos[lll];
            // Reads the private static onSetupComplete delegate through reflection. If its
            // subscriber count is unchanged afterwards, no setup hook was added without the
            // loader.
            FieldInfo setup = typeof(LethalLevelLoader.Plugin).GetField("onSetupComplete", BindingFlags.NonPublic | BindingFlags.Static);
            int hooks = ((Delegate)setup.GetValue(null)).GetInvocationList().Length;
            int enemies = LethalLib.Modules.Enemies.spawnableEnemies.Count;
            int at = World.Log.Length;
            // Removing the entry from Chainloader.PluginInfos makes the mod see the loader as
            // absent, and finally puts the entry back.
            Chainloader.PluginInfos.Remove(lll);
            try { typeof(Plugin).GetMethod("RegisterWallCrack", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(GameHost.Plugin, null); }
            finally
            {
                Chainloader.PluginInfos[lll] = info;
                // Removes the enemies added past the recorded count by the second run.
                LethalLib.Modules.Enemies.spawnableEnemies.RemoveRange(enemies, LethalLib.Modules.Enemies.spawnableEnemies.Count - enemies);
                // Removing every patch under this Harmony id and patching once again avoids
                // doubled MoonFeatures patches.
                var moon = new Harmony("alravio.apollo11mod.moon");
                moon.UnpatchAll(moon.Id);
                moon.PatchAll(typeof(MoonFeatures));
                // Delegates built from the same static method compare equal, so each -= removes
                // one of the duplicate sceneLoaded subscriptions.
                foreach (Type t in new[] { typeof(MoonFog), typeof(Apollo11Mod.Moon.SunDiscFix) })
                    SceneManager.sceneLoaded -= (UnityAction<Scene, LoadSceneMode>)Delegate.CreateDelegate(typeof(UnityAction<Scene, LoadSceneMode>),
                        t.GetMethod("OnSceneLoaded", BindingFlags.NonPublic | BindingFlags.Static));
            }
            Assert.Contains("[Warning: Apollo 11] LethalLevelLoader not found - route price override disabled.", World.Log.Substring(at));
            Assert.Equal(hooks, ((Delegate)setup.GetValue(null)).GetInvocationList().Length);
        }
    }
}
