// Stand-in for the shared mod library's windows (Keystone.Sheet) and label styles (Keystone.Host):
// a sheet draws its content in OnGUI while it is open and raises Closed when it shuts.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Keystone
{
    public sealed class Sheet
    {
        public string Title;
        /// <summary>Where the window is on the screen.</summary>
        public Rect Place;
        /// <summary>How dark its background is, 0 none to 1 opaque.</summary>
        public float Shade = 0.8f;
        /// <summary>Raised when the sheet shuts.</summary>
        public event Action Closed;
        readonly Action<Rect> draw;
        bool open;

        public Sheet(string title, float width, float height, Action<Rect> draw)
        {
            Title = title; this.draw = draw;
            Place = new Rect(60, 60, width, height);
        }

        public bool Open
        {
            get => open;
            set
            {
                if (open == value) return;
                open = value;
                if (open) SheetHost.Show(this);
                else { SheetHost.Hide(this); Closed?.Invoke(); }
            }
        }

        internal void OnGUI()
        {
            Color keep = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, Shade);
            GUI.DrawTexture(Place, Texture2D.blackTexture);
            GUI.color = keep;
            GUI.Label(new Rect(Place.x + 8, Place.y + 4, Place.width - 90, 20), "<b>" + Title + "</b>", Host.Rich);
            if (GUILayout.Button("Close " + Title)) { Open = false; return; }
            draw?.Invoke(new Rect(Place.x + 8, Place.y + 28, Place.width - 16, Place.height - 36));
        }
    }

    /// <summary>The object whose OnGUI draws the open sheets; made when the first one opens and kept
    /// across scenes.</summary>
    internal sealed class SheetHost : MonoBehaviour
    {
        static SheetHost host;
        static readonly List<Sheet> open = new List<Sheet>();

        internal static void Show(Sheet s)
        {
            if (!open.Contains(s)) open.Add(s);
            if (host == null)
            {
                var go = new GameObject("Keystone sheets");
                DontDestroyOnLoad(go);
                host = go.AddComponent<SheetHost>();
            }
        }

        internal static void Hide(Sheet s) { open.Remove(s); }

        // A host cleared away with everything (Frames.Clear) is made again while sheets are open.
        static SheetHost() { Frames.BeforeFrame += () => { if (open.Count > 0 && host == null) Show(open[0]); }; }

        void OnGUI()
        {
            foreach (Sheet s in open.ToArray()) if (s.Open) s.OnGUI();
        }
    }

    /// <summary>The label styles pages are drawn with; rich text in both.</summary>
    public static class Host
    {
        static GUIStyle small, rich;
        public static GUIStyle Small => small ?? (small = new GUIStyle(GUI.skin.label) { fontSize = 11, richText = true, wordWrap = true });
        public static GUIStyle Rich => rich ?? (rich = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true, wordWrap = true });
    }
}
