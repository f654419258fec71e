// Stand-in for the game's content data: moons (SelectableLevel) and their spawn lists, enemy and
// item types, terminal entries, unlockables, footstep surfaces, and the small scene markers
// (EntranceTeleport, DoorLock, ScanNodeProperties, InteractTrigger).
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public string sceneName = "";
    public int levelID;
    public bool spawnEnemiesAndScrap = true;
    public GameObject planetPrefab;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public int minScrap = 8;
    public int maxScrap = 12;
    public int maxOutsideEnemyPowerCount;
    public int maxDaytimeEnemyPowerCount;
    public AnimationCurve outsideEnemySpawnChanceThroughDay;
    public AnimationCurve daytimeEnemySpawnChanceThroughDay;
    public float daytimeEnemiesProbabilityRange = 5f;
}

[Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;

    public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity)
    {
        this.enemyType = enemyType;
        this.rarity = rarity;
    }
}

[Serializable]
public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;

    public SpawnableItemWithRarity(Item spawnableItem, int rarity)
    {
        this.spawnableItem = spawnableItem;
        this.rarity = rarity;
    }
}

public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public GameObject enemyPrefab;
    public AnimationCurve probabilityCurve;
    public AnimationCurve numberSpawnedFalloff;
    public bool useNumberSpawnedFalloff;
    public int spawnInGroupsOf = 1;
    public float PowerLevel = 1f;
    public int MaxCount = 1;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public bool canDie = true;
    public bool canBeStunned = true;
    public bool canBeDestroyed = true;
    public bool destroyOnDeath;
    public float stunTimeMultiplier = 1f;
    public float doorSpeedMultiplier = 1f;
    public float stunGameDifficultyMultiplier;
    public bool canSeeThroughFog;
    public float loudnessMultiplier = 1f;
    public float timeToPlayAudio = 0.5f;
    public float pushPlayerForce = 0.5f;
    public float pushPlayerDistance = 1f;
    public float normalizedTimeInDayToLeave = 1f;
    public AudioClip hitBodySFX;
    public AudioClip deathSFX;
    public AudioClip stunSFX;
    public AudioClip hitEnemyVoiceSFX;
    public AudioClip[] audioClips = new AudioClip[0];
}

public class Item : ScriptableObject
{
    public string itemName = "";
    public GameObject spawnPrefab;
    public int minValue;
    public int maxValue;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public string creatureName = "";
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
}

public class TerminalKeyword : ScriptableObject
{
    public string word = "";
}

[Serializable]
public class UnlockableItem
{
    public string unlockableName = "";
    public int unlockableType;          // 0 = suit
    public Material suitMaterial;
    public bool alreadyUnlocked;
    public bool hasBeenUnlockedByPlayer;
    public bool alwaysInStock;
    public bool IsPlaceable;
    public bool spawnPrefab = true;
    public bool canBeStored = true;
    public int maxNumber = 1;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

[Serializable]
public class FootstepSurface
{
    public AudioClip[] clips = new AudioClip[0];
}

// An entrance or fire exit: entranceId 0 is the main entrance; isEntranceToBuilding is the outside
// door (the inside one has it false); entrancePoint is where a player arrives.
public class EntranceTeleport : MonoBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
}

// A locked door in the facility (its box colliders block the doorway).
public class DoorLock : MonoBehaviour { }

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText = "";
    public string subText = "";
    public int scrapValue;
    public int nodeType;
    public int minRange = 5;
    public int maxRange = 7;
    public bool requiresLineOfSight = true;
    public int creatureScanID = -1;
}

[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB> { }

// Something a player interacts with. A hold interaction fires once interact has been held for
// timeToHold seconds; a plain one fires at once.
public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
    public InteractEvent onInteract = new InteractEvent();
    [NonSerialized] float timeHeld;

    // The player holds interact for another timeHeld seconds; true once the hold is complete.
    public bool HoldInteractionFill(float timeHeld, float speedMultiplier = 1f)
    {
        if (!holdInteraction) return true;
        this.timeHeld += timeHeld * speedMultiplier;
        return this.timeHeld >= timeToHold;
    }

    // The player's interact lands: runs onInteract with the player, unless the trigger is off or
    // a hold is not complete yet.
    public void Interact(Transform playerTransform)
    {
        if (!interactable || (holdInteraction && timeHeld < timeToHold)) return;
        timeHeld = 0f;
        onInteract.Invoke(playerTransform.GetComponent<PlayerControllerB>());
    }
}
