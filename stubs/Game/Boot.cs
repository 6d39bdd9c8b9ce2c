// Stand-in for the game's start-up and scene loader (a sketch the start-up builds on): loads the
// plug-in assemblies, creates their [KSPAddon] classes per scene, and makes each scene's own objects
// (the clock, the warp, the sunlight, and in flight the flight camera with "Camera 00").
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public static class Game
{
    static readonly HashSet<Type> madeOnce = new HashSet<Type>();
    static bool started;

    // Records a plug-in assembly; once the game has started, its Instantly addons are made at once.
    public static void Load(Assembly plugin, string url = "")
    {
        int before = AssemblyLoader.loadedAssemblies.Count;
        AssemblyLoader.Add(plugin, url);
        if (started && AssemblyLoader.loadedAssemblies.Count > before) Addons(plugin, GameScenes.LOADING);
    }

    // The start: the clock (kept across scenes) and the Instantly addons. sun: the star the sky
    // turns about.
    public static void Start(CelestialBody sun)
    {
        started = true;
        HighLogic.LoadedScene = GameScenes.LOADING;
        if (Planetarium.fetch == null)
        {
            var go = new GameObject("Planetarium");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Planetarium>();
        }
        Planetarium.fetch.Sun = sun;
        foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies.ToArray()) Addons(a.assembly, GameScenes.LOADING);
    }

    // Leaves the scene (its objects go, save those kept) and loads the next: its own objects, then
    // setUp (the start-up makes craft there), then the scene's addons.
    public static void LoadScene(GameScenes scene, Action setUp = null)
    {
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        if (FlightDriver.Pause) FlightDriver.SetPause(false);
        Frames.UnloadScene();
        HighLogic.LoadedScene = scene;
        if (scene == GameScenes.FLIGHT || scene == GameScenes.SPACECENTER || scene == GameScenes.TRACKSTATION)
        {
            new GameObject("TimeWarp").AddComponent<TimeWarp>();
            new GameObject("SunLight").AddComponent<Sun>();
        }
        if (scene == GameScenes.FLIGHT)
        {
            new GameObject("CameraManager").AddComponent<CameraManager>();
            new GameObject("FlightDriver").AddComponent<FlightDriver>();
            FlightCamera.Create();
        }
        else if (scene == GameScenes.SPACECENTER)
        {
            // The scene's camera stands at the space centre, 10 m above the pad, looking east.
            var go = new GameObject("Camera 00");
            go.tag = "MainCamera";
            go.AddComponent<Camera>();
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home != null)
            {
                Worlds.Centre(home, Worlds.CentreLat, Worlds.CentreLon, Worlds.CentreAlt);
                Vector3d up = home.GetRelSurfaceNVector(Worlds.CentreLat, Worlds.CentreLon);
                Vector3d east = home.GetRelSurfaceNVector(Worlds.CentreLat, Worlds.CentreLon + 1e-4) - up;
                go.transform.rotation = Quaternion.LookRotation((Vector3)east.normalized, (Vector3)up);
            }
        }
        setUp?.Invoke();
        if (FlightCamera.fetch != null) FlightCamera.fetch.Follow();
        foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies.ToArray()) Addons(a.assembly, scene);
    }

    static void Addons(Assembly assembly, GameScenes scene)
    {
        Type[] types;
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
        foreach (Type t in types)
        {
            var addon = t.GetCustomAttribute<KSPAddon>();
            if (addon == null || !addon.In(scene) || !typeof(MonoBehaviour).IsAssignableFrom(t) || t.IsAbstract) continue;
            if (addon.once && !madeOnce.Add(t)) continue;
            try { new GameObject(t.Name).AddComponent(t); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
