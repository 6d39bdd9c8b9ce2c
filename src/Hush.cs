/*
 * Keeps registered audio sources and pauses the playing ones when the game pauses, then on unpause
 * resumes only those it paused itself. The game events are hooked once, through one Hooks
 * instance, on the first Add; a scene load drops the held list without resuming anything.
 */
namespace NaturalWeather
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    internal static class Hush
    {
        private static readonly List<AudioSource> sources = new List<AudioSource>();
        private static readonly List<AudioSource> held = new List<AudioSource>();
        internal static bool Paused { get; private set; }
        private static Hooks hooks;

        internal static void Add(AudioSource source)
        {
            if (source == null) return;
            if (hooks == null) { hooks = new Hooks(); GameEvents.onGamePause.Add(hooks.Pause);
                GameEvents.onGameUnpause.Add(hooks.Unpause); GameEvents.onGameSceneLoadRequested.Add(hooks.Scene); }
            // Destroyed Unity sources compare equal to null, so this prunes them before the
            // duplicate check.
            sources.RemoveAll(s => s == null);
            if (!sources.Contains(source)) sources.Add(source);
            // A playing source added mid-pause is held at once, so unpause resumes it too.
            if (Paused && source.isPlaying) { source.Pause(); held.Add(source); }
        }

        private static void OnPause()
        {
            Paused = true;
            sources.RemoveAll(s => s == null);
            // The held check stops a repeated pause event from listing a source twice.
            foreach (AudioSource source in sources)
                if (source.isPlaying && !held.Contains(source)) { source.Pause(); held.Add(source); }
        }

        private static void OnUnpause()
        {
            Paused = false;
            // Sources destroyed while paused are skipped.
            foreach (AudioSource source in held) if (source != null) source.UnPause();
            held.Clear();
        }

        private static void OnScene(GameScenes scene)
        {
            Paused = false;
            held.Clear();
            sources.RemoveAll(s => s == null);
        }
        private sealed class Hooks
        {
            internal void Pause() { OnPause(); }
            internal void Unpause() { OnUnpause(); }
            internal void Scene(GameScenes scene) { OnScene(scene); }
        }
    }
}
