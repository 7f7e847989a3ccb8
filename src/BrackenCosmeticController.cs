/*
 * Attaches a particle aura, a positional voice line and optional looping music under a host
 * transform, then drives them each frame from a presentation evaluator. TryCreate validates its
 * inputs, builds a hidden child holding a copy of the aura prefab, records each particle system's
 * emission rates and bursts, and switches every renderer off before activating the child. Apply
 * passes an observation to the presentation and scales emission, burst probability, renderer
 * visibility, shader floats and music volume by the resulting aura level. It also restarts the
 * voice and music when a line is requested. Shutdown is one-way: once stopped, Apply does nothing
 * and the effects object is destroyed.
 */
#nullable enable
using System;
using UnityEngine;

namespace GojoBracken;

internal sealed class BrackenCosmeticController : MonoBehaviour
{
    /// <summary>
    /// Turns each observation into a frame; it stays null until TryCreate fills it, so Apply
    /// returns early on a component that was never set up.
    /// </summary>
    private BrackenV81Presentation? presentation;
    private GameObject? effects;
    private ParticleSystem[]? particles;
    /// <summary>
    /// Parallel arrays indexed like particles. The rate multipliers and bursts taken from the
    /// prefab are never changed and serve as the base for scaling. scaledBursts holds reusable
    /// copies whose probabilities Apply rewrites every frame.
    /// </summary>
    private float[]? timeRates;
    private float[]? distanceRates;
    private ParticleSystem.Burst[][]? bursts;
    private ParticleSystem.Burst[][]? scaledBursts;
    /// <summary>
    /// renderers, visible and properties share one index; visible holds each renderer's enabled
    /// flag as it was in the prefab, so Apply never shows a renderer the prefab had disabled.
    /// </summary>
    private Renderer[]? renderers;
    private bool[]? visible;
    private MaterialPropertyBlock[]? properties;
    private const float BalancedVoiceVolume = 0.95493f;
    private const float BalancedMusicVolume = 0.32137f;
    private AudioSource? voice;
    private AudioSource? music;
    /// <summary>
    /// Apply sets music volume to purpleIntensity * musicMaxVolume, so at full purple intensity
    /// with boostVoice the music plays at BalancedMusicVolume.
    /// </summary>
    private float musicMaxVolume = 1f;
    private float strength;
    /// <summary>
    /// Set by Shutdown and never cleared, so a controller cannot be restarted.
    /// </summary>
    private bool stopped;
    /// <summary>
    /// Game-side visibility and layer, stored by SetVisibility and copied onto the aura renderers
    /// on the next Apply.
    /// </summary>
    private bool visibleByGame = true;
    private int gameLayer;
    internal int VoiceRequests { get; private set; }
    internal BrackenCosmeticFrame LastFrame { get; private set; }

    /// <summary>
    /// Reports failure through the return value and error text instead of throwing; any half-built
    /// controller is shut down and destroyed first, so the host ends up without a controller.
    /// </summary>
    internal static bool TryCreate(Transform host, Guid gameMvid, GameObject auraPrefab, AudioClip voiceClip,
        float saturationAnger, float auraStrength, out BrackenCosmeticController? controller, out string? error,
        AudioClip? musicClip = null, bool boostVoice = false)
    {
        controller = null;
        error = null;
        BrackenCosmeticController? created = null;
        try
        {
            if (host == null || !host.gameObject.activeInHierarchy)
                throw new ArgumentException("A live, active visual anchor is required.");
            // Keeps one controller per anchor; a second attach fails here rather than stacking
            // auras.
            if (host.GetComponent<BrackenCosmeticController>() != null)
                throw new InvalidOperationException("This anchor already has a cosmetic controller.");
            BrackenV81Presentation newPresentation = new(gameMvid, saturationAnger, 8f);
            if (float.IsNaN(auraStrength) || float.IsInfinity(auraStrength) || auraStrength < 0 || auraStrength > 3)
                throw new ArgumentOutOfRangeException(nameof(auraStrength), "Aura strength must be between 0 and 3.");
            if (auraPrefab == null || auraPrefab.GetComponentsInChildren<ParticleSystem>(true).Length == 0)
                throw new ArgumentException("An aura prefab with particles is required.");
            if (voiceClip == null || voiceClip.samples <= 0)
                throw new ArgumentException("A nonempty voice clip is required.");
            // Whitelist scan over every component in the prefab, including inactive children; a
            // null entry for a missing script also fails the type pattern and is rejected.
            foreach (Transform item in auraPrefab.GetComponentsInChildren<Transform>(true))
                foreach (Component component in item.GetComponents<Component>())
                    if (component is not Transform and not ParticleSystem and not ParticleSystemRenderer
                        and not MeshRenderer and not MeshFilter)
                        throw new ArgumentException("Aura contains an unsupported or missing component on " + item.name);

            // From here on the component exists, so any later exception must go through the catch
            // that shuts it down.
            created = host.gameObject.AddComponent<BrackenCosmeticController>();
            created.presentation = newPresentation;
            created.strength = auraStrength;
            created.effects = new GameObject("GojoBracken cosmetics");
            created.effects.transform.SetParent(host, false);
            // Stretches the aura taller than it is wide; with scalingMode set to Hierarchy below,
            // the particles pick up this scale.
            created.effects.transform.localScale = new Vector3(1.2f, 1.5f, 1.2f);
            // Kept inactive while being built so nothing under it runs or renders until set-up
            // finishes; it is re-enabled only at the very end.
            created.effects.SetActive(false);
            GameObject purpleAura = UnityEngine.Object.Instantiate(auraPrefab, created.effects.transform, false);
            purpleAura.SetActive(true);
            created.particles = purpleAura.GetComponentsInChildren<ParticleSystem>(true);
            created.timeRates = new float[created.particles.Length];
            created.distanceRates = new float[created.particles.Length];
            created.bursts = new ParticleSystem.Burst[created.particles.Length][];
            created.scaledBursts = new ParticleSystem.Burst[created.particles.Length][];
            for (int i = 0; i < created.particles.Length; i++)
            {
                ParticleSystem particle = created.particles[i];
                ParticleSystem.MainModule main = particle.main;
                main.playOnAwake = false;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                // Clears anything already emitted; Apply starts a system again only when intensity
                // is above zero.
                particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.EmissionModule emission = particle.emission;
                created.timeRates[i] = emission.rateOverTimeMultiplier;
                created.distanceRates[i] = emission.rateOverDistanceMultiplier;
                // Bursts can only be read through GetBursts; the clone gives Apply a separate
                // array of copied structs to edit, so the prefab probabilities stay intact as the
                // base.
                ParticleSystem.Burst[] authored = new ParticleSystem.Burst[emission.burstCount];
                emission.GetBursts(authored);
                created.bursts[i] = authored;
                created.scaledBursts[i] = (ParticleSystem.Burst[])authored.Clone();
            }
            created.renderers = purpleAura.GetComponentsInChildren<Renderer>(true);
            // The prefab's enabled flags are captured before every renderer is turned off.
            created.visible = Array.ConvertAll(created.renderers, renderer => renderer.enabled);
            created.properties = Array.ConvertAll(created.renderers, _ => new MaterialPropertyBlock());
            foreach (Renderer renderer in created.renderers)
                renderer.enabled = false;
            // Audio sources are children of the effects object, so destroying it in Shutdown
            // removes them too.
            created.voice = created.CreateAudioSource(voiceClip, false);
            if (boostVoice)
            {
                // GojoVoiceGain doubles this source's samples; the voice volume and the music cap
                // are changed together with it.
                created.voice.gameObject.AddComponent<GojoVoiceGain>();
                created.voice.volume = BalancedVoiceVolume;
                created.musicMaxVolume = BalancedMusicVolume;
            }
            // Music is optional; a null or empty clip leaves music null, which Apply checks before
            // using it.
            if (musicClip != null && musicClip.samples > 0)
                created.music = created.CreateAudioSource(musicClip, true);
            created.effects.SetActive(true);
            controller = created;
            return true;
        }
        catch (Exception exception)
        {
            // Shutdown runs before Destroy so the effects go away at once; the OnDestroy call that
            // follows is a no-op because stopped is already set.
            if (created != null)
            {
                created.Shutdown();
                Destroy(created);
            }
            error = "Cosmetic attachment failed; keep vanilla Bracken visible. " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Builds a fully 3D source under the effects object with no Doppler and logarithmic rolloff
    /// between 2 and 25 units. It needs effects to exist, so it is only called inside TryCreate.
    /// </summary>
    private AudioSource CreateAudioSource(AudioClip clip, bool loop)
    {
        GameObject owner = new(loop ? "Gojo aggro music" : "Gojo voice line");
        owner.transform.SetParent(effects!.transform, false);
        AudioSource source = owner.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = loop;
        source.clip = clip;
        source.spatialBlend = 1f;
        source.dopplerLevel = 0;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = 2f;
        source.maxDistance = 25f;
        return source;
    }

    /// <summary>
    /// Per-frame driver. The frame's aura level times strength gives intensity; for example, level
    /// 1 with strength 1.5 gives 1.5, so emission runs at 150% of the prefab rates while burst
    /// probability is clamped at its original value.
    /// </summary>
    internal void Apply(BrackenObservation observation, bool useDetailedAnger, float deltaTime)
    {
        if (stopped || presentation is null)
            return;
        LastFrame = presentation.Evaluate(observation, useDetailedAnger, deltaTime);
        if (LastFrame.StopEffects || effects == null)
        {
            Shutdown();
            return;
        }

        float intensity = LastFrame.AuraLevel * strength;
        // Maps the aura level above the baseline over a 0.85 span into 0..1: it is 0 at the
        // baseline and 0.5 at baseline + 0.425. It drives the shader _Strength and the music
        // volume.
        float purpleIntensity = Mathf.Clamp01((LastFrame.AuraLevel - BrackenV81Presentation.BaselineAura) / 0.85f);
        for (int i = 0; i < particles!.Length; i++)
        {
            ParticleSystem particle = particles[i];
            // A particle system destroyed from outside ends the whole controller rather than
            // leaving a partial aura.
            if (particle == null)
            {
                Shutdown();
                return;
            }
            ParticleSystem.EmissionModule emission = particle.emission;
            emission.rateOverTimeMultiplier = timeRates![i] * intensity;
            emission.rateOverDistanceMultiplier = distanceRates![i] * intensity;
            ParticleSystem.Burst[] scaled = scaledBursts![i];
            for (int b = 0; b < scaled.Length; b++)
                scaled[b].probability = bursts![i][b].probability * Mathf.Clamp01(intensity);
            emission.SetBursts(scaled);
            // At zero intensity systems are stopped and cleared so no particles linger; Play is
            // called only on active systems that are not already playing, so they are not
            // restarted every frame.
            if (intensity == 0f)
                particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            else if (particle.gameObject.activeInHierarchy && !particle.isPlaying)
                particle.Play(false);
        }
        for (int i = 0; i < renderers!.Length; i++)
        {
            Renderer? renderer = renderers[i];
            if (renderer == null)
            {
                Shutdown();
                return;
            }
            // A renderer shows only if the prefab enabled it, the aura is above zero and the game
            // reports the Bracken as visible.
            renderer.enabled = visible![i] && intensity > 0 && visibleByGame;
            renderer.gameObject.layer = gameLayer;
            // Reads the existing block first so other values already on the renderer survive when
            // the two floats are written.
            renderer.GetPropertyBlock(properties![i]);
            properties[i].SetFloat("_Strength", purpleIntensity);
            properties[i].SetFloat("_Intensity", strength);
            renderer.SetPropertyBlock(properties[i]);
        }
        if (music != null)
        {
            music.volume = purpleIntensity * musicMaxVolume;
            // Music stops whenever the observed state index is not 2; it is only started together
            // with a voice line.
            if (observation.StateIndex != 2 && music.isPlaying)
                music.Stop();
        }
        // Stop before Play restarts the line from its beginning if it is still playing.
        if (LastFrame.PlayVoiceLine)
        {
            VoiceRequests++;
            voice!.Stop();
            voice.Play();
            if (music != null)
                music.Play();
        }
    }

    /// <summary>
    /// One-way and safe to repeat; OnDisable and OnDestroy also call it. The null checks let it run
    /// on a partly built controller from the TryCreate catch.
    /// </summary>
    internal void Shutdown()
    {
        if (stopped)
            return;
        stopped = true;
        presentation?.Reset();
        if (voice != null) voice.Stop();
        if (music != null) music.Stop();
        if (particles != null)
            foreach (ParticleSystem? particle in particles)
                if (particle != null)
                    particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        if (effects != null)
        {
            effects.SetActive(false);
            Destroy(effects);
        }
    }

    internal Vector3 WorldPosition => effects!.transform.position;

    /// <summary>
    /// The layer is checked against Unity's 0..31 range; both values take effect on the next Apply.
    /// </summary>
    internal void SetVisibility(BrackenVisibility visibility)
    {
        if (visibility.Layer < 0 || visibility.Layer > 31)
            throw new ArgumentOutOfRangeException(nameof(visibility));
        visibleByGame = visibility.Visible;
        gameLayer = visibility.Layer;
    }

    /// <summary>
    /// Disabling the component, not only destroying it, tears everything down, and that cannot be
    /// undone.
    /// </summary>
    private void OnDisable() => Shutdown();

    private void OnDestroy() => Shutdown();
}
