// Stand-in for the engine's Camera (a Behaviour that keeps its settings and command buffers and is
// "rendered" by the frame loop, which raises onPreCull/onPreRender/onPostRender) and Screen.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Flags]
    public enum DepthTextureMode { None = 0, Depth = 1 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;

        // The camera being drawn, while the frame loop draws it.
        public static Camera current { get; internal set; }

        // The first enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera c in allCameras) if (c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        // The enabled cameras on active GameObjects, by depth.
        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Component c in Frames.components) if (c is Camera cam && cam.isActiveAndEnabled) list.Add(cam);
                list.Sort((a, b) => a.depth.CompareTo(b.depth));
                return list.ToArray();
            }
        }

        readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public float fieldOfView { get; set; } = 60f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => (float)pixelWidth / Math.Max(1, pixelHeight);

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var list)) buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffers.TryGetValue(evt, out var list)) list.RemoveAll(b => ReferenceEquals(b, buffer));
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) =>
            buffers.TryGetValue(evt, out var list) ? list.ToArray() : new CommandBuffer[0];

        public int commandBufferCount
        {
            get { int n = 0; foreach (var l in buffers.Values) n += l.Count; return n; }
        }

        internal static void Raise(CameraCallback callback, Camera cam)
        {
            if (callback == null) return;
            foreach (CameraCallback each in callback.GetInvocationList())
            {
                try { each(cam); }
                catch (Exception e) { Frames.Fail(e); }
            }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 in this stub, unlike Unity, where Screen gives the current window
        /// or display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
}
