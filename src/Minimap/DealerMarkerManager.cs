/*
 * Places one small circle on a minimap image for each recruited dealer and keeps it in step with
 * that dealer's world position and cash. A coroutine started on enable waits five seconds, then,
 * every five seconds while tracking is on, reads the game's dealer list, creates markers for new
 * keys and destroys markers whose keys disappeared. Update runs every frame: it converts each
 * stored world position to map space with a fixed offset, clamps it to the circle or square edge,
 * eases the marker toward it, and tints it by cash, with a pulsing glow at 500 or more. Update
 * draws nothing until Initialize has supplied the map image.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Il2Cpp;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;

namespace DradeNor.Minimap;

[RegisterTypeInIl2Cpp]
public class DealerMarkerManager : MonoBehaviour
{
    /// <summary>
    /// Markers are parented to this image, and its anchoredPosition converts image-space positions
    /// into the minimap frame for edge clamping.
    /// </summary>
    private RectTransform mapImageRT;
    private float worldScaleFactor;
    private float currentZoomLevel;
    private bool _isTracking;
    private bool _isCircleMode;
    private float minimapPlayerCenterXOffset;
    private float minimapPlayerCenterYOffset;
    /// <summary>
    /// Handle returned by MelonCoroutines; null means no scan is running.
    /// </summary>
    private object _scanCoroutine;
    /// <summary>
    /// Accumulates across frames so the glow pulse stays continuous.
    /// </summary>
    private float pulseTime;
    /// <summary>
    /// Multiplied by deltaTime as the Lerp factor: at 60 fps about 0.3 of the remaining gap per
    /// frame, and at frame times above 1/18 s Lerp clamps to 1 and snaps.
    /// </summary>
    private const float LerpSpeed = 18f;

    /// <summary>
    /// Per-dealer UI objects and positions. glowGo and glowImg stay null for dealers under 500 cash
    /// at creation until Update adds them; worldPos is the last read position and displayPos the
    /// eased on-map position.
    /// </summary>
    private class DealerMarkerData
    {
        public GameObject markerGo;
        public RectTransform markerRT;
        public Image markerImg;
        public GameObject glowGo;
        public Image glowImg;
        public Vector3 worldPos;
        public Vector2 displayPos;
        public Transform dealerTransform;
        public float cash;
    }

    /// <summary>
    /// Keyed by the dealer GameObject name, so dealers sharing a name share one marker.
    /// </summary>
    private Dictionary<string, DealerMarkerData> dealerMarkers = new Dictionary<string, DealerMarkerData>();

    /// <summary>
    /// Cash bands: 500 and up green, 100 to 499 yellow, below 100 translucent grey. PulseGlow is
    /// the green with 0.4 alpha.
    /// </summary>
    private static readonly Color CashHigh = new Color(0.400f, 0.730f, 0.420f, 1f);
    private static readonly Color CashMid = new Color(0.950f, 0.800f, 0.250f, 1f);
    private static readonly Color CashLow = new Color(0.450f, 0.450f, 0.450f, 0.7f);
    private static readonly Color PulseGlow = new Color(0.400f, 0.730f, 0.420f, 0.4f);

    public DealerMarkerManager(IntPtr ptr) : base(ptr) { }

    [HideFromIl2Cpp]
    public void Initialize(RectTransform mapImage, float worldScale, float zoom, bool trackDealers, bool isCircle, float playerXOffset, float playerYOffset)
    {
        mapImageRT = mapImage;
        worldScaleFactor = worldScale;
        currentZoomLevel = zoom;
        _isTracking = trackDealers;
        _isCircleMode = isCircle;
        minimapPlayerCenterXOffset = playerXOffset;
        minimapPlayerCenterYOffset = playerYOffset;
    }

    /// <summary>
    /// Turning tracking off also pauses scans and Update, so hidden markers stay frozen until
    /// tracking is turned back on.
    /// </summary>
    public void ToggleVisibility(bool isTracking)
    {
        _isTracking = isTracking;
        foreach (var kvp in dealerMarkers)
        {
            if (kvp.Value.markerGo != null)
            {
                kvp.Value.markerGo.SetActive(isTracking);
            }
        }
    }

    /// <summary>
    /// Only changes how Update clamps markers at the edge.
    /// </summary>
    public void UpdateMinimapShape(bool isCircle)
    {
        _isCircleMode = isCircle;
    }

    /// <summary>
    /// The guard stops a second scan from starting; OnDisable clears the handle, so re-enabling
    /// restarts the scan with its initial delay.
    /// </summary>
    private void OnEnable()
    {
        if (_scanCoroutine == null)
        {
            _scanCoroutine = MelonCoroutines.Start(ScanDealersCoroutine());
        }
    }

    private void OnDisable()
    {
        if (_scanCoroutine != null)
        {
            MelonCoroutines.Stop(_scanCoroutine);
            _scanCoroutine = null;
        }
    }

    [HideFromIl2Cpp]
    private IEnumerator ScanDealersCoroutine()
    {
        yield return new WaitForSeconds(5f);

        // Runs until OnDisable stops it. Catching per scan matters because an exception escaping
        // an iterator would end the coroutine for good.
        while (true)
        {
            if (_isTracking)
            {
                try
                {
                    ScanAndUpdateDealers();
                }
                catch (Exception ex)
                {
                    DabLogger.Minor(DabLogger.LogModule.MINIMAP, $"Dealer scan error: {ex.Message}");
                }
            }
            yield return new WaitForSeconds(5f);
        }
    }

    [HideFromIl2Cpp]
    private void ScanAndUpdateDealers()
    {
        // A null or empty list returns before the stale pass, so existing markers are kept rather
        // than cleared.
        var dealersList = Il2CppScheduleOne.Economy.Dealer.AllPlayerDealers;
        if (dealersList == null || dealersList.Count == 0) return;

        var validKeys = new HashSet<string>();

        for (int i = 0; i < dealersList.Count; i++)
        {
            // Each dealer is guarded on its own. A failure after its key is added keeps the old
            // marker; a failure before that lets the stale pass remove it.
            try
            {
                var dealer = dealersList[i];
                if (dealer == null || dealer.gameObject == null) continue;
                // Unrecruited dealers never enter validKeys, so any marker they had is removed
                // below.
                if (!dealer.IsRecruited) continue;

                string key = dealer.gameObject.name ?? $"Dealer_{i}";
                validKeys.Add(key);

                float cash = 0f;
                // A failed cash read counts as 0, which shows the grey band.
                try { cash = dealer.Cash; } catch { }

                // Only data changes here; colour and glow catch up in Update.
                if (dealerMarkers.TryGetValue(key, out var existing))
                {
                    existing.cash = cash;
                    existing.dealerTransform = dealer.transform;
                }
                else
                {
                    var markerData = CreateDealerMarker(key, dealer.transform.position, cash);
                    markerData.dealerTransform = dealer.transform;
                    // Seeds the eased position at the target, using the same offset as Update, so
                    // a new marker does not glide in from the image centre.
                    markerData.displayPos = MinimapCoordinateSystem.WorldToMapSpace(dealer.transform.position + new Vector3(-10f, 0f, 6f), worldScaleFactor, currentZoomLevel);
                    dealerMarkers[key] = markerData;
                }
            }
            catch { }
        }

        // Remove stale markers
        var toRemove = new List<string>();
        // Keys are gathered first because removing entries while enumerating a Dictionary throws.
        foreach (var kvp in dealerMarkers)
        {
            if (!validKeys.Contains(kvp.Key)) toRemove.Add(kvp.Key);
        }

        foreach (var key in toRemove)
        {
            if (dealerMarkers.TryGetValue(key, out var data))
            {
                // Destroying the marker also destroys its glow child.
                if (data.markerGo != null) UnityEngine.Object.Destroy(data.markerGo);
            }
            dealerMarkers.Remove(key);
        }
    }

    [HideFromIl2Cpp]
    private DealerMarkerData CreateDealerMarker(string key, Vector3 worldPos, float cash)
    {
        // The centre anchors and pivot make anchoredPosition relative to the map image centre,
        // which is the space WorldToMapSpace output is used in.
        var markerGo = new GameObject("DealerMarker_" + key);
        markerGo.transform.SetParent(mapImageRT, false);

        RectTransform rt = markerGo.AddComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(7f, 7f);

        var img = markerGo.AddComponent<Image>();
        img.sprite = MinimapUtils.CreateCircleSprite(16, Color.white, 2, 1, true);
        img.color = GetCashColor(cash);

        GameObject glowGo = null;
        Image glowImg = null;

        // The glow is 2.2 times the marker size and sits behind it as an earlier sibling.
        if (cash >= 500f)
        {
            glowGo = new GameObject("Glow");
            glowGo.transform.SetParent(markerGo.transform, false);
            RectTransform glowRT = glowGo.AddComponent<RectTransform>();
            glowRT.anchorMin = new Vector2(0.5f, 0.5f);
            glowRT.anchorMax = new Vector2(0.5f, 0.5f);
            glowRT.pivot = new Vector2(0.5f, 0.5f);
            glowRT.sizeDelta = new Vector2(15.400001f, 15.400001f);
            glowImg = glowGo.AddComponent<Image>();
            glowImg.sprite = MinimapUtils.CreateCircleSprite(16, Color.white, 2, 4, true);
            glowImg.color = PulseGlow;
        }

        return new DealerMarkerData
        {
            markerGo = markerGo,
            markerRT = rt,
            markerImg = img,
            glowGo = glowGo,
            glowImg = glowImg,
            worldPos = worldPos,
            cash = cash
        };
    }

    /// <summary>
    /// For example, 500 gives CashHigh, 250 gives CashMid and 99.9 gives CashLow.
    /// </summary>
    private static Color GetCashColor(float cash)
    {
        if (cash >= 500f) return CashHigh;
        if (cash >= 100f) return CashMid;
        return CashLow;
    }

    private void Update()
    {
        if (!_isTracking || mapImageRT == null) return;
        if (Il2CppScheduleOne.PlayerScripts.Player.Local == null) return;

        try 
        {
            pulseTime += Time.deltaTime;
            // Ranges 0 to 1 with a period of about 2.09 s (2π/3).
            float pulseAlpha = 0.5f + 0.5f * Mathf.Sin(pulseTime * 3f);

            float dt = Time.deltaTime;
            foreach (var kvp in dealerMarkers)
            {
                var data = kvp.Value;
                if (data.markerRT == null) continue;

                if (data.dealerTransform != null)
                {
                    // Reading the position can fail once the dealer object is gone, so the last
                    // known position is kept.
                    try { data.worldPos = data.dealerTransform.position; } catch { }
                }

                var rawMapPos = MinimapCoordinateSystem.WorldToMapSpace(data.worldPos + new Vector3(-10f, 0f, 6f), worldScaleFactor, currentZoomLevel);
                // Marker position in the minimap frame, used only for clamping.
                var absoluteMapPos = rawMapPos + mapImageRT.anchoredPosition;

                // Used as the circle radius and as the square's half-width.
                float halfMap = MinimapState.MinimapRadius;
                if (_isCircleMode)
                {
                    // With a radius of 100, an absolute position of (120,160) has magnitude 200
                    // and is pulled to (60,80). The map offset is then subtracted to return to
                    // image space.
                    if (absoluteMapPos.magnitude > halfMap) rawMapPos = absoluteMapPos.normalized * halfMap - mapImageRT.anchoredPosition;
                }
                else
                {
                    // Each axis is clamped on its own. With 100, (150,-30) becomes (100,-30), so
                    // markers stick to the nearest edge rather than the corner direction.
                    Vector2 clampedAbs = new Vector2(Mathf.Clamp(absoluteMapPos.x, -halfMap, halfMap), Mathf.Clamp(absoluteMapPos.y, -halfMap, halfMap));
                    if (clampedAbs != absoluteMapPos) rawMapPos = clampedAbs - mapImageRT.anchoredPosition;
                }

                data.displayPos = Vector2.Lerp(data.displayPos, rawMapPos, LerpSpeed * dt);
                data.markerRT.anchoredPosition = data.displayPos;

                // Recoloured every frame because scans change cash without touching the image.
                data.markerImg.color = GetCashColor(data.cash);

                // An existing glow is shown or hidden as cash crosses 500, and its alpha pulses
                // between 0.15 and 0.45.
                if (data.glowImg != null)
                {
                    if (data.cash >= 500f)
                    {
                        if (data.glowGo != null && !data.glowGo.activeSelf) data.glowGo.SetActive(true);
                        float glowA = Mathf.Lerp(0.15f, 0.45f, pulseAlpha);
                        data.glowImg.color = new Color(CashHigh.r, CashHigh.g, CashHigh.b, glowA);
                    }
                    else if (data.glowGo != null && data.glowGo.activeSelf)
                    {
                        data.glowGo.SetActive(false);
                    }
                }
                else if (data.cash >= 500f && data.glowGo == null)
                {
                    GameObject glowGo = new GameObject("Glow");
                    glowGo.transform.SetParent(data.markerGo.transform, false);
                    RectTransform glowRT = glowGo.AddComponent<RectTransform>();
                    glowRT.anchorMin = new Vector2(0.5f, 0.5f);
                    glowRT.anchorMax = new Vector2(0.5f, 0.5f);
                    glowRT.pivot = new Vector2(0.5f, 0.5f);
                    glowRT.sizeDelta = new Vector2(15.400001f, 15.400001f);
                    Image newGlowImg = glowGo.AddComponent<Image>();
                    newGlowImg.sprite = MinimapUtils.CreateCircleSprite(16, Color.white, 2, 4, true);
                    newGlowImg.color = PulseGlow;
                    data.glowGo = glowGo;
                    data.glowImg = newGlowImg;
                }
            }
        }
        catch { }
    }
}
