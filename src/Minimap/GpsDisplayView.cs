/*
 * Shows a small box under the minimap with the distance, compass direction and name of the nearest
 * contract-like target. Update runs two timers off Time.time. Every three seconds it searches for
 * the nearest target and caches its position and name; every quarter second it recomputes distance
 * and direction from the cached position and rewrites the text. The search first scans active POI
 * objects whose names mention contracts, quests, dead drops or delivery locations. Only if none
 * qualifies does it walk quest manager hierarchies. Initialize must build the box before anything
 * is shown or moved.
 */
using System;
using System.Collections.Generic;
using Il2Cpp;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Il2CppScheduleOne.Map;
using Il2CppInterop.Runtime.Attributes;

namespace DradeNor.Minimap;

[RegisterTypeInIl2Cpp]
public class GpsDisplayView : MonoBehaviour
{
    private GameObject gpsDisplayGo;
    private RectTransform gpsDisplayRT;
    private Text gpsText;
    private bool showGps;

    /// <summary>
    /// Starts at 0, so the first search runs on the first Update at or after three seconds of game
    /// time.
    /// </summary>
    private float lastSearchTime;
    private const float SearchInterval = 3.0f;

    private float lastDisplayTime;
    private const float DisplayInterval = 0.25f;
    /// <summary>
    /// Compared against the rounded distance: 4.4 rounds to 4 and counts as arrived, while 4.6
    /// rounds to 5 and does not.
    /// </summary>
    private const float ArrivalDistance = 5f;
    private Vector3 cachedTargetPos;
    private string cachedTargetName;
    private bool hasTarget;

    private const int Width = 160;
    private const int Height = 40;
    /// <summary>
    /// Vertical offsets below the parent's bottom edge: -70 leaves room when the time box is
    /// visible, and -10 is used when it is not.
    /// </summary>
    private const float PosWhenAlone = -10f;
    private const float PosWhenWithTime = -70f;

    public GpsDisplayView(IntPtr ptr) : base(ptr) { }

    public void ToggleVisibility(bool isVisible)
    {
        showGps = isVisible;
        if (gpsDisplayGo != null)
        {
            gpsDisplayGo.SetActive(isVisible);
        }
    }

    /// <summary>
    /// Has no effect until Initialize has created the box.
    /// </summary>
    public void UpdatePosition(bool timeIsVisible)
    {
        if (gpsDisplayRT != null)
        {
            float yPos = timeIsVisible ? PosWhenWithTime : PosWhenAlone;
            gpsDisplayRT.anchoredPosition = new Vector2(0f, yPos);
        }
    }

    [HideFromIl2Cpp]
    public void Initialize(RectTransform parent, bool initialShowGps)
    {
        showGps = initialShowGps;

        gpsDisplayGo = new GameObject("GpsDisplay");
        gpsDisplayGo.transform.SetParent(parent, false);
        gpsDisplayRT = gpsDisplayGo.AddComponent<RectTransform>();
        var gpsImage = gpsDisplayGo.AddComponent<Image>();
        gpsImage.sprite = MinimapUtils.CreateRoundedRectSprite(Width, Height, 8f, new Color(0f, 0f, 0f, 0.5f));
        gpsImage.type = Image.Type.Sliced;

        gpsDisplayRT.anchorMin = new Vector2(0.5f, 0f);
        gpsDisplayRT.anchorMax = new Vector2(0.5f, 0f);
        gpsDisplayRT.pivot = new Vector2(0.5f, 1f);
        gpsDisplayRT.anchoredPosition = new Vector2(0f, PosWhenWithTime);
        gpsDisplayRT.sizeDelta = new Vector2(Width, Height);

        var textGo = new GameObject("GpsText");
        textGo.transform.SetParent(gpsDisplayRT, false);
        gpsText = textGo.AddComponent<Text>();
        gpsText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        gpsText.fontSize = 10;
        gpsText.alignment = TextAnchor.MiddleCenter;
        gpsText.color = Color.white;
        gpsText.horizontalOverflow = HorizontalWrapMode.Wrap;
        gpsText.verticalOverflow = VerticalWrapMode.Overflow;
        gpsText.text = "GPS: No Active Contract";

        RectTransform textRT = textGo.GetComponent<RectTransform>();
        textRT.anchorMin = Vector2.zero;
        textRT.anchorMax = Vector2.one;
        // Insets the text 5 units horizontally and 2 vertically inside the box.
        textRT.offsetMin = new Vector2(5f, 2f);
        textRT.offsetMax = new Vector2(-5f, -2f);

        gpsDisplayGo.SetActive(showGps);
    }

    private void Update()
    {
        if (!showGps || gpsText == null) return;
        if (Il2CppScheduleOne.PlayerScripts.Player.Local == null) return;

        float currentTime = Time.time;

        // The search is the expensive step, so it runs less often than the text refresh. Between
        // searches, distance is measured to a cached position that may already be stale.
        if (currentTime - lastSearchTime >= SearchInterval)
        {
            lastSearchTime = currentTime;
            try
            {
                Vector3 playerPos = Il2CppScheduleOne.PlayerScripts.Player.Local.transform.position;
                var result = FindNearestContract(playerPos);
                if (result != null)
                {
                    cachedTargetPos = result.Value.targetPos;
                    // Any failure during the search clears the target, so the text falls back to
                    // the no-contract message.
                    cachedTargetName = result.Value.targetName ?? "Active Contract";
                    hasTarget = true;
                }
                else
                {
                    hasTarget = false;
                }
            }
            catch
            {
                hasTarget = false;
            }
        }

        if (currentTime - lastDisplayTime >= DisplayInterval)
        {
            lastDisplayTime = currentTime;
            try
            {
                if (hasTarget)
                {
                    Vector3 playerPos = Il2CppScheduleOne.PlayerScripts.Player.Local.transform.position;
                    int dist = Mathf.RoundToInt(Vector3.Distance(playerPos, cachedTargetPos));

                    if (dist < ArrivalDistance)
                    {
                        gpsText.text = "You have arrived!";
                    }
                    else
                    {
                        string direction = GetDirectionString(playerPos, cachedTargetPos);
                        // For example, "120m NE" on the first line with the target name below it.
                        gpsText.text = $"{dist}m {direction}\n{cachedTargetName}";
                    }
                }
                else
                {
                    gpsText.text = "GPS: No Active Contract";
                }
            }
            catch
            {
                gpsText.text = "GPS: No Active Contract";
            }
        }
    }

    [HideFromIl2Cpp]
    private (Vector3 targetPos, string targetName)? FindNearestContract(Vector3 playerPos)
    {
        (Vector3 targetPos, string targetName)? result = null;
        float nearestDist = float.MaxValue;

        try
        {
            var allPOIs = UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Map.POI>();
            if (allPOIs != null)
            {
                foreach (var poi in allPOIs)
                {
                    if (poi == null || !poi.gameObject.activeInHierarchy) continue;
                    string poiName = poi.gameObject.name;
                    if (poiName == null) continue;
                    if (poiName.Contains("Contract") || poiName.Contains("Quest") || poiName.Contains("Deaddrop") || poiName.Contains("DeliveryLocation"))
                    {
                        Vector3 pPos = poi.transform.position;
                        // Targets within 1 unit of the world origin are skipped.
                        if (pPos.sqrMagnitude < 1f) continue;
                        float dist = Vector3.Distance(playerPos, pPos);
                        if (dist < nearestDist)
                        {
                            nearestDist = dist;
                            string displayName = "Active Contract";
                            try
                            {
                                // MainText is preferred, then the cleaned object name. If reading
                                // MainText throws, the generic label remains.
                                string actualText = poi.MainText;
                                if (!string.IsNullOrWhiteSpace(actualText))
                                {
                                    displayName = actualText;
                                }
                                else
                                {
                                    displayName = poiName.Replace("(Clone)", "").Trim();
                                }
                            }
                            catch { }

                            result = (pPos, displayName);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.MINIMAP, $"GPS POI scan error: {ex.Message}");
        }

        if (result == null)
        {
            try
            {
                // Paths are tried in order. The loop stops at the first path that yields a target,
                // so later paths are not searched.
                string[] managerPaths = { "Managers/@Quests/Contracts", "Managers/Quests/Contracts", "Managers/@Quests" };
                foreach (var managerPath in managerPaths)
                {
                    GameObject managerGo = GameObject.Find(managerPath);
                    if (managerGo == null) continue;

                    var matchedTransforms = new List<Transform>();
                    // Collects every active descendant at any depth, whatever its name.
                    RecursiveFindActive(managerGo.transform, matchedTransforms);

                    foreach (var child in matchedTransforms)
                    {
                        if (child == null || !child.gameObject.activeInHierarchy) continue;
                        Vector3 cPos = child.position;
                        if (cPos.sqrMagnitude < 1f) continue;
                        float dist = Vector3.Distance(playerPos, cPos);
                        if (dist < nearestDist)
                        {
                            nearestDist = dist;
                            result = (cPos, child.name.Replace("(Clone)", "").Trim());
                        }
                    }
                    if (result != null) break;
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.MINIMAP, $"GPS Manager scan error: {ex.Message}");
            }
        }

        return result;
    }

    [HideFromIl2Cpp]
    private void RecursiveFindActive(Transform parent, List<Transform> results)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            var child = parent.GetChild(i);
            if (child == null) continue;
            if (child.gameObject.activeInHierarchy)
            {
                results.Add(child);
            }
            RecursiveFindActive(child, results);
        }
    }

    [HideFromIl2Cpp]
    private string GetDirectionString(Vector3 from, Vector3 to)
    {
        Vector3 delta = (to - from).normalized;
        float angle = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
        if (angle < 0f) angle += 360f;
        if (angle >= 337.5f || angle < 22.5f) return "N";
        if (angle >= 22.5f && angle < 67.5f) return "NE";
        if (angle >= 67.5f && angle < 112.5f) return "E";
        if (angle >= 112.5f && angle < 157.5f) return "SE";
        if (angle >= 157.5f && angle < 202.5f) return "S";
        if (angle >= 202.5f && angle < 247.5f) return "SW";
        if (angle >= 247.5f && angle < 292.5f) return "W";
        return "NW";
    }
}
