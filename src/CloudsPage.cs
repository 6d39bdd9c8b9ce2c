/*
 * Builds the mod's settings page once the game reaches the main menu. CloudsPageAtStart calls Page
 * and then destroys itself. Page finds or registers the page through Kit, and AddTo adds a heading
 * and the cloud controls in order, keeping them in static fields for the rest of the mod to read.
 * AddTo remembers the page it filled, so a second call for that page adds nothing. A different
 * page is filled again, and the static fields then point at its controls.
 */
using System;
using KSP.UI.Screens;
using UnityEngine;
using Keystone;

namespace NaturalWeather
{
    /// <summary>The Clouds page: its toggles, choice and sliders.</summary>
    public static class CloudsPage
    {
        /// <summary>
        /// Set by AddTo and null until then, which Wanted treats as on.
        /// </summary>
        public static Toggle On, Shadows, HideEve, Heaps, Made, Stirred;
        public static Choice Quality;
        public static Slider Amount, Thickness, Brightness;

        /// <summary>
        /// The page AddTo filled last.
        /// </summary>
        private static Mod added;

        private static void Faster(Mod page)
        {
            page.Faster(Quality, "lower");
        }

        /// <summary>Adds this page's controls to a page, once for each page.</summary>
        public static void AddTo(Mod page)
        {
            // A null page, or the page already filled, is ignored.
            if (page == null || page == added) return; added = page;
            page.Heading("Clouds");
            On = page.Toggle("clouds", "Clouds", true,
                "Clouds of the mod's own, drawn as real volumes that the light goes into: heaps, sheets, storm towers and high wisps, where the weather has them, with their shadows on the ground. Seen from below, from inside as you fly through them, and from orbit. (A shader of the mod's own, packed for the game's OpenGL on a Mac or Linux and built for Direct3D on Windows.) Off: EVE's clouds are drawn instead where EVE is installed, Blackrack's volumetric clouds too, and the rest of the weather goes on as before: the wind on craft, rain, lightning, ice, fog and all. With Blackrack's clouds the weather near you goes by his: the rain falls, craft ice up and are struck, and the light dims under his clouds and his storms; the weather's own rain and wet ground are drawn in place of his (his lightning and his drops on a cockpit's windows are left as they are).");
            // Defaults to index 1 of the three choices, "middle".
            Quality = page.Choice("cloudquality", "Cloud detail", 1,
                new[] { "lower", "middle", "higher" },
                "How finely the clouds are drawn: more steps through each and a larger picture of them cost more time each frame.");
            Amount = page.Slider("cloudamount", "How much cloud", 1f, 0f, 2f,
                "", 2, "More or less cloud than the weather says: 1 as it says.");
            Thickness = page.Slider("cloudthick", "How thick", 1f, 0.3f, 3f, "", 2,
                "How dense a cloud is inside: thicker clouds are darker underneath and hide more.");
            Brightness = page.Slider("cloudlight", "How bright", 1f, 0.3f, 2f, "", 2,
                "How bright the clouds are in the light they are in.");
            Stirred = page.Toggle("cloudstir", "A craft stirs the cloud it goes through", true,
                "The craft you fly leaves a wake in cloud: the cloud dragged a little way after it, rolled up and stirred along its path, and a hole where its engines burnt the cloud off. It closes over in some minutes.");
            Shadows = page.Toggle("cloudshadows", "Their shadows", true,
                "The clouds' shadows on the ground, on buildings and on craft, as the sun throws them.");
            Made = page.Toggle("cloudsmade", "Heaps built of lumps", true,
                "Fair-weather heaps, and the taller ones, are shapes made beforehand of lumps upon lumps (a turret or several on a level base, lumps on the turrets, lumps on those), read by the shader, with smaller lumps carved at the pixel: cauliflowers. Off: every cloud carved from noise, as before 0.3.0 (smooth shards).");
            // Any exception from Faster is ignored, so Heaps and HideEve are still added after it.
            try { Faster(page); } catch (Exception) { }
            Heaps = page.Toggle("cloudheaps", "Nearest heaps made as smoke is made (a trial)", false,
                "A trial, off unless you turn it on. The three fair-weather heaps nearest you are built of rising thermals in Volumetric Explosions' own engine (0.6.3 or later), as its smoke is, and lit through a grid: real billows. They take about two minutes to fill out, cost a few frames a second, and do not yet sit well among the clouds drawn round them (a level line at the clouds' base, and bits of the drawn clouds in front).");
            HideEve = page.Toggle("cloudshideeve", "Hide EVE's clouds where these are drawn", true,
                "Where these clouds are drawn, EVE's flat cloud layer, its puffs and its cloud shadows are hidden on that world, so that there are not two skies of cloud; and Blackrack's volumetric clouds, with what comes with them (his rain, his drops on the cockpit's windows, his sounds and his wet ground). EVE's city lights are left alone.");
        }

        /// <summary>Finds or registers the mod's page and adds this page's
        /// controls to it, unless they are already on the registered page.</summary>
        public static void Page()
        {
            // Returns early only when the page filled before is still the one registered under its
            // name; otherwise the page is found or registered and filled.
            if (added != null && Kit.Find(added.Name) == added) return;
            // Registers a page only when none of that name exists.
            var p = Kit.Find("Natural Weather"); if (p == null) p = Kit.Register("Natural Weather", "0.8.0", "Weather for the worlds with air.");
            AddTo(p);
        }

        public static bool Wanted
        {
            // (bool)On reads the toggle's current setting.
            get { return On == null || (bool)On; }   // until the page exists, on
        }
    }

    /// <summary>Makes the page at the main menu, then goes.</summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class CloudsPageAtStart : MonoBehaviour
    {
        /// <summary>
        /// With true as the second argument of KSPAddon, this object is made only the first time
        /// the main menu is reached, so the page is built once and the object is then removed.
        /// </summary>
        void Start()
        {
            NaturalWeather.CloudsPage.Page();
            Destroy(gameObject);
        }
    }
}
