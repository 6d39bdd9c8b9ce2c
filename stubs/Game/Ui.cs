// Stand-in for the game's on-screen messages (ScreenMessages): each message posted is kept, with
// when it was posted, in a list a test or the example can read. KSP.UI.Screens holds the game's
// toolbar (ApplicationLauncher), here only so the namespace the plug-in imports exists.
using System.Collections.Generic;
using UnityEngine;

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public class ScreenMessage
{
    public string message;
    public float duration;
    public ScreenMessageStyle style;
    public float startTime;                   // real seconds since start
}

public static class ScreenMessages
{
    public static readonly List<ScreenMessage> Posted = new List<ScreenMessage>();

    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        var m = new ScreenMessage { message = message, duration = duration, style = style, startTime = Time.realtimeSinceStartup };
        Posted.Add(m);
        Debug.Log("[Screen] " + message);
        return m;
    }
}

namespace KSP.UI.Screens
{
    // The toolbar: no buttons are asked for yet.
    public class ApplicationLauncher : MonoBehaviour { }
}
