/*
 * Each test walks one user job from start to end. It writes a config fragment, starts a Game and
 * drives the host with spawn, set, move, hide, show, camera and request commands. Each command is
 * followed by a real-time frame run, so the plugin can react before the assertions. Results are
 * read from log lines, written files and components found by their scene path.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GojoBracken.Tests;

/// <summary>One test a job of JOBS.md, each started as a user starts it.</summary>
public sealed class JobTests
{
    private const string Effects = "[DevelopmentEffects]\nEnabled = true\n";
    /// <summary>
    /// Builds on Effects, so the standing model is only ever tested with the effects on.
    /// </summary>
    private const string Model = Effects + "StandingModelPreview = true\n";

    [Fact]
    public void LoadWritesTheConfigAndUsesEditedValuesAfterARestart()
    {
        using var game = new Game().Start();
        string config = File.ReadAllText(game.ConfigFile);
        // A config written from defaults must hold exactly eight key lines. Anchoring \w+ = at a
        // line start skips section headers and comment lines.
        Assert.Equal(8, Regex.Matches(config, @"^\w+ = ", RegexOptions.Multiline).Count);
        Assert.Contains("AngerSaturation = 12", config);
        Assert.Contains("Gojo Bracken 0.3.3 loaded. Development cosmetics are opt-in.", game.Log);
        Assert.DoesNotContain("[Startup]", game.Log);
        Assert.DoesNotContain("[Observer]", game.Log);
        game.Quit();

        // Only the first Enabled = false is replaced, because the count is 1. The later
        // diagnostics=True log line shows that this first key turns the observer on with
        // diagnostics.
        File.WriteAllText(game.ConfigFile, new Regex("Enabled = false").Replace(config, "Enabled = true", 1));
        game.Start();
        Assert.Contains("[Observer] Starting; diagnostics=True; rigReport=False", game.Log);
        // Deactivating the chainloader manager object disables the plugin while it runs.
        BepInEx.Chainloader.ManagerObject.SetActive(false);
        Assert.Contains("[Observer] Stopped: plugin disabled", game.Log);
    }

    [Fact]
    public void DiagnosticsLogEachBrackenChangeAndItsDespawn()
    {
        using var game = new Game("[Diagnostics]\nEnabled = true\n").Start();
        // Each 0.7 s wait leaves room for one Bracken line. The spawn logs state 0, the state
        // change logs state 2 and the despawn logs the closing line, three in all.
        game.Do("spawn", 0.7);
        game.Do("set 1 currentBehaviourStateIndex 2", 0.7);
        game.Do("despawn 1", 0.7);
        Assert.Contains("[Diagnostics] Unity=2022.3.62f2; applicationVersion=v81", game.Log);
        Assert.Contains("Game assembly=Assembly-CSharp; MVID=aca1e98d-6f84-4d3f-85cd-22b6f7be2f9b", game.Log);
        Assert.Contains("Render pipeline=UnityEngine.Rendering.HighDefinition.HDRenderPipelineAsset", game.Log);
        // The dot does not match a newline, so each match runs only to the end of its log line.
        string[] lines = Regex.Matches(game.Log, @"Bracken localId=\d+.*").Select(m => m.Value).ToArray();
        Assert.Equal(3, lines.Length);
        Assert.Contains("state=0; stateNames=[0:Hunting, 1:Evading, 2:Angry]", lines[0]);
        Assert.Contains("state=2;", lines[1]);
        Assert.EndsWith("no longer active.", lines[2]);
    }

    [Fact]
    public void RigReportDescribesTheLoadedPrefabWithoutSpawningOne()
    {
        using var game = new Game("[Diagnostics]\nExportBrackenRig = true\n").Start();
        // Nothing is spawned: the report must come from the loaded prefab, and the last assert
        // proves that no FlowermanAI was created.
        game.Frames(0.7);
        // The file name carries the plugin version, the same 0.3.3 that the load line shows.
        string path = Path.Combine(game.Root, "BepInEx", "config", "GojoBracken", "BrackenRig-0.3.3.txt");
        Assert.Contains("[RigReport] Wrote the Bracken rig report: " + path, game.Log);
        string report = File.ReadAllText(path);
        Assert.Contains("Source=loaded prefab", report);
        Assert.Contains("SkinnedMeshRenderer enabled=True forceRenderingOff=False", report);
        Assert.Contains("bones=[Flowerman/Armature/Hips, Flowerman/Armature/Hips/Spine, Flowerman/Armature/Hips/Spine/Head]", report);
        Assert.Contains("Renderer array skinnedMeshRenderers=<not set", report);
        Assert.Empty(Object.FindObjectsOfType(typeof(FlowermanAI), true));
    }

    [Fact]
    public void CosmeticsFollowTheBrackenUntilItDies()
    {
        using var game = new Game(Effects + "AuraStrength = 2\n").Start();
        game.Do("spawn", 1.2);
        ParticleSystem aura = Game.Find<ParticleSystem>("GojoBracken cosmetics/aura(Clone)");
        // Expected 40 × 0.15 × AuraStrength 2 = 12; the last argument compares to two decimal
        // places.
        Assert.Equal(40f * 0.15f * 2f, aura.emission.rateOverTimeMultiplier, 2);

        game.Do("set 1 angerMeter 6");
        game.Do("set 1 currentBehaviourStateIndex 2", 1);
        // 0.575 matches 0.15 + 0.85 × 6/12: halfway from the calm value to full with angerMeter 6
        // against the default AngerSaturation of 12. The expected rate is therefore 40 × 0.575 × 2
        // = 46.
        Assert.Equal(40f * 0.575f * 2f, aura.emission.rateOverTimeMultiplier, 1);
        Assert.True(Game.Find<AudioSource>("Gojo voice line").isPlaying);
        AudioSource music = Game.Find<AudioSource>("Gojo aggro music");
        Assert.True(music.isPlaying);
        // Expects 0.5 × 0.32137, about 0.161, to three decimal places.
        Assert.Equal(0.5f * 0.32137f, music.volume, 3);

        // Without ownership the anger is approximated by the phase: full aura in aggro.
        game.Do("set 1 IsOwner false", 1);
        // A factor of 1 gives 40 × 2 = 80.
        Assert.Equal(40f * 2f, aura.emission.rateOverTimeMultiplier, 1);
        game.Do("set 1 currentBehaviourStateIndex 0", 0.1);
        Assert.False(music.isPlaying);

        // Death must remove the cosmetics and leave the vanilla body renderer enabled again.
        game.Do("set 1 isEnemyDead true", 0.1);
        Assert.False(Game.Exists("GojoBracken cosmetics"));
        Assert.True(Game.Find<SkinnedMeshRenderer>("Flowerman(Clone)/Body").enabled);
    }

    [Fact]
    public void StandingModelReplacesTheBodyAndFollowsItsVisibilityAndLayer()
    {
        using var game = new Game(Model).Start();
        game.Do("spawn", 1.2);
        Assert.Contains("standingModelPreview=True; fixed standing pose", game.Log);
        SkinnedMeshRenderer body = Game.Find<SkinnedMeshRenderer>("Flowerman(Clone)/Body");
        SkinnedMeshRenderer model = Game.Find<SkinnedMeshRenderer>("GojoBracken model/gojo(Clone)/Body");
        Renderer aura = Game.Find<ParticleSystemRenderer>("aura(Clone)");
        Assert.True(body.forceRenderingOff);
        // The model's grandparent is scaled by 1/0.7, about 1.4286, on y; this is checked to four
        // decimals.
        Assert.Equal(1f / 0.7f, model.transform.parent.parent.localScale.y, 4);
        Assert.True(model.enabled && aura.enabled);
        Assert.Equal(19, model.gameObject.layer);

        game.Do("hide 1", 0.1);
        Assert.False(model.enabled || aura.enabled);
        // show with a layer argument both reveals the model and moves it. The model and aura must
        // leave layer 19 and take layer 5.
        game.Do("show 1 5", 0.1);
        Assert.True(model.enabled && aura.enabled);
        Assert.Equal(5, model.gameObject.layer);
        Assert.Equal(5, aura.gameObject.layer);

        game.Do("despawn 1", 0.05);
        // A 0.05 s wait is enough for the despawn to give the body renderer back.
        Assert.False(body.forceRenderingOff);
    }

    [Fact]
    public void SoloLiveTestAttachesOnceTheCameraRendersAndSuspendsWithoutIt()
    {
        using var game = new Game(Model + "SoloLiveTest = true\n").Start();
        Assert.Contains("[LiveTest] Armed. Waiting for the solo gameplay camera to render.", game.Log);
        // Spawned inactive so that the first scan skips it; activating it later lets it attach.
        game.Do("spawn inactive", 0.7);
        Assert.Contains("[LiveTest] Solo camera rendered.", game.Log);
        Assert.Contains("skipped for now: GameObject inactive or component disabled.", game.Log);
        game.Do("set 1 active true", 1.2);
        // Three moves of 0.1 m along z make up the logged horizontal travel of 0.300 m.
        foreach (string step in new[] { "0 0 0.1", "0 0 0.2", "0 0 0.3" })
            game.Do("move 1 " + step, 0.05);
        Assert.Contains("[Effects] Live scan: activeScene=Ship, loadedScenes=1, FlowermanAI found=1", game.Log);
        Assert.Contains("[Effects] Visible layers: Bracken id=", game.Log);
        Assert.Contains("horizontal travel=0.300 m", game.Log);
        // Exactly one attach so far. After the camera goes off and on again, a second attach is
        // expected.
        Assert.Single(Regex.Matches(game.Log, "Attached cosmetics"));

        game.Do("camera off", 0.7);
        Assert.Contains("[LiveTest] Scan suspended: solo gameplay camera unavailable.", game.Log);
        Assert.False(Game.Exists("GojoBracken model"));
        Assert.False(Game.Find<SkinnedMeshRenderer>("Flowerman(Clone)/Body").forceRenderingOff);
        game.Do("camera on", 1.5);
        Assert.Equal(2, Regex.Matches(game.Log, "Attached cosmetics").Count);
    }

    [Fact]
    public void RenderPreviewPlacesTheModelOnTheDeckAndAnswersBadRequests()
    {
        using var game = new Game("[RenderPreview]\nEnabled = true\n").Start();
        game.Frames(0.2);
        game.Request("calm");
        Transform anchor = Game.Find<Transform>("GojoBracken local HDRP preview");
        // The anchor must sit at (0, 0.005, -2.5) to within 1 mm.
        Assert.True(Vector3.Distance(new Vector3(0f, 0.005f, -2.5f), anchor.position) < 1e-3f);
        Assert.Contains("final=3.000 m", game.Log);
        // With no AuraStrength set, calm gives 40 × 0.15 = 6 and full gives 40.
        Assert.Equal(40f * 0.15f, Game.Find<ParticleSystem>("aura(Clone)").emission.rateOverTimeMultiplier, 2);
        game.Request("full");
        Assert.Equal(40f, Game.Find<ParticleSystem>("aura(Clone)").emission.rateOverTimeMultiplier, 2);
        game.Request("height 2");
        Assert.Contains("original=3.000, target=2.000, final=2.000 m", game.Log);
        // The walk gets 6.6 s of frames before its logged travel of 1.200 m is checked.
        game.Request("walk", 6.6);
        Assert.Contains("[RenderPreview] Walk complete: travel=1.200 m", game.Log);

        game.Request("height 9");
        // 9 is outside 1 to 3 m, so the request is refused with the allowed range.
        Assert.Contains("[RenderPreview] Height must be between 1.000 and 3.000 m.", game.Log);
        game.Request("dance");
        Assert.Contains("[RenderPreview] Expected calm, full, walk, cycle, height <metres>, or clear.", game.Log);
        game.Request("clear");
        Assert.False(Game.Exists("GojoBracken local HDRP preview"));
        // After clear nothing is placed, so a height request is refused until calm places the
        // model again.
        game.Request("height 2");
        Assert.Contains("[RenderPreview] Place Gojo with calm before changing height.", game.Log);
        // No frames run after this move. The next calm is made with the camera at (0, 1.6, 40),
        // where it finds no walkable surface.
        game.Do("move camera 0 1.6 40");
        game.Request("calm");
        Assert.Contains("[RenderPreview] Preview failed: No walkable surface near the preview's estimated foot height.", game.Log);
    }
}
