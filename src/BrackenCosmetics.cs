/*
 * Turns one sampled Bracken observation into a cosmetic frame holding a phase, a smoothed aura
 * level, a one-shot voice trigger and a stop flag. BrackenV81Presentation keeps state between
 * calls: whether the last sample was aggro, and the current aura. So Evaluate should run once per
 * sample on one instance per enemy, and Reset or a dead sample clears that state.
 */
using System;

namespace GojoBracken;

internal enum BrackenPhase
{
    Unknown,
    Hunting,
    Retreating,
    Aggro,
    CorpseDragging,
    Killing,
    Dead
}

internal readonly struct BrackenCosmeticFrame
{
    internal readonly BrackenPhase Phase;
    internal readonly float AuraLevel;
    internal readonly bool PlayVoiceLine;
    internal readonly bool StopEffects;
    internal readonly bool UsesPhaseApproximation;

    internal BrackenCosmeticFrame(
        BrackenPhase phase,
        float auraLevel,
        bool playVoice,
        bool stop,
        bool approximate)
    {
        Phase = phase;
        AuraLevel = auraLevel;
        PlayVoiceLine = playVoice;
        StopEffects = stop;
        UsesPhaseApproximation = approximate;
    }
}

internal sealed class BrackenV81Presentation
{
    /// <summary>
    /// Compared with the game module's version id. The constructor rejects any other value, so the
    /// state-index mapping in Evaluate applies only to that build.
    /// </summary>
    internal static readonly Guid SupportedMvid = new("aca1e98d-6f84-4d3f-85cd-22b6f7be2f9b");
    internal const float BaselineAura = .15f;
    internal const float DefaultSaturationAnger = 12f;

    private readonly float saturationAnger;
    private readonly float response;
    private bool wasAggro;
    private float aura = BaselineAura;

    internal BrackenV81Presentation(Guid assemblyMvid, float saturationAnger = DefaultSaturationAnger, float response = 8f)
    {
        if (assemblyMvid != SupportedMvid)
            throw new ArgumentException("State mapping is verified only for the inspected v81 assembly.", nameof(assemblyMvid));
        if (!Finite(saturationAnger) || saturationAnger <= 0f)
            throw new ArgumentOutOfRangeException(nameof(saturationAnger));
        if (!Finite(response) || response <= 0f)
            throw new ArgumentOutOfRangeException(nameof(response));
        this.saturationAnger = saturationAnger;
        this.response = response;
    }

    internal BrackenCosmeticFrame Evaluate(BrackenObservation observation, bool useDetailedAnger, float deltaTime)
    {
        // A dead sample clears the state and returns aura 0 with StopEffects set. Every other
        // sample returns StopEffects false.
        if (observation.Dead)
        {
            Reset();
            return new BrackenCosmeticFrame(BrackenPhase.Dead, 0f, false, true, !useDetailedAnger);
        }

        // State index 2 counts as aggro. Because wasAggro is updated on every sample, the voice
        // trigger fires only on the sample where aggro first becomes true, and not while the
        // Bracken is killing or carrying a body.
        var aggro = observation.StateIndex == 2;
        var aggroStarted = aggro && !wasAggro && !observation.InKillAnimation && !observation.CarryingBody;
        wasAggro = aggro;
        // Kill animation outranks carrying a body, which outranks the state index. Any index other
        // than 0, 1 or 2 gives Unknown.
        var phase = observation.InKillAnimation
            ? BrackenPhase.Killing
            : observation.CarryingBody
                ? BrackenPhase.CorpseDragging
                : observation.StateIndex == 0
                    ? BrackenPhase.Hunting
                    : observation.StateIndex == 1
                        ? BrackenPhase.Retreating
                        : aggro ? BrackenPhase.Aggro : BrackenPhase.Unknown;

        var normalized = useDetailedAnger
            ? Finite(observation.Anger) ? Clamp01(observation.Anger / saturationAnger) : 0f
            : aggro ? 1f : 0f;
        // The aura target spans 0.15 to 1.0. For example, anger 6 with saturation 12 gives
        // normalized 0.5 and a target of 0.575.
        var desired = BaselineAura + .85f * normalized;
        var dt = Finite(deltaTime) ? Math.Max(0f, deltaTime) : 0f;
        // Exponential smoothing that does not depend on frame rate. With response 8 and a 0.5 s
        // step, blend is 1 - e^-4, about 0.98, so the aura closes almost the whole gap in one
        // sample.
        var blend = (float)(1.0 - Math.Exp(-(double)response * dt));
        // Lifts the zero left by Reset back to the baseline before blending, so a revived enemy
        // ramps up from 0.15 rather than from 0.
        aura = Math.Max(BaselineAura, aura);
        aura = Math.Max(BaselineAura, Clamp01(aura + (desired - aura) * blend));
        return new BrackenCosmeticFrame(phase, aura, aggroStarted, false, !useDetailedAnger);
    }

    internal void Reset()
    {
        wasAggro = false;
        aura = 0f;
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
}
