/*
 * Adds a dollar-value label to the trash grabber's item UI and holds the per-account settings for
 * that and other trash grabber features. The Harmony postfix runs after each UpdateUI call. It
 * finds or caches the grabber instance behind the UI by native pointer, then shows or hides its
 * overlay label according to TrashGrabberSettings.Current. The settings class reads and writes a
 * flat JSON file through hand-built strings and key searches, and falls back to defaults for any
 * missing or unreadable value.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.ObjectScripts.WateringCan;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Items;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace DradeNor.TrashGrabber;

/// <summary>
/// Shows the dollar value of the collected trash on the trash grabber UI.
/// </summary>
[HarmonyPatch(typeof(TrashGrabberItemUI), "UpdateUI")]
public static class TrashGrabber_ValueDisplay_Patch
{
    /// <summary>
    /// HarmonyAfter orders this postfix after postfixes registered under that Harmony id.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyAfter("DradeNor.TrashGrabber.TrashGrabber_ItemUI_UpdateUI_Patch")]
    internal static void Postfix(TrashGrabberItemUI __instance)
    {
        // These returns leave any existing overlay label as it was: the module is off, overfilling
        // is allowed, or the game UI has no value label.
        if (!TrashGrabberSettings.Current.Enabled) return;
        if (TrashGrabberSettings.Current.AllowOverfilling) return;
        if (__instance.ValueLabel == null) return;

        // Track/update the instance reference
        TrashGrabberInstance? instance;
        // Keyed by the UI's native pointer; once an instance is cached, later calls reuse it
        // without reading trashGrabberInstance again, while a null instance is not cached and is
        // read again on the next call.
        if (!TrashGrabberUITracker.Instances.TryGetValue(__instance.Pointer, out instance))
        {
            instance = __instance.trashGrabberInstance;
            if (instance != null)
                TrashGrabberUITracker.Instances[__instance.Pointer] = instance;
        }

        // Get or create our overlay label
        var lbl = TrashGrabberValueLabelTracker.GetOrCreateValueLabel(__instance);
        if (lbl == null) return;

        // Without an instance the label is hidden even when ShowTrashValue is on.
        if (TrashGrabberSettings.Current.ShowTrashValue && instance != null)
        {
            var total = TrashGrabber_ValueHelper.CalculateValue(instance);
            lbl.text = "$" + total.ToString();
            lbl.gameObject.SetActive(true);
        }
        else
        {
            lbl.gameObject.SetActive(false);
        }
    }
}

/// <summary>
/// Settings for the trash grabber mod, saved per account.
/// </summary>
public class TrashGrabberSettings
{
    /// <summary>Global toggle for the entire Trash Grabber System module.</summary>
    public bool Enabled = true;

    /// <summary>Feature flag: allow overfilling the trash grabber.</summary>
    public bool AllowOverfilling;
    /// <summary>
    /// Default radius 1; the three colour components default to 1, giving white.
    /// </summary>
    public float PickupRadius = 1f;
    public float CircleColorR = 1f;
    public float CircleColorG = 1f;
    public float CircleColorB = 1f;

    /// <summary>Per-account auto pickup toggle.</summary>
    public bool AutoPickup;
    /// <summary>Per-account quick dump toggle.</summary>
    public bool QuickDump;
    /// <summary>Per-account mute sound toggle.</summary>
    public bool MuteSound;
    /// <summary>Per-account auto bag toggle.</summary>
    public bool AutoBag;
    /// <summary>Per-account show trash value toggle.</summary>
    public bool ShowTrashValue;

    /// <summary>Squared pickup radius — computed from <see cref="PickupRadius"/>.</summary>
    public float PickupRadiusSquared => PickupRadius * PickupRadius;
    /// <summary>Parsed circle color from the float components.</summary>
    public Color CircleColor => new Color(CircleColorR, CircleColorG, CircleColorB, 1f);

    /// <summary>Last loaded settings, available globally.</summary>
    public static TrashGrabberSettings Current = new();

    /// <summary>Load settings for the given username, or defaults if none are saved.</summary>
    public static TrashGrabberSettings Load(string username)
    {
        // Each failure path returns a fresh default instance, and Load leaves Current unchanged.
        try
        {
            if (string.IsNullOrEmpty(username))
                return new TrashGrabberSettings();

            var userDir = AccountPaths.UserDir(username);
            var accountPath = AccountPaths.TrashGrabberSettings(userDir);
            // No saved file yet means defaults.
            if (!System.IO.File.Exists(accountPath))
                return new TrashGrabberSettings();

            var json = System.IO.File.ReadAllText(accountPath);
            return ParseJson(json);
        }
        catch (Exception ex)
        {
            // Errors are logged and then fall through to the default return below.
            DabLogger.Minor(DabLogger.LogModule.TRASH, $"Could not load trash grabber settings: {ex.Message}");
        }
        return new TrashGrabberSettings();
    }

    /// <summary>Save settings synchronously.</summary>
    public void Save(string username)
    {
        // Overwrites the whole file with every field; nothing is written for an empty username,
        // and IO errors are logged rather than thrown.
        try
        {
            if (string.IsNullOrEmpty(username))
                return;

            var userDir = AccountPaths.UserDir(username);
            var accountPath = AccountPaths.TrashGrabberSettings(userDir);
            var json = ToJson();
            System.IO.File.WriteAllText(accountPath, json);
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.TRASH, $"Could not save trash grabber settings: {ex.Message}");
        }
    }

    private string ToJson()
    {
        // Floats use invariant culture so a locale with comma decimals cannot write 1,5 for 1.5,
        // which the reader would cut at the comma.
        return "{"
            + "\"Enabled\":" + (Enabled ? "true" : "false") + ","
            + "\"AllowOverfilling\":" + (AllowOverfilling ? "true" : "false") + ","
            + "\"PickupRadius\":" + PickupRadius.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
            + "\"CircleColorR\":" + CircleColorR.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
            + "\"CircleColorG\":" + CircleColorG.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
            + "\"CircleColorB\":" + CircleColorB.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
            + "\"AutoPickup\":" + (AutoPickup ? "true" : "false") + ","
            + "\"QuickDump\":" + (QuickDump ? "true" : "false") + ","
            + "\"MuteSound\":" + (MuteSound ? "true" : "false") + ","
            + "\"AutoBag\":" + (AutoBag ? "true" : "false") + ","
            + "\"ShowTrashValue\":" + (ShowTrashValue ? "true" : "false")
            + "}";
    }

    /// <summary>
    /// Each key is looked up on its own, so missing keys keep their defaults, and an exception
    /// keeps the values read so far with defaults for the rest.
    /// </summary>
    private static TrashGrabberSettings ParseJson(string json)
    {
        var settings = new TrashGrabberSettings();
        try
        {
            settings.Enabled = ReadBool(json, "Enabled", true);
            settings.AllowOverfilling = ReadBool(json, "AllowOverfilling", false);
            settings.PickupRadius = ReadFloat(json, "PickupRadius", 1f);
            settings.CircleColorR = ReadFloat(json, "CircleColorR", 1f);
            settings.CircleColorG = ReadFloat(json, "CircleColorG", 1f);
            settings.CircleColorB = ReadFloat(json, "CircleColorB", 1f);
            settings.AutoPickup = ReadBool(json, "AutoPickup", false);
            settings.QuickDump = ReadBool(json, "QuickDump", false);
            settings.MuteSound = ReadBool(json, "MuteSound", false);
            settings.AutoBag = ReadBool(json, "AutoBag", false);
            settings.ShowTrashValue = ReadBool(json, "ShowTrashValue", false);
        }
        catch { }
        return settings;
    }

    /// <summary>
    /// Finds the first occurrence of the quoted key and colon, skips whitespace, and accepts true
    /// or false in any letter case; any other value, such as 1, returns defaultVal. The key itself
    /// must match case exactly.
    /// </summary>
    private static bool ReadBool(string json, string key, bool defaultVal)
    {
        var search = "\"" + key + "\":";
        var idx = json.IndexOf(search, StringComparison.Ordinal);
        if (idx < 0) return defaultVal;
        var start = idx + search.Length;
        var remaining = json.Substring(start).TrimStart();
        return remaining.StartsWith("true", StringComparison.OrdinalIgnoreCase) ? true
            : remaining.StartsWith("false", StringComparison.OrdinalIgnoreCase) ? false
            : defaultVal;
    }

    private static float ReadFloat(string json, string key, float defaultVal)
    {
        var search = "\"" + key + "\":";
        var idx = json.IndexOf(search, StringComparison.Ordinal);
        if (idx < 0) return defaultVal;
        var start = idx + search.Length;
        var remaining = json.Substring(start).TrimStart();
        // The value ends at the first comma, closing brace or space: from PickupRadius followed by
        // :1.25, the text 1.25 parses to 1.25, while text that fails to parse returns defaultVal.
        var end = remaining.IndexOfAny(new[] { ',', '}', ' ' });
        if (end < 0) end = remaining.Length;
        return float.TryParse(remaining.Substring(0, end).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : defaultVal;
    }
}
