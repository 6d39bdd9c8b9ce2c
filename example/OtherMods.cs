// The other mods the plug-in finds by name or that ask it, loaded only when asked (with=FAR,MFI,Breeze,
// Light,Atmosphere,EVE,Ocean,Scatterer): their stand-in assemblies loaded as the game loads them; the
// part of Natural Light that dims the sun by the weather's shade; the older cloud mod
// (EVE, no assembly here) as scene objects of its shape with shaders from a placeholder bundle; a
// Scatterer atmosphere config; and, at the end, a line for each saying what the plug-in made of it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Atmosphere;
using FerramAerospaceResearch;
using ModularFI;
using UnityEngine;

namespace NaturalWeather.Example
{
    public static class OtherMods
    {
        public static readonly string[] Known = { "FAR", "MFI", "Breeze", "Light", "Atmosphere", "EVE", "Ocean", "Scatterer" };
        static readonly List<string> with = new List<string>();
        static readonly List<Renderer> eve = new List<Renderer>();
        static GameObject puffs;
        static Material shadow;

        static bool Has(string name) => with.Contains(name);

        /// <summary>Takes the names asked for (comma-separated) and, before the boot, gives the folder
        /// to boot on: a temporary copy of GameData holding the files EVE or Scatterer need, or null.</summary>
        public static string Root(string names)
        {
            foreach (string n in names.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string known = Known.FirstOrDefault(k => string.Equals(k, n.Trim(), StringComparison.OrdinalIgnoreCase));
                if (known == null) throw new ArgumentException("no other mod " + n + " (" + string.Join(", ", Known) + ")");
                if (!with.Contains(known)) with.Add(known);
            }
            if (!Has("EVE") && !Has("Scatterer")) return null;
            string root = Player.TempRoot(), data = Path.Combine(root, "GameData");
            if (Has("EVE"))
            {
                Directory.CreateDirectory(Path.Combine(data, "EnvironmentalVisualEnhancements"));
                File.WriteAllText(Path.Combine(data, "EnvironmentalVisualEnhancements", "eveshaders.bundle"), "EVE/Cloud\nEVE/CloudVolumeParticle\nEVE/CloudShadow\n");
            }
            if (Has("Scatterer"))
            {
                Directory.CreateDirectory(Path.Combine(data, "Scatterer"));
                // Per km, as such configs give them: the air's scattering of red, green and blue, the
                // haze's, and their scale heights.
                File.WriteAllText(Path.Combine(data, "Scatterer", "atmosphere.cfg"),
                    "Scatterer_atmosphere\n{\n\tAtmo\n\t{\n\t\tname = Kerbin\n\t\tm_betaR = 0.0058, 0.0135, 0.0331\n\t\tHR = 8\n"
                    + "\t\tBETA_MSca = 0.004, 0.004, 0.004\n\t\tHM = 1.2\n\t}\n}\n");
            }
            return root;
        }

        /// <summary>After the boot, before the scene: the mods' assemblies loaded, EVE's clouds made.</summary>
        public static void Load()
        {
            if (Has("FAR") || Has("MFI") || Has("Breeze")) Player.Load("ModularFlightIntegrator");
            if (Has("FAR")) Player.Load("FerramAerospaceResearch");
            if (Has("Breeze")) ModularFlightIntegrator.RegisterUpdateAerodynamicsOverride(Breeze);
            if (Has("Light")) UnityEngine.Object.DontDestroyOnLoad(new GameObject("NaturalLight").AddComponent<NaturalLight>().gameObject);
            if (Has("Atmosphere")) Player.Load("Atmosphere");
            if (Has("Ocean")) Player.Load("NaturalOcean");
            if (Has("EVE")) Eve(Worlds.Kerbin);
        }

        // Another mod's wind through ModularFlightIntegrator: a steady 8 m/s from the west, drag as the game's.
        static void Breeze(ModularFlightIntegrator fi, Part part)
        {
            if (part.rb == null || part.vessel == null || part.vessel.mainBody == null) return;
            Vector3 east = Vector3.Cross((Vector3)part.vessel.mainBody.transform.up, part.vessel.upAxis).normalized;
            part.dragVector = part.rb.velocity + Krakensbane.GetFrameVelocityV3f() - east * 8f;
            float speed = part.dragVector.magnitude;
            part.dragVectorDir = speed > 1e-4f ? part.dragVector / speed : Vector3.zero;
            part.dragScalar = (float)(0.5 * part.vessel.atmDensity * speed * speed / 1000.0 * part.dragArea);
        }

        // Natural Light's part: each frame it asks the weather how much of the sun reaches the camera
        // and dims the scene's sunlight by it (the sun's full light is 1).
        sealed class NaturalLight : MonoBehaviour
        {
            public static Keystone.WeatherShade Shade = Keystone.WeatherShade.Clear;

            void Update()
            {
                CelestialBody body = FlightGlobals.currentMainBody, sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
                Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
                if (body == null || sun == null || cam == null || Sun.Instance == null) return;
                Vector3d at = cam.transform.position;
                Shade = Keystone.Weather.Shade(body, at, (sun.position - at).normalized, Planetarium.GetUniversalTime());
                Sun.Instance.sunLight.intensity = Shade.Sun;
            }
        }

        // EVE's clouds over a world, as its scenes hold them: the cloud layer under "<world>-clouds", the
        // puffs ("CloudsVolume") and the cloud shadow, with EVE's shaders.
        static void Eve(CelestialBody body)
        {
            AssetBundle bundle = AssetBundle.LoadFromFile(KSPUtil.ApplicationRootPath + "GameData/EnvironmentalVisualEnhancements/eveshaders.bundle");
            Shader[] shaders = bundle.LoadAllAssets<Shader>();
            Shader Named(string s) => shaders.First(x => x.name == s);
            var layer = new GameObject(body.bodyName + "-clouds");
            layer.transform.SetParent(body.transform, false);
            eve.Add(Drawn(layer, Named("EVE/Cloud")));
            puffs = new GameObject("CloudsVolume");
            puffs.transform.SetParent(body.transform, false);
            var puff = new GameObject("puff");
            puff.transform.SetParent(puffs.transform, false);
            eve.Add(Drawn(puff, Named("EVE/CloudVolumeParticle")));
            var shade = new GameObject("shadow");
            shade.transform.SetParent(layer.transform, false);
            eve.Add(Drawn(shade, Named("EVE/CloudShadow")));
            shadow = eve[2].sharedMaterial;
            shadow.SetFloat("_ShadowFactor", 0.75f);
        }

        static Renderer Drawn(GameObject go, Shader s)
        {
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = new Material(s);
            return r;
        }

        /// <summary>At the end: a line for each mod asked for.</summary>
        public static List<string> Said()
        {
            var said = new List<string>();
            Vessel v = Player.Craft;
            Part root = v != null ? v.rootPart : null;
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            if (root != null && (Has("FAR") || Has("MFI") || Has("Breeze")))
            {
                Delegate o = ModularFlightIntegrator.updateAerodynamicsOverride;
                said.Add("ModularFlightIntegrator: aerodynamics by " + (o == null ? "the game" : o.Method.DeclaringType.Assembly.GetName().Name)
                    + "; the root part's air velocity " + V(root.dragVector) + ", its own " + V(root.rb.velocity));
            }
            if (root != null && Has("FAR"))
            {
                Vector3 wind = FARAtmosphere.GetWind(v.mainBody, root, root.transform.position);
                said.Add("FAR: the wind at the root part " + V(wind) + " (from the plug-in), taken off its air velocity: "
                    + ((root.rb.velocity - wind - root.dragVector).magnitude < 0.01f) + "; Icing leaves the drag to FAR: " + Plug("Icing", "far"));
            }
            if (Has("Light") && Sun.Instance != null)
                said.Add("Natural Light: the sun's light " + F(Sun.Instance.sunLight.intensity) + " of its full (Weather.Shade at the camera: sun "
                    + F(NaturalLight.Shade.Sun) + ", sky " + F(NaturalLight.Shade.Sky) + ", grey " + F(NaturalLight.Shade.Grey) + ")");
            if (Has("Atmosphere"))
            {
                CloudsRaymarchedVolume rain = Layers().Select(l => l.layerRaymarchedVolume).FirstOrDefault(l => l.particleField != null);
                string here = "";
                if (cam != null && (bool)Plug("HisSky", "On"))
                {
                    CelestialBody b = FlightGlobals.currentMainBody;
                    Vector3d at = cam.transform.position;
                    var h = (Keystone.WeatherHere)Plug("Model", "Here", Plug("World", "Of", b), b.GetLatitude(at), b.GetLongitude(at), Planetarium.GetUniversalTime());
                    here = "; the weather here has his clouds: low " + h.Low.Kind + " " + F(h.Low.Cover) + " from " + F(h.Low.Base) + " m, rain " + F(h.Rain) + ", storm " + F(h.Storm);
                }
                said.Add("Atmosphere: " + His() + "; HisSky.On " + Plug("HisSky", "On") + here
                    + (rain != null ? "; his rain: shows from coverage " + F(rain.particleField.particleFieldConfigObject.minCoverageThreshold) + ", " + F(rain.RainHere) + " here" : ""));
            }
            if (Has("EVE"))
            {
                // Waits (up to a minute more) for the weather's clouds, which hide EVE's, to be drawn.
                for (int i = 0; i < 60 && (int)Plug("CloudsEve", "Count") == 0 && (bool)Plug("CloudsPage", "Wanted") && FlightGlobals.ready; i++) Player.Run(1);
                int count = (int)Plug("CloudsEve", "Count");
                said.Add("EVE: CloudsEve.Count " + count + "; " + EveShown() + (Has("Atmosphere") ? "; " + His() : ""));
                if (count > 0 && FlightGlobals.ready)
                {
                    Player.Set("clouds", "false");
                    Player.Run(1);
                    said.Add("EVE, the weather's clouds turned off: CloudsEve.Count " + Plug("CloudsEve", "Count") + "; " + EveShown()
                        + (Has("Atmosphere") ? "; " + His() : ""));
                }
            }
            if (Has("Ocean") && cam != null)
            {
                CelestialBody b = FlightGlobals.currentMainBody;
                Vector3d at = cam.transform.position;
                float above = (float)Plug("Wet", "AboveWater", b, at);
                said.Add("NaturalOcean: the sea " + F(NaturalOcean.Sea.HeightAt(at)) + " m under the camera; Wet: the camera " + F(above)
                    + " m above the water, " + F((float)b.GetAltitude(at)) + " m above sea level");
            }
            if (Has("Scatterer"))
            {
                object air = Plug("CloudAir", "Of", Worlds.Kerbin);
                var ray = (Vector3)Get(air, "Rayleigh");
                said.Add("Scatterer: CloudAir for Kerbin " + (Get(air, "Scatterers") is true ? "from its Scatterer_atmosphere node" : "from the game's air")
                    + ": Rayleigh " + string.Join(", ", new[] { ray.x, ray.y, ray.z }.Select(x => x.ToString("0.##E+0", CultureInfo.InvariantCulture)))
                    + " per m, scale heights " + F((float)Get(air, "RayleighHeight")) + " and " + F((float)Get(air, "HazeHeight")) + " m");
            }
            return said;
        }

        // The volumetric cloud mod's layers over this world, and its wet ground on the scene camera.
        static string His()
        {
            List<CloudsPQS> layers = Layers();
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            bool wet = cam != null && cam.GetCommandBuffers(UnityEngine.Rendering.CameraEvent.BeforeReflections).Any(b => b.name == WetSurfacesPerCameraRenderer.BufferName);
            var drawer = cam != null ? cam.GetComponent<DeferredRaymarchedVolumetricCloudsRenderer>() : null;
            return layers.Count(l => ((Behaviour)l).enabled) + " of his " + layers.Count + " cloud layers on, his wet ground " + (wet ? "on" : "off")
                + (drawer != null ? ", his renderer made afresh " + drawer.Reinits + (drawer.Reinits == 1 ? " time" : " times") : "");
        }

        static List<CloudsPQS> Layers() =>
            UnityEngine.Object.FindObjectsOfType<CloudsPQS>().Where(l => l.celestialBody == FlightGlobals.currentMainBody).ToList();

        static string EveShown() => eve.Count(r => r.forceRenderingOff) + " of EVE's " + eve.Count + " renderers hidden, puffs "
            + (puffs.activeSelf ? "shown" : "hidden") + ", shadow factor " + F(shadow.GetFloat("_ShadowFactor"));

        // A static member of the plug-in's own (most are internal): a field, a property, or a method called.
        static object Plug(string type, string member, params object[] args)
        {
            Type t = typeof(WeatherDriver).Assembly.GetType("NaturalWeather." + type);
            const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            if (args.Length > 0) return t.GetMethod(member, all).Invoke(null, args);
            FieldInfo f = t.GetField(member, all);
            return f != null ? f.GetValue(null) : t.GetProperty(member, all).GetValue(null);
        }

        static object Get(object o, string name) => o.GetType().GetField(name).GetValue(o);
        static string F(float x) => x.ToString("0.##", CultureInfo.InvariantCulture);
        static string V(Vector3 x) => F(x.magnitude) + " m/s";
    }
}
