// Stand-in for the shared mod library's weather data (Keystone): the values a weather provider
// answers with, and the kinds of cloud and fog. Plain value types; heights are metres above sea
// level, latitudes and longitudes degrees, temperatures kelvin, speeds m/s, amounts 0..1.
using UnityEngine;

namespace Keystone
{
    /// <summary>The weather at one place.</summary>
    public struct WeatherHere
    {
        public CloudLayer Low, Middle, High;
        public float Rain, Snow, Freezing, Pellets, Hail;
        public float HailSize;          // millimetres across
        public float Storm;             // thunder nearby
        public float Fog, FogDeep;      // fog amount, and its depth in metres
        public FogKind FogOf;
        public bool FogFreezes;
        public float Dust;
        public float Seeing;            // visibility, metres
        public float Temperature;       // at the ground, kelvin
        public float Gusts;             // gusts' spread, m/s
        public Vector3d Wind;           // mean wind near the ground (east, north, up)
        public Vector3d Drift;          // the way the weather itself moves (east, north, up)

        /// <summary>The share of the sky covered by the three layers together.</summary>
        public float Cover => 1f - (1f - Low.Cover) * (1f - Middle.Cover) * (1f - High.Cover);
    }

    /// <summary>One layer of cloud.</summary>
    public struct CloudLayer
    {
        public CloudKind Kind;
        public float Cover, Base, Top, Water;
    }

    /// <summary>One storm cell: a column of cloud and rain.</summary>
    public struct WeatherCell
    {
        public int Id;
        public double Latitude, Longitude;
        public float Radius, Base, Top;
        public float Life;              // 0 born .. 1 gone
        public float Strength, Rain;
        public bool Thunder;
        public Vector3d Drift;          // how it moves (east, north, up)
    }

    /// <summary>One lightning flash.</summary>
    public struct WeatherFlash
    {
        public int Id, Strokes, Seed;
        public CelestialBody Body;
        public double Latitude, Longitude, Time;
        public float Bottom, Top, Brightness;
        public bool Ground;             // to the ground, else within the cloud
    }

    /// <summary>How the weather shades the light at a place: the sun let through, the sky's
    /// brightness, and how grey it is.</summary>
    public struct WeatherShade
    {
        public float Sun, Sky, Grey;
        public bool SunDimmed;          // the sun's value is a drawn cloud's own reading
        public static WeatherShade Clear => new WeatherShade { Sun = 1f, Sky = 1f, Grey = 0f };
    }

    public enum CloudKind
    {
        None = 0,
        Clear = None,                   // alias: Clear = None
        Cumulus,
        Heap = Cumulus,                 // alias: Heap = Cumulus
        Stratocumulus,
        Stratus,
        Nimbostratus,
        Rain = Nimbostratus,            // alias: Rain = Nimbostratus
        Sheet = Nimbostratus,           // alias: Sheet = Nimbostratus
        Cumulonimbus,
        Storm = Cumulonimbus,           // alias: Storm = Cumulonimbus
        Tower = Cumulonimbus,           // alias: Tower = Cumulonimbus
        Altocumulus,
        Altostratus,
        Mid,
        Cirrus,
        Streaky = Cirrus,               // alias: Streaky = Cirrus
        Fibratus,
        Halo,
        Leeward,
        AirMass,
        Fair,
        Fog,
        Dust,
        Shafts,
        Lenticular,
        Noctilucent,
    }

    public enum FogKind
    {
        None = 0,
        Unknown = None,                 // alias: Unknown = None (0)
        Radiation,
        Ground,
        Advection,
        Sea = Advection,                // alias: Sea = Advection
        Upslope,
        Hill = Upslope,                 // alias: Hill = Upslope
        Frontal,
        Rain = Frontal,                 // alias: Rain = Frontal
        Steam,
        SkyFloor,
    }
}
