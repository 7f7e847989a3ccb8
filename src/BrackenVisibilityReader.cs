#nullable enable
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace GojoBracken;

internal readonly struct BrackenVisibility
{
    internal readonly bool Visible;
    internal readonly int Layer;

    internal BrackenVisibility(bool visible, int layer)
    {
        Visible = visible;
        Layer = layer;
    }
}

/// <summary>
/// Binds the vanilla renderer arrays that EnemyAI.Start fills, once with exact types. If either is
/// missing or has the wrong type, every read fails with the same error.
/// </summary>
internal sealed class BrackenVisibilityReader
{
    internal static readonly string[] RendererArrays = { "skinnedMeshRenderers", "meshRenderers" };
    private readonly Type type;
    private readonly FieldInfo? skinned;
    private readonly FieldInfo? meshes;
    private readonly string? bindingError;
    private bool bodyOnly;
    private string? visibleLayers;

    internal BrackenVisibilityReader(Type type)
    {
        this.type = type;
        skinned = BrackenStateReader.Bind(type, RendererArrays[0], typeof(SkinnedMeshRenderer[]));
        meshes = BrackenStateReader.Bind(type, RendererArrays[1], typeof(MeshRenderer[]));
        if (skinned == null || meshes == null)
            bindingError = "Bracken renderer arrays are missing or have unexpected types.";
    }

    /// <summary>
    /// The arrays stay null until the game's Start has run on the enemy.
    /// </summary>
    internal bool IsReady(Component enemy) =>
        bindingError == null && type.IsInstanceOfType(enemy) && skinned!.GetValue(enemy) != null && meshes!.GetValue(enemy) != null;

    /// <summary>
    /// On the v81 layout the body is the skinned mesh; the mesh renderers (map dot and the like) are
    /// not part of it. Throws when this enemy has no such body.
    /// </summary>
    internal void SelectV81Body(Component enemy)
    {
        bodyOnly = true;
        if (!TryCollect(enemy, out _, out string? error))
            throw new InvalidOperationException(error);
    }

    internal Renderer[] SnapshotRenderers(Component enemy)
    {
        if (!TryCollect(enemy, out List<Renderer> body, out string? error))
            throw new InvalidOperationException(error);
        return body.ToArray();
    }

    /// <summary>
    /// Visible when a body renderer is enabled, active and not hidden. Once a model hides the body,
    /// forceHidden says whether the game had hidden each renderer. Layer is the layer of the first
    /// visible body renderer, or of the first one while none is visible.
    /// </summary>
    internal bool TryRead(Component enemy, out BrackenVisibility visibility, out string? error,
        Func<Renderer, bool>? forceHidden = null, Action<string>? traceVisibleLayers = null)
    {
        visibility = default;
        if (!TryCollect(enemy, out List<Renderer> body, out error))
            return false;
        var layers = new List<int>();
        try
        {
            foreach (Renderer renderer in body)
                if (renderer.enabled && renderer.gameObject.activeInHierarchy &&
                    !(forceHidden != null ? forceHidden(renderer) : renderer.forceRenderingOff) &&
                    !layers.Contains(renderer.gameObject.layer))
                    layers.Add(renderer.gameObject.layer);
        }
        catch (InvalidOperationException e)
        {
            error = e.Message;
            return false;
        }
        visibility = new BrackenVisibility(layers.Count > 0, layers.Count > 0 ? layers[0] : body[0].gameObject.layer);
        string described = string.Join(", ", layers.ConvertAll(layer => $"{layer} ({LayerMask.LayerToName(layer)})"));
        if (traceVisibleLayers != null && described != visibleLayers)
            traceVisibleLayers($"[Effects] Visible layers: Bracken id={enemy.GetInstanceID()}, layers=[{described}].");
        visibleLayers = described;
        return true;
    }

    /// <summary>
    /// The body renderers under the enemy, each once. A null array, a removed renderer or an empty
    /// body fails.
    /// </summary>
    private bool TryCollect(Component enemy, out List<Renderer> body, out string? error)
    {
        body = new List<Renderer>();
        error = bindingError;
        if (error != null)
            return false;
        if (enemy == null || !type.IsInstanceOfType(enemy))
        {
            error = "Enemy is null or does not match the bound Bracken type.";
            return false;
        }
        foreach (FieldInfo field in bodyOnly ? new[] { skinned! } : new[] { skinned!, meshes! })
        {
            if (field.GetValue(enemy) is not Renderer[] renderers)
            {
                error = "Bracken renderer arrays are not initialized.";
                return false;
            }
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null)
                {
                    error = "A vanilla body renderer was removed.";
                    return false;
                }
                if (renderer.transform.IsChildOf(enemy.transform) && !body.Contains(renderer))
                    body.Add(renderer);
            }
        }
        if (body.Count == 0)
            error = "The Bracken has no vanilla body renderers.";
        return error == null;
    }
}
