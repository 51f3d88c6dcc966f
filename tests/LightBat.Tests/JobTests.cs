/*
 * Exercises each job of the LightBat plug-in end to end. Every test builds a Host from a scene
 * script of players, items, lights, AI nodes and bats. It then advances simulated time with Step,
 * Run and Until, reads each bat's state through State, and acts on the world with Apply commands.
 * RaidScene, Flock, Apparatus and AllPerched give several tests, including the rule tests, the
 * same starting layout. Tests that change static tables or prefabs restore them, so later tests
 * start from the registered state.
 */
using System.IO;
using System.Linq;
using Example;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static LightBat.Tests.Sim;

namespace LightBat.Tests;

// One test per job of the plug-in, driven through the example's host.
public class JobTests
{
    /// <summary>
    /// The torch is lit and in hand, the spare is half charged and pocketed in another slot, and
    /// the dead flashlight lies on the floor with no charge. The bat starts at (6, 0, 6), about 8.5
    /// metres from the player.
    /// </summary>
    internal const string RaidScene = "player Alice 0 0 0\nflashlight Torch 0 0 0 on held=Alice\n" +
        "flashlight Spare 0 0 0 charge=0.5 held=Alice pocketed\nflashlight Dead 1 0 1 charge=0\n" + Nodes + "bat Bat1 6 0 6\n";
    /// <summary>
    /// These names match the bat lines in Apparatus. AllPerched checks exactly these three.
    /// </summary>
    internal static readonly string[] Flock = { "Bat1", "Bat2", "Bat3" };

    // A loose Apparatus, a door on the bats' way and three bats.
    internal static Host Apparatus(int value = 80, string door = "") => new(
        $"player Alice -20 0 -20\napparatus App 0 0 0 value={value}\ndoor Door1 -4 0 0 {door}\n" +
        "node 0 0 0\nnode 20 0 0\nnode -20 0 0\nnode 0 0 20\nnode 0 0 -25\nbat Bat1 -8 0 0\nbat Bat2 -8 0 2\nbat Bat3 -8 0 -2\n");

    /// <summary>
    /// Carrying counts as perched, so the check still holds once the haul has begun.
    /// </summary>
    internal static bool AllPerched(Host h) => Flock.All(b => State(h, b) is "PerchedOnHeldApparatus" or "CarryingApparatus");

    [Fact]
    public void Start_AwakeRegistersEnemyItemStatePrefabsAndPatches()
    {
        // Building a host with an empty scene runs the plug-in's start-up. The registries are read
        // afterwards.
        new Host("");
        EnemyType enemy = Enemies.Registered.Single(e => e.enemy.enemyName == "LightBat").enemy;
        Item lamp = Items.Registered.Single(i => i.itemName == "Discharged lamp");
        Assert.NotNull(enemy.enemyPrefab.GetComponent<LightBatAI>());
        // The lamp prefab's PhysicsProp must point back at this very Item instance.
        Assert.Same(lamp, lamp.spawnPrefab.GetComponent<PhysicsProp>().itemProperties);
        Assert.Contains(enemy.enemyPrefab, NetworkPrefabs.Registered);
        Assert.Contains(lamp.spawnPrefab, NetworkPrefabs.Registered);
        // The two state prefabs have no Item to look up, so they are found by their component.
        Assert.Contains(NetworkPrefabs.Registered, p => p.GetComponent<DischargedLampState>() != null);
        Assert.Contains(NetworkPrefabs.Registered, p => p.GetComponent<DepletedApparatusState>() != null);
        string[] expected =
        {
            "FlashlightItem.ItemActivate", "FlashlightItem.PocketItem", "FlashlightItem.Update", "PlayerControllerB.BeginGrabObject",
            "PlayerControllerB.DiscardHeldObject", "PlayerControllerB.Discard_performed", "PlayerControllerB.SwitchToItemSlot",
            "PlayerControllerB.Update", "RoundManager.RefreshLightsList", "RoundManager.TurnOnAllLights", "StartOfRound.Start",
        };
        // Only patches owned by the "lightbat" Harmony id are collected, so patches from other
        // owners in the same process don't affect the comparison.
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("lightbat"))
            .Select(m => m.DeclaringType.Name + "." + m.Name);
        // Both sides are sorted ordinally, so any extra or missing patched method fails the
        // equality.
        Assert.Equal(expected.OrderBy(n => n, System.StringComparer.Ordinal), patched.OrderBy(n => n, System.StringComparer.Ordinal));
    }

    [Fact]
    public void SpawnAndSearch_SpawnedBatStartsAndItsAgentFliesItTowardALight()
    {
        // The player is at z = -12, the bat at z = -2 and the ceiling light at z = 10, 3 metres
        // up, so the bat has to fly about 12 metres to reach it.
        var h = new Host("player Alice 0 0 -12\nlight Ceiling1 0 3 10\n" + Nodes + "bat Bat1 0 0 -2\n");
        LightBatAI bat = h.Bat("Bat1");
        Assert.Same(Enemies.Registered.Single(e => e.enemy.enemyName == "LightBat").enemy, bat.enemyType);
        // After one step the bat moves its transform itself rather than letting the agent do it,
        // and a search is under way.
        h.Step();
        Assert.False(bat.agent.updatePosition);
        Assert.True(bat.currentSearch.inProgress);
        Assert.Equal("SearchingForLight", State(h, "Bat1"));
        // Until returns true as soon as the condition holds within the given seconds of simulated
        // time, and false if the window passes.
        Assert.True(Until(h, () => State(h, "Bat1") == "FlyingToLight", 2f));
        Vector3 light = h.Light("Ceiling1").transform.position;
        // One second of flight must bring the agent more than 1.5 metres closer to the light,
        // while the bat's transform stays within a metre of the agent's position.
        float before = Flat(bat.agent.nextPosition, light);
        h.Run(1f);
        Assert.True(Flat(bat.agent.nextPosition, light) < before - 1.5f);
        Assert.True(Flat(bat.transform.position, bat.agent.nextPosition) < 1f);
        NoErrors();
    }

    [Fact]
    public void DroppedFlashlight_DrainedThroughTheRpcHandlerAndSwitchedOff()
    {
        var h = new Host("player Alice 0 0 -12\nflashlight Torch 6 0 0 on charge=0.8\n" + Nodes + "bat Bat1 4 0 2\n");
        // The entry for this RPC id is wrapped with a counter that forwards to the real handler,
        // so drain messages are counted without changing their effect.
        const uint DrainFlashlightRpc = 4034389065u;
        NetworkManager.RpcReceiveHandler handler = NetworkManager.__rpc_func_table[DrainFlashlightRpc];
        int calls = 0;
        NetworkManager.__rpc_func_table[DrainFlashlightRpc] = (target, reader, rpcParams) =>
        {
            calls++;
            handler(target, reader, rpcParams);
        };
        try
        {
            var torch = (FlashlightItem)h.Item("Torch");
            Assert.True(Until(h, () => State(h, "Bat1") == "Draining", 5f));
            // Partway through, the charge must sit strictly between the two ends, so the drain is
            // gradual rather than a jump to zero.
            Assert.True(Until(h, () => torch.insertedBattery.charge is > 0.05f and < 0.75f, 1f));
            Assert.True(Until(h, () => State(h, "Bat1") != "Draining", 3f));
            h.Run(0.5f);
            // Over the whole drain exactly one call goes through the RPC table.
            Assert.Equal(1, calls);
            Assert.Equal(0f, torch.insertedBattery.charge);
            Assert.True(torch.insertedBattery.empty);
            Assert.False(torch.isBeingUsed);
            Assert.False(torch.flashlightBulb.enabled);
            NoErrors();
        }
        finally
        {
            // The RPC table is static and shared by every later test, so the original handler is
            // put back even when an assert throws.
            NetworkManager.__rpc_func_table[DrainFlashlightRpc] = handler;
        }
    }

    [Fact]
    public void FancyLamp_DrainedIntoADischargedLamp()
    {
        var h = new Host("player Alice 0 0 -12\nlamp Lamp1 -6 0 0 value=100\n" + Nodes + "bat Bat1 -4 0 2\n");
        GrabbableObject lamp = h.Item("Lamp1");
        // Starting at 100, the value passes a point strictly between 40 and 100 before the lamp
        // turns into the discharged item.
        Assert.True(Until(h, () => lamp.scrapValue is > 40 and < 100, 12f));
        Assert.True(Until(h, () => lamp.itemProperties.itemName == "Discharged lamp", 14f));
        // One more step lets the swap settle before the item, scan text and lights are checked.
        h.Step();
        Assert.Same(Items.Registered.Single(i => i.itemName == "Discharged lamp"), lamp.itemProperties);
        // A lamp worth 100 ends at exactly 40.
        Assert.Equal(40, lamp.scrapValue);
        Assert.Equal("Discharged lamp", lamp.GetComponentInChildren<ScanNodeProperties>(true).headerText);
        Assert.DoesNotContain(lamp.GetComponentsInChildren<UnityEngine.Light>(true), l => l.enabled && l.intensity > 0.01f);
        Assert.True(lamp.insertedBattery.empty);
        // Exactly one DischargedLampState exists, so the swap spawns its state once.
        Assert.Single(UnityEngine.Object.FindObjectsOfType<DischargedLampState>());
        NoErrors();
    }

    [Fact]
    public void CeilingLight_DrainedAndStaysDrainedThroughThePowerSwitch()
    {
        var h = new Host("player Alice 0 0 -12\nlight Ceiling1 0 3 8\n" + Nodes + "bat Bat1 0 0 2\n");
        Animator fixture = h.Light("Ceiling1");
        UnityEngine.Light light = Bulb(fixture);
        Assert.True(Until(h, () => State(h, "Bat1") == "Draining", 6f));
        // Six seconds into the drain the bulb's intensity is between 0.2 and 0.8, so a ceiling
        // light dims over time.
        h.Run(6f);
        Assert.InRange(light.intensity, 0.2f, 0.8f);
        Assert.True(Until(h, () => State(h, "Bat1") != "Draining", 10f));
        h.Run(0.2f);
        Assert.True(light.intensity < 0.01f);
        Assert.False(fixture.GetBool("on"));
        // Cycling the power off and on must not bring the drained fixture back. Its animator "on"
        // bool and its bulb stay off afterwards.
        Assert.True(h.Apply("power off"));
        h.Step();
        Assert.True(h.Apply("power on"));
        h.Run(0.5f);
        Assert.False(fixture.GetBool("on"));
        Assert.False(light.enabled);
        Assert.True(light.intensity < 0.01f);
        NoErrors();
    }

    [Fact]
    public void Raid_HeldFlashlightDrainedWhileTheHolderIsScared()
    {
        var h = new Host(RaidScene);
        var torch = (FlashlightItem)h.Item("Torch");
        Assert.True(Until(h, () => State(h, "Bat1") == "AttachedToFlashlight", 5f));
        // Nine seconds in, the charge is partly gone, the torch is still lit and the holder's fear
        // level is above 0.2.
        h.Run(9f);
        Assert.InRange(torch.insertedBattery.charge, 0.2f, 0.8f);
        Assert.True(torch.isBeingUsed);
        Assert.True(h.Player("Alice").fearLevel > 0.2f);
        Assert.True(Until(h, () => State(h, "Bat1") != "AttachedToFlashlight", 12f));
        // When the raid ends, the bat goes straight back to searching.
        Assert.Equal("SearchingForLight", State(h, "Bat1"));
        h.Run(0.5f);
        Assert.True(torch.insertedBattery.empty);
        Assert.False(torch.isBeingUsed);
        // The holder still has the empty torch in hand: the raid neither takes nor drops it.
        Assert.Same(torch, h.Player("Alice").currentlyHeldObjectServer);
        Assert.Contains("FlashlightOutOfBatteries", AudioSource.Played);
        NoErrors();
    }

    [Fact]
    public void InventoryLock_RefusesUseDropSwitchPocketGrabWhileAttachedAndAllowsThemAfter()
    {
        var h = new Host(RaidScene);
        Assert.True(Until(h, () => State(h, "Bat1") == "AttachedToFlashlight", 5f));
        // While the bat is attached, every one of these commands must be refused. The assert
        // message names the command that was wrongly allowed.
        foreach (string e in new[] { "use Alice", "drop Alice", "switch Alice 1", "pocket Alice", "grab Alice Dead" })
        {
            Assert.False(h.Apply(e), e);
        }
        Assert.Same(h.Item("Torch"), h.Player("Alice").currentlyHeldObjectServer);
        Assert.True(h.Item("Torch").isBeingUsed);
        Assert.True(Until(h, () => State(h, "Bat1") != "AttachedToFlashlight", 22f));
        h.Step();
        // Afterwards the same actions succeed in this order: switch to the spare, use it, pocket
        // it, switch back to slot 0, drop the torch, then pick up the dead flashlight.
        foreach (string e in new[] { "switch Alice 1", "use Alice", "pocket Alice", "switch Alice 0", "drop Alice", "grab Alice Dead" })
        {
            Assert.True(h.Apply(e), e);
        }
        NoErrors();
    }

    [Fact]
    public void StalledPickup_CancelledAfterFiveSecondsAndTheNextPickupWorks()
    {
        var h = new Host("player Alice 0 0 0\nflashlight Torch 1 0 0\n");
        PlayerControllerB alice = h.Player("Alice");
        // stallgrab begins a pickup that is left hanging. After four seconds the grab animation is
        // still running, and within the next two it must be cancelled.
        Assert.True(h.Apply("stallgrab Alice Torch"));
        h.Run(4f);
        Assert.True(alice.isGrabbingObjectAnimation);
        Assert.True(Until(h, () => !alice.isGrabbingObjectAnimation, 2f));
        // The cancelled grab is marked invalidated, and the torch is left unheld.
        Assert.True(alice.grabInvalidated);
        Assert.Null(h.Item("Torch").playerHeldBy);
        // A normal grab right after must still go through.
        Assert.True(h.Apply("grab Alice Torch"));
        Assert.True(Until(h, () => h.Item("Torch").playerHeldBy == alice, 1f));
        NoErrors();
    }

    [Fact]
    public void LampMesh_RoundStartTurnsTheModelOnceFromItsAuthoredRotation()
    {
        var h = new Host("");
        // The authored rotation is read straight from the bundle file beside the plug-in's
        // assembly, not from the registered prefab.
        string bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "lightbat.bundle");
        Quaternion authored = AssetBundle.LoadFromFile(bundle).LoadAsset<GameObject>("DischargedLampPrefab").transform.Find("Model").localRotation;
        // The expected result is the authored rotation turned 180 degrees about its local x axis.
        Quaternion corrected = authored * Quaternion.Euler(180f, 0f, 0f);
        Transform model = Items.Registered.Single(i => i.itemName == "Discharged lamp").spawnPrefab.transform.Find("Model");
        // Resetting the registered prefab's model to the authored rotation gives the first round
        // start a known rotation to turn from.
        model.localRotation = authored;
        h.Step();
        SameRotation(corrected, model.localRotation);
        // A second host's round start must leave the model as it is, so the turn happens only
        // once.
        new Host("").Step();
        SameRotation(corrected, model.localRotation);
    }

    private static void SameRotation(Quaternion a, Quaternion b)
    {
        // Rotations are compared by where they send up and forward, within 1e-3. This makes q and
        // -q, which describe the same rotation, count as equal.
        Assert.True((a * Vector3.up - b * Vector3.up).magnitude < 1e-3f && (a * Vector3.forward - b * Vector3.forward).magnitude < 1e-3f,
            $"expected up {a * Vector3.up}, was {b * Vector3.up}");
    }

    [Fact]
    public void ApparatusFlock_FormsOpensTheDoorAndPerches()
    {
        Host h = Apparatus();
        // Half a second in, all three bats are heading for the core.
        h.Run(0.5f);
        Assert.All(Flock, b => Assert.Equal("FlyingToHeldApparatus", State(h, b)));
        Assert.True(Until(h, () => AllPerched(h), 6f));
        // The unlocked door on the bats' way has been opened.
        Assert.True(h.Door("Door1").isDoorOpened);
        Vector3 core = h.Item("App").transform.position;
        // Each bat ends within 1.5 metres of the core.
        Assert.All(Flock, b => Assert.True(Vector3.Distance(h.Bat(b).transform.position, core) < 1.5f, b));
        NoErrors();
    }

    [Fact]
    public void Haul_FlockCarriesTheApparatusToAnAINodeAndSetsItDown()
    {
        Host h = Apparatus();
        GrabbableObject core = h.Item("App");
        Assert.True(Until(h, () => State(h, "Bat1") == "CarryingApparatus", 6f));
        h.Run(1f);
        Assert.True(core.isHeldByEnemy);
        // One second into the haul, the core is held by an enemy and lifted more than 0.3 metres.
        Assert.True(core.transform.position.y > 0.3f);
        Assert.True(Until(h, () => State(h, "Bat1") == "DrainingApparatus", 25f));
        h.Step();
        Vector3 at = core.transform.position;
        // Every node except the origin is at least 20 metres away. Being more than 8 metres from
        // the start and within 3 metres of a node therefore means the core was set down at another
        // node.
        Assert.True(Flat(at, Vector3.zero) > 8f);
        Assert.Contains(h.Manager.insideAINodes, n => Flat(n.transform.position, at) < 3f);
        Assert.True(at.y < 0.3f);
        // All three bats switch to draining together once the core is down.
        Assert.All(Flock, b => Assert.Equal("DrainingApparatus", State(h, b)));
        NoErrors();
    }

    [Fact]
    public void ApparatusDrain_LeavesADepletedCoreWorth30To45()
    {
        Host h = Apparatus();
        var core = (LungProp)h.Item("App");
        Assert.True(Until(h, () => State(h, "Bat1") == "DrainingApparatus", 12f));
        // Starting at 80, the value passes strictly between 45 and 80 while it drains.
        Assert.True(Until(h, () => core.scrapValue is > 45 and < 80, 8f));
        Assert.True(Until(h, () => State(h, "Bat1") != "DrainingApparatus", 14f));
        h.Step();
        Assert.InRange(core.scrapValue, 30, 45);
        // Besides the value, the depleted core has lost power, its lights and its spark particle.
        // It has exactly one state object, and the completion sound played exactly once.
        Assert.False(core.isLungPowered);
        Assert.DoesNotContain(core.GetComponentsInChildren<UnityEngine.Light>(true), l => l.enabled && l.intensity > 0.01f);
        Assert.False(core.sparkParticle.activeSelf);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<DepletedApparatusState>());
        Assert.Single(AudioSource.Played, s => s == "ApparatusDrainComplete");
        NoErrors();
    }

    [Fact]
    public void Pull_PerchedBatsPullTheHolderTowardTheDestinationAndFourLiftHim()
    {
        // The same scene runs with one bat and with four, each on a fresh host.
        foreach (int count in new[] { 1, 4 })
        {
            // The bats line up at x = -6 with z from 0 upward, so with four bats Bat1 is at z = 0
            // and Bat4 at z = 3.
            string bats = string.Concat(Enumerable.Range(1, count).Select(i => $"bat Bat{i} -6 0 {i - 1}\n"));
            // The only node besides the player's spot is 25 metres ahead on z, so a pull toward
            // the destination points along +z.
            var h = new Host("player Alice 0 0 0\napparatus App 0 0 0 value=80 held=Alice\nnode 0 0 0\nnode 0 0 25\n" + bats);
            PlayerControllerB alice = h.Player("Alice");
            Assert.True(Until(h, () => h.Bats.Keys.All(b => State(h, b) == "PerchedOnHeldApparatus"), 5f));
            Vector3 strongest = Vector3.zero;
            // The condition never returns true, so Until just runs two seconds while keeping the
            // largest external force applied to the player.
            Until(h, () =>
            {
                strongest = alice.externalForces.sqrMagnitude > strongest.sqrMagnitude ? alice.externalForces : strongest;
                return false;
            }, 2f);
            // The pull must point mostly along +z, with its sideways part under a tenth of its
            // forward part.
            Assert.True(strongest.z > 0.3f && Mathf.Abs(strongest.x) < 0.1f * strongest.z, $"{count} bats: {strongest}");
            // One bat gives no upward force and leaves the player on the floor. Four give more
            // than 0.1 upward and raise the player above 0.2 metres.
            Assert.True(count < 4 ? strongest.y == 0f && alice.transform.position.y < 0.01f : strongest.y > 0.1f && alice.transform.position.y > 0.2f,
                $"{count} bats: lift {strongest.y}, height {alice.transform.position.y}");
            Assert.Same(alice, h.Item("App").playerHeldBy);
            NoErrors();
        }
    }

    [Fact]
    public void Energized_AfterADrainFliesFasterForTenSeconds()
    {
        var h = new Host("player Alice 0 0 -12\nflashlight Torch 6 0 0 on\n" + Nodes + "bat Bat1 4 0 2\n");
        LightBatAI bat = h.Bat("Bat1");
        Assert.True(Until(h, () => Host.Energized(bat), 8f));
        // This is used as the top speed of an unenergized search, plus a 0.01 margin.
        const float FastestPlainSearch = 2.2f * 1.112f + 0.01f;
        float slowest = float.MaxValue;
        Until(h, () =>
        {
            // Speeds are sampled only while searching, so the slower phases of a drain don't count
            // toward the minimum.
            slowest = State(h, "Bat1") == "SearchingForLight" ? Mathf.Min(slowest, bat.agent.speed) : slowest;
            return false;
        }, 3f);
        Assert.True(slowest > FastestPlainSearch, $"slowest energized search {slowest}");
        // The animator plays at 1.25 while energized and returns to exactly 1 afterwards.
        Assert.Equal(1.25f, bat.creatureAnimator.speed);
        Assert.True(Until(h, () => !Host.Energized(bat), 8f));
        h.Step();
        Assert.True(bat.agent.speed <= FastestPlainSearch);
        Assert.Equal(1f, bat.creatureAnimator.speed);
        NoErrors();
    }

    [Fact]
    public void HitAndFlee_HitBatLosesHpScaresTheHitterAndFlees()
    {
        var h = new Host("player Alice 0 0 0\nlight Ceiling1 8 3 0\n" + Nodes + "bat Bat1 3 0 3\n");
        LightBatAI bat = h.Bat("Bat1");
        Transform alice = h.Player("Alice").transform;
        // One second lets the bat set off before it is hit.
        h.Run(1f);
        Assert.True(h.Apply("hit Bat1 Alice"));
        // A single hit leaves 2 HP, puts the bat into Fleeing and sets the hitter's fear to 0.7,
        // compared to two decimals.
        Assert.Equal(2, bat.enemyHP);
        Assert.Equal("Fleeing", State(h, "Bat1"));
        Assert.Equal(0.7f, h.Player("Alice").fearLevel, 2);
        Assert.Contains("LightBatHit", AudioSource.Played);
        float near = Flat(bat.transform.position, alice.position);
        h.Run(1f);
        // After a second of fleeing, the bat is more than 2 metres further from the hitter.
        Assert.True(Flat(bat.transform.position, alice.position) > near + 2f);
        Assert.True(Until(h, () => State(h, "Bat1") == "SearchingForLight", 10f));
        Assert.False(bat.isEnemyDead);
        NoErrors();
    }

    [Fact]
    public void DeathAndFall_KilledBatStopsDrainingAndFallsToTheFloor()
    {
        var h = new Host("player Alice 0 0 0\nlight Ceiling1 8 3 0\n" + Nodes + "bat Bat1 3 0 -3\n");
        LightBatAI bat = h.Bat("Bat1");
        UnityEngine.Light light = Bulb(h.Light("Ceiling1"));
        Assert.True(Until(h, () => State(h, "Bat1") == "Draining", 6f));
        h.Run(1f);
        float perched = bat.transform.position.y;
        // With the extra argument 3, the hit kills the bat outright.
        Assert.True(h.Apply("hit Bat1 Alice 3"));
        Assert.True(bat.isEnemyDead);
        // The light's level at the moment of death is kept, to show below that draining stopped.
        float level = light.intensity;
        h.Run(2f);
        float landed = bat.transform.position.y;
        // The body must end below 1 metre and at least a metre below its perch. One more second
        // without change shows it has come to rest.
        Assert.True(landed < Mathf.Min(1f, perched - 1f), $"perched {perched}, landed {landed}");
        h.Run(1f);
        Assert.Equal(landed, bat.transform.position.y, 2);
        Assert.Equal(level, light.intensity, 3);
        NoErrors();
    }

    [Fact]
    public void OutsideExposure_KillsABatOutsideAndARaiderWhoseHolderWalksOut()
    {
        // Sunny is flagged outside. Raider starts inside, near the player holding the lit torch.
        var h = new Host("player Bob -30 0 0\nflashlight Torch -30 0 0 on held=Bob\n" + Nodes + "bat Raider -26 0 3\nbat Sunny 40 0 40 outside\n");
        h.Step();
        // A single step is enough to kill a bat placed outside.
        Assert.True(h.Bat("Sunny").isEnemyDead);
        Assert.True(Until(h, () => State(h, "Raider") == "AttachedToFlashlight", 5f));
        Assert.False(h.Bat("Raider").isEnemyDead);
        // After the holder exits, the next step kills the raider attached to the torch.
        Assert.True(h.Apply("exit Bob"));
        h.Step();
        Assert.True(h.Bat("Raider").isEnemyDead);
        // Dropping then succeeds, so the inventory lock no longer holds once the bat is dead.
        Assert.True(h.Apply("drop Bob"));
        NoErrors();
    }
}
