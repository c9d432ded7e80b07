/*
 * Builds the graffiti image gallery and manages the graffiti toolkit settings. The gallery scans
 * the import folder for PNG files, newest first, and lays them out as a four-column grid of
 * clickable cards with textures loaded from disk. Clicking a card highlights it and passes its
 * path to Main. Settings are read from and written to a key=value text file, with defaults and
 * clamping. Load and Save both finish by copying the instance fields into static mirrors, so the
 * static getters can answer without an instance. A storage vault handler builds its page on first
 * use.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using MelonLoader;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
            /// <summary>
            /// Static mirrors of the instance settings, written only by
            /// SyncGraffitiRuntimeSettings. Until the first sync runs they hold false and 0, so
            /// every getter below reports disabled.
            /// </summary>
            private static bool _graffitiToolkitEnabledGlobal;
        private static bool _graffitiOverrideResolutionGlobal;
        private static bool _graffitiOverridePaintCapGlobal;
        private static bool _graffitiEnableMipmapsGlobal;
        private static bool _graffitiAllowAnywhereGlobal;
        private static bool _graffitiShowPlacementPreviewGlobal;
        private static int _graffitiResolutionGlobal;
        private static int _graffitiPaintCapGlobal;

            /// <summary>
            /// Rebuilds the whole gallery from scratch on each call instead of updating it, then
            /// resizes the scroll content to fit.
            /// </summary>
            [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
            private void RefreshGraffitiGallery()
            {
                if (_graffitiGalleryContainer == null) return;

                // Clean up old thumbnails
                foreach (var thumb in _graffitiThumbnails)
                {
                    // The texture is destroyed before its card because each Texture2D was created
                    // by this method with new Texture2D. Destroying the GameObject does not free
                    // that texture, so each refresh would otherwise leave the old textures in
                    // memory.
                    if (thumb != null)
                    {
                        var rawImage = thumb.GetComponentInChildren<RawImage>();
                        if (rawImage != null && rawImage.texture != null) UnityEngine.Object.Destroy(rawImage.texture);
                        UnityEngine.Object.Destroy(thumb);
                    }
                }
                _graffitiThumbnails.Clear();
                // Cleared because the cards it referred to are gone. The auto-select step below
                // sets it again whenever at least one PNG is found.
                _selectedGraffitiImagePath = null;

                string folderPath = Main.GetGraffitiImportFolder();
                // Creates the folder if it is missing, so the user has a place to drop images and
                // GetFiles does not fail on a missing path.
                System.IO.Directory.CreateDirectory(folderPath);

                string[] pngFiles;
                try
                {
                    // Lists top-level PNGs only, sorted by last write time descending, so the
                    // newest image is at index 0 and gets auto-selected. Any failure here yields
                    // an empty list, which shows the empty state.
                    pngFiles = new System.IO.DirectoryInfo(folderPath).GetFiles("*.png", System.IO.SearchOption.TopDirectoryOnly)
                        .OrderByDescending((System.IO.FileInfo f) => f.LastWriteTimeUtc)
                        .Select((System.IO.FileInfo f) => f.FullName)
                        .ToArray();
                }
                catch { pngFiles = System.Array.Empty<string>(); }

                if (_graffitiGalleryEmptyText != null)
                {
                    _graffitiGalleryEmptyText.gameObject.SetActive(pngFiles.Length == 0);
                }

                // In the empty state the container shrinks to 50 high to hold the empty text.
                // SetSelectedGraffitiImage is not called in this case.
                if (pngFiles.Length == 0)
                {
                    _graffitiGalleryContainer.GetComponent<RectTransform>().sizeDelta = new Vector2(-20f, 50f);
                    RecalcGraffitiContentHeight();
                    return;
                }

                int COLS = 4;
                float THUMB_W = 110f;
                float THUMB_H = 110f; // Square thumbnails for images
                float GAP = 8f;
                float PAD = 8f;
                // Each row is 110 image + 20 label + 8 gap = 138.
                float ROW_H = THUMB_H + 20f + GAP; // +20 for name label

                // Example: 9 files gives ceil(9/4) = 3 rows, so totalH = 3 * 138 + 8 = 422.
                int rows = Mathf.CeilToInt((float)pngFiles.Length / COLS);
                float totalH = rows * ROW_H + GAP;

                _graffitiGalleryContainer.GetComponent<RectTransform>().sizeDelta = new Vector2(-20f, totalH);

                for (int idx = 0; idx < pngFiles.Length; idx++)
                {
                    string filePath = pngFiles[idx];
                    // Maps the list index to a grid cell. For example, idx 5 goes to col 1, row 1.
                    int col = idx % COLS;
                    int row = idx / COLS;

                    GameObject thumb = new GameObject("Thumb_" + idx);
                    thumb.transform.SetParent(_graffitiGalleryContainer.transform, false);
                    RectTransform tr = thumb.AddComponent<RectTransform>();
                    // Anchor and pivot are both at the top-left, so offsets are measured from the
                    // container's top-left corner and a negative y moves down.
                    tr.anchorMin = new Vector2(0, 1);
                    tr.anchorMax = new Vector2(0, 1);
                    tr.pivot = new Vector2(0, 1);

                    // For idx 5: x = 8 + 1 * 118 = 126 and y = -(8 + 138) = -146. The horizontal
                    // step uses PAD and the vertical step uses ROW_H, which already includes GAP.
                    float xOff = PAD + col * (THUMB_W + PAD);
                    float yOff = -(PAD + row * ROW_H);
                    tr.anchoredPosition = new Vector2(xOff, yOff);
                    // The card is 130 high: the 110 image plus a 20 strip for the name label.
                    tr.sizeDelta = new Vector2(THUMB_W, THUMB_H + 20f);

                    // Card background
                    Image cardBg = thumb.AddComponent<Image>();
                    cardBg.color = BankTheme.CardBg;
                    // Selection outline
                    Outline outline = thumb.AddComponent<Outline>();
                    // Every card gets a fully transparent outline, which SelectGraffitiThumbnail
                    // later colours. Each card needs one so that method can find it by
                    // GetComponent.
                    outline.effectColor = new Color(0, 0, 0, 0);
                    outline.effectDistance = new Vector2(2, -2);

                    // RawImage thumbnail (from file system — NOT Resources!)
                    GameObject imgObj = new GameObject("Image");
                    imgObj.transform.SetParent(thumb.transform, false);
                    RectTransform imgTr = imgObj.AddComponent<RectTransform>();
                    // The image spans 90% of the card width and its full height. The -26 height
                    // trims 20 for the label and a 6 margin, and the top pivot with a -3 offset
                    // leaves 3 px above.
                    imgTr.anchorMin = new Vector2(0.05f, 0f);
                    imgTr.anchorMax = new Vector2(0.95f, 1f);
                    imgTr.pivot = new Vector2(0.5f, 1f);
                    imgTr.anchoredPosition = new Vector2(0, -3f);
                    imgTr.sizeDelta = new Vector2(0, -(20f + 6f));

                    RawImage rawImage = imgObj.AddComponent<RawImage>();
                    rawImage.color = Color.white;

                    // Load image from file at runtime (works for user's own PNG files)
                    try
                    {
                        byte[] imageData = System.IO.File.ReadAllBytes(filePath);
                        // A 2x2 placeholder without mipmaps. LoadImage resizes it to the PNG's
                        // real dimensions.
                        Texture2D loadedTex = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                        // The cast turns the managed byte array into the Il2Cpp array that the
                        // IL2CPP ImageConversion call takes. If decoding fails, the unused texture
                        // is destroyed and a grey tile is shown; the card is still clickable and
                        // selectable.
                        if (ImageConversion.LoadImage(loadedTex, (Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>)imageData))
                        {
                            rawImage.texture = loadedTex;
                        }
                        else
                        {
                            UnityEngine.Object.Destroy(loadedTex);
                            rawImage.color = new Color(0.3f, 0.3f, 0.3f);
                        }
                    }
                    catch
                    {
                        // A read error, such as a file removed between listing and loading, gets
                        // the same grey tile as a failed decode.
                        rawImage.color = new Color(0.3f, 0.3f, 0.3f);
                    }

                    // File name label at bottom
                    string fileName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                    // Names longer than 14 characters become the first 12 plus "..", so labels
                    // never exceed 14. For example, "my_big_graffiti_piece" becomes
                    // "my_big_graff..".
                    if (fileName.Length > 14) fileName = fileName.Substring(0, 12) + "..";
                    Text label = CreateText(thumb.transform, fileName, 10, FontStyle.Normal, TextAnchor.MiddleCenter, BankTheme.TextSecondary);
                    label.rectTransform.anchorMin = new Vector2(0, 0);
                    label.rectTransform.anchorMax = new Vector2(1, 0);
                    label.rectTransform.pivot = new Vector2(0.5f, 0);
                    label.rectTransform.anchoredPosition = Vector2.zero;
                    label.rectTransform.sizeDelta = new Vector2(0, 20f);

                    // Button for click selection
                    Button btn = thumb.AddComponent<Button>();
                    // No colour transition, because selection feedback comes only from the
                    // outline.
                    btn.transition = Selectable.Transition.None;
                    // Each listener keeps this card's own path and outline. ConvertDelegate wraps
                    // the managed Action as a UnityAction for the IL2CPP onClick event.
                    string capturedPath = filePath;
                    Outline capturedOutline = outline;
                    btn.onClick.AddListener(Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UnityAction>(new System.Action(() =>
                    {
                        SelectGraffitiThumbnail(capturedPath, capturedOutline);
                    })));

                    _graffitiThumbnails.Add(thumb);
                }

                // Auto-select first
                if (pngFiles.Length > 0 && _graffitiThumbnails.Count > 0)
                {
                    Outline firstOutline = _graffitiThumbnails[0].GetComponent<Outline>();
                    SelectGraffitiThumbnail(pngFiles[0], firstOutline);
                }

                // The container's height changed above, so the scroll content must be resized
                // after it.
                RecalcGraffitiContentHeight();
            }

            /// <summary>
            /// Records the selection both locally and in Main. It clears every card's outline and
            /// then colours only the chosen one orange, so exactly one card is highlighted. A null
            /// outline just leaves all of them cleared.
            /// </summary>
            [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
            private void SelectGraffitiThumbnail(string path, Outline selectedOutline)
            {
                _selectedGraffitiImagePath = path;
                Main.SetSelectedGraffitiImage(path);

                foreach (var thumb in _graffitiThumbnails)
                {
                    if (thumb != null)
                    {
                        var outline = thumb.GetComponent<Outline>();
                        if (outline != null) outline.effectColor = new Color(0, 0, 0, 0);
                    }
                }

                if (selectedOutline != null)
                {
                    selectedOutline.effectColor = new Color(0.94f, 0.49f, 0.14f, 1f);
                }

                if (_graffitiStatusText != null)
                {
                    string fileName = System.IO.Path.GetFileName(path);
                    // Because _selectedGraffitiImagePath is now set, UpdateGraffitiSettingsText
                    // will not overwrite this message.
                    _graffitiStatusText.text = "Selected: " + fileName + " | Import button appears when canvas is open";
                }
            }

            [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
            private void RecalcGraffitiContentHeight()
            {
                // Content height is the gallery's distance from the content top plus its height
                // plus a 20 bottom margin. For example, a gallery at y = -300 with height 422
                // gives 742. Abs is used because positions below the top are negative.
                if (_graffitiContentRT == null || _graffitiGalleryContainer == null) return;

                RectTransform gRT = _graffitiGalleryContainer.GetComponent<RectTransform>();
                float gTop = gRT.anchoredPosition.y;
                float gH = gRT.sizeDelta.y;
                float contentH = Mathf.Abs(gTop) + gH + 20f;
                _graffitiContentRT.sizeDelta = new Vector2(0, contentH);
            }

            [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
            private void UpdateGraffitiSettingsText()
            {
                if (_graffitiResolutionText != null)
                {
                    // Resolution is always square, so one value fills both sides.
                    _graffitiResolutionText.text = $"{_graffitiResolution} x {_graffitiResolution}";
                }

                if (_graffitiPaintCapText != null)
                {
                    // N0 with the invariant culture adds thousands separators, so 25000 shows as
                    // "25,000" on every locale.
                    _graffitiPaintCapText.text = _graffitiPaintCap.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
                }

                // The settings summary is shown only while no image is selected, so it never
                // replaces the selection message.
                if (_graffitiStatusText != null && string.IsNullOrEmpty(_selectedGraffitiImagePath))
                {
                    string toolkitText = _graffitiToolkitEnabled ? "Toolkit enabled" : "Toolkit disabled";
                    string anywhereText = _graffitiAllowAnywhere ? "Anywhere: ON (F6)" : "Anywhere: OFF";
                    string previewText = _graffitiShowPlacementPreview ? "Preview: ON" : "Preview: OFF";
                    _graffitiStatusText.text = $"{toolkitText} | {anywhereText} | {previewText}";
                }
            }

            [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
            private static string GetGraffitiSettingsPath()
            {
                return System.IO.Path.Combine(Main.ModDataPath, "graffiti_settings.txt");
            }

            [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
            private void SyncGraffitiRuntimeSettings()
            {
                _graffitiToolkitEnabledGlobal = _graffitiToolkitEnabled;
                _graffitiOverrideResolutionGlobal = _graffitiOverrideResolution;
                _graffitiOverridePaintCapGlobal = _graffitiOverridePaintCap;
                _graffitiEnableMipmapsGlobal = _graffitiEnableMipmaps;
                _graffitiAllowAnywhereGlobal = _graffitiAllowAnywhere;
                _graffitiShowPlacementPreviewGlobal = _graffitiShowPlacementPreview;
                _graffitiResolutionGlobal = _graffitiResolution;
                _graffitiPaintCapGlobal = _graffitiPaintCap;
            }

            public static bool IsGraffitiToolkitEnabled()
            {
                return _graffitiToolkitEnabledGlobal;
            }

            public static bool IsGraffitiResolutionOverrideEnabled()
            {
                // Each option getter returns false while the toolkit is disabled, even if its own
                // flag is stored as true. The master switch therefore turns every option off
                // without losing the sub-settings.
                return _graffitiToolkitEnabledGlobal && _graffitiOverrideResolutionGlobal;
            }

            public static bool IsGraffitiPaintCapOverrideEnabled()
            {
                return _graffitiToolkitEnabledGlobal && _graffitiOverridePaintCapGlobal;
            }

            public static bool IsGraffitiMipmapsEnabled()
            {
                return _graffitiToolkitEnabledGlobal && _graffitiEnableMipmapsGlobal;
            }

            public static bool IsGraffitiAnywherePlacementEnabled()
            {
                return _graffitiToolkitEnabledGlobal && _graffitiAllowAnywhereGlobal;
            }

            public static bool IsGraffitiPlacementPreviewEnabled()
            {
                // The placement preview additionally requires anywhere placement to be enabled.
                return _graffitiToolkitEnabledGlobal && _graffitiAllowAnywhereGlobal && _graffitiShowPlacementPreviewGlobal;
            }

            public static int GetGraffitiResolutionOverride()
            {
                // Clamped on read as well as on load, so callers always get 252 to 2048. An
                // unsynced 0 reads as 252.
                return Mathf.Clamp(_graffitiResolutionGlobal, 252, 2048);
            }

            public static int GetGraffitiPaintCapOverride()
            {
                // Same guard for the paint cap: an unsynced 0 reads as 25000 and the result never
                // exceeds 200000.
                return Mathf.Clamp(_graffitiPaintCapGlobal, 25000, 200000);
            }

            [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
            private void SaveGraffitiSettings()
            {
                // Synced before writing, so the new values take effect in memory even if the file
                // write fails.
                SyncGraffitiRuntimeSettings();
                try
                {
                    // Booleans are written by bool.ToString as "True" or "False", which Load
                    // accepts because it compares case-insensitively.
                    var lines = new System.Collections.Generic.List<string>
                    {
                        $"Enabled={_graffitiToolkitEnabled}",
                        $"OverrideResolution={_graffitiOverrideResolution}",
                        $"Resolution={_graffitiResolution}",
                        $"OverridePaintCap={_graffitiOverridePaintCap}",
                        $"PaintCap={_graffitiPaintCap}",
                        $"EnableMipmaps={_graffitiEnableMipmaps}",
                        $"AllowAnywhere={_graffitiAllowAnywhere}",
                        $"ShowPlacementPreview={_graffitiShowPlacementPreview}"
                    };
                    System.IO.File.WriteAllLines(GetGraffitiSettingsPath(), lines);
                }
                catch (System.Exception e)
                {
                    // Write failures are logged rather than thrown, so the UI action that
                    // triggered the save still completes.
                    DabLogger.Minor(DabLogger.LogModule.SETTINGS,
                        "Failed to save graffiti settings: " + e.Message);
                }
            }

            [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
            private void LoadGraffitiSettings()
            {
                // Defaults are assigned first, so a missing file, a missing key or an unparseable
                // value all leave the default in place.
                _graffitiToolkitEnabled = false;
                _graffitiOverrideResolution = false;
                _graffitiOverridePaintCap = false;
                _graffitiEnableMipmaps = true;
                _graffitiAllowAnywhere = false;
                _graffitiShowPlacementPreview = true;
                _graffitiResolution = 252;
                _graffitiPaintCap = 25000;

                try
                {
                    string path = GetGraffitiSettingsPath();
                    if (!System.IO.File.Exists(path))
                    {
                        // With no file, the defaults are synced and nothing is written.
                        SyncGraffitiRuntimeSettings();
                        return;
                    }

                    foreach (var line in System.IO.File.ReadAllLines(path))
                    {
                        // Splits into at most two parts, so a value containing '=' stays whole.
                        // Lines without '=' are skipped, unknown keys are ignored, and for a
                        // repeated key the last line wins.
                        var kv = line.Split(new[] { '=' }, 2);
                        if (kv.Length != 2) continue;

                        string key = kv[0].Trim();
                        string value = kv[1].Trim();

                        switch (key)
                        {
                            case "Enabled":
                                // Any value other than "true" in any case reads as false. For
                                // EnableMipmaps and ShowPlacementPreview, whose defaults are true,
                                // a garbled value therefore turns them off.
                                _graffitiToolkitEnabled = value.Equals("true", System.StringComparison.OrdinalIgnoreCase);
                                break;
                            case "OverrideResolution":
                                _graffitiOverrideResolution = value.Equals("true", System.StringComparison.OrdinalIgnoreCase);
                                break;
                            case "Resolution":
                                // An unparseable number keeps the default, and an out-of-range
                                // number is clamped. For example, 4096 becomes 2048 and 100
                                // becomes 252.
                                if (int.TryParse(value, System.Globalization.NumberStyles.Integer,
                                    System.Globalization.CultureInfo.InvariantCulture, out int resolution))
                                {
                                    _graffitiResolution = Mathf.Clamp(resolution, 252, 2048);
                                }
                                break;
                            case "OverridePaintCap":
                                _graffitiOverridePaintCap = value.Equals("true", System.StringComparison.OrdinalIgnoreCase);
                                break;
                            case "PaintCap":
                                if (int.TryParse(value, System.Globalization.NumberStyles.Integer,
                                    System.Globalization.CultureInfo.InvariantCulture, out int paintCap))
                                {
                                    _graffitiPaintCap = Mathf.Clamp(paintCap, 25000, 200000);
                                }
                                break;
                            case "EnableMipmaps":
                                _graffitiEnableMipmaps = value.Equals("true", System.StringComparison.OrdinalIgnoreCase);
                                break;
                            case "AllowAnywhere":
                                _graffitiAllowAnywhere = value.Equals("true", System.StringComparison.OrdinalIgnoreCase);
                                break;
                            case "ShowPlacementPreview":
                                _graffitiShowPlacementPreview = value.Equals("true", System.StringComparison.OrdinalIgnoreCase);
                                break;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // An exception partway through keeps the keys already parsed. The sync below
                    // runs in both the success and failure cases.
                    DabLogger.Minor(DabLogger.LogModule.SETTINGS,
                        "Failed to load graffiti settings: " + e.Message);
                }

                SyncGraffitiRuntimeSettings();
            }

            // --- Storage vault page ---
            [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
            private void OnStorageVaultClicked()
            {
                UpdateUrl("/settings/storage-vault");
                if (_storageVaultPage == null)
                {
                    BuildStorageVaultPage(_modalDim.transform);
                }
                if (_onlineVaultPage != null) _onlineVaultPage.SetActive(false);
                RefreshStorageVaultDisplay();
                _storageVaultPage.SetActive(true);
                _storageVaultPage.transform.SetAsLastSibling();
            }
    }
}
