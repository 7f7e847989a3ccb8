// Stand-in for Unity's renderers, meshes, animation, particles and audio, written for this project:
// plain data that the frame loop and the host's `look` read. Nothing is drawn or heard. See README.md.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Renderer : Component
{
    private Dictionary<string, float> block = new();

    public bool enabled { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();

    public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.Values = new Dictionary<string, float>(block);
    public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new Dictionary<string, float>(properties.Values);
    internal override void OnCloned() => block = new Dictionary<string, float>(block);
}

public sealed class MaterialPropertyBlock
{
    internal Dictionary<string, float> Values = new();

    public void SetFloat(string name, float value) => Values[name] = value;
}

public sealed class MeshRenderer : Renderer { }

public sealed class ParticleSystemRenderer : Renderer { }

public sealed class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    public Transform[] bones { get; set; } = Array.Empty<Transform>();
    public Transform rootBone { get; set; }

    /// <summary>
    /// Nothing animates the bones in this stand-in, so the posed mesh is the shared mesh in the
    /// renderer's own space.
    /// </summary>
    public void BakeMesh(Mesh mesh, bool useScale) => mesh.Vertices = (Vector3[])sharedMesh.Vertices.Clone();
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public sealed class Mesh : Object
{
    internal Vector3[] Vertices = Array.Empty<Vector3>();

    public Matrix4x4[] bindposes { get; internal set; } = Array.Empty<Matrix4x4>();
    public int vertexCount => Vertices.Length;

    public void GetVertices(List<Vector3> vertices)
    {
        vertices.Clear();
        vertices.AddRange(Vertices);
    }
}

public sealed class Material : Object
{
    public Shader shader { get; internal set; }
}

public sealed class Shader : Object
{
    public bool isSupported { get; internal set; }
}

public sealed class Animator : Behaviour
{
    public RuntimeAnimatorController runtimeAnimatorController { get; internal set; }
}

public sealed class RuntimeAnimatorController : Object
{
    public AnimationClip[] animationClips { get; internal set; } = Array.Empty<AnimationClip>();
}

public sealed class AnimationClip : Object
{
    public AnimationEvent[] events { get; internal set; } = Array.Empty<AnimationEvent>();
}

public sealed class AnimationEvent { }

public sealed class TextAsset : Object
{
    public string text { get; internal set; } = "";
}

public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

public sealed class ParticleSystem : Component
{
    private bool playing;
    /// <summary>
    /// Here playOnAwake is only stored and nothing starts the system when its object wakes, while
    /// Unity plays such a system as soon as it becomes active.
    /// </summary>
    private bool playOnAwake = true;
    private ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
    internal float RateOverTime;
    internal float RateOverDistance;
    internal Burst[] Bursts = Array.Empty<Burst>();

    public MainModule main => new(this);
    public EmissionModule emission => new(this);
    public bool isPlaying => playing && gameObject.activeInHierarchy;

    public void Play(bool withChildren = true)
    {
        foreach (ParticleSystem system in Affected(withChildren))
            system.playing = true;
    }

    /// <summary>
    /// This stub ignores stopBehavior, so both modes only clear the playing flag, while Unity's
    /// StopEmittingAndClear also removes the particles already alive.
    /// </summary>
    public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
    {
        foreach (ParticleSystem system in Affected(withChildren))
            system.playing = false;
    }

    private ParticleSystem[] Affected(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

    internal override void OnCloned() => Bursts = (Burst[])Bursts.Clone();

    /// <summary>Writes through to its particle system, as Unity's modules do.</summary>
    public struct MainModule
    {
        private readonly ParticleSystem system;

        internal MainModule(ParticleSystem system) => this.system = system;

        public bool playOnAwake { get => system.playOnAwake; set => system.playOnAwake = value; }
        public ParticleSystemScalingMode scalingMode { get => system.scalingMode; set => system.scalingMode = value; }
    }

    public struct EmissionModule
    {
        private readonly ParticleSystem system;

        internal EmissionModule(ParticleSystem system) => this.system = system;

        public float rateOverTimeMultiplier { get => system.RateOverTime; set => system.RateOverTime = value; }
        public float rateOverDistanceMultiplier { get => system.RateOverDistance; set => system.RateOverDistance = value; }
        public int burstCount => system.Bursts.Length;

        public int GetBursts(Burst[] bursts)
        {
            int count = Math.Min(bursts.Length, system.Bursts.Length);
            Array.Copy(system.Bursts, bursts, count);
            return count;
        }

        public void SetBursts(Burst[] bursts) => system.Bursts = (Burst[])bursts.Clone();
    }

    public struct Burst
    {
        public float probability { get; set; }
    }
}

public enum AudioRolloffMode { Logarithmic, Linear, Custom }

public sealed class AudioSource : Behaviour
{
    private bool playing;
    private float startedAt;

    public bool playOnAwake { get; set; } = true;
    public bool loop { get; set; }
    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public float spatialBlend { get; set; }
    public float dopplerLevel { get; set; } = 1f;
    public AudioRolloffMode rolloffMode { get; set; }
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;

    /// <summary>A clip that is not looped stops once its length has passed.</summary>
    public bool isPlaying => playing && isActiveAndEnabled && clip != null &&
                             (loop || Time.realtimeSinceStartup - startedAt < clip.length);

    /// <summary>
    /// Here Play sets the flag even on a disabled source, so enabling it later reports the clip as
    /// playing from this earlier start time, while Unity will not play a disabled source.
    /// </summary>
    public void Play()
    {
        playing = true;
        startedAt = Time.realtimeSinceStartup;
    }

    public void Stop() => playing = false;
}

public sealed class AudioClip : Object
{
    private float[] data = Array.Empty<float>();
    private int channels = 1;
    private int frequency = 44100;

    public int samples => data.Length / channels;
    public float length => (float)samples / frequency;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, data = new float[lengthSamples * channels], channels = channels, frequency = frequency };

    public bool SetData(float[] data, int offsetSamples)
    {
        if (offsetSamples < 0 || offsetSamples * channels + data.Length > this.data.Length)
            return false;
        Array.Copy(data, 0, this.data, offsetSamples * channels, data.Length);
        return true;
    }
}
