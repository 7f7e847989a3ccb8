/*
 * Waits for the solo gameplay camera to finish rendering, then builds one persistent runner
 * object. That runner either drives a live attachment test or polls a render-preview request file.
 * Arm hooks the render pipeline's end-of-camera event once per process. Each matching render then
 * either returns because a runner is already active, or creates a runner (or clears a stale one)
 * and hands it to the mode-specific configure step. The runner's Update polls every half second,
 * LateUpdate advances preview animation each frame, and its disable and destroy handlers release
 * the live effects, the preview and the static instance slot.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace GojoBracken;

internal sealed class InGameRenderPreviewRunner : MonoBehaviour
{
    /// <summary>
    /// Read by the bootstrap callback to tell whether a runner already exists. It is cleared in
    /// OnDestroy only by the runner stored in it.
    /// </summary>
    private static InGameRenderPreviewRunner instance;
    private static Action<ScriptableRenderContext, Camera> cameraRendered;
    private InGameRenderPreview preview;
    private Func<DevelopmentEffects> openLive;
    private Action<string> liveWarning;
    private Func<Camera> soloCamera;
    private DevelopmentEffects live;
    private bool attemptedLive;
    private bool liveWasReady;
    private string logTag;
    private Action<string> info;
    private float nextPoll;
    private float nextHeartbeat;
    private int pollCount;

    internal static void StartPreview(
        string directory,
        Func<Camera> soloCamera,
        Action<string> info,
        Action<string> warning)
    {
        Arm("[RenderPreview]", soloCamera, info, warning, runner =>
        {
            runner.preview = new InGameRenderPreview(directory, soloCamera, info, warning);
            info($"[RenderPreview] Solo gameplay camera rendered in {SceneManager.GetActiveScene().name}. " +
                $"Runner {runner.GetInstanceID()} watching: {runner.preview.RequestPath}");
        });
    }

    internal static void StartLiveTest(
        Func<Camera> soloCamera,
        Func<DevelopmentEffects> openLive,
        Action<string> info,
        Action<string> warning)
    {
        Arm("[LiveTest]", soloCamera, info, warning, runner =>
        {
            runner.soloCamera = soloCamera;
            runner.openLive = openLive;
            runner.liveWarning = warning;
            info("[LiveTest] Solo camera rendered. Waiting for live Bracken attachment.");
        });
    }

    private static void Arm(
        string tag,
        Func<Camera> soloCamera,
        Action<string> info,
        Action<string> warning,
        Action<InGameRenderPreviewRunner> configure)
    {
        // Only the first Arm call takes effect until StopBootstrap runs. A second StartPreview or
        // StartLiveTest is ignored, and its configure step never runs.
        if (cameraRendered != null) return;
        float nextAttempt = 0f;
        cameraRendered = (_, renderedCamera) =>
        {
            // Checked before the throttle, so once a runner is active every render returns here
            // without calling the camera lookup.
            if (instance != null && instance.isActiveAndEnabled) return;
            float now = Time.realtimeSinceStartup;
            if (now < nextAttempt ||
                renderedCamera == null ||
                renderedCamera.cameraType != CameraType.Game) return;
            try
            {
                if (renderedCamera != soloCamera()) return;
                // Allows at most one bootstrap step per second of real time, whether that step
                // builds a runner, clears one or fails.
                nextAttempt = now + 1f;
                // An existing but inactive or disabled runner is destroyed and this attempt ends.
                // The next matching render, at least a second later, builds a fresh one after
                // OnDestroy has cleared the slot.
                if (instance != null)
                {
                    UnityEngine.Object.Destroy(instance.gameObject);
                    return;
                }
                var go = new GameObject("GojoBracken render preview runner");
                // Kept across scene loads so scene changes do not end polling. OnSceneLoaded is
                // subscribed here and removed in OnDestroy.
                UnityEngine.Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<InGameRenderPreviewRunner>();
                instance.info = info;
                instance.logTag = tag;
                SceneManager.sceneLoaded += instance.OnSceneLoaded;
                configure(instance);
            }
            catch (Exception e)
            {
                nextAttempt = now + 1f;
                // A runner whose setup failed is destroyed, so a later attempt builds a fresh one.
                if (instance != null) UnityEngine.Object.Destroy(instance.gameObject);
                warning($"{tag} Camera bootstrap failed: {e.Message}");
            }
        };
        RenderPipelineManager.endCameraRendering += cameraRendered;
        Application.quitting += StopBootstrap;
        info($"{tag} Armed. Waiting for the solo gameplay camera to render.");
    }

    private static void StopBootstrap()
    {
        RenderPipelineManager.endCameraRendering -= cameraRendered;
        Application.quitting -= StopBootstrap;
        cameraRendered = null;
    }

    private void Update()
    {
        float now = Time.unscaledTime;
        if (now < nextPoll) return;
        // Both modes poll at most twice per second of unscaled time, so pausing or a changed time
        // scale does not slow them.
        nextPoll = now + 0.5f;
        // A runner with openLive set runs only the live test. Once a live failure clears openLive,
        // preview is still null in that mode, so Update returns early from then on.
        if (openLive != null)
        {
            try
            {
                // Losing the camera tears down the live effects and clears attemptedLive, so
                // openLive runs again once the camera returns. The suspension message is logged
                // only on the change from ready to unready.
                if (soloCamera() == null)
                {
                    live?.Dispose();
                    live = null;
                    attemptedLive = false;
                    if (liveWasReady) info("[LiveTest] Scan suspended: solo gameplay camera unavailable.");
                    liveWasReady = false;
                    return;
                }
                if (!liveWasReady) info("[LiveTest] Solo gameplay camera available. Starting scan loop.");
                liveWasReady = true;
                // openLive runs once per period of camera availability. If it returns null, Scan
                // is skipped, and no retry happens until the camera goes away and comes back.
                if (!attemptedLive)
                {
                    attemptedLive = true;
                    live = openLive();
                }
                ++pollCount;
                live?.Scan();
            }
            catch (Exception e)
            {
                live?.Dispose();
                live = null;
                // Clearing openLive ends live testing for this runner permanently.
                openLive = null;
                liveWarning($"[LiveTest] Stopped: {e.Message}");
            }
            return;
        }
        if (preview == null) return;
        ++pollCount;
        // Logs a heartbeat on the first poll and then at most every 15 seconds. OnSceneLoaded
        // zeroes nextHeartbeat to force one on the next poll after each scene load.
        if (pollCount == 1 || now >= nextHeartbeat)
        {
            nextHeartbeat = now + 15f;
            info($"[RenderPreview] Runner {GetInstanceID()} poll {pollCount}, " +
                $"active scene={SceneManager.GetActiveScene().name}, " +
                $"request present={File.Exists(preview.RequestPath)}.");
        }
        preview.Poll();
    }

    private void LateUpdate()
    {
        // Uses scaled frame time, unlike the polling in Update.
        preview?.TickWalk(Time.deltaTime);
        preview?.TickCycle(Time.deltaTime);
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        info($"{logTag} Runner {GetInstanceID()} saw scene load: {scene.name} ({mode}). Polls so far: {pollCount}.");
        nextHeartbeat = 0f;
    }

    private void OnDisable()
    {
        live?.Dispose();
        live = null;
        info?.Invoke($"{logTag} Runner {GetInstanceID()} disabled after {pollCount} polls, active scene={SceneManager.GetActiveScene().name}.");
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        info?.Invoke($"{logTag} Runner {GetInstanceID()} destroyed after {pollCount} polls.");
        preview?.Dispose();
        // Frees the slot so a later matching camera render can build a new runner.
        if (instance == this) instance = null;
    }
}
