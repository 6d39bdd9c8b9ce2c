// Stand-in for the engine's asset bundles (UnityEngine.AssetBundle). A placeholder bundle is a plain
// text file listing the shader names it holds, one per line (blank lines and lines starting with '#'
// are skipped). Its shaders are the same objects Shader.Find answers once the bundle has been loaded.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        static readonly HashSet<string> open = new HashSet<string>(StringComparer.Ordinal);
        readonly string path;
        readonly List<string> shaders = new List<string>();

        AssetBundle(string path) { this.path = path; }

        // Null where the file is missing or the same file is already loaded (as the engine refuses it).
        public static AssetBundle LoadFromFile(string path)
        {
            if (path == null || !File.Exists(path)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            string full = Path.GetFullPath(path);
            lock (open)
            {
                if (!open.Add(full)) { Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded."); return null; }
            }
            var b = new AssetBundle(full) { name = Path.GetFileName(path) };
            foreach (string line in File.ReadAllLines(full))
            {
                string s = line.Trim();
                if (s.Length > 0 && !s.StartsWith("#", StringComparison.Ordinal)) b.shaders.Add(s);
            }
            return b;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            var found = new List<T>();
            if (typeof(T).IsAssignableFrom(typeof(Shader)))
                foreach (string s in shaders) found.Add((T)(Object)Shader.Named(s));
            return found.ToArray();
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!typeof(T).IsAssignableFrom(typeof(Shader))) return null;
            foreach (string s in shaders)
                if (s == name || string.Equals(Path.GetFileNameWithoutExtension(s), name, StringComparison.OrdinalIgnoreCase))
                    return (T)(Object)Shader.Named(s);
            return null;
        }

        // The shaders already taken from it stay; unloadAllLoadedObjects destroys them too.
        public void Unload(bool unloadAllLoadedObjects)
        {
            lock (open) open.Remove(path);
            if (unloadAllLoadedObjects) foreach (string s in shaders) DestroyImmediate(Shader.Named(s));
            DestroyImmediate(this);
        }
    }
}
