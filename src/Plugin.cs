/*
 * Acts as the BepInEx entry point. On load it runs reflection-found init methods and loads the
 * asset bundle next to the plugin DLL. It then registers each feature (Wall Crack, enemies, gold
 * scrap, suits, Moon Rock) and binds their config values into static settings classes. Next it
 * applies the Harmony patch classes. Every registration depends on the bundle, so a missing bundle
 * stops Awake before any of it runs. The 11 Apollo route price is stored first and hooked into
 * LethalLevelLoader only if that plugin is loaded. RoutePriceOverride then writes the price to its
 * ExtendedLevel whenever LethalLevelLoader finishes setup or a lobby starts.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLevelLoader;
using LethalLib.Modules;
using System.IO;
using System.Linq;
using System.Reflection;
using Apollo11Mod.Enemies;
using Apollo11Mod.Moon;
using UnityEngine;

namespace Apollo11Mod

{
    /// <summary>
    /// LethalLib is a hard dependency; LethalLevelLoader is soft, which is why Awake checks for it
    /// before hooking the route price.
    /// </summary>
    [BepInPlugin("alravio.apollo11mod", "Apollo 11", "1.0.8")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static AssetBundle Bundle;
        /// <summary>
        /// File name of the asset bundle, looked up in the same folder as the plugin assembly.
        /// </summary>
        const string BundleName = "apollo11assets";   // built in Unity, see README
        void Awake()
        {
            Log = Logger;
            // Runs before the bundle and registrations so any method it invokes has run before
            // enemies are registered.
            InitNetcodePatcher();

            string path = Path.Combine(Path.GetDirectoryName(Info.Location), BundleName);
            // Returning here skips every registration and patch below, leaving Bundle null.
            if (!File.Exists(path)) { Log.LogError($"Asset bundle not found at {path}. Build it in Unity first (see README)."); return; }
            Bundle = AssetBundle.LoadFromFile(path);

            RegisterWallCrack();
            DeanieRegistration.Register(Bundle, Config);
            DoppelRegistration.Register(Bundle, Config);
            GoldScrapRegistration.Register(Bundle, Config);
            SuitsRegistration.Register(Bundle, Config);
            ZombieRegistration.Register(Bundle, Config);
            // Moon Rock takes only the config; its model comes from MoonRockFactory rather than
            // the bundle.
            MoonRockRegistration.Register(Config);
            MoonRockCleanup.Init();

            // 1.0.7: new item dropship and fire exit models on 11 Apollo.
            ProcModels.Enabled = Config.Bind("Visuals", "NewModels107", true,
                "1.0.7: new item dropship model and new fire exit models (surface and interior) on 11 Apollo.").Value;
            ProcModels.Init();
            ShipLandingFix.Init();
            // 1.0.7: collision guards - guard walls over the Lunar Base corridor floor chamfers,
            // airlock doors that push you out, and a last-resort unstick in the facility.
            LunarCollisionFix.Enabled = Config.Bind("Interior", "CollisionFixes", true,
                "1.0.7: invisible guard walls over the Lunar Base corridor floor chamfers, airlock doors push you out instead of closing on you, and a last-resort unstick inside 11 Apollo's facility.").Value;
            // The unstick component is ensured again on every scene load, only when collision
            // fixes are enabled.
            if (LunarCollisionFix.Enabled)
                UnityEngine.SceneManagement.SceneManager.sceneLoaded += (s, m) => LocalUnstick.Ensure();
            ApolloSpawnPool.Init(Config);
            new Harmony("alravio.apollo11mod").PatchAll(typeof(TestSpawner));
            new Harmony("alravio.apollo11mod.deanietest").PatchAll(typeof(TestSpawnerDeanie));
            new Harmony("alravio.apollo11mod.doppeltest").PatchAll(typeof(TestSpawnerDoppel));
            new Harmony("alravio.apollo11mod.doppelvoice").PatchAll(typeof(DoppelVoiceHooks));
            new Harmony("alravio.apollo11mod.vanillarefs").PatchAll(typeof(VanillaAssetHooks));
            LllPreRegisterFix.ApplyPatches(new Harmony("alravio.apollo11mod.lllprereg"));
            Log.LogInfo("Apollo 11 1.0.8 loaded.");
        }

        void RegisterWallCrack()
        {
            // Node and keyword are loaded alongside the enemy; only a missing enemy aborts
            // registration.
            var enemy = Bundle.LoadAsset<EnemyType>("WallCrackEnemy");
            var tn = Bundle.LoadAsset<TerminalNode>("WallCrackTN");
            var tk = Bundle.LoadAsset<TerminalKeyword>("WallCrackTK");
            if (enemy == null) { Log.LogError("WallCrackEnemy not in bundle."); return; }
            // The enemy prefab is registered as a network prefab before the enemy itself is
            // registered.
            LethalLib.Modules.NetworkPrefabs.RegisterNetworkPrefab(enemy.enemyPrefab);

            int indoorRarity  = Config.Bind("WallCrack", "Rarity", 40, "Spawn weight of the Wall Crack inside the Lunar Base on 11 Apollo.").Value;
            // OtherRarity and OtherMoons are read by MoonFeatures to weight the Wall Crack on
            // moons other than 11 Apollo.
            MoonFeatures.OtherRarity = Config.Bind("WallCrack", "OtherMoonsRarity", 15,
                "Indoor spawn weight on every other moon in OtherMoons (vanilla and modded). 0 = 11 Apollo only.").Value;
            MoonFeatures.OtherMoons = Config.Bind("WallCrack", "OtherMoons", "All", "Moons for OtherMoonsRarity: All, or comma-separated planet-name fragments (e.g. Vow,Titan). Prefix ! to exclude (e.g. All,!Embrion).").Value;
            bool forceSpawn = Config.Bind("Testing", "ForceSpawn", false, "TESTING: give the Wall Crack a huge spawn weight on the ForceSpawnMoons. Set false for normal play.").Value;
            int forcedRarity = Config.Bind("Testing", "ForceSpawnRarity", 1000, "Spawn weight used when ForceSpawn is true.").Value;
            string forceMoons = Config.Bind("Testing", "ForceSpawnMoons", "Experimentation,Apollo", "Comma-separated planet-name fragments that get the forced weight / test spawns (e.g. Experimentation,Apollo), or All.").Value;

            // Applied directly to the loaded EnemyType, so it caps Wall Cracks on every moon.
            enemy.MaxCount = Config.Bind("Testing", "MaxCount", 2, "Max Wall Cracks alive at once.").Value;

            TestSpawner.CrackType = enemy;
            TestSpawner.Moons = forceMoons;
            TestSpawner.Enabled = Config.Bind("Testing", "SpawnOnLevelLoad", false, "TESTING: host spawns Count Wall Cracks near the main entrance (inside) as soon as the interior has generated (ForceSpawnMoons only).").Value;
            TestSpawner.Count = Config.Bind("Testing", "Count", 3, "How many Wall Cracks SpawnOnLevelLoad spawns.").Value;
            WallCrackAI.ShowDebugMarker = Config.Bind("Testing", "DebugMarker", false, "TESTING: show a bright green sphere + light at each Wall Crack's final position.").Value;
            Log.LogInfo($"Testing: DebugMarker={WallCrackAI.ShowDebugMarker}, SpawnOnLevelLoad={TestSpawner.Enabled}, Count={TestSpawner.Count}, moons={forceMoons}");

            if (forceSpawn)
            {
                // A constant curve of 1 over 0..1 keeps the spawn probability flat across the day
                // while testing.
                enemy.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
                Log.LogWarning($"TESTING: Wall Crack forced spawn weight {forcedRarity} on '{forceMoons}'.");
            }

            LethalLib.Modules.Enemies.RegisterEnemy(enemy, indoorRarity, LethalLib.Modules.Levels.LevelTypes.None, tn, tk);
            MoonFeatures.CrackType = enemy;
            MoonFeatures.ApolloRarity = indoorRarity;
            // An empty TestMoons string means no moon gets the forced weight when ForceSpawn is
            // off.
            MoonFeatures.TestMoons = forceSpawn ? forceMoons : "";
            MoonFeatures.TestRarity = forcedRarity;

            MoonFeatures.LowGravity = Config.Bind("Moon", "LowGravity", true, "Lower gravity while outdoors on 11 Apollo.").Value;
            // Clamped to 0.3..1, so out-of-range values cannot exceed vanilla gravity or drop
            // below 30% of it.
            MoonFeatures.GravityScale = Mathf.Clamp(Config.Bind("Moon", "GravityScale", 0.65f, "Fraction of normal gravity outdoors on 11 Apollo (1 = vanilla). 0.65 = ~1.5x jump height, slower falls.").Value, 0.3f, 1f);
            new Harmony("alravio.apollo11mod.moon").PatchAll(typeof(MoonFeatures));
            // Route to 11 Apollo: free while [Testing] FreeRoute = true, else [Moon] RoutePrice.
            // Applied through LethalLevelLoader's ExtendedLevel.RoutePrice.
            bool freeRoute = Config.Bind("Testing", "FreeRoute", false, "TESTING: make the route to 11 Apollo free (overrides [Moon] RoutePrice).").Value;
            int routePrice = Config.Bind("Moon", "RoutePrice", 250, "Route price to 11 Apollo in normal play.").Value;

            LaserBridge.CycleEnabled = Config.Bind("Bridge", "BridgeEnabled", true, "Timed hard-light bridge over the hatch chasm on 11 Apollo. false = the bridge stays on (solid) all day. The host's settings are used.").Value;
            LaserBridge.OnTime = Mathf.Clamp(Config.Bind("Bridge", "BridgeOnTime", 5.5f, "Seconds the bridge is steady and solid. Default = 1.8 x the ~3.05 s standing-start sprint across the 26 m deck. The bridge stays solid through the warning too.").Value, 1f, 120f);
            LaserBridge.WarningTime = Mathf.Clamp(Config.Bind("Bridge", "BridgeWarningTime", 3f, "Seconds of warning (still solid: flicker, rising beeps, amber then red pylon lights) before it switches off.").Value, 0.5f, 30f);
            LaserBridge.OffTime = Mathf.Clamp(Config.Bind("Bridge", "BridgeOffTime", 8f, "Seconds the bridge is OFF (no deck: anyone on it falls). Includes the 1.5 s power-up flicker at the end.").Value, 2f, 120f);

            MoonFog.Enabled = Config.Bind("Moon", "NoFog", true, "Remove all fog/haze outdoors on 11 Apollo.").Value;
            MoonFog.Init();
            SunDiscFix.Enabled = Config.Bind("Moon", "RoundSun", true, "Draw the 11 Apollo sun as a round disc (fixes the white square sun from 1.0.2-1.0.5).").Value;
            SunDiscFix.Init();

            // FreeRoute wins over RoutePrice; a negative price becomes 0. Stored before the
            // LethalLevelLoader check, but only used once hooked.
            RoutePriceOverride.Price = freeRoute ? 0 : Mathf.Max(0, routePrice);
            // Without LethalLevelLoader, Awake returns here and HookRoutePrice is never called.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("imabatby.lethallevelloader"))
            {
                Log.LogWarning("LethalLevelLoader not found - route price override disabled.");
                return;
            }
            HookRoutePrice();
        }

        /// <summary>
        /// NoInlining keeps the LethalLevelLoader reference inside its own method, so that
        /// reference is only resolved when this method is actually called.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void HookRoutePrice()
        {
            RoutePriceOverride.Hook();
        }

        static void InitNetcodePatcher()
        {
            // Scans every type in this assembly and calls, by reflection, each non-public method
            // marked with RuntimeInitializeOnLoadMethod.
            foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
                foreach (var method in type.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                    if (method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length > 0)
                        method.Invoke(null, null);
        }

    }

    /// <summary>LLL keeps its own planet-info route price that overrides SelectableLevel.RoutePrice
    /// in the terminal - set it via the ExtendedLevel.</summary>
    static class RoutePriceOverride
    {
        /// <summary>
        /// Set by Plugin.Awake before Hook runs; 250 matches the RoutePrice config default.
        /// </summary>
        internal static int Price = 250;
        internal static void Hook()
        {
            // Subscribing to both events and also calling Apply at once means the price is written
            // whether LethalLevelLoader finished setup before or after this call.
            LethalLevelLoader.Plugin.onSetupComplete += Apply;
            LethalLevelLoader.Plugin.onLobbyInitialized += Apply;
            if (LethalLevelLoader.Plugin.IsSetupComplete) Apply();
        }
        static void Apply()
        {
            try
            {
                bool done = false;
                // Sets the price on every ExtendedLevel that MoonFeatures.IsApollo accepts, not
                // just the first match.
                foreach (var ext in LethalLevelLoader.PatchedContent.ExtendedLevels)
                {
                    var lvl = ext?.SelectableLevel;
                    if (lvl == null || !MoonFeatures.IsApollo(lvl)) continue;
                    ext.RoutePrice = Price;
                    done = true;
                    Plugin.Log.LogInfo($"Route price for '{lvl.PlanetName}' set to {Price} (now {ext.RoutePrice}).");
                }
                // Only warns when no level matched; the hook stays subscribed and applies again on
                // the next event.
                if (!done) Plugin.Log.LogWarning("RoutePriceOverride: 11 Apollo ExtendedLevel not found.");
            }
            catch (System.Exception ex) { Plugin.Log.LogError("RoutePriceOverride: " + ex); }
        }
    }

    /// <summary>
    /// Space suits at the ship's suit rack (Moonwalker, Pumpkin, Sokol, Apollo A7L), registered
    /// as unlockables of type Suit carrying a suitMaterial.
    /// </summary>
    static class SuitsRegistration
    {
        /// <summary>
        /// The key selects the bundle material "Apollo11Suit_" + key and must match an entry in the
        /// EnabledSuits list; the second value is the rack name.
        /// </summary>
        static readonly (string key, string name)[] Suits =
        {
            ("Moonwalker", "Moonwalker suit"),
            ("Pumpkin",    "Pumpkin suit"),
            ("Sokol",      "Sokol suit"),
            ("ApolloA7L",  "Apollo A7L suit"),
        };

        internal static void Register(AssetBundle bundle, ConfigFile cfg)
        {
            if (!cfg.Bind("Suits", "Enabled", true, "Add the space suits to the ship's suit rack.").Value) return;

            bool alwaysUnlocked = cfg.Bind("Suits", "SuitsAlwaysUnlocked", true,
                "true = suits hang on the rack from the start (free). false = buy them in the terminal store.").Value;
            int price = cfg.Bind("Suits", "Price", 60, "Store price per suit when SuitsAlwaysUnlocked = false.").Value;
            // Entries are trimmed and blanks dropped, e.g. "moonwalker, ,Sokol" becomes
            // ["moonwalker", "Sokol"].
            var enabled = cfg.Bind("Suits", "EnabledSuits", "Moonwalker,Pumpkin,Sokol,ApolloA7L",
                "Comma-separated suits to add (Moonwalker, Pumpkin, Sokol, ApolloA7L)."
                ).Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

            int n = 0;
            foreach ((string key, string unlockableName) in Suits)
            {
                // Case-insensitive, so "moonwalker" still matches "Moonwalker"; unknown names in
                // the config are simply ignored.
                if (!enabled.Any(s => s.Equals(key, System.StringComparison.OrdinalIgnoreCase))) continue;
                Material material = bundle.LoadAsset<Material>("Apollo11Suit_" + key);
                // A missing material skips that suit only; the remaining suits are still
                // registered.
                if (material == null)
                {
                    Plugin.Log.LogError($"Suit material missing: Apollo11Suit_{key}");
                    continue;
                }
                var unlockable = new UnlockableItem
                {
                    unlockableName = unlockableName,
                    unlockableType = 0, // Suit
                    suitMaterial = material,
                    alreadyUnlocked = alwaysUnlocked,
                    alwaysInStock = true,
                    IsPlaceable = false,
                    spawnPrefab = false,
                    canBeStored = false,
                    maxNumber = 1,
                };
                // Always-unlocked suits go in with StoreType.None; otherwise they become
                // ship-upgrade store items at the price, clamped to at least 0.
                if (alwaysUnlocked)
                    LethalLib.Modules.Unlockables.RegisterUnlockable(unlockable, StoreType.None);
                else
                    LethalLib.Modules.Unlockables.RegisterUnlockable(unlockable, StoreType.ShipUpgrade,
                        price: System.Math.Max(0, price));
                // Counts only suits actually registered, so the log reports enabled suits whose
                // materials were found.
                n++;
            }
            Plugin.Log.LogInfo($"Suits: {n} space suits registered ({(alwaysUnlocked ? "always unlocked" : "store, " + price + " credits")}).");
        }
    }
}
