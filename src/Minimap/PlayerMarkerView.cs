using System;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor.Minimap;

/// <summary>
/// The player's dot at the centre of the minimap, with a pointer that turns with the player's (or
/// the driven vehicle's) heading. The map itself stays north-up.
/// </summary>
[RegisterTypeInIl2Cpp]
public class PlayerMarkerView : MonoBehaviour
{
    private RectTransform markerRT;
    private Image dotImage;
    private static readonly Color OnFootColor = new Color(0.40f, 0.73f, 0.42f, 1f);
    private static readonly Color InVehicleColor = new Color(0.95f, 0.80f, 0.25f, 1f);
    private const float DotSize = 10f;

    public PlayerMarkerView(IntPtr ptr) : base(ptr) { }

    [HideFromIl2Cpp]
    public void Initialize(RectTransform parent)
    {
        var markerGo = new GameObject("PlayerMarker");
        markerGo.transform.SetParent(parent, false);
        markerRT = markerGo.AddComponent<RectTransform>();
        markerRT.anchorMin = new Vector2(0.5f, 0.5f);
        markerRT.anchorMax = new Vector2(0.5f, 0.5f);
        markerRT.pivot = new Vector2(0.5f, 0.5f);
        markerRT.anchoredPosition = Vector2.zero;
        markerRT.sizeDelta = new Vector2(DotSize, DotSize);

        dotImage = markerGo.AddComponent<Image>();
        dotImage.sprite = MinimapUtils.CreateCircleSprite(16, Color.white, 2, 1, true);
        dotImage.color = OnFootColor;

        // The pointer sits just above the dot, so rotating the marker swings it round the dot.
        var pointerGo = new GameObject("HeadingPointer");
        pointerGo.transform.SetParent(markerRT, false);
        var pointerRT = pointerGo.AddComponent<RectTransform>();
        pointerRT.anchorMin = new Vector2(0.5f, 1f);
        pointerRT.anchorMax = new Vector2(0.5f, 1f);
        pointerRT.pivot = new Vector2(0.5f, 0f);
        pointerRT.anchoredPosition = Vector2.zero;
        pointerRT.sizeDelta = new Vector2(2f, 6f);
        pointerGo.AddComponent<Image>().color = Color.white;
    }

    public void SetInVehicle(bool inVehicle)
    {
        if (dotImage != null) dotImage.color = inVehicle ? InVehicleColor : OnFootColor;
    }

    private void Update()
    {
        if (markerRT == null || Player.Local == null) return;

        try
        {
            Transform facing = Player.Local.IsInVehicle && Player.Local.CurrentVehicle != null
                ? Player.Local.CurrentVehicle.transform
                : Player.Local.transform;
            // Unity yaw turns clockwise seen from above, and UI z rotation turns counterclockwise,
            // hence the minus.
            markerRT.localRotation = Quaternion.Euler(0f, 0f, -facing.rotation.eulerAngles.y);
        }
        catch { }
    }
}
