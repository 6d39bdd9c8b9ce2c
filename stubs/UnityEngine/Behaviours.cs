// Stand-in for the engine's Component, Behaviour and MonoBehaviour: the life cycle (Awake, OnEnable,
// Start, the updates, OnDisable, OnDestroy) with the messages found by reflection, and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // The messages the frame loop sends, found once per type (private or public, parameterless).
    internal enum Msg { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnWillRenderObject, OnDisable, OnDestroy }

    public class Component : Object
    {
        static readonly Dictionary<Type, MethodInfo[]> methods = new Dictionary<Type, MethodInfo[]>();
        static readonly int msgCount = Enum.GetValues(typeof(Msg)).Length;

        GameObject go;
        Action[] calls;
        internal bool awoken, started, live;   // live: OnEnable was sent and OnDisable not yet

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        internal override string Name { get => go != null ? go.name : base.Name; set { if (go != null) go.name = value; else base.Name = value; } }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();

        internal void Attach(GameObject owner)
        {
            go = owner;
            owner.components.Add(this);
            Frames.components.Add(this);
        }

        internal virtual bool EnabledSelf => true;

        internal bool Has(Msg m) => Calls()[(int)m] != null;

        internal void Send(Msg m)
        {
            Action a = Calls()[(int)m];
            if (a == null) return;
            try { a(); }
            catch (Exception e) { Frames.Fail(e); }
        }

        Action[] Calls()
        {
            if (calls != null) return calls;
            MethodInfo[] found;
            lock (methods)
            {
                if (!methods.TryGetValue(GetType(), out found))
                {
                    found = new MethodInfo[msgCount];
                    for (int i = 0; i < msgCount; i++) found[i] = Find(GetType(), ((Msg)i).ToString());
                    methods[GetType()] = found;
                }
            }
            calls = new Action[msgCount];
            for (int i = 0; i < msgCount; i++)
                if (found[i] != null) calls[i] = (Action)Delegate.CreateDelegate(typeof(Action), this, found[i]);
            return calls;
        }

        static MethodInfo Find(Type t, string name)
        {
            for (; t != null && t != typeof(Component); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length == 0 && m.ReturnType == typeof(void)) return m;
            return null;
        }

        // Brings the life cycle up to date: Awake once the GameObject is active, then OnEnable or
        // OnDisable as "active and enabled" changes.
        internal void Refresh()
        {
            if (dead || go == null) return;
            if (!awoken && go.activeInHierarchy)
            {
                awoken = true;
                Send(Msg.Awake);
                if (dead) return;
            }
            bool want = awoken && go.activeInHierarchy && EnabledSelf;
            if (want == live) return;
            live = want;
            if (want) Send(Msg.OnEnable);
            else { Send(Msg.OnDisable); if (!go.activeInHierarchy) (this as MonoBehaviour)?.StopAllCoroutines(); }
        }

        internal void Disable()
        {
            if (!live) return;
            live = false;
            Send(Msg.OnDisable);
        }

        internal override void Kill()
        {
            if (dead) return;
            // Unity logs an error when asked to destroy a Transform; this stub returns without
            // one.
            if (this is Transform) return;   // a Transform goes only with its GameObject
            Disable();
            (this as MonoBehaviour)?.StopAllCoroutines();
            if (awoken) Send(Msg.OnDestroy);
            dead = true;
            go.components.Remove(this);
            Frames.components.Remove(this);
        }

        // A shallow copy onto another GameObject, woken like a new component.
        internal void CopyTo(GameObject owner)
        {
            // MemberwiseClone copies every field, private non-serialized ones too, and shares
            // lists and other references, where Unity's Instantiate copies only serialized fields
            // and gives the copy its own lists.
            var c = (Component)MemberwiseClone();
            c.ResetCopy();
            c.calls = null;
            c.awoken = c.started = c.live = false;
            if (c is MonoBehaviour mb) mb.routines = new List<Coroutine>();
            c.Attach(owner);
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; Refresh(); }
        }
        internal override bool EnabledSelf => on;
        public bool isActiveAndEnabled => !dead && on && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> routines = new List<Coroutine>();

        // Runs the routine at once up to its first yield; the frame loop carries it on.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Unlike Unity, which refuses with an error when the GameObject is inactive, this stub
            // starts the routine regardless.
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            var c = new Coroutine(this, routine);
            routines.Add(c);
            Frames.coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in routines.ToArray()) c.Stop();
            routines.Clear();
        }
    }
}
