/*
 * Drives an in-game preview of a bundled model and its aura from a request file beside the plugin.
 * Poll reads one keyword from that file. For placement requests it waits until a solo gameplay
 * camera exists, then deletes the file and dispatches to Show, StartWalk, StartCycle, ChangeHeight
 * or Clear. Placement loads the asset bundle once and raycasts for a deck under a point ahead of
 * the camera; it then scales the model to a standing height, lifts it onto that deck and builds a
 * cosmetic controller. TickWalk and TickCycle advance a queued walk or phase cycle from the deltas
 * they receive, and each path tears everything down through Clear when the camera or scene
 * changes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace GojoBracken
{
    // Local v81 render fixture, disabled unless its exact file is present.
    sealed internal class InGameRenderPreview : IDisposable
    {
        internal const string BundleName = "gojobracken-hdrp-material-check";
        private const string RequestName = "gojobracken-preview.request";
        /// <summary>
        /// Layer mask shared by the primary floor probe and the walk checks: every layer except
        /// layer 2.
        /// </summary>
        private const int floorMask = ~(1 << 2);

        /// <summary>
        /// Sequence replayed by TickCycle, one entry per hold: phase number, anger on the 0–12
        /// scale used in the logs, and a calm flag. Phase 2 entries also set the third observation
        /// flag. The non-calm phase 2 entries hold for cycleAggroHold; every other entry holds for
        /// 2.5 s.
        /// </summary>
        private static readonly (int Phase, float Anger, bool Calm)[] CyclePhases =
        {
            (0, 0f, false), (1, 4f, false), (2, 12f, false), (2, 6f, true),
            (1, 2f, false), (2, 12f, false), (0, 0f, false)
        };

        private readonly string directory;
        private readonly Func<Camera> soloCamera;
        private readonly Action<string> info;
        private readonly Action<string> warning;
        /// <summary>
        /// Survives Clear so later placements reuse the open bundle; only Dispose unloads it.
        /// </summary>
        private AssetBundle bundle;
        private GameObject anchor;
        private GameObject visual;
        /// <summary>
        /// Hit chosen by FindDeck; its point and collider are the floor reference for AlignHeight
        /// and the walk checks. It is reset to default by Clear, which is how ChangeHeight detects
        /// that nothing is placed.
        /// </summary>
        private RaycastHit deck;
        /// <summary>
        /// Generated clip owned by this class and destroyed in Clear; stays null when the bundle
        /// supplies a voice clip.
        /// </summary>
        private AudioClip previewClip;
        private Camera camera;
        /// <summary>
        /// Handle of the scene active at placement; IsCurrentSession compares it with the active
        /// scene to detect a scene change.
        /// </summary>
        private int sceneHandle;
        /// <summary>
        /// Suppresses repeated log lines while a request waits for a camera; reset when the file is
        /// gone or has been handled.
        /// </summary>
        private bool waitingLogged;
        private BrackenCosmeticController controller;
        private bool walking;
        private float walkTime;
        private float maxAuraOffset;
        private Vector3 walkStart;
        private Vector3 walkEnd;
        /// <summary>
        /// Index into CyclePhases; -1 means no cycle is running.
        /// </summary>
        private int cycleIndex = -1;
        /// <summary>
        /// Controller's VoiceRequests count when the current phase began, so each phase sample
        /// reports only its own new requests.
        /// </summary>
        private int cycleVoiceAtStart;
        private float cycleTime;
        /// <summary>
        /// Hold time for aggro phases: 2.5 s, or the voice clip length plus 0.25 s when that is
        /// longer.
        /// </summary>
        private float cycleAggroHold;
        private string cycleAudio;

        internal InGameRenderPreview(string directory, Func<Camera> soloCamera,
			Action<string> info, Action<string> warning)
        {
            this.directory = directory;
            this.soloCamera = soloCamera;
            this.info = info;
            this.warning = warning;
            info("[RenderPreview] Ready for calm, full, walk, cycle, height, or clear requests beside the plugin DLL.");
        }

        // Probes the v81 camera graph once instead of repeatedly scanning MonoBehaviours.
        internal static Func<Camera> BindSoloCamera(Assembly game)
        {
            // throwOnError is true, so a missing type throws here instead of yielding null.
            Type startType = game.GetType("StartOfRound", true);
            Type playerType = game.GetType("GameNetcodeStuff.PlayerControllerB", true);
            PropertyInfo instance = startType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
            FieldInfo connected = startType.GetField("connectedPlayersAmount",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            FieldInfo local = startType.GetField("localPlayerController",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            FieldInfo gameplay = playerType.GetField("gameplayCamera",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // Each member must exist with the exact expected type. A missing member makes the
            // null-conditional compare unequal and reach the same exception, so the returned
            // delegate can cast without further checks.
            if (instance?.PropertyType != startType || connected?.FieldType != typeof(int)
                || local?.FieldType != playerType || gameplay?.FieldType != typeof(Camera))
                throw new InvalidOperationException("The v81 solo camera members are unavailable.");

            return () =>
            {
                Component round = instance.GetValue(null) as Component;
                // Returns null when there is no round instance or connectedPlayersAmount is not
                // zero, so only a solo session yields a camera. Callers treat null as "not ready
                // yet".
                if (round == null || (int)connected.GetValue(round) != 0) return null;
                Component player = local.GetValue(round) as Component;
                return player != null ? gameplay.GetValue(player) as Camera : null;
            };
        }

        internal string RequestPath =>
            Path.Combine(directory, RequestName);

        internal void Poll()
        {
            string request = RequestPath;
            // File errors only warn and leave any placed preview alone; any other failure removes
            // the preview through Clear.
            try
            {
                // A preview left from an earlier scene or camera is removed on every poll, even
                // when no request file exists.
                if (anchor != null && !IsCurrentSession()) Clear();
                if (!File.Exists(request)) { waitingLogged = false; return; }
                string value = File.ReadAllText(request).Trim().ToLowerInvariant();
                if (!waitingLogged) info("[RenderPreview] Found request file.");
                // Only requests that place a new model wait for a camera. The file stays in place
                // and is rechecked on the next poll, while clear and height requests run at once.
                if (value is "calm" or "full" or "walk" or "cycle")
                {
                    Camera c = soloCamera();
                    if (c == null || !c.isActiveAndEnabled)
                    {
                        if (!waitingLogged)
                            info("[RenderPreview] Request queued. Waiting for a solo gameplay camera.");
                        waitingLogged = true;
                        return;
                    }
                }
                waitingLogged = false;
                // Deleted before dispatch, so a request that throws is not retried.
                File.Delete(request);
                switch (value)
                {
                case "calm": Show(0f); break;
                case "full": Show(12f); break;
                case "walk": StartWalk(); break;
                case "cycle": StartCycle(); break;
                case "clear": Clear(); info("[RenderPreview] Cleared."); break;
                default:
                    // The input is already trimmed and lowercased; Substring(7) drops the seven
                    // characters of "height ", so "height 1.85" passes "1.85".
                    if (value.StartsWith("height ", StringComparison.Ordinal))
                        ChangeHeight(value.Substring(7));
                    else warning("[RenderPreview] Expected calm, full, walk, cycle, height <metres>, or clear.");
                    break;
                }
            }
            catch (IOException exception) { warning($"[RenderPreview] File operation failed: {exception.Message}"); }
            catch (Exception exception) { Clear(); warning($"[RenderPreview] Preview failed: {exception.Message}"); }
        }

        // A single bundle placement proves the final compiled-file shading path.
        private void Show(float anger, bool testTone = false)
        {
            // Every placement stops a running walk or cycle; StartWalk and StartCycle set their
            // own state only after Show returns.
            walking = false;
            cycleIndex = -1;
            RenderPipelineAsset pipeline = GraphicsSettings.currentRenderPipeline;
            // The pipeline is matched by its type name, which needs no compile-time reference to
            // the HDRP assembly; a missing or different pipeline throws.
            if (pipeline == null || pipeline.GetType().FullName != "UnityEngine.Rendering.HighDefinition.HDRenderPipelineAsset")
            {
                throw new InvalidOperationException("An active HDRP camera is required.");
            }

            // The model is built only when nothing is placed. Later calm or full requests reuse it
            // and only reapply anger, so testTone matters only on the first placement after Clear.
            if (anchor == null) Create(testTone);
            controller.Apply(new BrackenObservation(0, anger, false, false, false, false), true, 10f);
            info($"[RenderPreview] Applied anger {anger:0}/12, aura {controller.LastFrame.AuraLevel:0.00}, " +
                $"scene={SceneManager.GetActiveScene().name}, HDRP, {QualitySettings.activeColorSpace}, {SystemInfo.graphicsDeviceType}.");
        }

        private void Create(bool testTone)
        {
            // Stored so IsCurrentSession can detect that the gameplay camera was replaced or
            // disabled.
            camera = soloCamera();
            if (camera == null || !camera.isActiveAndEnabled)
            {
                throw new InvalidOperationException("No active solo gameplay camera. Enter a solo ship and retry.");
            }

            // Flattens the view direction onto the horizontal plane. Looking nearly straight up or
            // down leaves a length under 0.1 (squared 0.01) and gives no usable facing.
            Vector3 forward = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.01f) throw new InvalidOperationException("Look horizontally before placing the preview.");
            forward.Normalize();

            if (bundle == null) bundle = AssetBundle.LoadFromFile(Path.Combine(directory, BundleName));
            if (bundle == null) throw new InvalidOperationException($"Could not open {BundleName}.");
            GameObject source = bundle.LoadAsset<GameObject>(GojoAssetContract.Model);
            GameObject aura = bundle.LoadAsset<GameObject>(GojoAssetContract.Aura);
            BrackenModelAttachment.Validate(source);
            if (aura == null) throw new InvalidOperationException("The preview bundle is missing the aura.");

            // First guess at floor level: 3.5 m ahead of and 1.55 m below the camera. FindDeck
            // replaces it with a real hit, and AlignHeight moves the anchor onto that hit.
            Vector3 estimatedFeet = camera.transform.position + forward * 3.5f - Vector3.up * 1.55f;

            deck = FindDeck(estimatedFeet);
            sceneHandle = SceneManager.GetActiveScene().handle;
            anchor = new GameObject("GojoBracken local HDRP preview");
            anchor.transform.position = estimatedFeet;
            // Looks along the negated camera direction, so the model faces the viewer.
            anchor.transform.rotation = Quaternion.LookRotation(-forward, Vector3.up);
            // Scaling is applied to this child only, so AlignHeight never rescales the anchor that
            // the controller is attached to.
            visual = new GameObject("Owned preview model");
            visual.transform.SetParent(anchor.transform, false);
            UnityEngine.Object.Instantiate(source, visual.transform, false);
            BrackenModelAttachment.UseStandingPose(visual.transform);
            // Scales the model to 3 m standing height and sets it on the deck; needs deck and
            // visual assigned above.
            AlignHeight(3f);
            // A bundle voice is loaded only for test-tone placements, which only StartCycle
            // requests, and only when the bundle contains "voice_source"; in that case a missing
            // or empty clip is an error.
            AudioClip voice = testTone && bundle.Contains("voice_source")
                ? bundle.LoadAsset<AudioClip>(GojoAssetContract.Voice) : null;
            if (testTone && bundle.Contains("voice_source") && (voice == null || voice.samples <= 0))
                throw new InvalidOperationException("The preview bundle declares a voice source but has no valid domain_expansion clip.");
            // Without an imported voice a generated clip is used: silent for calm, full and walk,
            // a tone for the cycle.
            if (voice == null) previewClip = CreatePreviewClip(testTone);
            // Aggro music is only looked up when an imported voice is present.
            AudioClip aggro = voice != null ? bundle.LoadAsset<AudioClip>(GojoAssetContract.Music) : null;
            if (aggro != null) info("[RenderPreview] Loaded aggro music for the phase cycle.");
            cycleAudio = voice == null ? "synthetic tone" : "imported voice clip";
            // Example: a 4 s voice gives a 4.25 s hold, and a 1 s voice keeps the 2.5 s minimum.
            cycleAggroHold = voice == null ? 2.5f : Mathf.Max(2.5f, voice.length + 0.25f);

            // The anchor is already assigned, so when this throws, the Clear in Poll's catch
            // destroys the half-built preview.
            if (!BrackenCosmeticController.TryCreate(
                anchor.transform, BrackenV81Presentation.SupportedMvid, aura,
                voice ?? previewClip, BrackenV81Presentation.DefaultSaturationAnger, 1f,
                out controller, out string failure, aggro, voice != null && bundle.Contains(GojoAssetContract.BoostedVoice)))
                throw new InvalidOperationException(failure);
            info("[RenderPreview] Placed local model: fixed standing pose; aura width/depth scale=1.2; " +
                "height scale=1.500; flame height calm/full=1.200/1.500.");
        }

        private static AudioClip CreatePreviewClip(bool testTone)
        {
            // No data is written to this 480-sample mono clip, which lasts 10 ms at 48000 Hz.
            if (!testTone) return AudioClip.Create("Silent render fixture", 480, 1, 48000, false);

            const int rate = 48000;
            // Half a second of audio: 24000 samples.
            const int samples = rate / 2;
            float[] wave = new float[samples];
            for (int i = 0; i < samples; i++)
            {
                // Half-sine envelope rising from 0 to 1 at the midpoint (i = 12000) and back to 0,
                // so the tone starts and ends at zero amplitude.
                float envelope = Mathf.Sin(Mathf.PI * i / samples);
                // 440 Hz sine scaled to a 0.08 peak by the envelope.
                wave[i] = Mathf.Sin(2f * Mathf.PI * 440f * i / rate) * 0.08f * envelope;
            }

            var clip = AudioClip.Create("Synthetic aggro test tone", samples, 1, rate, false);
            if (clip.SetData(wave, 0))
                return clip;

            // The unusable clip is destroyed before throwing, because previewClip never takes
            // ownership of it.
            UnityEngine.Object.Destroy(clip);
            throw new InvalidOperationException("Could not initialize the preview test tone.");
        }

        // The hosted UV sequence plus the silence and restart of a compiled clip.
        private void StartCycle()
        {
            // Clearing first forces Create to run again with testTone set; a reused preview would
            // keep the silent clip and no voice.
            Clear();
            Show(0f, true);
            cycleIndex = 0;
            // Negative start time gives a 4 s lead-in during which TickCycle applies nothing.
            cycleTime = -4f;
            cycleVoiceAtStart = 0;
            info($"[RenderPreview] Phase cycle queued. Audio source: {cycleAudio}. Listen on each aggro entry.");
        }

        internal void TickCycle(float deltaTime)
        {
            // Idle when cycleIndex is -1; a zero delta, such as a paused frame, does not advance
            // the cycle.
            if (cycleIndex < 0 || deltaTime <= 0f) return;
            try
            {
                if (!IsCurrentSession()) { Clear(); return; }
                // Caps each step at 0.1 s, so a 0.5 s hitch advances the cycle by only 0.1 s.
                float dt = Mathf.Min(deltaTime, 0.1f);
                cycleTime += dt;
                if (cycleTime <= 0f) return;
                var phase = CyclePhases[cycleIndex];
                // The current phase is reapplied on every tick of its hold, not just on entry.
                controller.Apply(
                    new BrackenObservation(phase.Phase, phase.Anger, phase.Phase == 2, phase.Calm, false, false),
                    true, dt);
                // Example: with cycleAggroHold 4.25, entry (2, 12, false) holds 4.25 s, while (2,
                // 6, true) holds 2.5 s.
                float holdDuration = phase.Phase == 2 && !phase.Calm ? cycleAggroHold : 2.5f;
                if (cycleTime < holdDuration) return;

                // Example: a count of 3 with 2 at phase start reports 1 new request, then becomes
                // the baseline for the next phase.
                int requests = controller.VoiceRequests;
                info(FormattableString.Invariant($"[RenderPreview] Phase sample: {controller.LastFrame.Phase}, anger={phase.Anger:0}/12, ") +
                    FormattableString.Invariant($"aura={controller.LastFrame.AuraLevel:F2}, new voice requests={requests - cycleVoiceAtStart}."));
                cycleVoiceAtStart = requests;
                cycleTime = 0f;
                // Moves to the next entry; after the seventh entry the cycle ends and the index
                // returns to -1.
                if (++cycleIndex < CyclePhases.Length) return;
                info($"[RenderPreview] Phase cycle complete: {requests} voice requests ({cycleAudio}).");
                cycleIndex = -1;
            }
            catch (Exception exception)
            {
                Clear();
                warning($"[RenderPreview] Phase cycle failed: {exception.Message}");
            }
        }

        private bool IsCurrentSession()
        {
            // False when nothing is placed, when the stored camera is disabled or no longer the
            // solo camera, or when the active scene changed.
            return anchor != null && camera != null && camera.isActiveAndEnabled
                && camera == soloCamera() && SceneManager.GetActiveScene().handle == sceneHandle;
        }

        private void StartWalk()
        {
            // Clears and places again at full anger, so every walk starts from a fresh placement.
            Clear();
            Show(12f);

            walkStart = anchor.transform.position;
            // The anchor faces the camera, so a 1.2 m step along its forward moves the model
            // toward the viewer.
            walkEnd = walkStart + anchor.transform.forward * 1.2f;
            // Midpoint and destination must both be on the same level deck.
            for (int sample = 1; sample <= 2; sample++)
            {
                // Samples are offset from the deck hit rather than the anchor: sample 1 is 0.6 m
                // along, sample 2 the full 1.2 m.
                Vector3 point = deck.point + (walkEnd - walkStart) * (sample / 2f);
                // Casting from 0.15 m above with 0.25 m reach accepts ground from 0.15 m above to
                // 0.10 m below each sample.
                bool hasGround = Physics.Raycast(
                    point + Vector3.up * 0.15f, Vector3.down, out RaycastHit hit,
                    0.25f, floorMask, QueryTriggerInteraction.Ignore);
                // Exact point equality would also accept a same-height wall/ceiling face.
                if (!hasGround || hit.collider != deck.collider || hit.normal.y < 0.8f
                    || Mathf.Abs(hit.point.y - point.y) > 0.05f)
                    throw new InvalidOperationException("The walk needs a clear, level deck. Face down the ship aisle.");
            }
            // Same 4 s lead-in as the cycle before the model starts moving.
            walkTime = -4f;
            maxAuraOffset = 0f;
            walking = true;
            info("[RenderPreview] Walk queued: return to the game for a 1.2 m pass with full aura.");
        }

        internal void TickWalk(float deltaTime)
        {
            if (!walking || deltaTime <= 0f) return;
            try
            {
                if (!IsCurrentSession()) { Clear(); return; }
                float dt = Mathf.Min(deltaTime, 0.1f);
                walkTime += dt;
                if (walkTime <= 0f) return;
                // Covers the 1.2 m over 2 s: at walkTime 1 the anchor is 0.6 m along. Lerp clamps
                // its factor, so a late step stops at walkEnd.
                anchor.transform.position = Vector3.Lerp(walkStart, walkEnd, walkTime / 2f);
                // Records the largest gap between the anchor and the controller's WorldPosition
                // seen during the pass.
                maxAuraOffset = Mathf.Max(maxAuraOffset, Vector3.Distance(anchor.transform.position, controller.WorldPosition));
                if (walkTime < 2f) return;
                // The model stays at walkEnd after the walk; only Clear removes it.
                walking = false;
                info(FormattableString.Invariant($"[RenderPreview] Walk complete: travel={Vector3.Distance(walkStart, anchor.transform.position):F3} m, ") +
                    FormattableString.Invariant($"max aura anchor offset={maxAuraOffset:F3} m."));
            }
            catch (Exception exception)
            {
                Clear();
                warning($"[RenderPreview] Walk failed: {exception.Message}");
            }
        }

        private void ChangeHeight(string value)
        {
            // Invariant culture makes "1.85" parse the same under every locale. NaN fails every
            // comparison, so it needs its own check, while infinity fails the 3 m limit.
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float target)
                || float.IsNaN(target) || target < 1f || target > 3f)
            {
                warning("[RenderPreview] Height must be between 1.000 and 3.000 m.");
                return;
            }
            // After Clear the deck collider is null, so a height change needs a placement first.
            if (anchor == null || visual == null || deck.collider == null)
            {
                warning("[RenderPreview] Place Gojo with calm before changing height.");
                return;
            }
            // Stops a running walk, whose interpolation would otherwise overwrite the corrected
            // anchor position.
            walking = false;
            AlignHeight(target);
        }

        private void AlignHeight(float targetHeight)
        {
            float initialAnchorY = anchor.transform.position.y;
            var measured = MeasureStandingMesh(visual);
            float originalHeight = measured.Height;
            float ratio = 1f;
            // Changes smaller than 5 mm leave the scale alone. Example: measured 2.0 m, target 3.0
            // m gives ratio 1.5. Because the ratio multiplies the current scale against the
            // current measurement, repeated height changes do not compound.
            if (Mathf.Abs(originalHeight - targetHeight) > 0.005f)
            {
                ratio = targetHeight / originalHeight;
                visual.transform.localScale *= ratio;
                measured = MeasureStandingMesh(visual);
            }
            info(FormattableString.Invariant($"[RenderPreview] Standing height: original={originalHeight:F3}, target={targetHeight:F3}, ") +
                FormattableString.Invariant($"final={measured.Height:F3} m, scale={ratio:F3}."));

            // Example: deck at y 0.000 with the mesh bottom at 0.120 gives a correction of -0.115,
            // leaving the feet 5 mm above the deck.
            float floorY = deck.point.y;
            // Used only in the log line below.
            float meshBottomOffset = measured.Bottom - initialAnchorY;
            float correction = floorY - measured.Bottom + 0.005f;
            anchor.transform.position += Vector3.up * correction;
            info(FormattableString.Invariant($"[RenderPreview] Floor alignment: collider={deck.collider.name}, deckY={floorY:F3}, ") +
                FormattableString.Invariant($"anchorYBefore={initialAnchorY:F3}, meshBottomOffset={meshBottomOffset:F3}, correction={correction:F3} m."));
        }


        // Casts down from above the estimated feet. The returned collider is the
        // real deck; the estimate is only a starting point.
        private RaycastHit FindDeck(Vector3 estimatedFeet)
        {
            // Starts 0.65 m above the estimate with 1.7 m reach, covering 0.65 m above to 1.05 m
            // below it; LogNearbySurfaces reports against the same range.
            Vector3 origin = estimatedFeet + Vector3.up * 0.65f;
            var hits = Physics.RaycastAll(origin, Vector3.down, 1.7f, floorMask, QueryTriggerInteraction.Ignore);
            info(FormattableString.Invariant($"[RenderPreview] Floor probe: origin=({origin.x:F3}, {origin.y:F3}, {origin.z:F3}), ") +
                FormattableString.Invariant($"down={1.7f:F3} m, estimatedFeetY={estimatedFeet.y:F3}, mask=0x{floorMask:X8}, triggers=ignored, ") +
                FormattableString.Invariant($"minimumNormalY={0.8f:F2}, hits={hits.Length}."));
            float best = float.PositiveInfinity;
            RaycastHit selected = default;
            foreach (var hit in hits)
            {
                float delta = Mathf.Abs(hit.point.y - estimatedFeet.y);
                // Keeps the hit closest in height to the estimate among surfaces whose normal has
                // y of at least 0.8, which excludes slopes steeper than about 37 degrees.
                if (hit.normal.y < 0.8f || delta >= best) continue;
                best = delta;
                selected = hit;
            }

            // Sorting happens after selection and only orders the log; at most 12 hits are logged.
            Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
            for (int i = 0; i < Math.Min(hits.Length, 12); i++)
            {
                var hit = hits[i];
                // The selected hit is recognised by matching collider and point, since selected
                // holds a copy of the hit.
                string result = hit.collider == selected.collider && hit.point == selected.point ? "selected" :
                    hit.normal.y < 0.8f ? "surface too steep" : "farther from estimated feet";
                LogFloorHit("primary", hit, estimatedFeet.y, result);
            }
            if (hits.Length > 12) info($"[RenderPreview] Floor probe: {hits.Length - 12} additional primary hits omitted.");
            // When no hit qualifies, selected stays default with a null collider.
            if (selected.collider == null)
            {
                LogNearbySurfaces(estimatedFeet, 0.65f, 1.05f, 0.8f, floorMask);
                throw new InvalidOperationException("No walkable surface near the preview's estimated foot height.");
            }
            return selected;
        }

        private void LogNearbySurfaces(Vector3 estimatedFeet, float aboveFeet, float belowFeet,
            float minimumUpNormal, int layerMask)
        {
            // Starts 1.5 m above the estimate with 4.5 m reach, so it covers up to 3 m below,
            // wider than the primary probe.
            Vector3 origin = estimatedFeet + Vector3.up * 1.5f;
            // All layers and triggers are included, so a surface hidden by the
            // primary filters is also reported instead of being dismissed as "no hit".
            var hits = Physics.RaycastAll(origin, Vector3.down, 4.5f,
                -1, QueryTriggerInteraction.Collide);
            info(FormattableString.Invariant($"[RenderPreview] Floor diagnostic: origin=({origin.x:F3}, {origin.y:F3}, {origin.z:F3}), ") +
                FormattableString.Invariant($"down={4.5f:F3} m, all layers and triggers, hits={hits.Length}."));
            Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
            for (int i = 0; i < Math.Min(hits.Length, 12); i++)
            {
                var hit = hits[i];
                string reason = "";
                float delta = hit.point.y - estimatedFeet.y;
                // Reasons accumulate; a hit with none passed every primary filter, yet the primary
                // cast did not return it.
                if (delta > aboveFeet || delta < -belowFeet) reason += "outside primary height range, ";
                if ((layerMask & (1 << hit.collider.gameObject.layer)) == 0) reason += "layer excluded by primary mask, ";
                if (hit.collider.isTrigger) reason += "trigger, ";
                if (hit.normal.y < minimumUpNormal) reason += "surface too steep, ";
                LogFloorHit("diagnostic", hit, estimatedFeet.y,
                    reason.Length == 0 ? "eligible by filters but absent from primary results" : reason.TrimEnd(',', ' '));
            }
            if (hits.Length > 12) info($"[RenderPreview] Floor diagnostic: {hits.Length - 12} additional hits omitted.");
        }

        private void LogFloorHit(string probe, RaycastHit hit, float estimatedY, string result)
        {
            int layer = hit.collider.gameObject.layer;
            info(FormattableString.Invariant($"[RenderPreview] Floor {probe} hit: collider={hit.collider.name}, layer={layer} ({LayerMask.LayerToName(layer)}), ") +
                FormattableString.Invariant($"y={hit.point.y:F3}, offset={hit.point.y - estimatedY:F3} m, normalY={hit.normal.y:F3}, ") +
                FormattableString.Invariant($"trigger={hit.collider.isTrigger}, result={result}."));
        }

        private static (float Bottom, float Height) MeasureStandingMesh(GameObject visual)
        {
            float bottom = float.PositiveInfinity;
            float top = float.NegativeInfinity;
            // One temporary mesh is reused for every renderer and destroyed in the finally block
            // even if baking throws.
            var mesh = new Mesh();
            var vertices = new List<Vector3>();
            try
            {
                // Only enabled skinned renderers count; each is baked in its current pose and its
                // vertices are taken into world space to find the lowest and highest Y.
                foreach (var renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    if (!renderer.enabled) continue;
                    renderer.BakeMesh(mesh, true);
                    mesh.GetVertices(vertices);
                    foreach (Vector3 vertex in vertices)
                    {
                        float worldY = renderer.transform.TransformPoint(vertex).y;
                        bottom = Mathf.Min(bottom, worldY);
                        top = Mathf.Max(top, worldY);
                    }
                }
            }
            finally { UnityEngine.Object.Destroy(mesh); }
            float height = top - bottom;
            // With no enabled renderer the bounds stay infinite and the height is infinite, so
            // this throws; a height of 1 cm or less is also rejected.
            if (float.IsNaN(height) || float.IsInfinity(height) || height <= 0.01f)
                throw new InvalidOperationException("Could not measure the Gojo mesh for deck alignment.");
            return (bottom, height);
        }

        private void Clear()
        {
            walking = false;
            cycleIndex = -1;
            if (anchor != null)
            {
                // Destroy is deferred to the end of the frame, so deactivating first hides the
                // preview immediately.
                anchor.SetActive(false);
                UnityEngine.Object.Destroy(anchor);
            }
            // Only the generated clip is destroyed here; clips loaded from the bundle are freed by
            // Dispose.
            if (previewClip != null) UnityEngine.Object.Destroy(previewClip);

            anchor = null;
            visual = null;
            // Resetting the deck makes ChangeHeight refuse until the model is placed again.
            deck = default;
            previewClip = null;
            camera = null;
            controller = null;
        }

        public void Dispose()
        {
            Clear();
            // Unloading with true also destroys every asset already loaded from the bundle.
            if (bundle != null) bundle.Unload(true);
            bundle = null;
        }
    }
}
