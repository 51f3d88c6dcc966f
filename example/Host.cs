/*
 * Drives a scripted run of the LightBat plug-in against the game's scene objects. The constructor
 * resets shared state, starts a network host, loads the plug-in once per process and creates the
 * round singletons, then parses the scenario text. Load builds the level's objects and queues
 * timed events sorted by time. It then applies deferred held items, sizes a floor from every
 * position seen, hands AI nodes and players to the managers and spawns bats through RoundManager.
 * Run and Step advance frames, applying due events before each frame and calling Track afterwards
 * to log what changed. Every line, including redirected console output, is stamped and collected
 * in Output through Add.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using GameNetcodeStuff;
using LethalLib.Modules;
using LightBat;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace Example;

// The host's part: loads the plug-in once per process as BepInEx would, builds a level from a scenario,
// spawns the bats through RoundManager, runs frames, applies timed events and reports what happened.
public sealed class Host
{
    /// <summary>
    /// Passed to UnityEngine.Random.InitState in the constructor, so every Host starts from the
    /// same random sequence.
    /// </summary>
    public const int Seed = 1234;
    // Layers as the game names them: level geometry is "Room"; the masks below include it.
    public const int RoomLayer = 8;
    /// <summary>
    /// Given to each player object in AddPlayer.
    /// </summary>
    public const int PlayerLayer = 3;
    /// <summary>
    /// Given to every item object in ItemObject.
    /// </summary>
    public const int PropsLayer = 6;
    /// <summary>
    /// Bit 0, the Room bit 8 and bit 11, that is 1 + 256 + 2048 = 2305; the constructor assigns it
    /// to Round.collidersAndRoomMaskAndDefault.
    /// </summary>
    public const int LevelMask = 1 | (1 << RoomLayer) | (1 << 11);
    /// <summary>
    /// Distance the floor reaches beyond every positioned object, and also the least half-width of
    /// the floor around the origin.
    /// </summary>
    private const float FloorMargin = 20f;
    /// <summary>
    /// Seconds added after the last event when the scenario has no usable "run" line.
    /// </summary>
    private const float DefaultTail = 5f;

    /// <summary>
    /// Fetched by reflection because the nested enum is non-public; StateName uses it to turn a
    /// behaviour state index into a name.
    /// </summary>
    private static readonly Type StateType = typeof(LightBatAI).GetNestedType("State", BindingFlags.NonPublic);
    /// <summary>
    /// The private NetworkVariable read by Energized; fetched once and shared by all hosts.
    /// </summary>
    private static readonly FieldInfo EnergizedField =
        typeof(LightBatAI).GetField("syncedEnergized", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Static, so it survives across Host instances and the plug-in component is added only by the
    /// first Host in the process.
    /// </summary>
    private static bool pluginLoaded;
    /// <summary>
    /// Created once and reused; each new Host sets itself as its target, so console lines always go
    /// to the most recent host.
    /// </summary>
    private static LogCapture capture;

    /// <summary>
    /// Every stamped line in the order it was produced: log lines, event results, tracked changes
    /// and report lines.
    /// </summary>
    public readonly List<string> Output = new();
    public readonly Dictionary<string, PlayerControllerB> Players = new();
    public readonly Dictionary<string, GrabbableObject> Items = new();
    /// <summary>
    /// Keyed like Items; holds the scenario kind word ("flashlight", "lamp", "apparatus") that
    /// Report prints.
    /// </summary>
    public readonly Dictionary<string, string> ItemKinds = new();
    /// <summary>
    /// Entries are set to null while parsing and replaced by the spawned AI in Load; an entry stays
    /// null when no LightBat enemy is registered.
    /// </summary>
    public readonly Dictionary<string, LightBatAI> Bats = new();
    public readonly Dictionary<string, Animator> Lights = new();
    public readonly Dictionary<string, DoorLock> Doors = new();
    public NetworkManager Network { get; }
    public StartOfRound Round { get; }
    public RoundManager Manager { get; }
    public float RunSeconds { get; private set; }

    private readonly TextWriter echo;
    /// <summary>
    /// Each entry holds the event time, the event words and the 1-based source line; the list is
    /// sorted by time after loading, and nextEvent indexes the first one not yet applied.
    /// </summary>
    private readonly List<(float at, string[] words, int line)> events = new();
    /// <summary>
    /// Positions of every built object, used by Load to size the floor.
    /// </summary>
    private readonly List<Vector3> extent = new();
    private readonly List<GameObject> insideNodes = new();
    private readonly List<GameObject> outsideNodes = new();
    /// <summary>
    /// Held items are applied only after every line is parsed, because a player may be declared
    /// after the item naming him.
    /// </summary>
    private readonly List<(int line, GrabbableObject item, string holder, bool pocketed)> holds = new();
    /// <summary>
    /// Bats are spawned only after AI nodes, lights and players have been handed to the managers.
    /// </summary>
    private readonly List<(string name, Vector3 at)> batSpawns = new();
    /// <summary>
    /// The last observed state, death and energized flag per bat; Track compares against it to log
    /// only changes.
    /// </summary>
    private readonly Dictionary<LightBatAI, (string state, bool dead, bool energized)> batSeen = new();
    /// <summary>
    /// Player to the item whose pickup animation started, kept until Track sees the animation end.
    /// </summary>
    private readonly Dictionary<PlayerControllerB, GrabbableObject> grabbing = new();
    /// <summary>
    /// Stamp of the last external-force line per player; presence of an entry means a pull is in
    /// progress.
    /// </summary>
    private readonly Dictionary<PlayerControllerB, float> pulledSince = new();
    /// <summary>
    /// Doors whose opening has already been logged, so each door is reported open once.
    /// </summary>
    private readonly HashSet<DoorLock> doorsSeenOpen = new();
    private int nextEvent;
    /// <summary>
    /// Time printed in front of each output line; set at the start of Step and Report, so all lines
    /// from one step share the pre-frame time.
    /// </summary>
    private float stamp;

    /// <summary>
    /// The order matters: the console is redirected before the plug-in loads so its log is
    /// captured, the previous NetworkManager and StandIn are reset before the new ones exist, the
    /// host is started before Spawned calls Spawn, and Load runs last because it needs Round,
    /// Manager and GameNetworkManager.
    /// </summary>
    public Host(string scenarioText, TextWriter echo = null)
    {
        this.echo = echo;
        // Keeping the first LogCapture keeps its original writer as the real console; building
        // another later would wrap the existing capture, since Console.Out would already be it.
        capture ??= new LogCapture(Console.Out);
        Console.SetOut(capture);
        capture.Host = this;

        NetworkManager.Singleton?.Shutdown();
        StandIn.Reset();
        UnityEngine.Random.InitState(Seed);
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Network.StartHost();
        if (!pluginLoaded)
        {
            pluginLoaded = true;
            // Later hosts rely on whatever the plug-in registered the first time, such as the
            // LightBat entry Load looks up.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        Round = Spawned<StartOfRound>("StartOfRound");
        Round.collidersAndRoomMaskAndDefault = LevelMask;
        Manager = Spawned<RoundManager>("RoundManager");
        Spawned<HUDManager>("HUDManager");
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        Load(scenarioText);
    }

    public static Host FromFile(string path, TextWriter echo = null) => new(File.ReadAllText(path), echo);

    public float Time => UnityEngine.Time.time;

    public PlayerControllerB Player(string name) => Players[name];

    public GrabbableObject Item(string name) => Items[name];

    public LightBatAI Bat(string name) => Bats[name];

    public Animator Light(string name) => Lights[name];

    public DoorLock Door(string name) => Doors[name];

    /// <summary>
    /// Enum.GetName returns null for an index with no named member, and then the raw number is
    /// printed instead.
    /// </summary>
    public static string StateName(LightBatAI bat) => Enum.GetName(StateType, bat.currentBehaviourStateIndex) ?? bat.currentBehaviourStateIndex.ToString();

    public static bool Energized(LightBatAI bat) => ((NetworkVariable<bool>)EnergizedField.GetValue(bat)).Value;

    // Runs the scenario's timed events up to its "run" length.
    public void RunScenario() => Run(RunSeconds - Time);

    /// <summary>
    /// Advances whole frames until the given number of seconds has passed; a zero or negative value
    /// runs no frame.
    /// </summary>
    public void Run(float seconds)
    {
        // Half a frame is subtracted so rounding drift cannot add a frame: with DeltaTime 0.02,
        // Run(1) from time 0 gives end 0.99, and the loop stops after 50 frames even if time lands
        // at 0.99999.
        float end = Time + seconds - StandIn.DeltaTime * 0.5f;
        while (Time < end)
        {
            Step();
        }
    }

    // One frame: due events first, then the frame, then what changed.
    public void Step()
    {
        // Set before events are applied, so event lines and the lines Track writes after the frame
        // carry the same time.
        stamp = Time;
        // The 1e-4 tolerance lets an event at 1.0 fire on the frame whose time has drifted to
        // 0.99995; events with equal times run in file order.
        while (nextEvent < events.Count && events[nextEvent].at <= Time + 1e-4f)
        {
            Apply(events[nextEvent++].words);
        }
        StandIn.RunFrame();
        Track();
    }

    // Applies one event ("grab Alice Light1", …) now; returns whether the game let it happen.
    public bool Apply(string eventText)
    {
        // Checks the shape with CheckEvent, which throws FormatException on a bad event, but not
        // the names; an unknown name comes back as refused from the private Apply.
        string[] w = Words(eventText);
        CheckEvent(w);
        return Apply(w);
    }

    public List<string> Report()
    {
        // Report lines are stamped with the current time and also appended to Output.
        stamp = Time;
        var lines = new List<string>();
        foreach ((string name, GrabbableObject item) in Items)
        {
            // A destroyed Unity object compares equal to null, so an item removed during the run
            // is reported as destroyed.
            if (item == null)
            {
                lines.Add($"item {name}: destroyed");
                continue;
            }
            // Items without a battery, such as lamps and the apparatus, show "-".
            string charge = item.insertedBattery == null ? "-" : F(item.insertedBattery.charge);
            ScanNodeProperties scan = item.GetComponentInChildren<ScanNodeProperties>(true);
            lines.Add($"item {name}: kind={ItemKinds[name]} itemName={item.itemProperties?.itemName} " +
                $"charge={charge} on={ItemIsOn(item)} scrapValue={item.scrapValue} " +
                $"scan=\"{(scan == null ? "-" : scan.headerText + " / " + scan.subText)}\" heldBy={(item.playerHeldBy == null ? "-" : item.playerHeldBy.name)} " +
                $"position={V(item.transform.position)}");
        }
        foreach ((string name, LightBatAI bat) in Bats)
        {
            // Null covers both a bat that never spawned and one destroyed during the run.
            lines.Add(bat == null ? $"bat {name}: destroyed" : $"bat {name}: state={StateName(bat)} position={V(bat.transform.position)} " +
                $"dead={bat.isEnemyDead} energized={Energized(bat)}");
        }
        foreach ((string name, PlayerControllerB player) in Players)
        {
            GrabbableObject held = player.currentlyHeldObjectServer;
            lines.Add($"player {name}: fear={F(player.fearLevel)} held={(held == null ? "-" : held.name)} slot={player.currentItemSlot} " +
                $"position={V(player.transform.position)}");
        }
        foreach ((string name, Animator animator) in Lights)
        {
            UnityEngine.Light light = animator.GetComponentInChildren<UnityEngine.Light>(true);
            // Prints both a rounded and a G3 form, so a small intensity such as 0.0004 shows as 0
            // and (0.0004).
            lines.Add($"light {name}: intensity={light.intensity.ToString("0.###", CultureInfo.InvariantCulture)} " +
                $"({light.intensity.ToString("G3", CultureInfo.InvariantCulture)}) enabled={light.enabled} on={animator.GetBool("on")}");
        }
        foreach ((string name, DoorLock door) in Doors)
        {
            lines.Add($"door {name}: locked={door.isLocked} open={door.isDoorOpened}");
        }
        // Groups the recorded plays so repeated entries print once with a count, in order of first
        // appearance.
        lines.Add("sounds: " + string.Join(", ", AudioSource.Played.GroupBy(s => s).Select(g => $"{g.Key} x{g.Count()}")));
        foreach (string line in lines)
        {
            Add(line);
        }
        return lines;
    }

    // ---------------------------------------------------------------- scenario

    private void Load(string text)
    {
        // Carriage returns are removed so CRLF text parses the same; line numbers reported to the
        // user are 1-based.
        string[] lines = text.Replace("\r", "").Split('\n');
        float lastEvent = 0f;
        RunSeconds = -1f;
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            // Everything from '#' to the end of the line is ignored.
            int hash = line.IndexOf('#');
            string[] w = Words(hash >= 0 ? line.Substring(0, hash) : line);
            if (w.Length == 0)
            {
                continue;
            }
            try
            {
                // An "at" line is a time followed by event words; its shape is checked now, but
                // its names only after all lines, since objects may be declared later.
                if (w[0] == "at")
                {
                    float at = Num(w, 1);
                    string[] ev = w.Skip(2).ToArray();
                    CheckEvent(ev);
                    events.Add((at, ev, i + 1));
                    lastEvent = Mathf.Max(lastEvent, at);
                }
                else if (w[0] == "run" && w.Length == 2)
                {
                    // Only a two-word "run" line sets the length; any other "run" line falls
                    // through to Build.
                    RunSeconds = Num(w, 1);
                }
                else
                {
                    Build(w, i + 1);
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is KeyNotFoundException || e is IndexOutOfRangeException)
            {
                // A one-word line that indexes a missing value raises IndexOutOfRangeException,
                // reported as "too few values"; the line is skipped and parsing continues.
                Add($"line {i + 1}: skipped \"{line.Trim()}\": {(e is IndexOutOfRangeException ? "too few values" : e.Message)}");
            }
        }
        // ToList copies the matches first, since events cannot be changed while it is being
        // enumerated.
        foreach (var bad in events.Where(e => !NamesKnown(e.words)).ToList())
        {
            Add($"line {bad.line}: skipped \"at {bad.at} {string.Join(" ", bad.words)}\": unknown name");
            events.Remove(bad);
        }
        // OrderBy is stable, so events with equal times keep their file order.
        var ordered = events.OrderBy(e => e.at).ToList();
        events.Clear();
        events.AddRange(ordered);
        // A negative value, the unset marker, falls back to the last event time plus DefaultTail,
        // e.g. a last event at 12 gives 17.
        if (RunSeconds < 0f)
        {
            RunSeconds = lastEvent + DefaultTail;
        }

        foreach ((int line, GrabbableObject item, string holder, bool pocketed) in holds)
        {
            // A missing player or a refused Hold is reported and the item stays where it was
            // built.
            if (!Players.TryGetValue(holder, out PlayerControllerB player) || !Hold(player, item, pocketed))
            {
                Add($"line {line}: {item.name} cannot be held by {holder}");
            }
        }
        // The floor starts 40 by 40 around the origin and grows so every object keeps the margin:
        // a wall at x = 50 pushes max.x to 70.
        Vector3 min = new(-FloorMargin, 0f, -FloorMargin), max = new(FloorMargin, 0f, FloorMargin);
        foreach (Vector3 p in extent)
        {
            min = new Vector3(Mathf.Min(min.x, p.x - FloorMargin), 0f, Mathf.Min(min.z, p.z - FloorMargin));
            max = new Vector3(Mathf.Max(max.x, p.x + FloorMargin), 0f, Mathf.Max(max.z, p.z + FloorMargin));
        }
        NavMesh.StandInFloor(0f, min, max);
        // The box is one unit thick and centred half a unit down, so its top surface lies at y =
        // 0.
        Box("Floor", (min + max) * 0.5f + Vector3.down * 0.5f, new Vector3(max.x - min.x, 1f, max.z - min.z));

        // Nodes and lights are handed over before bats spawn; RefreshLightsList runs only here,
        // after every ceiling light exists.
        Manager.insideAINodes = insideNodes.ToArray();
        Manager.outsideAINodes = outsideNodes.ToArray();
        Manager.RefreshLightsList();
        Round.allPlayerScripts = Players.Values.ToArray();
        // The first player declared becomes the local player, or null when there is none.
        GameNetworkManager.Instance.localPlayerController = Players.Values.FirstOrDefault();

        // FindIndex gives -1 when the plug-in registered no enemy with that name, and then each
        // bat is reported instead of spawned.
        int batIndex = Enemies.Registered.FindIndex(e => e.enemy.enemyName == "LightBat");
        foreach ((string name, Vector3 at) in batSpawns)
        {
            if (batIndex < 0)
            {
                Add($"bat {name}: no LightBat enemy is registered");
                continue;
            }
            Manager.SpawnEnemyGameObject(at, 0f, batIndex, Enemies.Registered[batIndex].enemy).TryGet(out NetworkObject net);
            // Renamed to the scenario name so log lines and lookups match.
            net.gameObject.name = name;
            Bats[name] = net.GetComponent<LightBatAI>();
        }
        // Records each bat's starting state so later frames log only changes.
        Track();
    }

    private void Build(string[] w, int lineNumber)
    {
        // Formats: "node x y z [outside]", "wall cx cy cz sx sy sz" and "kind name x y z flags",
        // where flags are bare words or key=value.
        string kind = w[0];
        if (kind == "node")
        {
            Vector3 at = Vec(w, 1);
            // A node's flags start after its three coordinates.
            Known(w.Skip(4).ToHashSet(), "outside");
            var node = new GameObject("AINode") { tag = "AINode" };
            node.transform.position = at;
            (w.Contains("outside") ? outsideNodes : insideNodes).Add(node);
            extent.Add(at);
            return;
        }
        if (kind == "wall")
        {
            Known(w.Skip(7).ToHashSet());
            Box("Wall", Vec(w, 1), Vec(w, 4));
            extent.Add(Vec(w, 1));
            return;
        }
        string name = w[1];
        Vector3 p = Vec(w, 2);
        // Flags follow the kind, name and three coordinates.
        HashSet<string> flags = w.Skip(5).ToHashSet();
        extent.Add(p);
        switch (kind)
        {
            case "player":
                Known(flags, "outside");
                AddPlayer(name, p, flags.Contains("outside"));
                break;
            case "flashlight":
                Known(flags, "charge", "on", "held", "pocketed");
                // Charge defaults to 1; a bad value makes float.Parse throw FormatException, which
                // Load reports.
                AddItem(name, "flashlight", AddFlashlight(name, p, Opt(flags, "charge", 1f), flags.Contains("on")), flags, lineNumber);
                break;
            case "lamp":
                Known(flags, "value", "held");
                // The cast truncates, so value=99.9 gives 99.
                AddItem(name, "lamp", AddLamp(name, p, (int)Opt(flags, "value", 100f)), flags, lineNumber);
                break;
            case "apparatus":
                Known(flags, "value", "docked", "held");
                AddItem(name, "apparatus", AddApparatus(name, p, (int)Opt(flags, "value", 80f), flags.Contains("docked")), flags, lineNumber);
                break;
            case "light":
                Known(flags);
                AddCeilingLight(name, p);
                break;
            case "door":
                Known(flags, "locked");
                AddDoor(name, p, flags.Contains("locked"));
                break;
            case "bat":
                Known(flags, "outside");
                // An outside bat also gets an outside AI node at its own position.
                if (flags.Contains("outside"))
                {
                    // Outside spawns sit at the outdoor AI nodes.
                    var node = new GameObject("OutsideAINode") { tag = "OutsideAINode" };
                    node.transform.position = p;
                    outsideNodes.Add(node);
                }
                batSpawns.Add((name, p));
                // A placeholder, so NamesKnown accepts events naming this bat before it spawns.
                Bats[name] = null;
                break;
            default:
                throw new FormatException($"unknown kind '{kind}'");
        }
    }

    private void AddItem(string name, string kind, GrabbableObject item, HashSet<string> flags, int lineNumber)
    {
        Items[name] = item;
        ItemKinds[name] = kind;
        // Only the first held= flag counts; the name after "held=" is resolved later in Load.
        string holder = flags.FirstOrDefault(f => f.StartsWith("held="))?.Substring(5);
        if (holder != null)
        {
            holds.Add((lineNumber, item, holder, flags.Contains("pocketed")));
        }
    }

    // ---------------------------------------------------------------- the level's objects

    private static T Spawned<T>(string name) where T : Component
    {
        // The NetworkObject is added before the component and spawned after it, so the component
        // exists at spawn; the network host must already be running.
        var go = new GameObject(name);
        NetworkObject net = go.AddComponent<NetworkObject>();
        T component = go.AddComponent<T>();
        net.Spawn();
        return component;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    private static GameObject Box(string name, Vector3 center, Vector3 size)
    {
        // Put on RoomLayer so the box falls inside LevelMask.
        var go = new GameObject(name) { layer = RoomLayer };
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    private static UnityEngine.Light AddLight(GameObject parent, string name, Vector3 local, float range, float intensity, bool enabled)
    {
        UnityEngine.Light light = Child(parent, name, local).AddComponent<UnityEngine.Light>();
        light.range = range;
        light.intensity = intensity;
        light.enabled = enabled;
        return light;
    }

    private static Item NewItem(string itemName, bool requiresBattery, bool isScrap, bool twoHanded)
    {
        // A fresh Item per object, so changing one object's properties never affects another.
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = itemName;
        item.itemName = itemName;
        item.requiresBattery = requiresBattery;
        item.isScrap = isScrap;
        item.twoHanded = twoHanded;
        return item;
    }

    private void AddPlayer(string name, Vector3 at, bool outside)
    {
        // Players.Count before the new entry gives client ids 0, 1, 2 in declaration order.
        var go = new GameObject(name) { layer = PlayerLayer };
        go.transform.position = at;
        NetworkObject net = go.AddComponent<NetworkObject>();
        PlayerControllerB player = go.AddComponent<PlayerControllerB>();
        CharacterController controller = go.AddComponent<CharacterController>();
        // The capsule centre is raised one unit so its base sits at the player's position.
        controller.center = new Vector3(0f, 1f, 0f);
        controller.radius = 0.4f;
        GameObject camera = Child(go, "gameplayCamera", new Vector3(0f, 1.6f, 0f));
        player.gameplayCamera = camera.AddComponent<Camera>();
        player.localItemHolder = Child(camera, "localItemHolder", new Vector3(0.2f, -0.3f, 0.45f)).transform;
        player.serverItemHolder = Child(go, "serverItemHolder", new Vector3(0.2f, 1.3f, 0.45f)).transform;
        player.helmetLight = AddLight(camera, "helmetLight", Vector3.zero, 15f, 1f, false);
        player.helmetLight.type = LightType.Spot;
        player.thisController = controller;
        player.playerClientId = (ulong)Players.Count;
        player.actualClientId = (ulong)Players.Count;
        player.isPlayerControlled = true;
        player.isInsideFactory = !outside;
        net.Spawn();
        Players[name] = player;
    }

    private static GameObject ItemObject(string name, Vector3 at, Vector3 size)
    {
        // The collider is centred half its height up, so the object rests with its bottom at the
        // given position; the renderer bounds match the collider.
        var go = new GameObject(name) { layer = PropsLayer };
        go.transform.position = at;
        go.AddComponent<NetworkObject>();
        BoxCollider collider = go.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, size.y * 0.5f, 0f);
        collider.size = size;
        go.AddComponent<MeshRenderer>().localBounds = new Bounds(collider.center, size);
        return go;
    }

    private static T Finish<T>(T item, string scanHeader) where T : GrabbableObject
    {
        // Gathered before the scan node is added, so the scan trigger is not among the prop
        // colliders.
        item.propColliders = item.GetComponentsInChildren<Collider>(true);
        item.mainObjectRenderer = item.GetComponent<MeshRenderer>();
        if (scanHeader != null)
        {
            GameObject scan = Child(item.gameObject, "ScanNode", new Vector3(0f, 0.3f, 0f));
            scan.AddComponent<BoxCollider>().isTrigger = true;
            scan.AddComponent<ScanNodeProperties>().headerText = scanHeader;
            // Re-applies the value set earlier, now that the scan node is a child.
            item.SetScrapValue(item.scrapValue);
        }
        // Spawned last, after every field and child is in place.
        item.GetComponent<NetworkObject>().Spawn();
        return item;
    }

    private static GrabbableObject AddFlashlight(string name, Vector3 at, float charge, bool on)
    {
        GameObject go = ItemObject(name, at, new Vector3(0.1f, 0.1f, 0.3f));
        FlashlightItem flashlight = go.AddComponent<FlashlightItem>();
        flashlight.itemProperties = NewItem("Flashlight", true, false, false);
        // The first argument is true when the charge is zero or below.
        flashlight.insertedBattery = new Battery(charge <= 0f, charge);
        flashlight.flashlightBulb = AddLight(go, "flashlightBulb", new Vector3(0f, 0.05f, 0.15f), 12f, 2f, on);
        flashlight.flashlightBulb.type = LightType.Spot;
        flashlight.flashlightAudio = go.AddComponent<AudioSource>();
        flashlight.outOfBatteriesClip = new AudioClip { name = "FlashlightOutOfBatteries", length = 0.5f };
        // Matches the bulb's enabled state set above.
        flashlight.isBeingUsed = on;
        return Finish(flashlight, null);
    }

    private static GrabbableObject AddLamp(string name, Vector3 at, int value)
    {
        GameObject go = ItemObject(name, at, new Vector3(0.3f, 0.8f, 0.3f));
        PhysicsProp lamp = go.AddComponent<PhysicsProp>();
        lamp.itemProperties = NewItem("Fancy lamp", false, true, false);
        lamp.scrapValue = value;
        AddLight(go, "LampLight", new Vector3(0f, 0.65f, 0f), 6f, 1f, true);
        return Finish(lamp, "Fancy lamp");
    }

    private static GrabbableObject AddApparatus(string name, Vector3 at, int value, bool docked)
    {
        GameObject go = ItemObject(name, at, new Vector3(0.4f, 0.6f, 0.4f));
        LungProp apparatus = go.AddComponent<LungProp>();
        apparatus.itemProperties = NewItem("Apparatus", false, true, true);
        apparatus.scrapValue = value;
        apparatus.isLungDocked = docked;
        go.AddComponent<AudioSource>();
        AddLight(go, "ApparatusLight", new Vector3(0f, 0.3f, 0f), 4f, 1f, true);
        apparatus.sparkParticle = Child(go, "SparkParticle", new Vector3(0f, 0.5f, 0f));
        apparatus.sparkParticle.AddComponent<ParticleSystem>().Play();
        return Finish(apparatus, "Apparatus");
    }

    private void AddCeilingLight(string name, Vector3 at)
    {
        // Tagged so RefreshLightsList in Load finds it.
        var go = new GameObject(name) { tag = "PoweredLight" };
        go.transform.position = at;
        Animator animator = go.AddComponent<Animator>();
        animator.parameterNames = new[] { "on" };
        animator.stateNames = new[] { "Off", "On:on" };
        // Starts on, matching the enabled light beneath it.
        animator.SetBool("on", true);
        AddLight(go, "Light", new Vector3(0f, -0.1f, 0f), 10f, 1f, true);
        Lights[name] = animator;
    }

    private void AddDoor(string name, Vector3 at, bool locked)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        NetworkObject net = go.AddComponent<NetworkObject>();
        go.AddComponent<DoorLock>().isLocked = locked;
        go.AddComponent<AnimatedObjectTrigger>();
        BoxCollider collider = go.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, 1.1f, 0f);
        collider.size = new Vector3(1.4f, 2.2f, 0.15f);
        collider.isTrigger = true;
        net.Spawn();
        Doors[name] = go.GetComponent<DoorLock>();
    }

    // Puts the item in the player's active slot (or a free slot, pocketed), as a finished pickup does.
    private static bool Hold(PlayerControllerB player, GrabbableObject item, bool pocketed)
    {
        // Not pocketed with an empty active slot uses that slot; otherwise the first other empty
        // slot, e.g. 1 when slot 0 is full, or -1 when none is free.
        int slot = !pocketed && player.ItemSlots[player.currentItemSlot] == null
            ? player.currentItemSlot
            : Enumerable.Range(0, player.ItemSlots.Length).FirstOrDefault(s => s != player.currentItemSlot && player.ItemSlots[s] == null, -1);
        // Refused when no slot is free or the player already carries a two-handed item.
        if (slot < 0 || player.twoHanded)
        {
            return false;
        }
        item.isHeld = true;
        item.playerHeldBy = player;
        item.isInFactory = player.isInsideFactory;
        item.EnablePhysics(false);
        if (pocketed)
        {
            // A pocketed item is stored directly without switching the active slot.
            player.ItemSlots[slot] = item;
            item.PocketItem();
        }
        else
        {
            player.SwitchToItemSlot(slot, item);
        }
        return true;
    }

    // ---------------------------------------------------------------- events

    private static readonly Dictionary<string, int> EventWords = new()
    {
        ["hit"] = 3, ["grab"] = 3, ["stallgrab"] = 3, ["drop"] = 2, ["pocket"] = 2, ["switch"] = 3, ["use"] = 2,
        ["move"] = 5, ["exit"] = 2, ["enter"] = 2, ["power"] = 2,
    };

    private void CheckEvent(string[] w)
    {
        // Counts include the verb; "hit" may take one extra word, the damage, so both "hit Bat1
        // Alice" and "hit Bat1 Alice 2" pass.
        if (w.Length == 0 || !EventWords.TryGetValue(w[0], out int count) || w.Length < count || w.Length > count + (w[0] == "hit" ? 1 : 0))
        {
            throw new FormatException("bad event");
        }
        if (w[0] == "power" && w[1] != "on" && w[1] != "off")
        {
            throw new FormatException("power takes on or off");
        }
        if (w[0] == "move")
        {
            // Parsed only to fail early at load; the values are read again when the event runs.
            Vec(w, 2);
        }
        if (w[0] == "switch" || (w[0] == "hit" && w.Length == 4))
        {
            Num(w, w.Length - 1);
        }
    }

    /// <summary>
    /// "power" names nothing; the default branch covers drop, pocket, switch, use, move, exit and
    /// enter, which name only a player.
    /// </summary>
    private bool NamesKnown(string[] w) => w[0] switch
    {
        "power" => true,
        "hit" => Bats.ContainsKey(w[1]) && Players.ContainsKey(w[2]),
        "grab" or "stallgrab" => Players.ContainsKey(w[1]) && Items.ContainsKey(w[2]),
        _ => Players.ContainsKey(w[1]),
    };

    private bool Apply(string[] w)
    {
        string text = string.Join(" ", w);
        string detail;
        bool allowed;
        try
        {
            allowed = Do(w, out detail);
        }
        catch (KeyNotFoundException)
        {
            // A name that is not in the dictionaries turns into a refusal instead of an exception.
            allowed = false;
            detail = "unknown name";
        }
        // Produces lines such as "event grab Alice Light1: refused (a pickup is under way)".
        Add($"event {text}: {(allowed ? "allowed" : "refused")}{(detail == null ? "" : $" ({detail})")}");
        return allowed;
    }

    private bool Do(string[] w, out string detail)
    {
        detail = null;
        if (w[0] == "power")
        {
            Manager.TurnOnAllLights(w[1] == "on");
            return true;
        }
        if (w[0] == "hit")
        {
            LightBatAI bat = Bats[w[1]];
            int hp = bat.enemyHP;
            // Damage defaults to 1; the event counts as allowed only if HP changed.
            bat.HitEnemy(w.Length > 3 ? (int)Num(w, 3) : 1, Players[w[2]], true);
            detail = $"hp {hp} -> {bat.enemyHP}{(bat.isEnemyDead ? ", dead" : "")}";
            return bat.enemyHP != hp;
        }
        PlayerControllerB player = Players[w[1]];
        GrabbableObject held = player.currentlyHeldObjectServer;
        switch (w[0])
        {
            case "grab":
            case "stallgrab":
                // Only one pickup per player may run at a time.
                if (player.isGrabbingObjectAnimation)
                {
                    detail = "a pickup is under way";
                    return false;
                }
                GrabbableObject item = Items[w[2]];
                player.grabTarget = item;
                player.stallGrab = w[0] == "stallgrab";
                player.BeginGrabObject();
                if (player.isGrabbingObjectAnimation)
                {
                    // Recorded only when the animation actually began; Track reports how the
                    // pickup ends.
                    grabbing[player] = item;
                }
                return player.isGrabbingObjectAnimation;
            case "drop":
                player.Discard_performed();
                detail = held == null ? "nothing held" : player.currentlyHeldObjectServer == held ? $"still holds {held.name}" : $"dropped {held.name}";
                // Allowed only if something was held and the player no longer holds it afterwards.
                return held != null && player.currentlyHeldObjectServer != held;
            case "pocket":
                if (held == null)
                {
                    detail = "nothing held";
                    return false;
                }
                held.PocketItem();
                detail = $"{held.name} pocketed={held.isPocketed}";
                return held.isPocketed;
            case "switch":
                int slot = (int)Num(w, 2);
                int from = player.currentItemSlot;
                player.SwitchToItemSlot(slot);
                detail = $"slot {from} -> {player.currentItemSlot}";
                // Allowed when the active slot ends up at the requested one.
                return player.currentItemSlot == slot;
            case "use":
                if (held == null)
                {
                    detail = "nothing held";
                    return false;
                }
                bool was = held.isBeingUsed;
                held.ItemActivate(true, true);
                detail = $"{held.name} on {was} -> {held.isBeingUsed}";
                // Allowed only when the item's in-use state changed.
                return held.isBeingUsed != was;
            case "move":
                player.transform.position = Vec(w, 2);
                return true;
            default:
                // exit / enter: the entrance moves the player and what he carries between outside and the facility.
                bool inside = w[0] == "enter";
                player.isInsideFactory = inside;
                // ItemOnlySlot is included, so items held there also change side.
                foreach (GrabbableObject carried in player.ItemSlots.Append(player.ItemOnlySlot))
                {
                    if (carried != null)
                    {
                        carried.isInFactory = inside;
                    }
                }
                return true;
        }
    }

    // ---------------------------------------------------------------- tracking and output

    private void Track()
    {
        // Runs after every frame and once at the end of Load.
        foreach ((string name, LightBatAI bat) in Bats)
        {
            if (bat == null)
            {
                continue;
            }
            (string state, bool dead, bool energized) now = (StateName(bat), bat.isEnemyDead, Energized(bat));
            if (!batSeen.TryGetValue(bat, out var was))
            {
                // The first sighting logs the spawn instead of comparing.
                Add($"bat {name}: spawned at {V(bat.transform.position)} in {now.state}{(bat.isOutside ? ", outside" : "")}");
            }
            else
            {
                if (now.state != was.state)
                {
                    Add($"bat {name}: {was.state} -> {now.state}");
                }
                if (now.dead && !was.dead)
                {
                    Add($"bat {name}: died at {V(bat.transform.position)}");
                }
                if (now.energized != was.energized)
                {
                    Add($"bat {name}: energized {now.energized}");
                }
            }
            // Stored after comparing, so the next frame compares against this one.
            batSeen[bat] = now;
        }
        foreach ((string name, DoorLock door) in Doors)
        {
            // HashSet.Add returns false for a door already seen, so each door is logged open once.
            if (door.isDoorOpened && doorsSeenOpen.Add(door))
            {
                Add($"door {name}: opened");
            }
        }
        foreach ((string name, PlayerControllerB player) in Players)
        {
            if (grabbing.TryGetValue(player, out GrabbableObject target) && !player.isGrabbingObjectAnimation)
            {
                // The pickup is finished; stallGrab is cleared so a later plain grab does not
                // inherit it.
                grabbing.Remove(player);
                player.stallGrab = false;
                Add(target.playerHeldBy == player
                    ? $"player {name}: grab of {target.name} done, slot {player.currentItemSlot}"
                    : $"player {name}: grab of {target.name} ended without the item (invalidated={player.grabInvalidated})");
            }
            // The bats' pull waits in externalForces until the player's next Update applies it.
            Vector3 force = player.externalForces;
            // A squared magnitude above 1e-4 means a force stronger than 0.01.
            bool pulled = force.sqrMagnitude > 1e-4f;
            // Logged at most once a second: a pull starting at 2.00 logs at 2.00, 3.00 and so on;
            // the tolerance covers drift in frame times.
            if (pulled && (!pulledSince.TryGetValue(player, out float since) || stamp - since >= 1f - 1e-4f))
            {
                Add($"player {name}: external force {V(force)} at {V(player.transform.position)}");
                pulledSince[player] = stamp;
            }
            else if (!pulled && pulledSince.Remove(player))
            {
                // Removing the entry lets the next pull log immediately.
                Add($"player {name}: external force ends at {V(player.transform.position)}");
            }
        }
    }

    private static string ItemIsOn(GrabbableObject item)
    {
        // Flashlights report their in-use flag; other items count as on when any light, inactive
        // ones searched too, is enabled, active and brighter than 0.01.
        if (item is FlashlightItem)
        {
            return item.isBeingUsed.ToString();
        }
        return item.GetComponentsInChildren<UnityEngine.Light>(true)
            .Any(l => l.enabled && l.gameObject.activeInHierarchy && l.intensity > 0.01f).ToString();
    }

    private void Add(string line)
    {
        // Two decimals, e.g. "[1.50s] ...".
        string stamped = $"[{stamp.ToString("0.00", CultureInfo.InvariantCulture)}s] {line}";
        Output.Add(stamped);
        echo?.WriteLine(stamped);
    }

    private static string F(float f) => f.ToString("0.00", CultureInfo.InvariantCulture);

    private static string V(Vector3 v) => $"({F(v.x)}, {F(v.y)}, {F(v.z)})";

    /// <summary>
    /// A null separator splits on any whitespace and drops empty entries.
    /// </summary>
    private static string[] Words(string text) => text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

    private static float Num(string[] w, int i)
    {
        if (i >= w.Length)
        {
            throw new FormatException("too few values");
        }
        // Invariant culture, so "1.5" parses the same under any locale.
        return float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : throw new FormatException($"'{w[i]}' is not a number");
    }

    private static Vector3 Vec(string[] w, int i) => new(Num(w, i), Num(w, i + 1), Num(w, i + 2));

    private static float Opt(HashSet<string> flags, string key, float fallback)
    {
        // Reads key=value flags, e.g. charge=0.25 gives 0.25; a missing key gives the fallback.
        string value = flags.FirstOrDefault(f => f.StartsWith(key + "="))?.Substring(key.Length + 1);
        return value == null ? fallback : float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    private static void Known(HashSet<string> flags, params string[] allowed)
    {
        foreach (string flag in flags)
        {
            // Only the part before '=' is checked, so "charge=x" passes here and fails later in
            // Opt.
            if (!allowed.Contains(flag.Split('=')[0]))
            {
                throw new FormatException($"unknown option '{flag}'");
            }
        }
    }

    // Console output (the plug-in's BepInEx log, engine errors) goes into the current host's lines.
    private sealed class LogCapture : TextWriter
    {
        /// <summary>
        /// The real console, used while no Host is set.
        /// </summary>
        private readonly TextWriter original;
        /// <summary>
        /// Characters of the current line until its newline arrives; a final line without a newline
        /// stays here.
        /// </summary>
        private readonly StringBuilder pending = new();
        public Host Host;

        public LogCapture(TextWriter original)
        {
            this.original = original;
        }

        public override Encoding Encoding => original.Encoding;

        /// <summary>
        /// Only single characters are overridden; TextWriter's other Write methods route through
        /// this one.
        /// </summary>
        public override void Write(char value)
        {
            if (value == '\n')
            {
                // A trailing '\r' is dropped so CRLF output gives clean lines.
                string line = pending.ToString().TrimEnd('\r');
                pending.Clear();
                if (Host != null)
                {
                    Host.Add(line);
                }
                else
                {
                    original.WriteLine(line);
                }
            }
            else
            {
                pending.Append(value);
            }
        }
    }
}
