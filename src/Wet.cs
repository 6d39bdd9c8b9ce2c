using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace NaturalWeather
{
    // Rain on the camera's glass and on the ground around it: how wet each is,
    // and the passes that draw them over the picture.
    public sealed class Wet : MonoBehaviour
    {
        // -----------------------------------------------------------------------

        public static string Report = "";
        public static float Ground = 0f, Puddles = 0f;
        public static float Glass;

        public static bool DropsFull = true;
        public static float OpenInDay = 0.6f;
        public static float OpenAtMost = 3f;
        public static Vector3 Look = new Vector3(0f, 0.35f, 1f);
        public static float LightsAtNight = 3f;
        public static float LightsFullAt = 1f;
        public static float LightsAtMost = 0.5f;

        // The picture kept from the last frame, and how far off its pixels were.
        private RenderTexture last;
        private RenderTexture lastFar;

        // How the camera's motion is found when there is a vessel:
        //   0  the vessel's own surface velocity;
        //   1  the camera followed relative to the flight camera's pivot;
        //   otherwise the camera followed relative to the vessel's centre of mass.
        internal static int CamWay = 0;

        private static Shader shader;
        private static bool tried;
        private static string why = "";

        // The whole-view triangle every pass is drawn with.
        private static Mesh sheet;

        // Where the eyes were pointing when the kept picture was taken.
        private Vector3 lastRight, lastUp, lastAhead;

        // The settings for writing how far off the kept picture's pixels are.
        private MaterialPropertyBlock farOnly;

        // How much rain falls here this frame.
        private float rainNow;

        private Material material;

        private static Shader dropShader;
        private Material dropMaterial;
        private CommandBuffer pass;

        // The camera the passes are on, so they are taken off it again.
        private Camera on;

        private CommandBuffer groundPass;
        private MaterialPropertyBlock glassLeftOut;
        private MaterialPropertyBlock groundLeftOut;
        private MaterialPropertyBlock softOnly;
        private float opening;

        private float lights;
        private double lon, anchorLon, anchorAlt, anchorTurn, carriedEast, carriedNorth, lastCamLon;
        private int anchorMoves, anchorFresh;
        private Vector3d lastRel;
        private bool followed;

        // How the camera is moving, eased, and how that motion changes.
        private Vector3 camMoving, camShaken;

        // -----------------------------------------------------------------------

        private int lastFrame = -1;

        // How wet the ground and its puddles are drawn, after the player's settings.
        public static float GroundShown { get { return Mathf.Clamp01(Ground * Weather.Times(Weather.WetLook)); } }
        public static float PuddlesShown { get { return Mathf.Clamp01(Puddles * Weather.Times(Weather.StandingWater)); } }
        private float drawGround, drawPuddles, drawGlass, drawRain;
        private string body = "";
        private double lat = double.NaN, at = double.NaN;

        // Where the ground's pattern is anchored, and where the camera was last.
        private double anchorLat = double.NaN, lastCamLat = double.NaN;
        private string anchorBody = "";

        private readonly Drops drops = new Drops();
        private readonly Thrown thrown = new Thrown();

        private float glassT = float.NaN;
        private int steppedFrame = -1;

        private static readonly int idScene = Shader.PropertyToID("_WetScene");
        private static readonly int idLast = Shader.PropertyToID("_WetLast");
        private static readonly int idLastFar = Shader.PropertyToID("_WetLastFar");
        private static readonly int idHere = Shader.PropertyToID("_WetHere");
        private static readonly int idLights = Shader.PropertyToID("_WetLights");
        private static readonly int idGround = Shader.PropertyToID("_WetGround");
        private static readonly int idGlass = Shader.PropertyToID("_WetGlass");
        private static readonly int idSoft = Shader.PropertyToID("_WetSoft");
        private static readonly int idLook = Shader.PropertyToID("_WetLook");
        private static readonly int idDrops = Shader.PropertyToID("_WetDrops");
        private static readonly int idDropsSize = Shader.PropertyToID("_WetDropsSize");
        private static readonly int idMist = Shader.PropertyToID("_WetMist");

        private static bool keystoneWater = true;

        private static void LoadShader()
        {
            // Set before anything can fail, so a failed load is not tried again every frame.
            tried = true;
            try
            {
                Shader[] cloud = UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.OpenGLCore
                    ? Load("wet.bundle")
                    : Load("clouds-" + (Application.platform == RuntimePlatform.WindowsPlayer ? "windows"
                        : Application.platform == RuntimePlatform.LinuxPlayer ? "linux" : "mac") + ".bundle");
                if (cloud != null)
                    foreach (Shader found in cloud)
                        if (found != null && found.name == "NaturalWeather/Wet" && found.isSupported) shader = found;

                // On OpenGL core the drops come from a bundle of their own.
                Shader[] drop = UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.OpenGLCore
                    ? Load("drops.bundle") : cloud;
                if (drop != null)
                    foreach (Shader found in drop)
                        if (found != null && found.name == "NaturalWeather/Drops" && found.isSupported) dropShader = found;

                if (shader == null)
                    why = cloud == null
                        ? "its shader's file is not there"
                        : "there is no shader for it on " + UnityEngine.SystemInfo.graphicsDeviceType + " in this build";
            }
            catch (Exception e) { shader = null; why = "its shader did not load (" + e.Message + ")"; }
            Debug.Log("[Natural Weather] rain on the glass and the ground: "
                + (shader != null ? "shader loaded" : "not drawn: " + why));
            // One triangle bigger than the screen, with bounds that never cull it.
            if (sheet == null)
            {
                sheet = new Mesh { name = "Natural Weather: over the picture" };
                sheet.vertices = new Vector3[] {
                    new Vector3(-1, -1, 0), new Vector3(3, -1, 0), new Vector3(-1, 3, 0) };
                sheet.triangles = new[] { 0, 1, 2 };
                // The triangle runs from -1 to 3, so it covers the whole -1..1 square. The huge
                // bounds keep it from ever being culled.
                sheet.bounds = new Bounds(Vector3.zero, Vector3.one * 1e6f);
            }
        }

        // -----------------------------------------------------------------------

        // One bundle's shaders; null where its file is not there, and none where
        // the file does not load as a bundle.
        private static Shader[] Load(string file)
        {
            string path = Clouds.Folder + file;
            // Null for a missing file and an empty array for a bad bundle. LoadShader gives a
            // different reason for each.
            if (!File.Exists(path)) return null;
            var bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
                return new Shader[0];
            Shader[] all = bundle.LoadAllAssets<Shader>();
            // Unload(false) frees the bundle but keeps the shaders already loaded from it.
            bundle.Unload(false);
            return all;
        }

        // -----------------------------------------------------------------------

        // Takes the passes off the camera they are on.
        private void Off()
        {
            if (on != null && pass != null)
                on.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, pass);
            if (on != null && groundPass != null)
                on.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque, groundPass);
            on = null;
            ForgetLast();
        }

        // Lets go of the kept picture.
        private void ForgetLast()
        {
            if (last != null) { last.Release(); Destroy(last); last = null; }
            if (lastFar != null) { lastFar.Release(); Destroy(lastFar); lastFar = null; }
            lastFrame = -1;
        }

        private void OnDestroy()
        {
            Camera.onPreCull -= BeforeCamera;
            GameEvents.onCrashSplashdown.Remove(CrashedInWater);
            if (instance == this) instance = null;
            Off();
            if (pass != null) { pass.Release(); pass = null; }
            if (groundPass != null) { groundPass.Release(); groundPass = null; }
            if (material != null) Destroy(material);
            if (dropMaterial != null) Destroy(dropMaterial);
            drops.Dispose();
            // The statics are zeroed so nothing reads stale wetness after this is gone.
            Glass = Puddles = Ground = 0f;
        }

        // -----------------------------------------------------------------------

        private static float RainAt(World w, double lat, double lon, double ut)
        {
            Keystone.WeatherHere here = Model.Here(w, lat, lon, ut);
            // Snow and pellets take their share out of the rain: snow 0.3 and pellets 0.2 halve
            // it. At a combined share of 1 or more no rain is left.
            return here.Rain * Mathf.Clamp01(1f - here.Snow - here.Pellets);
        }

        // The ground's and the puddles' wetness after this many seconds of the
        // given rain, in steps of at most 20 seconds: rain wets both, dry
        // weather dries them.
        private static void Carry(ref float ground, ref float puddles, float rain, double seconds)
        {
            // A step is never longer than 20 s: 120 s gives 6 steps of 20 s and 45 s gives 3 of 15
            // s. Zero seconds gives one step of 0 s and leaves both values as they were.
            int steps = Math.Max(1, (int)Math.Ceiling(seconds / 20d));
            float t = (float)(seconds / steps);
            float dries = Weather.Times(Weather.GroundDries);
            for (int i = 0; i < steps; i++)
            {
                if (rain > 0.02f)
                {
                    // In rain 0.5 a 20 s step adds 0.8 to the ground but only 0.38 × 0.012 × 20 ≈
                    // 0.09 to the puddles. Rain of 0.12 or less never adds to puddles.
                    ground = Mathf.Min(1f, ground + rain * 0.08f * t);
                    puddles = Mathf.Min(1f, puddles + Mathf.Max(0f, rain - 0.12f) * 0.012f * t);
                }
                else { ground *= Mathf.Exp(-t * dries / 900f); puddles *= Mathf.Exp(-t * dries / 600f); }
            }
        }

        // The weather where the camera is, once a frame: how wet the ground is,
        // what falls on the glass, and whether the passes are on the camera.
        private void LateUpdate()
        {
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            CelestialBody b = FlightGlobals.currentMainBody;
            if (!HighLogic.LoadedSceneIsFlight || !Weather.FlightReady || cam == null || b == null || MapView.MapIsEnabled
                || !b.atmosphere || !Weather.On || !Model.Allowed(b))
            {
                Glass = Puddles = Ground = 0f;
                at = double.NaN;
                Off();
                Report = "";
                return;
            }
            Vector3 pos = cam.transform.position;
            double camLat = b.GetLatitude(pos), camLon = b.GetLongitude(pos);
            double alt = b.GetAltitude(pos);
            double ut = Planetarium.GetUniversalTime();
            World w = World.Of(b);
            // Over 15 km from the last place, another body, or the first frame counts as moved.
            bool moved = body != b.bodyName || double.IsNaN(lat) || Model.Distance(w, lat, lon, camLat, camLon) > 15000d;
            // A time earlier than the last one, or a gap of over 7200 s, also starts again. The
            // rebuild runs oldest first (back 10 to 1), because Carry's result depends on the
            // order.
            if (moved || double.IsNaN(at) || ut < at || ut - at > 7200d)
            {
                // Somewhere new, or a long gap: the last twenty minutes of rain.
                Ground = Puddles = 0f;
                for (int back = 10; back >= 1; back--)
                    Carry(ref Ground, ref Puddles, RainAt(w, camLat, camLon, ut - back * 120d), 120d);
                body = b.bodyName;
                at = double.NaN;
            }
            Keystone.WeatherHere here = Model.Here(w, camLat, camLon, ut);
            float rain = here.Rain * Mathf.Clamp01(1f - here.Snow - here.Pellets);
            // Goes with the square of the rain, so doubling the rain gives four times the snow.
            float snow = 16.5f * here.Rain * here.Rain * Mathf.Clamp01(here.Snow);
            // Wetness only carries forward in time, and not over a rebuild made this frame. A
            // paused frame (ut == at) changes nothing.
            if (!double.IsNaN(at) && ut > at && !moved)
                Carry(ref Ground, ref Puddles, rain, ut - at);
            lat = camLat; lon = camLon; at = ut;
            rainNow = rain;

            // Height above the ground, held between 0 and 11000 m, with ground below sea level
            // counted as 0. At 2000 m the air is 13 K colder and the dew point 4 K lower.
            float above = Mathf.Min(Mathf.Max(0f, (float)(alt - Math.Max(0d, b.TerrainAltitude(camLat, camLon, true)))), 11000f);
            float airT = here.Temperature - 0.0065f * above;
            float dewT = Synoptic.DewPoint(Model.Sample(w, camLat, camLon, ut), here) - 0.002f * above;
            Vessel vessel = FlightGlobals.ActiveVessel;
            float thick = vessel != null ? (float)(vessel.atmDensity / 1.225) : 1f;
            float warpDt = TimeWarp.deltaTime;
            // The glass warms and cools towards the air, faster in thicker air.
            if (float.IsNaN(glassT) || moved)
                glassT = airT;
            else if (thick > 0.001f)
                glassT += (airT - glassT) * (1f - Mathf.Exp(-warpDt * Mathf.Min(thick, 1f) / 150f));
            airTSaid = airT;
            dewTSaid = dewT;
            drops.GlassC = glassT - 273.15f;
            // Positive when the glass is colder than the dew point: 5 K below gives 0.15. The
            // value is held within ±0.2 and is zero in thin air or with drops turned off.
            drops.Condense = thick > 0.05f && Weather.Drops ? Mathf.Clamp((dewT - glassT) * 0.03f, -0.2f, 0.2f) : 0f;

            // How much of the rain reaches the camera's height below the clouds.
            float below = here.Low.Cover > 0.05f ? Noise.Smooth(here.Low.Top, here.Low.Base, (float)alt)
                : here.Middle.Cover > 0.05f && here.Middle.Top > here.Middle.Base
                    ? Noise.Smooth(here.Middle.Top, here.Middle.Base, (float)alt)
                    : Noise.Smooth(8000f, 6000f, (float)alt);
            // Only in the flight camera, or with no camera manager, does rain reach the glass.
            bool outside = CameraManager.Instance == null
                || CameraManager.Instance.currentCameraMode == CameraManager.CameraMode.Flight;
            stepRain = outside ? rain * below : 0f;
            stepSnow = outside ? snow * below : 0f;
            stepKeep = outside && Weather.Drops;
            if (!stepKeep) drops.Clear();
            stepWind = (Vector3)Keystone.Weather.Wind(b, pos, ut);
            Glass = drops.Covered;

            float ground = Weather.WetGround ? GroundShown : 0f;
            float puddles = Weather.WetGround ? PuddlesShown : 0f;
            // The glass pass stays on while drops remain or linger, even after the rain stops.
            float glass = stepKeep && (stepRain > 0.005f || stepSnow > 0.02f || drops.Count > 0 || drops.Lingers) ? 1f : 0f;
            // Water thrown up grows with the wetness: ground 0.4 and puddles 0.1 give 0.2 + 0.8 =
            // 1.0. Ground at 0.02 or below throws none.
            thrown.Step(Time.deltaTime, b, pos, stepWind, ground > 0.02f ? 0.5f * ground + 8f * puddles : 0f);
            if (stepKeep && thrown.Count > 0) glass = 1f;

            Report = "ground " + Ground.ToString("F2") + ", standing water " + Puddles.ToString("F2")
                + ", drops on the glass " + drops.Count + " (" + drops.Running + " running, "
                + Mathf.RoundToInt(100f * Glass) + "% of it under water), air past the glass "
                + airSaid.ToString("F1") + " m/s"
                + (leeSaid > 0.05f ? " (" + Mathf.RoundToInt(100f * leeSaid) + "% in the camera's lee)" : "")
                + "; " + thrown.Says()
                + (shader == null && tried ? " (not drawn: " + why + ")" : "");

            bool wanted = glass > 0.5f || ground > 0.02f;
            if (wanted && !tried) LoadShader();
            // With nothing to draw, the passes come off and the kept picture is freed.
            if (!wanted || shader == null) { Off(); return; }

            if (material == null)
            {
                material = new Material(shader);
                material.name = "Natural Weather: rain on the glass and the ground";
            }
            if (pass == null) pass = new CommandBuffer { name = "Natural Weather: rain on the glass" };
            if (groundPass == null)
            {
                groundPass = new CommandBuffer { name = "Natural Weather: rain on the ground" };
                glassLeftOut = new MaterialPropertyBlock();
                // One material draws both passes. Each pass zeroes the other's effect, so it draws
                // only its own.
                glassLeftOut.SetVector(idGlass, Vector4.zero);
                glassLeftOut.SetTexture(idMist, Texture2D.blackTexture);
                groundLeftOut = new MaterialPropertyBlock();
                groundLeftOut.SetVector(idGround, Vector4.zero);
            }
            // On a new camera the passes come off the old one first, and the picture kept at the
            // old size goes with them.
            if (on != cam)
            {
                Off();
                cam.AddCommandBuffer(CameraEvent.AfterForwardOpaque, groundPass);
                cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, pass);
                on = cam;
            }
            drawGround = ground;
            drawPuddles = puddles;
            drawGlass = glass;
            drawRain = rainNow * below;
        }

        // The sea's height from Keystone, where it has a water provider.
        private static bool KeystoneWater(Vector3d at, out float height)
        {
            bool there = Keystone.Water.Provider != null;
            height = there ? Keystone.Water.HeightAt(at) : 0f;
            return there;
        }

        // How far above the sea's surface a point is; infinite where there is no sea.
        internal static float AboveWater(CelestialBody b, Vector3d at)
        {
            if (b == null || !b.ocean) return float.PositiveInfinity;
            double alt = b.GetAltitude(at);
            // Above 60 m the sea's own height is not looked up.
            if (alt > 60d) return (float)alt;
            if (keystoneWater)
            {
                try
                {
                    float height;
                    if (KeystoneWater(at, out height)) return (float)alt - height;
                }
                catch (Exception) { keystoneWater = false; }
            }
            if (!seaLooked)
            {
                seaLooked = true;
                try
                {
                    // Looked for once, in this assembly first and then in every loaded one. Only a
                    // public static HeightAt(Vector3d) returning float is taken.
                    Type seaType = typeof(Wet).Assembly.GetType("NaturalOcean.Sea");
                    if (seaType == null)
                        foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies)
                            if (loaded?.assembly != null && (seaType = loaded.assembly.GetType("NaturalOcean.Sea")) != null)
                                break;
                    MethodInfo heightAt = seaType?.GetMethod("HeightAt", BindingFlags.Static | BindingFlags.Public,
                        null, new[] { typeof(Vector3d) }, null);
                    if (heightAt != null && heightAt.ReturnType == typeof(float))
                        seaHeight = (Func<Vector3d, float>)Delegate.CreateDelegate(typeof(Func<Vector3d, float>), heightAt);
                }
                catch (Exception) { seaHeight = null; }
            }
            float level = 0f;
            if (seaHeight != null)
            {
                try { level = seaHeight(at); }
                catch (Exception) { seaHeight = null; }
            }
            return (float)alt - level;
        }

        // Time since the camera was last above the sea's surface, and how fast
        // it came up when it surfaced.
        private float lastAbove = float.PositiveInfinity;
        private float surfacedAt = -1f;
        private bool under;

        // -----------------------------------------------------------------------

        static System.Func<Vector3d, float> seaHeight;
        private static bool seaLooked;

        // The rain and snow reaching the camera this frame.
        private float stepRain, stepSnow;

        // For the report: the flakes gathering and the air past the glass.
        private float flakesSaid, airSaid;

        private float arriving;

        private float facingSaid, leeSaid, airTSaid, dewTSaid;

        // Whether the drops on the glass are kept up this frame.
        private bool stepKeep;

        // The wind read in LateUpdate, for the drops' step.
        private Vector3 stepWind;

        // -----------------------------------------------------------------------

        // Moves the drops on the glass once a frame.
        private void StepDrops(Camera cam)
        {
            // Both entry points can call this in the same frame; only the first call moves the
            // drops.
            if (Time.frameCount == steppedFrame) return;
            steppedFrame = Time.frameCount;
            if (!stepKeep)
            {
                drops.Clear();
                return;
            }
            Vector3 camPos = cam.transform.position;
            Vessel vessel = FlightGlobals.ActiveVessel;
            // Capped at 0.05 s, so a long frame does not move the drops further than one of 0.05 s
            // would.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            float above = AboveWater(FlightGlobals.currentMainBody, camPos);
            if (above < 0f)
            {
                // Under the sea the glass holds no drops.
                drops.Clear();
                under = true;
                lastAbove = above;
                Glass = 0f;
                arriving = 0f;
                return;
            }
            if (under)
            {
                // Back up again, at the speed the camera rose.
                under = false;
                // The rise is measured over one frame: from -0.5 m to 0.3 m in 0.02 s gives 40
                // m/s. It is never negative.
                surfacedAt = Mathf.Max((above - lastAbove) / Mathf.Max(dt, 0.001f), 0f);
                drops.Surfaced(surfacedAt, cam.aspect);
            }
            lastAbove = above;

            Transform t = cam.transform;

            // The view's own motion.
            Vector3 camV = Vector3.zero;
            if (vessel != null && CamWay == 0)
            { camV = vessel.srf_velocity.sqrMagnitude < 1e10 ? (Vector3)vessel.srf_velocity : Vector3.zero; followed = false; }
            else if (vessel != null && Time.deltaTime > 0.0001f)
            {
                // The vessel's velocity plus how the camera moved relative to the
                // pivot or the vessel, unless it jumped.
                Transform p = FlightCamera.fetch != null ? FlightCamera.fetch.GetPivot() : null;
                bool byPivot = p != null && CamWay == 1;
                Vector3d rel = (Vector3d)camPos - (byPivot ? (Vector3d)p.position : vessel.CoMD);
                double d = (rel - lastRel).sqrMagnitude;
                // On the pivot way the allowed jump is 100 m/s × dt, so 2 m at 0.02 s and never
                // more than 10 m. On the centre-of-mass way it is always 10 m. A bigger move
                // counts as a cut, and the vessel's velocity is used alone.
                double window = byPivot ? Math.Min(100, 10000 * Time.deltaTime * Time.deltaTime) : 100;
                if (followed && d < window)
                    camV = (Vector3)vessel.srf_velocity + (Vector3)((rel - lastRel) / Time.deltaTime);
                else
                    camV = vessel.srf_velocity.sqrMagnitude < 1e10 ? (Vector3)vessel.srf_velocity : Vector3.zero;
                lastRel = rel; followed = true;
            }
            else followed = false;

            Vector3 was = camMoving;
            // The view's speed eases with a 0.05 s time constant and its change with 0.1 s, so
            // one-frame jumps do not throw the drops.
            camMoving = Vector3.Lerp(camMoving, camV, 1f - Mathf.Exp(-dt / 0.05f));
            if (dt > 0.0001f)
                camShaken = Vector3.Lerp(camShaken, (camMoving - was) / dt,
                    1f - Mathf.Exp(-dt / 0.1f));

            // Wind, the air relative to the camera, gravity and the view's shake.
            Vector3 wind = stepWind;
            Vector3 relWind = wind - camMoving;
            Vector3 gee = (Vector3)FlightGlobals.getGeeForceAtPosition((Vector3d)camPos);
            Vector3 sh = Vector3.ClampMagnitude(camShaken, 30f);

            // How thick the air is, against sea level.
            float dense = vessel != null ? (float)(vessel.atmDensity / 1.225) : 1f;

            // The rain reaching the glass, by how much of it falls onto its face
            // and how much across it.
            float rate = 50f * stepRain;
            // No rain force below a rate of 0.25. At a rate of 5 the force is 1200.
            float force = rate > 0.25f ? 1200f * Mathf.Pow(rate / 5f, 0.7f) : 0f;

            Vector3 fallThrough = wind + gee.normalized * 6.5f - camMoving;
            // Looking straight up into rain in still air gives a facing of 1. Looking down gives
            // 0. Rain across the glass counts only 2% as much.
            float facing = Mathf.Max(0f, -Vector3.Dot(fallThrough, t.forward)) / 6.5f;
            float angle = 0.0036000004f * cam.aspect;
            Vector3 edge = fallThrough - t.forward * Vector3.Dot(fallThrough, t.forward);
            float arrive = force * angle * (facing + 0.02f * edge.magnitude / 6.5f)
                * Weather.Times(Weather.GlassGather);
            arriving = arrive;
            facingSaid = facing;

            float lambda = 4.1f * Mathf.Pow(Mathf.Max(rate, 0.5f), -0.21f);

            // The snow's flakes, which stick better the colder the glass and air.
            float snow = stepSnow;
            float flakes = 0f, flakeLambda = 1f;
            if (snow > 0.02f && Drops.SnowOn)
            {
                Vector3 ahead = wind + gee.normalized * 1.0f - camMoving;
                float facingS = Mathf.Max(0f, -Vector3.Dot(ahead, t.forward));
                Vector3 edgeS = ahead - t.forward * Vector3.Dot(ahead, t.forward);
                flakeLambda = 2.29f * Mathf.Pow(snow, -0.45f);
                float A = 0.2f;
                float fit = flakeLambda;
                float ck = Mathf.Min( 0.5235988f * ( A*A*A + 3*A*A/fit + 6*A/(fit*fit) + 6/(fit*fit*fit) ), 22 );
                float gathers = snow * 278f / Mathf.Max(ck, 0.05f);
                float cold = (float.IsNaN(glassT) ? airTSaid : Mathf.Max(airTSaid, glassT)) - 273.15f;
                // Stick is 0.1 at -4 °C and below and 1 at 0.5 °C and above. It follows the warmer
                // of the air and the glass.
                float stick = 0.1f + 0.9f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((cold + 4f) / 4.5f));
                flakes = gathers * angle * (Mathf.Min(facingS, 1f) + 0.02f * edgeS.magnitude)
                    * stick * Weather.Times(Weather.GlassGather);
            }
            flakesSaid = flakes;

            // The air past the glass, in the glass's own plane, less where the
            // glass is in the camera's lee.
            float airSpeed = relWind.magnitude;
            float alongView = airSpeed > 0.1f ? Vector3.Dot(relWind, t.forward) / airSpeed : 0f;
            // The lee starts where the air comes along the view's axis at a cosine of 0.1 and is
            // full at 0.7. Full lee leaves 15% of the air across the glass.
            float lee = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((alongView - 0.1f) / 0.6f));
            Vector2 air = new Vector2(Vector3.Dot(relWind, t.right), Vector3.Dot(relWind, t.up));
            air *= (1f - lee * 0.85f) * Weather.Times(Weather.GlassBlow);

            // Water thrown up by splashes that the camera runs into.
            CelestialBody main = FlightGlobals.currentMainBody;
            if (main != null)
            {
                thrown.Meet((Vector3d)camPos - main.position, camMoving, t.forward, angle, dt);
                if (thrown.Meeting > 0f) drops.Thrown(thrown.Landing, thrown.Hit, cam.aspect);
            }

            // Only shake against the view's direction flings water, held to 300 here against 30
            // for the shake passed to the drops.
            drops.Flung = Mathf.Max(0f, -Vector3.Dot(Vector3.ClampMagnitude(camShaken, 300f), t.forward));
            bool raining = stepRain > 0.01f;
            drops.Step(dt, new Vector2(Vector3.Dot(gee, t.right), Vector3.Dot(gee, t.up))
                    * Weather.Times(Weather.GlassRun),
                air, Mathf.Max(0f, -Vector3.Dot(relWind, t.forward)),
                new Vector2(Vector3.Dot(sh, t.right), Vector3.Dot(sh, t.up)),
                dense, arrive, lambda, flakes, flakeLambda, raining ? 0f : 1f, cam.aspect);

            airSaid = air.magnitude;
            leeSaid = lee;
            Glass = drops.Covered;
        }

        // -----------------------------------------------------------------------

        private static Wet instance;

        private void Awake()
        {
            instance = this;
            Camera.onPreCull += BeforeCamera;
            GameEvents.onCrashSplashdown.Add(CrashedInWater);
        }

        // A part hitting the water throws up water the glass can meet.
        private void CrashedInWater(EventReport report)
        {
            try
            {
                Part part = report != null ? report.origin : null;
                if (part == null || part.vessel == null) return;
                Rigidbody rb = part.rb;
                Vector3 velocity = rb != null
                    ? rb.velocity + (Vector3)Krakensbane.GetFrameVelocity()
                    : (Vector3)part.vessel.srf_velocity;
                thrown.Struck(part.vessel.mainBody, part, velocity, Planetarium.GetUniversalTime());
            }
            catch (Exception e)
            {
                Debug.Log("[Natural Weather] a splash's water for the glass failed: " + e.Message);
            }
        }

        // -----------------------------------------------------------------------

        // Before the camera draws: steps the drops and sets up this frame's passes.
        private void BeforeCamera(Camera cam)
        {
            if (cam == null || cam != on || pass == null || groundPass == null || material == null) return;
            StepDrops(cam);

            CelestialBody body = FlightGlobals.currentMainBody;
            if (body == null) return;
            World w = World.Of(body);
            Vector3 pos = cam.transform.position;
            double lat = body.GetLatitude(pos), lon = body.GetLongitude(pos);

            float ground = drawGround, puddles = drawPuddles, glass = drawGlass;
            Transform t = cam.transform;
            // Half the view's height at unit distance: a 60° view gives 0.577, widened by the
            // aspect for right.
            float down = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad), side = down * cam.aspect;
            bool hasDepth = (cam.depthTextureMode & DepthTextureMode.Depth) != 0;
            Vector3 right = t.right * side, up = t.up * down, ahead = t.forward;

            // Where the camera is from the planet, and the plane the ground's
            // pattern is measured on.
            Vector3d rel = (Vector3d)pos - body.position;
            Anchor(body, w, lat, lon);
            Vector3d fix = body.GetWorldSurfacePosition(anchorLat, anchorLon, anchorAlt);
            Vector3d across, along;
            LevelWays(body, fix, anchorTurn, out across, out along);
            Vector3d away = (Vector3d)pos - fix;
            double easting = carriedEast + Vector3d.Dot(away, across);
            double northing = carriedNorth + Vector3d.Dot(away, along);

            Vector3d east, north, radial;
            Provider.Axes(body, pos, out east, out north, out radial);
            Vector3 gravity = -(Vector3)radial;
            Vector2 flow = new Vector2(Vector3.Dot(gravity, t.right), Vector3.Dot(gravity, t.up));
            Color bed = Rain.SnowLit * 0.7f;

            material.SetVector("_WetRight", new Vector4(right.x, right.y, right.z, hasDepth ? 1 : 0));
            // Time wraps at an hour so the float keeps its precision.
            material.SetVector("_WetUp", new Vector4(up.x, up.y, up.z, (Time.time % 3600f)));
            material.SetVector("_WetAhead", new Vector4(ahead.x, ahead.y, ahead.z, SystemInfo.usesReversedZBuffer ? 1 : 0));
            material.SetVector("_WetCam", new Vector4((float)rel.x, (float)rel.y, (float)rel.z, (float)body.Radius));
            material.SetVector("_WetHere", new Vector4((float)easting, (float)northing, 0f, body.ocean ? 1 : 0));
            // The planet's own axes, and the camera's place along them.
            Vector3d x = (body.GetWorldSurfacePosition(0, 0, 0) - body.position).normalized;
            Vector3d y = (body.GetWorldSurfacePosition(0, 90, 0) - body.position).normalized;
            Vector3d z = (body.GetWorldSurfacePosition(90, 0, 0) - body.position).normalized;
            Vector3d metres = new Vector3d(Vector3d.Dot(rel, x), Vector3d.Dot(rel, y), Vector3d.Dot(rel, z));
            material.SetVector("_WetPlanetX", (Vector3)x);
            material.SetVector("_WetPlanetY", (Vector3)y);
            material.SetVector("_WetPlanetZ", (Vector3)z);
            material.SetVector("_WetPattern", new Vector4(Cell(metres.x, 0.12, 0), Cell(metres.y, 0.12, 0), Cell(metres.z, 0.12, 0), 0));
            material.SetVector("_WetPatternSmall", new Vector4(Cell(metres.x, 0.47, 17), Cell(metres.y, 0.47, 17), Cell(metres.z, 0.47, 17), 0));
            material.SetVector("_WetRipples", new Vector4(Cell(easting, 2.6, 0), Cell(northing, 2.6, 0), Cell(easting, 4.3, 11.7), Cell(northing, 4.3, 11.7)));
            material.SetVector("_WetAcross", (Vector3)across);
            material.SetVector("_WetAlong", (Vector3)along);
            // The ground is drawn out to 600 m, or to 95% of the far plane if that is nearer.
            material.SetVector("_WetGround", new Vector4(ground, puddles, drawRain, Mathf.Min(600, 0.95f * cam.farClipPlane)));
            material.SetVector("_WetSky", new Vector4(bed.r, bed.g, bed.b, 1.2f));
            material.SetVector("_WetGlass", new Vector4(glass, cam.aspect, flow.x, flow.y));

            // Which way light runs into the drops: down the glass, turned towards
            // the sun as far as the sun gets through.
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            Vector3 lit = sun != null
                ? (Vector3)(sun.position - (Vector3d)pos).normalized : (Vector3)radial;
            // Sun on the horizon gives 0.2, and 0.2 or more of the way up gives 1. Below the
            // horizon it drops to 0, and all of it is scaled by how much sun gets through the
            // clouds.
            float litBy = Mathf.Clamp01(Vector3.Dot(lit, (Vector3)radial) * 4f + 0.2f)
                * Mathf.Clamp01(Clouds.SunThrough);
            Vector2 toSun = new Vector2(Vector3.Dot(lit, t.right), Vector3.Dot(lit, t.up));
            Vector2 deeper = Vector2.Lerp((-flow).sqrMagnitude > 0.0001f ? (-flow).normalized : Vector2.up,
                toSun.sqrMagnitude > 0.0001f ? toSun.normalized : Vector2.up, litBy);
            deeper = deeper.sqrMagnitude > 0.0001f ? deeper.normalized : Vector2.up;

            // How far the picture is opened up for how dark the sky is, eased.
            float brighter = Mathf.Max(0.2126f * bed.r + 0.7152f * bed.g + 0.0722f * bed.b, 0f) / 0.7f;
            float seesThrough = Mathf.Clamp(OpenInDay * Mathf.Sqrt(Mathf.GammaToLinearSpace(0.6f)
                / Mathf.Max(Mathf.GammaToLinearSpace(Mathf.Clamp01(brighter)), 0.0004f)), OpenInDay, OpenAtMost);
            // The first frame takes the target at once. After that it eases with a 0.8 s time
            // constant on unscaled time, with each step capped at 0.2 s, so pauses and warp do not
            // jump it.
            opening = opening <= 0f ? seesThrough : Mathf.Lerp(opening, seesThrough,
                1f - Mathf.Exp(-Mathf.Min(Time.unscaledDeltaTime, 0.2f) / 0.8f));
            float open = opening;
            material.SetVector("_WetSun", new Vector4(deeper.x, deeper.y, litBy, open));
            material.SetVector(idLook, new Vector4(Look.x, Look.y, Look.z, 1f));
            // Lights come up as the picture is opened past its daytime level.
            float day = OpenInDay * OpenInDay;
            // No lights at an opening of OpenInDay, and full LightsAtNight at LightsFullAt. With
            // 0.6 and 1, an opening of 0.8 gives (0.64 − 0.36)/(1 − 0.36) ≈ 0.44 of 3, about 1.31.
            lights = LightsAtNight * Mathf.Clamp01((open * open - day) / Mathf.Max(LightsFullAt * LightsFullAt - day, 0.001f));
            material.SetVector("_WetLights", new Vector4(lights, 0, LightsAtMost, 0));
            // The settings for the softened copy of the picture: no ground, no
            // glass, no mist and no softened picture of its own.
            if (softOnly == null)
            {
                softOnly = new MaterialPropertyBlock();
                softOnly.SetVector(idGround, Vector4.zero);
                softOnly.SetVector(idGlass, Vector4.zero);
                softOnly.SetTexture(idMist, Texture2D.blackTexture);
                softOnly.SetTexture(idSoft, Texture2D.blackTexture);
            }
            softOnly.SetVector(idLights, new Vector4(lights, 1, LightsAtMost, 0));

            // The picture is kept for the puddles' reflections only for the
            // main camera, with wet ground and standing water, and with depth.
            Camera spare = Keystone.Names.CameraNamed("Camera 01", true);
            bool forItself = spare == null || spare == cam;
            bool copy = forItself && ground > 0.01f && puddles > 0.02f && hasDepth;
            // The kept picture is used only if it was taken this frame or the one before and still
            // matches the camera's size. Otherwise the reflections would show a stale or
            // misfitting picture.
            bool keep = copy && last != null && last.IsCreated() && lastFar != null && lastFar.IsCreated()
                && (lastFrame == Time.frameCount - 1 || lastFrame == Time.frameCount)
                && last.width == cam.pixelWidth && last.height == cam.pixelHeight;
            material.SetVector("_WetLastRight", new Vector4(lastRight.x, lastRight.y, lastRight.z, forItself ? 1 : 0));
            material.SetVector("_WetLastUp", new Vector4(lastUp.x, lastUp.y, lastUp.z, 0));
            material.SetVector("_WetLastAhead", new Vector4(lastAhead.x, lastAhead.y, lastAhead.z, keep ? 1 : 0));
            if (keep)
            {
                material.SetTexture(idLast, last); material.SetTexture(idLastFar, lastFar);
            }

            pass.Clear(); groundPass.Clear();
            if (copy)
            {
                // A resize makes both textures anew. ForgetLast clears lastFrame, so this frame's
                // reflections do not use the new, empty copy.
                if (last == null || last.width != cam.pixelWidth || last.height != cam.pixelHeight)
                {
                    ForgetLast();
                    last = new RenderTexture(cam.pixelWidth, cam.pixelHeight, 0, RenderTextureFormat.DefaultHDR);
                    last.filterMode = FilterMode.Bilinear; last.wrapMode = TextureWrapMode.Clamp;
                    last.name = "Natural Weather: the picture kept for the pools";
                    last.Create();
                    lastFar = new RenderTexture(cam.pixelWidth, cam.pixelHeight, 0, RenderTextureFormat.RHalf,
                        RenderTextureReadWrite.Linear);
                    lastFar.filterMode = FilterMode.Point; lastFar.wrapMode = TextureWrapMode.Clamp;
                    lastFar.name = "Natural Weather: how far off the kept picture's pixels were";
                    lastFar.Create();
                }
                // The scene is copied before anything wet is drawn on it. Its distances are then
                // drawn into lastFar, and the target is set back to the camera.
                pass.Blit(BuiltinRenderTextureType.CameraTarget, last);
                // How far off each kept pixel is, drawn with ground and glass left out.
                if (farOnly == null) farOnly = new MaterialPropertyBlock();
                farOnly.SetVector(idGround, Vector4.zero); farOnly.SetVector(idGlass, Vector4.zero);
                farOnly.SetVector(idHere, new Vector4(0, 0, 1, 0));
                pass.SetGlobalTexture(idScene, last);
                pass.SetRenderTarget(lastFar);
                pass.DrawMesh(sheet, Matrix4x4.identity, material, 0, 0, farOnly);
                pass.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                lastFrame = Time.frameCount;
                // Kept with the picture so the next frame can place the reflections by where the
                // eyes were pointing.
                lastRight = right; lastUp = up; lastAhead = ahead;
            }
            else ForgetLast();
            bool drawDrops = drops.Count > 0 && dropShader != null;
            if (drawDrops)
            {
                if (dropMaterial == null)
                {
                    dropMaterial = new Material(dropShader);
                    dropMaterial.name = "Natural Weather: drops on the glass";
                }
                // The drops are drawn at the camera's height, or half of it.
                drops.Draw(pass, dropMaterial, cam.aspect, DropsFull
                        ? Mathf.Clamp(cam.pixelHeight, 180, 2160)
                        : Mathf.Clamp(cam.pixelHeight / 2, 180, 600),
                    1f / 60f);
                material.SetTexture(idDrops, drops.Picture);
                material.SetVector(idDropsSize, new Vector4(1 / (float)drops.Picture.width,
                    1 / (float)drops.Picture.height, 60f / drops.Picture.height, 1f));
            }
            else
            {
                material.SetVector(idDropsSize, Vector4.zero);
            }
            material.SetTexture(idMist, drops.MistPicture());
            if (ground > 0.01f) Lay(groundPass, glassLeftOut, null, null);
            if (glass > 0.5f) Lay(pass, groundLeftOut, copy ? last : null, drawDrops ? cam : null);
            else if (drawDrops)
                // The drops were drawn elsewhere: back to the camera's own target.
                pass.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        }

        // Where the ground's pattern is anchored, moving it when the camera has
        // gone far from where it was anchored, or changed body.
        private void Anchor(CelestialBody b, World w, double camLat, double camLon)
        {
            // The anchor is set afresh, with the carried distances zeroed, on the first call, on a
            // new body, or after a jump of over 5 km in one call. Smaller travel slides it once it
            // is over 1 km away.
            bool moved = double.IsNaN(anchorLat) || anchorBody != b.bodyName || double.IsNaN(lastCamLat)
                || Model.Distance(w, lastCamLat, lastCamLon, camLat, camLon) > 5000;
            lastCamLat = camLat; lastCamLon = camLon;
            if (moved)
            {
                Vessel v = FlightGlobals.ActiveVessel;
                bool ofHere = v != null && v.mainBody == b;
                Vector3d vp = ofHere ? (Vector3d)v.transform.position : Vector3d.zero;
                // Rounded to a tenth of a degree.
                anchorLat = Math.Round((ofHere ? b.GetLatitude(vp) : camLat) * 10) / 10.0;
                anchorLon = Math.Round((ofHere ? b.GetLongitude(vp) : camLon) * 10) / 10.0;
                anchorAlt = Math.Max(0, b.TerrainAltitude(anchorLat, anchorLon, true));
                anchorTurn = 0; carriedEast = carriedNorth = 0;
                anchorBody = b.bodyName; anchorFresh++;
                return;
            }
            if (Model.Distance(w, anchorLat, anchorLon, camLat, camLon) <= 1000) return;
            // Move the anchor under the camera, carrying the distance moved so
            // the pattern stays where it is on the ground.
            Vector3d was = b.GetWorldSurfacePosition(anchorLat, anchorLon, anchorAlt);
            Vector3d wasEast, wasNorth;
            LevelWays(b, was, anchorTurn, out wasEast, out wasNorth);
            double here = Math.Max(0, b.TerrainAltitude(camLat, camLon, true));
            Vector3d now = b.GetWorldSurfacePosition(camLat, camLon, here);
            // The slide is measured along the old anchor's turned axes. Easting and northing at a
            // fixed spot on the ground then come out the same before and after the move.
            carriedEast += Vector3d.Dot(now - was, wasEast);
            carriedNorth += Vector3d.Dot(now - was, wasNorth);
            // And turned so the old east stays east at the new anchor.
            Vector3d e, n, up;
            Provider.Axes(b, now, out e, out n, out up);
            // The old east is laid flat on the new anchor's ground. Its angle from the new east
            // becomes the turn, so the pattern does not twist as the anchor slides.
            Vector3d dropped = wasEast - up * Vector3d.Dot(wasEast, up);
            anchorTurn = Math.Atan2(Vector3d.Dot(dropped, n), Vector3d.Dot(dropped, e));
            anchorLat = camLat; anchorLon = camLon; anchorAlt = here;
            anchorMoves++;
        }

        // East and north at a point, turned by the given angle.
        private static void LevelWays(CelestialBody b, Vector3d at, double turn, out Vector3d east, out Vector3d north)
        {
            Vector3d rawEast, rawNorth, radial;
            Provider.Axes(b, at, out rawEast, out rawNorth, out radial);
            double cos = Math.Cos(turn), sin = Math.Sin(turn);
            // A turn of 90° gives east = old north and north = -old east. A turn of 0 leaves the
            // raw axes.
            east = rawEast * cos + rawNorth * sin;
            north = rawNorth * cos - rawEast * sin;
        }

        // -----------------------------------------------------------------------

        // A position scaled for a pattern, wrapped so it stays small enough for
        // the shader's floats.
        private static float Cell(double at, double perMetre, double plus)
        {
            double scaled = at * perMetre + plus;
            // The wrap uses Floor, so negatives land in 0 to 10000 too: -3 gives 9997. At 0.12 a
            // metre the pattern repeats every 83,333 m; 123456 m gives 14814.72, then 4814.72.
            return (float)(scaled - Math.Floor(scaled / 10000.0) * 10000.0);
        }

        // One pass over the picture: the scene read from a copy, a softened
        // copy of it where a camera is given, and the material drawn over it.
        private void Lay(CommandBuffer into, MaterialPropertyBlock leftOut,
            RenderTexture copied = null, Camera soft = null)
        {
            if (copied != null) into.SetGlobalTexture(idScene, copied);
            else
            {
                // -1, -1 takes the camera's own pixel size. The scene copy is only borrowed where
                // no kept copy is given, and is given back at the end.
                into.GetTemporaryRT(idScene, -1, -1, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
                into.Blit(BuiltinRenderTextureType.CameraTarget, idScene);
            }
            if (soft != null)
            {
                // Half the size, with mipmaps to soften it by.
                RenderTextureDescriptor flat = new RenderTextureDescriptor(
                    Mathf.Max(16, soft.pixelWidth / 2), Mathf.Max(16, soft.pixelHeight / 2),
                    RenderTextureFormat.ARGBHalf, 0);
                flat.useMipMap = true; flat.autoGenerateMips = true; flat.sRGB = false;
                into.GetTemporaryRT(idSoft, flat, FilterMode.Trilinear);
                if (softOnly != null)
                { into.SetRenderTarget(idSoft); into.DrawMesh(sheet, Matrix4x4.identity, material, 0, 0, softOnly); }
                else if (copied != null)
                    into.Blit(copied, idSoft);
                else
                    into.Blit(idScene, idSoft);
            }
            else
                into.SetGlobalTexture(idSoft, Texture2D.blackTexture);
            into.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            into.DrawMesh(sheet, Matrix4x4.identity, material, 0, 0, leftOut);
            if (soft != null) into.ReleaseTemporaryRT(idSoft);
            if (copied == null) into.ReleaseTemporaryRT(idScene);
        }
    }
}
