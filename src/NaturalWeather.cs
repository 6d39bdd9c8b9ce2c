/*
 * Builds the Natural Weather settings page through Keystone's Kit, copies its values into the
 * weather model, and installs or removes its own Provider as Keystone.Weather.Provider when the
 * main switch changes. WeatherAtStart runs once when the game starts: it records the main thread
 * and builds the page. WeatherDriver is created for each flight and space centre scene. It calls
 * Setup again, which returns early while the page is still registered, and adds the scene's
 * weather components. Each frame it keeps the present body's world current, eases a chosen kind of
 * weather in and out, ticks the other parts, and refreshes the status text every half second.
 * Settings reach the model only through Apply, which Setup hooks to Page.Changed and calls once
 * itself.
 */
using System;
using UnityEngine;
using Keystone;

namespace NaturalWeather
{
    /// <summary>
    /// Natural Weather's settings page, and the switch that hands the weather to
    /// Keystone.Weather.Provider while it is on and takes it back when it goes off.
    /// </summary>
    internal static class Weather
    {
        public const string Version = "0.8.0";

        /// <summary>
        /// The registered page, null until Setup runs; Setup compares it with Kit.Find so that a
        /// page Kit still holds is not registered a second time.
        /// </summary>
        public static Mod Page;

        /// <summary>
        /// The main switch, read by Apply, Allowed and Describe; while it is null, Allowed and
        /// Describe treat the weather as off.
        /// </summary>
        public static Toggle On;
        /// <summary>
        /// Each of these toggles is bound in Setup and is null before it runs; read through Shown,
        /// a null toggle counts as on.
        /// </summary>
        public static Toggle Push, Tip, Strike, HailBreaks, Icing, Light, Smoke, Rain, Drops, WetGround, LyingSnow,
            Flashes, Fog, Dust, Devils, UseCity, Doppler, Booms, Kerbin, Duna, Eve, Laythe, Jool, Others;
        /// <summary>
        /// An index into Model.Choices, starting at 0; the driver treats 0 as no kind held, easing
        /// any held kind out.
        /// </summary>
        public static Choice Chosen;
        public static Hotkey CentreKey;
        /// <summary>
        /// Sliders are null before Setup; read through Times, a null slider gives 1, the neutral
        /// multiplier.
        /// </summary>
        public static Slider Often, Pace, Wind, Gusts, Thunder, Patter, Whoosh, GlassGather, GlassSize, GlassDry, GlassBlow, GlassRun,
            WetLook, StandingWater, GroundDries, RainCount, StreakLength, RainBright, SnowCount, FlakeSize, BoltBright;
        public static Toggle Splashes, Rainbows;

        /// <summary>A slider's value, or 1 while there is none.</summary>
        public static float Times(Slider slider)
        { return slider == null ? 1f : (float)slider; }

        /// <summary>
        /// A toggle that does not exist yet counts as shown, so everything is drawn until the page
        /// is built.
        /// </summary>
        public static bool Shown(Toggle toggle) { return toggle == null || (bool)toggle; }

        /// <summary>True while the flight scene is ready, or was ready within the last five frames
        /// and the active craft is still loaded on a body.</summary>
        public static bool FlightReady
        {
            get
            {
                // Each frame the scene is ready, that frame is recorded, and the grace period
                // below counts from it.
                if (FlightGlobals.ready) { readyFrame = Time.frameCount; return true; }
                Vessel vessel = FlightGlobals.ActiveVessel;
                // Gives a grace of five frames after the scene was last ready, if the active craft
                // is still loaded on a body. For example, ready at frame 1000 and not since: at
                // 1004 this is still true, at 1006 false.
                return HighLogic.LoadedSceneIsFlight && Time.frameCount - readyFrame <= 5
                    && vessel != null && vessel.loaded && vessel.mainBody != null;
            }
        }
        /// <summary>
        /// Starting far below zero keeps the grace period from applying before the scene has once
        /// been ready: at frame 0 the gap is already 100.
        /// </summary>
        static int readyFrame = -100;
        /// <summary>
        /// The one provider this mod installs; Apply compares against it by reference, so it
        /// removes only its own and never another provider in the slot.
        /// </summary>
        static readonly Provider provider = new Provider();

        /// <summary>
        /// Text for the page's status line; Setup hands the page a lambda that reads it, and the
        /// driver rewrites it every half second.
        /// </summary>
        public static string Status = "";

        // ------------------------------------------------------------------ the page

        public static void Setup()
        {
            // Setup runs from both start-up classes. Returning here keeps the page, its fields and
            // its Changed handler from being set up twice; if Kit no longer knows the page,
            // everything is registered and bound anew.
            if (Page != null && Kit.Find("Natural Weather") == Page) return;
            Page = Kit.Register("Natural Weather", Version,
                "Weather that is seen and felt: wind and gusts on craft and smoke, cloud and rain, storms and lightning, "
                + "fog and dust, the same for every mod; a launch go / no go with a forecast; a real city's weather if you like.");

            On = Page.Toggle("on", "Natural Weather", true,
                "Off: still air and clear skies everywhere, as the game has it.");
            CentreKey = Page.Hotkey("centrekey", "Weather centre", KeyCode.Y, true,
                "Opens and shuts the weather centre: the weather here as a forecaster sees it, a map with satellite, radar, the "
                + "pressure and fronts, lightning and the storms' paths, the forecast, the air above, and the storms of note.");

            Page.Heading("The weather");
            Chosen = Page.Choice("weather", "Weather", 0, Model.Choices,
                "As it comes, or one kind held everywhere (eased in over a minute or two): for pictures, or for practising a crosswind landing.");
            Often = Page.Slider("often", "Bad weather", 0.25f, 0f, 1f, "", 2,
                "How often the weather turns bad: 0 never, 0.25 mostly fair (as installed), 0.5 like a temperate coast, 1 stormy.");
            Pace = Page.Slider("pace", "How fast it changes", 1f, 0.25f, 4f, "x", 2,
                "How quickly weather systems, storms and fog come and go.");
            Wind = Page.Slider("wind", "Wind", 1f, 0f, 2.5f, "x", 2,
                "How strong the wind is, everywhere.");
            Gusts = Page.Slider("gusts", "Gusts", 1f, 0f, 2.5f, "x", 2,
                "How rough the air is.");

            Page.Heading("Worlds");
            Kerbin = Page.Toggle("kerbin", "Kerbin", true, null);
            Laythe = Page.Toggle("laythe", "Laythe", true, null);
            Duna = Page.Toggle("duna", "Duna", true, null);
            Eve = Page.Toggle("eve", "Eve", true, null);
            Jool = Page.Toggle("jool", "Jool", true, null);
            Others = Page.Toggle("others", "Other worlds with air", true,
                "Worlds a planet pack adds.");

            Page.Heading("What it does");
            Push = Page.Toggle("push", "Wind moves craft", true,
                "Off: the weather is only seen, never felt.");
            Tip = Page.Toggle("tip", "Wind can tip landed craft", true,
                "Off: craft standing on the ground or the sea feel no wind.");
            Strike = Page.Toggle("strike", "Lightning can strike craft", true,
                "Off: no strikes. On: a craft in or climbing through a storm can be struck.");
            HailBreaks = Page.Toggle("hailbreaks", "Large hail can break panels", true,
                "Off: hail is only seen and heard. On: stones of 20 mm and more can break deployed solar panels, aerials and radiators.");
            Icing = Page.Toggle("icing", "Ice on craft", true,
                "In cloud colder than freezing, in freezing rain and in freezing fog, ice builds on a craft: it is heavier, drags more, and its wings lift less. Speed, engines and warmer air melt it off. Off: no ice.");

            Page.Heading("What is drawn");
            Light = Page.Toggle("light", "Cloud light", true,
                "Cloud dims the sun and greys the sky (through Natural Light).");
            Smoke = Page.Toggle("smoke", "Smoke in the wind", true,
                "Smoke and explosions (Volumetric Explosions) drift in the weather's wind.");
            Rain = Page.Toggle("rain", "Rain, snow, hail", true,
                "What falls, drawn round the camera: rain, snow, ice pellets and hail.");
            // Settings added between Fine(true) and Fine(false) are marked as the page's advanced
            // ones.
            Fine(true);
            RainCount = Page.Slider("raincount", "How many raindrops fall", 1f, 0.2f, 3f, "x", 2,
                "How many drops are drawn falling past the camera, against as many as the rain has: a downpour is some thousands in view at once.");
            StreakLength = Page.Slider("streaks", "How long their streaks are", 1f, 0.25f, 3f, "x", 2,
                "How far each falling drop is smeared along its way: 1 as a film camera smears it at 24 frames a second (over a 48th of a second), more as a slower shutter.");
            RainBright = Page.Slider("rainbright", "How bright the rain is", 1f, 0.25f, 3f, "x", 2,
                "How much of the light about it each falling drop bends towards the eye: more shows the rain against a bright sky, less keeps it faint against the dark.");
            SnowCount = Page.Slider("snowcount", "How many flakes fall", 1f, 0.2f, 3f, "x", 2,
                "How many snowflakes are drawn falling past the camera, against as many as the snow has.");
            FlakeSize = Page.Slider("flakesize", "How big the flakes are", 1f, 0.5f, 2.5f, "x", 2,
                "How large each snowflake is drawn.");
            Splashes = Page.Toggle("splashes", "Splashes", true,
                "Raindrops splash where they strike the ground, the pad, the buildings or a craft near the camera: two or three tiny droplets jump up and fall back. (None while the camera goes fast.)");
            Rainbows = Page.Toggle("rainbows", "Rainbows", true,
                "A rainbow in sunshine with rain about, opposite the sun.");
            Fine(false);
            Drops = Page.Toggle("drops", "Drops on the camera", true,
                "Rain leaves drops on the camera's glass: they sit, run and dry. Off: the glass stays clear.");
            Fine(true);
            GlassGather = Page.Slider("glassgather", "How much rain gathers on the glass", 1f, 0f, 4f, "x", 2,
                "How many drops land on the camera's glass, against the rain that comes at its face: 0 none land, 2 twice as many.");
            GlassSize = Page.Slider("glasssize", "How big the drops on it are", 1f, 0.5f, 2f, "x", 2,
                "How large each drop that lands on the glass is, against the rain's own sizes (most under a millimetre across).");
            GlassDry = Page.Slider("glassdry", "How fast the glass dries", 1f, 0.2f, 5f, "x", 2,
                "How quickly the drops dry from their edges, and the wet tracks they leave fade: a minute or two for a millimetre drop out of the rain, as installed.");
            GlassBlow = Page.Slider("glassblow", "How the air moves them", 1f, 0f, 3f, "x", 2,
                "How hard the air streaming past the glass pushes the drops along it: 0, they run only downhill.");
            GlassRun = Page.Slider("glassrun", "How readily they run down", 1f, 0f, 3f, "x", 2,
                "How hard their weight pulls the drops down the glass: more, and smaller drops run; 0, none runs by its weight.");
            Fine(false);
            WetGround = Page.Toggle("wetground", "Wet ground", true,
                "Where rain has fallen the ground is darker and shines, and water stands on level ground until it dries.");
            Fine(true);
            WetLook = Page.Slider("wetlook", "How wet the ground looks", 1f, 0f, 2f, "x", 2,
                "How dark and glossy rain makes the ground, against how much has fallen.");
            StandingWater = Page.Slider("puddles", "Standing water", 1f, 0f, 2f, "x", 2,
                "How much water stands on level ground in heavy rain: puddles, then sheets of it.");
            GroundDries = Page.Slider("grounddries", "How fast the ground dries", 1f, 0.2f, 5f, "x", 2,
                "How quickly the ground dries once the rain stops: as installed, its wetness falls by two thirds in a quarter of an hour, the standing water's in ten minutes.");
            Fine(false);
            LyingSnow = Page.Toggle("snowground", "Lying snow", true,
                "Where snow has fallen in the last days and it has stayed cold enough, the ground is white: in patches while it is thin, and from a line on the hills, deeper higher up, until it thaws; in a wind, its fine snow drifts along the ground in streamers. Seen from the ground and the air, not from orbit. The white ground on the Mac for now (its shader for Windows is still to be built); the drifting everywhere.");
            Flashes = Page.Toggle("lightning", "Lightning", true, null);
            Fine(true);
            BoltBright = Page.Slider("boltbright", "How bright lightning is", 1f, 0.25f, 3f, "x", 2,
                "How bright the bolts are, and the light they throw on the clouds and the ground.");
            Fine(false);
            Thunder = Page.Slider("thunder", "Thunder", 0.8f, 0f, 1f, "", 2,
                "How loud the thunder is.");
            Patter = Page.Slider("patter", "Rain's sound", 0.6f, 0f, 1f, "", 2,
                "How loud the rain is.");
            Whoosh = Page.Slider("whoosh", "Wind's sound", 0.4f, 0f, 1f, "", 2,
                "How loud the wind is, near the ground, in gusts; and the air rushing past a craft in flight, as hard as it presses on it.");
            Doppler = Page.Toggle("doppler", "Doppler", true,
                "A passing craft's sounds come in higher and fall away lower, by how fast it comes and goes against the speed of sound. A camera going with the craft hears it unchanged.");
            Booms = Page.Toggle("booms", "Sonic booms", true,
                "Where a craft faster than sound sweeps its cone of shock over the camera, the boom: its double crack, as loud as the craft is long against how far off it passes, dulled with distance. A camera going with the craft hears none, as a pilot does.");
            Fog = Page.Toggle("fog", "Fog", true, null);
            Dust = Page.Toggle("dust", "Dust", true,
                "Dust storms (Duna).");
            Devils = Page.Toggle("devils", "Dust devils", true,
                "Whirlwinds of dust on a hot, still afternoon over dry ground: on Duna, and in Kerbin's deserts (with Volumetric Explosions 0.8.0 or later).");

            Page.Heading("A real city's weather");
            UseCity = Page.Toggle("usecity", "Use the city's weather", true,
                "With a city typed in below, Kerbin's weather round the space centre is that city's, from online.");

            // Subscribed only when the page is newly registered, thanks to the guard above, so
            // Apply is never attached twice to the same page.
            Page.Changed += Apply;
            Page.Status = () => Status;
            // Called once now so the model matches the saved settings before any change is made.
            Apply();
            City.Load();
        }

        /// <summary>
        /// Any exception from marking settings advanced or simple is swallowed, so the page is
        /// still built without that marking.
        /// </summary>
        static void Fine(bool fine)
        {
            try { if (fine) Advanced(Page); else Simple(Page); }
            catch (Exception) { }
        }
        /// <summary>
        /// With no inlining, each call sits in its own small method, so a failure to bind the
        /// page's Advanced or Simple call surfaces when that method is compiled at its call inside
        /// Fine's try, not while Setup itself is compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Advanced(Mod page) { page.Advanced(); }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Simple(Mod page) { page.Simple(); }

        public static void Log(string text) { Kit.Log("Natural Weather", text); }

        /// <summary>
        /// Copies every setting the model uses, then calls Model.Forget last, after all of them are
        /// in place.
        /// </summary>
        public static void Apply()
        {
            Model.Often = (float)Often;
            Model.Pace = (float)Pace;
            Model.WindStrength = (float)Wind;
            Model.GustStrength = (float)Gusts;
            Model.FogOn = (bool)Fog;
            Model.DustOn = (bool)Dust;
            Model.Allowed = Allowed;
            Overrides.UseCity = (bool)UseCity;
            Model.Forget();

            bool on = (bool)On;
            // The provider is installed only into an empty slot, leaving any other provider where
            // it is, and is removed only while the slot still holds this mod's own instance.
            if (on && Keystone.Weather.Provider == null) Keystone.Weather.Provider = provider;
            else if (!on && ReferenceEquals(Keystone.Weather.Provider, provider)) Keystone.Weather.Provider = null;
        }

        /// <summary>
        /// Handed to the model as Model.Allowed. A null body, one without air, or the main switch
        /// off or unset all give false. Otherwise the body's own toggle decides, and any body not
        /// named here goes by Others.
        /// </summary>
        static bool Allowed(CelestialBody body)
        {
            if (body == null || !body.atmosphere || On == null || !(bool)On) return false;
            switch (body.bodyName)
            {
                case "Kerbin": return (bool)Kerbin;
                case "Duna": return (bool)Duna;
                case "Eve": return (bool)Eve;
                case "Laythe": return (bool)Laythe;
                case "Jool": return (bool)Jool;
                default: return (bool)Others;
            }
        }
    }

    // ------------------------------------------------------------------ start-up

    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class WeatherAtStart : MonoBehaviour
    {
        void Awake()
        {
            // The main thread's id is recorded before Setup runs.
            Provider.MainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            Weather.Setup();
            // Runs once at start-up only; the object is destroyed as soon as its work is done.
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Drives Keystone's weather model: keeps the world over the present body current, eases a
    /// kind of weather chosen for everywhere in and out, adds the weather's components to the
    /// scene, and keeps the settings page's status line up to date.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.FlightAndKSC, false)]
    public sealed class WeatherDriver : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this driver, so an
        /// old driver destroyed late does not clear the next scene's.
        /// </summary>
        public static WeatherDriver Instance;

        /// <summary>
        /// The real time, in seconds since start-up, after which the status line is next rewritten.
        /// </summary>
        float statusAt;

        void Awake()
        {
            Instance = this;
            Provider.MainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            Climate.Given();
            Weather.Setup();
            // The page's panel is drawn by Panel.Draw while a driver exists; OnDestroy takes it
            // back.
            Weather.Page.Panel = Panel.Draw;
        }

        void Start()
        {
            Aero.Start();
            Feed.Start();
            if (HighLogic.LoadedSceneIsFlight)
            {
                // These components are added only in flight; Lightning, below, is added in the
                // space centre as well.
                gameObject.AddComponent<Rain>();
                gameObject.AddComponent<Hail>();
                gameObject.AddComponent<Rainbow>();
                gameObject.AddComponent<Wet>();
                gameObject.AddComponent<Snow>();
                gameObject.AddComponent<Drift>();
                gameObject.AddComponent<Icing>();
                gameObject.AddComponent<AirSound>();
            }
            gameObject.AddComponent<Lightning>();
        }

        void OnDestroy()
        {
            // Undoes the scene's changes: stops the feed, puts the sky back, and resets the warp
            // rate to 1 so nothing outside the scene runs at a warped rate.
            Feed.Stop();
            HisSky.PutBack();
            Model.WarpRate = 1f;
            if (ReferenceEquals(Instance, this)) Instance = null;
            // Delegates compare by target and method, so a fresh Action for Panel.Draw equals the
            // stored one; the panel is cleared only while it is still this mod's.
            if (Weather.Page != null && Weather.Page.Panel == new Action(Panel.Draw)) Weather.Page.Panel = null;
        }

        void Update()
        {
            double when = Planetarium.GetUniversalTime();
            // Without a TimeWarp the rate is taken as 1.
            Model.WarpRate = TimeWarp.fetch != null ? TimeWarp.CurrentRate : 1f;

            CelestialBody body = Here();
            // Only a body with air has its world kept current.
            if (body != null && body.atmosphere) World.Of(body).Keep(when);

            // A kind of weather held for everywhere is eased in and out over about 45 seconds
            // rather than switched; a new kind waits until the old one has eased away.
            int wanted = Weather.Chosen != null ? (int)Weather.Chosen : 0;
            int was = Model.Chosen;
            // A negative choice leaves the held weather and its weight untouched.
            if (wanted >= 0)
            {
                float weight = Model.ChosenWeight;
                float target;
                // For example, with kind 2 fully in (weight 1) and kind 3 wanted, the target is 0.
                // Once the weight reaches 0, the next frame takes the last branch, switches to 3
                // and eases it up to 1.
                if (wanted == was) target = wanted != 0 ? 1f : 0f;
                else if (was != 0 && weight > 0) target = 0f;   // the old kind away first, where eased in
                else { Model.Chosen = wanted; target = wanted != 0 ? 1f : 0f; }
                // The step uses unscaled time, so pausing or warping does not change it. At 60
                // frames a second each step is 1/2700, and a full ease from 0 to 1 takes 45 real
                // seconds.
                float next = Mathf.MoveTowards(weight, target, Time.unscaledDeltaTime / 45f);
                // Once a held kind has eased fully away and none is wanted, the model is set back
                // to 0, so the first branch holds the weight at 0.
                if (next <= 0 && wanted == 0) Model.Chosen = 0;
                if (next != weight)
                {
                    Model.ChosenWeight = next;
                    // Model.Forget is called only on the frame the weight arrives at its target,
                    // not on each step along the way.
                    if (next == target) Model.Forget();         // and only then fetch anew
                }
            }

            Feed.Start();
            Launch.Tick();
            City.Tick();
            Centre.Tick();
            HisSky.Look();
            // Describe runs at most twice a real second, not every frame.
            if (Time.realtimeSinceStartup > statusAt) { statusAt = Time.realtimeSinceStartup + 0.5f; Weather.Status = Describe(); }
        }

        /// <summary>
        /// Uses the active craft's body in flight, else the body the game has current, else the
        /// home body.
        /// </summary>
        public static CelestialBody Here()
        {
            if (HighLogic.LoadedSceneIsFlight && FlightGlobals.ActiveVessel != null)
                return FlightGlobals.ActiveVessel.mainBody;
            if (FlightGlobals.currentMainBody != null) return FlightGlobals.currentMainBody;
            return FlightGlobals.GetHomeBody();
        }

        /// <summary>The reference place: the active vessel in flight (its own height above ground),
        /// else a fixed place on the home body.</summary>
        public static bool Place(out CelestialBody body, out double lat, out double lon, out double alt, out float agl)
        {
            // Every output is zeroed first, so a false return still leaves defined values.
            body = null; lat = lon = alt = 0; agl = 0;
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (HighLogic.LoadedSceneIsFlight && vessel != null)
            {
                body = vessel.mainBody;
                lat = vessel.latitude; lon = vessel.longitude; alt = vessel.altitude;
                // Uses heightFromTerrain when it is not negative. Otherwise it takes the altitude
                // less the terrain height, counting terrain below sea level as 0, and clamps the
                // result at 0. For example, an altitude of 500 over terrain at -200 gives 500.
                agl = (float)Math.Max(0, vessel.heightFromTerrain >= 0 ? vessel.heightFromTerrain
                    : vessel.altitude - Math.Max(0, vessel.terrainAltitude));
                return body != null;
            }
            body = FlightGlobals.GetHomeBody();
            if (body == null) return false;
            // Outside flight the place is a fixed point on the home body, 70 m up and 10 m above
            // the ground.
            lat = -0.0972; lon = -74.5577; alt = 70; agl = 10f;
            return true;
        }

        static string Describe()
        {
            // Checked in order: main switch, a place, air, the body's toggle; the first that fails
            // names the reason instead of a report.
            if (Weather.On == null || !(bool)Weather.On) return "Off: still air and clear skies.";
            CelestialBody body; double lat, lon, alt; float agl;
            if (!Place(out body, out lat, out lon, out alt, out agl)) return "";
            if (!body.atmosphere) return "No air here: no weather.";
            if (!Model.Allowed(body)) return "Weather is switched off on " + body.bodyName + ".";
            World world = World.Of(body);
            double when = Planetarium.GetUniversalTime();
            WeatherHere got = Model.Here(world, lat, lon, when);
            UnityEngine.Vector3 wind = Provider.Local(world, lat, lon, alt, agl, when, false);
            string called = Violent.Says(world, lat, lon, when);
            // The speed is the horizontal size of the wind vector, and the bearing uses the
            // reversed vector, since a wind is named for where it comes from. For example, a wind
            // of (3, 4) gives "5 m/s" at Atan2(-3, -4) of about -143 degrees.
            return Panel.Words(got) + ", wind " + new UnityEngine.Vector2(wind.x, wind.y).magnitude.ToString("F0")
                + " m/s from the " + CityWeather.Compass(Mathf.Atan2(-wind.x, -wind.y) * Mathf.Rad2Deg) + "."
                + (called.Length > 0 ? " " + called : "")
                + (HighLogic.LoadedSceneIsFlight && Icing.Report.Length > 0 ? " " + Icing.Report : "");
        }
    }
}
