// Stand-in for the game's scenes: GameScenes, HighLogic (the scene loaded) and the KSPAddon attribute
// that marks the plug-in's classes to create per scene (Game.LoadScene in Boot.cs creates them).
using System;

public enum GameScenes { LOADING = 0, MAINMENU = 2, SPACECENTER = 5, EDITOR = 6, FLIGHT = 7, TRACKSTATION = 8 }

public static class HighLogic
{
    public static GameScenes LoadedScene { get; internal set; } = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    // The scene to create the class in; Instantly: at load; FlightAndKSC (-3): flight and space centre.
    public enum Startup { FlightAndKSC = -3, Instantly = -2, MainMenu = 2, SpaceCentre = 5, Flight = 7 }

    public Startup startup;
    public bool once;                         // created only the first time

    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }

    public bool In(GameScenes scene)
    {
        switch (startup)
        {
            case Startup.FlightAndKSC: return scene == GameScenes.FLIGHT || scene == GameScenes.SPACECENTER;
            case Startup.Instantly: return scene == GameScenes.LOADING;
            default: return (int)startup == (int)scene;
        }
    }
}
