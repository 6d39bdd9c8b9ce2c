using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace NaturalWeather
{
	/// <summary>
	/// How much sunlight gets through a planet's air, by height and by the sun's angle.
	/// The table is built on a worker thread. It uses the Scatterer config's Rayleigh and
	/// haze exponentials where the body has a usable one. Otherwise it uses the game's
	/// own density profile, normalised to sea level.
	/// </summary>
	internal sealed class CloudAir
	{
		public const int Across = 128;                  // x is the cosine of the sun's zenith angle, -1 to 1
		public const int Up = 48;                         // y is 0 at the ground, 1 at the top

		/// <summary>
		/// Entries are never removed, so each body's table is built once and reused.
		/// </summary>
		static readonly Dictionary<string, CloudAir> known = new Dictionary<string, CloudAir>();

		public Texture2D Lut;
		public float Top;
		public float ScaleHeight;
		public Vector3 Rayleigh;
		public float Haze;
		public float RayleighHeight, HazeHeight;
		public bool Scatterers;
		public Color Sky, SkyOwn;

		public bool Ready
		{
			get { return Lut != null; }
		}

		/// <summary>
		/// The first call for a body starts the worker and returns an entry that is not yet Ready.
		/// A later call, once the worker is done, moves the table into the texture, so callers keep
		/// calling until Ready.
		/// </summary>
		public static CloudAir Of(CelestialBody body)
		{
			CloudAir a;
			if (known.TryGetValue(body.bodyName, out a)) { a.Finish(); return a; }
			a = new CloudAir();
			known[body.bodyName] = a;
			a.Begin(body);
			return a;
		}

		void Begin(CelestialBody body)
		{
			double R = body.Radius;
			// At least 1000 m, so an airless body still has a nonzero height to divide by.
			Top = (float)Math.Max(1000, body.atmosphereDepth);
			// 513 samples span the ground to Top in 512 equal steps.
			double[] dense = new double[513];
			double sea = 0;
			for (int i = 0; i <= 512; i++)
			{
				double h = Top * i / 512.0, d = 0;
				try { d = body.GetDensity(body.GetPressure(h), body.GetTemperature(h)); } catch (Exception) { }
				if (double.IsNaN(d) || d < 0) d = 0;
				// The ground sample is the divisor that brings the profile to 1 at sea level.
				if (i == 0) sea = d;
				dense[i] = d;
			}
			if (sea <= 0)
			{
				// with no density reported, an exponential air of 5.6 km scale height
				for (int i = 0; i <= 512; i++) dense[i] = Math.Exp(-Top * i / 512.0 / 5600.0);
				sea = 1;
			}
			// The summed normalised profile is an equivalent scale height. An exponential of 5.6
			// km under a Top well above it gives about 5600 m.
			double weighted = 0;
			for (int i = 0; i <= 512; i++)
			{
				dense[i] /= sea;
				weighted += dense[i] * Top / 512.0;
			}
			ScaleHeight = (float)Math.Max(200, weighted);

			Color map = new Color(0.65f, 0.57f, 0.475f);
			try
			{
				// The game's wavelengths are used only when every channel is above 0.1, which
				// keeps the 1/λ⁴ terms below bounded.
				if (body.afg != null && body.afg.waveLength.r > 0.1f && body.afg.waveLength.g > 0.1f && body.afg.waveLength.b > 0.1f) map = body.afg.waveLength;
			}
			catch (Exception) { }
			// sea-level density against 1.225 kg/m³, scaling a 1/λ⁴ Rayleigh coefficient
			double thick = Math.Max(0.02, Math.Min(10, sea / 1.225));
			// At λ = 0.44 this gives 3.31e-5 times thick. The default red of 0.65 gives about
			// 6.95e-6.
			Func<double, double> per = l => 3.31e-5 * Math.Pow(0.44 / l, 4) * thick;
			Rayleigh = new Vector3((float)per(map.r), (float)per(map.g), (float)per(map.b));
			Haze = (float)(2.2e-6 * thick);
			// These heights reach the table only with a Scatterer config. Otherwise the table gets
			// zero and uses the sampled profile.
			RayleighHeight = HazeHeight = ScaleHeight;
			Vector3 ray; float rayH, haze, hazeH;
			if (FromScatterer(body.bodyName, out ray, out rayH, out haze, out hazeH))
			{
				Rayleigh = ray; RayleighHeight = rayH; Haze = haze; HazeHeight = hazeH; Scatterers = true;
			}
			// the colour of the sky here: 1/λ⁴ scaled to its brightest channel, and a
			// quarter of the way toward white
			Vector3 color = new Vector3(1 / Mathf.Pow(map.r, 4), 1 / Mathf.Pow(map.g, 4), 1 / Mathf.Pow(map.b, 4));
			// With the default wavelengths, SkyOwn is about (0.29, 0.48, 1) and Sky about (0.47,
			// 0.61, 1).
			float hi = Mathf.Max(color.x, Mathf.Max(color.y, color.z));
			SkyOwn = new Color(color.x / hi, color.y / hi, color.z / hi);
			Sky = Color.Lerp(SkyOwn, Color.white, 0.25f);

			// The worker gets locals and reads nothing from this object. Zero heights tell Table
			// to use the density profile.
			Vector3 ray2 = Rayleigh; float haze2 = Haze, top = Top;
			float rayH2 = Scatterers ? RayleighHeight : 0, hazeH2 = Scatterers ? HazeHeight : 0;
			// made is read only in Finish, after the task reports completion.
			working = Task.Run(() => made = Table(R, top, dense, ray2, haze2, rayH2, hazeH2));
		}

		/// <summary>Reads this body's Rayleigh and haze coefficients and scale heights from a
		/// Scatterer config. Returns false where there is no config, or where the config
		/// cannot be used.</summary>
		static bool FromScatterer(string name, out Vector3 ray, out float rayH, out float haze, out float hazeH)
		{
			ray = Vector3.zero; rayH = haze = hazeH = 0;
			try
			{
				foreach (ConfigNode cfg in GameDatabase.Instance.GetConfigNodes("Scatterer_atmosphere"))
					foreach (ConfigNode n in cfg.GetNodes("Atmo"))
					{
						// The first Atmo node with this name decides. If it lacks a value, later
						// nodes are not tried.
						if (n.GetValue("name") != name) continue;
						string sr = n.GetValue("m_betaR"), hr = n.GetValue("HR"), bm = n.GetValue("BETA_MSca"), hm = n.GetValue("HM");
						if (sr == null || hr == null || bm == null || hm == null) return false;
						Vector3 r = ConfigNode.ParseVector3(sr), m = ConfigNode.ParseVector3(bm);
						// A value that does not parse throws, and the catch below turns that into
						// false.
						float H = float.Parse(hr, CultureInfo.InvariantCulture), M = float.Parse(hm, CultureInfo.InvariantCulture);
						// without positive scale heights or any blue scattering, the density
						// profile is used instead
						if (!(H > 0) || !(M > 0) || !(r.z > 0)) return false;
						// Coefficients are scaled by 0.001 and heights by 1000 to match the metres
						// of Top and the path lengths. The haze is the mean of the three channels.
						ray = r * 0.001f; rayH = H * 1000; haze = (m.x + m.y + m.z) / 3 * 0.001f; hazeH = M * 1000;
						return true;
					}
			}
			catch (Exception) { }
			return false;
		}

		/// <summary>The transmittance table, worked out off the main thread. From each height
		/// it takes 40 steps toward the sun, through either the config's exponentials or the
		/// sampled density profile.</summary>
		static Color[] Table(double R, double top, double[] dense, Vector3 ray, float haze, float rayH, float hazeH)
		{
			Color[] made = new Color[Across * Up];
			double r = R + top;
			int last = dense.Length - 1;
			for (int v = 0; v < Up; v++)
			{
				// Row 0 is the ground and row Up - 1 is Top, as Through reads it.
				double a = top * v / (Up - 1);
				double rr = R + a;
				for (int u = 0; u < Across; u++)
				{
					// Column 0 is a sun straight below, and the last column is one straight
					// overhead.
					double mu = u / (Across - 1.0) * 2.0 - 1.0;
					// a sun behind the planet gives no light
					double fromEdge = rr * rr * (mu * mu - 1.0) + R * R;
					// fromEdge is the discriminant of the ray against the ground sphere. At the
					// ground every mu below zero gives black, while mu of zero stays lit.
					if (mu < 0 && fromEdge >= 0) { made[u + v * Across] = new Color(0, 0, 0, 1); continue; }
					// the path to the top of the atmosphere, in 40 steps
					double stepLength = (-rr * mu + Math.Sqrt(Math.Max(0, rr * rr * (mu * mu - 1.0) + r * r))) / 40.0;
					double dR = 0, dM = 0;
					for (int i = 0; i < 40; i++)
					{
						// Each step samples its midpoint, and d is that point's distance from the
						// centre.
						double s = (i + 0.5) * stepLength;
						double d = Math.Sqrt(rr * rr + s * s + 2 * rr * mu * s);
						if (rayH > 0)
						{
							// the config's exponentials, up to the top of the atmosphere
							if (d - R >= top) continue;
							dR += Math.Exp(-Math.Max(0, d - R) / rayH) * stepLength;
							dM += Math.Exp(-Math.Max(0, d - R) / hazeH) * stepLength;
						}
						else
						{
							// This is an index on the 512-step profile, read with linear
							// interpolation between neighbours.
							double f = (d - R) / top * last;
							if (f >= last) continue;
							if (f < 0) f = 0;
							int lo = (int)f; double step = f - lo;
							dR += (dense[lo] * (1 - step) + dense[Math.Min(last, lo + 1)] * step) * stepLength;
						}
					}
					// without a config the haze follows the same density profile
					if (rayH <= 0) dM = dR;
					// Each channel is exp(-optical depth), and alpha is always 1.
					made[u + v * Across] = new Color(
						(float)Math.Exp(-(dR * ray.x + dM * haze)),
						(float)Math.Exp(-(dR * ray.y + dM * haze)),
						(float)Math.Exp(-(dR * ray.z + dM * haze)), 1);
				}
			}
			return made;
		}

		Color[] made;
		Task working;

		void Finish()
		{
			// This runs on the caller's thread, where Unity requires texture work. It returns
			// early once the texture exists or while the worker is still busy.
			if (Lut != null || working == null || !working.IsCompleted || made == null) return;
			// A linear half-float texture stores the values as computed, without sRGB conversion.
			Lut = new Texture2D(Across, Up, TextureFormat.RGBAHalf, false, true);
			Lut.wrapMode = TextureWrapMode.Clamp;
			Lut.filterMode = FilterMode.Bilinear;
			Lut.name = "Weather: sunlight through the air";
			Lut.SetPixels(made);
			// The second false keeps the pixels readable, which GetPixelBilinear in Through needs.
			Lut.Apply(false, false);
			made = null;
		}

		/// <summary>The transmittance at a height, for a sun at this cosine of its zenith
		/// angle. It is white until the table is ready.</summary>
		public Color Through(float height, float sunUp)
		{
			if (Lut == null) return Color.white;
			// Maps the cosine from -1..1 onto 0..1, matching the columns built in Table. Heights
			// above Top read the top row.
			float u = Mathf.Clamp01(sunUp * 0.5f + 0.5f);
			float v = Mathf.Clamp01(height / Mathf.Max(Top, 1));
			return Lut.GetPixelBilinear(u, v);
		}
	}

	/// <summary>
	/// Hides EVE's clouds over the body these clouds are drawn for. It also hides the
	/// raymarched cloud layers and the wet ground of the volumetric cloud mod there.
	/// Everything hidden is put back when the body changes or the clouds are released.
	/// </summary>
	internal static class CloudsEve
	{
		static readonly List<Renderer> hidden = new List<Renderer>();
		static readonly HashSet<int> seen = new HashSet<int>();
		/// <summary>
		/// The body whose clouds are hidden, empty when nothing is.
		/// </summary>
		static string hiddenFor = "";
		/// <summary>
		/// Far in the past, so the first Hide walks the renderers at once.
		/// </summary>
		static float lookedAt = -100;
		static float lookEvery = 4;
		static int lookedBand = int.MinValue;
		static readonly List<GameObject> puffs = new List<GameObject>();
		static Transform seenUnder;

		public static int Count { get { return hidden.Count + puffs.Count + his.Count; } }

		/// <summary>The state of the other clouds, for the settings page. It is empty where
		/// the volumetric cloud mod is not installed.</summary>
		public static string Report
		{
			get
			{
				if (his.Count > 0)
					return "Stratowen's clouds hidden on " + hiddenFor + " while these are drawn (" + his.Count + (his.Count == 1 ? " layer" : " layers") + (hisWet.Count > 0 ? ", and his wet ground" : "") + ").";
				if (!HisFound()) return "";
				return "Stratowen's clouds drawn" + (CloudsPage.Wanted ? "" : ", in place of these") + (HisSky.On ? "; the rain, the storms, the ice and the light near the camera go by them." : ".");
			}
		}

		/// <summary>An EVE cloud material: the cloud layer, the volume particles or the
		/// cloud shadow.</summary>
		static bool IsEveCloud(Material m)
		{
			if (m == null || m.shader == null) return false;
			string s = m.shader.name;
			if (s.IndexOf("EVE", StringComparison.Ordinal) < 0) return false;
			return s.EndsWith("/Cloud", StringComparison.Ordinal) || s.IndexOf("CloudVolumeParticle", StringComparison.Ordinal) >= 0 || s.IndexOf("CloudShadow", StringComparison.Ordinal) >= 0;
		}

		/// <summary>Whether the transform, or one of its five parents, is named for the
		/// body.</summary>
		static bool Under(Transform t, string body)
		{
			// A match is the exact name, a name containing the body name plus "-clouds", or one
			// starting with the body name and a space.
			for (int up = 0; up < 6 && t != null; up++, t = t.parent)
				if (t.name == body || t.name.IndexOf(body + "-clouds", StringComparison.Ordinal) >= 0 || t.name.StartsWith(body + " ", StringComparison.Ordinal)) return true;
			return false;
		}

		public static void Hide(CelestialBody body)
		{
			string name = body != null ? body.bodyName : "";
			// Moving to another body, or to none, first puts back everything hidden for the last
			// one.
			if (name != hiddenFor) Show();
			if (body == null) return;
			// These run on every call. Only the renderer walk below is throttled.
			HidePuffs(body);
			HideHisWet();
			Quiet();
			// the renderers are walked again when the camera's altitude band changes;
			// otherwise this runs on a timer that doubles while nothing new is found
			Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
			double above = cam != null ? ((Vector3d)cam.transform.position - body.position).magnitude - body.Radius : 500;
			// There is one band per doubling of altitude: under 1 km is -1, 1–2 km is 0, and 100
			// km is 6.
			int band = (int)Math.Floor(Math.Log(Math.Max(above, 500) / 1000.0, 2));
			if (Time.realtimeSinceStartup - lookedAt < lookEvery && band == lookedBand) return;
			lookedAt = Time.realtimeSinceStartup;
			lookedBand = band;
			hiddenFor = name;
			// Destroyed renderers are dropped first, so had counts only live ones.
			hidden.RemoveAll(r => r == null);
			int had = hidden.Count;
			foreach (Renderer r in Object.FindObjectsOfType<Renderer>())
			{
				// Renderers already switched off are skipped. Ones hidden earlier are not added
				// twice, and ones switched off by anything else are never turned on by Show.
				if (r == null || r.forceRenderingOff) continue;
				Material m = r.sharedMaterial;
				if (IsEveCloud(m) && Under(r.transform, name))
				{
					r.forceRenderingOff = true;
					hidden.Add(r);
					// cloud shadows keep their factor, so that it can be put back
					if (m.shader.name.IndexOf("CloudShadow", StringComparison.Ordinal) >= 0 && !shadowsKept.ContainsKey(m))
						shadowsKept[m] = m.GetFloat(idShadowFactor);
				}
			}
			int hadHis = his.Count;
			// The walk may have hidden new layers and shadows, so the wet ground and shadow
			// factors are handled again.
			HideHis(body);
			HideHisWet();
			Quiet();
			// The timer drops back to 4 s when anything new was hidden. Otherwise it goes 8, 16,
			// 32, 64, then stays at 120.
			lookEvery = hidden.Count > had || his.Count > hadHis ? 4f : Mathf.Min(lookEvery * 2, 120);
		}

		/// <summary>Keeps the shadow factor of the hidden cloud shadows at zero.</summary>
		static void Quiet()
		{
			// This is set on every Hide, so a factor changed elsewhere goes back to zero.
			foreach (KeyValuePair<Material, float> kv in shadowsKept)
				if (kv.Key != null) kv.Key.SetFloat(idShadowFactor, 0f);
		}

		static void HidePuffs(CelestialBody body)
		{
			Transform under = body.transform;
			// The seen ids belong to one body transform and are cleared when it changes.
			if (under != seenUnder) { seen.Clear(); seenUnder = under; }
			for (int i = 0; i < under.childCount; i++)
			{
				Transform t = under.GetChild(i);
				// Each child is checked once. A volume switched back on later by anything else
				// stays on until Show clears seen.
				if (!seen.Add(t.GetInstanceID()) || t.name != "CloudsVolume" || !t.gameObject.activeSelf) continue;
				t.gameObject.SetActive(false);
				puffs.RemoveAll(g => g == null);
				puffs.Add(t.gameObject);
			}
		}

		internal static System.Type HisVolumeType
		{
			get { return HisFound() ? hisVolumes : null; }
		}

		internal static bool HidingHis { get { return his.Count > 0; } }

		/// <summary>How many times hidden cloud layers have been put back.</summary>
		internal static int HisShown { get; private set; }

		internal static void HisVolumes(CelestialBody body, List<object> into)
		{
			into.Clear();
			// Left empty while the layers are hidden here, since they are switched off.
			if (his.Count > 0 || body == null || !HisFound()) return;
			foreach (Object o in Object.FindObjectsOfType(hisPqs))
			{
				MonoBehaviour core = o as MonoBehaviour;
				if (core == null) continue;
				try
				{
					object v = hisVolume.GetValue(core);
					// The body is compared by reference.
					if (v == null || hisBody.GetValue(core) != (object)body || !(bool)hisOn.GetValue(core, null)) continue;
					into.Add(v);
				}
				catch (Exception) { }
			}
		}

		static System.Type hisPqs;
		static FieldInfo hisVolume, hisBody;
		static PropertyInfo hisOn;
		static MethodInfo hisAfresh;
		static System.Type hisVolumes;
		static bool hisLooked;
		static bool HisFound()
		{
			// The search runs once, and a failed search is not repeated.
			if (hisLooked) return hisPqs != null;
			hisLooked = true;
			foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
			{
				// The volumetric cloud mod is found by its assembly name, Atmosphere.
				if (a == null || a.assembly == null || a.assembly.GetName().Name != "Atmosphere") continue;
				try
				{
					System.Type pqs = a.assembly.GetType("Atmosphere.CloudsPQS", false), vol = a.assembly.GetType("Atmosphere.CloudsRaymarchedVolume", false);
					if (pqs == null || vol == null) continue;
					FieldInfo v = pqs.GetField("layerRaymarchedVolume", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
					FieldInfo b = pqs.GetField("celestialBody", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
					// DeclaredOnly means enabled must be declared on that type itself, not
					// inherited.
					PropertyInfo on = pqs.GetProperty("enabled", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
					if (v == null || b == null || on == null || on.PropertyType != typeof(bool) || !on.CanRead || !on.CanWrite) continue;
					hisPqs = pqs; hisVolume = v; hisBody = b; hisOn = on; hisVolumes = vol;
					System.Type rendererType = a.assembly.GetType("Atmosphere.DeferredRaymarchedVolumetricCloudsRenderer", false);
					// The reinit method is optional; layers are still hidden and shown without it.
					hisAfresh = rendererType != null ? rendererType.GetMethod("ReinitAll", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null) : null;
				}
				catch (Exception) { }
			}
			return hisPqs != null;
		}

		static readonly List<MonoBehaviour> his = new List<MonoBehaviour>();
		static readonly List<KeyValuePair<Camera, CommandBuffer>> hisWet = new List<KeyValuePair<Camera, CommandBuffer>>();
		static readonly Dictionary<Camera, int> wetCounted = new Dictionary<Camera, int>();
		static readonly string[] wetCameras = { "Camera 00", "Camera 01" };
		const string HisWetName = "EVE Wet Effects CommandBuffer";
		static bool wetQuiet;

		// The other mod's wet ground is a command buffer on the two scene cameras. It is
		// taken off them while its clouds are hidden, or while ours are wet.
		static void HideHisWet()
		{
			// Nothing to do unless layers are hidden or our own wet ground is on.
			if (his.Count == 0 && !wetQuiet) return;
			foreach (string name in wetCameras)
			{
				Camera cam = Keystone.Names.CameraNamed(name, false);
				if (cam == null) continue;
				int count;
				// only when the camera's buffer count has changed since the last look
				if (wetCounted.TryGetValue(cam, out count) && count == cam.commandBufferCount) continue;
				foreach (CommandBuffer cb in cam.GetCommandBuffers(CameraEvent.BeforeReflections))
				{
					// Every buffer with this name is taken off and recorded, so each can be added
					// back.
					if (cb == null || cb.name != HisWetName) continue;
					cam.RemoveCommandBuffer(CameraEvent.BeforeReflections, cb);
					hisWet.Add(new KeyValuePair<Camera, CommandBuffer>(cam, cb));
				}
				// The count is taken after removal, so the camera is skipped until another buffer
				// is added.
				wetCounted[cam] = cam.commandBufferCount;
			}
		}

		/// <summary>Hides the other wet ground while ours is on. It puts that ground back
		/// once neither our wet ground nor the hidden layers need it hidden.</summary>
		internal static void QuietHisWet()
		{
			wetQuiet = OursWet;
			if (wetQuiet) { HideHisWet(); return; }
			// While layers are hidden, the other wet ground stays off even if ours is not wet.
			if (his.Count == 0) ShowHisWet();
		}

		static void HideHis(CelestialBody body)
		{
			if (!HisFound()) return;
			his.RemoveAll(p => p == null);
			foreach (Object o in Object.FindObjectsOfType(hisPqs))
			{
				MonoBehaviour core = o as MonoBehaviour;
				// Layers already hidden are skipped, so his holds each one once.
				if (core == null || his.Contains(core)) continue;
				try
				{
					// enabled layers with a volume over this body are switched off
					if (hisVolume.GetValue(core) == null || hisBody.GetValue(core) != (object)body || !(bool)hisOn.GetValue(core, null)) continue;
					hisOn.SetValue(core, false, null);
					his.Add(core);
				}
				catch (Exception) { }
			}
		}

		// Whether our weather and its wet ground are both on.
		static bool OursWet
		{
			get { return Weather.On != null && (bool)Weather.On && Weather.WetGround != null && (bool)Weather.WetGround; }
		}

		static void ShowHisWet()
		{
			foreach (KeyValuePair<Camera, CommandBuffer> kv in hisWet)
			{
				Camera cam = kv.Key;
				// A buffer goes back only to a camera that still has the other mod's wet renderer,
				// and never twice.
				if (cam == null || kv.Value == null || !HisWetOn(cam)) continue;
				bool back = false;
				foreach (CommandBuffer cb in cam.GetCommandBuffers(CameraEvent.BeforeReflections)) if (cb == kv.Value) back = true;
				if (!back) cam.AddCommandBuffer(CameraEvent.BeforeReflections, kv.Value);
			}
			// The records are cleared even for buffers not put back.
			hisWet.Clear();
			// Cleared so the next HideHisWet looks at every camera again.
			wetCounted.Clear();
		}

		static bool HisWetOn(Camera c)
		{
			foreach (MonoBehaviour m in c.GetComponents<MonoBehaviour>())
				if (m != null && m.GetType().Name == "WetSurfacesPerCameraRenderer") return true;
			return false;
		}

		static void ShowHis()
		{
			// Counts only the restores that had layers to bring back.
			if (his.Count > 0) HisShown++;
			// the renderer is reinitialised before the layers come back on
			if (his.Count > 0 && hisAfresh != null) try { hisAfresh.Invoke(null, null); } catch (Exception) { }
			foreach (MonoBehaviour core in his) if (core != null) try { hisOn.SetValue(core, true, null); } catch (Exception) { }
			his.Clear();
			// the wet ground stays hidden while ours is wet
			wetQuiet = wetQuiet && OursWet;
			if (!wetQuiet) ShowHisWet();
		}

		/// <summary>Puts back everything that was hidden.</summary>
		public static void Show()
		{
			foreach (Renderer r in hidden)
				if (r != null) r.forceRenderingOff = false;
			hidden.Clear();
			// Shadow factors go back to the values kept when they were first hidden.
			foreach (KeyValuePair<Material, float> kv in shadowsKept)
				if (kv.Key != null) kv.Key.SetFloat(idShadowFactor, kv.Value);
			shadowsKept.Clear();
			foreach (GameObject g in puffs)
				if (g != null) g.SetActive(true);
			puffs.Clear();
			seen.Clear();
			ShowHis();
			hiddenFor = "";
			// A later Hide walks the renderers at once, with the timer back at 4 s.
			lookedAt = -100; lookEvery = 4;
		}

		/// <summary>Clears the wet-ground hold and puts back everything that was
		/// hidden.</summary>
		public static void Release()
		{
			// Cleared first so ShowHis puts the other wet ground back even while ours is wet.
			wetQuiet = false;
			Show();
		}

		static readonly int idShadowFactor = Shader.PropertyToID("_ShadowFactor");
		static readonly Dictionary<Material, float> shadowsKept = new Dictionary<Material, float>();
	}

	/// <summary>
	/// The mod's own clouds, drawn in flight. Each frame it keeps the map of the world's
	/// cloud current and hands it to the cloud shader, with the light through the air, the
	/// lightning in the cloud, the storm towers near and the craft's wake. Under the cloud,
	/// in it and a little above it they are drawn by a command buffer on the scene camera.
	/// From high above they are laid round the world as a shell that every camera draws.
	/// While they are drawn, the other mods' clouds over that world are hidden.
	/// </summary>
	[KSPAddon(KSPAddon.Startup.Flight, false)]
	public sealed class Clouds : MonoBehaviour
	{
		/// <summary>The folder the shader bundles are in, ending in '/'.</summary>
		public static string Folder
		{
			get { return KSPUtil.ApplicationRootPath + "GameData/NaturalWeather/PluginData/"; }
		}

		/// <summary>
		/// Whether our clouds are drawn this frame. The sun through the cloud is then the drawn
		/// cloud's, and the bolts in front of it are drawn with it.
		/// </summary>
		public static bool Drawing;

		/// <summary>
		/// Whether the cloud near the camera is drawn apart from the far cloud, after the bolts
		/// in front of the far cloud. This is so while the camera is inside the deck.
		/// </summary>
		public static bool Split;

		/// <summary>The share of the sunlight that reaches the camera through the drawn cloud. It
		/// is 1 while none is drawn.</summary>
		public static float SunThrough = 1f;

		/// <summary>
		/// Raised while the clouds' buffer for a camera is filled, after the far cloud is in it,
		/// so that what is in front of the cloud is drawn over it.
		/// </summary>
		public static event Action<CommandBuffer, Camera> InFront;

		/// <summary>
		/// Heaps made beforehand of lumps (the page's "Heaps built of lumps"). Read by the map's
		/// worker, which then gives a rain deck the depth below.
		/// </summary>
		public static volatile bool FormTwo = true;

		/// <summary>How deep a sheet of rain cloud is drawn in the second form, from its base. The
		/// weather gives such a deck only its own depth, and the lumps need room.</summary>
		public const float DeckDeep2 = 2000f;

		/// <summary>What the clouds are doing, said, for the readout.</summary>
		public static string Report = "";

		// The noise repeats every Wrap metres in the deck's frame. Places are handed to the shader
		// within one span of it, where a float still holds centimetres.
		const double Wrap = 32768d;
		// Degrees round the camera whose cloud counts towards the heights: at least two of the
		// map's squares either way.
		const double Near = 3d;
		// Storm cells within this many metres are drawn as towers.
		const double CellReach = 60000d;
		const int Slots = 4, Towers = 4;
		// Above the highest cloud by this much, the clouds are laid round the world instead.
		const float Above = 30000f;
		// The shader's passes: the cloud into a picture, the picture laid over the scene, the near
		// cloud drawn apart, and the shadows on the opaque scene.
		const int March = 0, Lay = 1, Close = 2, Shade = 3;
		static readonly CameraEvent When = CameraEvent.AfterForwardOpaque;

		static Shader shader;
		static bool tried;
		static string why = "";

		readonly CloudMap map = new CloudMap();
		Material mat;
		Mesh sheet;
		CommandBuffer draw;
		Camera on;
		bool askedDepth;
		GameObject laid;
		CelestialBody body;

		// The deck's own frame: the world's axes, turning with it, and how far the wind has moved
		// the deck in it since the flight began.
		Vector3d fx, fy, fz, drift;
		double driftAt;

		// The page's settings as last taken up; -1 until the first frame takes them.
		int quality = -1;
		float amount = 1f, thick = 1f, bright = 1f;

		readonly Vector3d[] flashAt = new Vector3d[Slots];
		readonly float[] flashBright = new float[Slots], flashDown = new float[Slots];
		readonly List<Keystone.WeatherCell> cells = new List<Keystone.WeatherCell>();

		static readonly int idA = Shader.PropertyToID("_CloudA"), idB = Shader.PropertyToID("_CloudB"), idC = Shader.PropertyToID("_CloudC");
		static readonly int idAir = Shader.PropertyToID("_CloudAir"), idAirLook = Shader.PropertyToID("_CloudAirLook");
		static readonly int idRayleigh = Shader.PropertyToID("_CloudRayleigh"), idSky = Shader.PropertyToID("_CloudSky");
		static readonly int idBody = Shader.PropertyToID("_CloudBody"), idNoise = Shader.PropertyToID("_CloudNoise");
		static readonly int idAxisX = Shader.PropertyToID("_CloudAxisX"), idAxisY = Shader.PropertyToID("_CloudAxisY"), idAxisZ = Shader.PropertyToID("_CloudAxisZ");
		static readonly int idSun = Shader.PropertyToID("_CloudSun"), idDeck = Shader.PropertyToID("_CloudDeck");
		static readonly int idLook = Shader.PropertyToID("_CloudLook"), idDraw = Shader.PropertyToID("_CloudDraw");
		static readonly int idPicture = Shader.PropertyToID("_CloudPicture"), idFlashDown = Shader.PropertyToID("_CloudFlashDown");
		static readonly int[] idFlash = { Shader.PropertyToID("_CloudFlash0"), Shader.PropertyToID("_CloudFlash1"), Shader.PropertyToID("_CloudFlash2"), Shader.PropertyToID("_CloudFlash3") };
		static readonly int[] idTower = { Shader.PropertyToID("_CloudTower0"), Shader.PropertyToID("_CloudTower1"), Shader.PropertyToID("_CloudTower2"), Shader.PropertyToID("_CloudTower3") };
		static readonly int[] idTowerSize = { Shader.PropertyToID("_CloudTowerSize0"), Shader.PropertyToID("_CloudTowerSize1"), Shader.PropertyToID("_CloudTowerSize2"), Shader.PropertyToID("_CloudTowerSize3") };

		/// <summary>
		/// Gets the clouds ready at the main menu: the shader out of its bundle, and the home
		/// world's table of light through the air started on its worker.
		/// </summary>
		public static void Ahead()
		{
			if (!tried) Load();
			CelestialBody home = FlightGlobals.GetHomeBody();
			if (home != null && home.atmosphere) CloudAir.Of(home);
		}

		// The shader is in the platform's bundle, whatever the graphics. It is looked for once.
		static void Load()
		{
			tried = true;
			try
			{
				string platform = Application.platform == RuntimePlatform.WindowsPlayer ? "windows"
					: Application.platform == RuntimePlatform.LinuxPlayer ? "linux" : "mac";
				string path = Folder + "clouds-" + platform + ".bundle";
				AssetBundle bundle = System.IO.File.Exists(path) ? AssetBundle.LoadFromFile(path) : null;
				bool there = bundle != null;
				if (there)
				{
					foreach (Shader s in bundle.LoadAllAssets<Shader>())
						if (s != null && s.name == "NaturalWeather/Clouds" && s.isSupported) shader = s;
					// Unloading with false keeps the shader already taken from the bundle.
					bundle.Unload(false);
				}
				if (shader == null)
					why = !there ? "their shader's file is not there" : "there is no shader for them on " + SystemInfo.graphicsDeviceType + " in this build";
			}
			catch (Exception e) { shader = null; why = "their shader did not load (" + e.Message + ")"; }
			Debug.Log("[Natural Weather] clouds: " + (shader != null ? "shader loaded" : "not drawn: " + why));
		}

		void Awake()
		{
			// Keystone's flashes are kept from the start, so that a flash is there the moment the
			// clouds are seen.
			Keystone.Weather.Flashed += CloudFlashes.Add;
		}

		void LateUpdate()
		{
			Apply();
			body = FlightGlobals.currentMainBody;
			Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
			bool wanted = CloudsPage.Wanted && Weather.On && cam != null && CloudSource.Worth(body);
			if (wanted && !tried) Load();
			double ut = Planetarium.GetUniversalTime();
			Vector3d camAt = cam != null ? (Vector3d)cam.transform.position : Vector3d.zero;
			double lat = wanted ? body.GetLatitude(camAt) : 0, lon = wanted ? body.GetLongitude(camAt) : 0;
			// Until the first map is made for this world there is nothing to draw, and the other
			// clouds stay.
			if (!wanted || shader == null || !map.Update(body, ut, lat, lon, Near, false))
			{
				Off();
				Report = !CloudsPage.Wanted || !Weather.On || body == null ? ""
					: !CloudSource.Worth(body) ? CloudSource.WhyNot(body)
					: shader == null ? (tried ? "The clouds are not drawn: " + why + "." : "")
					: "The clouds' map is being made.";
				return;
			}
			if (mat == null) mat = new Material(shader) { name = "Natural Weather: clouds" };
			double alt = body.GetAltitude(camAt);
			Keystone.WeatherHere here = CloudSource.At(body, lat, lon, ut);
			Follow(camAt, here, ut);
			Place(cam);

			mat.SetTexture(idA, map.A);
			mat.SetTexture(idB, map.B);
			mat.SetTexture(idC, map.C);
			mat.SetVector(idAxisX, (Vector3)fx);
			mat.SetVector(idAxisY, (Vector3)fy);
			mat.SetVector(idAxisZ, (Vector3)fz);
			mat.SetVector(idDeck, new Vector4(map.LowestBase, map.HighestTop, map.HighCloud, map.FogTop));
			// A third, a half or the whole of the screen's size, with more steps through the
			// cloud the finer it is.
			int picture = 3 - Mathf.Clamp(quality, 0, 2);
			mat.SetVector(idLook, new Vector4(amount, thick, bright, 32 + 32 * (3 - picture)));
			CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
			if (sun != null) mat.SetVector(idSun, (Vector3)(sun.position - camAt).normalized);

			// The light through the air. Its table is handed over once its worker has made it.
			CloudAir air = CloudAir.Of(body);
			if (air.Ready) mat.SetTexture(idAir, air.Lut);
			mat.SetVector(idAirLook, new Vector4(air.Top, air.RayleighHeight, air.HazeHeight, air.Scatterers ? 1 : 0));
			mat.SetVector(idRayleigh, new Vector4(air.Rayleigh.x, air.Rayleigh.y, air.Rayleigh.z, air.Haze));
			mat.SetColor(idSky, air.Sky);

			int lit = CloudFlashes.Now(body, ut, flashAt, flashBright, flashDown);
			for (int i = 0; i < Slots; i++)
				mat.SetVector(idFlash[i], i < lit ? new Vector4((float)flashAt[i].x, (float)flashAt[i].y, (float)flashAt[i].z, flashBright[i]) : Vector4.zero);
			mat.SetVector(idFlashDown, new Vector4(flashDown[0], flashDown[1], flashDown[2], flashDown[3]));

			// The storm cells near are drawn as towers, at their places on the world.
			cells.Clear();
			CloudSource.Cells(body, lat, lon, CellReach, ut, cells);
			for (int i = 0; i < Towers; i++)
			{
				Vector4 at = Vector4.zero, size = Vector4.zero;
				if (i < cells.Count)
				{
					Keystone.WeatherCell c = cells[i];
					Vector3d foot = body.GetWorldSurfacePosition(c.Latitude, c.Longitude, 0) - body.position;
					at = new Vector4((float)foot.x, (float)foot.y, (float)foot.z, c.Radius);
					size = new Vector4(c.Base, c.Top, c.Strength, c.Rain);
				}
				mat.SetVector(idTower[i], at);
				mat.SetVector(idTowerSize[i], size);
			}

			bool far = alt > Mathf.Max(map.HighestTop, map.HighCloud) + Above;
			Split = !far && alt > map.LowestBase && alt < map.HighestTop;
			bool shadows = Weather.Shown(CloudsPage.Shadows);
			mat.SetVector(idDraw, new Vector4(Split ? 1 : 0, 1f / picture, shadows ? 1 : 0, lit));
			if (far) { Unhook(); Laid(); }
			else
			{
				if (laid != null) laid.SetActive(false);
				Fill(cam, picture, shadows);
			}
			Drawing = true;
			SunThrough = Through(here, alt, amount, thick);

			if (Weather.Shown(CloudsPage.HideEve)) CloudsEve.Hide(body);
			else if (CloudsEve.Count > 0) CloudsEve.Show();
			Report = "Clouds drawn from " + CloudSource.Name + (far ? ", laid round " + body.bodyName : "")
				+ (cells.Count > 0 ? "; " + cells.Count + " storm " + (cells.Count == 1 ? "cell" : "cells") + " near" : "")
				+ (CloudsWake.Said != "" ? "; " + CloudsWake.Said : "")
				+ (CloudsEve.Count > 0 ? "; " + CloudsEve.Count + " of the other clouds hidden" : "") + ".";
		}

		/// <summary>Takes up the page's settings. A change to those the map is made with forgets
		/// it, so that it is made afresh at once.</summary>
		void Apply()
		{
			amount = Weather.Times(CloudsPage.Amount);
			thick = Weather.Times(CloudsPage.Thickness);
			bright = Weather.Times(CloudsPage.Brightness);
			int q = CloudsPage.Quality != null ? (int)CloudsPage.Quality : 1;
			bool made = Weather.Shown(CloudsPage.Made);
			if (q == quality && made == FormTwo) return;
			quality = q;
			FormTwo = made;
			// At the lowest detail the map is made at half its detail too.
			CloudMap.HeldStride = q == 0 ? 2 : 0;
			map.Forget();
		}

		/// <summary>
		/// Moves the deck with the wind over the camera, in the world's own turning frame, and
		/// has the craft's wake follow it through the deck.
		/// </summary>
		void Follow(Vector3d camAt, Keystone.WeatherHere here, double ut)
		{
			fx = body.transform.right; fy = body.transform.up; fz = body.transform.forward;
			// A jump in time, a warp or a load, moves the deck by ten minutes' wind at most.
			double dt = Math.Max(0d, Math.Min(600d, ut - driftAt));
			driftAt = ut;
			Vector3d east, north, up;
			Provider.Axes(body, camAt, out east, out north, out up);
			drift += Deck(east * here.Drift.x + north * here.Drift.y) * dt;
			CloudsWake.Follow(body, ut, drift, fx, fy, fz, map.LowestBase, map.HighestTop, Wrap);
		}

		// A world direction or offset on the deck's axes.
		Vector3d Deck(Vector3d v)
		{
			return new Vector3d(Vector3d.Dot(v, fx), Vector3d.Dot(v, fy), Vector3d.Dot(v, fz));
		}

		/// <summary>Puts a camera's own place into the material: where the world's centre is from
		/// it, and where it is in the drifting deck, within one span of the noise. The wake is
		/// handed from the same place.</summary>
		void Place(Camera cam)
		{
			Vector3d rel = (Vector3d)cam.transform.position - body.position;
			Vector3d at = Deck(rel) - drift;
			mat.SetVector(idBody, new Vector4((float)-rel.x, (float)-rel.y, (float)-rel.z, (float)body.Radius));
			mat.SetVector(idNoise, new Vector4((float)Spanned(at.x), (float)Spanned(at.y), (float)Spanned(at.z), (float)Wrap));
			CloudsWake.Hand(mat, Planetarium.GetUniversalTime(), at, Wrap, Weather.Shown(CloudsPage.Stirred));
		}

		static double Spanned(double x)
		{
			return x - Wrap * Math.Floor(x / Wrap);
		}

		/// <summary>
		/// Fills the buffer on the scene camera: the shadows on the scene, the cloud into a
		/// picture of the quality's size, the picture laid over the scene, then what is in front
		/// of the far cloud, and last the near cloud where it is drawn apart.
		/// </summary>
		void Fill(Camera cam, int picture, bool shadows)
		{
			if (sheet == null)
			{
				// One triangle bigger than the screen, with bounds that never cull it.
				sheet = new Mesh { name = "Natural Weather: clouds over the picture" };
				sheet.vertices = new[] { new Vector3(-1, -1, 0), new Vector3(3, -1, 0), new Vector3(-1, 3, 0) };
				sheet.triangles = new[] { 0, 1, 2 };
				sheet.bounds = new Bounds(Vector3.zero, Vector3.one * 1e6f);
			}
			if (draw == null) draw = new CommandBuffer { name = "Natural Weather: clouds" };
			if (on != cam)
			{
				Unhook();
				// The cloud stops at the scene's depth, so the camera is asked for it where it had
				// none, and only then let go of it again.
				if ((cam.depthTextureMode & DepthTextureMode.Depth) == 0) { cam.depthTextureMode |= DepthTextureMode.Depth; askedDepth = true; }
				cam.AddCommandBuffer(When, draw);
				on = cam;
			}
			// Emptied and filled afresh each frame, so it never holds more than one of each.
			draw.Clear();
			if (shadows) draw.DrawMesh(sheet, Matrix4x4.identity, mat, 0, Shade);
			draw.GetTemporaryRT(idPicture, -picture, -picture, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
			draw.SetRenderTarget(idPicture);
			draw.DrawMesh(sheet, Matrix4x4.identity, mat, 0, March);
			draw.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
			draw.DrawMesh(sheet, Matrix4x4.identity, mat, 0, Lay);
			if (InFront != null) InFront(draw, cam);
			if (Split) draw.DrawMesh(sheet, Matrix4x4.identity, mat, 0, Close);
			draw.ReleaseTemporaryRT(idPicture);
		}

		/// <summary>
		/// Lays the clouds round the world as a shell at the deck's top, drawn by every camera
		/// that sees it, each with its own place put in by LaidFor.
		/// </summary>
		void Laid()
		{
			if (laid == null)
			{
				laid = new GameObject("Natural Weather: clouds laid round the world");
				laid.layer = 0;
				laid.AddComponent<MeshFilter>().sharedMesh = Shell();
				MeshRenderer r = laid.AddComponent<MeshRenderer>();
				r.sharedMaterial = mat;
				r.shadowCastingMode = ShadowCastingMode.Off;
				r.receiveShadows = false;
				laid.AddComponent<CloudsLaid>().Owner = this;
			}
			laid.SetActive(true);
			laid.transform.position = (Vector3)body.position;
			laid.transform.rotation = body.transform.rotation;
			laid.transform.localScale = Vector3.one * (float)(body.Radius + Math.Max(map.HighestTop, 3000f));
		}

		// A sphere of radius 1, 48 round by 24 from pole to pole.
		static Mesh Shell()
		{
			Vector3[] v = new Vector3[49 * 25];
			int[] t = new int[48 * 24 * 6];
			for (int j = 0, k = 0; j <= 24; j++)
				for (int i = 0; i <= 48; i++)
				{
					float up = Mathf.PI * j / 24f, round = 2f * Mathf.PI * i / 48f;
					v[i + j * 49] = new Vector3(Mathf.Sin(up) * Mathf.Cos(round), Mathf.Cos(up), Mathf.Sin(up) * Mathf.Sin(round));
					if (i == 48 || j == 24) continue;
					int a = i + j * 49;
					t[k++] = a; t[k++] = a + 1; t[k++] = a + 49;
					t[k++] = a + 1; t[k++] = a + 50; t[k++] = a + 49;
				}
			Mesh m = new Mesh { name = "Natural Weather: the clouds' shell" };
			m.vertices = v;
			m.triangles = t;
			m.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
			return m;
		}

		/// <summary>The material the laid clouds are drawn with by a camera, with that camera's
		/// place put in. Null while nothing is drawn, which leaves the renderer as it is.</summary>
		public Material LaidFor(Camera cam)
		{
			if (!Drawing || cam == null || mat == null || body == null) return null;
			Place(cam);
			return mat;
		}

		/// <summary>
		/// The share of the sun that gets through the cloud over a place at this height, as it is
		/// drawn: with more or less cloud and thicker or thinner as the page says. The sun comes
		/// whole through the gaps, and dimmed by the depth of cloud it crosses elsewhere.
		/// </summary>
		static float Through(Keystone.WeatherHere here, double alt, float amount, float thick)
		{
			float sun = 1f;
			foreach (Keystone.CloudLayer l in new[] { here.Low, here.Middle, here.High })
			{
				if (l.Cover < 0.01f || alt > l.Top) continue;
				// The share of the layer still overhead: 1 under its base, a half halfway up it.
				float over = alt > l.Base ? (float)((l.Top - alt) / Math.Max(1d, l.Top - l.Base)) : 1f;
				float cover = Mathf.Clamp01(l.Cover * amount);
				sun *= 1f - cover + cover * Mathf.Exp(-0.75f * Provider.Tau(l) * thick * over);
			}
			return sun;
		}

		// Takes the buffer off the camera it is on, and gives back the depth it asked for.
		void Unhook()
		{
			if (on != null && draw != null) on.RemoveCommandBuffer(When, draw);
			if (on != null && askedDepth) on.depthTextureMode &= ~DepthTextureMode.Depth;
			on = null;
			askedDepth = false;
		}

		// Nothing drawn: the buffer off, the shell hidden, the sun whole, the other clouds back.
		void Off()
		{
			Unhook();
			if (laid != null) laid.SetActive(false);
			Drawing = Split = false;
			SunThrough = 1f;
			if (CloudsEve.Count > 0) CloudsEve.Show();
		}

		void OnDestroy()
		{
			Keystone.Weather.Flashed -= CloudFlashes.Add;
			Off();
			CloudsEve.Release();
			map.Release();
			if (draw != null) { draw.Release(); draw = null; }
			if (sheet != null) Destroy(sheet);
			if (laid != null) { Destroy(laid.GetComponent<MeshFilter>().sharedMesh); Destroy(laid); }
			if (mat != null) Destroy(mat);
			Report = "";
		}
	}
}
