// Stand-in for the engine's small services: Application, Debug (to the console) and
// Physics (ray casts answered by a hook the game's stand-in sets; no hit by default).
using System;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application
    {
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Collider : Component { }

    // Keeps the velocity the game's stand-in gives it.
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        // Set by the game's stand-in (its terrain and parts): (origin, unit direction, max distance,
        // layer mask, out hit) -> hit or not.
        public delegate bool RaycastHook(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, out RaycastHit hit);
        public static RaycastHook Hook;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            return Hook != null && direction.sqrMagnitude > 0f && Hook(origin, direction.normalized, maxDistance, layerMask, out hitInfo);
        }
    }
}
