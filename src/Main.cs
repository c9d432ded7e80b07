/*
 * Sets up the mod when MelonLoader starts it, then drives the mod's per-frame work and a
 * free-placement graffiti feature. OnInitializeMelon checks the MelonLoader version, registers the
 * injected component types with IL2CPP and prepares the data folders. OnSceneWasLoaded resets
 * shared static state on the menu scene and, on the main scene, starts the Setup coroutine, which
 * waits for the game to finish loading before it builds the controller and its subsystems.
 * OnUpdate then ticks those subsystems every frame. The graffiti methods share static state,
 * chiefly _activeGraffitiInteraction, so the F6 placement, its preview, the F8 close, the toast
 * and the import button all act on the same open canvas.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using Il2CppFishNet.Managing.Timing;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Casino;
using Il2CppScheduleOne.Cleaning;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.FX;
using Il2CppScheduleOne.Economy;
using DradeNor.Minimap;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Lighting;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Responses;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppNavMeshComponents;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.ObjectScripts.Fridge;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Skating;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Tools;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Construction;
using Il2CppScheduleOne.UI.Management;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Phone.ProductManager;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppScheduleOne.UI.Stations;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Networking;
using Unity.Collections;
using TMPro;
using ShopInterfaceSimple = Il2CppScheduleOne.UI.Shop.ShopInterface;

namespace DradeNor
{
    public partial class Main : MelonMod
    {
        /// <summary>
        /// Set first thing in OnInitializeMelon, before the version check, so it is assigned even
        /// when the mod later disables itself.
        /// </summary>
        public static Main Instance;
        
        public const string VERSION = "V1.1.0";
        public const bool IS_BETA = false;
        /// <summary>
        /// Only appears in the warning text. CheckMelonLoaderVersion compares the numbers 0, 7 and
        /// 0 directly, so changing this string does not change the check.
        /// </summary>
        private const string REQUIRED_ML_VERSION = "0.7.0";
        // Only ever set to false, by a failed MelonLoader version check.
        private static bool _melonVersionOk = true;
        /// <summary>
        /// Filled in by CheckMelonLoaderVersion, from the assembly version and then from the file
        /// version when one is found, and printed by SpamVersionWarning.
        /// </summary>
        private static string _detectedMLVersion = "unknown";
        /// <summary>
        /// Unscaled time after which OnUpdate repeats the version warning; each repeat pushes it 3
        /// seconds further on.
        /// </summary>
        private static float _nextVersionSpamTime;

        // MelonLoader's UserData folder; the mod keeps its data in UserData/DradeNor and each
        // user's files under UserData/DradeNor/Accounts/<user> (see AccountPaths).
        public static string UserDataRoot => MelonLoader.Utils.MelonEnvironment.UserDataDirectory;
        public static string ModDataPath => System.IO.Path.Combine(UserDataRoot, "DradeNor");
        public static string AccountsPath => System.IO.Path.Combine(ModDataPath, "Accounts");

        /// <summary>
        /// Cleared whenever the menu scene loads, so no reference survives into the next save that
        /// is loaded.
        /// </summary>
        private static Il2CppScheduleOne.Employees.EmployeeHome _sampleEmployeeHome;
        /// <summary>
        /// Unscaled time of the next stuck-employee check. It only moves forward while stuck
        /// recovery or collision fixing is enabled.
        /// </summary>
        private static float _nextStuckCheckTime;
        /// <summary>
        /// Unscaled time of the next employee speed reapply, spaced 10 seconds apart.
        /// </summary>
        private static float _nextSpeedReapplyTime;
        /// <summary>
        /// Set when the main scene starts Setup and cleared on the menu scene, so Setup runs once
        /// per main-scene load.
        /// </summary>
        private bool _initialized = false;
        /// <summary>
        /// False when any type registration threw. OnSceneWasLoaded then skips Setup, because the
        /// injected components could not be added.
        /// </summary>
        private bool _il2cppTypesRegistered;
        /// <summary>
        /// Created once by Setup on an object kept across scenes, and never cleared here, so later
        /// loads of the main scene reuse it.
        /// </summary>
        private BankController _controller;

        private static bool _graffitiResolutionOverrideLogged;
        private static bool _graffitiPaintCapOverrideLogged;
        /// <summary>
        /// The interaction last opened by F6. The preview, the F8 close and the import button read
        /// it, and each also checks IsOpen, because the canvas can close without this field
        /// changing.
        /// </summary>
        private static Il2CppScheduleOne.Graffiti.SpraySurfaceInteraction _activeGraffitiInteraction;
        
        /// <summary>
        /// Debounce for F6: a new placement is refused until 0.25 seconds of unscaled time have
        /// passed since the last attempt that got past the early checks.
        /// </summary>
        private static float _nextFreeGraffitiPlaceTime;
        private static GameObject _graffitiToastCanvas;
        private static Text _graffitiToastText;
        /// <summary>
        /// Unscaled time at which UpdateGraffitiToast hides the toast.
        /// </summary>
        private static float _graffitiToastUntilTime;
        
        /// <summary>
        /// Created on first use and kept across scenes; it holds the LineRenderer that outlines the
        /// placement spot.
        /// </summary>
        private static GameObject _graffitiPlacementPreviewGO;
        private static LineRenderer _graffitiPlacementPreviewLine;
        private static float _nextMelonGraffitiDebugLogTime;
        
        /// <summary>
        /// Default square size written into a borrowed surface's Width and Height, unless a
        /// positive resolution override is set.
        /// </summary>
        private const int FREE_GRAFFITI_WORLD_WIDTH = 252;
        private const int FREE_GRAFFITI_WORLD_HEIGHT = 252;
        
        /// <summary>
        /// The vanilla surface that F6 moved and resized, recorded with its position, rotation,
        /// width and height as they were before the move.
        /// </summary>
        private static Il2CppScheduleOne.Graffiti.SpraySurfaceInteraction _dabHijackedInteraction;
        private static UnityEngine.Vector3 _dabOriginalPosition;
        private static UnityEngine.Quaternion _dabOriginalRotation;
        private static int _dabOriginalWidth;
        private static int _dabOriginalHeight;
        private static bool _dabIsHijacked;

        /// <summary>
        /// Set only through SetSelectedGraffitiImage; an empty or null value hides the import
        /// button.
        /// </summary>
        private static string _selectedGraffitiImagePath;
        private static GameObject _graffitiImportBtnCanvas;
        private static Text _graffitiImportBtnText;

        private static float _nextMenuRainbowRescanTime;
        private static bool _disclaimerReplaced;
        private static bool _disclaimerWaitingForClick;
        private static bool _disclaimerFadingOut;
        private static CanvasGroup _disclaimerGroup;
        private const string CustomMenuOverlayName = "DAB_CustomMainMenuBackgroundOverlay";
        private const string CustomMenuWorldBackgroundName = "DAB_CustomMainMenuWorldBackground";
        private const string CustomMenuBackgroundCameraName = "DAB_CustomMainMenuBackgroundCamera";
        private const string CustomMenuAvatarCloneName = "DAB_CustomMainMenuAvatarClone";
        private const float CustomMenuBackgroundDistance = 3f;
        private const float CustomMenuBackgroundOverscan = 1.02f;
        private const float CustomMenuAvatarDistance = 2.2f;
        private const float CustomMenuAvatarRightOffset = 0.9f;
        private const float CustomMenuAvatarDownOffset = 0.85f;
        private const float CustomMenuAvatarScale = 0.95f;
        private const float CustomMenuTextPanelAlpha = 0f;

        /// <summary>
        /// Runs once when MelonLoader initialises the mod. A failed version check stops everything
        /// here, and OnSceneWasLoaded and OnUpdate then do nothing but repeat the warning. A failed
        /// type registration does not stop this method: the folders and the logger are still set
        /// up, and only the scene setup is skipped later.
        /// </summary>
        public override void OnInitializeMelon()
        {
            Instance = this;

            if (!CheckMelonLoaderVersion())
            {
                _melonVersionOk = false;
                SpamVersionWarning();
                return;
            }

            try
            {
                // Each component type must be registered with IL2CPP before AddComponent can
                // create it. The first failure throws out of the block, so the types after it are
                // not registered.
                RegisterIl2CppType<BankController>("BankController");
                RegisterIl2CppType<PassportPhotoBooth>("PassportPhotoBooth");
                RegisterIl2CppType<ButtonActionProxy>("ButtonActionProxy");
                RegisterIl2CppType<DradeNor.Minimap.MinimapManager>("MinimapManager");
                RegisterIl2CppType<DradeNor.Minimap.MinimapView>("MinimapView");
                RegisterIl2CppType<DradeNor.Minimap.TimeDisplayView>("TimeDisplayView");
                RegisterIl2CppType<DradeNor.Minimap.PlayerMarkerView>("PlayerMarkerView");
                RegisterIl2CppType<DradeNor.Minimap.MapMarkerManager>("MapMarkerManager");
                RegisterIl2CppType<DradeNor.Minimap.PoIMarkerView>("PoIMarkerView");
                RegisterIl2CppType<DradeNor.Minimap.CompassView>("CompassView");
                RegisterIl2CppType<DradeNor.Minimap.GpsDisplayView>("GpsDisplayView");
                RegisterIl2CppType<DradeNor.Minimap.ProductSummaryDisplayView>("ProductSummaryDisplayView");
                RegisterIl2CppType<DradeNor.Minimap.SpeedometerView>("SpeedometerView");
                RegisterIl2CppType<DradeNor.Minimap.DealerMarkerManager>("DealerMarkerManager");
                RegisterIl2CppType<SecurityCameraManager>("SecurityCameraManager");
                RegisterIl2CppType<ProjectorManager>("ProjectorManager");
                RegisterIl2CppType<ProjectorRenderer>("ProjectorRenderer");
                _il2cppTypesRegistered = true;
            }
            catch (Exception ex)
            {
                _il2cppTypesRegistered = false;
                DabLogger.Critical(DabLogger.LogModule.INIT, $"IL2CPP type registration failed. Mod setup will be skipped. {ex}");
            }

            // The old folder is migrated before ModDataPath is created. Creating it first would
            // make the new folder exist already, so the move would never happen.
            System.IO.Directory.CreateDirectory(UserDataRoot);
            MigrateModDataFolder();
            System.IO.Directory.CreateDirectory(ModDataPath);
            System.IO.Directory.CreateDirectory(AccountsPath);
            // Settings are loaded before Initialize, then the start-up success line is written.
            DabLogger.LoadSettings();
            DabLogger.Initialize();
            DabLogger.InitSuccess("Main", $"DradeNor v{Main.VERSION}");
        }

        private static bool CheckMelonLoaderVersion()
        {
            try
            {
                var asm = typeof(MelonLoader.MelonMod).Assembly;
                var asmVersion = asm.GetName().Version;
                _detectedMLVersion = asmVersion?.ToString() ?? "unknown";

                // Revision is not compared. Only the exact triple 0.7.0 passes here.
                if (asmVersion != null && asmVersion.Major == 0 && asmVersion.Minor == 7 && asmVersion.Build == 0)
                    return true;

                // Some builds carry a different assembly version from their file version, so the
                // file version is checked as a second chance. Errors in this step are ignored, and
                // the result falls through to false.
                try
                {
                    string loc = asm.Location;
                    if (!string.IsNullOrEmpty(loc) && System.IO.File.Exists(loc))
                    {
                        var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(loc);
                        _detectedMLVersion = fvi.FileVersion ?? _detectedMLVersion;
                        if (fvi.FileMajorPart == 0 && fvi.FileMinorPart == 7 && fvi.FileBuildPart == 0)
                            return true;
                    }
                }
                catch {}

                return false;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[DAB] Could not determine MelonLoader version: " + ex.Message);
                // An unreadable version is treated as compatible, so a failure to inspect it never
                // disables the mod.
                return true;
            }
        }

        /// <summary>
        /// Writes a large block of error lines to the MelonLoader console. OnUpdate calls it again
        /// every 3 seconds of unscaled time while the version check has failed, so the message
        /// keeps reappearing in the log.
        /// </summary>
        private static void SpamVersionWarning()
        {
            string line = "========================================================================";
            for (int i = 0; i < 5; i++)
                MelonLogger.Error(line);

            MelonLogger.Error("");
            MelonLogger.Error("    W   W  RRRR    OOO   N   N   GGG");
            MelonLogger.Error("    W   W  R   R  O   O  NN  N  G    ");
            MelonLogger.Error("    W W W  RRRR   O   O  N N N  G  GG");
            MelonLogger.Error("    WW WW  R  R   O   O  N  NN  G   G");
            MelonLogger.Error("    W   W  R   R   OOO   N   N   GGG ");
            MelonLogger.Error("");
            MelonLogger.Error("    M   M  EEEEE  L      OOO   N   N  L       OOO    AAA   DDDD   EEEEE  RRRR ");
            MelonLogger.Error("    MM MM  E      L     O   O  NN  N  L      O   O  A   A  D   D  E      R   R");
            MelonLogger.Error("    M M M  EEE    L     O   O  N N N  L      O   O  AAAAA  D   D  EEE    RRRR ");
            MelonLogger.Error("    M   M  E      L     O   O  N  NN  L      O   O  A   A  D   D  E      R  R ");
            MelonLogger.Error("    M   M  EEEEE  LLLLL  OOO   N   N  LLLLL   OOO   A   A  DDDD   EEEEE  R   R");
            MelonLogger.Error("");
            MelonLogger.Error("    V   V  EEEEE  RRRR    SSS   III   OOO   N   N");
            MelonLogger.Error("    V   V  E      R   R  S       I   O   O  NN  N");
            MelonLogger.Error("    V   V  EEE    RRRR    SSS    I   O   O  N N N");
            MelonLogger.Error("     V V   E      R  R       S   I   O   O  N  NN");
            MelonLogger.Error("      V    EEEEE  R   R  SSSS   III   OOO   N   N");
            MelonLogger.Error("");
            for (int i = 0; i < 3; i++)
                MelonLogger.Error(line);
            MelonLogger.Error("");
            MelonLogger.Error($"    [!!!] DETECTED MELONLOADER VERSION: {_detectedMLVersion}");
            MelonLogger.Error($"    [!!!] REQUIRED MELONLOADER VERSION: {REQUIRED_ML_VERSION}");
            MelonLogger.Error("");
            MelonLogger.Error(line);
            MelonLogger.Error("");
            MelonLogger.Error("    DradeNor REQUIRES MelonLoader 0.7.0");
            MelonLogger.Error("    You are running an INCOMPATIBLE version!");
            MelonLogger.Error("");
            MelonLogger.Error("    THE MOD HAS BEEN DISABLED TO PREVENT CRASHES.");
            MelonLogger.Error("");
            MelonLogger.Error(line);
            MelonLogger.Error("");
            MelonLogger.Error("    HOW TO FIX:");
            MelonLogger.Error("    1. Close the game");
            MelonLogger.Error("    2. Uninstall your current MelonLoader");
            MelonLogger.Error("    3. Install MelonLoader 0.7.0 from:");
            MelonLogger.Error("       https://github.com/LavaGang/MelonLoader/releases/tag/v0.7.0");
            MelonLogger.Error("    4. Relaunch the game");
            MelonLogger.Error("");
            MelonLogger.Error("    DO NOT USE 0.7.1 OR ANY OTHER VERSION.");
            MelonLogger.Error("    ONLY 0.7.0 IS SUPPORTED.");
            MelonLogger.Error("");
            for (int i = 0; i < 5; i++)
                MelonLogger.Error(line);
            MelonLogger.Error("");
            MelonLogger.Error("");
        }

        /// <summary>
        /// Renames the older data folder to the current one only when the new folder does not exist
        /// yet. When both exist, nothing is moved and a warning is logged. A failed move is logged
        /// and start-up continues.
        /// </summary>
        private static void MigrateModDataFolder()
        {
            try
            {
                string oldPath = System.IO.Path.Combine(UserDataRoot, "DopeAdvancedBanking");
                if (System.IO.Directory.Exists(oldPath) && !System.IO.Directory.Exists(ModDataPath))
                {
                    System.IO.Directory.Move(oldPath, ModDataPath);
                    MelonLogger.Msg("[DAB] Migrated data folder: DopeAdvancedBanking → DradeNor");
                }
                else if (System.IO.Directory.Exists(oldPath) && System.IO.Directory.Exists(ModDataPath))
                {
                    MelonLogger.Warning("[DAB] Both old (DopeAdvancedBanking) and new (DradeNor) data folders exist. Using new folder. You can safely delete the old one.");
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[DAB] Could not migrate data folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Graffiti diagnostics go to the SETTINGS log module with a [GRAFFITI] prefix.
        /// </summary>
        private static void MelonGraffitiLog(string message)
        {
            DabLogger.Info(DabLogger.LogModule.SETTINGS, $"[GRAFFITI] {message}");
        }

        /// <summary>
        /// Every path returns early while the version check has failed. The menu scene tears down
        /// per-session state and restarts the main-menu background replacement. The main scene
        /// starts Setup at most once until the menu scene is loaded again.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            if (!_melonVersionOk) return;

            if (sceneName == "Menu")
            {
                // Clearing _initialized here is what lets Setup run again when a save is loaded
                // after returning to the menu.
                _initialized = false;
                _sampleEmployeeHome = null;
                BankContact.Reset();
                // Managers are only cleaned up if they exist. Their objects are kept across
                // scenes, so they would otherwise carry state from the previous session.
                if (DradeNor.Minimap.MinimapManager.IsInitialized)
                    DradeNor.Minimap.MinimapManager.Instance.Cleanup();
                if (SecurityCameraManager.Instance != null)
                    SecurityCameraManager.Instance.Cleanup();
                if (ProjectorManager.Instance != null)
                    ProjectorManager.Instance.Cleanup();
                StorageVaultManager.Reset();
                CustomFurnitureManager.Reset();
                // The disclaimer flags are reset so that TryReplaceDisclaimerText and
                // UpdateDisclaimerClickToDismiss act again on the freshly loaded menu.
                _disclaimerReplaced = false;
                _disclaimerWaitingForClick = false;
                _disclaimerFadingOut = false;
                _disclaimerGroup = null;
                MelonCoroutines.Start(ReplaceMainMenuBackgroundDelayed());
            }
            else if (sceneName == "Main" && !_initialized)
            {
                // Setup adds the injected components, so it cannot run without the type
                // registration.
                if (!_il2cppTypesRegistered)
                {
                    DabLogger.Critical(DabLogger.LogModule.INIT, "Skipping setup because IL2CPP type registration failed earlier. Check startup log for the failing type.");
                    return;
                }
                _initialized = true;
                MelonCoroutines.Start(Setup());
            }
        }

        /// <summary>
        /// Wraps the registration so that the exception names the type that failed. The original
        /// error is kept as the inner exception.
        /// </summary>
        private void RegisterIl2CppType<T>(string name) where T : class
        {
            try
            {
                ClassInjector.RegisterTypeInIl2Cpp<T>();
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to register {name} ({typeof(T).FullName})", ex);
            }
        }

        /// <summary>
        /// Runs as a coroutine. It polls once per frame until the LoadManager exists and reports
        /// the game loaded. On the first load it builds the controller and the subsystems attached
        /// to it, then sets up furniture and the phone contact. On later loads the controller
        /// already exists, so only those last two steps run.
        /// </summary>
        private IEnumerator Setup()
        {
            while (LoadManager.Instance == null || !LoadManager.Instance.IsGameLoaded)
                yield return null;

            if (_controller == null)
            {
                // DontDestroyOnLoad keeps the controller and its managers alive across scene
                // changes, which is why they are created only once.
                var go = new GameObject("DradeNorLogic");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _controller = go.AddComponent<BankController>();
                _controller.InitUI();

                // When the controller reports a version mismatch, no manager, HUD or auto-login is
                // started, and OnUpdate stops ticking after the F9 check.
                if (_controller.IsVersionMismatch)
                {
                    DabLogger.Info(DabLogger.LogModule.INIT, "Version mismatch detected — skipping all subsystem initialization.");
                    yield break;
                }

                go.AddComponent<SecurityCameraManager>();
                go.AddComponent<ProjectorManager>();

                BankBalanceHUD.Initialize(_controller);
                DealerTrackerHUD.Initialize();
                StorageVaultManager.Initialize();
                // Auto-login runs in its own coroutine, so Setup does not wait for it.
                MelonCoroutines.Start(DelayedAutoLogin());
            }

            // Repeats the mismatch check for later loads, where the block above was skipped
            // because the controller already existed.
            if (_controller != null && _controller.IsVersionMismatch)
                yield break;
            
            CustomFurnitureManager.Initialize();
            
            MelonCoroutines.Start(InitializeBankContact());
        }

        /// <summary>
        /// Waits 2 seconds of scaled game time, then sets up the phone contact. The welcome message
        /// is sent only if the contact reports ready. Any exception is logged as minor, and nothing
        /// retries.
        /// </summary>
        private IEnumerator InitializeBankContact()
        {
            yield return new WaitForSeconds(2f);
            
            try
            {
                BankContact.Initialize();
                if (BankContact.IsReady())
                {
                    BankContact.SendMessage("Welcome to DradeNor! You'll receive notifications here for account activity.", true, BankMessageType.Info);
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.INIT, "Could not initialize phone contact: " + ex.Message);
            }
        }

        /// <summary>
        /// F9 toggles the controller even in the version-mismatch state, so its UI stays reachable.
        /// The main tick calls share one try block, so an exception skips the calls after it for
        /// that frame. Each graffiti step has its own block so they run independently of one
        /// another. Employee work is throttled by unscaled-time deadlines: for example, a check run
        /// at t=12.3 sets the next stuck check for 17.3.
        /// </summary>
        public override void OnUpdate()
        {
            if (!_melonVersionOk)
            {
                if (Time.unscaledTime >= _nextVersionSpamTime)
                {
                    _nextVersionSpamTime = Time.unscaledTime + 3.0f;
                    SpamVersionWarning();
                }
                return;
            }

            // The null-conditional does nothing until Setup has created the controller.
            if (Input.GetKeyDown(KeyCode.F9)) _controller?.Toggle();
            
            if (_controller != null && _controller.IsVersionMismatch) return;
            
            try
            {
                _controller?.TickRecurring();
                _controller?.TickCrypto();
                BankBalanceHUD.Update();
                ShopPaymentUI.UpdateHUDPositioning();
                DealerSettingsUI.UpdateTrackerPositioning();
                BankController.UpdateMinimapPositioning();
                BankController.UpdateChatHudPositioning();
                DealerTrackerHUD.Tick(_controller);
                SecurityCameraManager.Instance?.Tick();
                ProjectorManager.Instance?.Tick();
                VideoSearchHelper.ProcessPendingTextures();
                if (ProjectorBrowseUI.IsVisible)
                    ProjectorBrowseUI.UpdatePendingThumbnails();
                UpdateMainMenuRainbowText();
                TryReplaceDisclaimerText();
                UpdateDisclaimerClickToDismiss();
            }
            catch {}

            // The preview is updated before the F6 check, so the outline reflects this frame's aim
            // even on the frame a canvas opens.
            try { TryUpdateGraffitiPlacementPreview(); }
            catch {}

            try { TryPlaceGraffitiAnywhere(); }
            catch {}
            try { TryEmergencyCloseGraffitiCanvas(); }
            catch {}
            try { UpdateGraffitiToast(); }
            catch {}
            try { UpdateGraffitiImportButton(); }
            catch {}

            if (BankController.EmployeeAIEnabled)
            {
                if (Time.unscaledTime >= _nextStuckCheckTime)
                {
                    // The deadline only advances when one of the two features is enabled. With
                    // both disabled this condition is re-tested every frame, but no check runs.
                    if (BankController.StuckRecoveryEnabled || BankController.FixCollisionsEnabled)
                    {
                        _nextStuckCheckTime = Time.unscaledTime + 5f;
                        try { CheckEmployeesForStuck(); }
                        catch {}
                    }
                }
                if (Time.unscaledTime >= _nextSpeedReapplyTime)
                {
                    _nextSpeedReapplyTime = Time.unscaledTime + 10f;
                    try { ReapplyEmployeeSpeeds(); } catch {}
                }
                // Botanist task speeds are only watched while at least one multiplier is
                // configured.
                if (BankController.BotanistTaskSpeedMultipliers.Count > 0)
                {
                    try { MonitorBotanistTaskSpeed(); } catch {}
                }
            }

            if (BankController.EmployeeAIEnabled)
            {
                try { NudgeIdleEmployees(); } catch {}
                try { FixIdlePackagers(); } catch {}
            }
        }

        /// <summary>
        /// Free standalone graffiti placement using the game's own SpraySurfaceInteraction system.
        /// </summary>
        private static void TryPlaceGraffitiAnywhere()
        {
            // Guard order: feature enabled, F6 pressed this frame, debounce elapsed, no F6 canvas
            // already open, spray paint equipped. Only the last guard logs a reason.
            if (!BankController.IsGraffitiAnywherePlacementEnabled())
                return;

            if (!Input.GetKeyDown(KeyCode.F6))
                return;

            if (Time.unscaledTime < _nextFreeGraffitiPlaceTime)
                return;

            if (_activeGraffitiInteraction != null && _activeGraffitiInteraction.IsOpen)
                return;

            if (!IsSprayPaintEquipped())
            {
                DabLogger.Minor(DabLogger.LogModule.SETTINGS, "Free graffiti placement requires spray paint equipped.");
                return;
            }

            // The debounce is set before any placement work, so a failed attempt also blocks
            // another for 0.25 seconds.
            _nextFreeGraffitiPlaceTime = Time.unscaledTime + 0.25f;

            try
            {
                // The placement borrows vanilla UI. If no GraffitiMenu singleton exists yet, the
                // player is told to use a vanilla wall first, and nothing is moved.
                bool hasVanillaMenu = false;
                try
                {
                    hasVanillaMenu = Singleton<GraffitiMenu>.Instance != null;
                }
                catch { }

                if (!hasVanillaMenu)
                {
                    ShowGraffitiToast("First interact with a vanilla graffiti wall to initialize the system", new UnityEngine.Color(0.9f, 0.7f, 0.2f, 1f), 2.8f);
                    return;
                }

                PlayerCamera playerCamera = PlayerSingleton<PlayerCamera>.Instance;
                if (playerCamera == null || playerCamera.Camera == null) return;

                // The ray comes from the mouse position, reaches at most 4.5 units, tests all
                // layers (-1) and ignores trigger colliders. The preview uses the same ray, so the
                // outline and the placement agree.
                Ray ray = playerCamera.Camera.ScreenPointToRay(Input.mousePosition);
                if (!Physics.Raycast(ray, out RaycastHit hit, 4.5f, -1, QueryTriggerInteraction.Ignore))
                {
                    DabLogger.Minor(DabLogger.LogModule.SETTINGS, "No valid surface in view for graffiti placement.");
                    return;
                }

                // Find any empty spray surface in scene
                var allSurfaces = UnityEngine.Object.FindObjectsOfType<SpraySurfaceInteraction>();
                // An existing vanilla surface is reused rather than created. It needs every part
                // the later steps touch, no strokes painted on it and CanBeEdited(false) true. The
                // first match in FindObjectsOfType order is taken.
                SpraySurfaceInteraction emptySurfaceInteraction = allSurfaces
                    .FirstOrDefault(s => s != null && s.SpraySurface != null &&
                                          s.IntObj != null && s.Canvas != null &&
                                          s.SpraySurface.BottomLeftPoint != null &&
                                          s.SpraySurface.DrawingStrokeCount == 0 &&
                                          s.SpraySurface.CanBeEdited(false));

                if (emptySurfaceInteraction == null)
                {
                    MelonGraffitiLog("No empty editable graffiti surface found in scene");
                    ShowGraffitiToast("No empty graffiti walls available - paint some to free them up!", new UnityEngine.Color(0.9f, 0.7f, 0.2f, 1f), 2.8f);
                    return;
                }

                SpraySurfaceInteraction emptyInteraction = emptySurfaceInteraction;
                SpraySurface spraySurf = emptyInteraction.SpraySurface;
                GameObject surfaceGameObject = emptyInteraction.gameObject;

                MelonGraffitiLog($"Hijacking surface '{surfaceGameObject.name}' | pos={surfaceGameObject.transform.position} rot={surfaceGameObject.transform.rotation.eulerAngles} W={spraySurf.Width} H={spraySurf.Height}");

                // Position, rotation, width and height are recorded before any change, and the
                // surface is flagged as hijacked.
                _dabOriginalPosition = surfaceGameObject.transform.position;
                _dabOriginalRotation = surfaceGameObject.transform.rotation;
                _dabOriginalWidth = spraySurf.Width;
                _dabOriginalHeight = spraySurf.Height;
                _dabHijackedInteraction = emptyInteraction;
                _dabIsHijacked = true;

                // Rotate so the surface faces the crosshair hit normal
                Quaternion alignRot = Quaternion.FromToRotation(spraySurf.BottomLeftPoint.forward, hit.normal);
                // FromToRotation gives the turn from the surface's current facing to the hit
                // normal. Multiplying it on the left applies that turn in world space on top of
                // the existing rotation.
                surfaceGameObject.transform.rotation = alignRot * surfaceGameObject.transform.rotation;

                // Example: with no override the surface becomes 252 by 252. With an override of
                // 512 it becomes 512 by 512. An override of 0 or less keeps 252.
                int resW = FREE_GRAFFITI_WORLD_WIDTH;
                int resH = FREE_GRAFFITI_WORLD_HEIGHT;

                if (BankController.IsGraffitiResolutionOverrideEnabled())
                {
                    int dim = BankController.GetGraffitiResolutionOverride();
                    if (dim > 0)
                    {
                        resW = dim;
                        resH = dim;
                        MelonGraffitiLog($"Using resolution override: {dim}x{dim}");
                    }
                }

                // The new size is assigned before the corners are read for centring.
                spraySurf.Width = resW;
                spraySurf.Height = resH;

                // Move the surface so its center sits on the hit point
                Vector3 blPos = spraySurf.BottomLeftPoint.position;
                Vector3 trPos = spraySurf.TopRightPoint;
                // The centre is the midpoint of the bottom-left and top-right corners. Example:
                // corners (0,0,0) and (2,2,0) give the centre (1,1,0).
                Vector3 markerCenter = (blPos + trPos) * 0.5f;
                // The target is the hit point raised 0.02 units along the normal, which keeps the
                // canvas just off the wall. Example: a hit at (5,1,2) with normal (0,0,1) and
                // centre (1,1,0) gives a delta of (4,0,2.02).
                Vector3 translationDelta = (hit.point + hit.normal * 0.02f) - markerCenter;
                surfaceGameObject.transform.position += translationDelta;

                // Both resize methods are looked up by name through Harmony's AccessTools, which
                // also finds non-public methods. If a method is not found, the null-conditional
                // skips its call without an error.
                AccessTools.Method(typeof(SpraySurface), "ResizeProjector")?.Invoke(spraySurf, null);
                AccessTools.Method(typeof(SpraySurfaceInteraction), "ResizeCanvas")?.Invoke(emptyInteraction, null);

                // Orient the CameraPosition marker after ResizeCanvas
                Transform camPos = emptyInteraction.CameraPosition;
                if (camPos != null)
                {
                    // The camera marker is turned to look along the surface's negative forward,
                    // which is into the face, keeping the surface's up. This is done after
                    // ResizeCanvas.
                    Vector3 desiredFwd = -surfaceGameObject.transform.forward;
                    Vector3 desiredUp = surfaceGameObject.transform.up;
                    camPos.rotation = Quaternion.LookRotation(desiredFwd, desiredUp);
                    MelonGraffitiLog($"CameraPosition | worldPos={camPos.position} rot={camPos.rotation.eulerAngles}");
                }

                MelonGraffitiLog($"Surface moved | BLP.forward={spraySurf.BottomLeftPoint.forward} pos={spraySurf.BottomLeftPoint.position}");

                // Stored before Open, so the preview, F8 close and import button already see this
                // interaction on the next frame even if a later step throws.
                _activeGraffitiInteraction = emptyInteraction;

                // Open vanilla canvas and force camera to look at it
                Graffiti_SpraySurfaceInteraction_Close_Patch.SetToolkitOpenTime();
                // Open is called right after the toolkit open time is stamped. As described for
                // F8, a close is refused during the first second of a borrowed surface.
                emptyInteraction.Open();

                bool isOpen = emptyInteraction.IsOpen;
                MelonGraffitiLog($"Post-Open | IsOpen={isOpen}");

                // Force-hide vanilla ConfirmPanel after F6
                try
                {
                    // If the vanilla ConfirmPanel is active after Open, it is deactivated. A
                    // failure here is logged and the placement continues.
                    var graffMenu = Singleton<GraffitiMenu>.Instance;
                    if (graffMenu != null && graffMenu.ConfirmPanel != null && graffMenu.ConfirmPanel.gameObject.activeSelf)
                    {
                        graffMenu.ConfirmPanel.gameObject.SetActive(false);
                        MelonGraffitiLog("Force-hidden ConfirmPanel after F6 Open()");
                    }
                }
                catch (Exception cpEx) { MelonGraffitiLog("ConfirmPanel hide failed: " + cpEx.Message); }

                // The canvas object is switched on if Open left it inactive.
                if (emptyInteraction.Canvas != null && emptyInteraction.Canvas.gameObject != null && !emptyInteraction.Canvas.gameObject.activeSelf)
                {
                    emptyInteraction.Canvas.gameObject.SetActive(true);
                    MelonGraffitiLog("Force-enabled canvas after F6 Open()");
                }

                // Force clean camera transition using the surface's own CameraPosition marker
                try
                {
                    Transform camPosTransform = emptyInteraction.CameraPosition;
                    if (playerCamera.Camera != null && camPosTransform != null)
                    {
                        // OverrideTransform is given a 0.01 transition, and the camera transform
                        // is then also set directly, so the view reaches the marker on this same
                        // frame.
                        playerCamera.OverrideTransform(camPosTransform.position, camPosTransform.rotation, 0.01f, false);
                        playerCamera.Camera.transform.position = camPosTransform.position;
                        playerCamera.Camera.transform.rotation = camPosTransform.rotation;
                    }
                }
                catch (Exception camEx) { MelonGraffitiLog("Camera forcing failed: " + camEx.Message); }

                // The success toast names F8, the key TryEmergencyCloseGraffitiCanvas listens for.
                DabLogger.Info(DabLogger.LogModule.SETTINGS, $"Free graffiti surface placed at {hit.point}");
                ShowGraffitiToast("Free graffiti canvas opened (F8 to force close)", new UnityEngine.Color(0.25f, 0.85f, 0.45f, 1f), 2.8f);
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.SETTINGS, "Free graffiti placement failed: " + ex.Message);
                MelonGraffitiLog("Free placement failed: " + ex.Message);
                ShowGraffitiToast($"Free placement failed: {ex.Message}", new UnityEngine.Color(0.92f, 0.35f, 0.35f, 1f), 2.8f);
            }
        }

        /// <summary>
        /// Outlines the spot F6 would centre a free canvas on: where the mouse ray meets a surface
        /// within the same 4.5 units. Shown only while placement and its preview are enabled,
        /// spray paint is equipped and no canvas is open.
        /// </summary>
        private static void TryUpdateGraffitiPlacementPreview()
        {
            // Whenever the preview should not show, it is hidden rather than destroyed. The object
            // is then reused the next time a surface is hit.
            if (!BankController.IsGraffitiPlacementPreviewEnabled() || !IsSprayPaintEquipped()
                || (_activeGraffitiInteraction != null && _activeGraffitiInteraction.IsOpen))
            {
                SetGraffitiPreviewVisible(false);
                return;
            }

            // The ray, range and layer mask match TryPlaceGraffitiAnywhere. A miss hides the
            // outline.
            PlayerCamera playerCamera = PlayerSingleton<PlayerCamera>.Instance;
            if (playerCamera == null || playerCamera.Camera == null
                || !Physics.Raycast(playerCamera.Camera.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, 4.5f, -1, QueryTriggerInteraction.Ignore))
            {
                SetGraffitiPreviewVisible(false);
                return;
            }

            // Built once: a closed loop of four world-space points, 0.02 units wide. If the
            // Sprites/Default shader is not found, the renderer keeps its default material.
            if (_graffitiPlacementPreviewGO == null)
            {
                _graffitiPlacementPreviewGO = new GameObject("DAB_GraffitiPlacementPreview");
                UnityEngine.Object.DontDestroyOnLoad(_graffitiPlacementPreviewGO);
                _graffitiPlacementPreviewLine = _graffitiPlacementPreviewGO.AddComponent<LineRenderer>();
                _graffitiPlacementPreviewLine.useWorldSpace = true;
                _graffitiPlacementPreviewLine.loop = true;
                _graffitiPlacementPreviewLine.positionCount = 4;
                _graffitiPlacementPreviewLine.widthMultiplier = 0.02f;
                var shader = Shader.Find("Sprites/Default");
                if (shader != null) _graffitiPlacementPreviewLine.material = new Material(shader);
                _graffitiPlacementPreviewLine.startColor = new Color(0.25f, 0.85f, 0.45f, 1f);
                _graffitiPlacementPreviewLine.endColor = new Color(0.25f, 0.85f, 0.45f, 1f);
            }

            // A 1x1 square facing out of the surface, lifted off it as far as F6 lifts the canvas.
            Vector3 center = hit.point + hit.normal * 0.02f;
            // LookRotation on the negated normal makes the square's forward point into the
            // surface, so its right and up axes lie flat on it. Each half-axis is 0.5 units, so
            // each side is 1 unit long.
            Quaternion rot = Quaternion.LookRotation(-hit.normal);
            Vector3 right = rot * Vector3.right * 0.5f;
            Vector3 up = rot * Vector3.up * 0.5f;
            // The corners go bottom-left, bottom-right, top-right, top-left. With loop enabled the
            // line also joins the last point back to the first.
            _graffitiPlacementPreviewLine.SetPosition(0, center - right - up);
            _graffitiPlacementPreviewLine.SetPosition(1, center + right - up);
            _graffitiPlacementPreviewLine.SetPosition(2, center + right + up);
            _graffitiPlacementPreviewLine.SetPosition(3, center - right + up);
            SetGraffitiPreviewVisible(true);
        }

        /// <summary>
        /// Only changes the active state when it differs. Before the preview object exists, the
        /// call does nothing.
        /// </summary>
        private static void SetGraffitiPreviewVisible(bool visible)
        {
            if (_graffitiPlacementPreviewGO != null && _graffitiPlacementPreviewGO.activeSelf != visible)
                _graffitiPlacementPreviewGO.SetActive(visible);
        }

        /// <summary>
        /// F8 closes the open graffiti canvas. The Close patch lets a close through while F8 is
        /// held, except in the first second of a borrowed (F6) surface.
        /// </summary>
        private static void TryEmergencyCloseGraffitiCanvas()
        {
            // Closes only the canvas opened through F6, held in _activeGraffitiInteraction. Other
            // open graffiti canvases are not affected here.
            if (!Input.GetKeyDown(KeyCode.F8)) return;
            var interaction = _activeGraffitiInteraction;
            if (interaction == null || !interaction.IsOpen) return;

            MelonGraffitiLog("F8 emergency close");
            interaction.Close();
            // The patch on Close can refuse to close the canvas, so IsOpen is read again, and the
            // toast is shown only if the canvas really closed.
            if (!interaction.IsOpen)
                ShowGraffitiToast("Graffiti canvas closed", new UnityEngine.Color(0.25f, 0.85f, 0.45f, 1f), 2f);
        }

        /// <summary>
        /// One line of text near the top of the screen, hidden by UpdateGraffitiToast once the
        /// given seconds of unscaled time have passed. A new toast replaces the current one.
        /// </summary>
        private static void ShowGraffitiToast(string message, Color color, float seconds)
        {
            // The overlay canvas is built on first use and kept across scenes. Its sort order of
            // 10060 draws it above the import button's 10050.
            if (_graffitiToastCanvas == null)
            {
                _graffitiToastCanvas = new GameObject("DAB_GraffitiToast");
                UnityEngine.Object.DontDestroyOnLoad(_graffitiToastCanvas);
                var canvas = _graffitiToastCanvas.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 10060;

                var textGo = new GameObject("ToastText");
                textGo.transform.SetParent(_graffitiToastCanvas.transform, false);
                _graffitiToastText = textGo.AddComponent<Text>();
                // Uses Unity's built-in Arial font. raycastTarget is off so the toast never blocks
                // clicks.
                _graffitiToastText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                _graffitiToastText.fontSize = 22;
                _graffitiToastText.fontStyle = FontStyle.Bold;
                _graffitiToastText.alignment = TextAnchor.MiddleCenter;
                _graffitiToastText.raycastTarget = false;
                var rt = _graffitiToastText.rectTransform;
                // The anchors span 20 to 80 percent of the screen width and 80 to 88 percent of
                // its height, with zero offsets, so the box scales with the screen.
                rt.anchorMin = new Vector2(0.2f, 0.80f);
                rt.anchorMax = new Vector2(0.8f, 0.88f);
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
            }

            _graffitiToastText.text = message;
            _graffitiToastText.color = color;
            // Example: shown at t=100 for 2.8 seconds, the toast is hidden by the first
            // UpdateGraffitiToast call at or after t=102.8. A new toast resets this time.
            _graffitiToastUntilTime = Time.unscaledTime + seconds;
            _graffitiToastCanvas.SetActive(true);
        }

        private static void UpdateGraffitiToast()
        {
            // Hiding depends on OnUpdate calling this every frame. The toast is only deactivated,
            // never destroyed.
            if (_graffitiToastCanvas != null && _graffitiToastCanvas.activeSelf && Time.unscaledTime >= _graffitiToastUntilTime)
                _graffitiToastCanvas.SetActive(false);
        }

        /// <summary>
        /// While the toolkit is on, a graffiti canvas is open and an image is chosen on the
        /// Graffiti Lab page, shows an import button at the bottom of the screen; a click paints
        /// that image onto the open surface.
        /// </summary>
        private static void UpdateGraffitiImportButton()
        {
            // All three conditions are re-evaluated every frame. When any fails, the button is
            // deactivated, not destroyed.
            bool show = BankController.IsGraffitiToolkitEnabled()
                && _activeGraffitiInteraction != null && _activeGraffitiInteraction.IsOpen
                && !string.IsNullOrEmpty(_selectedGraffitiImagePath);
            if (!show)
            {
                if (_graffitiImportBtnCanvas != null && _graffitiImportBtnCanvas.activeSelf)
                    _graffitiImportBtnCanvas.SetActive(false);
                return;
            }

            // Built once on an overlay canvas kept across scenes. The GraphicRaycaster is what
            // lets the Button receive clicks on that canvas.
            if (_graffitiImportBtnCanvas == null)
            {
                _graffitiImportBtnCanvas = new GameObject("DAB_GraffitiImportButton");
                UnityEngine.Object.DontDestroyOnLoad(_graffitiImportBtnCanvas);
                var canvas = _graffitiImportBtnCanvas.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 10050;
                _graffitiImportBtnCanvas.AddComponent<GraphicRaycaster>();

                var btnGo = new GameObject("GraffitiImportBtn");
                btnGo.transform.SetParent(_graffitiImportBtnCanvas.transform, false);
                var img = btnGo.AddComponent<Image>();
                img.color = new Color(0.94f, 0.49f, 0.14f, 0.95f);
                var btn = btnGo.AddComponent<Button>();
                btn.targetGraphic = img;
                // The managed method has to be converted into an IL2CPP UnityAction before it can
                // be registered as a click listener.
                btn.onClick.AddListener(Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(ImportSelectedGraffitiImage)));
                var rt = btnGo.GetComponent<RectTransform>();
                // Anchored and pivoted at the bottom centre of the screen, 40 pixels up, 360 by 48
                // pixels in size.
                rt.anchorMin = new Vector2(0.5f, 0f);
                rt.anchorMax = new Vector2(0.5f, 0f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.anchoredPosition = new Vector2(0f, 40f);
                rt.sizeDelta = new Vector2(360f, 48f);

                var textGo = new GameObject("Label");
                textGo.transform.SetParent(btnGo.transform, false);
                _graffitiImportBtnText = textGo.AddComponent<Text>();
                _graffitiImportBtnText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                _graffitiImportBtnText.fontSize = 18;
                _graffitiImportBtnText.fontStyle = FontStyle.Bold;
                _graffitiImportBtnText.alignment = TextAnchor.MiddleCenter;
                _graffitiImportBtnText.color = Color.black;
                _graffitiImportBtnText.raycastTarget = false;
                var trt = _graffitiImportBtnText.rectTransform;
                trt.anchorMin = Vector2.zero;
                trt.anchorMax = Vector2.one;
                trt.offsetMin = Vector2.zero;
                trt.offsetMax = Vector2.zero;
            }

            // The label is rewritten every frame, so it follows a change of the selected file at
            // once. Only the file name is shown, not the folder.
            _graffitiImportBtnText.text = "IMPORT " + System.IO.Path.GetFileName(_selectedGraffitiImagePath);
            if (!_graffitiImportBtnCanvas.activeSelf)
                _graffitiImportBtnCanvas.SetActive(true);
        }

        /// <summary>
        /// Runs on a button click. It copies both shared fields into locals first, and returns
        /// without a message if any of them is missing. It decodes the file into a texture and
        /// passes it on for painting. A result starting with "Imported" shows a green toast; any
        /// other result shows amber; any exception shows red with its message.
        /// </summary>
        private static void ImportSelectedGraffitiImage()
        {
            var interaction = _activeGraffitiInteraction;
            string path = _selectedGraffitiImagePath;
            if (interaction == null || interaction.SpraySurface == null || string.IsNullOrEmpty(path)) return;

            try
            {
                // The 2 by 2 size is only a placeholder: LoadImage replaces it with the decoded
                // image's size.
                var tex = new Texture2D(2, 2);
                if (!UnityEngine.ImageConversion.LoadImage(tex, System.IO.File.ReadAllBytes(path)))
                {
                    // A texture that failed to decode is destroyed here, since nothing else holds
                    // it.
                    UnityEngine.Object.Destroy(tex);
                    ShowGraffitiToast("Could not read image " + System.IO.Path.GetFileName(path), new UnityEngine.Color(0.92f, 0.35f, 0.35f, 1f), 2.8f);
                    return;
                }
                string result = ApplyGraffitiImageViaStrokes(path, interaction.SpraySurface, tex);
                // Success is judged only by the result text beginning with "Imported".
                bool imported = result.StartsWith("Imported");
                ShowGraffitiToast(result, imported ? new UnityEngine.Color(0.25f, 0.85f, 0.45f, 1f) : new UnityEngine.Color(0.9f, 0.7f, 0.2f, 1f), 2.8f);
            }
            catch (Exception ex)
            {
                MelonGraffitiLog("Import failed: " + ex.Message);
                ShowGraffitiToast("Import failed: " + ex.Message, new UnityEngine.Color(0.92f, 0.35f, 0.35f, 1f), 2.8f);
            }
        }

        /// <summary>Spray paint is an equipped item whose ID names it.</summary>
        private static bool IsSprayPaintEquipped()
        {
            // True only when something is equipped and the equipped item's ID contains "spray" in
            // any letter case. A null ID is treated as an empty string, and any exception gives
            // false.
            try
            {
                var inv = PlayerSingleton<PlayerInventory>.Instance;
                if (inv == null || !inv.isAnythingEquipped || inv.equippedSlot == null || inv.equippedSlot.ItemInstance == null)
                    return false;
                return (inv.equippedSlot.ItemInstance.ID ?? "").IndexOf("spray", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>The folder whose PNGs the Graffiti Lab gallery lists.</summary>
        public static string GetGraffitiImportFolder()
        {
            // A subfolder of the mod data folder, so it sits under UserData/DradeNor.
            return System.IO.Path.Combine(ModDataPath, "GraffitiImports");
        }

        /// <summary>The image chosen on the Graffiti Lab page, which the import button paints.</summary>
        public static void SetSelectedGraffitiImage(string path)
        {
            // Stored as given, without any check that the file exists. An empty or null path hides
            // the import button.
            _selectedGraffitiImagePath = path;
        }
    }
}
