using System.Collections.Generic;
using Keystone;
using UnityEngine;

namespace NaturalWeather
{
    /// <summary>
    /// A column of the air at a point and time: the sample and the weather
    /// there, with the winds, shear and turbulence worked out for it.
    /// </summary>
    ///
    internal sealed class Column
    {
        public World W;
        public double Lat, Lon, Ut;
        public Base B;
        public WeatherHere Here;
        public float UE, UN, Alpha, Hbl, JE, JN, JetH, AE, AN;
        public float ShearE, ShearN, ShearH, Veer, SigGround, SigAloft, SigCloud, SigStorm;
        public float LowBase, LowTop;
        public float RefE, RefN;

        /// <summary>
        /// These lists are readonly and filled in place; to reuse a column, clear them rather than
        /// replace them.
        /// </summary>
        public readonly List<WeatherCell> Cells = new List<WeatherCell>();
        public readonly List<Burst> Bursts = new List<Burst>();
        public readonly List<Twister> Twisters = new List<Twister>();
    }
}
