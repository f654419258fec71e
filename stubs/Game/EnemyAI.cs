// Stand-in for the game's enemy base (EnemyAI): the owner's AI interval calling DoAIInterval,
// moving the nav agent toward its destination or target player, behaviour states, the node search
// routine, player targeting and collision conditions, hits, death and mesh layers; also
// AISearchRoutine, EnemyBehaviourState and EnemyAICollisionDetect (the hitbox that reports players).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

[Serializable]
public class AISearchRoutine
{
    public List<GameObject> unsearchedNodes = new List<GameObject>();
    public Vector3 currentSearchStartPosition;
    public bool inProgress;
    public bool loopSearch = true;
    public float searchWidth = 200f;
    public float searchPrecision = 5f;
}

[Serializable]
public class EnemyBehaviourState
{
    public string name = "";
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureVoice;
    public AudioSource creatureSFX;
    public AudioClip dieSFX;
    public Transform eye;
    public SkinnedMeshRenderer[] skinnedMeshRenderers = new SkinnedMeshRenderer[0];
    public MeshRenderer[] meshRenderers = new MeshRenderer[0];

    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public Vector3 serverPosition;
    public float AIIntervalTime = 0.2f;
    public float updatePositionThreshold = 1f;
    public float syncMovementSpeed = 0.22f;
    public bool isOutside;
    public GameObject[] allAINodes = new GameObject[0];

    public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public int currentBehaviourStateIndex;

    public bool inSpecialAnimation;
    public PlayerControllerB inSpecialAnimationWithPlayer;
    public float stunNormalizedTimer = -1f;
    public bool isClientCalculatingAI;
    public bool removedPowerLevel;

    public AISearchRoutine currentSearch;
    [NonSerialized] Coroutine searchCoroutine;
    [NonSerialized] float updateDestinationInterval;
    [NonSerialized] float setDestinationToPlayerInterval;

    // Sets up the agent, renderers and the nodes of its side of the map (outside above y = -80,
    // where the game builds the facility below), and joins the spawned enemies.
    public virtual void Start()
    {
        if (agent == null) agent = GetComponentInChildren<NavMeshAgent>();
        skinnedMeshRenderers = GetComponentsInChildren<SkinnedMeshRenderer>();
        meshRenderers = GetComponentsInChildren<MeshRenderer>();
        destination = transform.position;
        isOutside = transform.position.y > -80f;
        allAINodes = GameObject.FindGameObjectsWithTag(isOutside ? "OutsideAINode" : "AINode");
    }

    // The owner runs the AI: follows the target player, and every AIIntervalTime runs DoAIInterval.
    public virtual void Update()
    {
        if (stunNormalizedTimer >= 0f)
            stunNormalizedTimer -= Time.deltaTime / Mathf.Max(0.01f, enemyType != null ? enemyType.stunTimeMultiplier : 1f);
        if (isEnemyDead)
        {
            // a dead enemy stops moving
            if (agent != null) agent.enabled = false;
            return;
        }
        if (!IsOwner) return;
        if (movingTowardsTargetPlayer && targetPlayer != null)
        {
            Vector3 p = targetPlayer.transform.position;
            if (setDestinationToPlayerInterval <= 0f)
            {
                setDestinationToPlayerInterval = 0.25f;
                destination = RoundManager.Instance.GetNavMeshPosition(p, RoundManager.Instance.navHit, 2.7f);
            }
            else
            {
                destination = new Vector3(p.x, destination.y, p.z);
                setDestinationToPlayerInterval -= Time.deltaTime;
            }
        }
        if (inSpecialAnimation) return;
        if (updateDestinationInterval >= 0f)
        {
            updateDestinationInterval -= Time.deltaTime;
            return;
        }
        DoAIInterval();
        updateDestinationInterval = AIIntervalTime;
    }

    // Sends the agent to the destination.
    public virtual void DoAIInterval()
    {
        if (inSpecialAnimation) return;
        if (moveTowardsDestination && agent != null && agent.enabled && agent.isOnNavMesh) agent.SetDestination(destination);
    }

    public void SwitchToBehaviourState(int stateIndex) => SwitchToBehaviourStateOnLocalClient(stateIndex);

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex) => currentBehaviourStateIndex = stateIndex;

    // Heads for position (the nearest nav mesh point); with checkForPath only if a full path exists.
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath)
        {
            position = RoundManager.Instance.GetNavMeshPosition(position, RoundManager.Instance.navHit, 1.75f);
            var path = new NavMeshPath();
            if (agent == null || !agent.CalculatePath(position, path) || path.status != NavMeshPathStatus.PathComplete) return false;
        }
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        destination = RoundManager.Instance.GetNavMeshPosition(position, RoundManager.Instance.navHit, -1f);
        return true;
    }

    // ---- search: visits the AI nodes within searchWidth of the start, nearest unsearched first;
    // reaching a node marks every node within searchPrecision of it as searched.

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        StopSearch(currentSearch, true);
        movingTowardsTargetPlayer = false;
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.currentSearchStartPosition = startOfSearch;
        currentSearch.unsearchedNodes = NodesToSearch(currentSearch);
        currentSearch.inProgress = true;
        searchCoroutine = StartCoroutine(SearchRoutine(currentSearch));
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null) return;
        search.inProgress = false;
        if (clear) search.unsearchedNodes = NodesToSearch(search);
        if (search != currentSearch) return;
        if (searchCoroutine != null) StopCoroutine(searchCoroutine);
        searchCoroutine = null;
        currentSearch = null;
    }

    List<GameObject> NodesToSearch(AISearchRoutine s) =>
        allAINodes.Where(n => n != null && Vector3.Distance(n.transform.position, s.currentSearchStartPosition) <= s.searchWidth).ToList();

    IEnumerator SearchRoutine(AISearchRoutine s)
    {
        while (s.inProgress)
        {
            s.unsearchedNodes.RemoveAll(n => n == null);
            if (s.unsearchedNodes.Count == 0)
            {
                if (!s.loopSearch)
                {
                    s.inProgress = false;
                    searchCoroutine = null;
                    yield break;
                }
                s.unsearchedNodes = NodesToSearch(s);
                yield return null;
                continue;
            }
            GameObject node = s.unsearchedNodes.OrderBy(n => Vector3.Distance(n.transform.position, transform.position)).First();
            SetDestinationToPosition(node.transform.position);
            // on to the node, giving up after 20 s
            for (float t = 0f; t < 20f && node != null && Vector3.Distance(transform.position, node.transform.position) > 1.5f; t += Time.deltaTime)
                yield return null;
            Vector3 reached = node != null ? node.transform.position : transform.position;
            s.unsearchedNodes.RemoveAll(n => n == null || n == node || Vector3.Distance(n.transform.position, reached) <= s.searchPrecision);
            yield return null;
        }
    }

    // ---- players

    // A living, controlled player not held by an enemy, on the enemy's side of the facility walls
    // (unless overridden), and not in the ship room / on the ship when those are excluded.
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool cannotBeNearShip = false)
    {
        if (playerScript == null || !playerScript.isPlayerControlled || playerScript.isPlayerDead || playerScript.inAnimationWithEnemy != null) return false;
        if (!overrideInsideFactoryCheck && playerScript.isInsideFactory == isOutside) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        return !(cannotBeNearShip && playerScript.isInElevator);
    }

    public PlayerControllerB GetClosestPlayer(bool requireLineOfSight = false, bool cannotBeInShip = false, bool cannotBeNearShip = false)
    {
        PlayerControllerB best = null;
        float bestDistance = float.MaxValue;
        Vector3 from = eye != null ? eye.position : transform.position;
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (!PlayerIsTargetable(p, cannotBeInShip, false, cannotBeNearShip)) continue;
            float d = Vector3.Distance(transform.position, p.transform.position);
            if (d >= bestDistance) continue;
            if (requireLineOfSight && Physics.Linecast(from, p.transform.position + Vector3.up,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
            best = p;
            bestDistance = d;
        }
        return best;
    }

    // The local player touching this enemy, if it can be caught now.
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || inKillAnimation || stunNormalizedTimer >= 0f) return null;
        PlayerControllerB player = other.gameObject.GetComponent<PlayerControllerB>();
        if (player == null || GameNetworkManager.Instance == null || player != GameNetworkManager.Instance.localPlayerController) return null;
        return PlayerIsTargetable(player, false, overrideIsInsideFactoryCheck) ? player : null;
    }

    public virtual void OnCollideWithPlayer(Collider other) { }

    // Hearing enemies react to noise (RoundManager.PlayAudibleNoise); the base enemy does not hear.
    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }

    // ---- damage and death

    // The hit sounds; subclasses take the HP.
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (playHitSFX && enemyType != null && enemyType.hitBodySFX != null && creatureSFX != null)
        {
            creatureSFX.PlayOneShot(enemyType.hitBodySFX);
            WalkieTalkie.TransmitOneShotAudio(creatureSFX, enemyType.hitBodySFX);
        }
        if (enemyType != null && enemyType.hitEnemyVoiceSFX != null && creatureVoice != null) creatureVoice.PlayOneShot(enemyType.hitEnemyVoiceSFX);
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (!IsOwner || isEnemyDead) return;
        KillEnemy(overrideDestroy || (enemyType != null && enemyType.destroyOnDeath));
    }

    // Dies: lets go of its player, plays the death sound; with destroy the host despawns it.
    public virtual void KillEnemy(bool destroy = false)
    {
        CancelSpecialAnimationWithPlayer();
        isEnemyDead = true;
        if (creatureVoice != null && dieSFX != null) creatureVoice.PlayOneShot(dieSFX);
        if (!destroy) return;
        NetworkObject no = NetworkObject;
        if (no != null && no.IsSpawned)
        {
            if (IsServer) no.Despawn(true);
        }
        else Destroy(gameObject);
    }

    public virtual void CancelSpecialAnimationWithPlayer()
    {
        if (inSpecialAnimationWithPlayer != null)
        {
            inSpecialAnimationWithPlayer.inSpecialInteractAnimation = false;
            inSpecialAnimationWithPlayer.inAnimationWithEnemy = null;
            inSpecialAnimationWithPlayer = null;
        }
        inSpecialAnimation = false;
    }

    // Drawn or not: the renderers go to the Enemies layer or to EnemiesNotRendered (those tagged
    // DoNotSet keep theirs unless overridden); tamperWithMeshes also switches the renderers.
    public virtual void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool tamperWithMeshes = false)
    {
        int layer = LayerMask.NameToLayer(enable ? "Enemies" : "EnemiesNotRendered");
        foreach (Renderer r in skinnedMeshRenderers.Cast<Renderer>().Concat(meshRenderers))
        {
            if (r == null || (!overrideDoNotSet && r.CompareTag("DoNotSet"))) continue;
            r.gameObject.layer = layer;
            if (tamperWithMeshes) r.enabled = enable;
        }
    }
}

// The enemy's hitbox: a player's collider inside the trigger is reported to the enemy.
public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    void OnTriggerStay(Collider other)
    {
        if (mainScript != null && other.CompareTag("Player")) mainScript.OnCollideWithPlayer(other);
    }
}
