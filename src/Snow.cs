using System;
using System.Collections.Generic;
using System.IO;
using Keystone;
using UnityEngine;
using UnityEngine.Rendering;

namespace NaturalWeather
{
    // The snow lying on the ground where the camera is. The weather of the last three days
    // at that place is worked out hour by hour into a store of snow per height band, how
    // much water it holds and how fresh it is, and a sheet drawn over each camera's picture
    // shows it, kept off the craft standing near.
    public sealed class Snow : MonoBehaviour
    {
        /// <summary>
        /// onPreCull is a static event, and OnDestroy removes this handler again. Without that,
        /// every camera would go on calling into a destroyed component.
        /// </summary>
        void Awake() { Camera.onPreCull += BeforeCamera; }

        void OnDestroy()
        {
            Camera.onPreCull -= BeforeCamera;
            Off(near);
            Off(far);
            if (near.Mat != null) Destroy(near.Mat);
            if (far.Mat != null) Destroy(far.Mat);
        }

        // What the ground under the camera has: the depth of snow lying there, centimetres,
        // and how fresh it is.
        public static float DeepHere;
        public static float FreshHere;

        // The air's temperature at the place, as the last worked-out step found it.
        public static float TemperatureHere;

        // What the lying snow is doing, for the readout.
        public static string Report = "";
        //
        // -- the level per place, banded by height ------------------------------------------
        //
        const int Bands = 8;
        const float Step = 400f;                      // band height, metres
        // A place first seen has its last three days worked out, a few hours an update,
        // ending at now; from then on the hours since are worked out as they pass.
        private double lat = double.NaN;         // where what is lying has been worked out
        /// <summary>
        /// This stays NaN until the first pass finishes, and the code uses that to mean no place
        /// yet.
        /// </summary>
        private double reckonedTo = double.NaN;  // up to which instant
        private readonly float[] water = new float[Bands];               // snow lying over each band (equivalent mm laid of water)
        private readonly float[] fresh = new float[Bands];               // how fresh what lies is, the newest part over the whole
        private readonly float[] deep = new float[Bands];                // the depth shown, centimetres per band
        private readonly float[] nextWater = new float[Bands];            // the working-out's own, kept apart until it is whole
        private readonly float[] nextFresh = new float[Bands];
        private const double Back = 3 * 86400d;
        private const float MeltPerDegree = 0.2f; // melt per degree of warmth and hour
        // Hours worked out a frame while reaching back.
        private const int AskedAFrame = 4;
        private double nextLat, nextLon;         // where the pass now reaching back lies
        private float nextLowest, nextGround;
        private CelestialBody nextBody;
        private float snowingNow;                // how much snow the last step saw falling
        // The longest a frame's reaching back took, milliseconds.
        private float reckonMost;
        private bool reckoning;
        private double reckonFrom;               // the span's start, for the report's percentage
        private double reckonAt;                 // how far the working-out has reached

        // The place the store holds.
        private CelestialBody body;
        private double lon;
        private float lowest;                    // the ground's lowest band floor, metres
        private float groundAlt;                 // the place's own ground
        private int chosenWas = -1;              // the selector's choice this frame ran under
        private readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();
        private static float lastTemperature;

        // The lowest band's floor: a band under the ground, never below sea level.
        static float Lowest(float ground)
        {
            // The floor sits one to two bands under the ground. Ground at 1250 m gives (850/400)
            // floored to 2, which is 800 m. Ground at 300 m would give −400 m, so it is held at 0.
            return Mathf.Max(0f, Mathf.Floor((ground - Step) / Step) * Step);
        }

        // One time-step at a place: each band's store takes the snow the weather lets fall
        // there, frozen where the band is cold, and loses what its warmth and the rain
        // falling on it melt; how fresh the store is follows. Returns how much snow is
        // falling at the place, 0 to 1.
        static float StepPlace(World w, double la, double lo, float ground, float low, double ut, double seconds,
            float[] wa, float[] fr)
        {
            Keystone.WeatherHere layers = Model.Layers(w, la, lo, ut);
            lastTemperature = layers.Temperature;
            float hours = (float)(seconds / 3600d);
            float rain = Mathf.Clamp01(layers.Rain);
            float make = 50f * rain * rain;
            // The gap between the air's reading here and the world's own ground temperature is
            // laid on every band, so the bands follow the present weather. A reading of zero or
            // less is taken as none, and no gap is laid.
            float gap = layers.Temperature > 0 ? layers.Temperature - w.Temperature(la, ground) : 0f;
            for (int b = 0; b < Bands; b++)
            {
                float warmth = w.Temperature(la, low + b * Step) + gap;
                float chill = Noise.Smooth(275.6f, 272.4f, warmth);
                float frozen = make * 0.33f * chill * hours;      // the layer the air's chill froze
                float rained = make * (1f - chill) * hours;          // what falls as rain instead
                float warmer = Mathf.Max(0f, warmth - 273.15f);
                // The temperatures are in kelvin. Five degrees of warmth for an hour melts 1 mm of
                // water, and rain falling on the band melts more in step with the same warmth.
                float drain = MeltPerDegree * warmer * hours + rained * warmer / 80f; // the warmth's melt, plus the rain's
                float water = wa[b];
                wa[b] = Mathf.Max(0f, water + frozen - drain);
                // Only what survived this step's melt keeps its freshness, and that freshness
                // decays by exp(−hours/52). One hour keeps about 98%, and 52 hours keeps about
                // 37%.
                float keptFresh = water > 0f ? Mathf.Min(water, wa[b]) * fr[b] * Mathf.Exp(-hours / 52f) : 0f;
                // Freshness is the kept fresh part plus the new frozen layer, over the whole
                // store. The 0.0001 floor keeps a near-empty band from dividing by almost nothing,
                // and the clamp holds the result in 0 to 1.
                fr[b] = wa[b] > 0.0001f ? Mathf.Clamp01((keptFresh + Mathf.Min(frozen, wa[b])) / wa[b]) : 0f;
            }
            // Written as a negation so that a NaN amount also counts as no snow falling.
            if (!(make > 0.01f)) return 0f;
            return Noise.Smooth(275.6f, 272.4f, layers.Temperature > 0 ? layers.Temperature : 300f) * rain;
        }

        // A band's depth, centimetres: fresher snow lies looser.
        static float Depth(float mm, float freshShare)
        {
            // Depth is the water divided by 10 × (0.3 − MeltPerDegree × freshness). That divisor
            // runs from 3 for old snow down to 1 for wholly fresh snow, so 30 mm of water shows as
            // 10 cm old or 30 cm fresh. Raising MeltPerDegree also changes this, and at 0.3 or
            // more the divisor reaches zero for fresh snow.
            return mm / (10f * (0.3f - MeltPerDegree * freshShare));
        }

        void LateUpdate()
        {
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            CelestialBody body = FlightGlobals.currentMainBody;
            bool on = Weather.On != null && Weather.On.Value
                && Weather.LyingSnow != null && Weather.LyingSnow.Value
                && cam != null && body != null && body.atmosphere && !MapView.MapIsEnabled;
            if (on && body.GetAltitude(cam.transform.position) > body.atmosphereDepth)
            {
                Snow.Report = "above the air: no lying snow worked out";
                Off(near); Off(far);
                return;
            }
            World world = on ? World.Of(body) : null;
            if (world == null)
            {
                Snow.Report = "no lying snow here";
                Off(near); Off(far);
                return;
            }
            double now = Planetarium.GetUniversalTime();
            Vector3 pos = cam.transform.position;
            double lat = body.GetLatitude(pos), lon = body.GetLongitude(pos);
            bool chosenChanged = Model.Chosen != chosenWas;
            chosenWas = Model.Chosen;
            bool moved = this.body != body || double.IsNaN(this.lat)
                || Model.Distance(world, this.lat, this.lon, lat, lon) > 20000;
            // A pass restarts when the selector changed, or when the camera left the store's place
            // by more than 20 km. The second case applies unless a pass already under way aims
            // within 20 km of the camera, which keeps it from restarting every frame.
            if (chosenChanged || (moved && (!reckoning || nextBody != body
                || Model.Distance(world, nextLat, nextLon, lat, lon) > 20000)))
            {
                // Start reaching three days back, a few hours each update, so the
                // working-out never runs in one frame.
                reckoning = true;
                nextBody = body; nextLat = lat; nextLon = lon;
                // Over water the ground is taken as sea level.
                nextGround = (float)System.Math.Max(0d, body.TerrainAltitude(lat, lon));
                nextLowest = Lowest(nextGround);
                reckonFrom = now - Back;
                reckonAt = reckonFrom;
                // Only the working copies are cleared. The shown water and freshness stay as they
                // were until the whole pass is copied in.
                System.Array.Clear(nextWater, 0, Bands);
                System.Array.Clear(nextFresh, 0, Bands);
            }
            if (reckoning)
            {
                clock.Restart();
                for (int k = 0; k < AskedAFrame && reckonAt < now; k++)
                {
                    // Each step covers at most an hour, and the last one covers only what remains.
                    // Three days is 72 steps, so at four a frame the pass takes at least 18
                    // frames.
                    StepPlace(World.Of(nextBody), nextLat, nextLon, nextGround, nextLowest, reckonAt,
                        Math.Min(3600, now - reckonAt), nextWater, nextFresh);
                    reckonAt += 3600;
                }
                reckonMost = Mathf.Max(reckonMost, (float)clock.Elapsed.TotalMilliseconds);
                if (reckonAt >= now)
                {
                    reckoning = false;
                    this.body = nextBody; this.lat = nextLat; this.lon = nextLon;
                    groundAlt = nextGround; lowest = nextLowest;
                    // The store is dated now and not reckonAt, since reckonAt can pass now by up
                    // to an hour after the last short step.
                    reckonedTo = now;
                    System.Array.Copy(nextWater, water, Bands);
                    System.Array.Copy(nextFresh, fresh, Bands);
                    TemperatureHere = lastTemperature;
                }
            }
            // Live steps run only while the camera is on the body the store was worked out for.
            if (!double.IsNaN(reckonedTo) && this.body == body)
            {
                // Holds now − reckonedTo at zero or more, so no step runs with a negative length.
                if (now < reckonedTo) reckonedTo = now;       // the clock went back
                // Two steps a frame under warp, otherwise four; each at most an hour, once
                // ten minutes have gathered.
                int steps = TimeWarp.CurrentRate > 1.01f ? 2 : AskedAFrame;
                // Steps wait until ten minutes have gathered. Under warp this is at most two hours
                // a frame, so the store can fall behind and catch up once warp ends.
                for (int k = 0; k < steps && now - reckonedTo >= 600; k++)
                {
                    double segment = Math.Min(3600, now - reckonedTo);
                    snowingNow = StepPlace(world, this.lat, this.lon, groundAlt, lowest, reckonedTo, segment, water, fresh);
                    TemperatureHere = lastTemperature;
                    reckonedTo += segment;
                }
            }
            float most = 0f;
            for (int b = 0; b < Bands; b++)
            {
                deep[b] = Depth(water[b], fresh[b]);
                most = Mathf.Max(most, deep[b]);
            }
            // The band under the ground, held at 7.999 or less so that band + 1 stays inside the
            // arrays. Ground at 1250 m over a floor of 800 m gives 1.125, a blend of deep[1] and
            // deep[2].
            float at = Mathf.Clamp((groundAlt - lowest) / Step, 0f, Bands - 1.001f);
            int band = (int)at;
            DeepHere = double.IsNaN(reckonedTo) ? 0f : Mathf.Lerp(deep[band], deep[band + 1], at - band);
            FreshHere = Mathf.Lerp(fresh[band], fresh[band + 1], at - band);
            // -- the report ----------------------------------------------------------------
            var report = new System.Text.StringBuilder();
            // The share of the three days covered so far: 36 hours in gives 50%.
            report.Append(reckoning ? "working out the last three days here (" + Mathf.RoundToInt((float)((reckonAt - reckonFrom) / Back * 100)) + "%); " : "");
            report.Append(double.IsNaN(reckonedTo) ? "no place reckoned yet" : "snow lying, cm, at ");
            if (!double.IsNaN(reckonedTo))
                for (int b = 0; b < Bands; b++)
                    report.Append((lowest + b * Step).ToString("F0")).Append(" m ").Append(deep[b].ToString("F1")).Append(b < Bands - 1 ? ", " : "");
            report.Append(snowingNow > 0.01f ? "; snowing" : "");
            report.Append("; working out a place's past took at most " + reckonMost.ToString("F1") + " ms a frame");
            if (shader == null && tried) report.Append(" (not drawn: " + why + ")");
            Snow.Report = report.ToString();
            // Nothing is drawn while every band holds less than 0.05 cm, or before the first place
            // is reckoned.
            if (most < 0.05f || double.IsNaN(reckonedTo)) { Off(near); Off(far); return; }
            // The load is tried once per session, since tried is static, and a failure stays until
            // the game restarts.
            if (!tried) LoadShader();
            if (shader == null) { Off(near); Off(far); return; }
            On(near, cam);
            // The far pass is added only when that camera exists and differs from the main one.
            Camera farCam = Names.CameraNamed("Camera 01", true);
            if (farCam != null && farCam != cam) On(this.far, farCam);
            else Off(this.far);
            // The craft standing near, looked for twice a second.
            if (Time.unscaledTime - boxesLooked > 0.5f)
            {
                boxesLooked = Time.unscaledTime;
                LookForCraft(pos);
            }
        }

        // One camera's drawing: the sheet drawn over its picture after the opaque scene.
        private sealed class Pass
        {
            public Camera Cam;
            public CommandBuffer Draw;
            public Material Mat;
            public bool AskedDepth;            // this pass asked the camera for depth, to let it go again
            public CameraEvent At;            // where it was inserted, for the removal
        }
        readonly Pass near = new Pass();
        readonly Pass far = new Pass();

        // A craft's box, in the craft's own space.
        private sealed class Box
        {
            public Vessel Ship;
            public Vector3 Middle;
            public Vector3 Half;
        }
        readonly List<Box> boxes = new List<Box>();

        // Puts the drawing into a camera, asking it for depth where it has none.
        void On(Pass p, Camera cam)
        {
            // The pass is left alone only when it is already in the same camera at the same event.
            // Any change takes it out and puts it in again.
            if (p.Cam == cam && p.Draw != null && p.At == When) return;
            Off(p);
            p.Cam = cam;
            if (p.Mat == null) { p.Mat = new Material(shader); p.Mat.name = "Natural Weather: lying snow"; }
            p.Draw = new CommandBuffer { name = "Natural Weather: lying snow" };
            // Depth is asked for only where the camera lacked it, and the pass remembers that, so
            // Off clears only a flag this pass set.
            if ((cam.depthTextureMode & DepthTextureMode.Depth) == 0)
            {
                cam.depthTextureMode |= DepthTextureMode.Depth;
                p.AskedDepth = true;
            }
            p.At = When;
            cam.AddCommandBuffer(p.At, p.Draw);
        }

        // Undoes what On set: the drawing, and the depth ask where this pass made it.
        static void Off(Pass p)
        {
            // Removal has to name the same event the buffer was added at, which is why At is kept.
            if (p.Cam != null && p.Draw != null) p.Cam.RemoveCommandBuffer(p.At, p.Draw);
            if (p.Cam != null && p.AskedDepth) p.Cam.depthTextureMode &= ~DepthTextureMode.Depth;
            if (p.Draw != null) p.Draw.Release();
            p.Draw = null;
            p.Cam = null;
            p.AskedDepth = false;
        }

        // The craft near the camera, nearest first, each one box in its own space around its
        // parts' renderers, which the shader keeps the snow out of.
        void LookForCraft(Vector3 camPos)
        {
            boxes.Clear();
            var nearby = new List<Vessel>();
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
                if (v != null && v.loaded && (v.transform.position - camPos).sqrMagnitude < 3000f * 3000f)
                    nearby.Add(v);
            nearby.Sort((a, b) => (a.transform.position - camPos).sqrMagnitude
                .CompareTo((b.transform.position - camPos).sqrMagnitude));
            foreach (Vessel v in nearby)
            {
                // The passes are sorted nearest first, so when there are more than four craft, the
                // nearest four are kept.
                if (boxes.Count >= craftIdsX.Length) break;   // the shader has rows for four
                Transform t = v.transform;
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
                bool any = false;
                foreach (Part part in v.parts)
                    if (part != null)
                        foreach (Renderer r in part.GetComponentsInChildren<Renderer>())
                        {
                            if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                            Bounds b = r.bounds;
                            // All eight corners of the world-aligned bounds go into ship space, so
                            // the box encloses a rotated renderer even though it is larger than
                            // the parts.
                            for (int c = 0; c < 8; c++)
                            {
                                Vector3 corner = b.center + Vector3.Scale(b.extents,
                                    new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                                Vector3 local = t.InverseTransformPoint(corner);
                                min = Vector3.Min(min, local);
                                max = Vector3.Max(max, local);
                                any = true;
                            }
                        }
                // The 0.15 m added to each half keeps every half above zero, so the scale by
                // 1/Half when the boxes are handed to the shader stays finite.
                if (any) boxes.Add(new Box { Ship = v, Middle = 0.5f * (min + max), Half = 0.5f * (max - min) + Vector3.one * 0.15f });
            }
        }

        // Which shader and which sheet the draw reads: the shader comes from snow.bundle
        // under OpenGL Core, from the platform's cloud bundle elsewhere.
        private static Shader shader;
        private static bool tried;
        static string why = "";
        private static Mesh sheet;
        static readonly int idScene = Shader.PropertyToID("_SnowScene");
        static CameraEvent When = CameraEvent.AfterForwardOpaque;

        static void LoadShader()
        {
            tried = true;
            try
            {
                string platform = Application.platform == RuntimePlatform.WindowsPlayer ? "windows"
                    : Application.platform == RuntimePlatform.LinuxPlayer ? "linux" : "mac";
                string path = Clouds.Folder + (SystemInfo.graphicsDeviceType == GraphicsDeviceType.OpenGLCore
                    ? "snow.bundle" : "clouds-" + platform + ".bundle");
                AssetBundle bundle = File.Exists(path) ? AssetBundle.LoadFromFile(path) : null;
                if (bundle != null)
                {
                    foreach (Shader s in bundle.LoadAllAssets<Shader>())
                        if (s != null && s.name == "NaturalWeather/Snow" && s.isSupported) shader = s;
                    // Unloading with false frees the bundle but keeps the shader already taken
                    // from it.
                    bundle.Unload(false);
                }
                if (shader == null)
                    why = bundle == null
                        ? "its shader's file is not there"
                        : SystemInfo.graphicsDeviceType == GraphicsDeviceType.OpenGLCore
                            ? "its shader would not load"
                            : "its shader for " + SystemInfo.graphicsDeviceType + " is not built yet";
            }
            catch (System.Exception e) { shader = null; why = "its shader did not load (" + e.Message + ")"; }
            Debug.Log("[Natural Weather] lying snow: " + (shader != null ? "shader loaded" : "not drawn: " + why));
            if (sheet == null)
            {
                sheet = new Mesh { name = "Natural Weather: lying snow over the picture" };
                // One oversized triangle covering the whole viewport.
                sheet.vertices = new[] { new Vector3(-1, -1, 0), new Vector3(3, -1, 0), new Vector3(-1, 3, 0) };
                sheet.triangles = new[] { 0, 1, 2 };
                sheet.bounds = new Bounds(Vector3.zero, Vector3.one * 1e6f);
            }
        }

        // The shader's names for the craft boxes' rows, four craft.
        private static readonly int[] craftIdsX =
        {
            Shader.PropertyToID("_SnowBox0X"), Shader.PropertyToID("_SnowBox1X"),
            Shader.PropertyToID("_SnowBox2X"), Shader.PropertyToID("_SnowBox3X"),
        };
        private static readonly int[] craftIdsY =
        {
            Shader.PropertyToID("_SnowBox0Y"), Shader.PropertyToID("_SnowBox1Y"),
            Shader.PropertyToID("_SnowBox2Y"), Shader.PropertyToID("_SnowBox3Y"),
        };
        private static readonly int[] craftIdsZ =
        {
            Shader.PropertyToID("_SnowBox0Z"), Shader.PropertyToID("_SnowBox1Z"),
            Shader.PropertyToID("_SnowBox2Z"), Shader.PropertyToID("_SnowBox3Z"),
        };

        private float boxesLooked = -10f;

        private static readonly Vector3[] looks = new Vector3[1];
        private static readonly Color[] seen = new Color[1];

        // Sets the material for the camera about to draw, its view, the place's bands, the
        // craft boxes and the sun's and sky's light, and fills its drawing.
        void BeforeCamera(Camera cam)
        {
            Pass p = cam != null && cam == near.Cam ? near : (cam != null && cam == far.Cam ? far : null);
            // Nothing is drawn until a place has been worked out.
            if (p == null || p.Draw == null || p.Mat == null || this.body == null) return;
            CelestialBody body = this.body;
            Material mat = p.Mat;
            Transform view = cam.transform;
            Vector3 viewPos = view.position;
            float tan = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad), across = tan * cam.aspect;
            bool wantDepth = (cam.depthTextureMode & DepthTextureMode.Depth) != 0;
            Vector3 right = view.right * across, up = view.up * tan, ahead = view.forward;
            // The camera's place about the body, the surface frame at the store's place, and
            // the axes at the camera.
            Vector3d c = (Vector3d)viewPos - body.position;
            Vector3d origin = body.GetWorldSurfacePosition(lat, lon, 0);
            Provider.Axes(body, origin, out Vector3d east, out Vector3d along, out Vector3d outward);
            Vector3d from = (Vector3d)viewPos - origin;
            Provider.Axes(body, (Vector3d)viewPos, out _, out _, out Vector3d out0);
            // The w component tells the shader whether the camera has a depth texture.
            mat.SetVector("_SnowRight", new Vector4(right.x, right.y, right.z, wantDepth ? 1 : 0));
            mat.SetVector("_SnowUp", new Vector4(up.x, up.y, up.z, 0));
            // The w component tells the shader whether depth runs reversed on this device.
            mat.SetVector("_SnowAhead", new Vector4(ahead.x, ahead.y, ahead.z, SystemInfo.usesReversedZBuffer ? 1f : 0f));
            mat.SetVector("_SnowCam", new Vector4((float)c.x, (float)c.y, (float)c.z, (float)body.Radius));
            float drift = 0f;
            double te = Vector3d.Dot(from, east), ta = Vector3d.Dot(from, along);
            // Each offset is folded into 0 to 20000 m, keeping the value small enough for a float;
            // −5000 becomes 15000.
            te -= Math.Floor(te / 20000d) * 20000d; // 20 km modulo
            ta -= Math.Floor(ta / 20000d) * 20000d;
            mat.SetVector("_SnowHere", new Vector4((float)te, (float)ta, drift, body.ocean ? 1f : 0f));
            mat.SetVector("_SnowAcross", (Vector4)(Vector3)east);
            mat.SetVector("_SnowAlong", (Vector4)(Vector3)along);
            mat.SetVector("_SnowDeep0", new Vector4(deep[0], deep[1], deep[2], deep[3]));
            mat.SetVector("_SnowDeep1", new Vector4(deep[4], deep[5], deep[6], deep[7]));
            bool isNear = p == near;
            // The near pass reaches 10% past its camera's far plane. The far pass stops at 60 km
            // or its far plane, whichever is closer.
            float cap = isNear ? 1.1f * cam.farClipPlane : Mathf.Min(60000f, cam.farClipPlane);
            // Whichever craft stand near, the block's boxes (ship space), only on the near pass.
            int n = 0;
            if (isNear)
                for (int i = 0; i < boxes.Count && i < craftIdsX.Length; i++)
                {
                    Box box = boxes[i];
                    if (box.Ship == null || box.Ship.transform == null) continue;
                    // This takes a camera-relative position through world space into ship space,
                    // then into the box's own units, where the box spans −1 to 1 on each axis.
                    Matrix4x4 m = Matrix4x4.Scale(new Vector3(1f / box.Half.x, 1f / box.Half.y, 1f / box.Half.z))
                        * Matrix4x4.Translate(-box.Middle) * box.Ship.transform.worldToLocalMatrix
                        * Matrix4x4.Translate(viewPos);
                    mat.SetVector(craftIdsX[n], m.GetRow(0));
                    mat.SetVector(craftIdsY[n], m.GetRow(1));
                    mat.SetVector(craftIdsZ[n], m.GetRow(2));
                    n++;
                }
            mat.SetVector("_SnowBands", new Vector4(lowest, Step, cap, n));
            // The sun's light, or straight up with none where there is no sun.
            Light sunLight = Sun.Instance != null ? Sun.Instance.sunLight : null;
            Vector3 goesTowards = sunLight != null ? -sunLight.transform.forward : (Vector3)out0;
            float sunHeight = Vector3.Dot(goesTowards, (Vector3)out0);
            Color sunLook = sunLight != null && sunLight.isActiveAndEnabled
                ? sunLight.color * sunLight.intensity * Mathf.Clamp01(sunHeight * 12 + 0.3f) : Color.black;
            looks[0] = (Vector3)out0;             // straight up at the camera
            Lightning.EvenNow(RenderSettings.ambientMode).Evaluate(looks, seen);
            // The sky light can come out below zero, and it is cut to zero before the change to
            // gamma.
            Color lookSky = Shown(Positive(seen[0]));
            Color sunGamma = Shown(sunLook);
            mat.SetVector("_SnowSun", new Vector4(goesTowards.x, goesTowards.y, goesTowards.z,
                Mathf.Clamp01(sunHeight * 12 + 0.3f) * Mathf.Clamp01(Clouds.SunThrough)));
            mat.SetVector("_SnowSunLight", new Vector4(sunGamma.r, sunGamma.g, sunGamma.b, 0));
            mat.SetVector("_SnowSkyLight", new Vector4(lookSky.r, lookSky.g, lookSky.b, 0));
            // The buffer is emptied and refilled every time, so it never holds more than one copy
            // of the draw.
            p.Draw.Clear();
            // The scene is copied out at the camera's own size first, because the sheet reads the
            // picture while drawing onto the same target.
            p.Draw.GetTemporaryRT(idScene, -1, -1, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
            p.Draw.Blit(BuiltinRenderTextureType.CameraTarget, idScene);
            p.Draw.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            p.Draw.DrawMesh(sheet, Matrix4x4.identity, mat, 0, 0);
            p.Draw.ReleaseTemporaryRT(idScene);
        }

        // Light cut to no less than zero, and light in gamma space.
        static Color Positive(Color c)
        {
            return new Color(Mathf.Max(0f, c.r), Mathf.Max(0f, c.g), Mathf.Max(0f, c.b));
        }
        static Color Shown(Color light)
        {
            return new Color(Mathf.LinearToGammaSpace(light.r), Mathf.LinearToGammaSpace(light.g), Mathf.LinearToGammaSpace(light.b));
        }
    }
}
