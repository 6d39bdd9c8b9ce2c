namespace NaturalWeather {
  /// <summary>The sky at a place the camera is asking of, and what is coming toward it.</summary>
  internal struct Base {
    /// <summary>
    /// Base is a struct, so a Base passed or assigned is a copy, and changes to the copy do not
    /// reach the original.
    /// </summary>
    public float M;

    /// <summary>The air at this exact place.</summary>
    public float Inst;
    public float Front;
    public float Land;
    public float SunUp;
    public double Hour;
    public float Dawn;
    public float T0;
    public float Ground;
    public float Freeze;
    public float Nose;
    public float HailBias;
    public float Cyc;
    public float Eye;
    public float Wall;
    public float Band;
    public float Squall;
    public float DriftE;
    public float DriftN;
    public float Dust;
    public float Fog;
    public Keystone.FogKind FogOf;
    public float FogDeep;
    public float Calm;
    public float WindScale;
    public float StormBias;
    public float Windy;
    public float HeldBreeze;
    public bool Overridden;
    public float Heat;
    public float Stab;
    public float Usual;
    public float Aloft;
    public float Low;
  }

  /// <summary>A burst of tumbling clouds.</summary>
  internal struct Burst {
    public double Lat;
    public double Lon;
    public float Radius;
    public float Speed;
    public float Top;
  }

  /// <summary>A twister, as a piece of it.</summary>
  public struct Twister {
    public int Id;
    public double Lat;
    public double Lon;
    public float Core;
    public float Speed;
    public float Base;
    public float Reach;
    public float Spin;
    public bool Water;

    /// <summary>Which way it moves, eastward and northward in metres a second.</summary>
    public float MoveE;

    /// <summary>
    /// The northward half of the motion described on MoveE; together the pair makes one velocity
    /// over the ground.
    /// </summary>
    public float MoveN;
  }
}
