// Stand-in for the Unity engine: plain objects, components and vectors with only the members
// that the plug-in, the game stand-in and the example call. No rendering, physics or sound; the
// host's frame loop (example/, tests) advances Time.time and calls Update itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);

        // Degrees between two directions.
        public static float Angle(Vector3 from, Vector3 to)
        {
            double len = Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (len < 1e-9)
                return 0f;
            double cos = (from.x * to.x + from.y * to.y + from.z * to.z) / len;
            return (float)(Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos))) * 180.0 / Math.PI);
        }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public static class Mathf
    {
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Min(float a, float b) => a < b ? a : b;
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();

        public static float Range(float min, float max) => min + (float)Rng.NextDouble() * (max - min);
    }

    public static class Time
    {
        // Seconds since the game started; only the host's frame loop moves it.
        public static float time { get; set; }
    }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;

        public string name { get; set; }

        public int GetInstanceID() => _id;
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        // As Unity does, the new component's Awake runs before AddComponent returns.
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.gameObject = this;
            _components.Add(c);
            // Unity also calls OnEnable at once and Start before the first Update; this stub
            // invokes only Awake, found by reflection on T.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in _components)
            {
                if (c is T t)
                    return t;
            }
            return null;
        }

        // This object's components first, then its children's, depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            // includeInactive is ignored here, as the stub has no inactive objects; Unity leaves
            // out inactive children when it is false.
            var found = new List<T>();
            Collect(found);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found) where T : Component
        {
            foreach (var c in _components)
            {
                if (c is T t)
                    found.Add(t);
            }
            foreach (var child in transform.Children)
                child.gameObject.Collect(found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        private Vector3 _local;
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        // World position; a child keeps its offset from its parent, so it moves along with it.
        public Vector3 position
        {
            // Only the offset is added; Unity also turns and scales it by the parent's rotation
            // and scale.
            get => _parent == null ? _local : _parent.position + _local;
            set => _local = _parent == null ? value : value - _parent.position;
        }

        public Transform parent
        {
            get => _parent;
            set
            {
                // The local offset is kept, so the world position jumps to the new parent's
                // position plus that offset; Unity's parent setter keeps the world position
                // instead.
                _parent?.Children.Remove(this);
                _parent = value;
                _parent?.Children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1f;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public bool loop;
        public bool isPlaying;
    }

    public class Camera : Behaviour
    {
    }
}
