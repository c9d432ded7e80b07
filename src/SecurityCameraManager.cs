/*
 * Lets the player place security cameras by aiming at a surface and clicking, and drives the
 * camera viewer each frame. Tick does nothing until SecurityCameraStore reports it is initialized,
 * which Initialize starts. After that, Tick either runs placement mode or passes keyboard input to
 * the UI, renders the open camera and refreshes its feed. Placement moves a ghost model to the
 * aimed point, tints it by whether the spot is valid, and destroys it when placement ends. Each
 * placed camera is a SecurityCameraData record, saved and loaded as one pipe-separated line per
 * camera.
 */
global using DradeNor.Services.SecurityCameras;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DradeNor.Services.SecurityCameras
{
    /// <summary>
    /// MonoBehaviour driving security camera placement and the viewer's per-frame work.
    /// Camera data and world objects live in SecurityCameraStore; the page is SecurityCameraUI.
    /// </summary>
    public class SecurityCameraManager : MonoBehaviour
    {
        /// <summary>
        /// Both Awake and Initialize set this, so it points at whichever component ran either of
        /// them last.
        /// </summary>
        public static SecurityCameraManager Instance { get; private set; }

        /// <summary>
        /// The furthest distance, in world units, at which the aim ray may hit a surface for
        /// placement.
        /// </summary>
        private const float PLACEMENT_RANGE = 8f;
        /// <summary>
        /// Passed to SecurityCameraStore.IsValidPlacement as the spacing a new camera needs from
        /// the others.
        /// </summary>
        private const float MIN_CAMERA_DISTANCE = 1f;

        /// <summary>
        /// The ghost model shown only during placement mode; it is null outside placement.
        /// </summary>
        private GameObject _ghostPreview;

        public SecurityCameraManager(IntPtr ptr) : base(ptr) { }

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Called when the player logs in.
        /// </summary>
        public void Initialize(string user)
        {
            Instance = this;
            SecurityCameraStore.Initialize(user);
        }

        /// <summary>
        /// Called on logout / return to menu.
        /// </summary>
        public void Cleanup()
        {
            // Leaving placement first destroys the ghost before the store's data is cleaned up.
            ExitPlacementMode();
            SecurityCameraStore.Cleanup();
        }

        public void Tick()
        {
            if (!SecurityCameraStore.IsInitialized) return;

            // While placing, the viewer gets no input and no rendering for this frame.
            if (SecurityCameraStore.IsPlacementMode)
            {
                TickPlacementMode();
                return;
            }

            SecurityCameraUI.HandleKeyboardInput();
            // The feed cameras stay disabled and render only on demand, so the open view is
            // rendered each frame to keep the feed live.
            SecurityCameraStore.RenderActiveCamera();
            SecurityCameraUI.UpdateViewerFeed();
        }

        // ============================================================
        //  Placement Mode
        // ============================================================

        public void EnterPlacementMode()
        {
            SecurityCameraStore.IsPlacementMode = true;

            // Entering placement while already placing replaces the old ghost rather than leaving
            // it in the scene.
            if (_ghostPreview != null)
            {
                Destroy(_ghostPreview);
            }

            _ghostPreview = SecurityCameraModelBuilder.BuildGhostPreview();
            if (_ghostPreview != null)
            {
                // The ghost stays hidden until the first raycast hit gives it a position.
                _ghostPreview.SetActive(false);
            }

            DabLogger.Info(DabLogger.LogModule.CAMERA, "Entered camera placement mode.");
        }

        private void ExitPlacementMode()
        {
            SecurityCameraStore.IsPlacementMode = false;

            if (_ghostPreview != null)
            {
                Destroy(_ghostPreview);
                _ghostPreview = null;
            }
        }

        private void TickPlacementMode()
        {
            // Cancel placement
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                ExitPlacementMode();
                SecurityCameraUI.OnPlacementCancelled();
                return;
            }

            Camera cam = Camera.main;
            if (cam == null) return;

            // Raycast from camera center
            Ray ray = new Ray(cam.transform.position, cam.transform.forward);
            // ~0 tests every layer, and trigger colliders are ignored, so only solid surfaces
            // count. A miss hides the ghost and places nothing.
            if (!Physics.Raycast(ray, out RaycastHit hit, PLACEMENT_RANGE, ~0, QueryTriggerInteraction.Ignore))
            {
                if (_ghostPreview != null) _ghostPreview.SetActive(false);
                return;
            }

            // The model is wall-mounted with its lens along +Z, so it faces out of the surface.
            // On floors and ceilings it faces back toward the player.
            Vector3 facing = hit.normal;
            // Flattening drops the vertical part of the normal. A wall normal of (1,0,0) stays as
            // it is, but a floor normal of (0,1,0) becomes zero. In that case the fallback uses
            // the reversed, flattened view direction. When the player looks straight down that is
            // zero too, so world forward is used.
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.001f) { facing = -cam.transform.forward; facing.y = 0f; }
            if (facing.sqrMagnitude < 0.001f) facing = Vector3.forward;
            Vector3 pos = hit.point;
            // Using Vector3.up keeps the camera upright, so it only turns about the vertical axis.
            Quaternion rot = Quaternion.LookRotation(facing.normalized, Vector3.up);
            bool valid = SecurityCameraStore.IsValidPlacement(pos, MIN_CAMERA_DISTANCE);

            if (_ghostPreview != null)
            {
                _ghostPreview.SetActive(true);
                _ghostPreview.transform.position = pos;
                _ghostPreview.transform.rotation = rot;
                SecurityCameraModelBuilder.SetGhostValid(_ghostPreview, valid);
            }

            // Place on click
            if (valid && Input.GetMouseButtonDown(0))
            {
                string id = SecurityCameraStore.PlaceCamera(pos, rot);
                ExitPlacementMode();
                SecurityCameraUI.OnPlacementSucceeded(id);
            }
        }
    }
}

namespace DradeNor
{
    /// <summary>
    /// One placed security camera, saved one per line in Security/cameras.txt.
    /// </summary>
    public class SecurityCameraData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Vector3 Position { get; set; }
        public Quaternion Rotation { get; set; }
        public bool IsActive { get; set; } = true;
        public float FieldOfView { get; set; } = 60f;
        public float RenderDistance { get; set; } = 30f;
        public int Quality { get; set; } = 1;

        public SecurityCameraData(string name, Vector3 position, Quaternion rotation)
        {
            // The id is the first 12 hex digits of a new GUID, upper-cased. LoadAll replaces it
            // with the saved Id.
            Id = Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();
            Name = name;
            Position = position;
            Rotation = rotation;
        }

        // Line format: Id|PosX|PosY|PosZ|RotX|RotY|RotZ|RotW|IsActive|FOV|RenderDistance|Quality|Name
        // The name comes last so a '|' typed into it stays part of the name.
        public static List<SecurityCameraData> LoadAll(string path)
        {
            var list = new List<SecurityCameraData>();
            // When there is no file yet, the result is an empty list.
            if (!File.Exists(path)) return list;

            foreach (var line in File.ReadAllLines(path))
            {
                // Lines with fewer than 13 parts are skipped without a message. A field that fails
                // to parse throws, which stops the whole load.
                var p = line.Split(new[] { '|' }, 13);
                if (p.Length < 13) continue;

                // Both this parsing and SaveAll's string interpolation use the current culture for
                // numbers.
                var pos = new Vector3(float.Parse(p[1]), float.Parse(p[2]), float.Parse(p[3]));
                var rot = new Quaternion(float.Parse(p[4]), float.Parse(p[5]), float.Parse(p[6]), float.Parse(p[7]));
                list.Add(new SecurityCameraData(p[12], pos, rot)
                {
                    Id = p[0],
                    IsActive = bool.Parse(p[8]),
                    FieldOfView = float.Parse(p[9]),
                    RenderDistance = float.Parse(p[10]),
                    Quality = int.Parse(p[11])
                });
            }
            return list;
        }

        public static void SaveAll(List<SecurityCameraData> cameras, string path)
        {
            var lines = new List<string>();
            foreach (var c in cameras)
            {
                lines.Add($"{c.Id}|{c.Position.x}|{c.Position.y}|{c.Position.z}|{c.Rotation.x}|{c.Rotation.y}|{c.Rotation.z}|{c.Rotation.w}|{c.IsActive}|{c.FieldOfView}|{c.RenderDistance}|{c.Quality}|{c.Name}");
            }
            // The whole file is rewritten on each save, so an empty list leaves an empty file.
            File.WriteAllLines(path, lines);
        }
    }
}
