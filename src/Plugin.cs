/*
 * BepInEx entry point that reads its configuration once at startup and starts only the opt-in
 * subsystems: runtime diagnostics, a rig report export, development cosmetics, a solo live
 * attachment test or an HDRP render preview. Cosmetics, the live test and the render preview
 * exclude one another: the live test replaces the direct cosmetics start, and render preview
 * refuses to run when cosmetics are enabled. Diagnostics, the rig report and directly started
 * cosmetics are driven by one coroutine that samples every half second of real time. The live test
 * and render preview run on their own runner object instead. Stopping the plugin disposes the
 * cosmetics, halts the coroutine and cancels the rig report.
 */
using HarmonyLib;
using BepInEx;
using UnityEngine;
using System;
using System.Diagnostics;
using System.IO;

namespace GojoBracken;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "ElbeRen.GojoBracken";
    public const string PluginName = "Gojo Bracken";
    public const string PluginVersion = "0.3.3";

    /// <summary>
    /// Gives the observer a time base in seconds from when the coroutine starts. Diagnostics and
    /// the rig report receive it as their now value.
    /// </summary>
    private readonly Stopwatch clock = new();
    private RuntimeDiagnostics diagnostics;
    private BrackenRigReport rigReport;
    private Coroutine observations;
    private DevelopmentEffects effects;

    private void Awake()
    {
        // Each value is read once here and the subsystems are built from it, so config edits take
        // effect only after a restart.
        var diagnosticsEnabled = Config.Bind(
            "Diagnostics",
            "Enabled",
            false,
            "Log runtime render settings and Bracken state changes for compatibility testing. Restart after changing.").Value;
        var exportRig = Config.Bind(
            "Diagnostics",
            "ExportBrackenRig",
            false,
            "Export a read-only report from an already-loaded Bracken prefab. Never spawns enemies. Restart after changing.").Value;
        if (diagnosticsEnabled)
            diagnostics = new RuntimeDiagnostics(Logger);
        if (exportRig)
        {
            rigReport = new BrackenRigReport(
                AccessTools.TypeByName("FlowermanAI"),
                Path.Combine(Paths.ConfigPath, "GojoBracken"),
                PluginVersion,
                message => Logger.LogInfo(message),
                message => Logger.LogWarning(message));
        }

        var effectsEnabled = Config.Bind(
            "DevelopmentEffects",
            "Enabled",
            false,
            "Enable development cosmetics. Requires inspected v81 and a validated bundle. Model preview is a separate opt-in. Restart after changing.").Value;
        var standingModelEnabled = Config.Bind(
            "DevelopmentEffects",
            "StandingModelPreview",
            false,
            "Experimental Gojo model replacement with a fixed standing pose and vanilla restoration. Requires Enabled=true. Restart after changing.").Value;
        var angerSaturation = Config.Bind(
            "DevelopmentEffects",
            "AngerSaturation",
            BrackenV81Presentation.DefaultSaturationAnger,
            "Positive cosmetic saturation threshold, not a game anger limit. Restart after changing.").Value;
        var auraStrength = Config.Bind(
            "DevelopmentEffects",
            "AuraStrength",
            1f,
            "Aura intensity from 0 to 3; zero hides the aura but keeps voice events. Restart after changing.").Value;
        var liveTest = Config.Bind(
            "DevelopmentEffects",
            "SoloLiveTest",
            false,
            "Start the private live attachment test after the solo gameplay camera renders.").Value;
        var renderPreviewEnabled = Config.Bind(
            "RenderPreview",
            "Enabled",
            false,
            "Enable local HDRP render checks via request files. Use a solo test profile.").Value;
        // Logged only when some development feature is on, so the default setup logs nothing here
        // beyond the load line.
        if (effectsEnabled || liveTest || renderPreviewEnabled)
        {
            Logger.LogInfo($"[Startup] Effective config: DevelopmentEffects.Enabled={effectsEnabled}, " +
                $"StandingModelPreview={standingModelEnabled}, SoloLiveTest={liveTest}, " +
                $"RenderPreview.Enabled={renderPreviewEnabled}. File={Config.ConfigFilePath}");
        }
        // With both flags set, the live test takes over and effects stays null, so the observer is
        // not started for cosmetics. The live runner creates and scans its own instance instead.
        if (effectsEnabled && liveTest)
        {
            ArmLiveTest(angerSaturation, auraStrength, standingModelEnabled);
        }
        else if (effectsEnabled)
        {
            try
            {
                // A failure here disables only the cosmetics. Diagnostics and the rig report still
                // run.
                effects = DevelopmentEffects.Start(
                    AccessTools.TypeByName("FlowermanAI"),
                    Path.GetDirectoryName(Info.Location),
                    angerSaturation,
                    auraStrength,
                    message => Logger.LogInfo(message),
                    message => Logger.LogWarning(message),
                    standingModelPreview: standingModelEnabled);
            }
            catch (Exception e)
            {
                Logger.LogWarning($"[Effects] Disabled: {e.Message}");
            }
        }
        if (renderPreviewEnabled)
        {
            try
            {
                var enemyType = AccessTools.TypeByName("FlowermanAI");
                // Render preview needs the exact Unity version string and the same game module id
                // as the presentation mapping, and cannot run alongside cosmetics. Any mismatch
                // throws into the warning below.
                if (effectsEnabled || Application.unityVersion != "2022.3.62f2" ||
                    enemyType?.Module.ModuleVersionId != BrackenV81Presentation.SupportedMvid)
                {
                    throw new InvalidOperationException("Requires inspected v81, Unity 2022.3.62f2 and DevelopmentEffects disabled.");
                }
                InGameRenderPreviewRunner.StartPreview(
                    Path.GetDirectoryName(Info.Location),
                    InGameRenderPreview.BindSoloCamera(enemyType.Assembly),
                    message => Logger.LogInfo(message),
                    message => Logger.LogWarning(message));
            }
            catch (Exception e)
            {
                Logger.LogWarning($"[RenderPreview] Disabled: {e.Message}");
            }
        }
        Logger.LogInfo("Gojo Bracken 0.3.3 loaded. Development cosmetics are opt-in.");
        // With nothing to sample, neither the coroutine nor the stopwatch is started.
        if (!diagnosticsEnabled && !exportRig && effects == null)
            return;
        Logger.LogInfo($"[Observer] Starting; diagnostics={diagnosticsEnabled}; rigReport={exportRig}; enabled={enabled}; active={gameObject.activeInHierarchy}");
        clock.Start();
        try
        {
            observations = StartCoroutine(Observe());
        }
        catch (Exception e)
        {
            Logger.LogWarning($"[Observer] Could not start: {e.GetType().Name}: {e.Message}");
            // If the coroutine cannot start, nothing would scan the cosmetics or drive the rig
            // report, so both are released here.
            rigReport?.Cancel("observer could not start");
            effects?.Dispose();
            effects = null;
        }
    }

    private void ArmLiveTest(float saturation, float strength, bool standingModel)
    {
        try
        {
            var enemyType = AccessTools.TypeByName("FlowermanAI");
            // The live test always starts the standing model preview, so that flag must be on in
            // addition to passing the version checks.
            if (!standingModel || Application.unityVersion != "2022.3.62f2" ||
                enemyType?.Module.ModuleVersionId != BrackenV81Presentation.SupportedMvid)
            {
                throw new InvalidOperationException("Requires inspected v81, Unity 2022.3.62f2, and StandingModelPreview enabled.");
            }
            var directory = Path.GetDirectoryName(Info.Location);
            InGameRenderPreviewRunner.StartLiveTest(
                InGameRenderPreview.BindSoloCamera(enemyType.Assembly),
                () =>
                {
                    try
                    {
                        return DevelopmentEffects.Start(enemyType, directory, saturation, strength,
                            message => Logger.LogInfo(message),
                            message => Logger.LogWarning(message), soloLiveTest: true, standingModelPreview: true);
                    }
                    catch (Exception e)
                    {
                        Logger.LogWarning($"[LiveTest] Attachment test could not start: {e.Message}");
                        return null;
                    }
                },
                message => Logger.LogInfo(message),
                message => Logger.LogWarning(message));
        }
        catch (Exception e)
        {
            Logger.LogWarning($"[LiveTest] Disabled: {e.Message}");
        }
    }

    private System.Collections.IEnumerator Observe()
    {
        Logger.LogInfo("[Observer] First sample entered.");
        while (true)
        {
            // Sampled once per pass, so diagnostics and the rig report see the same now.
            var now = (float)clock.Elapsed.TotalSeconds;
            // Each subsystem has its own try block, so one failure stops only that subsystem.
            // Cosmetics and diagnostics are dropped, while the rig report is cancelled with a
            // reason.
            if (effects != null)
            {
                try
                {
                    effects.Scan();
                }
                catch (Exception e)
                {
                    effects.Dispose();
                    effects = null;
                    Logger.LogWarning($"[Effects] Scanning stopped: {e.Message}");
                }
            }
            if (diagnostics != null)
            {
                try { diagnostics.Update(now); }
                catch (Exception e)
                {
                    diagnostics = null;
                    Logger.LogWarning($"[Observer] Diagnostics stopped: {e.GetType().Name}: {e.Message}");
                }
            }
            if (rigReport != null)
            {
                try
                {
                    rigReport.Update(now);
                }
                catch (Exception e)
                {
                    Logger.LogWarning($"[Observer] Rig reporter stopped: {e.GetType().Name}: {e.Message}");
                    rigReport.Cancel("report callback failed");
                }
            }
            // Waits in real time, so the sampling rate does not change with the game's time scale.
            yield return new WaitForSecondsRealtime(0.5f);
        }
    }

    /// <summary>
    /// Can run several times, from disable, destroy and quit. After the first call, effects and
    /// observations are both null, so later calls stop at the null checks.
    /// </summary>
    private void StopObservations(string reason)
    {
        effects?.Dispose();
        effects = null;
        // The rig report is cancelled and the stop logged only when the coroutine was running.
        if (observations == null) return;
        StopCoroutine(observations);
        observations = null;
        clock.Stop();
        rigReport?.Cancel(reason);
        Logger.LogInfo($"[Observer] Stopped: {reason}");
    }

    private void OnDisable()
    {
        StopObservations("plugin disabled");
    }

    private void OnDestroy()
    {
        StopObservations("plugin destroyed");
    }

    private void OnApplicationQuit()
    {
        StopObservations("game closing");
    }
}
