using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Keystone;

namespace NaturalWeather
{
/// <summary>
/// A sounding, drawn as a skew-T against height: the cloud layers over this spot,
/// a parcel lifted from the ground and the energy storms can draw on, the freezing
/// level, the icing band, wind barbs by height and the jet, with a forecaster's
/// reading of it in words. It is worked out off the main thread every ten seconds.
/// </summary>
internal static class Sounding
{
	private const int Width = 560, Height = 470;

	private const int Left = 40, Right = 70, Bottom = 22, TopMargin = 8;

	/// <summary>The skew: degrees Celsius moved to the right per kilometre of height.</summary>
	private const float Skew = 4.5f;

	/// <summary>
	/// −100 makes the first Tick start work at once. Shut resets it so a reopened view recomputes
	/// immediately.
	/// </summary>
	private static float madeAt = -100f;

	private static Made shown;
	private static Task<Made> work;
	private static Texture2D texture;

	public static void Shut()
	{
		// A HideAndDontSave texture is not freed with the scene, so it is destroyed here.
		if (texture != null) { UnityEngine.Object.Destroy(texture); texture = null; }
		shown = null; work = null; madeAt = -100f;
	}

	public static void Tick(World w, double lat, double lon, double alt, double ut)
	{
		if (work != null && work.IsCompleted)
		{
			if (!work.IsFaulted)
			{
				var m = work.Result;
				if (texture == null)
				{
					texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
					{
						wrapMode = TextureWrapMode.Clamp,
						hideFlags = HideFlags.HideAndDontSave,
					};
				}
				// Texture calls stay here on the main thread. Make only fills a pixel array.
				texture.SetPixels32(m.Pixels);
				texture.Apply(false);
				// After Apply the pixels live in the texture, and the array is handed back and
				// dropped from the result.
				Canvas.Free(m.Pixels); m.Pixels = null;
				shown = m;
			}
			else Weather.Log("the sounding failed: " + work.Exception?.GetBaseException());
			// Cleared on failure as well, so a fault does not stop later attempts.
			work = null;
		}

		if (work == null && Time.realtimeSinceStartup - madeAt > 10f)
		{
			// The stamp is taken at launch, so ten seconds count from start to start. No new work
			// begins while one is running.
			madeAt = Time.realtimeSinceStartup;
			work = Task.Run(() => Make(w, lat, lon, ut));
		}
	}

	/// <summary>The moist lapse rate, K per km, by temperature: near the dry rate in cold air,
	/// falling to three and a half in warm air, which holds more steam.</summary>
	private static readonly float[] LapseT = {-40f, -30f, -20f, -10f, 0f, 10f, 20f, 30f};
	private static readonly float[] Lapse = {9.6f, 9.2f, 8.6f, 7.7f, 6.5f, 5.3f, 4.3f, 3.5f};

	private static float MoistLapse(float c)
	{
		// Outside the table the end rates hold. Example: 5 °C lies halfway from 6.5 to 5.3, which
		// gives 5.9 K/km.
		if (c <= LapseT[0]) { return Lapse[0]; }
		for (int i = 1; i < LapseT.Length; i++)
		{
			if (c <= LapseT[i]) { return Mathf.Lerp(Lapse[i - 1], Lapse[i], (c - LapseT[i - 1]) / (LapseT[i] - LapseT[i - 1])); }
		}
		return Lapse[Lapse.Length - 1];
	}

	private sealed class Level
	{
		public float Z, T, Td, Parcel, Sigma, WindE, WindN;
		public bool Cloud, Ice;
	}

	private sealed class Made
	{
		public World W;
		public double Lat, Lon, Ut;
		public float Ground, Top, Lcl, Freeze;
		public float Cape, Cin, Lfc, El;
		public float JetH, JetSpeed, JetFrom;
		public WeatherHere H;
		public Base B;
		public readonly List<Level> Levels = new List<Level>();
		public readonly List<WeatherMap.Label> Labels = new List<WeatherMap.Label>();
		public UnityEngine.Color32[] Pixels;
		public string Said = "";
	}

	private static Made Make(World w, double lat, double lon, double ut)
	{
		var m = new Made { W = w, Lat = lat, Lon = lon, Ut = ut };
		var b = Model.Sample(w, lat, lon, ut);
		var near = new List<WeatherCell>();
		Model.Cells(w, lat, lon, 30000.0, ut, near);
		var h = Model.Build(w, lat, lon, ut, ref b, near);
		var col = Model.ColumnAt(w, lat, lon, ut);
		m.H = h; m.B = b;

		float ground = Mathf.Max(0f, b.Ground);
		m.Ground = ground;
		m.Top = Mathf.Max(ground + 8000f, w.Climate.Tops + 3000f);

		float t0 = h.Temperature - 273.15f;
		float td0 = Synoptic.DewPoint(b, h) - 273.15f;
		float climateGround = w.Temperature(lat, ground) - 273.15f;

		// The cloud base of a parcel lifted dry-adiabatic: the spread between its
		// temperature and its dew point closes at about 8 K a kilometre, so it is
		// saturated that far above the ground.
		m.Lcl = ground + Mathf.Max(0f, (t0 - td0) / 8f) * 1000f;

		// Scanned up in one pass: a parcel lifted dry-adiabatic to its cloud base
		// and moist-adiabatic above it, set against the air's own temperature.
		float tp = t0;
		bool moist = false, cape = false;
		m.Freeze = -1f; m.Lfc = -1f; m.El = -1f;
		const float STEP = 100f;
		// Levels are 100 m apart from the ground up, so level i sits near ground + 100·i. The
		// barbs and the shear index rely on this. The +1 keeps Top itself despite float drift. Top
		// is at least 8 km up, so there are always 81 or more levels.
		for (float z = ground; z <= m.Top + 1f; z += STEP)
		{
			float above = z - ground;

			// The air's temperature: the climate's at this height, with the
			// surface's excess over it fading away within the first kilometres.
			bool inCloud = Among(h.Low, z) || Among(h.Middle, z) || Among(h.High, z);
			// The surface excess decays with an e-folding depth of 1200 m. Example: 5 K at the
			// ground leaves 5·e⁻¹ ≈ 1.8 K at 1200 m.
			float env = w.Temperature(lat, z) - 273.15f + (t0 - climateGround) * Mathf.Exp(-above / 1200f);
			if (b.Nose > 0.01f)
			{
				// The boundary layer's lid: a warm bump centred 1800 m up.
				env += 4f * b.Nose * Mathf.Exp(-((above - 1800f) / 600f) * ((above - 1800f) / 600f));
			}

			// The dew point: falling at 1.8 K/km below the cloud base, the air's own
			// temperature inside cloud, and well drier than the air above the base
			// wherever there is none.
			float dew = z <= m.Lcl ? td0 - 1.8f * above / 1000f : inCloud ? env : env - 12f - 4f * Mathf.Clamp01((z - m.Lcl) / 4000f);
			if (inCloud) { dew = env; }

			// The dew point is never above the temperature.
			dew = Mathf.Min(dew, env);

			if (z > ground)
			{
				// Once the parcel turns moist it stays on the moist rate. The first level keeps
				// t0, since nothing has been lifted yet.
				if (!moist && z < m.Lcl) { tp -= 9.8f * STEP / 1000f; }
				else
				{
					moist = true;
					tp -= MoistLapse(tp) * STEP / 1000f;
				}
			}
			// Buoyancy g·(Tp−Te)/Te with Te in kelvin; times the 100 m step it gives J/kg for that
			// layer. Example: a parcel 2 K warmer at 27 °C gives 9.81·2/300.15·100 ≈ 6.5 J/kg.
			float buoy = 9.81f * (tp - env) / (env + 273.15f);
			// Above the cloud base, only negative buoyancy before the first positive level counts
			// as CIN. The first positive level is the LFC, CAPE sums every positive level and EL
			// ends as the highest one. Negative layers above the LFC subtract nothing.
			if (z > m.Lcl - 1f)
			{
				if (buoy > 0f)
				{
					if (!cape) { cape = true; if (m.Lfc < 0f) { m.Lfc = z; } }
					m.Cape += buoy * STEP;
					m.El = z;
				}
				else if (!cape) { m.Cin += buoy * STEP; }
			}
			else if (buoy < 0f) { m.Cin += buoy * STEP; }
			if (m.Freeze < 0f && env <= 0f) { m.Freeze = z; }

			var wind = Model.Mean(col, z, above);
			float sigma = Model.Sigmas(col, z, Mathf.Max(1f, above), out _, out _, out _);

			m.Levels.Add(new Level
			{
				Z = z, T = env, Td = dew, Parcel = tp,
				Sigma = sigma, WindE = wind.x, WindN = wind.y,
				Cloud = inCloud,
				Ice = inCloud && env <= 0f && env >= -20f,
			});
		}

		m.JetH = col.JetH;
		m.JetSpeed = Mathf.Sqrt(col.JE * col.JE + col.JN * col.JN);
		// This is the direction the jet blows from, clockwise from north. Example: a jet blowing
		// due east (JE>0, JN=0) gives atan2(−JE, 0) = −90°, wrapped to 270°, from the west.
		m.JetFrom = Mathf.Repeat(Mathf.Atan2(-col.JE, -col.JN) * Mathf.Rad2Deg, 360f);

		Draw(m);
		return m;
	}

	private static bool Among(CloudLayer l, float z)
	{
		return l.Kind != CloudKind.None && l.Cover > 0.15f && z >= l.Base && z <= l.Top;
	}

	// === drawing =========================================================

	private static void Draw(Made m)
	{
		var c = new Canvas(Width, Height);
		c.Fill(new Color(0.07f, 0.08f, 0.1f, 1f));

		// The skew-T plot, its temperature range set by the air itself: a
		// height scale in place of pressure, labelled to match.
		const float plotW = Width - Left - Right, plotH = Height - TopMargin - Bottom;
		// The axis is always 60 °C wide, starting 40 below the ground temperature floored to tens.
		// Example: 17 °C gives floor(−2.3)·10 = −30, so the axis runs −30 to 30.
		float tLeft = Mathf.Floor((m.Levels[0].T - 40f) / 10f) * 10f;
		float tRight = tLeft + 60f;

		float PY(float z) { return TopMargin + plotH * (1f - (z - m.Ground) / (m.Top - m.Ground)); }
		// Each kilometre above the ground shifts a temperature 4.5 °C to the right, so at 8 km up
		// the shift is 36 °C.
		float PX(float t, float z) { return Left + plotW * (t + Skew * (z - m.Ground) / 1000f - tLeft) / (tRight - tLeft); }

		// cloud, as layers of the sky there above (no pressure: a height scale)
		foreach (var l in new[] { m.H.Low, m.H.Middle, m.H.High })
		{
			if (l.Kind == CloudKind.None || l.Cover < 0.1f) { continue; }
			float y0 = PY(Mathf.Min(l.Top, m.Top)), y1 = PY(Mathf.Max(l.Base, m.Ground));
			for (int py = Mathf.Max(0, Mathf.FloorToInt(y0)); py < Mathf.Min(c.H, Mathf.CeilToInt(y1)); py++)
			{
				for (int x = Left; x < Width - Right; x++)
				{
					c.Put(x, py, new Color(0.6f, 0.62f, 0.68f), 0.08f + 0.18f * l.Cover);
				}
			}
			m.Labels.Add(new WeatherMap.Label { X = Left + 4, Y = 0.5f * (y0 + y1), Text = Synoptic.Named(l.Kind) + " " + Mathf.RoundToInt(l.Cover * 8) + "/8", Colour = new Color(0.8f, 0.82f, 0.88f) });
		}

		// isotherms, slanted with the skew, every ten from far off the left
		for (float t = tLeft - 80f; t <= tRight; t += 10f)
		{
			var q = new List<Vector2> { new Vector2(PX(t, m.Ground), PY(m.Ground)), new Vector2(PX(t, m.Top), PY(m.Top)) };
			c.Lines(q, new Color(0.5f, 0.7f, 1f, Mathf.Abs(t) < 0.01f ? 0.55f : 0.14f), Mathf.Abs(t) < 0.01f ? 1.4f : 1f);
			float bx = PX(t, m.Ground);
			if (bx >= Left && bx <= Width - Right) { m.Labels.Add(new WeatherMap.Label { X = bx - 8, Y = Height - 10, Text = t.ToString("F0") + "°", Colour = new Color(0.6f, 0.75f, 1f) }); }
		}

		// height rules, kilometres up the side
		for (float z = Mathf.Ceil(m.Ground / 1000f) * 1000f; z <= m.Top; z += 1000f)
		{
			c.Line(Left, PY(z), Width - Right, PY(z), new Color(1, 1, 1, 0.07f), 1f);
			m.Labels.Add(new WeatherMap.Label { X = 4, Y = PY(z), Text = (z / 1000f).ToString("F0") + " km", Colour = new Color(0.8f, 0.8f, 0.8f) });
		}

		// dry adiabats, the orange diagonals the human eye follows
		for (float t = tLeft - 40f; t <= tRight + 80f; t += 10f)
		{
			var q = new List<Vector2>();
			for (float z = m.Ground; z <= m.Top; z += 500f) { q.Add(new Vector2(PX(t - 9.8f * (z - m.Ground) / 1000f, z), PY(z))); }
			c.Lines(q, new Color(0.9f, 0.6f, 0.3f, 0.09f), 1f);
		}

		// CAPE, shaded: from the lifted condensation level up, the span between
		// the parcel and the air wherever the parcel is the warmer.
		for (int i = 0; i + 1 < m.Levels.Count; i++)
		{
			var l = m.Levels[i];
			if (l.Parcel <= l.T || l.Z < m.Lcl - 1f) { continue; }
			float y0 = PY(l.Z), x1 = PX(l.T, l.Z), x2 = PX(l.Parcel, l.Z);
			// PY of the next, higher level is smaller, so rows run from it down to this level,
			// filling one 100 m strip.
			for (int py = Mathf.FloorToInt(PY(m.Levels[i + 1].Z)); py <= Mathf.CeilToInt(y0); py++)
			{
				for (int px = Mathf.FloorToInt(x1); px <= Mathf.CeilToInt(x2); px++)
				{
					c.Put(px, py, new Color(1f, 0.55f, 0.2f), 0.28f);
				}
			}
		}

		// the freezing level, across it
		if (m.Freeze > 0f)
		{
			c.Lines(new List<Vector2> { new Vector2(Left, PY(m.Freeze)), new Vector2(Width - Right, PY(m.Freeze)) }, new Color(0.5f, 0.8f, 1f, 0.8f), 1.2f, 6, 4);
			m.Labels.Add(new WeatherMap.Label { X = Width - Right - 92, Y = PY(m.Freeze) - 8, Text = "freezing " + (m.Freeze / 1000f).ToString("F1") + " km", Colour = new Color(0.6f, 0.85f, 1f) });
		}

		// the profiles, and the lifted parcel dashed in white
		var red = new List<Vector2>();
		var green = new List<Vector2>();
		var parcel = new List<Vector2>();
		foreach (var l in m.Levels)
		{
			red.Add(new Vector2(PX(l.T, l.Z), PY(l.Z)));
			green.Add(new Vector2(PX(l.Td, l.Z), PY(l.Z)));
			parcel.Add(new Vector2(PX(l.Parcel, l.Z), PY(l.Z)));
		}
		c.Lines(parcel, new Color(1f, 1f, 1f, 0.75f), 1.3f, 5, 4);
		c.Lines(green, new Color(0.35f, 0.85f, 0.4f, 1f), 2f);
		c.Lines(red, new Color(1f, 0.35f, 0.3f, 1f), 2.4f);

		// the lifted condensation level, the cloud's flat base here where dry lifting meets the air
		if (m.Lcl < m.Top)
		{
			float y = PY(m.Lcl), tx = PX(m.Levels[0].T - 9.8f * (m.Lcl - m.Ground) / 1000f, m.Lcl);
			c.Line(tx - 8, y, tx + 8, y, Color.white, 1.4f);
			m.Labels.Add(new WeatherMap.Label { X = tx + 10, Y = y, Text = "cloud base (LCL) " + ((m.Lcl - m.Ground) / 1000f).ToString("F1") + " km", Colour = Color.white });
		}

		// the icing band (0 to -20), small marks by the wind barbs
		float bx0 = Width - Right + 34;
		foreach (var l in m.Levels)
		{
			if (l.Ice) { c.Line(Width - Right + 6, PY(l.Z), Width - Right + 12, PY(l.Z), new Color(0.6f, 0.85f, 1f, 0.9f), 2f); }
		}

		// the wind barbs by height, every kilometre, read off the level's own profile point
		for (float z = Mathf.Ceil(m.Ground / 500f) * 500f + 500f; z <= m.Top; z += 1000f)
		{
			// Picks the level by its 100 m index rather than by searching heights.
			var lv = m.Levels[Mathf.Clamp(Mathf.RoundToInt((z - m.Ground) / 100f), 0, m.Levels.Count - 1)];
			Barb(c, bx0, PY(z), lv.WindE, lv.WindN, m.Lat >= 0);
		}

		// the jet, where it is
		if (m.JetH > m.Ground && m.JetH < m.Top)
		{
			m.Labels.Add(new WeatherMap.Label { X = Width - Right - 70, Y = PY(m.JetH), Text = "jet " + Mathf.RoundToInt(m.JetSpeed) + " m/s", Colour = new Color(1f, 0.9f, 0.5f) });
		}

		m.Pixels = c.Rows(); c.Free();
		m.Said = Words(m);
	}

	/// <summary>A wind barb in knots: a short stroke five, a long one ten, a flag (a
	/// triangle, filled) fifty, the strokes on the other side in the southern hemisphere.</summary>
	internal static void Barb(Canvas c, float x, float y, float east, float north, bool northern)
	{
		float speed = Mathf.Sqrt(east * east + north * north) * 1.94384f;
		var grey = new Color(0.95f, 0.95f, 0.95f, 0.9f);
		// Below 2.5 knots the wind is drawn as a calm ring.
		if (speed < 2.5f) { c.Ring(x, y, 3.2f, grey, 1.1f); return; }

		// the direction the wind is from: it points INTO the wind from the station
		var from = new Vector2(east, -north).normalized;
		var tip = new Vector2(x, y) + (-from) * 15f;
		c.Line(x, y, tip.x, tip.y, grey, 1.2f);
		c.Disc(x, y, 1.4f, grey);

		// along the staff towards the tip, the barbs on the right in the northern hemisphere
		var along = -from;
		var side = new Vector2(from.y, -from.x);
		if (!northern) { side = -side; }
		// Counts 5-knot units. Example: 65 kn is 13 units, which draws 1 flag, 1 long and 1 short.
		int fives = Mathf.RoundToInt(speed / 5f);
		int flags = fives / 10; fives -= flags * 10;
		int longs = fives / 2; fives -= longs * 2;
		float at = 0f;
		for (int i = 0; i < flags; i++)
		{
			var p0 = tip - along * at;
			var p1 = tip - along * (at + 4f);
			c.Triangle(p0, p1, p0 + side * 7f - along * 1.5f, grey);
			at += 5f;
		}
		for (int i = 0; i < longs; i++)
		{
			var p0 = tip - along * at;
			var p1 = p0 + side * 7f + along * 2.5f;
			c.Line(p0.x, p0.y, p1.x, p1.y, grey, 1.2f);
			at += 2.8f;
		}
		if (fives > 0)
		{
			// A lone short barb is set back one spacing from the tip.
			if (at == 0f) { at = 2.8f; }
			var p0 = tip - along * at;
			var p1 = p0 + side * 3.6f + along * 1.3f;
			c.Line(p0.x, p0.y, p1.x, p1.y, grey, 1.2f);
		}
	}

	/// <summary>What a forecaster would say of it, in the sounding's own numbers.</summary>
	private static string Words(Made m)
	{
		var s = new StringBuilder();
		// Cin is summed as a negative, so it is flipped to read as a positive lid.
		float cape = m.Cape, cin = -m.Cin;
		string how = cape < 50f ? "stable: no storms from it" : cape < 1000f ? "marginally unstable" : cape < 2500f ? "moderately unstable" : cape < 3500f ? "very unstable" : "extremely unstable";
		s.Append("<b>CAPE</b> ").Append(Mathf.RoundToInt(cape)).Append(" J/kg (").Append(how).Append(")");
		if (cape >= 50f)
		{
			s.Append("; <b>CIN</b> ").Append(Mathf.RoundToInt(cin)).Append(" J/kg").Append(cin > 100f ? " (a strong lid: storms need a push)" : cin > 25f ? " (some lid)" : " (little to hold storms back)");
		}
		if (m.Lfc > 0f) { s.Append("; free convection from ").Append(((m.Lfc - m.Ground) / 1000f).ToString("F1")).Append(" km"); }
		// EL is a height above sea level, while the LFC is given above the ground.
		if (m.El > 0f && cape >= 50f) { s.Append(", storm tops near ").Append((m.El / 1000f).ToString("F0")).Append(" km"); }
		s.Append(".");
		s.Append("\n<b>Cloud base</b> of a lifted parcel (LCL) ").Append(((m.Lcl - m.Ground) / 1000f).ToString("F1")).Append(" km above the ground");
		s.Append("; <b>freezing level</b> ").Append(m.Freeze > 0f ? (m.Freeze / 1000f).ToString("F1") + " km" : "at the ground").Append(".");
		float icelo = -1f, icehi = -1f;
		foreach (var l in m.Levels) { if (l.Ice) { if (icelo < 0f) { icelo = l.Z; } icehi = l.Z; } }
		if (icelo >= 0f) { s.Append("\n<color=#a8d8ff><b>Icing</b> in cloud from ").Append((icelo / 1000f).ToString("F1")).Append(" to ").Append((icehi / 1000f).ToString("F1")).Append(" km (between 0 and -20 °C).</color>"); }
		if (m.JetSpeed > 1f)
		{
			s.Append("\n<b>Jet stream</b> at ").Append((m.JetH / 1000f).ToString("F0")).Append(" km, ").Append(Mathf.RoundToInt(m.JetSpeed)).Append(" m/s from ").Append(Mathf.RoundToInt(m.JetFrom).ToString("000")).Append("°.");
		}

		// Shear, ground to 6 km: the thing that makes the storms worth fearing,
		// here the two winds at the ground and 6 km above it.
		var a = m.Levels[0]; var top = m.Levels[Mathf.Clamp(60, 0, m.Levels.Count - 1)];
		float de = top.WindE - a.WindE, dn = top.WindN - a.WindN;
		float shear = Mathf.Sqrt(de * de + dn * dn);
		s.Append("\n<b>Wind shear</b>, the ground to 6 km: ").Append(Mathf.RoundToInt(shear)).Append(" m/s")
			.Append(cape >= 500f ? (shear > 20f ? " (with this CAPE: supercells, the long-lived storms with hail and tornadoes)" : shear > 10f ? " (with this CAPE: organised storms, multicells and lines)" : " (with this CAPE: short-lived single storms)") : "")
			.Append('.');
		return s.ToString();
	}

	private static GUIStyle tag;
	private static GUIStyle Tag
	{
		get
		{
			if (tag == null)
			{
				tag = new GUIStyle(GUI.skin.label) { fontSize = 10, wordWrap = false, padding = new RectOffset(0, 0, 0, 0) };
			}
			return tag;
		}
	}

	public static void Draw(World w, double lat, double lon, double ut, Rect room)
	{
		// Read once so the picture and its labels in this call come from the same result.
		var m = shown;
		GUILayout.Label("<b>The air above here</b>, as a sounding is drawn (a skew-T against height): <color=#ff6a5a>temperature</color>, <color=#66d96e>dew point</color>, a parcel lifted from the ground (white dashes) and the energy storms can draw on where it is the warmer (<color=#ff9a40>CAPE</color>); the cloud, the freezing level, wind barbs by height on the right, <color=#a8d8ff>icing</color> beside them.", Host.Small);
		GUILayout.BeginHorizontal();
		const float plotW = Width, plotH = Height;
		var r = GUILayoutUtility.GetRect(plotW, plotH, GUILayout.Width(plotW), GUILayout.Height(plotH));
		// The texture is drawn only on repaint, while labels are laid out on every event.
		if (Event.current.type == EventType.Repaint)
		{
			if (texture != null && m != null) { GUI.DrawTexture(r, texture, ScaleMode.StretchToFill, false); }
			else { Centre.Fill(r, new Color(0.07f, 0.08f, 0.1f, 1f)); }
		}
		if (m != null)
		{
			foreach (var l in m.Labels)
			{
				Centre.Shadowed(new Rect(r.x + l.X, r.y + l.Y - 6, 200, 14), l.Text, Tag, l.Colour);
			}
		}
		GUILayout.Space(10f);
		// The text column keeps at least 200 wide however narrow the room.
		GUILayout.Label(m != null ? m.Said : "Working out the sounding...", Host.Small, GUILayout.Width(Mathf.Max(200f, room.width - plotW - 20f)));
		GUILayout.EndHorizontal();
	}
}
}
