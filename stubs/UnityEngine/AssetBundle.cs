// Stand-in for Unity's AssetBundle, written for this project. A bundle here is a plain text file
// that LoadFromFile really reads and parses, one item a line ('#' starts a comment):
//   asset NAME text WORDS...                        a TextAsset
//   asset NAME audio SAMPLES CHANNELS FREQUENCY      a silent AudioClip
//   asset NAME object                                a GameObject asset (a prefab); the lines below fill it
//   node PATH [X Y Z] [inactive]                     a child at PATH (from the asset's root), selected
//   COMPONENT key=value...                           a component on the selected node:
//     SkinnedMeshRenderer material= vertices= bones= root= bindposes=   MeshRenderer material=
//     MeshFilter vertices=   Animator controller= clips=   ParticleSystem rate= distance= bursts=
//     ParticleSystemRenderer material=
//   material=NAME:SHADER[:unsupported]; vertices=X,Y,Z;X,Y,Z...; bones=PATH,PATH; bursts=P,P
// Loading a file that is already loaded fails, as in Unity.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine;

public sealed class AssetBundle : Object
{
    private static readonly HashSet<string> loadedFiles = new();
    private readonly Dictionary<string, Object> assets = new();
    private List<Object> owned = new();
    private string file;

    private AssetBundle() { }

    /// <summary>Null when the file is missing, already loaded or not a valid bundle.</summary>
    public static AssetBundle LoadFromFile(string path)
    {
        string full = Path.GetFullPath(path);
        // Unity logs an error before returning null when the file cannot be opened or its bundle
        // is already loaded; this stub returns null without a message in both cases.
        if (!File.Exists(full) || loadedFiles.Contains(full))
            return null;
        var bundle = new AssetBundle { name = Path.GetFileName(full), file = full };
        int first = Live.Count;
        try
        {
            bundle.Parse(File.ReadAllLines(full));
        }
        catch (Exception e) when (e is FormatException or KeyNotFoundException or IndexOutOfRangeException or InvalidOperationException)
        {
            Console.WriteLine($"[Error  : Unity Log] Failed to read data for the AssetBundle '{bundle.name}': {e.Message}");
            bundle.owned = Live.GetRange(first, Live.Count - first);
            bundle.Unload(true);
            return null;
        }
        // Every object the file made belongs to the bundle: assets, components, meshes, materials.
        bundle.owned = Live.GetRange(first, Live.Count - first);
        loadedFiles.Add(full);
        return bundle;
    }

    public bool Contains(string name) => assets.ContainsKey(name);

    public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out Object asset) ? asset as T : null;

    public void Unload(bool unloadAllLoadedObjects)
    {
        if (unloadAllLoadedObjects)
            foreach (Object item in owned)
                item.Forget();
        assets.Clear();
        loadedFiles.Remove(file ?? "");
        Forget();
    }

    private void Parse(string[] lines)
    {
        GameObject root = null;
        GameObject node = null;
        foreach (string raw in lines)
        {
            string[] words = raw.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;
            if (words[0] == "asset")
            {
                root = node = null;
                string assetName = words[1];
                switch (words[2])
                {
                case "text":
                    assets.Add(assetName, new TextAsset { name = assetName, text = string.Join(' ', words.Skip(3)) });
                    break;
                case "audio":
                    AudioClip clip = AudioClip.Create(assetName, int.Parse(words[3]), int.Parse(words[4]), int.Parse(words[5]), false);
                    assets.Add(assetName, clip);
                    break;
                case "object":
                    root = node = Engine.CreatePrefab(assetName);
                    assets.Add(assetName, root);
                    break;
                default:
                    throw new FormatException("Unknown asset kind " + words[2]);
                }
                continue;
            }
            if (root == null)
                throw new FormatException("A line outside a GameObject asset: " + raw);
            if (words[0] == "node")
            {
                node = Find(root, words[1], true);
                if (words.Length >= 5)
                    node.transform.localPosition = new Vector3(Number(words[2]), Number(words[3]), Number(words[4]));
                if (words.Contains("inactive"))
                    node.activeSelfValue = false;
                continue;
            }
            Dictionary<string, string> values = words.Skip(1).Select(w => w.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
            AddComponent(root, node, words[0], values);
        }
    }

    private static void AddComponent(GameObject root, GameObject node, string kind, Dictionary<string, string> values)
    {
        switch (kind)
        {
        case "SkinnedMeshRenderer":
            SkinnedMeshRenderer skin = node.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMaterials = Materials(values);
            skin.bones = values["bones"].Split(',').Select(path => Find(root, path, false).transform).ToArray();
            skin.rootBone = Find(root, values["root"], false).transform;
            skin.sharedMesh = MeshOf(node.name, values);
            skin.sharedMesh.bindposes = new Matrix4x4[int.Parse(values["bindposes"])];
            break;
        case "MeshRenderer":
            node.AddComponent<MeshRenderer>().sharedMaterials = Materials(values);
            break;
        case "MeshFilter":
            node.AddComponent<MeshFilter>().sharedMesh = MeshOf(node.name, values);
            break;
        case "Animator":
            AnimationClip[] clips = values["clips"].Split(',').Select(clip => new AnimationClip { name = clip }).ToArray();
            node.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = values["controller"], animationClips = clips };
            break;
        case "ParticleSystem":
            ParticleSystem particles = node.AddComponent<ParticleSystem>();
            particles.RateOverTime = Number(values["rate"]);
            particles.RateOverDistance = Number(values["distance"]);
            particles.Bursts = values["bursts"].Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => new ParticleSystem.Burst { probability = Number(p) }).ToArray();
            break;
        case "ParticleSystemRenderer":
            node.AddComponent<ParticleSystemRenderer>().sharedMaterials = Materials(values);
            break;
        default:
            throw new FormatException("Unknown component " + kind);
        }
    }

    private static GameObject Find(GameObject root, string path, bool create)
    {
        string[] parts = path.Split('/');
        if (parts[0] != root.name)
            throw new FormatException($"Path {path} is outside the asset {root.name}.");
        GameObject node = root;
        foreach (string part in parts.Skip(1))
        {
            GameObject next = node.transform.Children.Select(c => c.gameObject).FirstOrDefault(g => g.name == part);
            if (next == null)
            {
                if (!create)
                    throw new KeyNotFoundException($"No object at {path}.");
                next = Engine.CreatePrefab(part);
                next.transform.SetParentRaw(node.transform);
            }
            node = next;
        }
        return node;
    }

    private static Material[] Materials(Dictionary<string, string> values)
    {
        string[] parts = values["material"].Split(':');
        var shader = new Shader { name = parts[1], isSupported = parts.Length < 3 || parts[2] != "unsupported" };
        return new[] { new Material { name = parts[0], shader = shader } };
    }

    private static Mesh MeshOf(string name, Dictionary<string, string> values) => new()
    {
        name = name,
        Vertices = values["vertices"].Split(';').Select(v => v.Split(','))
            .Select(v => new Vector3(Number(v[0]), Number(v[1]), Number(v[2]))).ToArray(),
    };

    private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
}
