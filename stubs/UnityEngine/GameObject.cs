// Stand-in for the engine's GameObject: a named holder of components with a Transform,
// active or not, found by type; AddComponent wakes the component at once.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Components named here are added first when the marked component is added.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type Required;
        public RequireComponent(Type requiredComponent) { Required = requiredComponent; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;              // DontDestroyOnLoad
        bool activeOwn = true;
        string goName;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            goName = name ?? "";
            transform = new Transform();
            transform.Attach(this);
            Frames.objects.Add(this);
            foreach (Type t in components) AddComponent(t);
        }

        internal override string Name { get => goName; set => goName = value ?? ""; }
        public Transform transform { get; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here; Unity logs an error when the layer is outside 0..31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here; Unity throws a UnityException when the tag is not one
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => activeOwn;
        public bool activeInHierarchy => !dead && activeOwn && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // A destroyed object makes SetActive a silent no-op in this stub, whereas Unity throws
            // MissingReferenceException when a destroyed GameObject is used.
            if (value == activeOwn || dead) return;
            activeOwn = value;
            Refresh();
        }

        // Wakes, enables or disables every component below, after a change of activity.
        internal void Refresh()
        {
            foreach (Component c in components.ToArray()) c.Refresh();
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Refresh();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (dead) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("AddComponent: " + type + " is not a concrete Component");
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(need.Required) == null) AddComponent(need.Required);
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            c.Refresh();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (!c.dead && c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (!c.dead && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in components) if (!c.dead && c is T t) results.Add(t);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(results, includeInactive);
        }

        void Collect<T>(List<T> into, bool includeInactive)
        {
            if (dead || (!includeInactive && !activeInHierarchy)) return;
            foreach (Component c in components) if (!c.dead && c is T t) into.Add(t);
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Collect(into, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void Kill()
        {
            if (dead) return;
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.Kill();
            // OnDisable for all first, then OnDestroy, as the engine does.
            foreach (Component c in components.ToArray()) c.Disable();
            foreach (Component c in components.ToArray()) c.Kill();
            transform.Detach();
            dead = transform.dead = true;
            Frames.components.Remove(transform);
            Frames.objects.Remove(this);
        }

        // Copies this object, its components and children under the given parent.
        internal GameObject Copy(Transform parent)
        {
            var go = new GameObject(parent == null ? goName + "(Clone)" : goName) { layer = layer, tag = tag, activeOwn = false };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = transform.localPosition;
            go.transform.localRotation = transform.localRotation;
            go.transform.localScale = transform.localScale;
            foreach (Component c in components)
                if (!(c is Transform) && !c.dead) c.CopyTo(go);
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Copy(go.transform);
            go.activeOwn = activeOwn;
            if (parent == null) go.Refresh();
            return go;
        }
    }
}
