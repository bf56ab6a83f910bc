/*
 * Places cosmetic items on a player model. Each passive effect definition gets a per-user
 * adjustment (offset, rotation, size, optional colour), stored as one config string and combined
 * with the definition's default placement. Init binds one entry per passive definition and parses
 * it into memory. SetLocalAdjust changes only memory; SaveLocalAdjust writes the string back.
 * Spawn attaches a WearableFollower, which reads the adjustment through a delegate every
 * LateUpdate and positions the item from a bone it finds. Old crown settings in the Mythic section
 * are moved into the crown's entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Reptile;
using UnityEngine;

namespace BRCGambling;

public struct Placement
{
    public Vector3 Offset;
    public Vector3 Rotation;

    public float Scale;

    /// <summary>
    /// A null colour means the follower falls back to its default colour.
    /// </summary>
    public Color? Color;

    /// <summary>
    /// A default struct would have scale 0, so Neutral sets it to 1.
    /// </summary>
    public static Placement Neutral => new Placement { Scale = 1 };
}

public static class Wearables
{
    public const float MaxOffset = 2.5f;
    public const float MinScale = 0.25f;
    public const float MaxScale = 3f;

    private static ConfigFile config;

    /// <summary>
    /// Only passive definitions get entries, so SaveLocalAdjust does nothing for any other ID.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<string>> saved = new Dictionary<string, ConfigEntry<string>>();
    private static readonly Dictionary<string, Placement> localAdjust = new Dictionary<string, Placement>();

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Init(ConfigFile cfg)
    {
        config = cfg;
        foreach (EffectDefinition def in EffectRegistry.All.Values)
        {
            if (!def.IsPassive) continue;
            ConfigEntry<string> entry = cfg.Bind("Wearable placement", def.Id, "",
                "Your adjustment for this item (set in-game with Adjust). Format: x,y,z | tilt,turn,roll | size | #colour");
            saved[def.Id] = entry;
            localAdjust[def.Id] = Parse(entry.Value);
        }

        // This must run after the loop, because the migration looks up the crown's entry in saved.
        MigrateOldCrownSettings(cfg);
    }

    /// <summary>
    /// Unknown IDs fall back to Neutral.
    /// </summary>
    public static Placement GetLocalAdjust(string id) => localAdjust.TryGetValue(id, out Placement adjust) ? adjust : Placement.Neutral;

    /// <summary>
    /// The value is clamped but not written to config; SaveLocalAdjust has to follow to keep it.
    /// </summary>
    public static void SetLocalAdjust(string id, Placement p) => localAdjust[id] = Clamp(p);

    public static void SaveLocalAdjust(string id)
    {
        if (!saved.TryGetValue(id, out ConfigEntry<string> entry)) return;

        Placement p = GetLocalAdjust(id);

        // A neutral adjustment is stored as an empty string, which Parse turns back into Neutral.
        entry.Value = IsNeutral(p) ? "" : Format(p);

        EffectDefinition def = EffectRegistry.Get(id);
        if (def != null)
        {
            Placement combined = Combine(def, p);
            GamblingPlugin.Log?.LogInfo($"[Wearables] {id}: offset {FormatVector(combined.Offset)}, rotation {FormatVector(combined.Rotation)}, scale {combined.Scale.ToString("0.##", Inv)}");
        }
    }

    public static void ResetLocalAdjust(string id)
    {
        localAdjust[id] = Placement.Neutral;
        SaveLocalAdjust(id);
    }

    /// <summary>
    /// Offset and rotation must match exactly, while scale is compared approximately.
    /// </summary>
    private static bool IsNeutral(Placement p) => p.Offset == Vector3.zero && p.Rotation == Vector3.zero && Mathf.Approximately(p.Scale, 1f) && !p.Color.HasValue;

    /// <summary>
    /// Offsets and rotations add and scales multiply before clamping. For example, a definition
    /// scale of 2 times an adjustment of 2 gives 4, which is clamped to 3. Colour comes only from
    /// the adjustment.
    /// </summary>
    public static Placement Combine(EffectDefinition def, Placement adjust) => new Placement
    {
        Offset = def.WearOffset + adjust.Offset,
        Rotation = def.WearRotation + adjust.Rotation,
        Scale = Mathf.Clamp(def.WearScale * adjust.Scale, MinScale, MaxScale),
        Color = adjust.Color
    };

    public static Placement Clamp(Placement p)
    {
        p.Offset = new Vector3(Mathf.Clamp(p.Offset.x, -MaxOffset, MaxOffset), Mathf.Clamp(p.Offset.y, -MaxOffset, MaxOffset), Mathf.Clamp(p.Offset.z, -MaxOffset, MaxOffset));

        // Wraps each angle into the range -180 to 180. For example, 270 becomes 450, which repeats
        // to 90, minus 180 gives -90.
        p.Rotation = new Vector3(Mathf.Repeat(p.Rotation.x + 180f, 360f) - 180f, Mathf.Repeat(p.Rotation.y + 180f, 360f) - 180f, Mathf.Repeat(p.Rotation.z + 180f, 360f) - 180f);
        // A zero or negative scale is treated as 1 before clamping to the 0.25 to 3 range.
        p.Scale = Mathf.Clamp(p.Scale <= 0f ? 1f : p.Scale, MinScale, MaxScale);
        return p;
    }

    /// <summary>
    /// Produces a string like "0,0.2,0|10,0,0|1.5|#FF0000", with up to three decimals in invariant
    /// culture so it reads back the same under any locale.
    /// </summary>
    public static string Format(Placement p)
    {
        string text = FormatVector(p.Offset) + "|" + FormatVector(p.Rotation) + "|" + p.Scale.ToString("0.###", Inv);
        if (p.Color.HasValue) text += "|#" + ColorUtility.ToHtmlStringRGB(p.Color.Value);
        return text;
    }

    /// <summary>
    /// Fields are read from the left and each one is optional. A bad vector becomes zero, a bad
    /// scale stays 1 and a bad colour stays null. The result is then clamped.
    /// </summary>
    public static Placement Parse(string text)
    {
        Placement p = Placement.Neutral;
        if (string.IsNullOrWhiteSpace(text)) return p;

        try
        {
            string[] parts = text.Split('|');
            if (parts.Length > 0) p.Offset = ParseVector(parts[0]);
            if (parts.Length > 1) p.Rotation = ParseVector(parts[1]);
            if (parts.Length > 2 && float.TryParse(parts[2].Trim(), NumberStyles.Float, Inv, out float s)) p.Scale = s;
            if (parts.Length > 3 && ColorUtility.TryParseHtmlString(parts[3].Trim(), out Color c)) p.Color = c;
        }
        catch (Exception)
        {
            return Placement.Neutral;
        }

        return Clamp(p);
    }

    private static string FormatVector(Vector3 v) => v.x.ToString("0.###", Inv) + "," + v.y.ToString("0.###", Inv) + "," + v.z.ToString("0.###", Inv);

    private static Vector3 ParseVector(string s)
    {
        string[] parts = s.Split(',');
        // Anything other than exactly three components becomes a zero vector.
        if (parts.Length != 3) return Vector3.zero;
        return new Vector3(ParseFloat(parts[0]), ParseFloat(parts[1]), ParseFloat(parts[2]));
    }

    /// <summary>
    /// Unparsable text, NaN and infinity all become 0.
    /// </summary>
    private static float ParseFloat(string x) => float.TryParse(x.Trim(), NumberStyles.Float, Inv, out float v) && !float.IsNaN(v) && !float.IsInfinity(v) ? v : 0f;

    /// <summary>
    /// The adjust and defaultColor delegates are read every frame, so later changes show without
    /// respawning. Returns null when the prefab is not cached.
    /// </summary>
    public static GameObject Spawn(EffectDefinition def, Transform playerRoot, Func<Placement> adjust, Func<Color> defaultColor)
    {
        if (def == null || playerRoot == null) return null;
        if (!GamblingPlugin.CachedPrefabs.TryGetValue(def.PrefabName, out GameObject prefab)) return null;

        GameObject inst = UnityEngine.Object.Instantiate(prefab, playerRoot);
        WearableFollower follower = inst.AddComponent<WearableFollower>();
        follower.Setup(def, playerRoot, prefab.transform.localScale, adjust, defaultColor);
        return inst;
    }

    public static void ApplyColor(EffectDefinition def, GameObject obj, Color color)
    {
        // Only materials whose name starts with RecolorMaterial are tinted; reading r.materials
        // gives this renderer its own material instances.
        if (def == null || obj == null || string.IsNullOrEmpty(def.RecolorMaterial)) return;

        foreach (Renderer r in obj.GetComponentsInChildren<Renderer>())
            foreach (Material m in r.materials)
                if (m.name.StartsWith(def.RecolorMaterial, StringComparison.Ordinal))
                    m.color = color;
    }

    private static void MigrateOldCrownSettings(ConfigFile cfg)
    {
        // The fallbacks are the old default values, so Take returns null for any key left at its
        // default.
        float? oldY = Take(cfg, "HeightOffset", 1.5f);
        float? oldTilt = Take(cfg, "RotationX", -15f);
        float? oldTurn = Take(cfg, "RotationY", 0f);
        // Saving writes out the removal of the old keys.
        cfg.Save();

        if (!oldY.HasValue && !oldTilt.HasValue && !oldTurn.HasValue) return;
        // Runs only when the crown entry exists and is still empty, so an existing adjustment is
        // never overwritten.
        if (!saved.TryGetValue("mythic_crown", out ConfigEntry<string> mine) || mine.Value.Length > 0) return;

        Placement p = Placement.Neutral;

        // Converts to offsets from the old defaults. For example, an old height of 1.8 gives y
        // 0.3, and an old tilt of -5 gives a rotation x of 10.
        p.Offset.y = (oldY ?? 1.5f) - 1.5f;
        p.Rotation = new Vector3((oldTilt ?? -15f) + 15f, oldTurn ?? 0f, 0f);

        if (!IsNeutral(p))
        {
            localAdjust["mythic_crown"] = Clamp(p);
            SaveLocalAdjust("mythic_crown");
        }
    }

    // Bind, read, then delete so the file lets go of settings that are no longer read.
    private static float? Take(ConfigFile cfg, string key, float fallback)
    {
        ConfigDefinition definition = new ConfigDefinition("Mythic", key);
        ConfigEntry<float> entry = cfg.Bind("Mythic", key, fallback);

        float value = entry.Value;
        cfg.Remove(definition);

        // A value equal to the fallback cannot be told apart from an unset key, so it counts as
        // absent.
        return !Mathf.Approximately(value, fallback) ? value : null;
    }
}

/// <summary>
/// Keeps a spawned wearable attached to its player each frame, using a found bone or a fixed height
/// above the model, plus the combined placement and colour.
/// </summary>
public class WearableFollower : MonoBehaviour
{
    /// <summary>
    /// Reads the Player's visualTf field by reflection. If the field does not exist this is null,
    /// and the player root is used as the frame instead.
    /// </summary>
    private static readonly System.Reflection.FieldInfo VisualField =
        typeof(Player).GetField("visualTf", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);

    private EffectDefinition def;
    private Transform playerRoot;
    private Transform visual;
    private Transform bone;
    private Vector3 baseScale;
    private Func<Placement> adjust;
    private Func<Color> defaultColor;
    /// <summary>
    /// The next time a bone search may run; while the anchor is missing, searches happen at most
    /// every 0.5 s of unscaled time.
    /// </summary>
    private float nextSearch;
    /// <summary>
    /// Starts null, so the first frame always applies a colour.
    /// </summary>
    private Color? appliedColor;

    public void Setup(EffectDefinition definition, Transform root, Vector3 prefabScale, Func<Placement> adjustment, Func<Color> colour)
    {
        def = definition;
        playerRoot = root;
        baseScale = prefabScale;
        adjust = adjustment;
        defaultColor = colour;
        // Positions the item right away so it does not spend a frame at the prefab's origin.
        LateUpdate();
    }

    private void LateUpdate()
    {
        if (def == null || playerRoot == null) return;

        if ((bone == null || visual == null) && Time.unscaledTime >= nextSearch)
        {
            nextSearch = Time.unscaledTime + 0.5f;
            FindAnchor();
        }

        Placement p = Wearables.Combine(def, adjust != null ? adjust() : Placement.Neutral);
        Transform frame = visual != null ? visual : playerRoot;
        // Without a bone, the item sits 1.6 units above the frame for head items and 1.1 units for
        // others, measured along the frame's up axis.
        Vector3 origin = bone != null ? bone.position : frame.position + frame.up * (def.WearAnchor == WearAnchor.Head ? 1.6f : 1.1f);

        // Offset and rotation are applied in the frame's rotation, so they turn with the model.
        transform.SetPositionAndRotation(origin + frame.rotation * p.Offset, frame.rotation * Quaternion.Euler(p.Rotation));
        transform.localScale = baseScale * p.Scale;

        // Only on a change, since a recolour walks the renderers' materials.
        Color color = p.Color ?? (defaultColor != null ? defaultColor() : Color.white);
        if (appliedColor != color)
        {
            Wearables.ApplyColor(def, gameObject, color);
            appliedColor = color;
        }
    }

    private void FindAnchor()
    {
        Player player = playerRoot.GetComponent<Player>();
        visual = player != null ? VisualField?.GetValue(player) as Transform : null;

        Transform search = visual != null ? visual : playerRoot;
        // Non-head items look for s2 first, then s1.
        bone = def.WearAnchor == WearAnchor.Head ? FindBone(search, "head") : FindBone(search, "s2") ?? FindBone(search, "s1");
    }

    /// <summary>
    /// Depth-first and case-insensitive; the first match wins and the search does not descend into
    /// other wearables.
    /// </summary>
    private Transform FindBone(Transform parent, string name)
    {
        foreach (Transform child in parent)
        {
            // Another wearable in the tree is not a bone.
            if (child.GetComponent<WearableFollower>() != null) continue;

            if (string.Equals(child.name, name, StringComparison.OrdinalIgnoreCase)) return child;

            Transform found = FindBone(child, name);
            if (found != null) return found;
        }
        return null;
    }
}
