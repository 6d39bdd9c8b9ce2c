using System.Collections.Generic;
using UnityEngine;

namespace NaturalWeather
{
    // The recordings that the mod carries, and the clips it has loaded from them.
    //
    // The first time something asks, every recording starts loading, and a
    // loaded clip is kept. `Clip` returns null on any frame a recording is
    // still loading, and whatever asks copes with that.
    //
    // If the recordings are missing or unreadable the mod is silent; it never
    // throws.
    internal static class Recordings
    {
        const string Mod = "NaturalWeather";

        static readonly List<string> names = new List<string>();
        static readonly Dictionary<string, AudioClip> found = new Dictionary<string, AudioClip>();
        static bool asked, gone;

        // Any failure - Keystone missing, or no recordings - means no sounds.
        static void Ask()
        {
            if (asked) return;
            // Set before trying, so a failed first attempt is never retried.
            asked = true;

            try
            {
                AskAll();
            }
            catch (System.Exception)
            {
                // Permanent: every later Clip returns null.
                gone = true;
            }
        }

        // Lists the recordings and starts loading each: the rain and wind
        // loops stream, the rest load whole.
        static void AskAll()
        {
            foreach (string n in Keystone.Sounds.Names(Mod))
            {
                names.Add(n);
                if (n.StartsWith("rain-", System.StringComparison.Ordinal)
                    || n.StartsWith("wind-", System.StringComparison.Ordinal))
                    Keystone.Sounds.Stream(Mod, n, delegate(AudioClip c) { });
                else
                    Keystone.Sounds.Get(Mod, n, delegate(AudioClip c) { });
            }
        }

        // The clip for `name`, or null - progressive, returning null on any
        // frame a clip is still loading and the clip once it is ready. A
        // null is not cached, so the recording is found when it arrives.
        public static AudioClip Clip(string name)
        {
            AudioClip c;
            // A cached clip that Unity has destroyed compares equal to null and is fetched again.
            if (found.TryGetValue(name, out c) && c != null) return c;

            Ask();
            if (gone || names.Count == 0) return null;

            // Any exception here silences all recordings from then on.
            try { c = Ready(name); }
            catch (System.Exception) { gone = true; return null; }
            if (c != null) found[name] = c;
            return c;
        }

        static AudioClip Ready(string name)
        {
            return Keystone.Sounds.Ready(Mod, name);
        }

        // The clips whose names start with `start`, in the order the recordings
        // are listed in - progressively, so a clip still loading is left out and
        // arrives in a later call.
        public static List<AudioClip> Starting(string start)
        {
            Ask();
            List<AudioClip> clips = new List<AudioClip>();
            foreach (string n in names)
            {
                // An empty `start` matches every recording.
                if (!n.StartsWith(start, System.StringComparison.Ordinal)) continue;
                // Goes through Clip, so each call polls the clips still loading.
                AudioClip c = Clip(n);
                if (c != null) clips.Add(c);
            }
            return clips;
        }
    }
}
