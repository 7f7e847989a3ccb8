// Stand-in for Unity's player loop, physics queries, camera callbacks, time, scenes and settings,
// written for this project. `Engine` is the host's part: it starts the engine, runs frames and
// quits. See README.md.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>What the host program calls; the plug-in never does.</summary>
    public static class Engine
    {
        internal static readonly Stopwatch Clock = new();

        /// <summary>Forgets every object and callback of an earlier run and starts the clock.</summary>
        public static void Start(string applicationVersion)
        {
            foreach (Object item in Object.Live.ToArray())
                item.Forget();
            Object.PendingDestroy.Clear();
            Coroutine.Running.Clear();
            Application.Reset(applicationVersion);
            SceneManager.Reset();
            RenderPipelineManager.Reset();
            GraphicsSettings.currentRenderPipeline = null;
            Time.Reset();
            Clock.Restart();
        }

        /// <summary>
        /// One frame: Start, Update, coroutines, LateUpdate, then each enabled camera renders and what
        /// was destroyed goes.
        /// </summary>
        public static void Frame()
        {
            Time.BeginFrame();
            foreach (MonoBehaviour behaviour in Behaviours())
                if (!behaviour.Started && behaviour.isActiveAndEnabled)
                {
                    behaviour.Started = true;
                    behaviour.Send("Start");
                }
            foreach (MonoBehaviour behaviour in Behaviours())
                if (behaviour.Started && behaviour.isActiveAndEnabled)
                    behaviour.Send("Update");
            Coroutine.RunDue();
            foreach (MonoBehaviour behaviour in Behaviours())
                if (behaviour.Started && behaviour.isActiveAndEnabled)
                    behaviour.Send("LateUpdate");
            foreach (Camera camera in Object.Live.OfType<Camera>().ToArray())
                if (camera.isActiveAndEnabled)
                    RenderPipelineManager.RaiseEndCameraRendering(camera);
            Object.ProcessDestroyed();
        }

        /// <summary>OnApplicationQuit, Application.quitting, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in Behaviours())
                behaviour.Send("OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (GameObject item in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray())
                Object.Destroy(item);
            Object.ProcessDestroyed();
        }

        /// <summary>Loads an empty scene as the active one and raises sceneLoaded.</summary>
        public static Scene LoadScene(string name) => SceneManager.Load(name);

        /// <summary>A GameObject outside every scene, as a loaded prefab is.</summary>
        public static GameObject CreatePrefab(string name) => new(name, default);

        private static MonoBehaviour[] Behaviours() =>
            Object.Live.OfType<MonoBehaviour>().Where(b => !b.destroyed).ToArray();
    }

    public static class Time
    {
        private static double frameStart;

        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        internal static double realtimeSinceStartupAsDouble => Engine.Clock.Elapsed.TotalSeconds;
        public static float unscaledTime => (float)frameStart;
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Reset()
        {
            frameStart = 0;
            deltaTime = 0f;
            frameCount = 0;
        }

        internal static void BeginFrame()
        {
            double now = realtimeSinceStartupAsDouble;
            // deltaTime is the raw wall-clock gap since the previous frame, so the first frame
            // counts from Start, while Unity's deltaTime is scaled by timeScale and capped by
            // maximumDeltaTime.
            deltaTime = (float)(now - frameStart);
            frameStart = now;
            frameCount++;
        }
    }

    public static class Application
    {
        public static string unityVersion => "2022.3.62f2";
        public static string version { get; private set; } = "";
        public static event Action quitting;

        internal static void Reset(string applicationVersion)
        {
            version = applicationVersion;
            quitting = null;
        }

        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    public enum ColorSpace { Gamma, Linear }

    public static class QualitySettings
    {
        /// <summary>
        /// This stub always reports Linear, while Unity reports the color space set for the
        /// project.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public static class SystemInfo
    {
        /// <summary>This stand-in draws nothing.</summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, loaded assets and inactive ones included.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type) =>
            Object.Live.Where(o => type.IsInstanceOfType(o) && !o.destroyed).ToArray();
    }

    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// This stub fixes cameraType to Game with no setter, while Unity's cameraType can be set.
        /// </summary>
        public CameraType cameraType { get; } = CameraType.Game;
    }

    public static class LayerMask
    {
        private static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        /// <summary>
        /// Only layers 0 to 5 have names here, so a user-defined layer gives an empty string, while
        /// Unity returns the name given to it in the project.
        /// </summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < builtIn.Length ? builtIn[layer] : "";
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }

        /// <summary>
        /// Only BoxCollider overrides this, so every other collider type is never hit here, unlike
        /// in Unity.
        /// </summary>
        internal virtual bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            return false;
        }
    }

    /// <summary>An axis-aligned box in its transform's space; rays meet it by the slab method.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 scale = transform.localScale;
            for (Transform node = transform.parent; node != null; node = node.parent)
                scale = Vector3.Scale(scale, node.localScale);
            Quaternion inverse = Quaternion.Inverse(transform.rotation);
            Vector3 o = Vector3.Scale(inverse * (origin - transform.position), Inverse(scale)) - center;
            Vector3 d = Vector3.Scale(inverse * direction, Inverse(scale));
            Vector3 half = size / 2f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float hi = i == 0 ? half.x : i == 1 ? half.y : half.z;
                if (Math.Abs(di) < 1e-9f)
                {
                    if (oi < -hi || oi > hi)
                        return false;
                    continue;
                }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                if (Math.Min(t1, t2) > enter)
                {
                    enter = Math.Min(t1, t2);
                    axis = i;
                    sign = di > 0 ? -1f : 1f;
                }
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            // A ray that starts inside the box does not meet it, as in Unity.
            if (axis < 0 || enter > exit || enter < 0f)
                return false;
            Vector3 localNormal = new(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            // The map into box space is affine, so enter is also the world distance along the unit ray.
            if (enter > maxDistance)
                return false;
            hit = new RaycastHit(this, origin + direction * enter,
                (transform.rotation * Vector3.Scale(localNormal, Inverse(scale))).normalized, enter);
            return true;
        }

        private static Vector3 Inverse(Vector3 v) => new(1f / v.x, 1f / v.y, 1f / v.z);
    }

    public struct RaycastHit
    {
        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            this.collider = collider;
            this.point = point;
            this.normal = normal;
            this.distance = distance;
        }

        public Collider collider { get; }
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public float distance { get; }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            Vector3 unit = direction.normalized;
            // Only Ignore filters out triggers, so UseGlobal acts as Collide, which matches Unity
            // only while Physics.queriesHitTriggers keeps its default of true.
            foreach (Collider collider in Object.FindObjectsOfType(typeof(Collider)).Cast<Collider>())
                if ((layerMask & (1 << collider.gameObject.layer)) != 0 &&
                    !(collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) &&
                    collider.Raycast(origin, unit, maxDistance, out RaycastHit hit))
                    hits.Add(hit);
            return hits.ToArray();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }

    public abstract class RenderPipelineAsset { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void Reset() => endCameraRendering = null;

        internal static void RaiseEndCameraRendering(Camera camera) => endCameraRendering?.Invoke(default, camera);
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    /// <summary>Only its full name matters here: the plug-in checks for HDRP by it.</summary>
    public sealed class HDRenderPipelineAsset : RenderPipelineAsset { }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal Scene(string name, int handle)
        {
            this.name = name;
            this.handle = handle;
        }

        public string name { get; }
        public int handle { get; }
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        private static readonly List<Scene> loaded = new();
        private static int nextHandle;
        private static Scene active;
        internal static Scene DontDestroyOnLoadScene;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static int sceneCount => loaded.Count;

        public static Scene GetActiveScene() => active;

        internal static void Reset()
        {
            loaded.Clear();
            sceneLoaded = null;
            DontDestroyOnLoadScene = new Scene("DontDestroyOnLoad", ++nextHandle);
            active = default;
        }

        internal static Scene Load(string name)
        {
            // Unlike Unity's single-mode load, objects of the previous scene are not destroyed
            // here; they keep the old handle, which IsValid still accepts, so they stay active and
            // FindObjectsOfType still finds them.
            active = new Scene(name, ++nextHandle);
            loaded.Clear();
            loaded.Add(active);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
            return active;
        }
    }
}
