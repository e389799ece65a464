// Stand-in for the game engine (UnityEngine): a plain world of objects so the mod can run. Not the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Anything that lives in the world.</summary>
    public class Object
    {
        private static long _lastPointer;

        /// <summary>Unique per object, like the native pointer behind it.</summary>
        public IntPtr Pointer { get; } = new IntPtr(++_lastPointer);

        public int GetInstanceID() => (int)Pointer;

        /// <summary>Every component of type T on a live, active object.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
        }

        public static void Destroy(Object obj)
        {
            // Only a GameObject is removed, and at once. A component passed here stays, and child
            // objects stay in All, only going inactive through their parent. Unity instead also
            // destroys components and children, and waits until the end of the frame.
            if (obj is GameObject go && GameObject.All.Remove(go)) go.SetActive(false);
        }
    }

    public class GameObject : Object
    {
        /// <summary>Every live object of the level; a level load clears it.</summary>
        public static readonly List<GameObject> All = new List<GameObject>();

        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject()
        {
            transform = AddComponent<Transform>();
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>This object's and its children's components, in the order they were made.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return GameObject.All.Where(g => g.transform.IsChildOf(transform) && (includeInactive || g.activeInHierarchy))
                .SelectMany(g => g.Components.OfType<T>()).ToArray();
        }
    }

    public class Transform : Component
    {
        public Transform parent;
        public Vector3 position; // in the world, whatever the parent

        /// <summary>Is this transform, or one of its parents, the other?</summary>
        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }
    }

    public enum ForceMode { VelocityChange }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 velocity;
        public Vector3 worldCenterOfMass => transform.position;

        /// <summary>Only VelocityChange is known: the force is the change of velocity itself.</summary>
        public void AddForce(Vector3 force, ForceMode mode) => velocity = velocity + force;
    }

    /// <summary>A box of <see cref="size"/> around its transform's position.</summary>
    public class Collider : Component
    {
        public bool isTrigger;
        public Vector3 size = Vector3.one;
    }

    public enum QueryTriggerInteraction { Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        /// <summary>Every active collider box the ray enters within reach (layers are not kept).</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                // near starts at 0, so a ray whose origin is inside a box hits it at distance 0,
                // unlike Unity, whose raycasts do not detect colliders the origin is inside.
                float near = 0f, far = maxDistance;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    float from = origin[i] - c.transform.position[i], half = c.size[i] / 2f;
                    if (dir[i] == 0f)
                    {
                        if (Math.Abs(from) > half) near = float.PositiveInfinity;
                        continue;
                    }
                    float t1 = (-half - from) / dir[i], t2 = (half - from) / dir[i];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (near <= far) hits.Add(new RaycastHit { collider = c, point = origin + dir * near, distance = near });
            }
            return hits.ToArray();
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    /// <summary>The clocks, which the host moves on each frame.</summary>
    public static class Time
    {
        public static float unscaledTime;
        public static float realtimeSinceStartup;
    }
}
