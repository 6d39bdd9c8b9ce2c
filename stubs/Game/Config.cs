// Stand-in for the game's configuration and install: ConfigNode (the cfg syntax: NAME { key = value
// ... } with // comments), GameDatabase (every cfg under GameData, outside PluginData folders),
// KSPUtil (the install's root folder, the calendar, dates), GameSettings (volumes), AssemblyLoader
// (the loaded plug-in assemblies) and the localizer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

public class ConfigNode
{
    public class Value
    {
        public string name, value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public string name;
    public List<Value> values = new List<Value>();
    public List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "") { this.name = name; }

    public void AddValue(string key, string value) { values.Add(new Value(key, value)); }

    public ConfigNode AddNode(string nodeName)
    {
        var n = new ConfigNode(nodeName);
        nodes.Add(n);
        return n;
    }

    // The first value by that name, or null.
    public string GetValue(string key)
    {
        foreach (Value v in values) if (v.name == key) return v.value;
        return null;
    }

    public ConfigNode[] GetNodes(string nodeName) => nodes.FindAll(n => n.name == nodeName).ToArray();

    // A file's nodes and values under one root node; null when the file is missing.
    public static ConfigNode Load(string path) => File.Exists(path) ? Parse(File.ReadAllText(path)) : null;

    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string lastLine = null;             // a bare name waiting for its "{"
        var token = new StringBuilder();
        void Flush()
        {
            string s = token.ToString().Trim();
            token.Clear();
            if (s.Length == 0) return;
            int eq = s.IndexOf('=');
            if (eq >= 0) { stack.Peek().AddValue(s.Substring(0, eq).Trim(), s.Substring(eq + 1).Trim()); lastLine = null; }
            else lastLine = s;
        }
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            int cut = raw.IndexOf("//", StringComparison.Ordinal);
            string line = cut >= 0 ? raw.Substring(0, cut) : raw;
            foreach (char c in line)
            {
                if (c == '{')
                {
                    string s = token.ToString().Trim();
                    token.Clear();
                    string nodeName = s.Length > 0 ? s : lastLine ?? "";
                    lastLine = null;
                    stack.Push(stack.Peek().AddNode(nodeName));
                }
                else if (c == '}')
                {
                    Flush();
                    lastLine = null;
                    if (stack.Count > 1) stack.Pop();
                }
                else token.Append(c);
            }
            Flush();
        }
        return root;
    }

    // "x, y, z" in the invariant culture.
    public static Vector3 ParseVector3(string s)
    {
        string[] p = s.Split(',');
        if (p.Length < 3) throw new FormatException("not a vector: " + s);
        return new Vector3(float.Parse(p[0].Trim(), CultureInfo.InvariantCulture),
            float.Parse(p[1].Trim(), CultureInfo.InvariantCulture), float.Parse(p[2].Trim(), CultureInfo.InvariantCulture));
    }
}

public class GameDatabase
{
    static GameDatabase instance;
    readonly List<ConfigNode> top = new List<ConfigNode>();

    // Loaded from GameData on first use.
    public static GameDatabase Instance
    {
        get
        {
            if (instance == null) { instance = new GameDatabase(); instance.Load(); }
            return instance;
        }
    }

    // Every top-level node of that name, in file order.
    public ConfigNode[] GetConfigNodes(string typeName) => top.FindAll(n => n.name == typeName).ToArray();

    void Load()
    {
        string dir = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
        if (!Directory.Exists(dir)) return;
        var files = new List<string>(Directory.GetFiles(dir, "*.cfg", SearchOption.AllDirectories));
        files.Sort(StringComparer.Ordinal);
        foreach (string f in files)
        {
            if (f.Replace('\\', '/').IndexOf("/PluginData/", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            ConfigNode root = ConfigNode.Load(f);
            if (root != null) top.AddRange(root.nodes);
        }
    }
}

public interface IDateTimeFormatter
{
    int Day { get; }
    int Year { get; }
}

// A calendar of days and years (seconds each).
public class DateTimeFormatter : IDateTimeFormatter
{
    public int Day { get; }
    public int Year { get; }
    public DateTimeFormatter(int day, int year) { Day = day; Year = year; }
}

public static class KSPUtil
{
    static string root;

    // The calendar of the home world: 6-hour days, 426-day years.
    public static IDateTimeFormatter dateTimeFormatter = new DateTimeFormatter(21600, 9203545);

    // The install's root folder (with a trailing slash): GAME_ROOT if set, else the repository the
    // build came from (kept in the assembly as "GameRoot"), else the first folder up from this
    // assembly (or the working folder) that holds GameData and src. A test may set it.
    public static string ApplicationRootPath
    {
        get => root ?? (root = FindRoot());
        set => root = value == null ? null : value.TrimEnd('/', '\\') + "/";
    }

    static string FindRoot()
    {
        string env = Environment.GetEnvironmentVariable("GAME_ROOT");
        if (!string.IsNullOrEmpty(env)) return env.TrimEnd('/', '\\') + "/";
        foreach (var m in typeof(KSPUtil).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
            if (m.Key == "GameRoot" && Directory.Exists(Path.Combine(m.Value, "GameData"))) return Path.GetFullPath(m.Value).TrimEnd('/', '\\') + "/";
        foreach (string start in new[] { Path.GetDirectoryName(typeof(KSPUtil).Assembly.Location), Directory.GetCurrentDirectory() })
            for (string d = start; !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
                if (Directory.Exists(Path.Combine(d, "GameData")) && Directory.Exists(Path.Combine(d, "src")))
                    return d.TrimEnd('/', '\\') + "/";
        return Directory.GetCurrentDirectory().TrimEnd('/', '\\') + "/";
    }

    // "Year 1, Day 1, 0:00" from universal time.
    public static string PrintDate(double time, bool includeTime, bool includeSeconds = false)
    {
        int day = dateTimeFormatter.Day, year = dateTimeFormatter.Year;
        double t = Math.Max(0, time);
        long y = (long)(t / year), rest = (long)(t - y * (double)year);
        long d = rest / day, s = rest % day;
        string text = "Year " + (y + 1) + ", Day " + (d + 1);
        if (includeTime) text += ", " + s / 3600 + ":" + (s / 60 % 60).ToString("00") + (includeSeconds ? ":" + (s % 60).ToString("00") : "");
        return text;
    }
}

public static class GameSettings
{
    public static float AMBIENCE_VOLUME = 1f;
    public static float SHIP_VOLUME = 1f;
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;
        public string name, path, url;
        public LoadedAssembly(Assembly assembly, string path, string url)
        {
            this.assembly = assembly; this.path = path; this.url = url;
            name = assembly.GetName().Name;
        }
    }

    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();

    // Records a plug-in assembly (once); url: its folder under GameData.
    public static LoadedAssembly Add(Assembly assembly, string url = "")
    {
        foreach (LoadedAssembly a in loadedAssemblies) if (a.assembly == assembly) return a;
        var made = new LoadedAssembly(assembly, assembly.Location, url);
        loadedAssemblies.Add(made);
        return made;
    }
}

namespace KSP.Localization
{
    // Tags ("#...") turned into text from the table; other text is given back as it is.
    public static class Localizer
    {
        public static readonly Dictionary<string, string> Tags = new Dictionary<string, string>();
        public static string Format(string template) =>
            template != null && Tags.TryGetValue(template, out string text) ? text : template;
    }
}
