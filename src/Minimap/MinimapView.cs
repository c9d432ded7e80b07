/*
 * Builds and drives the corner minimap. Initialize runs once and makes a canvas holding a
 * top-right container, with a border and a mask behind it and the map image inside the mask. It
 * then adds the marker managers and overlay views as components of that canvas, passing them the
 * container or the map image. Every frame, Update scrolls the map image against the player's
 * projected position and may tint it by the time of day. Marker managers read that same scroll
 * offset and MinimapState's radius. That is why shape and scale changes update MinimapState as
 * well as the visuals.
 */
using System;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor.Minimap;

/// <summary>
/// The corner minimap. It builds the canvas "MinimapCanvas" with a masked, north-up copy of the
/// game's map that scrolls under the player, and creates the parts drawn on and around it: player
/// marker, point-of-interest and dealer markers, compass, time, GPS, product summary and
/// speedometer. Every setter of MinimapManager lands on one Update* method here.
/// </summary>
[RegisterTypeInIl2Cpp]
public class MinimapView : MonoBehaviour
{
    private Player player;
    private GameObject canvasGo;
    private RectTransform containerRT;
    private Image borderImage;
    private Image maskImage;
    private RectTransform mapImageRT;
    private Image mapImage;
    /// <summary>
    /// White when the game's map sprite is found, so the sprite shows untinted; otherwise the
    /// fallback colour. The night tint lerps from this value.
    /// </summary>
    private Color mapBaseColor;
    /// <summary>
    /// Both shapes are built once and swapped by ApplyShapeSprites.
    /// </summary>
    private Sprite circleSprite;
    private Sprite squareSprite;

    private TimeDisplayView timeDisplay;
    private PlayerMarkerView playerMarker;
    private MapMarkerManager markerManager;
    private DealerMarkerManager dealerMarkers;
    private CompassView compass;
    private GpsDisplayView gps;
    private ProductSummaryDisplayView productSummary;
    private SpeedometerView speedometer;

    private float scaleFactor = 1f;
    private bool squareShape;
    private bool dayNightTint;
    /// <summary>
    /// Passed to both marker managers at creation and not changed afterwards.
    /// </summary>
    private float worldScaleFactor;
    private float zoomLevel;
    private float playerCenterXOffset;
    private float playerCenterYOffset;

    /// <summary>
    /// Minimap side at scale 1; MinimapState's radius of 75 is half of it.
    /// </summary>
    private const float BaseSize = 150f;
    /// <summary>
    /// The border extends this far past the container on every side.
    /// </summary>
    private const float BorderWidth = 3f;
    private static readonly Color BorderColor = new Color(0.06f, 0.06f, 0.10f, 0.9f);
    private static readonly Color MapFallbackColor = new Color(0.22f, 0.28f, 0.22f, 1f);
    /// <summary>
    /// Multiplied by channel: a white map at full night becomes (0.45, 0.5, 0.7).
    /// </summary>
    private static readonly Color NightTint = new Color(0.45f, 0.5f, 0.7f, 1f);

    /// <summary>
    /// Il2CppInterop needs this pointer constructor for registered types.
    /// </summary>
    public MinimapView(IntPtr ptr) : base(ptr) { }

    [HideFromIl2Cpp]
    public void Initialize(Player localPlayer, bool enabled, float scale, bool square, bool showTime,
        float worldScale, float zoom, float playerXOffset, float playerYOffset,
        bool trackProperties, bool trackContracts, bool trackVehicles, float posX, float posY,
        bool showCompass, bool showGps, bool enableDayNightTint, bool showSpeedometer, bool trackDealers)
    {
        player = localPlayer;
        scaleFactor = scale;
        squareShape = square;
        dayNightTint = enableDayNightTint;
        worldScaleFactor = worldScale;
        zoomLevel = zoom;
        playerCenterXOffset = playerXOffset;
        playerCenterYOffset = playerYOffset;
        // MinimapState is set before any marker manager exists, so their first clamps use the
        // right radius and shape.
        MinimapState.UpdateState(!square, scale);

        // MinimapManager.Cleanup finds the canvas by this name.
        canvasGo = new GameObject("MinimapCanvas");
        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Draws above overlay canvases with a lower sorting order.
        canvas.sortingOrder = 10;
        var scaler = canvasGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Scales with screen height only: a 1440-pixel-high screen gives a factor of 1440/1080,
        // about 1.33.
        scaler.matchWidthOrHeight = 1f;

        // The container hangs from the top-right corner; the position settings are its offset.
        var containerGo = new GameObject("MinimapContainer");
        containerGo.transform.SetParent(canvasGo.transform, false);
        containerRT = containerGo.AddComponent<RectTransform>();
        containerRT.anchorMin = new Vector2(1f, 1f);
        containerRT.anchorMax = new Vector2(1f, 1f);
        containerRT.pivot = new Vector2(1f, 1f);
        // With the anchor at the top-right corner, negative x moves the minimap left and negative
        // y moves it down.
        containerRT.anchoredPosition = new Vector2(posX, posY);
        // Example: scale 1.5 gives a 225 by 225 container.
        containerRT.sizeDelta = new Vector2(BaseSize * scale, BaseSize * scale);

        circleSprite = MinimapUtils.CreateCircleSprite(128, Color.white, 0, 1, true);
        // The square uses a 12-pixel corner radius. The Sliced type set for it keeps those corners
        // when stretched.
        squareSprite = MinimapUtils.CreateRoundedRectSprite(128, 128, 12f, Color.white);

        var borderGo = new GameObject("MinimapBorder");
        borderGo.transform.SetParent(containerRT, false);
        var borderRT = borderGo.AddComponent<RectTransform>();
        borderRT.anchorMin = Vector2.zero;
        borderRT.anchorMax = Vector2.one;
        borderRT.offsetMin = new Vector2(-BorderWidth, -BorderWidth);
        borderRT.offsetMax = new Vector2(BorderWidth, BorderWidth);
        borderImage = borderGo.AddComponent<Image>();
        borderImage.color = BorderColor;

        var maskGo = new GameObject("MinimapMask");
        maskGo.transform.SetParent(containerRT, false);
        var maskRT = maskGo.AddComponent<RectTransform>();
        maskRT.anchorMin = Vector2.zero;
        maskRT.anchorMax = Vector2.one;
        maskRT.offsetMin = Vector2.zero;
        maskRT.offsetMax = Vector2.zero;
        maskImage = maskGo.AddComponent<Image>();
        maskImage.color = MapFallbackColor;
        // showMaskGraphic keeps the mask's own fallback-coloured image visible behind the map
        // wherever the map does not cover.
        maskGo.AddComponent<Mask>().showMaskGraphic = true;
        // Called only here, after both the mask and the border images exist, because it sets both.
        ApplyShapeSprites();

        var mapGo = new GameObject("MapImage");
        // The map sits under the mask, so it is clipped to the minimap's shape.
        mapGo.transform.SetParent(maskRT, false);
        mapImageRT = mapGo.AddComponent<RectTransform>();
        // Centred anchors make anchoredPosition the offset of the map's centre from the mask's
        // centre, which UpdateMapPosition sets.
        mapImageRT.anchorMin = new Vector2(0.5f, 0.5f);
        mapImageRT.anchorMax = new Vector2(0.5f, 0.5f);
        mapImageRT.pivot = new Vector2(0.5f, 0.5f);
        mapImage = mapGo.AddComponent<Image>();
        CopyGameMap();

        // Both managers get the map image, so their markers are its children and scroll with it.
        markerManager = canvasGo.AddComponent<MapMarkerManager>();
        markerManager.Initialize(mapImageRT, worldScale, zoom, trackContracts, trackProperties, trackVehicles, !square);
        dealerMarkers = canvasGo.AddComponent<DealerMarkerManager>();
        dealerMarkers.Initialize(mapImageRT, worldScale, zoom, trackDealers, !square, playerXOffset, playerYOffset);

        playerMarker = canvasGo.AddComponent<PlayerMarkerView>();
        playerMarker.Initialize(containerRT);

        compass = canvasGo.AddComponent<CompassView>();
        compass.Initialize(containerRT, showCompass, scale);

        speedometer = canvasGo.AddComponent<SpeedometerView>();
        speedometer.Initialize(containerRT, showSpeedometer);

        timeDisplay = canvasGo.AddComponent<TimeDisplayView>();
        timeDisplay.Initialize(containerRT, showTime);

        gps = canvasGo.AddComponent<GpsDisplayView>();
        gps.Initialize(containerRT, showGps);
        // The GPS and product summary positions depend on whether the time display is shown.
        // Product summary visibility follows the GPS setting.
        gps.UpdatePosition(showTime);

        productSummary = canvasGo.AddComponent<ProductSummaryDisplayView>();
        productSummary.Initialize(containerRT, showGps);
        productSummary.UpdatePosition(showTime);

        // Places the map for the player right away, before the first Update.
        UpdateMapPosition();
        // Only the container is hidden. The canvas and its components keep running, and marker
        // scans continue.
        containerGo.SetActive(enabled);
    }

    /// <summary>
    /// Uses the sprite and size of the phone map app's content image. Without it the map is a
    /// plain field of the fallback colour.
    /// </summary>
    [HideFromIl2Cpp]
    private void CopyGameMap()
    {
        // This default size stays when the game map is not found.
        mapImageRT.sizeDelta = new Vector2(2048f, 2048f);
        mapBaseColor = MapFallbackColor;
        try
        {
            var gm = GameObject.Find("GameplayMenu");
            // A missing step anywhere along this path yields null, leaving the fallback map.
            var content = gm?.transform.Find("Phone/phone/AppsCanvas/MapApp/Container/Scroll View/Viewport/Content");
            var gameMap = content?.GetComponent<Image>();
            if (gameMap != null && gameMap.sprite != null)
            {
                mapImage.sprite = gameMap.sprite;
                mapBaseColor = Color.white;
                // Copies the game map's layout size along with its sprite.
                mapImageRT.sizeDelta = content.GetComponent<RectTransform>().sizeDelta;
            }
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.MINIMAP, $"Map image lookup failed: {ex.Message}");
        }
        mapImage.color = mapBaseColor;
    }

    private void Update()
    {
        // Does nothing until Initialize has set a player and map.
        if (player == null || mapImageRT == null) return;
        try
        {
            UpdateMapPosition();
            // Example: at 19:30 the factor is 0.5, so a white map becomes (0.725, 0.75, 0.85).
            if (dayNightTint) mapImage.color = Color.Lerp(mapBaseColor, mapBaseColor * NightTint, GetNightFactor());
        }
        catch { }
    }

    /// <summary>
    /// Scrolls the map so the player's point sits at the centre, moved by the player-centre
    /// offsets.
    /// </summary>
    [HideFromIl2Cpp]
    private void UpdateMapPosition()
    {
        Vector2 p = MinimapCoordinateSystem.WorldToMapSpace(player.transform.position, worldScaleFactor, zoomLevel);
        // Negating the projection moves the map opposite to the player: a projection of (100, -40)
        // with zero offsets puts the map at (-100, 40).
        mapImageRT.anchoredPosition = new Vector2(-p.x + playerCenterXOffset, -p.y + playerCenterYOffset);
    }

    /// <summary>
    /// 0 by day, 1 from 21:00 to 05:00, ramping over 18:00-21:00 and 05:00-07:00.
    /// </summary>
    private static float GetNightFactor()
    {
        var tm = NetworkSingleton<TimeManager>.Instance;
        // Without a time manager it stays at full day.
        if (tm == null) return 0f;
        float hours = tm.CurrentTime / 100 + (tm.CurrentTime % 100) / 60f;
        if (hours >= 21f || hours < 5f) return 1f;
        // The ramps are linear: 19:30 gives (19.5 - 18) / 3 = 0.5, and 06:00 gives 1 - 1/2 = 0.5.
        if (hours >= 18f) return (hours - 18f) / 3f;
        if (hours < 7f) return 1f - (hours - 5f) / 2f;
        return 0f;
    }

    [HideFromIl2Cpp]
    private void ApplyShapeSprites()
    {
        var sprite = squareShape ? squareSprite : circleSprite;
        // Sliced keeps the square's rounded corners fixed at any size. The circle stretches as
        // Simple.
        var type = squareShape ? Image.Type.Sliced : Image.Type.Simple;
        maskImage.sprite = sprite;
        maskImage.type = type;
        borderImage.sprite = sprite;
        borderImage.type = type;
    }

    public void ToggleMinimapVisibility(bool enabled)
    {
        // Hides only the container; the canvas and its components remain.
        if (containerRT != null) containerRT.gameObject.SetActive(enabled);
    }

    /// <summary>
    /// The GPS and product summary sit relative to the time display, so toggling it repositions
    /// them too.
    /// </summary>
    public void UpdateTimeDisplayVisibility(bool show)
    {
        if (timeDisplay != null) timeDisplay.ToggleVisibility(show);
        if (gps != null) gps.UpdatePosition(show);
        if (productSummary != null) productSummary.UpdatePosition(show);
    }

    public void UpdateMinimapUISize(float scale)
    {
        scaleFactor = scale;
        // Keeps the clamp radius in step with the new size, so markers pin to the resized edge.
        MinimapState.UpdateState(!squareShape, scale);
        if (containerRT != null) containerRT.sizeDelta = new Vector2(BaseSize * scale, BaseSize * scale);
        // Of the overlays, only the compass is told about the new scale.
        if (compass != null) compass.UpdateScale(scale);
    }

    public void UpdateMinimapShape(bool square)
    {
        squareShape = square;
        // MinimapState is updated before the sprites and managers, so every part switches shape
        // together.
        MinimapState.UpdateState(!square, scaleFactor);
        if (maskImage != null) ApplyShapeSprites();
        if (markerManager != null) markerManager.UpdateMinimapShape(!square);
        if (dealerMarkers != null) dealerMarkers.UpdateMinimapShape(!square);
    }

    public void UpdateContractTracking(bool track)
    {
        if (markerManager != null) markerManager.UpdateContractTracking(track);
    }

    public void UpdatePropertyTracking(bool track)
    {
        if (markerManager != null) markerManager.UpdatePropertyTracking(track);
    }

    public void UpdateVehicleTracking(bool track)
    {
        if (markerManager != null) markerManager.UpdateVehicleTracking(track);
    }

    public void UpdateDealerTracking(bool track)
    {
        if (dealerMarkers != null) dealerMarkers.ToggleVisibility(track);
    }

    public void UpdateMinimapPosition(float x, float y)
    {
        if (containerRT != null) containerRT.anchoredPosition = new Vector2(x, y);
    }

    public void UpdateCompassVisibility(bool show)
    {
        if (compass != null) compass.ToggleVisibility(show);
    }

    /// <summary>
    /// The product summary is shown only alongside the GPS readout.
    /// </summary>
    public void UpdateGpsVisibility(bool show)
    {
        if (gps != null) gps.ToggleVisibility(show);
        if (productSummary != null) productSummary.ToggleVisibility(show);
    }

    public void UpdateSpeedometerVisibility(bool show)
    {
        if (speedometer != null) speedometer.ToggleVisibility(show);
    }

    /// <summary>
    /// Turning the tint off puts the map back to its untinted colour at once.
    /// </summary>
    public void UpdateDayNightTint(bool enabled)
    {
        dayNightTint = enabled;
        // When the tint is enabled, Update applies it from the next frame.
        if (!enabled && mapImage != null) mapImage.color = mapBaseColor;
    }

    [HideFromIl2Cpp]
    public void HandlePlayerEnterVehicle(LandVehicle vehicle)
    {
        // The driven vehicle's marker disappears through the rescan that SetCurrentVehicle
        // triggers.
        if (markerManager != null) markerManager.SetCurrentVehicle(vehicle);
    }

    [HideFromIl2Cpp]
    public void HandlePlayerExitVehicle(LandVehicle vehicle)
    {
        // Clearing the vehicle brings its marker back on the same rescan.
        if (markerManager != null) markerManager.SetCurrentVehicle(null);
    }

    public void HandleVehicleStateChanged(bool inVehicle)
    {
        // Changes only the player icon and the speedometer; vehicle markers follow the enter and
        // exit handlers.
        if (playerMarker != null) playerMarker.SetInVehicle(inVehicle);
        if (speedometer == null) return;
        if (inVehicle) speedometer.ShowForVehicle();
        else speedometer.HideForVehicle();
    }
}
