/*
 * Finds Bracken enemy components in loaded scenes and attaches cosmetic bindings to them, using
 * assets from a validated asset bundle. Start checks that the enemy type's module matches a
 * supported assembly and loads the bundle; on a mismatch or a load failure it warns and returns
 * null. Scan is meant to be called repeatedly: each Bracken moves from discovered, to attempted
 * one frame later once its renderer arrays are ready, and is attached at most once. Dispose stops
 * all bindings and unloads the bundle, and after that Scan does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace GojoBracken
{
    internal sealed class DevelopmentEffects : IDisposable
    {
        private readonly Type enemyType;
        private readonly GojoAssetBundle assets;
        private readonly float saturation;
        private readonly float strength;
        private readonly Action<string> info;
        private readonly Action<string> warning;
        /// <summary>
        /// Holds every Bracken that has had one attachment attempt. The value stays null if Attach
        /// threw or returned null, so the ContainsKey check in Scan keeps that Bracken from being
        /// retried.
        /// </summary>
        private readonly Dictionary<Component, BrackenGameBinding> attempted = new Dictionary<Component, BrackenGameBinding>();
        /// <summary>
        /// Holds the Time.frameCount at which a candidate was first seen active, or, in solo tests,
        /// last seen inactive.
        /// </summary>
        private readonly Dictionary<Component, int> discovered = new Dictionary<Component, int>();
        /// <summary>
        /// Holds the last status traced per candidate, so that TraceCandidate logs only changes.
        /// </summary>
        private readonly Dictionary<Component, string> candidateStatus = new Dictionary<Component, string>();
        private readonly BrackenVisibilityReader visibilityReader;
        /// <summary>
        /// The throttle state starts at 0, int.MinValue and -1, so the first solo scan always logs.
        /// </summary>
        private float nextScanLog;
        private int lastScanScene = int.MinValue;
        private int lastFoundCount = -1;
        private bool stopped;
        private readonly bool standingModelPreview;
        private readonly bool soloLiveTest;
        private DevelopmentEffects(Type enemyType, GojoAssetBundle assets, float saturation, float strength, Action<string> info, Action<string> warning, bool standingModelPreview, bool soloLiveTest)
        {
            this.enemyType = enemyType;
            this.assets = assets;
            this.saturation = saturation;
            this.strength = strength;
            this.info = info;
            this.warning = warning;
            this.standingModelPreview = standingModelPreview;
            this.soloLiveTest = soloLiveTest;
            visibilityReader = new BrackenVisibilityReader(enemyType);
        }
        internal static DevelopmentEffects Start(Type enemyType, string directory, float saturation, float strength, Action<string> info, Action<string> warning, bool standingModelPreview = false, bool soloLiveTest = false)
        {
            // Strength must be finite and within 0 to 3. It is checked before the bundle loads, so
            // the exception leaves nothing to unload.
            if (enemyType == null || !typeof(Component).IsAssignableFrom(enemyType) || enemyType.Module.ModuleVersionId != BrackenV81Presentation.SupportedMvid) { warning("[Effects] Disabled: FlowermanAI does not match the inspected v81 assembly. Vanilla visuals retained."); return null; } new BrackenV81Presentation(enemyType.Module.ModuleVersionId, saturation, 8f); if (float.IsNaN(strength) || float.IsInfinity(strength) || strength < 0f || strength > 3f) throw new ArgumentOutOfRangeException("strength");
            if (!GojoAssetBundle.TryLoad(directory, out GojoAssetBundle bundle, out string error)) { warning("[Effects] Disabled: " + error); return null; }
            info("[Effects] Development cosmetics enabled; standingModelPreview=" + standingModelPreview + ". Non-owner/unknown anger uses phase approximation. Animation adaptation is incomplete.");
            return new DevelopmentEffects(enemyType, bundle, saturation, strength, info, warning, standingModelPreview, soloLiveTest);
        }
        /// <summary>
        /// Prunes destroyed Brackens, finds candidates, and moves each one through the discovery
        /// and attachment steps described on the fields.
        /// </summary>
        internal void Scan()
        {
            if (stopped) return;
            // Unity's overloaded == reports destroyed objects as null. They are gathered first
            // because removing keys while enumerating a Dictionary throws.
            List<Component> destroyed = new List<Component>();
            foreach (KeyValuePair<Component, BrackenGameBinding> item in attempted) if (item.Key == null) destroyed.Add(item.Key);
            foreach (KeyValuePair<Component, int> item in discovered) if (item.Key == null) destroyed.Add(item.Key);
            foreach (Component key in destroyed) { attempted.Remove(key); discovered.Remove(key); candidateStatus.Remove(key); }
            // solo live tests also include inactive scene objects. Active/enabled is checked below.
            UnityEngine.Object[] found = UnityEngine.Object.FindObjectsOfType(enemyType, soloLiveTest);
            if (soloLiveTest)
            {
                Scene activeScene = SceneManager.GetActiveScene();
                float now = Time.realtimeSinceStartup;
                // Logs at most once every 5 seconds, unless the active scene handle or the number
                // of objects found changes. For example, the count going from 1 to 0 logs at once.
                if (now >= nextScanLog || activeScene.handle != lastScanScene || found.Length != lastFoundCount)
                {
                    info("[Effects] Live scan: activeScene=" + activeScene.name + ", loadedScenes=" + SceneManager.sceneCount + ", "
                        + "FlowermanAI found=" + found.Length + ", tracked=" + attempted.Count + ".");
                    nextScanLog = now + 5f;
                    lastScanScene = activeScene.handle;
                    lastFoundCount = found.Length;
                }
            }
            foreach (UnityEngine.Object obj in found)
            {
                Component enemy = obj as Component;
                if (enemy == null || attempted.ContainsKey(enemy)) continue;
                // Non-solo runs drop inactive candidates, so they restart the one-frame wait when
                // they become enabled. In solo runs the stored frame is refreshed on each inactive
                // scan, so once the Bracken is enabled on a later frame it goes straight to the
                // readiness check.
                if (!enemy.gameObject.activeInHierarchy || (enemy is Behaviour behaviour && !behaviour.isActiveAndEnabled))
                {
                    TraceCandidate(enemy, "skipped for now: GameObject inactive or component disabled");
                    // Solo keeps skipped candidates so a save-created scene can enable
                    // a preexisting Bracken later.
                    if (soloLiveTest) discovered[enemy] = Time.frameCount;
                    else discovered.Remove(enemy);
                    continue;
                }
                // The first active sighting only records the frame. For example, a Bracken seen on
                // frame 100 is tried on the first scan at frame 101 or later, not on a second scan
                // within frame 100.
                if (!discovered.TryGetValue(enemy, out int discoveredFrame))
                {
                    TraceCandidate(enemy, "discovered; waiting one frame for EnemyAI.Start");
                    // wait one frame so game-owned Start can initialize renderer arrays
                    discovered.Add(enemy, Time.frameCount);
                }
                else if (Time.frameCount > discoveredFrame)
                {
                    // It stays in discovered while the arrays are not ready, so the check repeats
                    // on each scan.
                    if (!visibilityReader.IsReady(enemy))
                    {
                        TraceCandidate(enemy, "skipped for now: vanilla renderer arrays are not initialized");
                        continue;
                    }
                    TraceCandidate(enemy, "renderer arrays ready; attempting attachment");
                    // Marked as attempted before Attach runs, so a throwing Attach still counts as
                    // its single try.
                    attempted.Add(enemy, null);
                    discovered.Remove(enemy);
                    try
                    {
                        // The model and the 1/.7 scale are passed only in preview mode. The info
                        // logger is passed only in solo tests.
                        BrackenGameBinding binding = BrackenGameBinding.Attach(enemy, enemyType.Module.ModuleVersionId, assets.Aura, assets.Voice, saturation, strength, warning, standingModelPreview ? assets.Model : null, standingModelPreview ? 1f / .7f : 1f, soloLiveTest ? info : null, true, assets.Music, assets.BoostVoice);
                        attempted[enemy] = binding;
                        if (binding != null) info("[Effects] Attached cosmetics to Bracken " + enemy.GetInstanceID() + "; standingModelPreview=" + standingModelPreview + "; " + binding.ModelPoseStatus + (standingModelPreview ? "; trial height=3.000 m; aura width/depth scale=1.2; height scale=1.500; flame height calm/full=1.200/1.500" : ""));
                        else TraceCandidate(enemy, "skipped: Bracken was already dead");
                    }
                    catch (Exception e) { warning("[Effects] Attachment skipped; vanilla visuals retained. " + e.Message + (soloLiveTest ? " Candidate id=" + enemy.GetInstanceID() + "." : "")); }
                }
            }
        }
        /// <summary>
        /// Does nothing outside solo tests. It also skips a status equal to the last one recorded
        /// for that component.
        /// </summary>
        private void TraceCandidate(Component enemy, string status)
        {
            if (!soloLiveTest || (candidateStatus.TryGetValue(enemy, out string previous) && previous == status)) return;
            candidateStatus[enemy] = status;
            info(string.Format("[Effects] FlowermanAI id={0}, name={1}, scene={2}: {3}.",
                enemy.GetInstanceID(), enemy.name, enemy.gameObject.scene.name, status));
        }
        /// <summary>
        /// Guarded by stopped, so a second call does nothing. Each non-null binding is stopped and
        /// then destroyed before the maps are cleared and the bundle is unloaded.
        /// </summary>
        public void Dispose()
        {
            if (stopped) return;
            stopped = true;
            foreach (BrackenGameBinding binding in attempted.Values) if (binding != null) { binding.Stop(); UnityEngine.Object.Destroy(binding); }
            attempted.Clear();
            discovered.Clear();
            candidateStatus.Clear();
            assets.Dispose();
        }
    }
    /// <summary>
    /// Owns the loaded AssetBundle. Its Dispose unloads the bundle together with its loaded assets
    /// and clears every property.
    /// </summary>
    internal sealed class GojoAssetBundle : IDisposable
    {
        private AssetBundle bundle;
        internal GameObject Model { get; private set; }
        internal GameObject Aura { get; private set; }
        internal AudioClip Voice { get; private set; }
        internal AudioClip Music { get; private set; }
        /// <summary>
        /// True only when the bundle contains the boosted-voice asset name. No clip is loaded for
        /// it here.
        /// </summary>
        internal bool BoostVoice { get; private set; }
        internal string Credits { get; private set; }
        private GojoAssetBundle(AssetBundle bundle, GameObject model, GameObject aura, AudioClip voice, AudioClip music, bool boostVoice, string credits) { this.bundle = bundle; Model = model; Aura = aura; Voice = voice; Music = music; BoostVoice = boostVoice; Credits = credits; }
        /// <summary>
        /// Returns false with a message instead of throwing. That message always starts with the
        /// same prefix and includes the exception type name.
        /// </summary>
        internal static bool TryLoad(string directory, out GojoAssetBundle assets, out string error)
        {
            assets = null; error = null; AssetBundle temp = null;
            try
            {
                if (string.IsNullOrWhiteSpace(directory)) throw new InvalidDataException("A plugin asset directory is required.");
                // The bundle file must sit directly inside the given directory.
                string path = Path.Combine(directory, GojoAssetContract.BundleName);
                if (!File.Exists(path)) throw new FileNotFoundException("Missing gojobracken bundle beside the plugin DLL.");
                temp = AssetBundle.LoadFromFile(path);
                if (temp == null) throw new InvalidDataException("Unity could not open gojobracken. Check the bundle platform, Unity version, or corruption.");
                GameObject model = temp.LoadAsset<GameObject>(GojoAssetContract.Model);
                GameObject aura = temp.LoadAsset<GameObject>(GojoAssetContract.Aura);
                AudioClip voice = temp.LoadAsset<AudioClip>(GojoAssetContract.Voice);
                TextAsset credits = temp.LoadAsset<TextAsset>(GojoAssetContract.Credits);
                // Music is loaded after validation because it is optional. The other four assets
                // are required.
                Validate(model, aura, voice, credits);
                AudioClip music = temp.LoadAsset<AudioClip>(GojoAssetContract.Music);
                // A music clip with no samples is treated as absent. Setting temp to null hands
                // ownership to the new instance, so the finally block does not unload it.
                assets = new GojoAssetBundle(temp, model, aura, voice, music != null && music.samples > 0 ? music : null, temp.Contains(GojoAssetContract.BoostedVoice), credits.text); temp = null; return true;
            }
            catch (Exception exception) { error = "Gojo assets unavailable; keep vanilla Bracken visible. " + exception.GetType().Name + ": " + exception.Message; return false; }
            finally { if (temp != null) temp.Unload(true); }
        }
        /// <summary>
        /// Throws InvalidDataException at the first failed check, in this order: required assets,
        /// model skinning, animators, aura particles, then both prefabs' components and materials.
        /// </summary>
        internal static void Validate(GameObject model, GameObject aura, AudioClip voice, TextAsset credits)
        {
            if (model == null) throw new InvalidDataException("Missing GameObject asset 'gojo'.");
            if (aura == null) throw new InvalidDataException("Missing GameObject asset 'aura'.");
            if (voice == null || voice.samples <= 0 || voice.length <= 0f) throw new InvalidDataException("Missing or empty AudioClip 'domain_expansion'.");
            if (credits == null || string.IsNullOrWhiteSpace(credits.text)) throw new InvalidDataException("Missing or empty TextAsset 'asset_credits'; rebuild with the current exporter.");
            SkinnedMeshRenderer[] skins = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skins.Length == 0) throw new InvalidDataException("Gojo requires a skinned mesh.");
            foreach (SkinnedMeshRenderer skin in skins)
            {
                // Each skinned mesh needs vertices, at least one bone, and exactly one bind pose
                // per bone.
                if (skin.sharedMesh == null || skin.sharedMesh.vertexCount == 0 || skin.bones.Length == 0 || skin.sharedMesh.bindposes.Length != skin.bones.Length) throw new InvalidDataException("Gojo has an empty mesh or inconsistent skin bones/bind poses.");
                foreach (Transform bone in skin.bones) if (bone == null) throw new InvalidDataException("Gojo has a missing skin bone.");
            }
            Animator[] animators = model.GetComponentsInChildren<Animator>(true);
            // Every Animator found, including those on inactive children, must have a controller.
            if (animators.Length == 0) throw new InvalidDataException("Gojo requires an Animator with an animation controller.");
            foreach (Animator animator in animators) if (animator.runtimeAnimatorController == null) throw new InvalidDataException("Gojo Animator is missing its animation controller.");
            if (aura.GetComponentsInChildren<ParticleSystem>(true).Length == 0) throw new InvalidDataException("Aura requires a ParticleSystem.");
            ValidatePrefab(model, GojoAssetContract.Model); ValidatePrefab(aura, GojoAssetContract.Aura);
        }
        /// <summary>
        /// Walks all children, including inactive ones.
        /// </summary>
        private static void ValidatePrefab(GameObject prefab, string name)
        {
            foreach (Transform transform in prefab.GetComponentsInChildren<Transform>(true))
                foreach (Component component in transform.GetComponents<Component>())
                    if (component == null || component is MonoBehaviour) throw new InvalidDataException(name + " contains a missing or custom script: " + transform.name);
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.sharedMaterials.Length == 0) throw new InvalidDataException(name + " has a renderer without materials: " + renderer.name);
                foreach (Material material in renderer.sharedMaterials)
                    if (material == null || material.shader == null || !material.shader.isSupported || material.shader.name == "Hidden/InternalErrorShader") throw new InvalidDataException(name + " has a missing or unsupported material/shader: " + renderer.name);
            }
        }
        /// <summary>
        /// Returns at once when bundle is already null, so repeated calls are harmless.
        /// </summary>
        public void Dispose() { if (bundle == null) return; bundle.Unload(true); bundle = null; Model = Aura = null; Voice = Music = null; Credits = null; }
    }
}
