// Stand-in for UnityEngine (not the real engine): objects, game objects, components, behaviours,
// coroutines and the frame loop that the host calls. No rendering, no physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        public string name { get; set; } = "";

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.m_destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool x = a, y = b;
            return x || y ? ReferenceEquals(a, b) : true;
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && !this; }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name; }

        // Copies a ScriptableObject (shallow), as Unity's Instantiate does for assets.
        public static T Instantiate<T>(T original) where T : ScriptableObject
        {
            // The copy keeps the original's name; Unity adds a (Clone) suffix.
            var copy = (T)original.MemberwiseClone();
            copy.m_destroyed = false;
            return copy;
        }

        /// <summary>
        /// Destruction and the OnDestroy call happen at once here, whereas Unity delays destruction
        /// to the end of the frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.m_children.ToArray()) Destroy(child.gameObject);
                go.transform.parent = null;
                foreach (var c in go.m_components.ToArray()) Destroy(c);
            }
            else if (o is Component c)
            {
                c.gameObject.m_components.Remove(c);
                if (c is MonoBehaviour b) { Loop.Call(b, "OnDestroy"); Loop.s_behaviours.Remove(b); }
            }
            o.m_destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            return Loop.s_behaviours.OfType<T>().Where(x => x && x.gameObject.activeSelf).ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T { name = typeof(T).Name }; }
    }

    public sealed class Sprite : Object
    {
        // A blank, named placeholder for a texture.
        public Sprite(string name) { this.name = name; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
        }

        // Inactive objects (prefabs) neither wake nor update.
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            // A behaviour added while its object is inactive is never registered, so a later
            // SetActive(true) neither wakes nor updates it; Unity runs Awake on activation.
            if (c is MonoBehaviour b && activeSelf)
            {
                Loop.s_behaviours.Add(b);
                Loop.Call(b, "Awake");
            }
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in m_components) if (c is T t && c) return t;
            return null;
        }

        public T GetComponentInParent<T>() where T : class { return transform.GetComponentInParent<T>(); }
    }

    public class Component : Object
    {
        GameObject _gameObject;
        public GameObject gameObject { get { return _gameObject; } internal set { _gameObject = value; name = value.name; } }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal readonly Dictionary<IEnumerator, float> m_wakeAt = new Dictionary<IEnumerator, float>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            m_wakeAt[routine] = 0;
            Loop.Advance(this, routine);
            return new Coroutine();
        }
    }

    public sealed class Coroutine { }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    // The frame loop: the host calls Step once a frame.
    public static class Loop
    {
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();

        internal static void Call(MonoBehaviour b, string method)
        {
            var key = b.GetType().FullName + "." + method;
            if (!s_methods.TryGetValue(key, out var info))
            {
                for (var t = b.GetType(); t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[key] = info;
            }
            try { info?.Invoke(b, null); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static void Step(float dt)
        {
            Time.Advance(dt);
            foreach (var b in s_behaviours.ToArray())
            {
                if (!b || !b.gameObject.activeSelf) continue;
                Call(b, "Update");
                foreach (var routine in b.m_wakeAt.Keys.ToArray())
                    if (b && b.m_wakeAt[routine] <= Time.time) Advance(b, routine);
            }
            Input.EndFrame();
        }

        internal static void Advance(MonoBehaviour b, IEnumerator routine)
        {
            if (!routine.MoveNext()) { b.m_wakeAt.Remove(routine); return; }
            // Any yielded value other than WaitForSeconds resumes on the next Step, so yielding a
            // nested coroutine does not wait for it to finish as in Unity.
            b.m_wakeAt[routine] = routine.Current is WaitForSeconds w ? Time.time + w.m_seconds : 0;
        }

        // Destroys every object: the host leaves the game.
        public static void Clear()
        {
            foreach (var b in s_behaviours.ToArray()) if (b) Object.Destroy(b.gameObject);
            s_behaviours.Clear();
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        /// <summary>
        /// Here this equals scaled game time; in Unity it is real time since startup.
        /// </summary>
        public static float realtimeSinceStartup { get { return time; } }
        internal static void Advance(float dt) { deltaTime = dt; time += dt; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        // The host presses keys: they are down and held during the next frame.
        public static void Press(params KeyCode[] keys) { s_down.UnionWith(keys); }
        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }
        /// <summary>
        /// Here GetKey is the same as GetKeyDown, so a key is never held past one frame; in Unity,
        /// GetKey stays true for as long as the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) { return s_down.Contains(key); }
        internal static void EndFrame() { s_down.Clear(); }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, Mouse0, Mouse1, Mouse2
    }
}
