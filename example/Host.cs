using System.Globalization;
using BehaviorDesigner.Runtime;
using BehaviorDesigner.Runtime.Tasks;
using DevourControl;
using Horror;
using Opsive.UltimateCharacterController.Character;
using Opsive.UltimateCharacterController.Traits;
using Photon.Bolt;
using UnityEngine;
using VolumetricLights;
using Attribute = Opsive.UltimateCharacterController.Traits.Attribute;

/// <summary>
/// The host of the plug-in: BepInEx's part (Load, Unload), the game's part (one level with the local player, a
/// teammate whose entity comes from the remote connection, a boss, two monsters, pickups and a chat) and
/// Unity's part (frames, keys, typed text and clicks).
/// </summary>
public sealed class Host : IDisposable
{
    /// <summary>
    /// Printed by Program at start and by Run's default case. That case also catches key and wait
    /// when their argument does not parse, since a failed when clause falls through to default.
    /// </summary>
    public const string Help = "key K | type TEXT | click TEXT [#N] | wait SECONDS | receive PAYLOAD ({id} = id of the last message sent) | " +
        "input on|off | fry on|off | down on|off | level | lobby | screen | state | quit";
    /// <summary>
    /// Stands for the other side: named "server" on a client and "client 1" on the host. It is the
    /// Source of every entity this side does not own and the RaisedBy of each received chat
    /// message.
    /// </summary>
    public readonly BoltConnection Remote;
    public readonly Plugin Plugin = new();
    /// <summary>
    /// Replaced on every Level call, after LoadScene has destroyed the previous players.
    /// </summary>
    public NolanBehaviour Local, Teammate;
    public SurvivalAzazelBehaviour Boss;
    public GameUI Chat;

    public Host(bool client)
    {
        // Reset comes first, so a host made after another starts from an empty engine, with the
        // clock and scene count back at their start.
        Engine.Reset();
        Remote = new BoltConnection(client ? "server" : "client 1");
        // The side is set before Plugin.Load, so anything the plug-in reads from BoltNetwork
        // during Load already holds it. On a client Server is the remote connection; on the host
        // it is null.
        BoltNetwork.IsRunning = true;
        BoltNetwork.IsServer = !client;
        BoltNetwork.Server = client ? Remote : null;
        Plugin.Load();
        // Built after Load, so every player, monster and pickup is created with the plug-in
        // already loaded.
        Level(true);
        Engine.Frame();
    }

    /// <summary>Unloads the plug-in, as BepInEx does on quit.</summary>
    public void Dispose() => Plugin.Unload();

    /// <summary>Loads a new scene: a level, or a lobby that holds only the two players.</summary>
    void Level(bool survival)
    {
        Engine.LoadScene();
        Local = Player("Nolan", true, new Vector3(0, 0, 0));
        Teammate = Player("Teammate", false, new Vector3(3, 0, 0));
        Chat = new GameObject("GameUI").AddComponent<GameUI>();
        // A lobby stops here, with no Survival object, monsters or pickups. Boss keeps the
        // destroyed boss of an earlier level, which compares equal to null.
        if (!survival) return;
        new GameObject("Survival").AddComponent<Survival>();
        Boss = Monster<SurvivalAzazelBehaviour>("Azazel", new Vector3(0, 0, 20));
        // A 3-second focus wait, started before it joins the boss's tree. State reads it back as
        // Tasks[0], so it must stay the tree's first task.
        var wait = new PlayersFocusingMeWait { waitTime = new SharedFloat("focusTime", 3f) };
        wait.OnStart();
        Boss.gameObject.AddComponent<Behavior>().Tasks.Add(wait);
        Monster<SurvivalDemonBehaviour>("Demon", new Vector3(10, 0, 10));
        Monster<BoarBehaviour>("Boar", new Vector3(-10, 0, 10));
        // Only the goat gets a GoatBehaviour and only the rat an outline. None of these names ends
        // in "(Clone)", so State does not count them as spawned.
        Pickup("SurvivalGoat", new Vector3(2, 0, 5)).gameObject.AddComponent<GoatBehaviour>();
        Pickup("SurvivalRat", new Vector3(3, 0, 5)).gameObject.AddComponent<Outline>();
        Pickup("SurvivalBattery", new Vector3(4, 0, 5));
        Pickup("SurvivalFuse", new Vector3(5, 0, 5));
    }

    /// <summary>
    /// An owned entity has no Source; one this side does not own counts as coming from Remote.
    /// </summary>
    BoltEntity Entity(GameObject g, bool owner)
    {
        var entity = g.AddComponent<BoltEntity>();
        entity.IsOwner = owner;
        entity.Source = owner ? null : Remote;
        return entity;
    }

    /// <summary>The player prefab: its parts are set while it is inactive, and Awake runs when it spawns.</summary>
    NolanBehaviour Player(string name, bool owner, Vector3 at)
    {
        var g = new GameObject(name);
        // Inactive so that NolanBehaviour's Awake, which picks the beam intensity from hdBeam and
        // the two beam fields, waits until every field below is set; awake at once, it would read
        // zeros.
        g.SetActive(false);
        g.transform.position = at;
        var p = g.AddComponent<NolanBehaviour>();
        p.entity = Entity(g, owner);
        p.state.PlayerName = name;
        p.poisonAttribute = new Attribute("Poison", 0, 100, 0);
        // Each frame while frying, Update steps the battery by -0.5, so a full 100 empties in 200
        // frames, about 6.7 s at 30 frames a second.
        p.batteryAttribute = new Attribute("Battery", 0, 100, 100) { m_AutoUpdateAmount = -0.5f };
        g.AddComponent<Health>().m_HealthAttribute = new Attribute("Health", 0, 100, 100);
        p.locomotion = g.AddComponent<UltimateCharacterLocomotion>();
        p.locomotion.MotorAcceleration = new Vector3(0.18f, 0, 0.18f);
        p.outline = g.AddComponent<Outline>();
        p.devourInput = g.AddComponent<DevourInput>();
        p.flashlightSpot = g.AddComponent<Light>();
        (p.flashlightSpot.intensity, p.flashlightSpot.range) = (3f, 15f);
        p.volumetricLightBeam = g.AddComponent<VolumetricLightBeam>();
        p.volumetricLightComponent = g.AddComponent<VolumetricLight>();
        (p.initialFlashlightIntensity, p.initialFlashlightRange, p.fryFlashlightIntensity, p.fryFlashlightRange) = (3f, 15f, 8f, 12f);
        (p.flashlightBeamIntensityDefault, p.flashlightBeamIntensityHd, p.fryBeamIntensityInside, p.flashlightBeamRangeDefault) = (1f, 1.5f, 2f, 15f);
        (p.m_raycastDistance, p.m_focusRaycastDistance) = (12f, 10f);
        // Wakes the components in the order they were added, so NolanBehaviour's Awake runs before
        // those of its lights and input.
        g.SetActive(true);
        return p;
    }

    /// <summary>A host-owned monster with locomotion and an animator, walking forward.</summary>
    T Monster<T>(string name, Vector3 at) where T : MonsterBehaviour
    {
        var g = new GameObject(name);
        g.transform.position = at;
        var m = g.AddComponent<T>();
        // Owned only on the host; on a client each monster is a remote entity from Remote.
        m.entity = Entity(g, BoltNetwork.IsServer);
        m.locomotion = g.AddComponent<UltimateCharacterLocomotion>();
        g.AddComponent<Animator>();
        return m;
    }

    SurvivalInteractable Pickup(string prefab, Vector3 at)
    {
        var g = new GameObject(prefab);
        g.transform.position = at;
        var item = g.AddComponent<SurvivalInteractable>();
        item.prefabName = prefab;
        return item;
    }

    /// <summary>Runs one command, then frames enough for the menu to act on it.</summary>
    public void Run(string line)
    {
        // The first word picks the command, and the rest is kept whole with its spaces: "click
        // Start game #2" gives "click" and "Start game #2".
        string[] words = line.Split(' ', 2);
        string rest = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "key" when Enum.TryParse(rest, true, out KeyCode key): Engine.Press(key); Engine.Frame(); break;
            case "type": Engine.Type(rest); Engine.Frame(); break;
            case "click":
                // An index comes from a trailing " #N": for "Start game #2", hash is 10, the index
                // is 2 and the text is "Start game". With "Save #x" the text is still cut to
                // "Save", but the index falls back to 0.
                int hash = rest.LastIndexOf(" #", StringComparison.Ordinal);
                int index = hash > 0 && int.TryParse(rest[(hash + 2)..], out int n) ? n : 0;
                // The index counts, from 0, the buttons and toggles with this text in the order
                // OnGUI draws them.
                Engine.Click(hash > 0 ? rest[..hash] : rest, index);
                // The MouseDown is handled in this frame's OnGUI pass, so ClickResult is only set
                // once this frame has run.
                Engine.Frame();
                Console.WriteLine(Engine.ClickResult == "clicked" ? "(clicked)" : Engine.ClickResult == null ? "(no such control on screen)" : "(control is disabled)");
                Engine.Frame();
                break;
            case "wait" when float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds):
                // Steps 1/30 s a frame. Wait 1 runs 30 frames, with the 1e-4 margin absorbing
                // float drift so no extra frame is added; wait 0.05 runs 2, and zero or a negative
                // wait runs none.
                for (float t = seconds; t > 1e-4f; t -= 1f / 30f) Engine.Frame();
                break;
            case "receive":
                // Hands the message straight to the chat as if the remote side raised it, without
                // going through Bolt.
                Chat.OnEvent(new SystemChatMessageEvent { StringKey = PeerCommands.Key, Arguments = rest.Replace("{id}", LastSentId()), RaisedBy = Remote });
                Engine.Frame();
                break;
            // Any word but "on" counts as off, here and for fry and down.
            case "input": Local.devourInput.EnableGameplayInput(rest == "on"); Engine.Frame(); break;
            // IsFrying also needs the flashlight on and the battery above its minimum.
            case "fry": Local.holdingUV = rest == "on"; Engine.Frame(); break;
            case "down": Teammate.crawling = rest == "on"; Engine.Frame(); break;
            case "level": case "lobby": Level(words[0] == "level"); Engine.Frame(); break;
            case "screen":
                foreach (var (kind, text, enabled) in Engine.Controls) Console.WriteLine($"  {kind,-10} {text}{(enabled ? "" : "   (disabled)")}");
                break;
            case "state": State(); break;
            default: Console.WriteLine("Commands: " + Help); break;
        }
    }

    /// <summary>The id of the last peer message that the plug-in sent, from what Bolt printed.</summary>
    static string LastSentId()
    {
        // Takes the last printed line holding "Arguments=", drops everything up to the end of that
        // 10-character marker and returns the second '|'-separated field: "...Arguments=ping|42|x"
        // gives "42". With no such line, or only one field, the id is empty.
        string line = Engine.Output.LastOrDefault(l => l.Contains("Arguments=")) ?? "Arguments=";
        string[] fields = line[(line.IndexOf("Arguments=", StringComparison.Ordinal) + 10)..].Split('|');
        return fields.Length > 1 ? fields[1] : "";
    }

    void State()
    {
        // Only objects active in the scene are found; every player has a Health, since Player adds
        // one.
        foreach (var p in UnityEngine.Object.FindObjectsOfType<NolanBehaviour>())
        {
            var health = p.GetComponent<Health>().m_HealthAttribute;
            Console.WriteLine($"  player {p.entity}{(p.entity.IsOwner ? " (local)" : "")}: health {health.Value:0.##}, poison {p.poisonAttribute.Value:0.##}, " +
                $"battery {p.batteryAttribute.Value:0.##} (step {p.batteryAttribute.m_AutoUpdateAmount:0.###}), frying {p.IsFrying()}, flashlight {(p.flashlightSpot.enabled ? "on" : "off")} " +
                $"intensity {p.flashlightSpot.intensity:0.##} range {p.flashlightSpot.range:0.##} beam {p.volumetricLightBeam.intensity:0.##}, UV ray {p.m_focusRaycastDistance:0.##}, " +
                $"motor acceleration {p.locomotion.MotorAcceleration}, crawling {p.IsCrawling()}");
        }
        foreach (var m in UnityEngine.Object.FindObjectsOfType<MonsterBehaviour>())
        {
            // Only the boss has a tree. For the others it is null, converts to false, and the tree
            // part is left out.
            var tree = m.GetComponent<Behavior>();
            Console.WriteLine($"  monster {m.name} at {m.transform.position}: controller {On(m.enabled)}, locomotion {On(m.GetComponent<UltimateCharacterLocomotion>().enabled)}, " +
                $"animator speed {m.GetComponent<Animator>().speed:0.##}" + (tree ? $", tree {(tree.ExecutionStatus == TaskStatus.Running && !tree.isPaused ? "running" : "stopped")}, " +
                $"focus wait {tree.Tasks[0].waitDuration:0.##} s ({tree.Tasks[0].elapsed:0.##} s elapsed)" : ""));
        }
        foreach (var o in UnityEngine.Object.FindObjectsOfType<Outline>())
            Console.WriteLine($"  outline on {o.gameObject.name}: {o.OutlineColor}, {o.OutlineMode}, width {o.OutlineWidth:0.#}, {(o.enabled ? "enabled" : "disabled")}");
        // Counts only pickups named with "(Clone)", the ones BoltNetwork.Instantiate makes, not
        // the four that Level placed.
        Console.WriteLine($"  items spawned: {UnityEngine.Object.FindObjectsOfType<SurvivalInteractable>().Count(i => i.name.EndsWith("(Clone)"))}");
        Console.WriteLine($"  m_AllowInput {Local.devourInput.m_AllowInput}, cursor {Cursor.lockState} visible {Cursor.visible}");
    }

    static string On(bool value) => value ? "on" : "off";
}
