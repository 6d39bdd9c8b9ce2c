// Stand-in for the shared mod library's recordings (Keystone.Sounds): lists a mod's recordings, the
// PCM WAV files in its folder GameData/<mod>/ (and below it), and loads them into clips made with
// AudioClip.Create.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Keystone
{
    public static class Sounds
    {
        static readonly Dictionary<string, AudioClip> loaded = new Dictionary<string, AudioClip>();

        public static string Folder(string mod) => Path.Combine(KSPUtil.ApplicationRootPath, "GameData", mod);

        /// <summary>The mod's recordings by name (the file name without .wav), in ordinal order.</summary>
        public static List<string> Names(string mod) => Files(mod).Keys.OrderBy(n => n, StringComparer.Ordinal).ToList();

        static Dictionary<string, string> Files(string mod)
        {
            var files = new Dictionary<string, string>();
            string dir = Folder(mod);
            if (Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    if (f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) files[Path.GetFileNameWithoutExtension(f)] = f;
            return files;
        }

        /// <summary>Loads a recording whole and hands its clip on (null where it cannot be read).</summary>
        public static void Get(string mod, string name, Action<AudioClip> done) { done?.Invoke(Load(mod, name)); }

        /// <summary>A recording to be streamed: the stand-in reads it whole as well.</summary>
        public static void Stream(string mod, string name, Action<AudioClip> done) { done?.Invoke(Load(mod, name)); }

        /// <summary>The clip of a recording once Get or Stream has loaded it, else null.</summary>
        public static AudioClip Ready(string mod, string name) =>
            loaded.TryGetValue(mod + "/" + name, out AudioClip c) && c != null ? c : null;

        static AudioClip Load(string mod, string name)
        {
            AudioClip clip = Ready(mod, name);
            if (clip != null) return clip;
            try
            {
                if (!Files(mod).TryGetValue(name, out string path)) throw new FileNotFoundException("no such recording");
                clip = Wav(path, name);
            }
            catch (Exception e) { Kit.Log(mod, "recording " + name + " not read: " + e.Message); clip = null; }
            if (clip != null) loaded[mod + "/" + name] = clip;
            return clip;
        }

        /// <summary>Reads a RIFF WAVE file of integer PCM (8, 16, 24 or 32 bits) or 32-bit float samples.</summary>
        static AudioClip Wav(string path, string name)
        {
            byte[] b = File.ReadAllBytes(path);
            if (b.Length < 12 || System.Text.Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException("not a WAV file");
            int format = 0, channels = 0, rate = 0, bits = 0, at = 12, data = -1, size = 0;
            while (at + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, at, 4);
                int len = BitConverter.ToInt32(b, at + 4);
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(b, at + 8); channels = BitConverter.ToUInt16(b, at + 10);
                    rate = BitConverter.ToInt32(b, at + 12); bits = BitConverter.ToUInt16(b, at + 22);
                    if (format == 0xFFFE && len >= 26) format = BitConverter.ToUInt16(b, at + 32);   // extensible: the sub-format
                }
                else if (id == "data") { data = at + 8; size = Math.Min(len, b.Length - data); break; }
                at += 8 + len + (len & 1);
            }
            if (data < 0 || channels <= 0 || rate <= 0) throw new InvalidDataException("no fmt or data chunk");
            if (!(format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32)) && !(format == 3 && bits == 32))
                throw new InvalidDataException("format " + format + " of " + bits + " bits is not PCM");
            int step = bits / 8, count = size / step;
            var samples = new float[count - count % channels];
            for (int i = 0; i < samples.Length; i++)
            {
                int p = data + i * step;
                switch (bits)
                {
                    case 8: samples[i] = (b[p] - 128) / 128f; break;
                    case 16: samples[i] = BitConverter.ToInt16(b, p) / 32768f; break;
                    case 24: samples[i] = ((b[p] | b[p + 1] << 8 | (sbyte)b[p + 2] << 16)) / 8388608f; break;
                    default: samples[i] = format == 3 ? BitConverter.ToSingle(b, p) : BitConverter.ToInt32(b, p) / 2147483648f; break;
                }
            }
            AudioClip clip = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
