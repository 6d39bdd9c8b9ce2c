// Stand-in for the game's events (GameEvents, EventVoid, EventData<T>, EventReport): each event keeps
// a real list of handlers; Fire calls them in order, and one that throws is logged and passed over.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GameEvents
{
    public static readonly EventVoid onGamePause = new EventVoid("onGamePause");
    public static readonly EventVoid onGameUnpause = new EventVoid("onGameUnpause");
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>("onGameSceneLoadRequested");
    public static readonly EventData<EventReport> onCrashSplashdown = new EventData<EventReport>("onCrashSplashdown");
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public readonly string name;

    public EventVoid(string name) { this.name = name; }
    public int Count => handlers.Count;
    public void Add(OnEvent evt) { if (!handlers.Contains(evt)) handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }

    public void Fire()
    {
        foreach (OnEvent h in handlers.ToArray())
        {
            try { h(); }
            catch (Exception e) { Debug.LogError("[" + name + "] a handler threw: " + e); }
        }
    }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public readonly string name;

    public EventData(string name) { this.name = name; }
    public int Count => handlers.Count;
    public void Add(OnEvent evt) { if (!handlers.Contains(evt)) handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }

    public void Fire(T data)
    {
        foreach (OnEvent h in handlers.ToArray())
        {
            try { h(data); }
            catch (Exception e) { Debug.LogError("[" + name + "] a handler threw: " + e); }
        }
    }
}

// What happened to a part.
public class EventReport
{
    public Part origin;
    public string msg;

    public EventReport(Part origin, string msg) { this.origin = origin; this.msg = msg; }
}
