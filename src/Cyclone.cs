using UnityEngine;

namespace NaturalWeather
{
    // One of several cyclones at once: where it is, how strong, and where it goes.
    public sealed class Cyclone
    {
        public int Id;
        public double Lat, Lon;
        public float Rmw, Speed, Now;
        public float Spin;             // +1 anticlockwise, -1 clockwise
        /// <summary>
        /// East and north parts of one motion, on the same axes as the Squall's.
        /// </summary>
        public float MoveE, MoveN;     // the direction it walks in, and its speed
    }

    // A squall line, at a place and a heading, separate from any cyclone near it, and moving.
    public sealed class Squall
    {
        public int Id;
        public double Lat, Lon;
        /// <summary>
        /// AlongE and AlongN give the line's axis on the same east and north axes as MoveE and
        /// MoveN.
        /// </summary>
        public float AlongE, AlongN;   // the axis: eastward and northward
        public float MoveE, MoveN;     // how it moves
        public float Length;
        public float Now, Peak, Base;
    }
}
