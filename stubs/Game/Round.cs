// Stand-in for the game's round objects: StartOfRound (the ship, the players, the round's phase),
// RoundManager (level loading, the generated dungeon, scrap and enemy spawning, nav-mesh helpers,
// noise), GameNetworkManager (the local session), TimeOfDay (the day clock) and HUDManager.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public bool inShipPhase = true;
    public bool allPlayersDead;
    public bool hangarDoorsClosed = true;
    public int randomMapSeed;
    public UnlockablesList unlockablesList;
    public AllItemsList allItemsList;
    public FootstepSurface[] footstepSurfaces = new FootstepSurface[0];
    public DissonanceComms voiceChatModule;
    public Transform elevatorTransform;
    public GameObject shipAnimatorObject;
    public int collidersAndRoomMask;
    public int collidersAndRoomMaskAndDefault;

    void Awake()
    {
        Instance = this;
        // the game's inspector values: the level geometry layers
        collidersAndRoomMask = LayerMask.GetMask("Colliders", "Room");
        collidersAndRoomMaskAndDefault = LayerMask.GetMask("Colliders", "Room", "Default");
        if (unlockablesList == null) unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        if (allItemsList == null) allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (currentLevel == null && currentLevelID >= 0 && currentLevelID < levels.Length) currentLevel = levels[currentLevelID];
    }

    // The moon the ship routes to.
    public void ChangeLevel(int levelID)
    {
        currentLevelID = levelID;
        currentLevel = levels[levelID];
    }

    // The lever: the host leaves orbit and loads the current moon with a new map seed.
    public void StartGame()
    {
        if (!IsServer || !inShipPhase) return;
        inShipPhase = false;
        // a new day on the moon: the clock starts at 6 AM again
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.currentDayTime = TimeOfDay.Instance.normalizedTimeOfDay = 0f;
        randomMapSeed = new System.Random().Next(1, 100000000);
        RoundManager.Instance.LoadNewLevel(randomMapSeed, currentLevel);
    }

    // The ship has taken off from the moon: enemies and the props left behind go, the round is
    // back in orbit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        hangarDoorsClosed = true;
        if (IsServer && RoundManager.Instance != null)
        {
            RoundManager.Instance.UnloadSceneObjectsEarly();
            RoundManager.Instance.DespawnPropsAtEndOfRound();
        }
        inShipPhase = true;
    }

    // Fired: the ship starts over with only the always-unlocked unlockables and no items.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
        foreach (UnlockableItem u in unlockablesList.unlockables)
            if (u != null && !u.alreadyUnlocked) u.hasBeenUnlockedByPlayer = false;
        if (IsServer && RoundManager.Instance != null) RoundManager.Instance.DespawnPropsAtEndOfRound(true);
    }

    // This client leaves the session: nobody plays from here any more.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLocalDisconnect()
    {
        foreach (PlayerControllerB p in allPlayerScripts)
            if (p != null) p.isPlayerControlled = false;
    }

    internal void UpdatePlayersDead() =>
        allPlayersDead = !allPlayerScripts.Any(p => p != null && p.isPlayerControlled && !p.isPlayerDead);
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;
    public GameObject[] insideAINodes = new GameObject[0];
    public bool dungeonFinishedGeneratingForAllPlayers;
    public Transform spawnedScrapContainer;
    public NavMeshHit navHit;
    public bool GotNavMeshPositionResult;
    public System.Random AnomalyRandom;

    void Awake() => Instance = this;

    // The moon is about to load (the host then loads its scene and generates the dungeon).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        dungeonFinishedGeneratingForAllPlayers = false;
        insideAINodes = new GameObject[0];
        AnomalyRandom = new System.Random(randomSeed + 5);
    }

    // The dungeon has generated for every player: the inside AI nodes are collected,
    // RefreshEnemyVents runs, the host spawns the scrap, and the ship lands.
    public void FinishGeneratingNewLevelClientRpc()
    {
        insideAINodes = GameObject.FindGameObjectsWithTag("AINode");
        dungeonFinishedGeneratingForAllPlayers = true;
        RefreshEnemyVents();
        if (IsServer) SpawnScrapInLevel();
        if (StartOfRound.Instance != null) StartOfRound.Instance.hangarDoorsClosed = false;
    }

    // The plug-in's spawners hook in here; the vents themselves are not kept.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshEnemyVents() { }

    // Scrap inside the facility: a count between the level's min and max, each item drawn from
    // spawnableScrap by weight, at random inside nodes, with a value between the item's min and max.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        if (currentLevel == null || currentLevel.spawnableScrap == null) return;
        System.Random rng = AnomalyRandom ?? new System.Random();
        List<SpawnableItemWithRarity> pool = currentLevel.spawnableScrap
            .Where(s => s != null && s.spawnableItem != null && s.spawnableItem.spawnPrefab != null && s.rarity > 0).ToList();
        List<GameObject> nodes = insideAINodes.Where(n => n != null).ToList();
        if (pool.Count == 0 || nodes.Count == 0) return;
        int[] weights = pool.Select(s => s.rarity).ToArray();
        int count = rng.Next(currentLevel.minScrap, Math.Max(currentLevel.minScrap, currentLevel.maxScrap));
        var spawned = new List<GrabbableObject>();
        for (int i = 0; i < count; i++)
        {
            Item item = pool[GetRandomWeightedIndex(weights, rng)].spawnableItem;
            Vector3 pos = nodes[rng.Next(nodes.Count)].transform.position;
            GameObject go = Instantiate(item.spawnPrefab, pos, Quaternion.identity, spawnedScrapContainer);
            GrabbableObject g = go.GetComponent<GrabbableObject>();
            if (g == null) continue;
            g.isInFactory = true;
            g.fallTime = 0f;
            g.scrapValue = rng.Next(item.minValue, Math.Max(item.minValue, item.maxValue));
            NetworkObject no = go.GetComponent<NetworkObject>();
            if (no != null) no.Spawn();
            spawned.Add(g);
        }
        // the values go out to every client, which sets them on its copies
        foreach (GrabbableObject g in spawned) g.SetScrapValue(g.scrapValue);
    }

    public int GetRandomWeightedIndex(int[] weights, System.Random randomSeed = null)
    {
        randomSeed ??= new System.Random();
        int total = weights.Where(w => w > 0).Sum();
        if (total <= 0) return randomSeed.Next(weights.Length);
        int roll = randomSeed.Next(total);
        for (int i = 0; i < weights.Length; i++)
        {
            if (weights[i] <= 0) continue;
            if (roll < weights[i]) return i;
            roll -= weights[i];
        }
        return weights.Length - 1;
    }

    // The ship is leaving: the host despawns every enemy.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnloadSceneObjectsEarly()
    {
        if (!IsServer) return;
        foreach (EnemyAI e in FindObjectsOfType<EnemyAI>()) Remove(e.gameObject);
    }

    // End of the round: the host despawns the items left outside the ship (all with despawnAllItems).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        if (!IsServer) return;
        foreach (GrabbableObject g in FindObjectsOfType<GrabbableObject>())
            if (despawnAllItems || (!g.isHeld && !g.isInShipRoom) || g.deactivated) Remove(g.gameObject);
    }

    static void Remove(GameObject go)
    {
        NetworkObject no = go.GetComponentInParent<NetworkObject>();
        if (no != null && no.IsSpawned) no.Despawn(true);
        else Destroy(go);
    }

    // The host instantiates the enemy's prefab (enemyType, or the level's indoor entry
    // enemyNumber, random when -1) and spawns it on the network.
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (!IsServer) return default;
        if (enemyType == null)
        {
            List<SpawnableEnemyWithRarity> list = currentLevel.Enemies;
            enemyType = list[enemyNumber >= 0 ? enemyNumber : UnityEngine.Random.Range(0, list.Count)].enemyType;
        }
        GameObject go = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        NetworkObject no = go.GetComponentInChildren<NetworkObject>();
        no.Spawn(true);
        return no;
    }

    public Vector3 GetRandomNavMeshPositionInRadius(Vector3 pos, float radius = 10f, NavMeshHit navHit = default)
    {
        float y = pos.y;
        pos = UnityEngine.Random.insideUnitSphere * radius + pos;
        pos.y = y;
        return NavMesh.SamplePosition(pos, out navHit, radius, NavMesh.AllAreas) ? navHit.position : pos;
    }

    // The nearest nav mesh point within sampleRadius; GotNavMeshPositionResult tells whether one was found.
    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        GotNavMeshPositionResult = NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask);
        return GotNavMeshPositionResult ? navMeshHit.position : pos;
    }

    // A noise: every living enemy within range hears it (half the range from inside the closed ship).
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip) noiseRange /= 2f;
        foreach (EnemyAI e in FindObjectsOfType<EnemyAI>())
            if (!e.isEnemyDead && Vector3.Distance(e.transform.position, noisePosition) <= noiseRange)
                e.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;

    // Leaves the session: the round hears of it, then the network shuts down.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect()
    {
        if (StartOfRound.Instance != null) StartOfRound.Instance.OnLocalDisconnect();
        if (NetworkManager.Singleton != null) NetworkManager.Singleton.Shutdown();
    }
}

// The day clock: runs while the ship is out of orbit; normalizedTimeOfDay goes from 0 (6 AM) to
// 1 (the end of the day, numberOfHours later).
public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    public int numberOfHours = 18;
    public float lengthOfHours = 100f;
    public float globalTimeSpeedMultiplier = 1f;
    public float currentDayTime;
    public float normalizedTimeOfDay;

    public float totalTime => lengthOfHours * numberOfHours;

    void Awake() => Instance = this;

    void Update()
    {
        StartOfRound sor = StartOfRound.Instance;
        if (sor == null || sor.inShipPhase) return;
        currentDayTime = Mathf.Min(currentDayTime + Time.deltaTime * globalTimeSpeedMultiplier, totalTime);
        normalizedTimeOfDay = currentDayTime / totalTime;
    }
}

public enum ScreenShakeType { Small, Big }

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    public Animator playerScreenShakeAnimator;

    void Awake() => Instance = this;

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        if (playerScreenShakeAnimator == null) return;
        playerScreenShakeAnimator.SetTrigger(shakeType == ScreenShakeType.Small ? "shake" : "bigShake");
    }
}
