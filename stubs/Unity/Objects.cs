// Stand-in for Unity's object model (UnityEngine.CoreModule): objects, game objects and their
// components, transforms, time, the screen, and the one engine call that runs a frame.
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

[Flags]
public enum HideFlags { HideAndDontSave = 61 }

public class Object : Il2CppObjectBase
{
    private static int _lastId;
    private readonly int _id = Interlocked.Increment(ref _lastId);
    private string _name = "";
    internal bool Destroyed;

    public Object() { }
    public Object(IntPtr pointer) : base(pointer) { }

    public virtual string name { get => _name; set => _name = value; }
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => _id;

    /// <summary>
    /// Destruction takes effect at once here: the object, its children and its components are
    /// removed on the spot. Unity defers it to the end of the current frame, so there the object
    /// still answers as alive until then.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj is GameObject go)
        {
            foreach (var child in go.transform.Children.ToList())
                Destroy(child.gameObject);
            foreach (var c in go.Components.Append<Component>(go.transform))
                c.Destroyed = true;
            go.transform.parent?.Children.Remove(go.transform);
            GameObject.All.Remove(go);
        }
        else if (obj is Component c)
            c.gameObject.Components.Remove(c);
        obj.Destroyed = true;
    }

    // Scene loads are not stood in: every object already lives until it is destroyed.
    public static void DontDestroyOnLoad(Object target) { }

    // The active objects of a type, as Unity finds them.
    public static T[] FindObjectsOfType<T>() where T : Component
        => GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();

    // As in Unity, a destroyed object compares equal to null.
    public static bool operator ==(Object? a, Object? b)
    {
        bool aGone = a is null || a.Destroyed, bGone = b is null || b.Destroyed;
        return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object? a, Object? b) => !(a == b);
    public override bool Equals(object? other) => other is Object o && this == o;
    public override int GetHashCode() => _id;
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> All = new();
    internal readonly List<Component> Components = new();
    private bool _active = true;

    public GameObject(string name = "New Game Object")
    {
        this.name = name;
        transform = new Transform(this);
        All.Add(this);
    }

    public Transform transform { get; }
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// SetActive only flips the flag here. Unity also calls OnEnable or OnDisable on the object's
    /// behaviours, and setting Behaviour.enabled does the same.
    /// </summary>
    public void SetActive(bool value) => _active = value;

    // An injected type (one made through an IntPtr constructor) must have been registered first.
    public T AddComponent<T>() where T : Component
    {
        var type = typeof(T);
        var injected = type.GetConstructor(Type.EmptyTypes) == null && type.GetConstructor(new[] { typeof(IntPtr) }) != null;
        if (injected && !ClassInjector.IsRegistered(type))
            throw new InvalidOperationException($"AddComponent<{type.Name}>: the type is not registered in Il2Cpp");
        var c = (T)(injected ? Activator.CreateInstance(type, NewPointer())! : Activator.CreateInstance(type)!);
        c.gameObject = this;
        Components.Add(c);
        // Only Awake is called here. Unity also calls OnEnable at once and Start before the
        // component's first Update, and this stub never calls either.
        Engine.Call(c, "Awake");
        return c;
    }

    public T? GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

    public T? GetComponentInChildren<T>(bool includeInactive = false) where T : Component
    {
        if (!includeInactive && !activeInHierarchy)
            return null;
        return GetComponent<T>() ?? transform.Children.Select(t => t.gameObject.GetComponentInChildren<T>(includeInactive)).FirstOrDefault(c => c != null);
    }

    public T? GetComponentInParent<T>() where T : Component
        => GetComponent<T>() ?? transform.parent?.gameObject.GetComponentInParent<T>();
}

public class Component : Object
{
    public Component() { }
    public Component(IntPtr pointer) : base(pointer) { }

    public GameObject gameObject { get; internal set; } = null!;
    public virtual Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T? GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    public T? GetComponentInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);
    public T? GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();
}

public class Behaviour : Component
{
    public Behaviour() { }
    public Behaviour(IntPtr pointer) : base(pointer) { }
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour() { }
    public MonoBehaviour(IntPtr pointer) : base(pointer) { }
}

// Keeps its pose relative to its parent, so children follow when the parent moves or turns.
public sealed class Transform : Component
{
    internal readonly List<Transform> Children = new();

    internal Transform(GameObject owner) => gameObject = owner;

    public override Transform transform => this;
    public Transform? parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;

    public Vector3 position
    {
        get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
        set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
    }

    public Quaternion rotation
    {
        get => parent == null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public void SetParent(Transform? newParent, bool worldPositionStays = true)
    {
        var (pos, rot) = (position, rotation);
        parent?.Children.Remove(this);
        parent = newParent;
        newParent?.Children.Add(this);
        if (worldPositionStays)
            SetPositionAndRotation(pos, rot);
    }

    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t != null; t = t.parent)
            if (t == parent)
                return true;
        return false;
    }
}

public static class Time
{
    public static int frameCount { get; private set; }
    public static float deltaTime { get; private set; } = 1f / 60f;
    public static float unscaledDeltaTime { get; private set; } = 1f / 60f;
    public static float smoothDeltaTime { get; private set; } = 1f / 60f;
    public static float unscaledTime { get; private set; }

    internal static void Advance(float dt)
    {
        frameCount++;
        deltaTime = unscaledDeltaTime = dt;
        smoothDeltaTime += (dt - smoothDeltaTime) * 0.2f;
        unscaledTime += dt;
    }

    internal static void Reset()
    {
        frameCount = 0;
        deltaTime = unscaledDeltaTime = smoothDeltaTime = 1f / 60f;
        unscaledTime = 0f;
    }
}

public static class Screen
{
    /// <summary>
    /// The screen size can be set directly here, unlike in Unity, where Screen.width and
    /// Screen.height are read-only.
    /// </summary>
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

// Stand-in only: the engine's own loop, run one frame per call.
public static class Engine
{
    private static readonly Dictionary<(Type, string), MethodInfo?> Methods = new();

    // One frame: time moves on, then Update and then LateUpdate of every enabled MonoBehaviour on
    // an active object, called by name as Unity does.
    public static void RunFrame(float deltaTime)
    {
        // No Start message is sent before a behaviour's first Update, unlike in Unity.
        Time.Advance(deltaTime);
        foreach (var message in new[] { "Update", "LateUpdate" })
            foreach (var b in Object.FindObjectsOfType<MonoBehaviour>())
                if (b != null && b.enabled && b.gameObject.activeInHierarchy)
                    Call(b, message);
    }

    // A new, empty world: every object gone, time and the screen back at their start.
    public static void Reset()
    {
        foreach (var go in GameObject.All.ToList())
            Object.Destroy(go);
        Time.Reset();
        Screen.width = 1920;
        Screen.height = 1080;
    }

    internal static void Call(Component c, string message)
    {
        var key = (c.GetType(), message);
        if (!Methods.TryGetValue(key, out var m))
            Methods[key] = m = c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
        try
        {
            m?.Invoke(c, null);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            // As in Unity, an error in one script is reported and the frame goes on.
            Console.Error.WriteLine($"{c.GetType().Name}.{message}: {e.InnerException}");
        }
    }
}
