// Stand-in for the UnityEngine members used: objects with destroyed-equals-null, game objects, components and their messages, transforms, vectors, time, physics overlap, key codes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        internal virtual bool Alive => !destroyed;

        public static bool operator ==(Object a, Object b) => a is null || !a.Alive ? b is null || !b.Alive : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        /// <summary>
        /// Compares references only, so a destroyed object's Equals(null) is false here; Unity's
        /// Equals treats it as null, as == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Gives the bare name; Unity's ToString adds the type in parentheses after it.
        /// </summary>
        public override string ToString() => name;

        internal Object Copy() => (Object)MemberwiseClone();

        internal virtual void Kill() => destroyed = true;

        // Destroys at once (Unity waits for the frame's end); OnDestroy runs on each awake component.
        public static void Destroy(Object obj)
        {
            if (obj != null) obj.Kill();
        }

        // Copies the original's components (fields copied as they are), then wakes them.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name + "(Clone)", null) { layer = original.layer };
            foreach (Component component in original.components)
            {
                var clone = (Component)component.Copy();
                clone.gameObject = copy;
                clone.awake = false;
                copy.components.Add(clone);
            }
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            // Clones always come back active and woken here, even from an inactive original; Unity
            // keeps such a clone inactive and calls no Awake.
            foreach (Component component in copy.components.ToArray()) component.Wake();
            return copy;
        }

        // Calls a parameterless instance method by name, as Unity calls its messages.
        internal static void Send(object target, string method)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (info == null) continue;
                try { info.Invoke(target, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            AddComponent<Transform>();
        }

        internal GameObject(string name, Transform none) { this.name = name; }

        public int layer;

        public bool activeSelf { get; private set; } = true;

        public Transform transform => (Transform)components[0];

        // Components added to an inactive object (a prefab) wake when it becomes active.
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) foreach (Component component in components.ToArray()) component.Wake();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            if (activeSelf) component.Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public void SendMessage(string methodName)
        {
            // A method name that no component has is skipped silently; Unity's SendMessage logs an
            // error by default when nothing receives it.
            foreach (Component component in components.ToArray()) Send(component, methodName);
        }

        internal override void Kill()
        {
            if (destroyed) return;
            foreach (Component component in components.ToArray()) component.Kill();
            destroyed = true;
        }
    }

    public class Component : Object
    {
        internal bool awake;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal override bool Alive => !destroyed && gameObject is not null && !gameObject.destroyed;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal void Wake()
        {
            if (awake) return;
            awake = true;
            Send(this, "Awake");
        }

        internal override void Kill()
        {
            if (destroyed) return;
            if (awake) Send(this, "OnDestroy");
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 forward => rotation * Vector3.forward;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;

        public Vector3 linearVelocity;
    }

    public class Collider : Component
    {
        public Rigidbody attachedRigidbody => GetComponent<Rigidbody>();

        private void Awake() => Physics.colliders.Add(this);

        private void OnDestroy() => Physics.colliders.Remove(this);
    }

    public static class Physics
    {
        internal static readonly List<Collider> colliders = new List<Collider>();

        // Awake colliders on the masked layers whose object lies within the radius, nearest first.
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1)
        {
            int count = 0;
            // Tests each collider's object position, not its shape, and sorts by distance; Unity
            // checks the collider shapes and gives no order.
            foreach (Collider collider in colliders.Where(c => c != null && (layerMask & 1 << c.gameObject.layer) != 0)
                         .OrderBy(c => Vector3.Distance(c.transform.position, position)))
            {
                if (count == results.Length || Vector3.Distance(collider.transform.position, position) > radius) break;
                results[count++] = collider;
            }
            return count;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Settable and changed only by setting it; in Unity these are read-only and the engine
        /// advances them.
        /// </summary>
        public static float time { get; set; }

        public static float unscaledTime { get; set; }

        public static int frameCount { get; set; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    /// <summary>
    /// Members are numbered from 0 in declaration order, so their int values differ from Unity's
    /// KeyCode, which uses fixed key codes.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        UpArrow, DownArrow, RightArrow, LeftArrow, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }
}
