/*
 * Scales crafting station build ranges and upgrade placement limits from synced settings. Each
 * result is computed from values captured once per prefab name, so repeated applies never
 * compound. ApplyAll runs after ZNetScene.Awake, whenever any setting changes, and when the server
 * syncs config. It first walks the scene's prefabs, capturing originals and writing new values,
 * then rewrites stations and extensions already built. Built objects are only touched if their
 * prefab name was captured. The override string becomes a case-insensitive map that replaces the
 * base-range multiplier for named prefabs, and the captured values are logged once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;

namespace TorsaNo.Features;

/// <summary>
/// Build range multiplier for crafting stations, applied per station prefab (everything still vanilla). Also loosens
/// upgrade placement: a station's upgrades only need less free space next to each other (optionally up to 0, same spot)
/// and may be farther away. Vanilla values of all stations are listed in the log the first time a world loads.
/// </summary>
internal static class StationTweaks
{
    private const string Section = "Crafting Stations";
    /// <summary>
    /// Baseline per prefab name, written only on first capture. For example, a captured range of 20
    /// with multiplier 1.5 gives 30 on every apply, not 30 and then 45.
    /// </summary>
    private static readonly Dictionary<string, StationOrig> StationOrigs = new();
    private static readonly Dictionary<string, ExtensionOrig> ExtensionOrigs = new();
    /// <summary>
    /// Replaced as a whole by ParseOverrides rather than edited in place.
    /// </summary>
    private static Dictionary<string, float> _overrides = new();
    private static bool _logged;

    public static ConfigEntry<float> BuildRangeMultiplier;
    public static ConfigEntry<float> RangePerUpgradeMultiplier;
    public static ConfigEntry<string> BuildRangeOverrides;
    public static ConfigEntry<float> UpgradeSpaceMultiplier;
    public static ConfigEntry<float> UpgradeMaxDistanceMultiplier;

    public static void Init()
    {
        BuildRangeMultiplier = ConfigHelper.BindSynced(Section, "BuildRangeMultiplier", 1f,
            "Multiplier for the base build range of all crafting stations (vanilla values are listed in the log on world load).",
            new AcceptableValueRange<float>(0.5f, 10f));
        RangePerUpgradeMultiplier = ConfigHelper.BindSynced(Section, "RangePerUpgradeMultiplier", 1f,
            "Multiplier for the extra build range each station upgrade adds.",
            new AcceptableValueRange<float>(0f, 10f));
        BuildRangeOverrides = ConfigHelper.BindSynced(Section, "BuildRangeOverrides", "",
            "Base build range in meters per station prefab, replacing the multiplier for that station. Example: piece_workbench=30, forge=25. Prefab names are listed in the log on world load.");
        UpgradeSpaceMultiplier = ConfigHelper.BindSynced(Section, "UpgradeSpaceMultiplier", 1f,
            "Multiplier for the free space a station upgrade needs from other upgrades (center to center). Lower = upgrades can be placed closer together. 0 = no spacing check.",
            new AcceptableValueRange<float>(0f, 2f));
        UpgradeMaxDistanceMultiplier = ConfigHelper.BindSynced(Section, "UpgradeMaxDistanceMultiplier", 1f,
            "Multiplier for how far an upgrade may be from its station.",
            new AcceptableValueRange<float>(0.5f, 3f));

        // Parsed before any apply so the first ApplyAll already sees the overrides.
        ParseOverrides();
        // The override text must be reparsed before applying, while the other settings only need a
        // reapply.
        BuildRangeOverrides.SettingChanged += (_, _) => { ParseOverrides(); ApplyAll(); };
        BuildRangeMultiplier.SettingChanged += (_, _) => ApplyAll();
        RangePerUpgradeMultiplier.SettingChanged += (_, _) => ApplyAll();
        UpgradeSpaceMultiplier.SettingChanged += (_, _) => ApplyAll();
        UpgradeMaxDistanceMultiplier.SettingChanged += (_, _) => ApplyAll();
        // Reapplies after a server sync so the received values take effect locally.
        SynchronizationManager.OnConfigurationSynchronized += (_, _) => ApplyAll();
    }

    /// <summary>
    /// Example: "piece_workbench=30, forge=abc" yields piece_workbench → 30 and a warning for
    /// forge. Zero or negative meters and entries with extra '=' are also warned about. Blank
    /// pieces, such as from a trailing comma, are skipped silently. For a duplicate name the last
    /// entry wins.
    /// </summary>
    private static void ParseOverrides()
    {
        var dict = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        foreach (string entry in BuildRangeOverrides.Value.Split(','))
        {
            string[] kv = entry.Split('=');
            if (kv.Length == 2 && float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && v > 0f)
                dict[kv[0].Trim()] = v;
            else if (entry.Trim().Length > 0)
                Plugin.Log.LogWarning($"[Crafting Stations] Ignoring invalid override '{entry.Trim()}' (expected name=meters)");
        }
        _overrides = dict;
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class ZNetSceneAwakePatch
    {
        /// <summary>
        /// Runs late among Awake postfixes so the prefab list is filled before originals are
        /// captured.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix() => ApplyAll();
    }

    private static void ApplyAll()
    {
        ZNetScene? scene = ZNetScene.instance;
        if (scene == null) return;

        // Prefabs are the only place where originals are captured.
        foreach (GameObject prefab in scene.m_prefabs)
        {
            if (prefab == null) continue;
            if (prefab.TryGetComponent(out CraftingStation station))
                ApplyStation(prefab.name, station, capture: true);
            // An upgrade needs its Piece because the spacing value lives there.
            if (prefab.TryGetComponent(out StationExtension extension) && prefab.TryGetComponent(out Piece piece))
                ApplyExtension(prefab.name, extension, piece, capture: true);
        }

        // built instances
        foreach (CraftingStation station in CraftingStation.m_allStations)
            if (station != null)
                ApplyStation(Utils.GetPrefabName(station.gameObject), station, capture: false);
        // Capture is off for built objects because their fields may already hold scaled values.
        // Names without a captured prefab are skipped.
        foreach (StationExtension extension in StationExtension.m_allExtensions)
            if (extension != null && extension.TryGetComponent(out Piece piece))
                ApplyExtension(Utils.GetPrefabName(extension.gameObject), extension, piece, capture: false);

        LogOnce();
    }

    private static void ApplyStation(string name, CraftingStation s, bool capture)
    {
        if (!StationOrigs.TryGetValue(name, out StationOrig orig))
        {
            if (!capture)
                return;
            StationOrigs[name] = orig = new StationOrig { Range = s.m_rangeBuild, PerLevel = s.m_extraRangePerLevel };
        }

        // An override replaces the base range outright and ignores BuildRangeMultiplier. The
        // per-upgrade range is still multiplied.
        s.m_rangeBuild = _overrides.TryGetValue(name, out float o) ? o : orig.Range * BuildRangeMultiplier.Value;
        s.m_extraRangePerLevel = orig.PerLevel * RangePerUpgradeMultiplier.Value;
        s.m_updateExtensionTimer = 2f;
    }

    private static void ApplyExtension(string name, StationExtension e, Piece p, bool capture)
    {
        if (!ExtensionOrigs.TryGetValue(name, out ExtensionOrig orig))
        {
            if (!capture)
                return;
            ExtensionOrigs[name] = orig = new ExtensionOrig { Space = p.m_spaceRequirement, MaxDistance = e.m_maxStationDistance };
        }

        // A multiplier of 0 makes the space requirement 0, so upgrades may share one spot.
        p.m_spaceRequirement = orig.Space * UpgradeSpaceMultiplier.Value;
        e.m_maxStationDistance = orig.MaxDistance * UpgradeMaxDistanceMultiplier.Value;
    }

    private static void LogOnce()
    {
        // Waits until at least one station has been captured. After that, logging happens once per
        // process, not once per world.
        if (_logged || StationOrigs.Count == 0)
            return;
        _logged = true;
        Plugin.Log.LogInfo($"[{Section}] Vanilla stations (prefab: build range + per upgrade): " +
            string.Join(", ", StationOrigs.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}: {kv.Value.Range:0.#}+{kv.Value.PerLevel:0.#}")));
        Plugin.Log.LogInfo($"[{Section}] Vanilla upgrades (prefab: space needed / max distance to station): " +
            string.Join(", ", ExtensionOrigs.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}: {kv.Value.Space:0.##}/{kv.Value.MaxDistance:0.#}")));
    }

    /// <summary>
    /// Captured vanilla numbers; being structs, they are stored by value in the dictionaries.
    /// </summary>
    private struct StationOrig { public float Range; public float PerLevel; }
    private struct ExtensionOrig { public float Space; public float MaxDistance; }
}
