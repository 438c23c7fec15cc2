// Stand-in for UnityEngine, the game's engine, which can't be had here: a plain scene of named
// objects with only the members that src/ calls and what building a scene takes. Nothing is
// rendered, simulated or animated; positions are world positions.
namespace UnityEngine;

public class Object {
    private bool _destroyed;
    public virtual string name { get; set; } = "";

    /// <summary>The live objects of that type, in creation order.</summary>
    public static T[] FindObjectsOfType<T>() where T : Object =>
        GameObject.Scene.SelectMany(g => g.Components.OfType<T>()).ToArray();

    /// <summary>Destroys at once; a GameObject takes its components and children with it.</summary>
    public static void Destroy(Object obj) {
        obj._destroyed = true;
        if (obj is GameObject go) {
            foreach (var child in go.transform.Children.ToArray()) Destroy(child.gameObject);
            foreach (var component in go.Components) component._destroyed = true;
            go.transform.SetParent(null);
            GameObject.Scene.Remove(go);
        } else if (obj is Component component && obj is not Transform) {
            component.gameObject.Components.Remove(component);
        }
    }

    // As in the engine, a destroyed object compares equal to null.
    public static bool operator ==(Object? a, Object? b) =>
        a is null || a._destroyed ? b is null || b._destroyed : ReferenceEquals(a, b);
    public static bool operator !=(Object? a, Object? b) => !(a == b);
    public override bool Equals(object? other) => ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();
}

public sealed class GameObject : Object {
    internal static readonly List<GameObject> Scene = new();
    internal readonly List<Component> Components = new();

    public GameObject(string name) {
        this.name = name;
        Scene.Add(this);
        AddComponent<Transform>();
    }

    public Transform transform => (Transform)Components[0];
    // Nothing here deactivates an object, so every object in the scene is active.
    public bool activeInHierarchy => true;
    public T? GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

    public T AddComponent<T>() where T : Component, new() {
        var component = new T { gameObject = this };
        Components.Add(component);
        return component;
    }

    public static GameObject CreatePrimitive(PrimitiveType type) {
        var go = new GameObject(type.ToString());
        go.AddComponent<Collider>();
        go.AddComponent<Renderer>();
        return go;
    }
}

public class Component : Object {
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T? GetComponentInChildren<T>() where T : Component => GetComponentsInChildren<T>(false).FirstOrDefault();

    /// <summary>This object and its descendants, depth first.</summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
        transform.Hierarchy().SelectMany(t => t.gameObject.Components.OfType<T>()).ToArray();
}

public sealed class Transform : Component {
    internal readonly List<Transform> Children = new();
    private Vector3 _position;
    public Quaternion rotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = new(1, 1, 1);
    public Transform? parent { get; private set; }

    /// <summary>Moving a transform carries its children along, as carrying the rig moves the hands.</summary>
    public Vector3 position {
        get => _position;
        set {
            var moved = value - _position;
            foreach (var child in Children) child.position = child.position + moved;
            _position = value;
        }
    }

    public void SetParent(Transform? next) {
        parent?.Children.Remove(this);
        parent = next;
        next?.Children.Add(this);
    }

    public int GetSiblingIndex() => parent != null
        ? parent.Children.IndexOf(this)
        : GameObject.Scene.Select(g => g.transform).Where(t => t.parent == null).ToList().IndexOf(this);

    public void SetPositionAndRotation(Vector3 nextPosition, Quaternion nextRotation) {
        position = nextPosition;
        rotation = nextRotation;
    }

    internal IEnumerable<Transform> Hierarchy() => Children.SelectMany(c => c.Hierarchy()).Prepend(this);
}

public class Behaviour : Component { }
public class MonoBehaviour : Behaviour { }
public class Collider : Component { }
public class Renderer : Component {
    public Material material { get; } = new();
}
public sealed class Material {
    public Color color { get; set; } = Color.white;
}
public sealed class Texture2D : Object { }

public sealed class Camera : Behaviour {
    /// <summary>The first camera in the scene, or null when there is none.</summary>
    public static Camera? main => FindObjectsOfType<Camera>().FirstOrDefault();
}

/// <summary>A body's position and rotation are its transform's; there is no physics step.</summary>
public sealed class Rigidbody : Component {
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public bool isKinematic { get; set; }
}

public sealed class Animator : Behaviour {
    // No animation runs here, so every layer stays in its entry state, whose hash is 0.
    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
}
public struct AnimatorStateInfo {
    public int shortNameHash { get; set; }
}

public enum PrimitiveType { Sphere, Capsule, Cube }

public static class Time {
    /// <summary>Set by whatever runs the frames.</summary>
    public static float unscaledDeltaTime { get; set; }
}

public struct Vector3 {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => default;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) {
        t = Math.Clamp(t, 0f, 1f);
        return new(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
    }
    public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
}

public struct Quaternion {
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0, 0, 0, 1);
    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) {
        var q = System.Numerics.Quaternion.Slerp(new(a.x, a.y, a.z, a.w), new(b.x, b.y, b.z, b.w), Math.Clamp(t, 0f, 1f));
        return new(q.X, q.Y, q.Z, q.W);
    }
}

public struct Color {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color cyan => new(0, 1, 1);
    public static Color white => new(1, 1, 1);
    public static Color green => new(0, 1, 0);
}
