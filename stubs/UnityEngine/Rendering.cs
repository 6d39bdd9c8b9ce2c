// Stand-in for the engine's rendering settings and command buffers (UnityEngine, UnityEngine.Rendering):
// lights, the ambient and quality settings, the device, and CommandBuffer, which records each command
// called on it (nothing is drawn). Only the members the plug-in calls.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum CameraEvent { AfterForwardOpaque = 11, AfterForwardAlpha = 17, BeforeReflections = 21 }
    public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Metal = 16, Direct3D12 = 18, Vulkan = 21 }

    // What a command draws into or reads from: a built-in target, a temporary texture's property id,
    // or a texture.
    public struct RenderTargetIdentifier
    {
        public readonly BuiltinRenderTextureType Builtin;   // stand-in only: what was named
        public readonly int NameID;
        public readonly Texture Texture;

        public RenderTargetIdentifier(BuiltinRenderTextureType type) { Builtin = type; NameID = -1; Texture = null; }
        public RenderTargetIdentifier(int nameID) { Builtin = BuiltinRenderTextureType.None; NameID = nameID; Texture = null; }
        public RenderTargetIdentifier(Texture tex) { Builtin = BuiltinRenderTextureType.None; NameID = -1; Texture = tex; }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);

        public override string ToString() =>
            Texture != null ? "texture " + Texture.name : NameID >= 0 ? "id " + NameID : Builtin.ToString();
    }

    // One recorded command: its kind (the method's name) and the arguments it was called with.
    public sealed class BufferCommand
    {
        public readonly string Kind;
        public readonly object[] Args;
        public BufferCommand(string kind, object[] args) { Kind = kind; Args = args; }
        public override string ToString() => Kind + "(" + string.Join(", ", Args) + ")";
    }

    // A list of drawing commands for a camera to run. The stand-in keeps them in Commands.
    public class CommandBuffer
    {
        public string name { get; set; } = "";

        // Stand-in only: what has been recorded since the last Clear.
        public readonly List<BufferCommand> Commands = new List<BufferCommand>();
        // Stand-in only: the commands of one kind, in order.
        public List<BufferCommand> Of(string kind) => Commands.FindAll(c => c.Kind == kind);

        void Add(string kind, params object[] args) => Commands.Add(new BufferCommand(kind, args));

        public void Clear() => Commands.Clear();
        // Frees the buffer; the stand-in notes it (Released) and drops the commands.
        public void Release() { Commands.Clear(); Released = true; }
        public bool Released { get; private set; }   // stand-in only

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1,
            MaterialPropertyBlock properties = null) =>
            Add("DrawMesh", mesh, matrix, material, submeshIndex, shaderPass, properties);

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Add("Blit", source, dest);
        public void Blit(Texture source, RenderTargetIdentifier dest) => Add("Blit", new RenderTargetIdentifier(source), dest);
        public void SetRenderTarget(RenderTargetIdentifier rt) => Add("SetRenderTarget", rt);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) =>
            Add("ClearRenderTarget", clearDepth, clearColor, backgroundColor);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => Add("SetGlobalTexture", nameID, value);
        public void GenerateMips(RenderTexture rt) => Add("GenerateMips", new RenderTargetIdentifier(rt));

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) =>
            Add("GetTemporaryRT", nameID, new RenderTextureDescriptor(width, height, format, depthBuffer), filter);
        public void GetTemporaryRT(int nameID, RenderTextureDescriptor desc, FilterMode filter) =>
            Add("GetTemporaryRT", nameID, desc, filter);
        public void ReleaseTemporaryRT(int nameID) => Add("ReleaseTemporaryRT", nameID);
    }
}

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
        public int cullingMask { get; set; } = -1;
    }

    // The scene's ambient light. A flat grey ambient until the game sets it.
    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Flat;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
    }

    // The game draws in gamma space.
    public static class QualitySettings
    {
        public static int pixelLightCount { get; set; } = 8;
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Gamma;
    }

    // This machine stands for the game on Linux, which draws with OpenGL core.
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.OpenGLCore;
        public static bool usesReversedZBuffer => graphicsDeviceType != GraphicsDeviceType.OpenGLCore;
    }
}
