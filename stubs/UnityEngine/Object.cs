// Stand-in for the Unity engine's object model (UnityEngine.CoreModule), written for this project:
// objects, GameObjects, components and MonoBehaviour messages in plain C#. See README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public class Object
{
    private static int nextId;
    internal static readonly List<Object> Live = new();
    internal static readonly List<Object> PendingDestroy = new();
    private int id;
    private string objectName = "";
    internal bool destroyed;

    protected Object()
    {
        id = ++nextId;
        Live.Add(this);
    }

    public virtual string name { get => objectName; set => objectName = value ?? ""; }

    public int GetInstanceID() => id;

    // A destroyed object compares equal to null, as in Unity.
    public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    /// <summary>
    /// Here Equals is plain reference identity, so a destroyed object does not Equals null, while
    /// Unity's Equals follows the same null rule as ==.
    /// </summary>
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => id;
    public override string ToString() => name;
    internal static bool IsNull(Object o) => o is null || o.destroyed;

    /// <summary>Takes effect at the end of the frame.</summary>
    public static void Destroy(Object obj)
    {
        if (!IsNull(obj) && !PendingDestroy.Contains(obj))
            PendingDestroy.Add(obj);
    }

    /// <summary>
    /// This stub moves the object's whole subtree even when it is a child, while Unity accepts only
    /// root GameObjects here and warns for any other object.
    /// </summary>
    public static void DontDestroyOnLoad(Object target)
    {
        GameObject root = target is Component component ? component.gameObject : (GameObject)target;
        root.MoveToScene(SceneManager.DontDestroyOnLoadScene);
    }

    /// <summary>Scene objects only, and only active ones unless includeInactive.</summary>
    public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);

    public static Object[] FindObjectsOfType(Type type, bool includeInactive) =>
        Live.Where(o => type.IsInstanceOfType(o) && !o.destroyed && SceneOf(o) is GameObject owner &&
                        owner.scene.IsValid() && (includeInactive || owner.activeInHierarchy)).ToArray();

    private static GameObject SceneOf(Object o) => o is Component component ? component.gameObject : o as GameObject;

    /// <summary>
    /// Copies the hierarchy; references between objects inside it (skin bones, renderer arrays) point
    /// at the copies.
    /// </summary>
    public static T Instantiate<T>(T original, Transform parent = null, bool worldPositionStays = false) where T : Object
    {
        GameObject source = SceneOf(original) ?? throw new ArgumentException("Only GameObjects and components can be instantiated.");
        var map = new Dictionary<Object, Object>();
        GameObject copy = CloneTree(source, map);
        copy.name += "(Clone)";
        foreach (var pair in map)
            if (pair.Value is Component component && component is not Transform)
                Remap(component, map);
        if (parent != null)
            copy.transform.SetParent(parent, worldPositionStays);
        else
            copy.MoveToScene(SceneManager.GetActiveScene());
        copy.Refresh();
        return (T)map[original];
    }

    private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(source.name, default) { layer = source.layer };
        copy.activeSelfValue = source.activeSelf;
        copy.transform.localPosition = source.transform.localPosition;
        copy.transform.localRotation = source.transform.localRotation;
        copy.transform.localScale = source.transform.localScale;
        map[source] = copy;
        map[source.transform] = copy.transform;
        foreach (Component component in source.Components.Where(c => c is not Transform))
        {
            // MemberwiseClone copies every field, private and non-serialized ones too, while Unity
            // copies only serialized state. The copy is shallow, so a list or other reference
            // field is shared unless OnCloned copies it.
            var clone = (Component)component.MemberwiseClone();
            clone.id = ++nextId;
            Live.Add(clone);
            clone.gameObject = copy;
            clone.OnCloned();
            copy.Components.Add(clone);
            map[component] = clone;
        }
        foreach (Transform child in source.transform.Children)
            CloneTree(child.gameObject, map).transform.SetParentRaw(copy.transform);
        return copy;
    }

    private static void Remap(Component component, Dictionary<Object, Object> map)
    {
        for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Only a field holding one Object or an array of them is pointed at the copies; a
                // List of references still points at the originals, while Unity remaps references
                // inside serialized lists too.
                object value = field.GetValue(component);
                if (value is Object reference && map.TryGetValue(reference, out Object mapped))
                    field.SetValue(component, mapped);
                else if (value is Object[] array)
                {
                    var copy = (Object[])array.Clone();
                    for (int i = 0; i < copy.Length; i++)
                        if (copy[i] is not null && map.TryGetValue(copy[i], out Object item))
                            copy[i] = item;
                    field.SetValue(component, copy);
                }
            }
    }

    internal virtual void OnCloned() { }

    /// <summary>Runs at the end of a frame: messages first, then the objects are gone.</summary>
    internal static void ProcessDestroyed()
    {
        while (PendingDestroy.Count > 0)
        {
            Object target = PendingDestroy[0];
            PendingDestroy.RemoveAt(0);
            if (IsNull(target))
                continue;
            if (target is GameObject gameObject)
            {
                GameObject[] tree = gameObject.transform.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToArray();
                foreach (GameObject item in tree)
                    foreach (Behaviour behaviour in item.Components.OfType<Behaviour>().ToArray())
                        behaviour.Dying();
                gameObject.transform.SetParentRaw(null);
                foreach (GameObject item in tree)
                {
                    foreach (Component component in item.Components)
                        component.Forget();
                    item.Forget();
                }
            }
            else if (target is Component component)
            {
                if (component is Transform)
                    throw new InvalidOperationException("A Transform cannot be destroyed.");
                (component as Behaviour)?.Dying();
                component.gameObject.Components.Remove(component);
                component.Forget();
            }
            else
                target.Forget();
        }
    }

    internal void Forget()
    {
        destroyed = true;
        Live.Remove(this);
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new();
    internal bool activeSelfValue = true;
    private Scene sceneValue;

    public GameObject(string name) : this(name, SceneManager.GetActiveScene()) { }

    internal GameObject(string name, Scene scene)
    {
        this.name = name;
        sceneValue = scene;
        transform = new Transform { gameObject = this };
        Components.Add(transform);
    }

    public Transform transform { get; }
    public int layer { get; set; }
    public Scene scene => sceneValue;
    public bool activeSelf => activeSelfValue;

    /// <summary>Objects outside any scene (prefabs, bundle assets) are never active in the hierarchy.</summary>
    public bool activeInHierarchy =>
        !destroyed && activeSelfValue && sceneValue.IsValid() && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (activeSelfValue == value)
            return;
        activeSelfValue = value;
        Refresh();
    }

    /// <summary>Sends Awake, OnEnable and OnDisable to the behaviours under this object, as their state asks.</summary>
    internal void Refresh()
    {
        foreach (Transform item in transform.GetComponentsInChildren<Transform>(true))
            foreach (Behaviour behaviour in item.gameObject.Components.OfType<Behaviour>().ToArray())
                behaviour.Refresh();
    }

    internal void MoveToScene(Scene target)
    {
        foreach (Transform item in transform.GetComponentsInChildren<Transform>(true))
            item.gameObject.sceneValue = target;
        Refresh();
    }

    public T AddComponent<T>() where T : Component
    {
        var component = (T)Activator.CreateInstance(typeof(T), true);
        component.gameObject = this;
        Components.Add(component);
        (component as Behaviour)?.Refresh();
        return component;
    }

    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        transform.GetComponentsInChildren<T>(includeInactive);
}

public class Component : Object
{
    private GameObject owner;

    public GameObject gameObject { get => owner; internal set => owner = value; }
    public Transform transform => owner.transform;
    public override string name { get => owner.name; set => owner.name = value; }

    public T GetComponent<T>() => owner.GetComponent<T>();
    public T[] GetComponents<T>() => owner.Components.OfType<T>().ToArray();

    /// <summary>Depth first from this object; inactive objects only when asked for.</summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(transform, includeInactive, found);
        return found.ToArray();
    }

    private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !node.gameObject.activeInHierarchy)
            return;
        found.AddRange(node.gameObject.Components.OfType<T>());
        foreach (Transform child in node.Children.ToArray())
            Collect(child, includeInactive, found);
    }
}

public class Behaviour : Component
{
    private static readonly Dictionary<(Type, string), MethodInfo> messages = new();
    private bool enabledValue = true;
    private bool awoken;
    private bool live;
    private bool dying;
    internal bool Started;

    public bool enabled
    {
        get => enabledValue;
        set
        {
            if (enabledValue == value)
                return;
            enabledValue = value;
            Refresh();
        }
    }

    public bool isActiveAndEnabled => enabledValue && gameObject.activeInHierarchy && !dying;

    internal void Refresh()
    {
        if (destroyed)
            return;
        if (!dying && !awoken && gameObject.activeInHierarchy)
        {
            awoken = true;
            Send("Awake");
        }
        bool wanted = awoken && isActiveAndEnabled;
        if (wanted == live)
            return;
        live = wanted;
        if (!gameObject.activeInHierarchy || dying)
            Coroutine.StopAll(this);
        Send(wanted ? "OnEnable" : "OnDisable");
    }

    internal void Dying()
    {
        dying = true;
        Refresh();
        if (awoken)
            Send("OnDestroy");
    }

    /// <summary>Calls a message method of any visibility; an exception is logged, as Unity does.</summary>
    internal void Send(string message)
    {
        Type type = GetType();
        if (!messages.TryGetValue((type, message), out MethodInfo method))
        {
            for (Type t = type; method == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[(type, message)] = method;
        }
        // An IEnumerator-returning Start or other message only yields its enumerator here, which
        // is dropped, so the body never runs, while Unity runs such a Start as a coroutine.
        try { method?.Invoke(this, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
    }
}

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (!gameObject.activeInHierarchy)
            throw new InvalidOperationException($"Coroutine couldn't be started because the game object '{name}' is inactive.");
        var coroutine = new Coroutine(this, routine);
        Coroutine.Running.Add(coroutine);
        coroutine.Step();
        return coroutine;
    }

    public void StopCoroutine(Coroutine routine) => Coroutine.Running.Remove(routine);
}

public sealed class Coroutine
{
    internal static readonly List<Coroutine> Running = new();
    private readonly MonoBehaviour owner;
    private readonly IEnumerator routine;
    private double resumeAt;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        this.owner = owner;
        this.routine = routine;
    }

    internal static void StopAll(Behaviour owner) => Running.RemoveAll(c => ReferenceEquals(c.owner, owner));

    internal static void RunDue()
    {
        foreach (Coroutine coroutine in Running.ToArray())
            if (Running.Contains(coroutine) && Time.realtimeSinceStartupAsDouble >= coroutine.resumeAt)
                coroutine.Step();
    }

    internal void Step()
    {
        bool more;
        try { more = routine.MoveNext(); }
        catch (Exception e)
        {
            Debug.LogException(e);
            more = false;
        }
        if (!more)
        {
            Running.Remove(this);
            return;
        }
        // null and any other yield wait for the next frame.
        resumeAt = routine.Current is WaitForSecondsRealtime wait
            ? Time.realtimeSinceStartupAsDouble + wait.Seconds
            : 0;
    }
}

public sealed class WaitForSecondsRealtime
{
    internal readonly float Seconds;

    public WaitForSecondsRealtime(float time) => Seconds = time;
}

public static class Debug
{
    /// <summary>
    /// This stub prints only the type and message to the console, without the stack trace that
    /// Unity logs.
    /// </summary>
    internal static void LogException(Exception e) => Console.WriteLine($"[Error  : Unity Log] {e.GetType().Name}: {e.Message}");
}
