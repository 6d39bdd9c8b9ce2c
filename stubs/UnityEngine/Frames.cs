// Stand-in only (the engine has no such class): the frame loop that the engine's player runs.
// Step runs one frame in the engine's order; the game's stand-in and the tests drive it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Frames
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, double>> doomed = new List<KeyValuePair<Object, double>>();
        static bool stepping;

        // Raised at the start and the end of each frame (after Time has moved / after the destroys).
        public static event Action BeforeFrame, AfterFrame;

        // Exceptions thrown by messages, coroutines and camera callbacks: logged and kept, as the
        // engine logs them and carries on.
        public static readonly List<Exception> Errors = new List<Exception>();

        // Every live GameObject, in the order made.
        public static IReadOnlyList<GameObject> Objects => objects;

        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            int n = Math.Max(1, (int)Math.Round(seconds / deltaTime));
            for (int i = 0; i < n; i++) Step(deltaTime);
        }

        public static void Step(float deltaTime = 0.02f)
        {
            if (stepping) throw new InvalidOperationException("Frames.Step called inside a frame");
            stepping = true;
            try
            {
                Time.BeginFrame(deltaTime);
                Input.BeginFrame();
                Raise(BeforeFrame);
                Starts();
                while (Time.NextFixed())
                {
                    Time.inFixed = true;
                    try { Send(Msg.FixedUpdate); }
                    finally { Time.inFixed = false; }
                }
                Starts();
                Send(Msg.Update);
                Routines();
                Send(Msg.LateUpdate);
                Render();
                GUI.Pass(Msg.OnGUI);
                Destroys();
                Raise(AfterFrame);
            }
            finally { stepping = false; }
        }

        // Ends the scene: every GameObject not kept with DontDestroyOnLoad goes at once
        // (OnDisable, OnDestroy). The game's scene loader calls it.
        public static void UnloadScene()
        {
            foreach (GameObject go in objects.ToArray())
                if (!go.dead && go.transform.parent == null && !go.kept) go.Kill();
        }

        // Destroys everything, kept objects too (for a fresh start between tests).
        public static void Clear()
        {
            foreach (GameObject go in objects.ToArray())
                if (!go.dead && go.transform.parent == null) go.Kill();
            doomed.Clear();
            Input.Clear();
            GUI.Clear();
        }

        internal static void Fail(Exception e)
        {
            if (e is System.Reflection.TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            Errors.Add(e);
            Debug.LogException(e);
        }

        internal static void QueueDestroy(Object o, float delay)
        {
            foreach (var d in doomed) if (ReferenceEquals(d.Key, o)) return;
            doomed.Add(new KeyValuePair<Object, double>(o, Time.timeD + Math.Max(0f, delay)));
        }

        static void Destroys()
        {
            var due = new List<Object>();
            doomed.RemoveAll(d => { if (d.Value <= Time.timeD) { due.Add(d.Key); return true; } return false; });
            foreach (Object o in due) if (o) o.Kill();
        }

        static void Starts()
        {
            // Start may add components whose Start is due as well.
            for (bool any = true; any;)
            {
                any = false;
                foreach (Component c in components.ToArray())
                {
                    if (c.dead || c.started || !c.live) continue;
                    c.started = true;
                    any = true;
                    c.Send(Msg.Start);
                }
            }
        }

        // Sends a message to every started, active and enabled component that has it.
        internal static void Send(Msg m)
        {
            foreach (Component c in components.ToArray())
                if (!c.dead && c.live && c.started && c.Has(m)) c.Send(m);
        }

        static void Routines()
        {
            foreach (Coroutine r in coroutines.ToArray())
            {
                if (!r.Alive) { r.Stop(); continue; }
                if (r.Ready()) r.Step();
            }
        }

        // Each enabled camera, by depth: pre-cull, the renderers' OnWillRenderObject, pre-render, post-render.
        static void Render()
        {
            foreach (Camera cam in Camera.allCameras)
            {
                Camera.current = cam;
                try
                {
                    Camera.Raise(Camera.onPreCull, cam);
                    foreach (Component c in components.ToArray())
                    {
                        if (c.dead || !c.live || !c.Has(Msg.OnWillRenderObject)) continue;
                        if ((cam.cullingMask & (1 << c.gameObject.layer)) == 0) continue;
                        Renderer r = c.GetComponent<Renderer>();
                        if (r != null && r.enabled) c.Send(Msg.OnWillRenderObject);
                    }
                    Camera.Raise(Camera.onPreRender, cam);
                    Camera.Raise(Camera.onPostRender, cam);
                }
                finally { Camera.current = null; }
            }
        }

        static void Raise(Action a)
        {
            if (a == null) return;
            foreach (Action each in a.GetInvocationList())
            {
                try { each(); }
                catch (Exception e) { Fail(e); }
            }
        }
    }
}
