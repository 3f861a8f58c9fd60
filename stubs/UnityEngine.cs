// Stand-in for the Unity engine, which no registry serves: what ElevatorKG and its example call, with one scene in this
// process, Awake and FixedUpdate sent as Unity sends them, and the transform math done for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public struct Vector3
{
    public float x, y, z;
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    internal static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
}

public struct Quaternion
{
    public float x, y, z, w;
    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

    public Quaternion(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        var half = angle * Math.PI / 360.0;
        var s = (float)(Math.Sin(half) / Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z));
        return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
    }

    public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        var t = Vector3.Cross(u, v) * 2f;
        return v + t * q.w + Vector3.Cross(u, t);
    }
}

public struct Bounds
{
    public Vector3 center;
    Vector3 extents;

    public Bounds(Vector3 center, Vector3 size)
    {
        this.center = center;
        extents = size * 0.5f;
    }

    public void Expand(Vector3 amount)
    {
        extents = extents + amount * 0.5f;
    }

    public bool Contains(Vector3 point)
    {
        var d = point - center;
        return Math.Abs(d.x) <= extents.x && Math.Abs(d.y) <= extents.y && Math.Abs(d.z) <= extents.z;
    }
}

public class Object
{
    public virtual string name { get; set; }

    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        var copy = GameObject.Copy(original, null);
        copy.name = original.name + "(Clone)";
        copy.transform.position = position;
        copy.transform.rotation = rotation;
        // Unlike Unity, the copy is always active and woken, because Copy does not carry over the
        // original's active flag. Unity keeps the copy of an inactive original inactive.
        copy.Wake();
        return copy;
    }

    public static void Destroy(GameObject obj)
    {
        // Unity destroys the whole hierarchy at the end of the frame. Here only this object leaves
        // the list, and at once, so its children stay in the scene and are still found and
        // stepped.
        GameObject.all.Remove(obj);
    }
}

public class GameObject : Object
{
    // The scene and the assets loaded from bundles, for Resources and the fixed step.
    internal static readonly List<GameObject> all = new List<GameObject>();
    internal readonly List<Component> components = new List<Component>();
    internal bool asset, active = true;
    public Transform transform { get; }
    public GameObject gameObject => this;

    public GameObject(string name)
    {
        this.name = name;
        // The transform is kept out of the component list, so GetComponent<Transform>() gives null
        // here, unlike Unity, which returns the transform.
        transform = new Transform { gameObject = this };
        all.Add(this);
    }

    public T AddComponent<T>() where T : Component, new()
    {
        return (T)Add(new T());
    }

    internal Component Add(Component component)
    {
        component.gameObject = this;
        components.Add(component);
        if (active && !asset) component.Wake();
        return component;
    }

    public T GetComponent<T>() where T : class
    {
        return components.OfType<T>().FirstOrDefault();
    }

    public T GetComponentInChildren<T>() where T : class
    {
        // Inactive children are searched too here, unlike Unity's GetComponentInChildren, which by
        // default skips inactive objects.
        return GetComponent<T>() ?? transform.children.Select(child => child.gameObject.GetComponentInChildren<T>()).FirstOrDefault(found => found != null);
    }

    public T GetComponentInParent<T>() where T : class
    {
        return GetComponent<T>() ?? transform.parent?.gameObject.GetComponentInParent<T>();
    }

    // Awake is held back while the object is inactive, as in Unity.
    public void SetActive(bool value)
    {
        active = value;
        if (value && !asset) Wake();
    }

    internal void Wake()
    {
        if (!active) return;
        foreach (var component in components.ToList()) component.Wake();
        foreach (var child in transform.children.ToList()) child.gameObject.Wake();
    }

    // Instantiate copies the hierarchy and the public fields of its components, then wakes it whole.
    internal static GameObject Copy(GameObject original, Transform parent)
    {
        var copy = new GameObject(original.name);
        if (parent != null) copy.transform.SetParent(parent);
        copy.transform.localPosition = original.transform.localPosition;
        copy.transform.localRotation = original.transform.localRotation;
        foreach (var component in original.components)
        {
            var clone = (Component)Activator.CreateInstance(component.GetType());
            // Only public fields are copied, and references into the original's hierarchy keep
            // pointing at the original. Unity also copies serialized private fields and remaps
            // such references to the copy.
            foreach (var field in component.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) field.SetValue(clone, field.GetValue(component));
            clone.gameObject = copy;
            copy.components.Add(clone);
        }
        foreach (var child in original.transform.children) Copy(child.gameObject, copy.transform);
        return copy;
    }
}

public class Component : Object
{
    internal bool awake;
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() where T : class
    {
        return gameObject.GetComponent<T>();
    }

    internal void Wake()
    {
        if (awake) return;
        awake = true;
        Send("Awake");
    }

    internal void Send(string message)
    {
        GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }
}

public class MonoBehaviour : Component
{
    public static void print(object message)
    {
        Console.WriteLine(message);
    }

    // The host's fixed step: FixedUpdate on every behaviour awake in the scene.
    public static void FixedStep()
    {
        foreach (var behaviour in GameObject.all.Where(o => o.active).SelectMany(o => o.components).OfType<MonoBehaviour>().Where(b => b.awake).ToList()) behaviour.Send("FixedUpdate");
    }
}

public class Transform : Component
{
    internal Transform parent;
    internal readonly List<Transform> children = new List<Transform>();
    internal Vector3 localPosition;
    internal Quaternion localRotation = Quaternion.identity;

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

    internal void SetParent(Transform parent)
    {
        this.parent = parent;
        parent.children.Add(this);
    }

    public Transform Find(string path)
    {
        var found = this;
        foreach (var name in path.Split('/')) found = found?.children.Find(child => child.name == name);
        return found;
    }

    public void RotateAround(Vector3 point, Vector3 axis, float angle)
    {
        var turn = Quaternion.AngleAxis(angle, axis);
        position = point + turn * (position - point);
        rotation = turn * rotation;
    }
}

public class Renderer : Component
{
    // No mesh in the placeholder: the bounds are the point that the object stands on.
    public Bounds bounds => new Bounds(transform.position, new Vector3());
}

public class BoxCollider : Component
{
    // Unity's default box: size 1, centred on its object.
    public Bounds bounds => new Bounds(transform.position, new Vector3(1f, 1f, 1f));
}

public class LineRenderer : Renderer
{
    Vector3[] positions = new Vector3[2];
    public float startWidth, endWidth;

    public Vector3 GetPosition(int index)
    {
        return positions[index];
    }

    public void SetPosition(int index, Vector3 position)
    {
        positions[index] = position;
    }
}

public static class Resources
{
    public static Object[] FindObjectsOfTypeAll(Type type)
    {
        return GameObject.all.Concat<Object>(GameObject.all.SelectMany(o => o.components)).Where(type.IsInstanceOfType).ToArray();
    }
}

public class AssetBundle
{
    string assetName;
    GameObject prefab;

    // The placeholder is text: the asset's name, then a line an object, its path and its components' types.
    public static AssetBundle LoadFromStream(Stream stream)
    {
        var lines = new StreamReader(stream).ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var bundle = new AssetBundle { assetName = lines[0] };
        foreach (var line in lines.Skip(1))
        {
            var words = line.Split(' ');
            var path = words[0].Split('/');
            bundle.prefab ??= new GameObject(path[0]) { asset = true };
            var found = bundle.prefab.transform;
            foreach (var name in path.Skip(1))
            {
                var parent = found;
                found = parent.Find(name);
                if (found != null) continue;
                found = new GameObject(name) { asset = true }.transform;
                found.SetParent(parent);
            }
            foreach (var type in words.Skip(1)) found.gameObject.Add((Component)Activator.CreateInstance(typeof(AssetBundle).Assembly.GetType(type)));
        }
        return bundle;
    }

    public T LoadAsset<T>(string name) where T : Object
    {
        return name == assetName ? prefab as T : null;
    }
}
