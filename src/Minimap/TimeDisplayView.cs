/*
 * Draws a rounded, half-transparent box with a centred white label that hangs below the parent
 * rect, and rewrites the label from the game's TimeManager at most twice a second while the box is
 * shown. Initialize must run first to build the objects. ToggleVisibility and Update both read
 * showTime, so hiding the box also stops the refreshes.
 */
using System;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor.Minimap;

/// <summary>
/// Box under the minimap with the in-game clock. The GPS and product summary panels move down by
/// its height while it is shown.
/// </summary>
[RegisterTypeInIl2Cpp]
public class TimeDisplayView : MonoBehaviour
{
    private GameObject timeDisplayGo;
    private Text timeText;
    private bool showTime;
    /// <summary>
    /// Starts at 0 and is compared with Time.time, so the first Update after showing refreshes at
    /// once.
    /// </summary>
    private float lastUpdateTime;
    private const float UpdateInterval = 0.5f;
    private const int Width = 160;
    private const int Height = 50;

    /// <summary>
    /// Il2CppInterop needs this IntPtr constructor to wrap the native object of a registered type.
    /// </summary>
    public TimeDisplayView(IntPtr ptr) : base(ptr) { }

    public void ToggleVisibility(bool isVisible)
    {
        // Before Initialize only the flag changes, and Initialize then replaces it with
        // initialShowTime.
        showTime = isVisible;
        if (timeDisplayGo != null)
        {
            timeDisplayGo.SetActive(isVisible);
        }
    }

    [HideFromIl2Cpp]
    public void Initialize(RectTransform parent, bool initialShowTime)
    {
        showTime = initialShowTime;

        timeDisplayGo = new GameObject("TimeDisplay");
        timeDisplayGo.transform.SetParent(parent, false);
        var timeRT = timeDisplayGo.AddComponent<RectTransform>();
        var bgImage = timeDisplayGo.AddComponent<Image>();
        bgImage.sprite = MinimapUtils.CreateRoundedRectSprite(Width, Height, 8f, new Color(0f, 0f, 0f, 0.5f));
        bgImage.type = Image.Type.Sliced;

        // Pivot at the top with a bottom anchor hangs the box 10 px below the minimap.
        timeRT.anchorMin = new Vector2(0.5f, 0f);
        timeRT.anchorMax = new Vector2(0.5f, 0f);
        timeRT.pivot = new Vector2(0.5f, 1f);
        timeRT.anchoredPosition = new Vector2(0f, -10f);
        timeRT.sizeDelta = new Vector2(Width, Height);

        var textGo = new GameObject("TimeText");
        textGo.transform.SetParent(timeRT, false);
        timeText = textGo.AddComponent<Text>();
        timeText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        timeText.fontSize = 20;
        timeText.fontStyle = FontStyle.Bold;
        timeText.alignment = TextAnchor.MiddleCenter;
        timeText.color = Color.white;
        timeText.text = "--:--";

        RectTransform textRT = timeText.rectTransform;
        // Zero offsets with full anchors stretch the label over the whole box, so MiddleCenter
        // centres it in the box.
        textRT.anchorMin = Vector2.zero;
        textRT.anchorMax = Vector2.one;
        textRT.offsetMin = Vector2.zero;
        textRT.offsetMax = Vector2.zero;

        // Filled before activation so the box shows the time, not "--:--", whenever the
        // TimeManager already exists.
        RefreshTime();
        timeDisplayGo.SetActive(showTime);
    }

    private void Update()
    {
        if (!showTime || timeText == null) return;
        // Throttle: with lastUpdateTime 10.0, a frame at 10.3 is skipped and a frame at 10.5
        // refreshes.
        if (Time.time - lastUpdateTime < UpdateInterval) return;
        lastUpdateTime = Time.time;
        RefreshTime();
    }

    [HideFromIl2Cpp]
    private void RefreshTime()
    {
        try
        {
            // Any exception is swallowed, so the label keeps its previous text until a later
            // refresh succeeds.
            var tm = NetworkSingleton<TimeManager>.Instance;
            if (tm != null) timeText.text = FormatTime(tm.CurrentTime);
        }
        catch { }
    }

    /// <summary>
    /// The game keeps the time as HHMM, so 1345 shows as "1:45 PM" and 0 as "12:00 AM".
    /// </summary>
    private static string FormatTime(int hhmm)
    {
        // 905 gives hours 9 and minutes 5, shown as "9:05 AM". 1200 gives "12:00 PM", and 2359
        // gives "11:59 PM".
        int hours = hhmm / 100;
        int minutes = hhmm % 100;
        string suffix = hours >= 12 ? "PM" : "AM";
        int h12 = hours % 12 == 0 ? 12 : hours % 12;
        return $"{h12}:{minutes:00} {suffix}";
    }
}
