/*
 * Each test builds a temporary install through Game from a config text and starts it. It then
 * drives the install with host commands or runs of frames. Last, it checks exact log lines and the
 * scene tree after a renderer, a bundle or a required setting is removed or left out. The expected
 * messages and the return to vanilla visuals are pinned word for word, so any change to the
 * wording breaks these tests.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GojoBracken.Tests;

/// <summary>The refusals and failures that the jobs rest on.</summary>
public sealed class ErrorPathTests
{
    /// <summary>
    /// Config fragment that switches the development effects on. It ends with a newline so that
    /// tests can append further keys after it.
    /// </summary>
    private const string Effects = "[DevelopmentEffects]\nEnabled = true\n";

    [Fact]
    public void ARemovedBodyRendererStopsTheBindingAndRestoresTheVanillaFlags()
    {
        using var game = new Game(Effects + "StandingModelPreview = true\n").Start();
        game.Do("spawn");
        var enemy = (Component)Object.FindObjectsOfType(typeof(FlowermanAI)).Single();
        var cloak = new GameObject("Cloak");
        cloak.transform.SetParent(enemy.transform, false);
        SkinnedMeshRenderer second = cloak.AddComponent<SkinnedMeshRenderer>();
        // The 1.2 s of frames lets the plugin also force the extra renderer off. That makes the
        // later check show it being handed back rather than never touched.
        game.Frames(1.2);
        Assert.True(second.forceRenderingOff);

        Object.Destroy(Game.Find<SkinnedMeshRenderer>("Flowerman(Clone)/Body"));
        game.Frames(0.1);
        Assert.Contains("[Effects] Binding stopped; vanilla visuals restored. A vanilla body renderer was removed.", game.Log);
        Assert.False(second.forceRenderingOff);
        Assert.False(Game.Exists("GojoBracken model"));
        Assert.False(Game.Exists("GojoBracken cosmetics"));
    }

    [Fact]
    public void NoVoiceLineOnAnAggroEntryDuringAKill()
    {
        using var game = new Game(Effects).Start();
        game.Do("spawn", 1.2);
        // The kill flag is set before the state change, so the aggro entry happens during a kill.
        // The cosmetics must stay, but the voice line must not start.
        game.Do("set 1 inKillAnimation true");
        game.Do("set 1 currentBehaviourStateIndex 2", 0.2);
        Assert.False(Game.Find<AudioSource>("Gojo voice line").isPlaying);
        Assert.True(Game.Exists("GojoBracken cosmetics"));
    }

    [Fact]
    public void AMissingOrInvalidBundleDisablesTheEffects()
    {
        // The game is not started yet, so the bundle can be deleted from the plugin folder before
        // the plugin looks for it.
        using var game = new Game(Effects);
        string bundle = Path.Combine(game.PluginFolder, "gojobracken");
        string text = File.ReadAllText(bundle);
        File.Delete(bundle);
        game.Start();
        Assert.Contains("[Effects] Disabled: Gojo assets unavailable; keep vanilla Bracken visible. FileNotFoundException: Missing gojobracken bundle beside the plugin DLL.", game.Log);
        Assert.DoesNotContain("[Observer] Starting", game.Log);
        game.Quit();

        // Restores the bundle with its body shader entry changed. The second start then gets past
        // the missing-file check and fails on the material check instead.
        File.WriteAllText(bundle, text.Replace("GojoBody:HDRP/Lit", "GojoBody:HDRP/Lit:unsupported"));
        game.Start();
        Assert.Contains("InvalidDataException: gojo has a missing or unsupported material/shader: Body", game.Log);
    }

    [Fact]
    public void ARigReportCancelledBeforeABrackenLoadsWritesNothing()
    {
        using var game = new Game("[Diagnostics]\nExportBrackenRig = true\n").Start();
        // Quitting straight after start, with nothing spawned, ends the wait for a Bracken. No
        // config subfolder may be created.
        game.Quit();
        Assert.Contains("[RigReport] Cancelled before a Bracken was found: game closing", game.Log);
        Assert.False(Directory.Exists(Path.Combine(game.Root, "BepInEx", "config", "GojoBracken")));
    }

    [Fact]
    public void LiveTestAndRenderPreviewRefuseWithoutWhatTheyNeed()
    {
        // Both features are switched on without what they need: StandingModelPreview is absent and
        // DevelopmentEffects is enabled. Each must therefore refuse at start.
        using var game = new Game(Effects + "SoloLiveTest = true\n[RenderPreview]\nEnabled = true\n").Start();
        Assert.Contains("[LiveTest] Disabled: Requires inspected v81, Unity 2022.3.62f2, and StandingModelPreview enabled.", game.Log);
        Assert.Contains("[RenderPreview] Disabled: Requires inspected v81, Unity 2022.3.62f2 and DevelopmentEffects disabled.", game.Log);
    }
}
