// Stand-in for the engine's base object (UnityEngine.Object): names, ids, the "destroyed is null"
// comparison, Destroy (deferred to the end of the frame) and the object searches.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    // Kept on the object; nothing reads them in the stand-in.
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        static int lastId;
        int id = Interlocked.Increment(ref lastId);
        string ownName = "";
        internal bool dead;

        public string name { get => Name; set => Name = value; }
        internal virtual string Name { get => ownName; set => ownName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        // A destroyed object compares equal to null and converts to false, as in the engine.
        static bool Gone(Object o) => ReferenceEquals(o, null) || o.dead;
        public static bool operator ==(Object a, Object b)
        {
            bool an = Gone(a), bn = Gone(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && dead;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Deferred: the object goes at the end of the frame (or t seconds of game time later).
        public static void Destroy(Object obj, float t = 0f)
        {
            if (Gone(obj)) return;
            Frames.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (!Gone(obj)) obj.Kill();
        }

        // Runs the engine's teardown: GameObjects and Components override it.
        internal virtual void Kill() { dead = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.kept = true;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Live(typeof(T))) found.Add((T)o);
            return found.ToArray();
        }

        public static Object FindObjectOfType(Type type)
        {
            Object[] all = FindObjectsOfType(type);
            return all.Length > 0 ? all[0] : null;
        }

        public static Object[] FindObjectsOfType(Type type) => Live(type).ToArray();

        // The active GameObjects, or the components of a type on active GameObjects.
        static List<Object> Live(Type type)
        {
            var found = new List<Object>();
            foreach (GameObject go in Frames.objects)
            {
                if (go.dead || !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (Component c in go.components)
                    if (!c.dead && type.IsInstanceOfType(c)) found.Add(c);
            }
            return found;
        }

        // A copy: a GameObject is copied with its children and components (fields copied shallowly);
        // a component copies its whole GameObject and answers the copy's matching component.
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static Object Instantiate(Object original)
        {
            if (Gone(original)) throw new ArgumentException("The object to instantiate is null.");
            if (original is GameObject go) return go.Copy(null);
            if (original is Component c)
            {
                GameObject copy = c.gameObject.Copy(null);
                return copy.components[c.gameObject.components.IndexOf(c)];
            }
            var o = (Object)original.MemberwiseClone();
            o.ResetCopy();
            o.name = original.name + "(Clone)";
            return o;
        }

        internal void ResetCopy() { id = Interlocked.Increment(ref lastId); dead = false; }
    }
}
