/*
 * Binds each tunable to a BepInEx ConfigFile and lets values sent by a host replace the local ones
 * when they are read. Bind must run before any other member is used, because the static fields and
 * the All list are filled only there. A host calls Snapshot to turn its synced entries into a
 * semicolon-separated key=value string. A client passes that string to ApplySnapshot, which stores
 * each value as an override, and ClearOverrides drops the overrides to return to local values. The
 * accessors read Setting<T>.Value, so they see whichever value is in force.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;

namespace EnhancedCoilhead {
  // A config value that can be synced from the host. ConfigEntry.Value stays the local
  // value; all gameplay reads go through Setting<T>.Value, which uses a host-broadcast
  // override when one is present.
  internal abstract class SyncedSetting {
    /// <summary>
    /// Built as "Section.Key", for example "Chase.Damage" would be "Combat.Damage"; snapshots and
    /// IsSynced match settings by this string.
    /// </summary>
    public string Key;
    /// <summary>
    /// When false, Snapshot leaves the setting out and ApplySnapshot ignores any value sent for it.
    /// </summary>
    public bool Synced;
    public abstract string Serialize();
    public abstract void SetOverride(string s);
    public abstract void ClearOverride();
    public abstract bool HasOverride { get; }
  }

  internal sealed class Setting<T> : SyncedSetting {
    public readonly ConfigEntry<T> Entry;
    /// <summary>
    /// Read only while _hasOverride is true; ClearOverride leaves the old value here, but Value
    /// ignores it.
    /// </summary>
    T _override;
    bool _hasOverride;

    public Setting(ConfigEntry<T> entry, bool synced) {
      Entry = entry;
      Synced = synced;
      Key = entry.Definition.Section + "." + entry.Definition.Key;
    }

    public T Value => _hasOverride ? _override : Entry.Value;
    public override bool HasOverride => _hasOverride;
    /// <summary>
    /// Always writes the local Entry.Value, never the override, using the invariant culture so
    /// 1.15f becomes "1.15" even where the local decimal separator is a comma.
    /// </summary>
    public override string Serialize() => Convert.ToString(Entry.Value, CultureInfo.InvariantCulture);
    /// <summary>
    /// A value that cannot be converted throws before _hasOverride is set, so a bad string leaves
    /// any earlier override in place.
    /// </summary>
    public override void SetOverride(string s) {
      // The host's snapshot is serialized with the invariant culture, so it must be
      // parsed with the same culture.
      _override = (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture);
      _hasOverride = true;
    }
    /// <summary>
    /// Value falls back to Entry.Value from the next read on.
    /// </summary>
    public override void ClearOverride() => _hasOverride = false;
  }

  internal static class Tuning {
    public static Setting<float> ChaseSpeedMultiplier, WanderSpeed, NoticeRange;
    public static Setting<float> LoseAggroDistance, LoseAggroTime, MoveTimeBeforeCooldown, CooldownDuration;
    public static Setting<int> Damage;
    public static Setting<float> VolumeMultiplier, AudibleDistanceMultiplier;
    public static Setting<bool> SmartPatrol;
    public static Setting<float> PatrolMemory;
    public static Setting<bool> NoiseHearing;
    public static Setting<float> MinNoiseLoudness, MinVoiceLoudness, InvestigateTimeout;
    public static Setting<bool> LogNoises;
    public static Setting<bool> SmartTargeting;
    public static Setting<float> WatchedPenalty, IsolationRange, IsolationFactor, TargetHoldTime;

    /// <summary>
    /// Filled in registration order by Add, which sets the order of entries in Snapshot.
    /// </summary>
    public static readonly List<SyncedSetting> All = new List<SyncedSetting>();

    /// <summary>
    /// Each setting is synced unless the caller passes synced: false.
    /// </summary>
    static Setting<T> Add<T>(ConfigFile c, string section, string key, T def, string desc, bool synced = true) {
      var s = new Setting<T>(c.Bind(section, key, def, desc), synced);
      All.Add(s);
      return s;
    }

    /// <summary>
    /// With default values the string begins
    /// "Chase.ChaseSpeedMultiplier=1.15;Wander.WanderSpeed=6;..." and leaves out the three unsynced
    /// settings. The ';' goes before every entry except the first.
    /// </summary>
    public static string Snapshot() {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      foreach (SyncedSetting s in All) {
        if (!s.Synced) continue;
        if (sb.Length > 0) sb.Append(';');
        sb.Append(s.Key).Append('=').Append(s.Serialize());
      }
      return sb.ToString();
    }

    /// <summary>
    /// Returns how many values were applied. A piece with no '=' or an empty key is skipped, and
    /// the split happens at the first '='. Unknown or unsynced keys are ignored, and a value that
    /// fails to convert is logged and not counted. For example, "Combat.Damage=120;Foo=1;Noise="
    /// returns 1. Settings missing from the string keep whatever value they already had.
    /// </summary>
    public static int ApplySnapshot(string snapshot) {
      int n = 0;
      foreach (string kv in snapshot.Split(';')) {
        int i = kv.IndexOf('=');
        if (i <= 0) continue;
        string key = kv.Substring(0, i), val = kv.Substring(i + 1);
        foreach (SyncedSetting s in All) {
          if (!s.Synced || s.Key != key) continue;
          try { s.SetOverride(val); n++; }
          catch (Exception e) { Plugin.Log.LogWarning("[sync] bad value for " + key + ": " + val + " (" + e.Message + ")"); }
          // Stops at the first setting whose key matches, whether or not the conversion succeeded.
          break;
        }
      }
      return n;
    }

    /// <summary>
    /// Clears every registered setting, unsynced ones included, and reports whether any override
    /// was active beforehand.
    /// </summary>
    public static bool ClearOverrides() {
      bool had = false;
      foreach (SyncedSetting s in All) { if (s.HasOverride) had = true; s.ClearOverride(); }
      return had;
    }

    // Anything the host should be broadcasting?
    public static bool IsSynced(ConfigEntryBase entry) {
      string key = entry.Definition.Section + "." + entry.Definition.Key;
      foreach (SyncedSetting s in All) if (s.Key == key) return s.Synced;
      return false;
    }

    public static void Bind(ConfigFile c) {
      // Every setting is synced except the two audio settings and LogNoises, so each player keeps
      // their own value for those.
      ChaseSpeedMultiplier = Add(c, "Chase", "ChaseSpeedMultiplier", 1.15f, "Multiplier on chase speed (vanilla 1.0)");
      WanderSpeed = Add(c, "Wander", "WanderSpeed", 6f, "Speed while searching, not chasing (vanilla 6)");
      NoticeRange = Add(c, "Wander", "NoticeRange", 45f, "Distance at which it starts chasing a player with a clear path (vanilla 30)");
      LoseAggroDistance = Add(c, "Chase", "LoseAggroDistance", 40f, "Distance beyond which it may lose a target (vanilla 40)");
      LoseAggroTime = Add(c, "Chase", "LoseAggroTime", 9f, "Seconds out of sight and far away before giving up (vanilla 4.5)");
      MoveTimeBeforeCooldown = Add(c, "Cooldown", "MoveTimeBeforeCooldown", 9f, "Moving seconds before it needs to rest (vanilla 9)");
      CooldownDuration = Add(c, "Cooldown", "CooldownDuration", 6f, "Rest seconds after a chase burst (vanilla effectively 20)");
      Damage = Add(c, "Combat", "Damage", 90, "Damage per hit (vanilla 90)");
      VolumeMultiplier = Add(c, "Audio", "VolumeMultiplier", 1f,
        "Coil-Head volume, relative to the game's own level (Unity caps a source at 1.0, so values above the original level have no extra effect)", synced: false);
      AudibleDistanceMultiplier = Add(c, "Audio", "AudibleDistanceMultiplier", 1f,
        "Scales how far away its sounds can be heard (1 = vanilla, <1 = only when close, >1 = carries further)", synced: false);

      SmartPatrol = Add(c, "Patrol", "SmartPatrol", true, "Sweep AI nodes systematically instead of vanilla random search");
      PatrolMemory = Add(c, "Patrol", "PatrolMemory", 90f, "Seconds before an already-swept area is considered worth revisiting");

      NoiseHearing = Add(c, "Noise", "NoiseHearing", true, "Investigate noises (footsteps, dropped items, noisemakers)");
      MinNoiseLoudness = Add(c, "Noise", "MinNoiseLoudness", 0.3f, "Ignore noises quieter than this (turn on LogNoises to calibrate)");
      MinVoiceLoudness = Add(c, "Noise", "MinVoiceLoudness", 0.75f, "Voice chat is ignored unless at least this loud (game range 0.6 normal talking .. 0.9 shouting)");
      InvestigateTimeout = Add(c, "Noise", "InvestigateTimeout", 20f, "Seconds before giving up on reaching a noise");
      LogNoises = Add(c, "Noise", "LogNoises", false,
        "Log every noise heard (loudness, distance) for tuning", synced: false);

      SmartTargeting = Add(c, "Targeting", "SmartTargeting", true, "Choose victims by situation instead of just the closest player");
      WatchedPenalty = Add(c, "Targeting", "WatchedPenalty", 1.5f, "Score multiplier (>1 = worse victim) for players who are looking at it");
      IsolationRange = Add(c, "Targeting", "IsolationRange", 15f, "A player further than this from every teammate counts as isolated");
      IsolationFactor = Add(c, "Targeting", "IsolationFactor", 0.6f, "Score multiplier (<1 = better victim) for isolated players");
      TargetHoldTime = Add(c, "Targeting", "TargetHoldTime", 4f, "Minimum seconds to stay on a chosen victim (avoids flip-flopping)");
    }

    // Convenience accessors used by game logic.
    public static float Wander() => WanderSpeed.Value;
    public static float Notice() => NoticeRange.Value;
    public static float LoseDistance() => LoseAggroDistance.Value;
    public static float LoseTime() => LoseAggroTime.Value;
    public static float MoveTime() => MoveTimeBeforeCooldown.Value;
    public static float Cooldown() => CooldownDuration.Value;
    public static int HitDamage() => Damage.Value;
    /// <summary>
    /// Scales the game's own chase speed; for example, 10 × 1.15 = 11.5.
    /// </summary>
    public static float ChaseSpeed(float vanilla) => vanilla * ChaseSpeedMultiplier.Value;
  }

  /// <summary>
  /// Constants that identify the plugin.
  /// </summary>
  internal static class PluginInfo {
    public const string GUID = "com.cylalix.enhancedcoilhead";
    public const string NAME = "EnhancedCoilhead";
    public const string VERSION = "0.2.0";
  }
}
