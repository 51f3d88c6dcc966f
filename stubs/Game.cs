// Stands in for the host game's own classes (enemies, items, players, rounds, doors, HUD): only what the plug-in uses.
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class AISearchRoutine
{
    public bool inProgress;
    public bool loopSearch = true;
    public bool randomized;
    public float searchWidth = 200f;
    public float searchPrecision = 5f;
    internal readonly List<GameObject> visitedNodes = new();
    internal Coroutine routine;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public AudioClip hitEnemyVoiceSFX;
}

// Terminal entries an enemy registration may carry; nothing reads them here.
public class TerminalNode : ScriptableObject
{
}

public class TerminalKeyword : ScriptableObject
{
}

public class EnemyAI : NetworkBehaviour
{
    // A search gives up on a node it has not reached within this many seconds.
    private const float SearchNodeTimeout = 15f;

    public EnemyType enemyType;
    public int enemyHP = 3;
    public float AIIntervalTime = 0.2f;
    public float stunNormalizedTimer;
    public bool isOutside;
    public bool isEnemyDead;
    public int thisEnemyIndex;
    public NetworkObject thisNetworkObject;
    public Animator creatureAnimator;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public NavMeshAgent agent;
    public Vector3 destination;
    public Vector3 serverPosition;
    public bool moveTowardsDestination;
    public bool useSecondaryAudiosOnAnimatedObjects;
    public GameObject[] allAINodes;
    public AISearchRoutine currentSearch = new();
    public int currentBehaviourStateIndex;

    private float aiIntervalTimer;
    private bool destinationSent;
    private Vector3 sentDestination;

    public virtual void Start()
    {
        if (agent == null)
        {
            agent = GetComponentInChildren<NavMeshAgent>();
        }
        if (creatureAnimator == null)
        {
            creatureAnimator = GetComponentInChildren<Animator>();
        }
        thisNetworkObject = NetworkObject;
        serverPosition = transform.position;
        RoundManager round = RoundManager.Instance;
        GameObject[] nodes = round == null ? null : isOutside ? round.outsideAINodes : round.insideAINodes;
        allAINodes = nodes ?? new GameObject[0];
    }

    public virtual void Update()
    {
        stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime);
        // Non-owners return here without moving, and serverPosition is set only in Start in this
        // stub, unlike the game, where a non-owner's copy of an enemy follows the position the
        // owner syncs.
        if (isEnemyDead || !IsOwner)
        {
            return;
        }
        if (moveTowardsDestination && agent != null && agent.enabled
            && (!destinationSent || sentDestination != destination))
        {
            destinationSent = agent.SetDestination(destination);
            sentDestination = destination;
        }
        aiIntervalTimer += Time.deltaTime;
        if (aiIntervalTimer >= AIIntervalTime)
        {
            aiIntervalTimer = 0f;
            DoAIInterval();
        }
    }

    public virtual void DoAIInterval()
    {
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath)
        {
            NavMeshPath path = new();
            if (agent == null || !agent.CalculatePath(position, path) || path.status != NavMeshPathStatus.PathComplete)
            {
                return false;
            }
        }
        destination = position;
        moveTowardsDestination = true;
        destinationSent = false;
        return true;
    }

    public void SwitchToBehaviourState(int stateIndex)
    {
        // Host mode: the state change reaches every peer in this process at once.
        SwitchToBehaviourStateOnLocalClient(stateIndex);
    }

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        StopSearch(currentSearch);
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.inProgress = true;
        currentSearch.routine = StartCoroutine(SearchNodes(currentSearch, startOfSearch));
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null)
        {
            return;
        }
        search.inProgress = false;
        if (search.routine != null)
        {
            StopCoroutine(search.routine);
            search.routine = null;
        }
        if (clear)
        {
            search.visitedNodes.Clear();
        }
    }

    // Walks the unvisited AI nodes within searchWidth of the start, nearest first, until none is left
    // (or forever when looping).
    private IEnumerator SearchNodes(AISearchRoutine search, Vector3 startOfSearch)
    {
        while (search.inProgress)
        {
            GameObject node = NextSearchNode(search, startOfSearch);
            if (node == null)
            {
                if (!search.loopSearch)
                {
                    break;
                }
                search.visitedNodes.Clear();
                yield return null;
                continue;
            }
            search.visitedNodes.Add(node);
            if (!SetDestinationToPosition(node.transform.position, true))
            {
                continue;
            }
            float giveUpAt = Time.time + SearchNodeTimeout;
            while (search.inProgress && Time.time < giveUpAt
                && HorizontalDistance(transform.position, node.transform.position) > search.searchPrecision)
            {
                yield return null;
            }
        }
        search.inProgress = false;
        search.routine = null;
    }

    private GameObject NextSearchNode(AISearchRoutine search, Vector3 startOfSearch)
    {
        List<GameObject> candidates = new();
        float nearest = float.MaxValue;
        foreach (GameObject node in allAINodes ?? new GameObject[0])
        {
            if (node == null || search.visitedNodes.Contains(node)
                || Vector3.Distance(node.transform.position, startOfSearch) > search.searchWidth)
            {
                continue;
            }
            candidates.Add(node);
            nearest = Mathf.Min(nearest, HorizontalDistance(transform.position, node.transform.position));
        }
        if (candidates.Count == 0)
        {
            return null;
        }
        // Nodes within searchPrecision of the nearest count as a tie; randomized picks one of them at random.
        candidates.RemoveAll(n => HorizontalDistance(transform.position, n.transform.position) > nearest + (search.randomized ? search.searchPrecision : 0f));
        return candidates[search.randomized ? Random.Range(0, candidates.Count) : 0];
    }

    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        a.y = 0f;
        b.y = 0f;
        return Vector3.Distance(a, b);
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
    }

    public void KillEnemyOnOwnerClient()
    {
        if (IsOwner)
        {
            KillEnemy();
        }
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        StopSearch(currentSearch);
        moveTowardsDestination = false;
        if (agent != null)
        {
            agent.enabled = false;
        }
        if (creatureAnimator != null)
        {
            creatureAnimator.SetBool("Dead", true);
        }
        if (destroy && IsServer && thisNetworkObject != null && thisNetworkObject.IsSpawned)
        {
            thisNetworkObject.Despawn();
        }
    }
}

public class Item : ScriptableObject
{
    public string itemName;
    public Sprite itemIcon;
    public GameObject spawnPrefab;
    public bool twoHanded;
    public bool isScrap;
    public bool requiresBattery;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public float verticalOffset;
}

public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool grabbable = true;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool isPocketed;
    public bool isBeingUsed;
    public bool itemUsedUp;
    public bool deactivated;
    public bool isInFactory = true;
    public bool isInShipRoom;
    public bool isInElevator;
    public bool hasHitGround;
    public bool reachedFloorTarget;
    public float fallTime;
    public int floorYRot;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public Transform parentObject;
    public PlayerControllerB playerHeldBy;
    public Battery insertedBattery;
    public Collider[] propColliders;
    public MeshRenderer mainObjectRenderer;

    public virtual void Start()
    {
        if (propColliders == null || propColliders.Length == 0)
        {
            propColliders = GetComponentsInChildren<Collider>(true);
        }
        if (mainObjectRenderer == null)
        {
            mainObjectRenderer = GetComponentInChildren<MeshRenderer>(true);
        }
        if (insertedBattery == null && itemProperties != null && itemProperties.requiresBattery)
        {
            insertedBattery = new Battery(false, 1f);
        }
    }

    public virtual void Update()
    {
    }

    // A parented item, else a held and unpocketed one, sits at its holder with the item's offsets.
    public virtual void LateUpdate()
    {
        Transform follow = parentObject;
        if (follow == null && isHeld && !isPocketed && playerHeldBy != null)
        {
            bool local = GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == playerHeldBy;
            follow = local ? playerHeldBy.localItemHolder : playerHeldBy.serverItemHolder;
        }
        if (follow == null)
        {
            return;
        }
        Vector3 positionOffset = itemProperties != null ? itemProperties.positionOffset : Vector3.zero;
        Vector3 rotationOffset = itemProperties != null ? itemProperties.rotationOffset : Vector3.zero;
        transform.rotation = follow.rotation * Quaternion.Euler(rotationOffset);
        transform.position = follow.position + follow.rotation * positionOffset;
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
    }

    public virtual void PocketItem()
    {
        isPocketed = true;
    }

    public virtual void EquipItem()
    {
        isPocketed = false;
    }

    public virtual void DiscardItem()
    {
        isHeld = false;
        isPocketed = false;
        playerHeldBy = null;
        EnablePhysics(true);
    }

    public void EnablePhysics(bool enable)
    {
        foreach (Collider collider in propColliders ?? new Collider[0])
        {
            if (collider != null)
            {
                collider.enabled = enable;
            }
        }
    }

    // Lands the item at once on targetFloorPosition (local to its parent when it has one).
    public void DiscardItemFromEnemy()
    {
        isHeldByEnemy = false;
        Transform parent = transform.parent;
        transform.position = parent != null ? parent.TransformPoint(targetFloorPosition) : targetFloorPosition;
        hasHitGround = true;
        reachedFloorTarget = true;
        fallTime = 1f;
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties scanNode = GetComponentInChildren<ScanNodeProperties>(true);
        if (scanNode != null)
        {
            scanNode.subText = $"Value: ${setValueTo}";
        }
    }
}

public class PhysicsProp : GrabbableObject
{
}

public class LungProp : GrabbableObject
{
    public bool isLungPowered = true;
    public bool isLungDocked;
    public bool isLungDockedInElevator;
    public float lungDeviceLightIntensity = 1f;
    public GameObject sparkParticle;
}

public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb;
    public AudioSource flashlightAudio;
    public AudioClip outOfBatteriesClip;
    public bool usingPlayerHelmetLight;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (insertedBattery != null && !insertedBattery.empty)
        {
            SwitchFlashlight(!isBeingUsed);
        }
    }

    // A lit flashlight stays in use in the pocket: its bulb goes off and it lights the holder's helmet instead.
    public override void PocketItem()
    {
        base.PocketItem();
        if (!isBeingUsed || playerHeldBy == null)
        {
            SwitchFlashlight(false);
            return;
        }
        if (flashlightBulb != null)
        {
            flashlightBulb.enabled = false;
        }
        usingPlayerHelmetLight = true;
        playerHeldBy.pocketedFlashlight = this;
        if (playerHeldBy.helmetLight != null)
        {
            playerHeldBy.helmetLight.enabled = true;
        }
    }

    // Equipping a flashlight in use turns its bulb back on and the helmet light off.
    public override void EquipItem()
    {
        base.EquipItem();
        if (isBeingUsed)
        {
            SwitchFlashlight(true);
        }
    }

    public override void Update()
    {
        base.Update();
        if (isBeingUsed && (insertedBattery == null || insertedBattery.empty))
        {
            SwitchFlashlight(false);
        }
    }

    public void SwitchFlashlight(bool on)
    {
        isBeingUsed = on;
        if (flashlightBulb != null)
        {
            flashlightBulb.enabled = on;
        }
        usingPlayerHelmetLight = false;
        if (playerHeldBy != null && playerHeldBy.pocketedFlashlight == this)
        {
            playerHeldBy.pocketedFlashlight = null;
            if (playerHeldBy.helmetLight != null)
            {
                playerHeldBy.helmetLight.enabled = false;
            }
        }
    }

    /// <summary>
    /// In this stub this is a plain method that changes only the object it is called on, unlike the
    /// game, where this ClientRpc updates the battery on every client.
    /// </summary>
    public void SyncBatteryClientRpc(int charge)
    {
        insertedBattery ??= new Battery(false, 1f);
        insertedBattery.charge = charge / 100f;
        insertedBattery.empty = charge <= 0;
    }
}

// Relays a sound to walkie-talkies in use; the stand-in game has none, so nothing else plays it.
public static class WalkieTalkie
{
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
    }
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool boolValue;

    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false)
    {
        boolValue = overrideBool ? !setBoolFalse : !boolValue;
    }
}

public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    // Stand-in: whether an enemy has opened the door.
    public bool isDoorOpened;

    public void OpenDoorAsEnemyServerRpc()
    {
        if (isLocked)
        {
            return;
        }
        isDoorOpened = true;
        AnimatedObjectTrigger trigger = GetComponent<AnimatedObjectTrigger>();
        if (trigger != null)
        {
            trigger.boolValue = true;
        }
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public PlayerControllerB[] allPlayerScripts;
    public bool allPlayersDead;
    public int collidersAndRoomMaskAndDefault = 1;
    public int currentLevelID;
    public int randomMapSeed;

    private void Awake()
    {
        Instance = this;
    }

    // Collects the scene's players when the host did not list them.
    private void Start()
    {
        if (allPlayerScripts == null || allPlayerScripts.Length == 0)
        {
            allPlayerScripts = FindObjectsOfType<PlayerControllerB>();
        }
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    public List<Animator> allPoweredLightsAnimators = new();
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];

    private int spawnedEnemyCount;

    private void Awake()
    {
        Instance = this;
    }

    public void TurnOnAllLights(bool on)
    {
        foreach (Animator animator in allPoweredLightsAnimators)
        {
            if (animator == null)
            {
                continue;
            }
            animator.SetBool("on", on);
            foreach (Light light in animator.GetComponentsInChildren<Light>(true))
            {
                light.enabled = on;
            }
        }
    }

    // The powered lights are the Animators on objects tagged "PoweredLight".
    public void RefreshLightsList()
    {
        allPoweredLightsAnimators.Clear();
        foreach (Animator animator in FindObjectsOfType<Animator>())
        {
            if (animator.CompareTag("PoweredLight"))
            {
                allPoweredLightsAnimators.Add(animator);
            }
        }
    }

    // enemyType null takes the enemyNumber-th registered enemy. The enemy is outside when the nearest AI node is an outside one.
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        enemyType ??= Enemies.Registered[enemyNumber].enemy;
        GameObject enemyObject = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        EnemyAI enemy = enemyObject.GetComponentInChildren<EnemyAI>();
        enemy.enemyType = enemyType;
        enemy.isOutside = NearestNodeDistance(outsideAINodes, spawnPosition) < NearestNodeDistance(insideAINodes, spawnPosition);
        enemy.thisEnemyIndex = spawnedEnemyCount++;
        NetworkObject networkObject = enemyObject.GetComponent<NetworkObject>();
        networkObject.Spawn(true);
        return new NetworkObjectReference(networkObject);
    }

    private static float NearestNodeDistance(GameObject[] nodes, Vector3 position)
    {
        float nearest = float.MaxValue;
        foreach (GameObject node in nodes ?? new GameObject[0])
        {
            if (node != null)
            {
                nearest = Mathf.Min(nearest, Vector3.Distance(node.transform.position, position));
            }
        }
        return nearest;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}

// Stands in for an inventory slot's icon image.
public class ItemSlotIcon
{
    public Sprite sprite { get; set; }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;

    public ItemSlotIcon[] itemSlotIcons = { new(), new(), new(), new() };

    private void Awake()
    {
        Instance = this;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        // currentItemSlot value that selects ItemOnlySlot.
        private const int ItemOnlySlotIndex = 50;

        public ulong playerClientId;
        public ulong actualClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isClimbingLadder;
        public bool inSpecialInteractAnimation;
        public Camera gameplayCamera;
        public Transform localItemHolder;
        public Transform serverItemHolder;
        public CharacterController thisController;
        public Light helmetLight;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObject;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject pocketedFlashlight;
        public bool twoHanded;
        public bool throwingObject;
        public bool isGrabbingObjectAnimation;
        public bool grabbedObjectValidated;
        public bool grabInvalidated;
        public float fearLevel;
        public Vector3 externalForces;
        public float fallValue;
        public float fallValueUncapped;
        public bool takingFallDamage;
        // Stand-in: the object the player aims at, which BeginGrabObject picks up.
        public GrabbableObject grabTarget;
        // Stand-in: while true, a started grab waits for its object (never validated).
        public bool stallGrab;

        private GrabbableObject grabbingObject;
        private int grabbingSlot;

        public void Update()
        {
            Vector3 velocity = externalForces;
            transform.position += velocity * Time.deltaTime;
            if (thisController != null)
            {
                thisController.velocity = velocity;
            }
            externalForces = Vector3.zero;
            UpdateGrab();
        }

        // The grab is validated on the first Update after it began (unless stalled), and the object becomes held.
        private void UpdateGrab()
        {
            if (!isGrabbingObjectAnimation)
            {
                return;
            }
            if (grabInvalidated || grabbingObject == null || grabbingObject.isHeld)
            {
                isGrabbingObjectAnimation = false;
                grabbingObject = null;
                return;
            }
            if (stallGrab)
            {
                return;
            }
            grabbedObjectValidated = true;
            GrabbableObject item = grabbingObject;
            grabbingObject = null;
            isGrabbingObjectAnimation = false;
            item.isHeld = true;
            item.playerHeldBy = this;
            item.hasHitGround = false;
            item.EnablePhysics(false);
            SwitchToItemSlot(grabbingSlot, item);
        }

        public void BeginGrabObject()
        {
            if (isGrabbingObjectAnimation || twoHanded || isPlayerDead || grabTarget == null || grabTarget.isHeld || !grabTarget.grabbable)
            {
                return;
            }
            int slot = currentItemSlot != ItemOnlySlotIndex && ItemSlots[currentItemSlot] == null
                ? currentItemSlot
                : System.Array.IndexOf(ItemSlots, null);
            if (slot < 0)
            {
                return;
            }
            grabbingObject = grabTarget;
            grabbingSlot = slot;
            grabInvalidated = false;
            grabbedObjectValidated = false;
            isGrabbingObjectAnimation = true;
        }

        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (slot != ItemOnlySlotIndex && (slot < 0 || slot >= ItemSlots.Length))
            {
                return;
            }
            if (fillSlotWithItem != null)
            {
                if (slot == ItemOnlySlotIndex)
                {
                    ItemOnlySlot = fillSlotWithItem;
                }
                else
                {
                    ItemSlots[slot] = fillSlotWithItem;
                }
            }
            GrabbableObject next = slot == ItemOnlySlotIndex ? ItemOnlySlot : ItemSlots[slot];
            GrabbableObject previous = currentlyHeldObjectServer;
            if (previous != null && previous != next)
            {
                previous.PocketItem();
            }
            currentItemSlot = slot;
            currentlyHeldObject = next;
            currentlyHeldObjectServer = next;
            twoHanded = next != null && next.itemProperties != null && next.itemProperties.twoHanded;
            if (next != null)
            {
                next.EquipItem();
            }
        }

        public void SwitchToSlotServerRpc(int slot)
        {
            if (IsServer)
            {
                SwitchToItemSlot(slot);
            }
        }

        // Drops the held item at the player's feet (or at placePosition when placing it).
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            GrabbableObject item = currentlyHeldObjectServer ?? currentlyHeldObject;
            if (item == null)
            {
                return;
            }
            if (currentItemSlot == ItemOnlySlotIndex)
            {
                ItemOnlySlot = null;
            }
            else
            {
                ItemSlots[currentItemSlot] = null;
            }
            currentlyHeldObject = null;
            currentlyHeldObjectServer = null;
            twoHanded = false;
            item.parentObject = null;
            item.DiscardItem();
            float lift = item.itemProperties != null ? item.itemProperties.verticalOffset : 0f;
            // In this stub the item lands at once and is marked as on the ground, unlike the game,
            // where a dropped item falls to its floor position over a short time.
            item.transform.position = placeObject ? placePosition : transform.position + Vector3.up * lift;
            item.hasHitGround = true;
        }

        // Stands in for the drop input's callback.
        public void Discard_performed()
        {
            if (currentlyHeldObjectServer != null || currentlyHeldObject != null)
            {
                DiscardHeldObject();
            }
        }

        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
        {
            if (!onlyGoUp || targetFearLevel > fearLevel)
            {
                fearLevel = targetFearLevel;
            }
        }
    }
}
