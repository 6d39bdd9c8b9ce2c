using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace NaturalWeather {
  /// <summary>How a world's atmosphere behaves.</summary>
  internal sealed class Climate {
    /// <summary>
    /// Keyed by body name, then by field name. It stays null until Given has read the database, and
    /// Of applies no overrides before then.
    /// </summary>
    private static Dictionary<string, Dictionary<string, float>> given;

    /// <summary>
    /// Starts from the built-in or guessed climate. It then overwrites only those public float
    /// fields whose names match a configured key exactly, passing silently over unknown keys and
    /// fields of other types.
    /// </summary>
    public static Climate Of(CelestialBody body) {
      Climate made = Builtin(body);
      Dictionary<string, float> ours;
      if (body != null && given != null && given.TryGetValue(body.bodyName, out ours)) {
        foreach (KeyValuePair<string, float> field in ours) {
          FieldInfo f = typeof(Climate).GetField(field.Key, BindingFlags.Instance | BindingFlags.Public);
          if (f != null && f.FieldType == typeof(float)) f.SetValue(made, field.Value);
        }
      }
      return made;
    }

    /// <summary>Worlds' own opinions, read when the game's database is loaded.</summary>
    internal static void Given() {
      // Reads only once; a later call does nothing, even if the database has changed since.
      if (given != null || GameDatabase.Instance == null) return;
      Dictionary<string, Dictionary<string, float>> dict = new Dictionary<string, Dictionary<string, float>>();
      foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("NATURAL_WEATHER_CLIMATE")) {
        string name = node.GetValue("body");
        if (string.IsNullOrEmpty(name)) continue;
        Dictionary<string, float> values;
        // Several nodes naming the same body merge into one set, and a key given twice keeps the
        // value read last.
        if (!dict.TryGetValue(name, out values)) dict[name] = values = new Dictionary<string, float>();
        foreach (ConfigNode.Value v in node.values) {
          if (v.name == "body") continue;
          float amount;
          // The invariant culture makes a decimal point read the same under any locale. A value
          // that does not parse is dropped, and the built-in one stays.
          if (float.TryParse(v.value, NumberStyles.Float, CultureInfo.InvariantCulture, out amount)) values[v.name] = amount;
        }
      }
      given = dict;
      // Worlds made before the database was read hold climates without the overrides, so they are
      // asked again.
      if (dict.Count > 0) World.ClimatesAgain();
    }

    /// <summary>The worlds as written here; anything else gets a guess from its look.</summary>
    private static Climate Builtin(CelestialBody body) {
      // A null body matches no name and ends in the airless branch below.
      string name = body != null ? body.bodyName : "";
      switch (name) {
        case "Kerbin": return new Climate();
        case "Laythe": return new Climate { Wet = 1.15f, Trade = 6, Wester = 8, Jet = 25, JetHeight = 8000, Storms = 0.75f, Tops = 9000, Fogs = 1.4f, Systems = 300000 };
        case "Duna": return new Climate { Wet = 0.12f, Trade = 4, Wester = 7, Jet = 25, JetHeight = 7000, Storms = 0, Lightning = 0, Fogs = 0.2f, Dusty = 1, Tops = 9000, Systems = 450000, Cumulus = 0.15f, Water = 0 };
        case "Eve": return new Climate {
          Wet = 1.4f, Trade = 1.2f, Wester = 1.5f, Jet = 70, JetHeight = 22000, Storms = 0.35f, Lightning = 0.6f, Fogs = 0.5f,
          Deck = 1, DeckBase = 4000, DeckTop = 12000, Tops = 26000, Calm = 0.3f, Systems = 500000, Water = 0, Cumulus = 0.2f,
          UnderDeck = 0.5f, UnderDeckBase = 1500, UnderDeckTop = 3500, UnderDeckWater = 0.4f
        };
        case "Jool": return new Climate {
          Wet = 1, Trade = 30, Wester = 40, Jet = 140, JetHeight = 60000, Storms = 0.7f, Lightning = 1, Fogs = 0,
          Deck = 1, DeckBase = 20000, DeckTop = 90000, Tops = 120000, Bands = 120, Rough = 2.5f, Systems = 2000000, Water = 0, Cumulus = 0,
          UnderDeck = 1, UnderDeckBase = 0, UnderDeckTop = 15000, UnderDeckWater = 0.8f
        };
      }
      Climate plain = new Climate();
      if (body == null || !body.atmosphere) {
        plain.Wet = 0;
        return plain;
      }
      // Heights scale with atmosphere depth against 70 km, held between 0.3 and 3 times. A 35 km
      // atmosphere gives 0.5, putting the jet at 5000 m and the tops at 5500 m.
      double scale = Math.Max(0.3, Math.Min(3, body.atmosphereDepth / 70000.0));
      plain.JetHeight = (float)(10000 * scale);
      plain.Tops = (float)(11000 * scale);
      // An airy world without an ocean gets a dry, dusty set; one with an ocean keeps the
      // defaults.
      if (!body.ocean) {
        plain.Wet = 0.25f;
        plain.Storms = 0.2f;
        plain.Dusty = 0.5f;
        plain.Fogs = 0.3f;
        plain.Water = 0;
        plain.Cumulus = 0.3f;
      }
      return plain;
    }

    /// <summary>How much dust the wind raises.</summary>
    public float Dusty;

    /// <summary>How much of the sky is covered by a cloud deck.</summary>
    public float Deck;

    /// <summary>How many bands the clouds are drawn into.</summary>
    public float Bands;

    /// <summary>How much of the sky is covered by the under-deck.</summary>
    public float UnderDeck;

    /// <summary>How much water vapour there is, and so how much weather of every kind.</summary>
    public float Wet = 1;

    /// <summary>The strength of the trade belt.</summary>
    public float Trade = 5;

    /// <summary>The strength of the westerlies.</summary>
    public float Wester = 7;

    /// <summary>The speed of the jet stream.</summary>
    public float Jet = 30;

    /// <summary>The height of the jet stream.</summary>
    public float JetHeight = 10000;

    /// <summary>How readily storms become hurricanes.</summary>
    public float Storms = 1;

    /// <summary>How much lightning storms make.</summary>
    public float Lightning = 1;

    /// <summary>How often fog forms.</summary>
    public float Fogs = 1;

    /// <summary>The bottom of the cloud deck.</summary>
    public float DeckBase = 4000;

    /// <summary>The top of the cloud deck.</summary>
    public float DeckTop = 12000;

    /// <summary>The height of the tallest clouds.</summary>
    public float Tops = 11000;

    /// <summary>How large storm systems are.</summary>
    public float Systems = 350000;

    /// <summary>How calm the winds are between storms.</summary>
    public float Calm = 1;

    /// <summary>How ragged the atmosphere is even in fair weather.</summary>
    public float Rough = 1;

    /// <summary>How much water there is to go on cumulus.</summary>
    public float Water = 1;

    /// <summary>How much cumulus froths up in the tropics.</summary>
    public float Cumulus = 1;

    /// <summary>How active the low decks are.</summary>
    public float Low = 1;

    /// <summary>How active the mid-level decks are.</summary>
    public float Middle = 1;

    /// <summary>How active the high decks are.</summary>
    public float High = 1;

    /// <summary>The bottom of the under-deck.</summary>
    public float UnderDeckBase = 1500;

    /// <summary>The top of the under-deck.</summary>
    public float UnderDeckTop = 3500;

    /// <summary>How often the under-deck is raining rather than merely present.</summary>
    public float UnderDeckWater = 0.4f;
  }
}
