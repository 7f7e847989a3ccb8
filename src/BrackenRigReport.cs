/*
 * Polls for a loaded object of the given type and, on the first one found, writes a single text
 * report about it. The report gives build and game-assembly identity, whether the object is a
 * prefab or lives in a scene, the contents of named renderer arrays read by reflection, and every
 * transform beneath it with each component's state. Each Update call searches all loaded objects,
 * so the search is repeated until a match exists. The shared done flag makes a null type at
 * construction, a finished write and Cancel all final, so at most one report is ever written.
 * Describe builds the text, calling DescribeComponent for each component and PathOf for every path
 * relative to the found object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace GojoBracken;

/// <summary>
/// Writes one read-only text report of a Bracken that is already loaded, a prefab or a live
/// instance. It never spawns or instantiates anything, and does nothing more once it is done.
/// </summary>
internal sealed class BrackenRigReport
{
    private readonly Type flowermanType;
    private readonly string directory;
    private readonly string pluginVersion;
    private readonly Action<string> info;
    private readonly Action<string> warning;
    /// <summary>
    /// Set once: by the constructor when no type is given, by Update on its first hit, or by
    /// Cancel; every later Update or Cancel returns at once.
    /// </summary>
    private bool done;

    internal BrackenRigReport(Type flowermanType, string directory, string pluginVersion, Action<string> info, Action<string> warning)
    {
        this.flowermanType = flowermanType;
        this.directory = directory;
        this.pluginVersion = pluginVersion;
        this.info = info;
        this.warning = warning;
        if (flowermanType != null)
            return;
        done = true;
        warning("[RigReport] FlowermanAI type was not found; no report will be written.");
    }

    /// <summary>
    /// Looks for a loaded Bracken until one is found, then writes the report and logs its path.
    /// </summary>
    internal void Update(float now)
    {
        if (done)
            return;
        // Loaded prefabs are not in any scene, so they are found among all loaded objects.
        var enemy = Resources.FindObjectsOfTypeAll(flowermanType).OfType<Component>().FirstOrDefault();
        // Nothing of the type is loaded yet, so nothing is written and done stays false for the
        // next call.
        if (enemy == null)
            return;
        // Set before the directory and file are made, so if either of those throws, later calls
        // still return at once and no second attempt is made.
        done = true;
        Directory.CreateDirectory(directory);
        // There is one file per plugin version, so a later run with the same version replaces the
        // earlier report.
        var path = Path.Combine(directory, $"BrackenRig-{pluginVersion}.txt");
        File.WriteAllText(path, Describe(enemy, now));
        info($"[RigReport] Wrote the Bracken rig report: {path}");
    }

    /// <summary>
    /// Ends the report before it is written; once written or ended, nothing happens.
    /// </summary>
    internal void Cancel(string reason)
    {
        if (done)
            return;
        done = true;
        warning($"[RigReport] Cancelled before a Bracken was found: {reason}");
    }

    private string Describe(Component enemy, float now)
    {
        var text = new StringBuilder();
        text.AppendLine($"Gojo Bracken rig report; plugin={pluginVersion}; Unity={Application.unityVersion}; applicationVersion={Application.version}");
        text.AppendLine($"Game assembly={flowermanType.Assembly.GetName().Name}; MVID={flowermanType.Module.ModuleVersionId}");
        // A prefab belongs to no scene, so its scene is not valid.
        var source = enemy.gameObject.scene.IsValid() ? $"live instance in scene {enemy.gameObject.scene.name}" : "loaded prefab";
        // Invariant formatting keeps a dot as the decimal separator whatever the culture; now =
        // 12.34 prints as 12.3.
        text.AppendLine(FormattableString.Invariant($"Source={source}; name={enemy.name}; found after {now:F1} s"));
        foreach (var name in BrackenVisibilityReader.RendererArrays)
        {
            // A field the type lacks gives a null FieldInfo and so the same "not set" text as an
            // array that is still unassigned.
            var value = AccessTools.Field(flowermanType, name)?.GetValue(enemy);
            // A null slot inside the array prints as <removed>. Any other element is written as
            // its path from the Bracken, such as Flowerman/Body.
            text.AppendLine($"Renderer array {name}=" + (value is Renderer[] renderers
                ? $"[{string.Join(", ", renderers.Select(renderer => renderer == null ? "<removed>" : PathOf(renderer.transform, enemy.transform)))}]"
                : value == null ? "<not set: filled by the game's Start>" : $"<unexpected {value.GetType().Name}>"));
        }
        text.AppendLine("Hierarchy:");
        // Passing true also includes inactive children. The Bracken's own transform comes first,
        // so the list opens with its bare name.
        foreach (var node in enemy.GetComponentsInChildren<Transform>(true))
        {
            text.AppendLine($"{PathOf(node, enemy.transform)} active={node.gameObject.activeSelf} layer={node.gameObject.layer}");
            foreach (var component in node.GetComponents<Component>())
                text.AppendLine("  " + DescribeComponent(component, enemy.transform));
        }
        return text.ToString();
    }

    private static string DescribeComponent(Component component, Transform root)
    {
        // A missing script shows as a null component.
        if (component == null)
            return "<missing script>";
        // The checks below do not exclude each other. A SkinnedMeshRenderer passes both the
        // Renderer test and its own, so its line carries the enabled flags, materials, root bone
        // and bones.
        var line = component.GetType().Name;
        if (component is Renderer renderer)
            line += $" enabled={renderer.enabled} forceRenderingOff={renderer.forceRenderingOff} materials=[" +
                string.Join(", ", renderer.sharedMaterials.Select(material => material == null
                    ? "<missing>"
                    : $"{material.name} ({(material.shader == null ? "<no shader>" : material.shader.name)})")) + "]";
        if (component is SkinnedMeshRenderer skin)
            line += $" rootBone={(skin.rootBone == null ? "<none>" : PathOf(skin.rootBone, root))}" +
                $" bones=[{string.Join(", ", skin.bones.Select(bone => bone == null ? "<missing>" : PathOf(bone, root)))}]";
        if (component is Animator animator)
            line += animator.runtimeAnimatorController == null
                ? " controller=<none>"
                : $" controller={animator.runtimeAnimatorController.name} clips=[" +
                  string.Join(", ", animator.runtimeAnimatorController.animationClips.Select(clip => clip == null ? "<missing>" : clip.name)) + "]";
        return line;
    }

    /// <summary>
    /// Walks up from node, putting each name in front, and stops after root itself. For a root
    /// named Flowerman, Hips under Armature gives Flowerman/Armature/Hips. For a node not below
    /// root, the walk ends at root's parent or at the top of the hierarchy, whichever comes first.
    /// </summary>
    private static string PathOf(Transform node, Transform root)
    {
        var names = new List<string>();
        for (; node != null && node != root.parent; node = node.parent)
            names.Insert(0, node.name);
        return string.Join("/", names);
    }
}
