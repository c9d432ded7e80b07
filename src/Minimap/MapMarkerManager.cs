/*
 * Keeps the minimap's markers in step with live contract points, owned properties and player
 * vehicles. MinimapView adds this component to the minimap canvas and hands it the scrolling map
 * image, the world scale and the zoom. It then forwards tracking, shape and current-vehicle
 * changes to it. Each scan builds a wanted set, destroys markers no longer wanted and creates a
 * PoIMarkerView child of the map image for each new key. Markers ask GetMarkerPosition for their
 * spot every frame. Nothing scans before Initialize supplies the map image.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor.Minimap;

/// <summary>
/// Point-of-interest markers on the minimap: active contract targets, owned properties and owned
/// vehicles. A scan every 2 s adds and removes markers; each PoIMarkerView moves itself.
/// </summary>
[RegisterTypeInIl2Cpp]
public class MapMarkerManager : MonoBehaviour
{
    /// <summary>
    /// Chooses each marker's colour and letter, and is part of the marker object's name.
    /// </summary>
    public enum MarkerKind { Contract, Property, Vehicle }

    /// <summary>
    /// Parent of every marker. Its anchoredPosition is the map's scroll offset, which
    /// GetMarkerPosition subtracts when clamping.
    /// </summary>
    private RectTransform mapImageRT;
    /// <summary>
    /// Set only by Initialize, together with the zoom.
    /// </summary>
    private float worldScaleFactor;
    private float currentZoomLevel;
    private bool trackContracts;
    private bool trackProperties;
    private bool trackVehicles;
    /// <summary>
    /// Chooses the round clamp or the per-axis square clamp in GetMarkerPosition.
    /// </summary>
    private bool isCircleMode;
    /// <summary>
    /// Excluded from vehicle markers while set.
    /// </summary>
    private LandVehicle currentVehicle;
    private float lastScanTime;
    private const float ScanInterval = 2f;

    /// <summary>
    /// The same world offset DealerMarkerManager adds before projecting, so every marker lines up
    /// with the map image in the same way.
    /// </summary>
    private static readonly Vector3 WorldOffset = new Vector3(-10f, 0f, 6f);

    /// <summary>
    /// Keyed by kind and the target's instance id, so two targets with one name get two markers.
    /// </summary>
    private readonly Dictionary<string, PoIMarkerView> markers = new Dictionary<string, PoIMarkerView>();

    /// <summary>
    /// Il2CppInterop needs this pointer constructor for registered types. Instances come from
    /// AddComponent.
    /// </summary>
    public MapMarkerManager(IntPtr ptr) : base(ptr) { }

    [HideFromIl2Cpp]
    public void Initialize(RectTransform mapImage, float worldScale, float zoom, bool initialTrackContracts, bool initialTrackProperties, bool initialTrackVehicles, bool isCircle)
    {
        mapImageRT = mapImage;
        worldScaleFactor = worldScale;
        currentZoomLevel = zoom;
        trackContracts = initialTrackContracts;
        trackProperties = initialTrackProperties;
        trackVehicles = initialTrackVehicles;
        isCircleMode = isCircle;
        // The first scan runs at once, so markers exist before the first interval passes.
        Scan();
    }

    /// <summary>
    /// Each tracking toggle rescans at once, so markers appear or vanish without waiting up to 2 s.
    /// </summary>
    public void UpdateContractTracking(bool track) { trackContracts = track; Scan(); }
    public void UpdatePropertyTracking(bool track) { trackProperties = track; Scan(); }
    public void UpdateVehicleTracking(bool track) { trackVehicles = track; Scan(); }
    /// <summary>
    /// No rescan is needed, because GetMarkerPosition reads isCircleMode on every call and markers
    /// pick up the new clamp on their next frame.
    /// </summary>
    public void UpdateMinimapShape(bool isCircle) { isCircleMode = isCircle; }

    /// <summary>
    /// The vehicle being driven gets no marker, since the player marker already sits on it.
    /// </summary>
    [HideFromIl2Cpp]
    public void SetCurrentVehicle(LandVehicle vehicle)
    {
        currentVehicle = vehicle;
        Scan();
    }

    private void Update()
    {
        if (mapImageRT == null) return;
        // Example: a scan at 10.0 s makes the next due at 12.0 s or later. Toggle-driven scans
        // also reset the timer.
        if (Time.time - lastScanTime >= ScanInterval) Scan();
    }

    [HideFromIl2Cpp]
    private void Scan()
    {
        // The time is stamped before the null check, so even a scan that does nothing restarts the
        // interval.
        lastScanTime = Time.time;
        if (mapImageRT == null) return;

        var wanted = new Dictionary<string, (Transform target, MarkerKind kind)>();
        // If gathering throws partway, wanted is incomplete. Markers missing from it are removed
        // this pass and come back on a later scan.
        try
        {
            if (trackContracts)
            {
                // Contract targets are found as GpsDisplayView finds them: by POI object name.
                foreach (var poi in UnityEngine.Object.FindObjectsOfType<POI>())
                {
                    // POIs that are inactive in the hierarchy get no marker.
                    if (poi == null || !poi.gameObject.activeInHierarchy) continue;
                    string n = poi.gameObject.name ?? "";
                    // Ordinal, case-sensitive substring checks on the object name. Any one of the
                    // four words qualifies.
                    if (n.Contains("Contract") || n.Contains("Quest") || n.Contains("Deaddrop") || n.Contains("DeliveryLocation"))
                        wanted["C" + poi.GetInstanceID()] = (poi.transform, MarkerKind.Contract);
                }
            }

            if (trackProperties)
            {
                // Every owned property is marked, not only businesses.
                var owned = Il2CppScheduleOne.Property.Property.OwnedProperties;
                if (owned != null)
                {
                    foreach (var property in owned)
                    {
                        if (property == null) continue;
                        wanted["P" + property.GetInstanceID()] = (property.transform, MarkerKind.Property);
                    }
                }
            }

            if (trackVehicles)
            {
                var vm = NetworkSingleton<VehicleManager>.Instance;
                if (vm?.PlayerOwnedVehicles != null)
                {
                    foreach (var vehicle in vm.PlayerOwnedVehicles)
                    {
                        // Skips the vehicle set by SetCurrentVehicle.
                        if (vehicle == null || vehicle == currentVehicle) continue;
                        wanted["V" + vehicle.GetInstanceID()] = (vehicle.transform, MarkerKind.Vehicle);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.MINIMAP, $"Marker scan error: {ex.Message}");
        }

        // Stale keys are gathered first, because removing from a dictionary while enumerating it
        // throws.
        var stale = new List<string>();
        foreach (var kvp in markers)
        {
            // A null value covers a marker whose GameObject was destroyed elsewhere, since Unity's
            // null check reports it as null.
            if (!wanted.ContainsKey(kvp.Key) || kvp.Value == null) stale.Add(kvp.Key);
        }
        foreach (var key in stale)
        {
            if (markers[key] != null) UnityEngine.Object.Destroy(markers[key].gameObject);
            markers.Remove(key);
        }

        foreach (var kvp in wanted)
        {
            // An existing marker is kept as it is, so its target never changes after creation.
            if (markers.ContainsKey(kvp.Key)) continue;
            var markerGo = new GameObject("PoIMarker_" + kvp.Value.kind + "_" + kvp.Value.target.name);
            // Passing false keeps the marker's local layout under the map image instead of its
            // world position.
            markerGo.transform.SetParent(mapImageRT, false);
            var marker = markerGo.AddComponent<PoIMarkerView>();
            marker.Initialize(this, kvp.Value.target, kvp.Value.kind);
            markers[kvp.Key] = marker;
        }
    }

    /// <summary>
    /// Map-image position of a world point, pinned to the minimap's edge when it lies outside, in
    /// the same way DealerMarkerManager pins dealers.
    /// </summary>
    [HideFromIl2Cpp]
    public Vector2 GetMarkerPosition(Vector3 worldPos)
    {
        // WorldOffset is added before projecting with the values given to Initialize.
        var rawMapPos = MinimapCoordinateSystem.WorldToMapSpace(worldPos + WorldOffset, worldScaleFactor, currentZoomLevel);
        // Adding the scroll offset gives the point relative to the mask's centre, which is where
        // the minimap edge is measured from.
        var absoluteMapPos = rawMapPos + mapImageRT.anchoredPosition;
        float halfMap = MinimapState.MinimapRadius;
        if (isCircleMode)
        {
            // Example, radius 75: an absolute point at (100, 0) is pulled to (75, 0). The scroll
            // offset is then subtracted again, because the marker lives in map-image space.
            if (absoluteMapPos.magnitude > halfMap) rawMapPos = absoluteMapPos.normalized * halfMap - mapImageRT.anchoredPosition;
        }
        else
        {
            // Each axis is clamped on its own: (100, 40) becomes (75, 40). An unchanged point
            // keeps its raw position.
            Vector2 clampedAbs = new Vector2(Mathf.Clamp(absoluteMapPos.x, -halfMap, halfMap), Mathf.Clamp(absoluteMapPos.y, -halfMap, halfMap));
            if (clampedAbs != absoluteMapPos) rawMapPos = clampedAbs - mapImageRT.anchoredPosition;
        }
        return rawMapPos;
    }
}

/// <summary>
/// One point-of-interest marker: a coloured dot with the letter the settings page uses for its
/// kind (! contract, H property, V vehicle). It follows its target every frame.
/// </summary>
[RegisterTypeInIl2Cpp]
public class PoIMarkerView : MonoBehaviour
{
    /// <summary>
    /// Supplies GetMarkerPosition, and so the projection, scroll and clamp settings.
    /// </summary>
    private MapMarkerManager manager;
    private Transform target;
    private RectTransform markerRT;

    private static readonly Color ContractColor = new Color(1.00f, 0.42f, 0.42f, 1f);
    private static readonly Color PropertyColor = new Color(0.31f, 0.80f, 0.77f, 1f);
    private static readonly Color VehicleColor = new Color(1.00f, 0.85f, 0.24f, 1f);
    /// <summary>
    /// Fixed pixel size; it does not follow the minimap's scale setting.
    /// </summary>
    private const float MarkerSize = 12f;

    public PoIMarkerView(IntPtr ptr) : base(ptr) { }

    [HideFromIl2Cpp]
    public void Initialize(MapMarkerManager owner, Transform targetTransform, MapMarkerManager.MarkerKind kind)
    {
        manager = owner;
        target = targetTransform;

        // Centred anchors and pivot make anchoredPosition relative to the map image's centre,
        // which is the space GetMarkerPosition returns.
        markerRT = gameObject.AddComponent<RectTransform>();
        markerRT.anchorMin = new Vector2(0.5f, 0.5f);
        markerRT.anchorMax = new Vector2(0.5f, 0.5f);
        markerRT.pivot = new Vector2(0.5f, 0.5f);
        markerRT.sizeDelta = new Vector2(MarkerSize, MarkerSize);

        var img = gameObject.AddComponent<Image>();
        // The sprite is white so that img.color alone sets the dot's colour.
        img.sprite = MinimapUtils.CreateCircleSprite(16, Color.white, 2, 1, true);
        img.color = kind == MapMarkerManager.MarkerKind.Contract ? ContractColor
            : kind == MapMarkerManager.MarkerKind.Property ? PropertyColor : VehicleColor;

        var labelGo = new GameObject("Label");
        labelGo.transform.SetParent(markerRT, false);
        var label = labelGo.AddComponent<Text>();
        label.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        label.fontSize = 9;
        label.fontStyle = FontStyle.Bold;
        label.alignment = TextAnchor.MiddleCenter;
        label.color = Color.black;
        label.text = kind == MapMarkerManager.MarkerKind.Contract ? "!"
            : kind == MapMarkerManager.MarkerKind.Property ? "H" : "V";
        var labelRT = label.rectTransform;
        // The label stretches over the whole dot, so the letter is centred on it.
        labelRT.anchorMin = Vector2.zero;
        labelRT.anchorMax = Vector2.one;
        labelRT.offsetMin = Vector2.zero;
        labelRT.offsetMax = Vector2.zero;

        // Placed at once, so a new marker does not show at the map centre until its first Update.
        markerRT.anchoredPosition = manager.GetMarkerPosition(target.position);
    }

    private void Update()
    {
        // Stops moving once the target is destroyed. A target that is no longer found is dropped
        // on the manager's next scan.
        if (manager == null || target == null || markerRT == null) return;
        // Errors while positioning are swallowed, so one bad frame does not stop the marker.
        try { markerRT.anchoredPosition = manager.GetMarkerPosition(target.position); }
        catch { }
    }
}
