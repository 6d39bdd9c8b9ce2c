// Stand-in for the shared mod library's registry and settings pages (Keystone.Kit, Keystone.Mod):
// a page holds its controls by key, loads their saved values, raises Changed when one changes, keeps
// Keep/Kept values, and saves all of it to GameData/Keystone/settings/<page>.cfg; its window shows
// the blurb, the Status line, the controls and the Panel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Keystone
{
    public static class Kit
    {
        static readonly Dictionary<string, Mod> pages = new Dictionary<string, Mod>();

        /// <summary>Every line logged through Kit, oldest first (the stand-in keeps them for reading back).</summary>
        public static readonly List<string> Logged = new List<string>();

        /// <summary>Registers a page afresh under its name (a page already there is replaced); its
        /// saved settings are read now.</summary>
        public static Mod Register(string name, string version, string blurb)
        {
            var page = new Mod(name, version, blurb);
            pages[name] = page;
            Log(name, "registered, version " + version);
            return page;
        }

        public static Mod Find(string name) =>
            name != null && pages.TryGetValue(name, out Mod page) ? page : null;

        public static IEnumerable<Mod> Pages => pages.Values;

        public static void Log(string mod, string text)
        {
            string line = "[" + mod + "] " + text;
            Logged.Add(line);
            Debug.Log(line);
        }

        /// <summary>The folder the settings files are kept in: GameData/Keystone/settings under the game's
        /// root, unless set (stand-in: a test or the example may point it at a folder of its own).</summary>
        public static string SettingsFolder
        {
            get => settings ?? Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "Keystone", "settings");
            set => settings = value;
        }
        static string settings;
    }

    public sealed class Mod
    {
        public readonly string Name, Version, Blurb;
        /// <summary>Raised after any control's value changes.</summary>
        public event Action Changed;
        /// <summary>A line telling how the mod is doing, shown on the page.</summary>
        public Func<string> Status;
        /// <summary>Drawn in the page's window below the controls.</summary>
        public Action Panel;

        readonly List<Control> controls = new List<Control>();
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        readonly Dictionary<string, string> kept = new Dictionary<string, string>();
        bool fine, showFine;
        Toggle lastToggle;
        Sheet sheet;

        internal Mod(string name, string version, string blurb)
        {
            Name = name; Version = version; Blurb = blurb;
            Load();
        }

        /// <summary>Where this page's settings are kept.</summary>
        public string File => Path.Combine(Kit.SettingsFolder, string.Concat(Name.Select(c => char.IsLetterOrDigit(c) ? c : '_')) + ".cfg");

        // ---- the controls

        public Toggle Toggle(string key, string label, bool value, string tip) =>
            Add(new Toggle(key, label, value, tip));
        public Slider Slider(string key, string label, float value, float min, float max, string unit, int decimals, string tip) =>
            Add(new Slider(key, label, value, min, max, unit, decimals, tip));
        public Choice Choice(string key, string label, int value, string[] options, string tip) =>
            Add(new Choice(key, label, value, options, tip));
        public Hotkey Hotkey(string key, string label, KeyCode code, bool on, string tip) =>
            Add(new Hotkey(key, label, code, on, tip));
        public void Heading(string text) => Add(new Heading(text));

        /// <summary>The controls that follow are advanced ones, under the toggle just above.</summary>
        public void Advanced() { fine = true; }
        /// <summary>The controls that follow are plain ones again.</summary>
        public void Simple() { fine = false; }

        /// <summary>Names the option a choice takes when the player asks the page to go faster.</summary>
        public void Faster(Choice choice, string option)
        {
            if (choice == null) throw new ArgumentNullException(nameof(choice));
            int i = Array.IndexOf(choice.Options, option);
            if (i < 0) throw new ArgumentException("no option " + option + " in " + choice.Key);
            choice.Fast = i;
        }

        T Add<T>(T c) where T : Control
        {
            if (c.Key.Length > 0)
            {
                controls.RemoveAll(o => o.Key == c.Key);
                if (saved.TryGetValue(c.Key, out string text)) c.Read(text);
            }
            c.Fine = fine && !(c is Heading);
            if (c.Fine) c.Under = lastToggle;
            else if (c is Toggle t) lastToggle = t;
            c.Page = this;
            controls.Add(c);
            return c;
        }

        /// <summary>The control under a key, or null.</summary>
        public Control this[string key] => controls.FirstOrDefault(c => c.Key.Length > 0 && c.Key == key);

        /// <summary>Sets a control by its key from text, as the player would (stand-in: for the example
        /// and tests). A toggle takes true/false/on/off, a slider a number, a choice an option's index
        /// or words, a hotkey a key's name. False where there is no such control or the text does not fit.</summary>
        public bool Set(string key, string value)
        {
            Control c = this[key];
            return c != null && c.Read(value);
        }

        /// <summary>A control's value as text, or null.</summary>
        public string Get(string key) => this[key]?.Text;

        internal void Moved(Control c)
        {
            saved[c.Key] = c.Text;
            Save();
            Changed?.Invoke();
        }

        // ---- values kept for the mod

        /// <summary>Keeps a value under a key (null forgets it), saved at once.</summary>
        public void Keep(string key, string value)
        {
            if (value == null) kept.Remove(key); else kept[key] = value;
            Save();
        }

        public string Kept(string key) => kept.TryGetValue(key, out string v) ? v : null;

        // ---- the settings file: "control.<key> = <value>" and "kept.<key> = <value>", one a line

        void Load()
        {
            if (!System.IO.File.Exists(File)) return;
            foreach (string line in System.IO.File.ReadAllLines(File))
            {
                int eq = line.IndexOf(" = ", StringComparison.Ordinal);
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), value = Unescape(line.Substring(eq + 3));
                if (key.StartsWith("control.", StringComparison.Ordinal)) saved[key.Substring(8)] = value;
                else if (key.StartsWith("kept.", StringComparison.Ordinal)) kept[key.Substring(5)] = value;
            }
        }

        void Save()
        {
            var sb = new StringBuilder("// Keystone settings: " + Name + " " + Version + "\n");
            foreach (var kv in saved) sb.Append("control.").Append(kv.Key).Append(" = ").Append(Escape(kv.Value)).Append('\n');
            foreach (var kv in kept) sb.Append("kept.").Append(kv.Key).Append(" = ").Append(Escape(kv.Value)).Append('\n');
            Directory.CreateDirectory(Kit.SettingsFolder);
            System.IO.File.WriteAllText(File, sb.ToString());
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n);
            }
            return sb.ToString();
        }

        // ---- the page's window

        /// <summary>The page's window: open it to draw the page.</summary>
        public Sheet Sheet => sheet ?? (sheet = new Sheet(Name + " " + Version, 520, 720, Draw));

        void Draw(Rect room)
        {
            if (!string.IsNullOrEmpty(Blurb)) GUILayout.Label(Blurb, Host.Small);
            string status = Status != null ? Status() : null;
            if (!string.IsNullOrEmpty(status)) GUILayout.Label(status, Host.Small);
            if (controls.Any(c => c.Fine)) showFine = GUILayout.Toggle(showFine, "Advanced settings");
            foreach (Control c in controls.ToArray())
                if (!c.Fine || (showFine && (c.Under == null || c.Under.Value))) c.Draw();
            var fast = controls.OfType<Choice>().Where(c => c.Fast >= 0).ToList();
            if (fast.Count > 0 && GUILayout.Button("Faster"))
                foreach (Choice c in fast) c.Value = c.Fast;
            Panel?.Invoke();
        }
    }
}
