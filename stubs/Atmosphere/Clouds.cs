// Stand-in for the volumetric cloud mod (assembly "Atmosphere"): the cloud layers it lays round each
// world with air (CloudsPQS, each with its raymarched volume), their coverage sampled anywhere in the
// volume's shell, the cloud types' rain (particle field density), lightning and ambient sound, the
// rain its particle field shows under the camera, the renderer that draws the layers switched on
// (ReinitAll), and its wet ground: a named command buffer kept on the scene cameras by a component.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Atmosphere
{
    public sealed class CloudType
    {
        public string typeName;
        public float particleFieldDensity;    // how much rain its particle field shows
        public float lightningFrequency;      // 0..1
        public float ambientVolume;           // its sound, 0..1
    }

    public sealed class ParticleFieldConfig
    {
        // The coverage at which the rain begins and the coverage at which it is full.
        public float minCoverageThreshold = 0.2f, maxCoverageThreshold = 0.5f;
    }

    // The rain drawn as particles under a layer.
    public sealed class ParticleField
    {
        public ParticleFieldConfig particleFieldConfigObject = new ParticleFieldConfig();

        public float Strength(float coverage, float density)
        {
            ParticleFieldConfig c = particleFieldConfigObject;
            return Mathf.Clamp01((coverage - c.minCoverageThreshold) / Mathf.Max(1e-4f, c.maxCoverageThreshold - c.minCoverageThreshold)) * density;
        }
    }

    // A layer's lightning (its bolts are not drawn here).
    public sealed class Lightning { }

    // One layer's cloud between two heights: a coverage that varies over the world and drifts east,
    // shaped through the shell's depth, and a cloud type (an index into CloudTypes, in between types
    // interpolated).
    public sealed class CloudsRaymarchedVolume
    {
        readonly CelestialBody body;
        readonly float bottom, top, amount, fadeIn;
        public ParticleField particleField;
        public Lightning lightning;
        public List<CloudType> CloudTypes { get; } = new List<CloudType>();

        // The rain its particle field shows and its sound, under the camera this frame.
        public float RainHere, SoundHere;

        public CloudsRaymarchedVolume(CelestialBody body, float bottom, float top, float amount, bool fromGround)
        {
            this.body = body; this.bottom = bottom; this.top = top; this.amount = amount;
            fadeIn = fromGround ? 0f : 0.3f;
        }

        public float PlanetRadius => (float)body.Radius;
        public float InnerSphereRadius => PlanetRadius + bottom;
        public float OuterSphereRadius => PlanetRadius + top;

        // Coverage 0..1 at a world position; cloudType the type there. aboveSea: a point below the
        // sea's surface reads no cloud.
        public float SampleCoverage(Vector3 worldPosition, out float cloudType, bool aboveSea)
        {
            Vector3d at = worldPosition;
            double lat = body.GetLatitude(at) * Math.PI / 180, lon = body.GetLongitude(at) * Math.PI / 180;
            double r = (at - body.position).magnitude, t = Planetarium.GetUniversalTime();
            double drift = lon - t * 2e-5;                       // about 12 m/s east on a 600 km world
            double map = Math.Sin(6 * lat + 1.3) * Math.Cos(5 * drift), kind = 0.5 + 0.5 * Math.Sin(3 * lat - 4 * drift);
            cloudType = (float)(kind * Math.Max(0, CloudTypes.Count - 1));
            if (aboveSea && r < PlanetRadius) return 0f;
            float h = (float)((r - InnerSphereRadius) / (OuterSphereRadius - InnerSphereRadius));
            if (h < 0f || h > 1f) return 0f;
            float shape = (fadeIn > 0f ? Mathf.Clamp01(h / fadeIn) : 1f) * Mathf.Clamp01((1f - h) / 0.3f);
            return Mathf.Clamp01(amount + 0.3f * (float)map) * shape;
        }

        public float GetInterpolatedCloudTypeParticleFieldDensity(float cloudType) => Between(cloudType, k => k.particleFieldDensity);
        public float GetInterpolatedCloudTypeLightningFrequency(float cloudType) => Between(cloudType, k => k.lightningFrequency);

        float Between(float cloudType, Func<CloudType, float> of)
        {
            if (CloudTypes.Count == 0) return 0f;
            float x = Mathf.Clamp(cloudType, 0f, CloudTypes.Count - 1);
            int i = (int)x;
            return Mathf.Lerp(of(CloudTypes[i]), of(CloudTypes[Math.Min(i + 1, CloudTypes.Count - 1)]), x - i);
        }

        // The rain and its sound at a point (the rain is drawn up to the middle of the shell).
        internal void Under(Vector3d at)
        {
            Vector3d up = (at - body.position).normalized;
            double r = Math.Min((at - body.position).magnitude, 0.5 * (InnerSphereRadius + OuterSphereRadius));
            float cover = SampleCoverage((Vector3)(body.position + up * Math.Max(r, InnerSphereRadius + 1)), out float kind, true);
            RainHere = particleField != null ? particleField.Strength(cover, GetInterpolatedCloudTypeParticleFieldDensity(kind)) : 0f;
            SoundHere = cover * Between(kind, k => k.ambientVolume);
        }
    }

    // One cloud layer over a world; switched off, it is neither drawn nor rains.
    public sealed class CloudsPQS : MonoBehaviour
    {
        public CloudsRaymarchedVolume layerRaymarchedVolume;
        public CelestialBody celestialBody;

        public new bool enabled
        {
            get => base.enabled;
            set => base.enabled = value;
        }

        void OnEnable() { DeferredRaymarchedVolumetricCloudsRenderer.Layers.Add(this); }

        void OnDisable()
        {
            DeferredRaymarchedVolumetricCloudsRenderer.Layers.Remove(this);
            if (layerRaymarchedVolume != null) layerRaymarchedVolume.RainHere = layerRaymarchedVolume.SoundHere = 0f;
        }

        void LateUpdate()
        {
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            if (cam != null && layerRaymarchedVolume != null && FlightGlobals.currentMainBody == celestialBody)
                layerRaymarchedVolume.Under(cam.transform.position);
        }
    }

    // Draws, on its camera, the layers switched on over the world the camera is at.
    public sealed class DeferredRaymarchedVolumetricCloudsRenderer : MonoBehaviour
    {
        internal static readonly List<CloudsPQS> Layers = new List<CloudsPQS>();
        static readonly List<DeferredRaymarchedVolumetricCloudsRenderer> all = new List<DeferredRaymarchedVolumetricCloudsRenderer>();

        public readonly List<CloudsRaymarchedVolume> Drawn = new List<CloudsRaymarchedVolume>();
        public int Reinits;                   // times its buffers were made afresh

        void Awake() { all.Add(this); }
        void OnDestroy() { all.Remove(this); }

        // Every renderer's buffers made afresh, as after layers were switched on or off.
        public static void ReinitAll()
        {
            foreach (DeferredRaymarchedVolumetricCloudsRenderer r in all) { r.Drawn.Clear(); r.Reinits++; }
        }

        void LateUpdate()
        {
            Drawn.Clear();
            CelestialBody here = FlightGlobals.currentMainBody;
            foreach (CloudsPQS l in Layers)
                if (l != null && l.celestialBody == here && l.layerRaymarchedVolume != null) Drawn.Add(l.layerRaymarchedVolume);
        }
    }

    // The wet ground under the mod's rain: a command buffer on its camera, before reflections.
    public sealed class WetSurfacesPerCameraRenderer : MonoBehaviour
    {
        public const string BufferName = "EVE Wet Effects CommandBuffer";
        CommandBuffer buffer;

        void Start()
        {
            Camera cam = GetComponent<Camera>();
            if (cam == null) return;
            buffer = new CommandBuffer { name = BufferName };
            cam.AddCommandBuffer(CameraEvent.BeforeReflections, buffer);
        }

        void OnDestroy()
        {
            Camera cam = GetComponent<Camera>();
            if (cam != null && buffer != null) cam.RemoveCommandBuffer(CameraEvent.BeforeReflections, buffer);
        }
    }

    // The mod's start in flight: its layers round each world with air (made once; they stay with
    // the world), and its renderers on the scene cameras.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class CloudsManager : MonoBehaviour
    {
        void Start()
        {
            foreach (CelestialBody b in FlightGlobals.Bodies)
            {
                if (b == null || !b.atmosphere || b.GetComponentsInChildren<CloudsPQS>(true).Length > 0) continue;
                Layer(b, "clouds", 1500f, 4500f, 0.55f, false,
                    new CloudType { typeName = "cumulus", ambientVolume = 0.1f },
                    new CloudType { typeName = "stratocumulus", ambientVolume = 0.1f });
                CloudsRaymarchedVolume rain = Layer(b, "rain", 0f, 4000f, 0.35f, true,
                    new CloudType { typeName = "showers", particleFieldDensity = 0.6f, ambientVolume = 0.5f },
                    new CloudType { typeName = "thunderstorm", particleFieldDensity = 1f, lightningFrequency = 1f, ambientVolume = 0.9f });
                rain.particleField = new ParticleField();
                rain.lightning = new Lightning();
            }
            foreach (Camera cam in FindObjectsOfType<Camera>())
            {
                if (cam.name != "Camera 00" && cam.name != "Camera 01") continue;
                GameObject go = cam.gameObject;
                if (go.GetComponent<DeferredRaymarchedVolumetricCloudsRenderer>() == null) go.AddComponent<DeferredRaymarchedVolumetricCloudsRenderer>();
                if (go.GetComponent<WetSurfacesPerCameraRenderer>() == null) go.AddComponent<WetSurfacesPerCameraRenderer>();
            }
        }

        static CloudsRaymarchedVolume Layer(CelestialBody b, string name, float bottom, float top, float amount, bool fromGround, params CloudType[] types)
        {
            var go = new GameObject(b.bodyName + " " + name);
            go.transform.SetParent(b.transform, false);
            var v = new CloudsRaymarchedVolume(b, bottom, top, amount, fromGround);
            v.CloudTypes.AddRange(types);
            CloudsPQS l = go.AddComponent<CloudsPQS>();
            l.celestialBody = b;
            l.layerRaymarchedVolume = v;
            return v;
        }
    }
}
