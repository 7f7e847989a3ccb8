/*
 * Reads Bracken enemy state by reflection for two uses: a change-only diagnostic log, and a typed
 * reader that produces BrackenObservation values. RuntimeDiagnostics samples at most every half
 * second. It logs the render pipeline when it changes, logs one line per Bracken whenever its
 * snapshot text differs from the last, and notes Brackens that disappear; any exception stops it
 * for good. BrackenStateReader binds six fields once with exact types, then returns either a full
 * observation or an error message, never a partial one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.Rendering;

namespace GojoBracken;

internal sealed class RuntimeDiagnostics
{
    private readonly ManualLogSource logger;
    private readonly Type flowermanType;
    /// <summary>
    /// Holds the last logged snapshot per Unity instance id. An enemy is logged again only when its
    /// text changes, and its entry is removed once the enemy is no longer found.
    /// </summary>
    private readonly Dictionary<int, string> previousSnapshots = new();
    private string previousPipeline;
    private float nextSampleTime;
    private bool failed;

    internal RuntimeDiagnostics(ManualLogSource logger)
    {
        this.logger = logger;
        flowermanType = AccessTools.TypeByName("FlowermanAI");
        logger.LogInfo($"[Diagnostics] Unity={Application.unityVersion}; applicationVersion={Application.version}");
        if (flowermanType == null)
            logger.LogWarning("[Diagnostics] FlowermanAI type was not found; Bracken sampling is unavailable.");
        else
            logger.LogInfo($"[Diagnostics] Game assembly={flowermanType.Assembly.GetName().Name}; MVID={flowermanType.Module.ModuleVersionId}");
    }

    internal void Update(float now)
    {
        // Once failed is set, this object never samples again.
        if (failed || now < nextSampleTime)
            return;
        nextSampleTime = now + 0.5f;

        try
        {
            LogPipeline();
            if (flowermanType != null)
                LogBrackens();
        }
        catch (Exception e)
        {
            failed = true;
            logger.LogWarning($"[Diagnostics] Sampling stopped after {e.GetType().Name}: {e.Message}");
        }
    }

    private void LogPipeline()
    {
        var asset = GraphicsSettings.currentRenderPipeline;
        var value = asset == null
            ? "<null: built-in pipeline or render pipeline not initialized>"
            : $"{asset.GetType().FullName}; assemblyVersion={asset.GetType().Assembly.GetName().Version}";
        // Logged only on change. For example, a null pipeline at startup is logged once, then once
        // more when a pipeline asset appears.
        if (value == previousPipeline)
            return;
        logger.LogInfo($"[Diagnostics] Render pipeline={value}");
        previousPipeline = value;
    }

    private void LogBrackens()
    {
        var active = new HashSet<int>();
        foreach (var enemy in Object.FindObjectsOfType(flowermanType))
        {
            var id = enemy.GetInstanceID();
            active.Add(id);
            var snapshot = CreateSnapshot(enemy);
            if (!previousSnapshots.TryGetValue(id, out var previous) || previous != snapshot)
            {
                logger.LogInfo($"[Diagnostics] Bracken localId={id}; {snapshot}");
                previousSnapshots[id] = snapshot;
            }
        }

        // Ids are collected first because removing from the dictionary while enumerating its keys
        // would throw.
        var despawned = new List<int>();
        foreach (var id in previousSnapshots.Keys)
            if (!active.Contains(id))
                despawned.Add(id);
        foreach (var id in despawned)
        {
            logger.LogInfo($"[Diagnostics] Bracken localId={id} no longer active.");
            previousSnapshots.Remove(id);
        }
    }

    private static string CreateSnapshot(object enemy)
    {
        // Each member is read by name, so a missing or renamed member shows as a placeholder
        // instead of failing the sample. The same string is the change key compared in
        // LogBrackens.
        return $"networkId={Format(ReadMember(enemy, "NetworkObjectId"))}; " +
            $"owner={Format(ReadMember(enemy, "IsOwner"))}; " +
            $"host={Format(ReadMember(enemy, "IsHost"))}; " +
            $"server={Format(ReadMember(enemy, "IsServer"))}; " +
            $"state={Format(ReadMember(enemy, "currentBehaviourStateIndex"))}; " +
            $"stateNames={DescribeStates(enemy)}; " +
            $"anger={Format(ReadMember(enemy, "angerMeter"))}; " +
            $"carryingBody={Format(ReadMember(enemy, "carryingPlayerBody"))}; " +
            $"killAnimation={Format(ReadMember(enemy, "inKillAnimation"))}; " +
            $"dead={Format(ReadMember(enemy, "isEnemyDead"))}";
    }

    private static string DescribeStates(object enemy)
    {
        // Each entry is written as index:name, so the numeric state index in the snapshot can be
        // matched to a state name.
        if (ReadMember(enemy, "enemyBehaviourStates") is not IEnumerable states)
            return "<unavailable>";
        var values = new List<string>();
        int index = 0;
        foreach (var state in states)
        {
            values.Add($"{index}:{Format(ReadMember(state, "name"))}");
            index++;
        }
        return $"[{string.Join(", ", values)}]";
    }

    private static object ReadMember(object target, string name)
    {
        if (target == null)
            return null;
        try
        {
            // Tries a field first, then a non-indexed property. A lookup or read exception becomes
            // a marker string, and a name matching neither returns null, which Format shows as
            // unavailable.
            var field = AccessTools.Field(target.GetType(), name);
            if (field != null)
                return field.GetValue(target);
            var property = AccessTools.Property(target.GetType(), name);
            if (property != null && property.GetIndexParameters().Length == 0)
                return property.GetValue(target, null);
        }
        catch (Exception e)
        {
            return $"<unavailable:{e.GetType().Name}>";
        }
        return null;
    }

    private static string Format(object value)
    {
        if (value == null)
            return "<unavailable>";
        // Floats use two decimals in invariant culture, so 3.14159 becomes 3.14. Anger changes
        // smaller than that rounding therefore produce no new log line.
        return value is float single
            ? single.ToString("0.00", CultureInfo.InvariantCulture)
            : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Raw values copied from one Bracken at one moment. Evaluate in the presentation class decides
/// what they mean.
/// </summary>
internal readonly struct BrackenObservation
{
    internal readonly int StateIndex;
    internal readonly float Anger;
    internal readonly bool AngerMode;
    internal readonly bool CarryingBody;
    internal readonly bool InKillAnimation;
    internal readonly bool Dead;

    internal BrackenObservation(
        int stateIndex,
        float anger,
        bool angerMode,
        bool carryingBody,
        bool inKillAnimation,
        bool dead)
    {
        StateIndex = stateIndex;
        Anger = anger;
        AngerMode = angerMode;
        CarryingBody = carryingBody;
        InKillAnimation = inKillAnimation;
        Dead = dead;
    }
}

internal sealed class BrackenStateReader
{
    private readonly Type type;
    private readonly FieldInfo state;
    private readonly FieldInfo anger;
    private readonly FieldInfo angerMode;
    private readonly FieldInfo carrying;
    private readonly FieldInfo killing;
    private readonly FieldInfo dead;
    private readonly string bindingError;

    internal BrackenStateReader(Type type)
    {
        this.type = type;
        state = Bind(type, "currentBehaviourStateIndex", typeof(int));
        anger = Bind(type, "angerMeter", typeof(float));
        angerMode = Bind(type, "isInAngerMode", typeof(bool));
        carrying = Bind(type, "carryingPlayerBody", typeof(bool));
        killing = Bind(type, "inKillAnimation", typeof(bool));
        dead = Bind(type, "isEnemyDead", typeof(bool));
        // Any missing or mistyped field disables the reader, and TryRead then returns this message
        // for every enemy.
        if (state == null || anger == null || angerMode == null || carrying == null || killing == null || dead == null)
            bindingError = "Bracken observation fields are missing or have unexpected types.";
    }

    internal bool TryRead(object enemy, out BrackenObservation observation, out string error)
    {
        observation = default;
        error = bindingError;
        if (error != null)
            return false;
        // IsInstanceOfType also accepts subclasses of the bound type, and the bound fields can
        // still read their inherited values.
        if (enemy == null || !type.IsInstanceOfType(enemy))
        {
            error = "Enemy is null or does not match the bound Bracken type.";
            return false;
        }
        try
        {
            var value = (float)anger.GetValue(enemy);
            // Non-finite anger rejects the whole observation, so NaN or infinity never reaches the
            // aura calculation.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                error = "Bracken anger is not finite.";
                return false;
            }
            observation = new BrackenObservation(
                (int)state.GetValue(enemy),
                value,
                (bool)angerMode.GetValue(enemy),
                (bool)carrying.GetValue(enemy),
                (bool)killing.GetValue(enemy),
                (bool)dead.GetValue(enemy));
            return true;
        }
        catch (Exception e)
        {
            error = $"Bracken observation unavailable: {e.GetType().Name}";
            return false;
        }
    }

    internal static FieldInfo Bind(Type type, string name, Type expected)
    {
        // Walks from the given type up through its base types using DeclaredOnly, so the nearest
        // declaration wins. If that declaration has the wrong type, null is returned without
        // looking further up.
        for (; type != null; type = type.BaseType)
        {
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            if (field != null)
                return field.FieldType == expected ? field : null;
        }
        return null;
    }
}
