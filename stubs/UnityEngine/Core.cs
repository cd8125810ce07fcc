// Stand-in for Unity's objects, components and player loop: the engine is not rebuilt, only what
// the plug-in and its host call. Engine is the host's own part.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    internal bool destroyed;

    public string name { get; set; } = "";

    public static implicit operator bool(Object? o) => o is not null && !o.destroyed;

    // A destroyed object equals null, as in Unity.
    public static bool operator ==(Object? a, Object? b) => a ? ReferenceEquals(a, b) : !b;

    public static bool operator !=(Object? a, Object? b) => !(a == b);

    public override bool Equals(object? other) => other is Object o && this == o;

    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// Destruction here happens at once, with OnDestroy and removal from the live list, while
    /// Unity's Destroy takes effect at the end of the current frame.
    /// </summary>
    public static void Destroy(Object o)
    {
        if (o is GameObject gameObject) gameObject.Destroy();
        else if (o is Component component && component) component.Destroy();
    }

    public static void DontDestroyOnLoad(Object o) => ((o as Component)?.gameObject ?? (GameObject)o).kept = true;
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> Live = new();
    internal readonly List<Component> components = new();
    internal bool kept;

    public GameObject(string name = "GameObject")
    {
        this.name = name;
        Live.Add(this);
        transform = Attach(new Transform());
    }

    public int layer { get; set; }

    public Transform transform { get; }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    // Awake runs as the component is added.
    public Component AddComponent(Type type)
    {
        Component component = Attach((Component)Activator.CreateInstance(type, true)!);
        Engine.Call(component, "Awake");
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault()!;

    /// <summary>
    /// includeInactive is ignored, because nothing here can be inactive; Unity skips inactive
    /// objects unless it is true.
    /// </summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

    public static GameObject? Find(string name) => Live.FirstOrDefault(o => o.name == name);

    private T Attach<T>(T component) where T : Component
    {
        component.gameObject = this;
        components.Add(component);
        return component;
    }

    internal void Destroy()
    {
        if (!this) return;
        foreach (Transform child in transform.children.ToArray()) child.gameObject.Destroy();
        transform.parent = null;
        foreach (Component component in components.ToArray()) component.Destroy();
        destroyed = true;
        Live.Remove(this);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;

    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component != null;
    }

    public T GetComponentInParent<T>()
    {
        for (Transform? t = transform; t; t = t!.parent)
            if (t!.GetComponent<T>() is T found) return found;
        return default!;
    }

    internal void Destroy()
    {
        Engine.Call(this, "OnDestroy");
        destroyed = true;
        gameObject.components.Remove(this);
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
}

public sealed class Transform : Component
{
    internal readonly List<Transform> children = new();
    private Transform? parentTransform;

    public Vector3 localPosition { get; set; }

    public Quaternion localRotation { get; set; } = Quaternion.identity;

    // Setting the parent keeps the world pose; from then on the child follows its parent.
    public Transform? parent
    {
        get => parentTransform;
        set
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
            position = p;
            rotation = r;
        }
    }

    public Vector3 position
    {
        get => parentTransform ? parentTransform!.TransformPoint(localPosition) : localPosition;
        set => localPosition = parentTransform ? Quaternion.Inverse(parentTransform!.rotation) * (value - parentTransform.position) : value;
    }

    public Quaternion rotation
    {
        get => parentTransform ? parentTransform!.rotation * localRotation : localRotation;
        set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform!.rotation) * value : value;
    }

    public Vector3 forward => rotation * Vector3.forward;

    /// <summary>
    /// No scale is applied here; Unity's TransformPoint also scales the point by the transform's
    /// scale.
    /// </summary>
    public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
}

public static class Time
{
    public static float time { get; internal set; }

    public static float unscaledTime { get; internal set; }

    public static float deltaTime { get; internal set; }
}

/// <summary>
/// The host's part of the engine: runs frames and unloads the scene.
/// </summary>
public static class Engine
{
    private static readonly Dictionary<(Type, string), MethodInfo?> Messages = new();

    /// <summary>
    /// Only Update is sent each frame; Start, which Unity sends once before a behaviour's first
    /// Update, never is.
    /// </summary>
    public static void RunFrame(float dt)
    {
        Time.deltaTime = dt;
        Time.time += dt;
        Time.unscaledTime += dt;
        foreach (Component component in GameObject.Live.ToArray().SelectMany(o => o.components.ToArray()))
            if (component is MonoBehaviour { enabled: true } behaviour && behaviour) Call(behaviour, "Update");
    }

    /// <summary>
    /// Destroys every GameObject that is not kept with DontDestroyOnLoad.
    /// </summary>
    public static void UnloadScene()
    {
        foreach (GameObject o in GameObject.Live.ToArray())
            if (!o.kept && o.transform.parent is null) o.Destroy();
    }

    internal static void Call(Component component, string message)
    {
        Type type = component.GetType();
        if (!Messages.TryGetValue((type, message), out MethodInfo? method))
        {
            for (Type? t = type; method == null && t != null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            Messages[(type, message)] = method;
        }
        method?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
}
