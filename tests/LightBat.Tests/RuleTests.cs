/*
 * Checks the rules behind the plug-in's jobs, often by asserting that something does not happen:
 * Until returning false means the condition never held in the window. Each rule gets a small scene
 * of its own: ignored targets, a locked door, raid range, a pocketed flashlight and the apparatus
 * value bounds. The registries' refusal of incomplete bundles is tested with throwaway bundle
 * files, and the static properties it clears are restored afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using LethalLib.Modules;
using UnityEngine;
using Xunit;
using static LightBat.Tests.Sim;

namespace LightBat.Tests;

// The rules the jobs rest on.
public class RuleTests
{
    [Theory]
    [InlineData("on charge=0.005")] // lit, battery all but empty
    [InlineData("charge=1")] // full, switched off
    public void DroppedFlashlight_EmptyOrSwitchedOff_IsNoTarget(string flags)
    {
        // A lit flashlight at 0.005 charge and a full one that is switched off must both be
        // ignored.
        var h = new Host($"player Alice 0 0 -12\nflashlight Torch 6 0 0 {flags}\n" + Nodes + "bat Bat1 4 0 2\n");
        float charge = h.Item("Torch").insertedBattery.charge;
        // For three seconds the bat never leaves searching, and the charge stays exactly as it
        // started.
        Assert.False(Until(h, () => State(h, "Bat1") != "SearchingForLight", 3f));
        Assert.Equal(charge, h.Item("Torch").insertedBattery.charge);
        NoErrors();
    }

    [Fact]
    public void DischargedLamp_EvenRelit_IsNotDrainedAgain()
    {
        var h = new Host("player Alice 0 0 -12\nlamp Lamp1 -6 0 0 value=100\n" + Nodes + "bat Bat1 -4 0 2\n");
        GrabbableObject lamp = h.Item("Lamp1");
        Assert.True(Until(h, () => lamp.itemProperties.itemName == "Discharged lamp", 20f));
        Assert.True(Until(h, () => State(h, "Bat1") == "SearchingForLight", 1f));
        // Every light on the discharged lamp is forced back on at full intensity. The bat must
        // still ignore it, and the value stays at 40.
        foreach (UnityEngine.Light light in lamp.GetComponentsInChildren<UnityEngine.Light>(true))
        {
            light.enabled = true;
            light.intensity = 1f;
        }
        Assert.False(Until(h, () => State(h, "Bat1") != "SearchingForLight", 5f));
        Assert.Equal(40, lamp.scrapValue);
        NoErrors();
    }

    [Fact]
    public void ApparatusFlock_LockedDoorStaysShut()
    {
        Host h = JobTests.Apparatus(door: "locked");
        Assert.True(Until(h, () => JobTests.AllPerched(h), 8f));
        DoorLock door = h.Door("Door1");
        // Both the door's flag and its trigger's bool must stay false, so opening by either path
        // fails the test.
        Assert.False(door.isDoorOpened || door.GetComponent<AnimatedObjectTrigger>().boolValue);
        Assert.True(door.isLocked);
        NoErrors();
    }

    [Theory]
    [InlineData(20, true)]
    [InlineData(24, false)]
    public void Raid_NeedsTheHolderWithin22Metres(int distance, bool raids)
    {
        // The bat and the second node sit at the given distance along z from the player, so 20 and
        // 24 fall either side of 22.
        var h = new Host($"player Alice 0 0 0\nflashlight Torch 0 0 0 on held=Alice\nnode 0 0 0\nnode 0 0 {distance}\nbat Bat1 0 0 {distance}\n");
        h.Run(0.6f);
        Assert.Equal(raids ? "FlyingToRaidFlashlight" : "SearchingForLight", State(h, "Bat1"));
        NoErrors();
    }

    [Fact]
    public void Raid_DeploysAStoredLitFlashlightIntoHandFirst()
    {
        // The lit torch is pocketed while the player holds an apparatus worth 0.
        var h = new Host("player Alice 0 0 0\nflashlight Torch 0 0 0 on held=Alice pocketed\napparatus App 0 0 0 value=0 held=Alice\n" +
            Nodes + "bat Bat1 6 0 6\n");
        GrabbableObject torch = h.Item("Torch");
        Assert.True(Until(h, () => State(h, "Bat1") == "AttachedToFlashlight", 6f));
        // The torch is brought into hand and out of the pocket, and the apparatus is no longer
        // held by the player.
        Assert.Same(torch, h.Player("Alice").currentlyHeldObjectServer);
        Assert.False(torch.isPocketed);
        Assert.Null(h.Item("App").playerHeldBy);
        NoErrors();
    }

    [Fact]
    public void ApparatusDrain_ValueEndsWithin30To45AndNeverAboveItsStart()
    {
        // A core starting at 35 is already inside the range, so the drain must not raise it and
        // must end between 30 and 35.
        Host h = JobTests.Apparatus(35);
        var core = (LungProp)h.Item("App");
        int highest = core.scrapValue;
        // Until stops once the core loses power, and highest keeps the peak value seen along the
        // way.
        Assert.True(Until(h, () =>
        {
            highest = Math.Max(highest, core.scrapValue);
            return !core.isLungPowered;
        }, 30f));
        Assert.Equal(35, highest);
        Assert.InRange(core.scrapValue, 30, 35);
        NoErrors();
    }

    [Fact]
    public void Registries_RefuseABundleWithoutTheirPrefabs()
    {
        new Host("");
        Type lamp = typeof(Plugin).Assembly.GetType("LightBat.DischargedLampRegistry");
        Type core = typeof(Plugin).Assembly.GetType("LightBat.DepletedApparatusRegistry");
        const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic;
        // Register returns true once registered: the registered assets are set aside and put back after.
        PropertyInfo[] registered = { lamp.GetProperty("Item", Static), lamp.GetProperty("StatePrefab", Static), core.GetProperty("StatePrefab", Static) };
        // The three static properties are shared by the rest of the run, so their values are saved
        // here and restored in the finally block.
        object[] saved = registered.Select(p => p.GetValue(null)).ToArray();
        // Counts taken beforehand show that no failed Register added a network prefab or an item.
        int prefabs = NetworkPrefabs.Registered.Count, items = Items.Registered.Count;
        // Each constant is one asset in the text written to the temporary bundle file. The Item's
        // spawnPrefab refers to the Prop asset by name.
        const string Item = "asset Item DischargedLamp\n  spawnPrefab = @Prop\n";
        const string Prop = "asset GameObject Prop\n  component Unity.Netcode.NetworkObject\n  component PhysicsProp\n";
        const string State = "asset GameObject DischargedLampState\n  component Unity.Netcode.NetworkObject\n  component LightBat.DischargedLampState\n";
        try
        {
            // With all three properties cleared, each call below must fail on the piece its bundle
            // lacks.
            Array.ForEach(registered, p => p.SetValue(null, null));
            Assert.False(Register(lamp, Item + Prop));
            Assert.False(Register(lamp, State + Prop));
            // Here the Prop has a NetworkObject but no PhysicsProp.
            Assert.False(Register(lamp, Item + State + "asset GameObject Prop\n  component Unity.Netcode.NetworkObject\n"));
            // The depleted-apparatus registry gets only the lamp's assets, with no
            // DepletedApparatusState prefab.
            Assert.False(Register(core, Item + Prop + State));
            Assert.All(registered, p => Assert.Null(p.GetValue(null)));
            Assert.Equal(prefabs, NetworkPrefabs.Registered.Count);
            Assert.Equal(items, Items.Registered.Count);
        }
        finally
        {
            for (int i = 0; i < registered.Length; i++)
            {
                registered[i].SetValue(null, saved[i]);
            }
        }
    }

    private static bool Register(Type registry, string bundleText)
    {
        // Writes the bundle text to a temporary file, loads it and calls the registry's non-public
        // static Register. The file is deleted even when Register throws.
        string path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, bundleText);
            return (bool)registry.GetMethod("Register", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { AssetBundle.LoadFromFile(path) });
        }
        finally
        {
            File.Delete(path);
        }
    }
}
