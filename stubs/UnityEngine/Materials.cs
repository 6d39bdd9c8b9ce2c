// Stand-in for the engine's shaders and materials (UnityEngine): Shader.Find answers the engine's
// built-in shaders and those loaded from bundles; a Material or MaterialPropertyBlock keeps every
// value set on it, by name or by property id (one store). Only the members the plug-in calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // The engine's own shaders the plug-in asks for.
        static readonly string[] builtIn = { "Legacy Shaders/Particles/Alpha Blended", "Legacy Shaders/Particles/Additive" };
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        Shader(string name) { this.name = name; }

        public bool isSupported => !dead;
        // The queue a material drawn with it takes unless it sets its own.
        internal int queue => name.IndexOf("Particles", StringComparison.Ordinal) >= 0 ? 3000 : 2000;

        public static Shader Find(string name)
        {
            lock (known)
            {
                if (name != null && known.TryGetValue(name, out Shader s) && s != null) return s;
                return Array.IndexOf(builtIn, name) >= 0 ? Named(name) : null;
            }
        }

        // The one shader of this name, made on first use (bundles load theirs through here).
        internal static Shader Named(string name)
        {
            lock (known)
            {
                if (!known.TryGetValue(name, out Shader s) || s == null) known[name] = s = new Shader(name);
                return s;
            }
        }

        // A stable id per property name, counted from 1 in the order names are first asked for.
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        // Stand-in only: the name an id was made for.
        public static string NameOf(int id)
        {
            lock (ids) { foreach (KeyValuePair<string, int> p in ids) if (p.Value == id) return p.Key; }
            return null;
        }
    }

    // The values kept by id; colours and vectors share a slot, as in the engine.
    public abstract class PropertyStore : Object
    {
        // Stand-in only: every value set, by property id.
        public readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        protected T Get<T>(int id) => Values.TryGetValue(id, out object v) && v is T t ? t : default;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Values[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get<float>(nameID);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Values[nameID] = (Vector4)value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Get<Vector4>(nameID);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Values[nameID] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => Get<Vector4>(nameID);

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Values[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
    }

    public sealed class MaterialPropertyBlock : PropertyStore
    {
        public void Clear() => Values.Clear();
        public bool isEmpty => Values.Count == 0;
    }

    public sealed class Material : PropertyStore
    {
        static readonly int idColor = Shader.PropertyToID("_Color"), idMainTex = Shader.PropertyToID("_MainTex");
        int queue = -1;

        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            if (ReferenceEquals(shader, null)) throw new ArgumentNullException(nameof(shader), "Creating a material with a null shader");
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            queue = source.queue;
            foreach (KeyValuePair<int, object> p in source.Values) Values[p.Key] = p.Value;
        }

        public Color color { get => Values.ContainsKey(idColor) ? GetColor(idColor) : Color.white; set => SetColor(idColor, value); }
        public Texture mainTexture { get => GetTexture(idMainTex); set => SetTexture(idMainTex, value); }

        // -1 means the shader's own queue.
        public int renderQueue
        {
            get => queue >= 0 ? queue : shader != null ? shader.queue : 2000;
            set => queue = value;
        }
    }
}
