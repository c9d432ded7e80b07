/*
 * Customises the game's menu scenes from a MelonLoader mod: it clones and repositions the menu
 * avatar in front of the camera, hides named backdrop objects, swaps the start-up disclaimer for a
 * random message that waits for a click, and renames main-menu labels with animated rainbow
 * gradients. Camera and avatar lookups feed RecreateMenuAvatar, which destroys any earlier clone
 * by name before making a new one. TryReplaceDisclaimerText sets the shared flags
 * _disclaimerReplaced and _disclaimerWaitingForClick and caches _disclaimerGroup, and
 * UpdateDisclaimerClickToDismiss then moves that group from waiting, to fading, to hidden over
 * repeated calls. SetupMainMenuRainbowText fills _menuRainbowTexts, and UpdateMainMenuRainbowText
 * clears it outside the Menu scene, reruns setup no sooner than _nextMenuRainbowRescanTime, and
 * otherwise recolours it. Most methods catch their own exceptions, so failures are logged or
 * ignored rather than thrown.
 */
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime.Injection;


namespace DradeNor
{
    public partial class Main : MelonMod
    {
        /// <summary>
        /// Deletes any previous clone and creates a fresh avatar near the menu camera.
        /// Clones the scene's Avatar, poses it facing the camera,
        /// then hides the original.
        /// </summary>

        static bool RecreateMenuAvatar()
        {
            // The whole body is guarded so that any Unity or interop exception becomes a false
            // return; callers only get a success flag.
            try
            {
                var cam = FindMainMenuCamera();

                // Without a camera there is no reference frame for placement, so nothing is
                // destroyed or hidden before returning false.
                if (cam == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.UI, "Avatar clone skipped: menu camera not found");
                    return false;
                }

                var source = FindSourceMenuAvatar();

                if (source == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.UI, "Avatar clone skipped: source avatar not found");
                    return false;
                }

                // The old clone is destroyed before the new one takes the same name, so repeated
                // calls leave a single clone rather than a pile of them.
                DestroyMenuObjectIfExists(CustomMenuAvatarCloneName);

                var clone = UnityEngine.Object.Instantiate(source);
                clone.name = CustomMenuAvatarCloneName;
                // The source may already be hidden by an earlier call, so the clone is shown explicitly.
                clone.SetActive(true);

                // Position the clone in a visible forward lane so it isn't hidden behind the original or vanilla props.
                Vector3 clonePos = cam.transform.position
                    + cam.transform.forward * CustomMenuAvatarDistance
                    + cam.transform.right * CustomMenuAvatarRightOffset
                    - cam.transform.up * CustomMenuAvatarDownOffset;
                // With the camera at the origin looking along +Z, with right +X and up +Y, the
                // clone lands at (RightOffset, -DownOffset, Distance).
                clone.transform.position = clonePos;
                // LookRotation takes the vector from clone to camera, so the clone's forward axis
                // faces the camera while world up keeps it upright.
                clone.transform.rotation = Quaternion.LookRotation(cam.transform.position - clonePos, Vector3.up);
                // The scale multiplies the source's local scale, so a factor of 1 reproduces the
                // original size.
                clone.transform.localScale = source.transform.localScale * CustomMenuAvatarScale;

                // Hide the original after the clone is ready to avoid a visual gap.
                source.SetActive(false);

                DabLogger.Info(DabLogger.LogModule.UI, $"Recreated avatar clone at {clonePos}");
                return true;
            }
            catch (System.Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.UI, $"Failed to recreate avatar clone: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Deactivates up to three named direct children of the root named "Scene". GameObject.Find
        /// sees only active objects, so an inactive Scene root counts as missing.
        /// </summary>
        static void HideVanillaMenuBackdropGeometry()
        {
            try
            {
                GameObject scene = GameObject.Find("Scene");

                if (scene == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.UI, "Could not find Scene root to hide vanilla backdrop geometry");
                    return;
                }

                // Target only the major vanilla backdrop objects. Keep the rest of the menu scene intact.
                string[] targetNames = new[] { "Plane", "RV", "Props" };
                int hiddenCount = 0;

                foreach (var targetName in targetNames)
                {
                    // A plain name makes Transform.Find search direct children only, so nested
                    // objects with these names are left alone.
                    Transform child = scene.transform.Find(targetName);
                    if (child == null) continue;
                    // Children that are already inactive are skipped, so hiddenCount counts only
                    // objects this call turned off; a second call logs 0.
                    if (!child.gameObject.activeSelf) continue;

                    child.gameObject.SetActive(false);
                    hiddenCount++;
                }

                DabLogger.Info(DabLogger.LogModule.UI, $"Hidden vanilla menu backdrop objects: {hiddenCount}");
            }
            catch (System.Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.UI, $"Failed hiding vanilla backdrop geometry: {ex.Message}");
            }
        }

        /// <summary>
        /// Prefers the Avatar child of Rig. Transform.Find also returns inactive children, so this
        /// path still finds an avatar hidden by an earlier RecreateMenuAvatar. The GameObject.Find
        /// fallback sees active objects only and cannot.
        /// </summary>
        static GameObject FindSourceMenuAvatar()
        {
            try
            {
                GameObject rig = GameObject.Find("Rig");

                if (rig != null)
                {
                    Transform avatarChild = rig.transform.Find("Avatar");

                    if (avatarChild != null)
                        return avatarChild.gameObject;
                }
            }
            catch { }

            // Fallback: direct find (in case the game changes the hierarchy)
            try
            {
                GameObject direct = GameObject.Find("Avatar");
                if (direct != null) return direct;
            }
            catch { }

            // Reached when both lookups fail or throw, since each empty catch falls through to the
            // next attempt.
            return null;
        }

        static void DestroyMenuObjectIfExists(string objectName)
        {
            try
            {
                // Only an active object with this name is found, and Unity carries out Destroy at
                // the end of the frame rather than at once.
                GameObject existing = GameObject.Find(objectName);
                if (existing != null)
                    UnityEngine.Object.Destroy(existing);
            }
            catch { }
        }

        // =============================================================
        // DISCLAIMER: REPLACE DISCLAIMER TEXT
        // =============================================================

        /// <summary>
        /// Searches scene TMP texts for the disclaimer and replaces its text.
        /// Runs until the disclaimer has been replaced once. Also stops the Disclaimer
        /// MonoBehaviour's coroutines.
        /// </summary>
        static void TryReplaceDisclaimerText()
        {
            // The flag is set only after the disclaimer text has been found, so calls in other
            // scenes return quietly and keep retrying later.
            if (_disclaimerReplaced) return;
            try
            {
                var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                var roots = scene.GetRootGameObjects();
                Il2CppTMPro.TMP_Text disclaimerText = null;
                var originalLogos = new System.Collections.Generic.List<Il2CppTMPro.TMP_Text>();

                foreach (var root in roots)
                {
                    if (root == null) continue;
                    // Passing true includes inactive objects, so texts under hidden panels are
                    // scanned too.
                    var allText = root.GetComponentsInChildren<Il2CppTMPro.TMP_Text>(true);
                    foreach (var t in allText)
                    {
                        if (t == null) continue;
                        // A null text becomes an empty string so the Contains checks cannot throw.
                        string txt = t.text ?? "";
                        // Disclaimer text contains "does not condone" — prefer it
                        if (txt.Contains("does not condone"))
                        {
                            // If several texts match, the last one scanned wins.
                            disclaimerText = t;
                        }
                        else if (txt.Contains("purely fictional") || txt.Contains("do drugs"))
                        {
                            originalLogos.Add(t);
                        }
                    }
                }

                if (disclaimerText == null)
                    return; // not in disclaimer scene

                DabLogger.Info(DabLogger.LogModule.UI,
                    $"Replacing disclaimer on \"{disclaimerText.gameObject.name}\"");

                // Pick a random disclaimer
                var msg = _disclaimerTexts[_menuRandom.Next(_disclaimerTexts.Length)];
                // Add a click-to-continue line below the disclaimer
                disclaimerText.text = msg + "\n\n<size=60%><color=#888888>[ Click anywhere to continue ]</color></size>";
                // Rich text must be on for the size and color tags in the appended line to render
                // rather than appear literally.
                disclaimerText.richText = true;
                disclaimerText.alignment = Il2CppTMPro.TextAlignmentOptions.Center;
                disclaimerText.color = Color.white;
                // With the vertex gradient off, the plain white colour applies evenly across the
                // glyphs.
                disclaimerText.enableVertexGradient = false;

                // Clear the original logo texts so they don't clash
                foreach (var logo in originalLogos)
                    logo.text = "";

                // Walk up the transform hierarchy to find the Disclaimer component and its CanvasGroup
                for (Transform current = disclaimerText.transform;
                     current != null;
                     current = current.parent)
                {
                    // The walk starts at the text's own object, so a Disclaimer component on the
                    // same object as the text is found first.
                    var comps = current.GetComponents<MonoBehaviour>();
                    foreach (var comp in comps)
                    {
                        try
                        {
                            // Components are matched by their Il2Cpp type name string. An
                            // exception on one component is swallowed so the rest are still
                            // checked.
                            var typeName = comp.GetIl2CppType()?.Name ?? "";
                            if (typeName == "Disclaimer")
                            {
                                comp.StopAllCoroutines();
                                DabLogger.Info(DabLogger.LogModule.UI,
                                    "Stopped Disclaimer coroutine");
                                // Cache the CanvasGroup
                                _disclaimerGroup = current.GetComponent<CanvasGroup>();
                                // This break exits only the component loop. If that object has no
                                // CanvasGroup, _disclaimerGroup stays null and the walk continues
                                // up to the parents.
                                break;
                            }
                        }
                        catch { }
                    }
                    if (_disclaimerGroup != null) break;
                }

                // Keep the disclaimer visible until the player clicks once.
                if (_disclaimerGroup != null)
                {
                    _disclaimerGroup.alpha = 1f;
                    _disclaimerGroup.gameObject.SetActive(true);
                    _disclaimerWaitingForClick = true;
                    DabLogger.Info(DabLogger.LogModule.UI, "Disclaimer waiting for click to dismiss");
                }

                // This is set even when no CanvasGroup was found, so the text stays replaced but
                // nothing waits for a click.
                _disclaimerReplaced = true;
                DabLogger.Info(DabLogger.LogModule.UI, "Disclaimer replaced successfully");
            }
            catch (System.Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.UI, $"Disclaimer replacement failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Does nothing until TryReplaceDisclaimerText has cached a group and set the waiting flag.
        /// After that, each call either holds the disclaimer visible or advances the fade.
        /// </summary>
        static void UpdateDisclaimerClickToDismiss()
        {
            try
            {
                // --- Waiting for click: keep it fully visible and bright ---
                if (_disclaimerWaitingForClick && _disclaimerGroup != null)
                {
                    // Force the group visible
                    if (!_disclaimerGroup.gameObject.active)
                        _disclaimerGroup.gameObject.SetActive(true);

                    // Ensure alpha stays at 1.0 so it's always readable
                    var allGroups = _disclaimerGroup.GetComponentsInChildren<CanvasGroup>(true);
                    // GetComponentsInChildren includes the group's own object and, with true,
                    // inactive children, so nested groups cannot dim the text while it waits.
                    foreach (var cg in allGroups)
                        cg.alpha = 1f;

                    // Detect a left mouse click
                    if (UnityEngine.Input.GetMouseButtonDown(0))
                    {
                        // Both flags switch in the same call, so the fade block below already
                        // subtracts alpha on the frame of the click.
                        _disclaimerWaitingForClick = false;
                        _disclaimerFadingOut = true;
                        DabLogger.Info(DabLogger.LogModule.UI, "Disclaimer click detected, fading out");
                    }
                }

                // --- Fade out after click ---
                if (_disclaimerFadingOut && _disclaimerGroup != null)
                {
                    // Unscaled time keeps the fade running even when timeScale is 0. At a rate of
                    // 3 per second alpha goes from 1 to 0 in about 0.33 s, roughly 0.05 per call
                    // at 60 fps.
                    _disclaimerGroup.alpha -= UnityEngine.Time.unscaledDeltaTime * 3.0f;
                    if (_disclaimerGroup.alpha <= 0f)
                    {
                        _disclaimerGroup.alpha = 0f;
                        // Deactivating after the fade and clearing the flag stops further updates;
                        // the waiting flag is already false, so nothing re-shows it.
                        _disclaimerGroup.gameObject.SetActive(false);
                        _disclaimerFadingOut = false;
                        DabLogger.Info(DabLogger.LogModule.UI, "Disclaimer dismissed");
                    }
                }
            }
            catch { }
        }

        // =============================================================
        // MAIN MENU: RAINBOW TEXT REPLACEMENT
        // =============================================================

        private static readonly System.Random _menuRandom = new System.Random();

        // One of these replaces the game's start-up disclaimer.
        private static readonly string[] _disclaimerTexts =
        {
            "<b>DradeNor</b>\n\nEverything here is fiction. Your bank balance, sadly, is not.",
            "<b>DradeNor</b>\n\nThis game depicts crime. Please keep it inside the game.",
        };

        // Main-menu button labels and what they become (the label the game shows, its replacement).
        private static readonly (string Original, string Replacement)[] _continueTexts = { ("Continue", "Back To Business"), ("Continue", "Resume Hustle") };
        /// <summary>
        /// Only the Replacement half of a picked pair is written to a label; the label match itself
        /// happens in GetReplacementsForLabel.
        /// </summary>
        private static readonly (string Original, string Replacement)[] _newGameTexts = { ("New Game", "Fresh Start"), ("New Game", "New Empire") };
        private static readonly (string Original, string Replacement)[] _settingsTexts = { ("Settings", "Tweaks"), ("Settings", "Fine Print") };
        private static readonly (string Original, string Replacement)[] _creditsTexts = { ("Credits", "The Crew"), ("Credits", "Who Did This") };
        private static readonly (string Original, string Replacement)[] _quitTexts = { ("Quit", "Cash Out"), ("Quit", "Lay Low") };

        // Texts coloured by UpdateMainMenuRainbowText while the Menu scene is up.
        private static readonly System.Collections.Generic.List<Il2CppTMPro.TMP_Text> _menuRainbowTexts = new System.Collections.Generic.List<Il2CppTMPro.TMP_Text>();

        /// <summary>
        /// The label is trimmed before matching, so padded labels still map to their array; unknown
        /// labels give null.
        /// </summary>
        static (string Original, string Replacement)[] GetReplacementsForLabel(string label)
        {
            return label.Trim() switch
            {
                "Continue" => _continueTexts,
                "New Game" => _newGameTexts,
                "Settings" => _settingsTexts,
                "Credits" => _creditsTexts,
                "Quit" => _quitTexts,
                _ => null,
            };
        }

        /// <summary>
        /// The early return on a non-empty list makes setup run once per Menu visit;
        /// UpdateMainMenuRainbowText clears the list when the scene changes.
        /// </summary>
        static void SetupMainMenuRainbowText()
        {
            try
            {
                if (_menuRainbowTexts.Count > 0) return;

                // Each label is renamed only once, so a second "Continue" text in the scene is
                // neither renamed nor coloured.
                var replaced = new System.Collections.Generic.HashSet<string>();
                var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                foreach (var root in scene.GetRootGameObjects())
                {
                    if (root == null) continue;
                    var allText = root.GetComponentsInChildren<Il2CppTMPro.TMP_Text>(true);
                    foreach (var t in allText)
                    {
                        if (t == null) continue;
                        var txt = t.text;
                        if (string.IsNullOrWhiteSpace(txt)) continue;

                        var trimmed = txt.Trim();
                        var replacements = GetReplacementsForLabel(trimmed);
                        if (replacements != null && replacements.Length > 0 && !replaced.Contains(trimmed))
                        {
                            replaced.Add(trimmed);
                            var picked = replacements[_menuRandom.Next(replacements.Length)];
                            DabLogger.Info(DabLogger.LogModule.UI, $"Replacing \"{trimmed}\" -> \"{picked.Replacement}\"");
                            // The new label no longer matches any key, so a later rescan would not
                            // rename it again.
                            t.text = picked.Replacement;
                            _menuRainbowTexts.Add(t);
                        }
                        else if (trimmed == "SCHEDULE  I" || trimmed.StartsWith("v0."))
                        {
                            // Texts matching the title or version pattern are coloured but keep
                            // their wording.
                            _menuRainbowTexts.Add(t);
                        }
                    }
                }

                // Apply drop-shadow underlay to all rainbow texts so letters are readable against the busy room
                foreach (var t in _menuRainbowTexts)
                {
                    if (t == null) continue;
                    // Bold text plus the underlay below keeps letters readable over the room
                    // behind them.
                    t.fontStyle = Il2CppTMPro.FontStyles.Bold;

                    // Create a shadow underlay by modifying a copy of the font material
                    var mat = new UnityEngine.Material(t.fontMaterial);
                    // Each text gets its own material. The underlay uses a black colour and zero
                    // offsets, so the shadow sits evenly around each glyph; softness blurs it and
                    // dilate widens it.
                    mat.EnableKeyword("UNDERLAY_ON");
                    mat.SetColor("_UnderlayColor", Color.black);
                    mat.SetFloat("_UnderlayOffsetX", 0f);
                    mat.SetFloat("_UnderlayOffsetY", 0f);
                    mat.SetFloat("_UnderlaySoftness", 0.4f);
                    mat.SetFloat("_UnderlayDilate", 0.6f);
                    t.fontMaterial = mat;
                }

                // If nothing matched, the list stays empty and UpdateMainMenuRainbowText waits 5 s
                // before scanning again.
                _nextMenuRainbowRescanTime = UnityEngine.Time.unscaledTime + 5f;
                DabLogger.Info(DabLogger.LogModule.UI, $"Rainbow text setup: {_menuRainbowTexts.Count} text elements");
            }
            catch (System.Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.UI, $"Rainbow text setup failed: {ex.Message}");
                // After a failure the next attempt comes sooner, 1 s later, since the scene may
                // not have finished loading.
                _nextMenuRainbowRescanTime = UnityEngine.Time.unscaledTime + 1f;
            }
        }

        static void UpdateMainMenuRainbowText()
        {
            try
            {
                var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                // Leaving Menu empties the list, so references to texts from an unloaded scene are
                // dropped and the next visit runs setup again.
                if (scene.name != "Menu")
                {
                    if (_menuRainbowTexts.Count > 0)
                        _menuRainbowTexts.Clear();
                    return;
                }

                if (_menuRainbowTexts.Count == 0)
                {
                    // While nothing has been found, rescans are throttled to the time set by the
                    // last setup attempt.
                    if (UnityEngine.Time.unscaledTime < _nextMenuRainbowRescanTime)
                        return;

                    SetupMainMenuRainbowText();
                    // Returning here means colouring starts on the following call.
                    return;
                }

                float time = UnityEngine.Time.unscaledTime;
                // Max guards the division, so count is at least 1.
                int count = System.Math.Max(1, _menuRainbowTexts.Count);
                int idx = 0;
                foreach (var t in _menuRainbowTexts)
                {
                    // Null entries still advance idx, so the hue spacing of the remaining texts
                    // stays fixed.
                    if (t == null) { idx++; continue; }
                    t.enableVertexGradient = true;
                    // Repeat keeps the fractional part, so hue cycles four times a second and
                    // texts are spread evenly. For example, with 5 texts at time 0.1, idx 2 gets
                    // 0.4 + 0.4 = 0.8.
                    float hue = Mathf.Repeat(time * 4f + (float)idx / count, 1f);
                    var tl = Color.HSVToRGB(hue, 1f, 1f);
                    var tr = Color.HSVToRGB(Mathf.Repeat(hue + 0.25f, 1f), 1f, 1f);
                    var bl = Color.HSVToRGB(Mathf.Repeat(hue + 0.5f, 1f), 1f, 1f);
                    var br = Color.HSVToRGB(Mathf.Repeat(hue + 0.75f, 1f), 1f, 1f);
                    // The constructor takes top-left, top-right, bottom-left, bottom-right, so the
                    // four corners show hues a quarter turn apart.
                    t.colorGradient = new Il2CppTMPro.VertexGradient(tl, tr, bl, br);
                    idx++;
                }
            }
            catch { }
        }

        // --- FIND MAIN MENU CAMERA ---
        // Primary: Camera.main (uses "MainCamera" tag).
        // Fallback: find by name "Camera" which the menu scene uses.

        static Camera FindMainMenuCamera()
        {
            try
            {
                // Camera.main returns an enabled camera tagged MainCamera, or null when there is
                // none.
                if (Camera.main != null)
                    return Camera.main;
            }
            catch { }

            try
            {
                // GameObject.Find matches active objects only; an object named "Camera" without a
                // Camera component falls through to the scan.
                GameObject camObj = GameObject.Find("Camera");
                if (camObj != null)
                {
                    var cam = camObj.GetComponent<Camera>();
                    if (cam != null)
                        return cam;
                }
            }
            catch { }

            // Last resort: grab any camera in the scene
            try
            {
                // FindObjectsOfType returns only active objects by default.
                var cams = UnityEngine.Object.FindObjectsOfType<Camera>();
                if (cams != null && cams.Length > 0)
                {
                    // Prefer enabled cameras; pick the one with the highest depth (likely the main one)
                    Camera best = null;
                    float bestDepth = float.MinValue;
                    foreach (var c in cams)
                    {
                        if (c == null || !c.enabled) continue;
                        // A strict greater-than lets ties keep the first camera found, so depths
                        // -1, 0, 0 pick the first 0. The null check covers a depth equal to
                        // float.MinValue.
                        if (best == null || c.depth > bestDepth)
                        {
                            best = c;
                            bestDepth = c.depth;
                        }
                    }
                    if (best != null)
                        return best;
                }
            }
            catch { }

            // Null is returned when all three strategies fail, which makes RecreateMenuAvatar skip
            // cloning.
            return null;
        }
    }
}
