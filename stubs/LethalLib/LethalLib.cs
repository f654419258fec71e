// Stand-in for the LethalLib content library (LethalLib.Modules): network prefab registration,
// enemy/scrap/unlockable registration records, mixer-group fixing, level flags.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

namespace LethalLib.Modules
{
    public enum StoreType { None, ShipUpgrade }

    public static class Levels
    {
        [Flags]
        public enum LevelTypes
        {
            None = 1 << 0,
            VowLevel = 1 << 3,
            Modded = 1 << 12,
            All = VowLevel | Modded,
        }

        // each single level flag set in the given flags (and All itself when all are set) -> rarity
        internal static Dictionary<LevelTypes, int> Rarities(LevelTypes flags, int rarity)
        {
            var d = new Dictionary<LevelTypes, int>();
            foreach (LevelTypes t in Enum.GetValues<LevelTypes>())
                if ((t == LevelTypes.All || BitOperations.IsPow2((int)t)) && (flags & t) == t) d[t] = rarity;
            return d;
        }
    }

    public static class NetworkPrefabs
    {
        // every registered prefab; each new network manager gets them all
        static readonly List<GameObject> registered = new List<GameObject>();

        static NetworkPrefabs() => NetworkManager.SingletonSet += nm =>
        {
            foreach (GameObject p in registered) if (p != null) nm.AddNetworkPrefab(p);
        };

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (!registered.Contains(prefab)) registered.Add(prefab);
            if (NetworkManager.Singleton != null) NetworkManager.Singleton.AddNetworkPrefab(prefab);
        }

        // A new prefab (an inactive asset outside the scenes) with a NetworkObject, registered.
        public static GameObject CreateNetworkPrefab(string name)
        {
            GameObject prefab = EngineHost.NewAsset(name);
            prefab.hideFlags = HideFlags.HideAndDontSave;
            prefab.AddComponent<NetworkObject>();
            RegisterNetworkPrefab(prefab);
            return prefab;
        }
    }

    public static class Enemies
    {
        public enum SpawnType { Default, Daytime, Outside }

        public class SpawnableEnemy
        {
            public EnemyType enemy;
            public SpawnType spawnType;
            public Dictionary<Levels.LevelTypes, int> levelRarities;
        }

        public static List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

        // the spawn type follows the enemy type's own outside/daytime flags
        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, TerminalNode infoNode = null, TerminalKeyword infoKeyword = null) =>
            RegisterEnemy(enemy, rarity, levelFlags,
                enemy.isDaytimeEnemy ? SpawnType.Daytime : enemy.isOutsideEnemy ? SpawnType.Outside : SpawnType.Default,
                infoNode, infoKeyword);

        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, SpawnType spawnType, TerminalNode infoNode = null, TerminalKeyword infoKeyword = null)
        {
            if (enemy == null) throw new ArgumentNullException(nameof(enemy));
            // infoNode and infoKeyword are ignored in this stub, unlike LethalLib, which keeps
            // them with the registered enemy for its terminal entry.
            spawnableEnemies.Add(new SpawnableEnemy
            {
                enemy = enemy, spawnType = spawnType, levelRarities = Levels.Rarities(levelFlags, rarity),
            });
        }
    }

    public static class Items
    {
        public class ScrapItem
        {
            public Item item;
            public int rarity;
        }

        public static List<ScrapItem> scrapItems = new List<ScrapItem>();

        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags)
        {
            if (spawnableItem == null) throw new ArgumentNullException(nameof(spawnableItem));
            // levelFlags is ignored in this stub, unlike LethalLib, which records the rarity for
            // each level the flags name so that the scrap is added to those levels' spawn lists.
            scrapItems.Add(new ScrapItem { item = spawnableItem, rarity = rarity });
        }
    }

    public static class Unlockables
    {
        public class RegisteredUnlockable
        {
            public UnlockableItem unlockable;
            public StoreType storeType;
            public int price;
        }

        public static List<RegisteredUnlockable> registeredUnlockables = new List<RegisteredUnlockable>();

        // As the library does, the round's unlockables list gets the registered ones when the
        // round starts (a prefix on StartOfRound.Start, applied on first use).
        static Unlockables() =>
            new Harmony("evaisa.lethallib.unlockables").Patch(AccessTools.Method(typeof(StartOfRound), "Start"),
                prefix: new HarmonyMethod(typeof(Unlockables), nameof(AddToRound)));

        public static void RegisterUnlockable(UnlockableItem unlockable, StoreType storeType = StoreType.None, int price = -1)
        {
            if (unlockable == null) throw new ArgumentNullException(nameof(unlockable));
            registeredUnlockables.Add(new RegisteredUnlockable { unlockable = unlockable, storeType = storeType, price = price });
        }

        static void AddToRound(StartOfRound __instance)
        {
            List<UnlockableItem> list = __instance.unlockablesList.unlockables;
            foreach (RegisteredUnlockable r in registeredUnlockables)
                if (!list.Any(u => u != null && u.unlockableName == r.unlockable.unlockableName)) list.Add(r.unlockable);
        }
    }

    public static class Utilities
    {
        // Points each AudioSource's mixer group at the loaded group of the same name (the game's),
        // in place of the asset bundle's copy.
        public static void FixMixerGroups(GameObject prefab)
        {
            AudioMixerGroup[] loaded = Resources.FindObjectsOfTypeAll<AudioMixerGroup>();
            foreach (AudioSource src in prefab.GetComponentsInChildren<AudioSource>(true))
            {
                AudioMixerGroup own = src.outputAudioMixerGroup;
                if (own == null) continue;
                AudioMixerGroup game = loaded.FirstOrDefault(g => g != own && g.name == own.name);
                if (game != null) src.outputAudioMixerGroup = game;
            }
        }
    }
}
