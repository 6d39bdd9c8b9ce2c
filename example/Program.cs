// The example: plays the game's part through Player, with what the arguments ask for, and prints the
// page's status line every few seconds and the plug-in's readouts at the end.
//   dotnet run --project example -- scene=flight weather=6 often=1 seconds=60 press=Y@10
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NaturalWeather.Example
{
    public static class Program
    {
        /// <summary>
        /// Reads the arguments, boots the game with the chosen other mods, enters the scene, queues
        /// presses and clicks, then runs and prints readouts; returns 0 for help or a run without
        /// errors, 2 for a rejected argument and 1 when Player.Errors holds any.
        /// </summary>
        public static int Main(string[] args)
        {
            string scene = "flight";
            double seconds = 60;
            // Arguments the loop does not know, such as body=, warp= or a setting like weather=6,
            // are passed on to Player.Scene as they are.
            var rest = new List<string>();
            var presses = new List<string>();
            bool page = false;
            string with = "";
            try
            {
                foreach (string arg in args)
                {
                    if (arg == "-h" || arg == "--help") { Console.WriteLine(Help); return 0; }
                    // The key is the text before the first '=', lower-cased, and the value is
                    // everything after it as typed, so "a=b=c" gives "b=c"; for "open" with no
                    // '=', Math.Min keeps the start at the string's end and the value is empty.
                    string key = arg.Split('=')[0].ToLowerInvariant(), value = arg.Substring(Math.Min(arg.Length, key.Length + 1));
                    if (key == "scene") scene = value;
                    else if (key == "seconds") seconds = Player.Number(value);
                    else if (key == "press" || key == "click") presses.Add(arg);
                    else if (key == "open" && value == "page") page = true;
                    else if (key == "city") Player.Kept["city"] = value;
                    else if (key == "with") with = value;
                    else rest.Add(arg);
                }
                // Boot comes first, with the root that OtherMods.Root builds from the with= list;
                // the other mods load before Player.Scene enters the scene.
                Player.Boot(OtherMods.Root(with));
                OtherMods.Load();
                Player.Scene(scene, rest.ToArray());
                if (page) Player.Page.Sheet.Open = true;
                foreach (string p in presses)
                {
                    // press=KEY@seconds, click=Label@seconds (the time is optional).
                    string[] what = p.Substring(p.IndexOf('=') + 1).Split('@');
                    // No "@time" means 0 s: "press=Y@10" presses Y at 10 s, and "click=Launch"
                    // clicks at 0 s.
                    double at = what.Length > 1 ? Player.Number(what[1]) : 0;
                    // Enum.Parse ignores case, so "y" gives KeyCode.Y; an unknown key name throws
                    // ArgumentException, which the catch below turns into exit code 2.
                    if (p.StartsWith("press", StringComparison.OrdinalIgnoreCase)) Player.Press((KeyCode)Enum.Parse(typeof(KeyCode), what[0], true), at);
                    else Player.Click(what[0], at);
                }
            }
            catch (ArgumentException e) { Console.Error.WriteLine(e.Message + "\n\n" + Help); return 2; }
            Console.WriteLine("Natural Weather in the " + scene + (Player.Craft != null ? ", craft at "
                + Player.Craft.mainBody.bodyName + " " + Player.Craft.latitude.ToString("F4") + ", " + Player.Craft.longitude.ToString("F4")
                + ", " + Player.Craft.altitude.ToString("F0") + " m" : "") + ", for " + seconds + " s:");
            // The second argument is seconds/12 rounded, with halves going to even, but at least
            // 5: 60 s gives 5, 90 s gives 8 and 600 s gives 50.
            Player.Run(seconds, Math.Max(5, Math.Round(seconds / 12)));
            Console.WriteLine("Readouts:");
            foreach (string r in Player.Reports()) Console.WriteLine("  " + r);
            foreach (ParticleSystem ps in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
                if (ps.particleCount > 0) Console.WriteLine("  Particles " + ps.gameObject.name + ": " + ps.particleCount + " alive, "
                    + ps.emission.rateOverTime.constant.ToString("F0") + " a second");
            // Only meshes on GameObjects whose name starts with "NaturalWeather" are shown; the
            // position converts to Vector3d, so the distance to the craft's CoMD is taken in
            // double.
            foreach (MeshFilter m in UnityEngine.Object.FindObjectsOfType<MeshFilter>())
                if (m.sharedMesh != null && m.gameObject.name.StartsWith("NaturalWeather")) Console.WriteLine("  Mesh " + m.gameObject.name + ": "
                    + m.sharedMesh.vertexCount + " vertices" + (Player.Craft != null ? ", " + ((Vector3d)m.transform.position - Player.Craft.CoMD).magnitude.ToString("F0") + " m off" : ""));
            // A source is listed only once its Plays is above zero; one on a Part gets its
            // vessel's name in front, and isPlaying is checked before Paused.
            foreach (AudioSource a in UnityEngine.Object.FindObjectsOfType<AudioSource>())
                if (a.Plays > 0) Console.WriteLine("  Sound " + (a.GetComponent<Part>() != null ? a.GetComponent<Part>().vessel.vesselName + " " : "") + a.gameObject.name + ": " + (a.clip != null ? a.clip.name : "none")
                    + (a.isPlaying ? " playing" : a.Paused ? " paused" : " played") + ", volume " + a.volume.ToString("F2")
                    + ", pitch " + a.pitch.ToString("F2") + (a.LastDelay > 0 ? ", after " + a.LastDelay.ToString("F1") + " s" : ""));
            foreach (string r in OtherMods.Said()) Console.WriteLine("  " + r);
            // GUI.Drawn and GUI.Text hold the last Repaint pass, so this is what was on screen at
            // the end; each line is indented under the heading.
            if (GUI.Drawn.Count > 0) Console.WriteLine("On screen:\n  " + GUI.Text.TrimEnd().Replace("\n", "\n  "));
            foreach (Exception e in Player.Errors) Console.WriteLine("Error: " + e);
            return Player.Errors.Count == 0 ? 0 : 1;
        }

        /// <summary>
        /// In this verbatim string each doubled quote prints as one.
        /// </summary>
        const string Help = @"Arguments (key=value, any order):
  scene=flight|spacecentre   the scene to run after the start-up and the main menu (flight)
  seconds=N                  game seconds to run (60)
  body=Kerbin lat= lon= alt= the craft's world and place (the space centre's pad; alt: metres,
                             standing on the ground if left out)
  speed= heading=            its speed over the ground (m/s) and heading (degrees, 90 = east)
  warp=N                     time warp rate (1, 5, 10, 50, 100, 1000, ...)
  pass=N                     another craft comes by at N m/s, 300 m over the camera
  press=KEY@s click=Label@s  a key pressed (e.g. Y: the weather centre; Escape: pause in flight) or a
                             button clicked at a time
  open=page                  open the settings page's window (its panel: the weather here, launch, city)
  city=NAME                  a city typed in an earlier game: its weather is fetched (README: the
                             weather server and NATURAL_WEATHER_WEB) and held round the space centre
  with=FAR,MFI,Breeze,Light,Atmosphere,EVE,Ocean,Scatterer
                             other mods loaded with it (stand-ins): FAR (with ModularFlightIntegrator),
                             ModularFlightIntegrator alone, another mod's wind through it, Natural
                             Light's sun dimmed by the cloud, the volumetric clouds, EVE's clouds, the
                             sea's waves, Scatterer's air
  KEY=VALUE                  any setting of the page ""Natural Weather"" by its key, e.g. weather=6
                             (0 as it comes, 1 clear, ... 5 rain, 6 storm, ...), often=1, wind=2";
    }
}
