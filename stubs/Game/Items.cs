// Stand-in for the game's items: GrabbableObject (held state, scrap value and scan node, falling
// to the floor, following its holder), Shovel, WalkieTalkie (relaying sounds between walkie-
// talkies in use), PhysicsProp and Landmine.SpawnExplosion (kills or damages the players in range).
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool deactivated;
    public bool isHeld;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public int scrapValue;
    public bool isInFactory = true;
    public bool isInShipRoom;
    public Transform radarIcon;
    public float fallTime = 1f;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;

    public virtual void Start()
    {
        if (fallTime < 1f) FallToGround();
    }

    // Held: follows the holder (its parentObject, else a metre above its feet) and takes on where
    // the holder is. Loose: falls to the floor below.
    public virtual void Update()
    {
        if (isHeld && playerHeldBy != null)
        {
            Transform anchor = parentObject != null ? parentObject : playerHeldBy.transform;
            transform.position = parentObject != null ? anchor.position : anchor.position + Vector3.up;
            transform.rotation = anchor.rotation;
            isInFactory = playerHeldBy.isInsideFactory;
            isInShipRoom = playerHeldBy.isInHangarShipRoom;
        }
        else if (parentObject == null && fallTime < 1f)
        {
            fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 4f);
            transform.position = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        }
    }

    // Starts a fall from where it is to the floor below it (the level geometry within 80 m).
    public void FallToGround()
    {
        startFallingPosition = transform.position;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.DefaultRaycastLayers;
        targetFloorPosition = Physics.Raycast(startFallingPosition, Vector3.down, out RaycastHit hit, 80f, mask, QueryTriggerInteraction.Ignore)
            ? hit.point : startFallingPosition;
        fallTime = 0f;
    }

    // The value and the scan node that shows it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties scan = GetComponentInChildren<ScanNodeProperties>();
        if (scan == null)
        {
            Debug.LogError("Scan node is missing for item!: " + gameObject.name);
            return;
        }
        scan.scrapValue = setValueTo;
        scan.subText = "Value: $" + setValueTo;
    }
}

// the game's plain scrap: an item with no use of its own
public class PhysicsProp : GrabbableObject { }

public class Shovel : GrabbableObject
{
    // true while the holder winds up a swing
    public bool reelingUp;
}

public class WalkieTalkie : GrabbableObject
{
    public bool isBeingUsed;
    public AudioSource target;
    public float recordingRange = 6f;

    // A sound played near a walkie-talkie in use comes out of every other walkie-talkie in use.
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        if (audioSource == null || clip == null) return;
        WalkieTalkie[] on = FindObjectsOfType<WalkieTalkie>().Where(w => w.isBeingUsed).ToArray();
        foreach (WalkieTalkie near in on.Where(w => Vector3.Distance(w.transform.position, audioSource.transform.position) <= w.recordingRange))
            foreach (WalkieTalkie other in on)
                if (other != near && other.target != null) other.target.PlayOneShot(clip, vol);
    }
}

public class Landmine : NetworkBehaviour
{
    // An explosion: players within killRange die, those within damageRange take nonLethalDamage;
    // walls between the blast and a player shield them.
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f,
        int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
        StartOfRound sor = StartOfRound.Instance;
        if (sor == null) return;
        foreach (PlayerControllerB p in sor.allPlayerScripts)
        {
            if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
            Vector3 body = p.transform.position + Vector3.up * 0.3f;
            float d = Vector3.Distance(explosionPosition, body);
            if (d >= killRange && d >= damageRange) continue;
            if (Physics.Linecast(explosionPosition, body, sor.collidersAndRoomMask, QueryTriggerInteraction.Ignore)) continue;
            if (d < killRange) p.KillPlayer((body - explosionPosition).normalized * 30f, true, CauseOfDeath.Blast);
            else p.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast);
        }
    }
}
