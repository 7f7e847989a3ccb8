// The host's part, written for this project: it stands in for the game's executable with BepInEx.
// It boots the engine stand-in, loads the game stand-in, then the plug-ins through the BepInEx
// stand-in's loader, builds the solo ship and runs frames in real time. Between frames it takes the
// game's own actions as typed commands on standard input. See README.md.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

public sealed class GameHost
{
    private const int BodyLayer = 19;
    private readonly Dictionary<string, FlowermanAI> brackens = new();
    private GameObject brackenPrefab;
    private StartOfRound round;
    private PlayerControllerB player;
    private double waitUntil;
    private bool quit;

    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Host <game folder laid out like a BepInEx install>");
            return 2;
        }
        new GameHost(args[0]).Run(Console.In);
        return 0;
    }

    public GameHost(string gameRoot)
    {
        Engine.Start("v81");
        Assembly game = Assembly.Load("Assembly-CSharp");
        Console.WriteLine($"[Host] Game assembly {game.GetName().Name}, MVID {game.ManifestModule.ModuleVersionId}");
        Engine.LoadScene("Ship");
        Chainloader.Start(gameRoot);
        BuildShip();
    }

    /// <summary>
    /// The solo ship: HDRP, a deck with a box collider, the local player whose gameplay camera looks
    /// level down the deck, and a loaded Bracken prefab.
    /// </summary>
    private void BuildShip()
    {
        // Unity's GraphicsSettings.currentRenderPipeline has no setter, as it reports the pipeline
        // in use; this stub lets the host assign it.
        GraphicsSettings.currentRenderPipeline = new HDRenderPipelineAsset();
        BoxCollider deck = new GameObject("Ship deck").AddComponent<BoxCollider>();
        deck.size = new Vector3(12f, 0.4f, 30f);
        deck.center = new Vector3(0f, -0.2f, 0f);
        player = new GameObject("Local player").AddComponent<PlayerControllerB>();
        player.transform.position = new Vector3(0f, 0f, -6f);
        CameraOn();
        round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.localPlayerController = player;

        brackenPrefab = Engine.CreatePrefab("Flowerman");
        FlowermanAI ai = brackenPrefab.AddComponent<FlowermanAI>();
        ai.enemyBehaviourStates = new[] { "Hunting", "Evading", "Angry" }.Select(n => new EnemyBehaviourState { name = n }).ToArray();
        Transform hips = Child(brackenPrefab.transform, "Armature/Hips", 0f, 0.9f, 0f);
        Transform head = Child(hips, "Spine/Head", 0f, 0.9f, 0f);
        SkinnedMeshRenderer body = Child(brackenPrefab.transform, "Body", 0f, 0f, 0f).gameObject.AddComponent<SkinnedMeshRenderer>();
        body.bones = new[] { hips, head.parent, head };
        body.rootBone = hips;
        body.gameObject.layer = BodyLayer;
        brackenPrefab.AddComponent<Animator>();
        Child(brackenPrefab.transform, "MapDot", 0f, 3f, 0f).gameObject.AddComponent<MeshRenderer>().gameObject.layer = 14;
        Console.WriteLine("[Host] Solo ship ready: deck, local player with gameplay camera, Bracken prefab loaded.");
    }

    private static Transform Child(Transform parent, string path, float x, float y, float z)
    {
        foreach (string name in path.Split('/'))
        {
            var node = new GameObject(name);
            node.transform.SetParent(parent, false);
            node.transform.localPosition = new Vector3(x, y, z);
            parent = node.transform;
        }
        return parent;
    }

    private void CameraOn()
    {
        player.gameplayCamera = Child(player.transform, "Gameplay camera", 0f, 1.6f, 0f).gameObject.AddComponent<Camera>();
    }

    /// <summary>
    /// Runs frames until quit or the end of input; a command is taken between two frames, and wait
    /// holds the commands back while the frames go on.
    /// </summary>
    public void Run(TextReader input)
    {
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line; (line = input.ReadLine()) != null;)
                lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        while (!quit)
        {
            if (Time.realtimeSinceStartup >= waitUntil)
            {
                if (lines.TryTake(out string line))
                    Execute(line);
                else if (lines.IsCompleted)
                    break;
            }
            Engine.Frame();
            Thread.Sleep(10);
        }
        Console.WriteLine("[Host] Quitting.");
        Engine.Quit();
    }

    public void Execute(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0 || w[0].StartsWith('#'))
            return;
        Console.WriteLine("[Host] > " + line.Trim());
        try
        {
            switch (w[0])
            {
            case "spawn": Spawn(w.Length > 1 && w[1] == "inactive"); break;
            case "set": Set(Bracken(w[1]), w[2], w[3]); break;
            case "move": (w[1] == "camera" ? player.gameplayCamera.transform : Bracken(w[1]).transform).position = new Vector3(Number(w[2]), Number(w[3]), Number(w[4])); break;
            case "hide": case "show": ShowBody(Bracken(w[1]), w[0] == "show", w.Length > 2 ? int.Parse(w[2]) : null); break;
            case "despawn": Object.Destroy(Bracken(w[1]).gameObject); brackens.Remove(w[1]); break;
            case "camera" when w[1] == "off": Object.Destroy(player.gameplayCamera.gameObject); break;
            case "camera" when w[1] == "on": CameraOn(); break;
            case "players": round.connectedPlayersAmount = int.Parse(w[1]); break;
            case "wait": waitUntil = Time.realtimeSinceStartup + Number(w[1]); break;
            case "look": Look(); break;
            case "quit": quit = true; break;
            default: Console.WriteLine("[Host] Commands: spawn [inactive], set N FIELD|IsOwner|active VALUE, move N|camera X Y Z, hide N, show N [LAYER], despawn N, camera off|on, players N, wait SECONDS, look, quit"); break;
            }
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or KeyNotFoundException or ArgumentException or NullReferenceException)
        {
            Console.WriteLine($"[Host] Could not run '{line.Trim()}': {e.Message}");
        }
    }

    private void Spawn(bool inactive)
    {
        string id = (brackens.Count == 0 ? 1 : brackens.Keys.Max(int.Parse) + 1).ToString(CultureInfo.InvariantCulture);
        brackenPrefab.SetActive(!inactive);
        FlowermanAI enemy = Object.Instantiate(brackenPrefab.GetComponent<FlowermanAI>());
        brackenPrefab.SetActive(true);
        // Netcode for GameObjects gives NetworkObjectId only a getter, filled when the object is
        // spawned on the network. This stub lets the host set it, here to the Bracken's number.
        enemy.NetworkObjectId = ulong.Parse(id);
        brackens[id] = enemy;
        Console.WriteLine($"[Host] Spawned Bracken {id}: instance id={enemy.GetInstanceID()}, active={enemy.gameObject.activeSelf}");
    }

    private FlowermanAI Bracken(string id) =>
        brackens.TryGetValue(id, out FlowermanAI enemy) && enemy != null ? enemy : throw new KeyNotFoundException($"No Bracken {id}.");

    private static void Set(FlowermanAI enemy, string name, string value)
    {
        if (name == "active")
        {
            enemy.gameObject.SetActive(bool.Parse(value));
            return;
        }
        FieldInfo field = typeof(FlowermanAI).GetField(name);
        PropertyInfo property = field == null ? typeof(FlowermanAI).GetProperty(name) : null;
        Type type = field?.FieldType ?? property?.PropertyType ?? throw new KeyNotFoundException($"FlowermanAI has no {name}.");
        object converted = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        if (field != null)
            field.SetValue(enemy, converted);
        else
            property.SetValue(enemy, converted);
    }

    /// <summary>The game shows and hides the body through its own renderer array.</summary>
    private static void ShowBody(FlowermanAI enemy, bool show, int? layer)
    {
        foreach (SkinnedMeshRenderer body in enemy.skinnedMeshRenderers ?? Array.Empty<SkinnedMeshRenderer>())
        {
            body.enabled = show;
            if (layer != null)
                body.gameObject.layer = layer.Value;
        }
    }

    /// <summary>What the camera would show and play.</summary>
    private void Look()
    {
        Camera camera = player.gameplayCamera;
        Console.WriteLine(camera == null || !camera.isActiveAndEnabled
            ? "[Look] Gameplay camera off."
            : $"[Look] Gameplay camera at {camera.transform.position} facing {camera.transform.forward}.");
        foreach (Renderer renderer in Found<Renderer>())
            Console.WriteLine($"[Look] renderer {PathOf(renderer.transform)} layer={renderer.gameObject.layer} draws={renderer.enabled && !renderer.forceRenderingOff}");
        foreach (ParticleSystem particles in Found<ParticleSystem>())
            Console.WriteLine(FormattableString.Invariant($"[Look] particles {PathOf(particles.transform)} playing={particles.isPlaying} emission={particles.emission.rateOverTimeMultiplier:F2}/s"));
        foreach (AudioSource audio in Found<AudioSource>().Where(a => a.isPlaying))
            Console.WriteLine(FormattableString.Invariant($"[Look] audio {PathOf(audio.transform)} clip={audio.clip.name} volume={audio.volume:F2}"));
    }

    private static IEnumerable<T> Found<T>() where T : Component =>
        Object.FindObjectsOfType(typeof(T)).Cast<T>().OrderBy(c => PathOf(c.transform), StringComparer.Ordinal);

    private static string PathOf(Transform node) => node.parent == null ? node.name : PathOf(node.parent) + "/" + node.name;

    private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
}
