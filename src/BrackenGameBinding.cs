/*
 * Connects a live Bracken enemy component to the cosmetic aura and an optional replacement model,
 * and keeps them in step every LateUpdate. Attach reads the enemy's state and visibility, creates
 * the cosmetic controller and the model attachment, then takes a first sample, undoing everything
 * if any step fails. Sample re-reads state each frame, syncs the model over the hidden vanilla
 * body, hands visibility and an ownership flag to the controller, and stops the binding on any
 * error. BrackenModelAttachment validates the model prefab, freezes it in a standing pose, and on
 * Dispose restores the vanilla renderers' forceRenderingOff values.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace GojoBracken;

/// <summary>
/// Audio filter that doubles every sample of the AudioSource on the same GameObject, e.g. 0.3
/// becomes 0.6; Unity calls it on the audio thread.
/// </summary>
internal sealed class GojoVoiceGain : MonoBehaviour
{
    internal void OnAudioFilterRead(float[] samples, int channels)
    {
        for (int index = 0; index < samples.Length; index++)
            samples[index] *= 2f;
    }
}

internal sealed class BrackenGameBinding : MonoBehaviour
{
    private Component? enemy;
    private BrackenStateReader? reader;
    private BrackenVisibilityReader? visibilityReader;
    /// <summary>
    /// IsOwner property found by reflection on the enemy type; null when it is absent or is not a
    /// readable, non-indexed bool. In that case Apply gets false and a warning is logged once.
    /// </summary>
    private PropertyInfo? owner;
    private BrackenCosmeticController? controller;
    private Action<string>? warning;
    /// <summary>
    /// Ensures the ownership warning is logged at most once per binding.
    /// </summary>
    private bool ownerWarning;
    private bool stopped;
    private BrackenModelAttachment? replacement;
    /// <summary>
    /// Set only when a replacement model exists and passed to the visibility reader. It maps a
    /// vanilla renderer to the forceRenderingOff value recorded before the attachment forced it on.
    /// </summary>
    private Func<Renderer, bool>? forceHidden;
    private Action<string>? traceVisibleLayers;
    /// <summary>
    /// motionLogged limits the motion trace to one line; previousVisiblePosition and sampledTravel
    /// accumulate horizontal travel across visible frames.
    /// </summary>
    private bool motionLogged;
    private Vector3? previousVisiblePosition;
    private float sampledTravel;

    /// <summary>
    /// Any existing model is reported as a fixed pose because UseStandingPose disables its
    /// animators.
    /// </summary>
    internal string ModelPoseStatus => replacement is null
        ? "model disabled"
        : "fixed standing pose";

    /// <summary>
    /// Returns null without attaching anything if the enemy is already dead; every other failure
    /// throws InvalidOperationException after partial work is undone. The controller is created
    /// before the binding, so the catch must shut it down explicitly.
    /// </summary>
    internal static BrackenGameBinding Attach(Component enemy, Guid gameMvid, GameObject? aura,
        AudioClip? voiceClip, float saturationAnger, float auraStrength, Action<string> warning,
        GameObject? modelPrefab = null, float modelScale = 1f,
        Action<string>? traceVisibleLayers = null, bool useV81BodyLayout = false, AudioClip? musicClip = null,
        bool boostVoice = false)
    {
        // The first state read checks that the reader works for this enemy type before anything is
        // created.
        BrackenStateReader stateReader = new(enemy.GetType());
        if (!stateReader.TryRead(enemy, out BrackenObservation observation, out string? error))
            throw new InvalidOperationException(error);
        if (observation.Dead)
            return null!;
        BrackenVisibilityReader attachedVisibilityReader = new(enemy.GetType());
        if (useV81BodyLayout)
            attachedVisibilityReader.SelectV81Body(enemy);
        if (!attachedVisibilityReader.TryRead(enemy, out BrackenVisibility attachedVisibility, out error, null, traceVisibleLayers))
            throw new InvalidOperationException(error);

        // On failure TryCreate has already removed its own controller, so only the error text
        // needs rethrowing.
        if (!BrackenCosmeticController.TryCreate(enemy.transform, gameMvid, aura, voiceClip, saturationAnger, auraStrength,
                out BrackenCosmeticController created, out error, musicClip, boostVoice))
            throw new InvalidOperationException(error);
        BrackenGameBinding? binding = null;
        BrackenModelAttachment? localModel = null;
        try
        {
            // The model is optional; SnapshotRenderers supplies the vanilla body renderers it will
            // hide.
            if (modelPrefab != null)
                localModel = BrackenModelAttachment.Create(enemy.transform, attachedVisibilityReader.SnapshotRenderers(enemy), modelPrefab, attachedVisibility, modelScale);
            // The binding lives on the enemy's GameObject, so its LateUpdate runs while the enemy
            // is active.
            binding = enemy.gameObject.AddComponent<BrackenGameBinding>();
            binding.enemy = enemy;
            binding.reader = stateReader;
            binding.visibilityReader = attachedVisibilityReader;
            binding.controller = created;
            binding.warning = warning;
            binding.traceVisibleLayers = traceVisibleLayers;
            binding.replacement = localModel;
            if (localModel is not null)
                binding.forceHidden = localModel.IsHiddenByGame;
            // Searches non-public members as well; anything other than a readable, non-indexed
            // bool is treated as absent.
            PropertyInfo? isOwner = enemy.GetType().GetProperty("IsOwner", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            binding.owner = isOwner is not null && isOwner.PropertyType == typeof(bool) && isOwner.CanRead &&
                            isOwner.GetIndexParameters().Length == 0 ? isOwner : null;
            // Takes one synchronous sample with zero delta. Sample turns errors into Stop instead
            // of throwing, so the stopped flag is what reveals a failure here.
            binding.Sample(0);
            if (binding.stopped)
                throw new InvalidOperationException("Initial cosmetic sample failed; vanilla visuals restored.");
            return binding;
        }
        catch
        {
            // Dispose puts back the vanilla renderer masks. Stop, Dispose and Shutdown all return
            // early when repeated, so the destroyed binding's OnDestroy redoing them does nothing.
            localModel?.Dispose();
            created.Shutdown();
            UnityEngine.Object.Destroy(created);
            if (binding != null)
                Destroy(binding);
            throw;
        }
    }

    /// <summary>
    /// LateUpdate runs after every Update, so each sample sees the enemy's state for the current
    /// frame.
    /// </summary>
    private void LateUpdate() => Sample(Time.deltaTime);

    /// <summary>
    /// Any exception, whether from the readers, the model sync or the controller, ends the binding
    /// permanently and is reported through warning.
    /// </summary>
    internal void Sample(float deltaTime)
    {
        if (stopped)
            return;
        try
        {
            // A destroyed, inactive or disabled enemy, or a lost controller, ends the binding
            // quietly without a warning.
            if (enemy == null || !enemy.gameObject.activeInHierarchy || controller == null ||
                enemy is Behaviour behaviour && !behaviour.isActiveAndEnabled)
            {
                Stop();
                return;
            }
            if (!reader!.TryRead(enemy, out BrackenObservation observation, out string? error))
                throw new InvalidOperationException(error);
            // A dead enemy gets one final Apply, with ownership off, before the binding stops.
            if (observation.Dead)
            {
                controller.Apply(observation, false, deltaTime);
                Stop();
                return;
            }
            if (!visibilityReader!.TryRead(enemy, out BrackenVisibility visibility, out error, forceHidden, traceVisibleLayers))
                throw new InvalidOperationException(error);
            // Model sync runs before the controller receives the visibility, and it throws if the
            // model was removed, which stops the binding.
            replacement?.Sync(visibility);
            controller.SetVisibility(visibility);
            // Ownership defaults to false; a missing property or a throwing getter logs the
            // one-time warning, and Apply is then called with useDetailedAnger false.
            bool useOwner = false;
            try
            {
                if (owner is not null)
                    useOwner = (bool)owner.GetValue(enemy, null)!;
                else
                    WarnOwnership();
            }
            catch { WarnOwnership(); }
            controller.Apply(observation, useOwner, deltaTime);
            TraceMotion(visibility.Visible, deltaTime);
        }
        catch (Exception exception)
        {
            Stop();
            warning?.Invoke("[Effects] Binding stopped; vanilla visuals restored. " + exception.Message);
        }
    }

    /// <summary>
    /// Logs one line per binding, only when tracing is on and a model exists, once at least 0.25
    /// units of horizontal travel build up over consecutive visible frames. For example, three
    /// frames moving 0.1 each reach 0.3 and log. A hidden frame or zero delta resets the tally.
    /// </summary>
    private void TraceMotion(bool visible, float deltaTime)
    {
        if (traceVisibleLayers is null || motionLogged || replacement is null)
            return;
        if (!visible || deltaTime <= 0)
        {
            previousVisiblePosition = null;
            sampledTravel = 0;
            return;
        }
        Vector3 current = enemy!.transform.position;
        Vector3? previous = previousVisiblePosition;
        previousVisiblePosition = current;
        if (previous is null)
            return;
        // Only horizontal motion counts; vertical movement is projected out.
        float travel = Vector3.ProjectOnPlane(current - previous.Value, Vector3.up).magnitude;
        if (travel > 0.75f)
        {
            // Teleport/reset/network discontinuity; do not report it as locomotion.
            sampledTravel = 0;
            return;
        }
        sampledTravel += travel;
        if (sampledTravel < 0.25f)
            return;

        motionLogged = true;
        // The offsets show how far the model root and the aura object sit from the enemy's own
        // position.
        traceVisibleLayers(FormattableString.Invariant(
            $"[Effects] Motion sample: Bracken id={enemy.GetInstanceID()}, horizontal travel={sampledTravel:F3} m, model anchor offset={Vector3.Distance(current, replacement.WorldPosition):F3} m, aura anchor offset={Vector3.Distance(current, controller!.WorldPosition):F3} m."));
    }

    private void WarnOwnership()
    {
        if (ownerWarning)
            return;
        ownerWarning = true;
        warning?.Invoke("[Effects] Ownership unavailable; using phase approximation for this Bracken.");
    }

    /// <summary>
    /// One-way: it disposes the model, which restores the vanilla renderers, then shuts down and
    /// destroys the controller.
    /// </summary>
    internal void Stop()
    {
        if (stopped)
            return;
        stopped = true;
        replacement?.Dispose();
        if (controller != null)
        {
            controller.Shutdown();
            UnityEngine.Object.Destroy(controller);
        }
    }

    private void OnDisable() => Stop();

    private void OnDestroy() => Stop();
}

/// <summary>
/// Owns the replacement model root and remembers each vanilla body renderer's forceRenderingOff
/// value so that Dispose can put it back.
/// </summary>
internal sealed class BrackenModelAttachment : IDisposable
{
    private GameObject? root;
    private Renderer[] renderers = Array.Empty<Renderer>();
    /// <summary>
    /// Keyed by vanilla renderer, holding its forceRenderingOff from before attachment; a duplicate
    /// renderer in the input makes Add throw, which fails Create.
    /// </summary>
    private readonly Dictionary<Renderer, bool> originalMasks = new();
    private bool[] authoredVisible = Array.Empty<bool>();
    private bool disposed;
    /// <summary>
    /// Set after the first Sync in Create; until then the root is still inactive on purpose, so
    /// Sync skips its activeSelf check.
    /// </summary>
    private bool committed;

    internal Vector3 WorldPosition => root!.transform.position;

    /// <summary>
    /// Validates the prefab and the originals, builds the model under an inactive root so nothing
    /// shows early, applies the pose and the first Sync, then activates the root. Any failure
    /// disposes the half-built attachment and rethrows.
    /// </summary>
    internal static BrackenModelAttachment Create(Transform host, Renderer[] originals, GameObject prefab,
        BrackenVisibility visibility, float modelScale = 1f)
    {
        if (host == null || originals is null || originals.Length == 0)
            throw new ArgumentException("A live anchor and explicit vanilla body renderers are required.");
        Validate(prefab);
        BrackenModelAttachment attachment = new();
        try
        {
            foreach (Renderer original in originals)
            {
                if (original == null || !original.transform.IsChildOf(host))
                    throw new ArgumentException("A vanilla body renderer is missing or outside the enemy hierarchy.");
                attachment.originalMasks.Add(original, original.forceRenderingOff);
            }
            attachment.root = new GameObject("GojoBracken model");
            attachment.root.SetActive(false);
            attachment.root.transform.SetParent(host, false);
            // The scale is applied to the root, so a modelScale of 2 doubles the model in every
            // axis relative to the host.
            attachment.root.transform.localScale = Vector3.one * modelScale;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, attachment.root.transform, false);
            instance.SetActive(true);
            UseStandingPose(attachment.root.transform);
            attachment.renderers = instance.GetComponentsInChildren<Renderer>(true);
            attachment.authoredVisible = Array.ConvertAll(attachment.renderers, renderer => renderer.enabled);
            attachment.Sync(visibility);
            attachment.root.SetActive(true);
            attachment.committed = true;
            return attachment;
        }
        catch
        {
            attachment.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Checks the prefab without instantiating it: a component whitelist, skinned meshes with bind
    /// poses matching bones that lie inside the prefab, animators whose controllers hold clips with
    /// no events, non-empty static meshes, working shaders, and at least one renderer that would
    /// draw.
    /// </summary>
    internal static void Validate(GameObject? prefab)
    {
        if (prefab == null || !prefab.activeSelf)
            throw new ArgumentException("The Gojo model prefab is missing or inactive.");
        foreach (Transform item in prefab.GetComponentsInChildren<Transform>(true))
            foreach (Component component in item.GetComponents<Component>())
                if (component is not Transform and not Animator and not SkinnedMeshRenderer
                    and not MeshRenderer and not MeshFilter)
                    throw new ArgumentException("Gojo model contains a missing or unsupported component: " + item.name);

        SkinnedMeshRenderer[] skins = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        if (skins.Length == 0)
            throw new ArgumentException("Gojo model requires a skinned mesh.");
        foreach (SkinnedMeshRenderer skin in skins)
        {
            if (skin.sharedMesh == null || skin.sharedMesh.vertexCount == 0 || skin.bones.Length == 0 ||
                skin.bones.Length != skin.sharedMesh.bindposes.Length)
                throw new ArgumentException("Gojo skin mesh/bind poses are incomplete.");
            foreach (Transform bone in skin.bones)
                if (bone == null || !bone.IsChildOf(prefab.transform))
                    throw new ArgumentException("Gojo skin has a missing or external bone.");
        }

        Animator[] animators = prefab.GetComponentsInChildren<Animator>(true);
        if (animators.Length == 0)
            throw new ArgumentException("Gojo model requires an Animator.");
        foreach (Animator animator in animators)
        {
            if (animator.runtimeAnimatorController == null)
                throw new ArgumentException("Gojo Animator has no controller.");
            if (animator.runtimeAnimatorController.animationClips.Length == 0)
                throw new ArgumentException("Gojo Animator has no clips.");
            foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
                if (clip == null || clip.events.Length != 0)
                    throw new ArgumentException("Cosmetic model clips must exist and contain no animation events.");
        }

        foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            if (filter.sharedMesh == null || filter.sharedMesh.vertexCount == 0)
                throw new ArgumentException("Gojo model has an empty static mesh.");

        bool drawable = false;
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer.sharedMaterials.Length == 0)
                throw new ArgumentException("Gojo renderer has no materials.");
            foreach (Material material in renderer.sharedMaterials)
                if (material == null || material.shader == null || !material.shader.isSupported ||
                    material.shader.name == "Hidden/InternalErrorShader")
                    throw new ArgumentException("Gojo model has a missing or unsupported material/shader.");
            bool active = true;
            // Walks from the renderer up to the prefab root, stopping at the prefab's parent, so a
            // renderer counts as active only if every node on that path is activeSelf.
            for (Transform? node = renderer.transform; node != null && node != prefab.transform.parent; node = node.parent)
                active &= node.gameObject.activeSelf;
            // One drawable renderer is enough; the others may be disabled or hidden.
            drawable |= active && renderer.enabled && !renderer.forceRenderingOff;
        }
        if (!drawable)
            throw new ArgumentException("Gojo model has no drawable renderer.");
    }

    /// <summary>
    /// Returns the value recorded before attachment, not the current one, which Sync forces to
    /// true. An unknown renderer, or a call after Dispose, throws and so stops the binding.
    /// </summary>
    internal bool IsHiddenByGame(Renderer renderer)
    {
        if (disposed || !originalMasks.TryGetValue(renderer, out bool hidden))
            throw new InvalidOperationException("The vanilla body renderer set changed during model attachment.");
        return hidden;
    }

    internal void Sync(BrackenVisibility visibility)
    {
        // A committed root that has since been deactivated from outside is treated the same as a
        // removed model.
        if (disposed || root == null || committed && !root.activeSelf)
            throw new InvalidOperationException("The Gojo visual was removed or disabled.");
        foreach (Renderer? renderer in renderers)
            if (renderer == null)
                throw new InvalidOperationException("A Gojo renderer was removed.");
        for (int index = 0; index < renderers.Length; index++)
        {
            // Model renderers follow the game's visibility and layer but never show one that the
            // prefab had disabled.
            renderers[index].enabled = authoredVisible[index] && visibility.Visible;
            renderers[index].gameObject.layer = visibility.Layer;
        }
        // The model replaces the vanilla body, so every original renderer stays hidden.
        foreach (Renderer original in originalMasks.Keys)
        {
            if (original == null)
                throw new InvalidOperationException("A vanilla body renderer was removed.");
            original.forceRenderingOff = true;
        }
    }

    /// <summary>
    /// Disables the animators so the model keeps the pose its transforms hold in the prefab, then
    /// yaws the root so the feet-to-toes direction matches its forward. E.g. toes along +X with the
    /// root facing +Z give a signed angle of -90, which turns the toes to +Z.
    /// </summary>
    internal static void UseStandingPose(Transform visual)
    {
        foreach (Animator animator in visual.GetComponentsInChildren<Animator>(true))
            animator.enabled = false;
        Transform[] bones = visual.GetComponentsInChildren<Transform>(true);
        Transform? leftFoot = Array.Find(bones, bone => bone.name == "leftFoot");
        Transform? rightFoot = Array.Find(bones, bone => bone.name == "rightFoot");
        Transform? leftToe = Array.Find(bones, bone => bone.name == "leftFootToe");
        Transform? rightToe = Array.Find(bones, bone => bone.name == "rightFootToe");
        // If any of the four named bones is missing, the animators stay off but no turn is
        // applied.
        if (leftFoot == null || rightFoot == null || leftToe == null || rightToe == null)
            return;
        Vector3 authoredForward = Vector3.ProjectOnPlane(
            leftToe.position - leftFoot.position + rightToe.position - rightFoot.position,
            Vector3.up);
        Vector3 currentForward = Vector3.ProjectOnPlane(visual.forward, Vector3.up);
        // Near-zero vectors, such as toes straight above the feet, have no usable direction, so
        // the turn is skipped.
        if (authoredForward.sqrMagnitude > 0.0001f && currentForward.sqrMagnitude > 0.0001f)
            visual.rotation = Quaternion.AngleAxis(
                Vector3.SignedAngle(authoredForward, currentForward, Vector3.up), Vector3.up) * visual.rotation;
    }

    /// <summary>
    /// Runs once; it deactivates and destroys the model, then gives every vanilla renderer that
    /// still exists its original forceRenderingOff back.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        if (root != null)
        {
            root.SetActive(false);
            UnityEngine.Object.Destroy(root);
        }
        foreach (KeyValuePair<Renderer, bool> original in originalMasks)
            if (original.Key != null)
                original.Key.forceRenderingOff = original.Value;
        originalMasks.Clear();
    }
}
