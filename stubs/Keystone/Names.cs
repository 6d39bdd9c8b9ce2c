// Stand-in for the shared mod library's helpers for the game's objects by name (Keystone.Names) and
// its water rail (Keystone.Water, IWater).
using UnityEngine;

namespace Keystone
{
    public static class Names
    {
        /// <summary>The camera of that name, or null; with enabledOnly, only one that is drawing.</summary>
        public static Camera CameraNamed(string name, bool enabledOnly)
        {
            foreach (Camera c in Object.FindObjectsOfType<Camera>())
                if (c != null && c.name == name && (!enabledOnly || c.enabled)) return c;
            return null;
        }

        /// <summary>Whether an object is there and bears that name.</summary>
        public static bool Is(Object o, string name) => o != null && o.name == name;
    }

    /// <summary>What a water provider (a sea mod) answers.</summary>
    public interface IWater
    {
        /// <summary>The sea's surface height at a world position, metres above sea level.</summary>
        float HeightAt(Vector3d world);
    }

    public static class Water
    {
        /// <summary>The one water provider; null for none (a flat sea at 0).</summary>
        public static IWater Provider;
        public static float HeightAt(Vector3d world) => Provider != null ? Provider.HeightAt(world) : 0f;
    }
}
