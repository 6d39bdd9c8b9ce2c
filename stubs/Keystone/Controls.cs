// Stand-in for the shared mod library's settings controls (Keystone.Toggle, Slider, Choice, Hotkey):
// each holds its value by key on its page, reads and writes it as text for the settings file, and
// converts to the plain value as the plug-in reads it (a missing control converts to false / 0).
using System;
using System.Globalization;
using UnityEngine;

namespace Keystone
{
    public abstract class Control
    {
        public readonly string Key, Label, Tip;
        internal Mod Page;
        internal bool Fine;             // an advanced setting, shown under the toggle above it
        internal Toggle Under;
        protected Control(string key, string label, string tip) { Key = key; Label = label; Tip = tip; }

        /// <summary>The value as text, as the settings file keeps it.</summary>
        public abstract string Text { get; }
        /// <summary>Reads a value from text; false where the text means nothing to this control.</summary>
        internal abstract bool Read(string text);
        internal abstract void Draw();

        protected void Changed() { if (Page != null) Page.Moved(this); }
        protected static string Num(float v) => v.ToString("R", CultureInfo.InvariantCulture);
    }

    public sealed class Toggle : Control
    {
        bool value;
        internal Toggle(string key, string label, bool value, string tip) : base(key, label, tip) { this.value = value; }
        public bool Value { get => value; set { if (this.value == value) return; this.value = value; Changed(); } }
        public override string Text => value ? "true" : "false";
        internal override bool Read(string text)
        {
            switch ((text ?? "").Trim().ToLowerInvariant())
            {
                case "true": case "on": case "yes": case "1": Value = true; return true;
                case "false": case "off": case "no": case "0": Value = false; return true;
                default: return false;
            }
        }
        internal override void Draw() { Value = GUILayout.Toggle(value, Label); }
        public static implicit operator bool(Toggle t) => !ReferenceEquals(t, null) && t.value;
    }

    public sealed class Slider : Control
    {
        float value;
        public readonly float Min, Max;
        public readonly string Unit;
        public readonly int Decimals;
        internal Slider(string key, string label, float value, float min, float max, string unit, int decimals, string tip)
            : base(key, label, tip) { Min = min; Max = max; Unit = unit ?? ""; Decimals = decimals; this.value = Fit(value); }
        float Fit(float v) => (float)Math.Round(Mathf.Clamp(v, Min, Max), Math.Max(0, Decimals));
        public float Value { get => value; set { float v = Fit(value); if (v == this.value) return; this.value = v; Changed(); } }
        public override string Text => Num(value);
        internal override bool Read(string text)
        {
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) || float.IsNaN(v)) return false;
            Value = v; return true;
        }
        internal override void Draw()
        {
            GUILayout.Label(Label + ": " + value.ToString("F" + Math.Max(0, Decimals), CultureInfo.InvariantCulture) + Unit, Host.Small);
            Value = GUILayout.HorizontalSlider(value, Min, Max);
        }
        public static implicit operator float(Slider s) => ReferenceEquals(s, null) ? 0f : s.value;
    }

    public sealed class Choice : Control
    {
        int value;
        public readonly string[] Options;
        internal int Fast = -1;          // the option taken when the page is asked to go faster
        internal Choice(string key, string label, int value, string[] options, string tip)
            : base(key, label, tip) { Options = options ?? new string[0]; this.value = Fit(value); }
        int Fit(int v) => Math.Max(0, Math.Min(Options.Length - 1, v));
        public int Value { get => value; set { int v = Fit(value); if (v == this.value) return; this.value = v; Changed(); } }
        /// <summary>The chosen option's words.</summary>
        public string Chosen => value < Options.Length ? Options[value] : "";
        public override string Text => value.ToString(CultureInfo.InvariantCulture);
        internal override bool Read(string text)
        {
            // An option's index, or its words.
            int i = Array.IndexOf(Options, text);
            if (i < 0 && !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return false;
            if (i < 0 || i >= Options.Length) return false;
            Value = i; return true;
        }
        internal override void Draw()
        {
            GUILayout.Label(Label, Host.Small);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Options.Length; i++)
                if (GUILayout.Toggle(i == value, Options[i], GUI.skin.button) && i != value) Value = i;
            GUILayout.EndHorizontal();
        }
        public static explicit operator int(Choice c) => ReferenceEquals(c, null) ? 0 : c.value;
    }

    public sealed class Hotkey : Control
    {
        KeyCode code;
        /// <summary>Whether the key works at all.</summary>
        public readonly bool On;
        internal Hotkey(string key, string label, KeyCode code, bool on, string tip) : base(key, label, tip) { this.code = code; On = on; }
        public KeyCode Code { get => code; set { if (code == value) return; code = value; Changed(); } }
        /// <summary>The key as the player reads it.</summary>
        public string Shown => code.ToString();
        /// <summary>True in the frame the key goes down.</summary>
        public bool Pressed => On && code != KeyCode.None && Input.GetKeyDown(code);
        public override string Text => code.ToString();
        internal override bool Read(string text)
        {
            if (!Enum.TryParse((text ?? "").Trim(), true, out KeyCode k)) return false;
            Code = k; return true;
        }
        internal override void Draw() { GUILayout.Label(Label + ": " + Shown, Host.Small); }
    }

    /// <summary>A heading between the controls.</summary>
    internal sealed class Heading : Control
    {
        internal Heading(string text) : base("", text, null) { }
        public override string Text => "";
        internal override bool Read(string text) => false;
        internal override void Draw() { GUILayout.Label("<b>" + Label + "</b>", Host.Rich); }
    }
}
