// The game's part, as the example and the tests play it: boots the game's stand-in with its worlds,
// loads the plug-in as the game would, runs the start-up and the main menu, then loads the scene
// asked for with a craft, page settings, key presses and clicks, and runs it frame by frame.
// Everything the engine, the game and the plug-in hold is static, so there is one game per process:
// Boot runs once (Instantly addons are made once, as in the game); each Scene loads afresh.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Keystone;
using UnityEngine;

namespace NaturalWeather.Example
{
    public static class Player
    {
        static readonly Dictionary<string, string> before = new Dictionary<string, string>();   // page values the harness changed
        static readonly List<KeyValuePair<double, Action>> due = new List<KeyValuePair<double, Action>>();
        static double sceneStart, paused;
        static int temps;

        /// <summary>Whether each Scene holds the page's chosen weather at once, without the driver's
        /// easing over 45 s from what the last scene left (BootForTests sets it, so tests do not
        /// depend on one another).</summary>
        public static bool Settle;

        /// <summary>Where Run writes the status lines (Console by default; null for none).</summary>
        public static Action<string> Out = Console.WriteLine;

        public static bool Booted { get; private set; }
        /// <summary>Values the page kept in an earlier game, given to it at Boot (e.g. "city").</summary>
        public static readonly Dictionary<string, string> Kept = new Dictionary<string, string>();
        public static Mod Page => Kit.Find("Natural Weather");
        /// <summary>The page's status line.</summary>
        public static string Status => Page != null && Page.Status != null ? Page.Status() : "";
        public static Vessel Craft => FlightGlobals.ActiveVessel;
        /// <summary>Game seconds since the scene was loaded, and the seconds it stood paused (Escape
        /// in flight), when the game's clock stops.</summary>
        public static double Seconds => Planetarium.GetUniversalTime() - sceneStart + paused;
        public static IReadOnlyList<Exception> Errors => Frames.Errors;

        /// <summary>Boots the game once per process. root: the folder holding GameData (null: the
        /// repository's). Keystone keeps its settings in a fresh temporary folder.</summary>
        public static void Boot(string root = null)
        {
            if (Booted) return;
            Booted = true;
            if (root != null) KSPUtil.ApplicationRootPath = root;
            Kit.SettingsFolder = Temporary("settings");
            // Values the page kept in an earlier game (the example's city=NAME), in its settings file
            // ("kept.<key> = <value>" lines), which the page reads when the plug-in registers it.
            if (Kept.Count > 0)
                File.WriteAllLines(Path.Combine(Kit.SettingsFolder, "Natural_Weather.cfg"), Kept.Select(kv => "kept." + kv.Key + " = " + kv.Value));
            CelestialBody sun = Worlds.Make();
            Load(typeof(HarmonyLib.Harmony).Assembly, "000_Harmony");
            Load(typeof(Kit).Assembly, "Keystone");
            Load(typeof(VolumetricExplosions.Sources).Assembly, "VolumetricExplosions");
            Load(typeof(WeatherDriver).Assembly, "NaturalWeather/Plugins");
            Game.Start(sun);
            Frames.Run(0.1f);
            Game.LoadScene(GameScenes.MAINMENU);
            Frames.Run(0.1f);
        }

        /// <summary>Boots on a temporary copy of the repository's GameData, so nothing is written there.
        /// The thread pool starts workers at once (up to 16), so a short job a test waits for in real time
        /// (thunder, a page of the centre) is not queued behind the plug-in's long ones (a forecast)
        /// on a machine with few cores.</summary>
        public static void BootForTests()
        {
            if (Booted) return;
            System.Threading.ThreadPool.GetMinThreads(out int workers, out int io);
            System.Threading.ThreadPool.SetMinThreads(Math.Max(workers, 16), Math.Max(io, 16));
            Settle = true;
            Boot(TempRoot());
        }

        /// <summary>A fresh temporary folder holding a copy of the repository's GameData (gone when the
        /// process ends); pass it to Boot, or set KSPUtil.ApplicationRootPath to it.</summary>
        public static string TempRoot()
        {
            string from = Path.Combine(KSPUtil.ApplicationRootPath, "GameData"), root = Temporary("root");
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(root, "GameData", Path.GetRelativePath(from, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            return root;
        }

        // A temporary folder of this process, removed when it ends; the first call also removes those
        // that processes gone before left (a test host is ended without its exit handlers).
        static string Temporary(string what)
        {
            if (temps == 0)
                foreach (string old in Directory.GetDirectories(Path.GetTempPath(), "naturalweather-*-*"))
                    if (int.TryParse(Path.GetFileName(old).Split('-')[1], out int pid) && !Running(pid)) Remove(old);
            string dir = Path.Combine(Path.GetTempPath(), "naturalweather-" + Environment.ProcessId + "-" + what + "-" + ++temps);
            Directory.CreateDirectory(dir);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Remove(dir);
            return dir;
        }

        static bool Running(int pid)
        {
            try { using (System.Diagnostics.Process.GetProcessById(pid)) return true; }
            catch (ArgumentException) { return false; }
        }

        static void Remove(string dir)
        {
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>Loads another mod's assembly as the game would (its Instantly addons are made at once).</summary>
        public static void Load(Assembly assembly, string url = "") => Game.Load(assembly, url);

        /// <summary>Loads an assembly by name from the program's folder (a stand-in the project references).</summary>
        public static Assembly Load(string name)
        {
            Assembly a = Assembly.Load(new AssemblyName(name));
            Load(a, name);
            return a;
        }

        /// <summary>Sets a page control by its key, as the player would; its first value is put back at
        /// the next Scene. Throws where there is no such control or the value does not fit it.</summary>
        public static void Set(string key, string value)
        {
            Mod page = Page;
            string was = page?.Get(key);
            if (was == null || !page.Set(key, value)) throw new ArgumentException("no page setting " + key + "=" + value);
            if (!before.ContainsKey(key)) before[key] = was;
        }

        /// <summary>Loads a scene ("flight", "spacecentre" or "mainmenu") with arguments key=value:
        /// body, lat, lon, alt (m; default: standing on the ground), speed (m/s), heading (degrees),
        /// warp (a rate: 1, 5, 10, 50, ...), pass (m/s: another craft comes by 300 m over the camera),
        /// and any page setting by its key.</summary>
        public static void Scene(string scene, params string[] args)
        {
            Boot();
            foreach (var kv in before) Page.Set(kv.Key, kv.Value);
            before.Clear();
            due.Clear();
            CelestialBody body = Worlds.Kerbin;
            double lat = Worlds.CentreLat, lon = Worlds.CentreLon, alt = double.NaN, speed = 0, heading = 90, pass = 0;
            float warp = 1;
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                if (eq <= 0) throw new ArgumentException("not key=value: " + arg);
                string key = arg.Substring(0, eq).Trim().ToLowerInvariant(), value = arg.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "body": body = Worlds.Named(value) ?? throw new ArgumentException("no world " + value); break;
                    case "lat": lat = Number(value); break;
                    case "lon": lon = Number(value); break;
                    case "alt": alt = Number(value); break;
                    case "speed": speed = Number(value); break;
                    case "heading": heading = Number(value); break;
                    case "warp": warp = (float)Number(value); break;
                    case "pass": pass = Number(value); break;
                    default: Set(key, value); break;
                }
            }
            GameScenes which;
            switch (scene.ToLowerInvariant())
            {
                case "flight": which = GameScenes.FLIGHT; break;
                case "spacecentre": case "spacecenter": case "ksc": which = GameScenes.SPACECENTER; break;
                case "mainmenu": which = GameScenes.MAINMENU; break;
                default: throw new ArgumentException("no scene " + scene + " (flight, spacecentre, mainmenu)");
            }
            if (Settle)
            {
                // The model's held kind (Model is the plug-in's own, internal), as eased in fully.
                Type model = typeof(WeatherDriver).Assembly.GetType("NaturalWeather.Model");
                int chosen = int.Parse(Page.Get("weather"), CultureInfo.InvariantCulture);
                model.GetField("Chosen").SetValue(null, chosen);
                model.GetField("ChosenWeight").SetValue(null, chosen != 0 ? 1f : 0f);
                model.GetMethod("Forget").Invoke(null, null);
            }
            if (double.IsNaN(alt)) alt = Worlds.Ground(body, lat, lon) + Worlds.Standing;
            Game.LoadScene(which, which != GameScenes.FLIGHT ? (Action)null : () =>
            {
                Worlds.Centre(body, lat, lon, alt);
                Vessel own = Sounding(Worlds.Craft(body, lat, lon, alt, speed, heading));
                // pass=speed: another craft comes by along the heading, from 1 km back and 300 m up.
                double back = 1000 / body.Radius * 180 / Math.PI, h = heading * Math.PI / 180;
                if (pass > 0) Sounding(Worlds.Craft(body, lat - back * Math.Cos(h), lon - back * Math.Sin(h) / Math.Cos(lat * Math.PI / 180),
                    alt + 300, pass, heading)).vesselName = "Passer";
                FlightGlobals.SetActiveVessel(own);
            });
            Frames.Errors.Clear();
            if (TimeWarp.fetch != null)
                TimeWarp.SetRate(Array.FindLastIndex(TimeWarp.fetch.warpRates, r => r <= Math.Max(1, warp)), true);
            sceneStart = Planetarium.GetUniversalTime();
            paused = 0;
            Frames.Step();
        }

        // The craft's engine sounds as the game's do (a running loop on the engine part).
        static Vessel Sounding(Vessel v)
        {
            AudioSource engine = v.parts[1].gameObject.AddComponent<AudioSource>();
            engine.clip = AudioClip.Create("engine", 22050, 1, 22050, false);
            engine.loop = true;
            engine.Play();
            return v;
        }

        /// <summary>A number argument; throws where it is not one.</summary>
        public static double Number(string s) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ? x : throw new ArgumentException("not a number: " + s);

        /// <summary>Presses a key at a time (game seconds from the scene's start; now if past).</summary>
        public static void Press(KeyCode key, double at = 0) => due.Add(new KeyValuePair<double, Action>(at, () => Input.Press(key)));

        /// <summary>Clicks the button or toggle of that label at a time, once it is drawn.</summary>
        public static void Click(string label, double at = 0) => due.Add(new KeyValuePair<double, Action>(at, () => GUI.Click(label)));

        /// <summary>Runs the scene for some game seconds (at most as many real seconds of frames, so a
        /// pause cannot hang it), writing the status line to Out every `every` seconds and at the end.</summary>
        public static void Run(double seconds, double every = 0)
        {
            double end = Seconds + seconds, next = Seconds + every;
            bool said = false;
            for (int n = 0, most = (int)Math.Ceiling(seconds / 0.02); Seconds < end - 1e-6 && n < most; n++)
            {
                foreach (var d in due.Where(d => d.Key <= Seconds).ToList()) { due.Remove(d); d.Value(); }
                Frames.Step();
                if (FlightDriver.Pause) paused += Time.unscaledDeltaTime;
                said = every > 0 && Seconds >= next - 1e-6;
                if (said) { Out?.Invoke(Line()); next += every; }
            }
            if (every > 0 && !said) Out?.Invoke(Line());
        }

        static string Line() => "[" + Seconds.ToString("F0", CultureInfo.InvariantCulture).PadLeft(5) + " s] "
            + (FlightDriver.Pause ? "Paused, " + UnityEngine.Object.FindObjectsOfType<AudioSource>().Count(a => a.Paused) + " sounds hushed. " : "") + Status;

        /// <summary>Each readout the plug-in keeps that says something now: every static string Report or
        /// FarReport, the brief other mods read, and the launch verdict.</summary>
        public static List<string> Reports()
        {
            var said = new List<string>();
            const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (Type t in typeof(WeatherDriver).Assembly.GetTypes().OrderBy(t => t.FullName, StringComparer.Ordinal))
                foreach (MemberInfo m in t.GetMembers(all).Where(m => m.Name == "Report" || m.Name == "FarReport"))
                {
                    object v = m is FieldInfo f && f.FieldType == typeof(string) ? f.GetValue(null)
                        : m is PropertyInfo p && p.PropertyType == typeof(string) ? p.GetValue(null) : null;
                    if (v is string s && s.Length > 0) said.Add(t.Name + "." + m.Name + ": " + s);
                }
            string city = (string)typeof(WeatherDriver).Assembly.GetType("NaturalWeather.City").GetField("Words").GetValue(null);
            if (city.Length > 0) said.Add("City.Words: " + city);
            string brief = Bridge.Brief();
            if (!string.IsNullOrEmpty(brief)) said.Add("Bridge.Brief: " + brief);
            // The launch verdict (Launch is the plug-in's own, internal): go or not, and each rule.
            object verdict = typeof(WeatherDriver).Assembly.GetType("NaturalWeather.Launch").GetField("Now").GetValue(null);
            var rules = ((System.Collections.IEnumerable)Field(verdict, "Rules")).Cast<object>().ToList();
            if (rules.Count > 0)
                said.Add("Launch: " + ((bool)Field(verdict, "Go") ? "GO" : "NO GO (" + Field(verdict, "First") + ")") + "; "
                    + string.Join(", ", rules.Select(r => Field(r, "Name") + " " + Field(r, "Value") + ((bool)Field(r, "Go") ? "" : " > " + Field(r, "Limit")))));
            return said;
        }

        static object Field(object o, string name) => o.GetType().GetField(name).GetValue(o);
    }
}
