using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace DradeNor
{
    /// <summary>
    /// Manages persistent storage for projector placement and video library.
    /// </summary>
    public static class ProjectorStore
    {
        // --- Constants ---
        private static readonly string[] SupportedExtensions = new[]
        {
            ".mp4", ".webm", ".avi", ".mov", ".mkv"
        };

        /// <summary>
        /// CanPlaceProjector checks the single stored slot directly rather than this constant.
        /// </summary>
        public const int MaxProjectors = 1; // Only one projector for now

        // --- Variables ---
        public static bool IsInitialized { get; private set; } = false;
        /// <summary>
        /// Null means no projector is placed; every Update method does nothing while it is null.
        /// </summary>
        private static ProjectorData _placedProjector = null;
        private static List<VideoFileInfo> _videoLibrary = new List<VideoFileInfo>();
        private static string _currentUser;
        private static string _videosFolder;
        private static string _dataFilePath;

        /// <summary>
        /// Returns true if projector placement mode is active
        /// </summary>
        public static bool IsPlacementMode { get; set; } = false;

        /// <summary>
        /// Returns true if projector UI is open
        /// </summary>
        public static bool IsUIOpen { get; set; } = false;

        /// <summary>
        /// Gets the placed projector, or null if none
        /// </summary>
        public static ProjectorData PlacedProjector => _placedProjector;

        /// <summary>
        /// Returns true if a projector has been placed in the world
        /// </summary>
        public static bool HasProjector => _placedProjector != null;

        /// <summary>
        /// Gets the list of available videos in the library
        /// </summary>
        public static IReadOnlyList<VideoFileInfo> VideoLibrary => _videoLibrary;

        /// <summary>
        /// Gets the videos folder path
        /// </summary>
        public static string VideosFolder => _videosFolder;

        // --- Function ---
        /// <summary>
        /// Initializes the projector store for a specific user
        /// </summary>
        public static void Initialize(string username)
        {
            // Per-user paths are set first because LoadProjectorData and RefreshVideoLibrary read
            // them.
            _currentUser = username;
            string userDir = AccountPaths.UserDir(username);
            _videosFolder = Path.Combine(userDir, "Projector", "Videos");
            _dataFilePath = Path.Combine(userDir, "Projector", "projector_data.txt");

            if (!Directory.Exists(_videosFolder))
            {
                Directory.CreateDirectory(_videosFolder);
            }

            // The saved projector is loaded before the library scan, and the scan does not depend
            // on it.
            LoadProjectorData();
            VideoSearchHelper.InitializeDiskCache(userDir);
            RefreshVideoLibrary();
            // Set only after loading and scanning; a scan error is logged inside
            // RefreshVideoLibrary and does not stop this.
            IsInitialized = true;

            DabLogger.Info(DabLogger.LogModule.INIT, "ProjectorStore initialized. Videos folder: " + _videosFolder);
            DabLogger.Info(DabLogger.LogModule.INIT, $"Found {_videoLibrary.Count} video(s) in library.");
        }

        /// <summary>
        /// Cleans up projector store
        /// </summary>
        public static void Cleanup()
        {
            // Saved before the projector is cleared so the last settings reach disk; after
            // clearing, a save would write an empty file.
            SaveProjectorData();
            _placedProjector = null;
            _videoLibrary.Clear();
            IsInitialized = false;
            IsPlacementMode = false;
            IsUIOpen = false;
        }

        /// <summary>
        /// Checks if player can place a projector (max 1)
        /// </summary>
        public static bool CanPlaceProjector()
        {
            // Only one projector allowed
            return _placedProjector == null;
        }

        /// <summary>
        /// Places the projector at the specified position
        /// </summary>
        public static string PlaceProjector(Vector3 position, Quaternion rotation)
        {
            if (!CanPlaceProjector())
            {
                DabLogger.Minor(DabLogger.LogModule.INIT, "Cannot place projector - one already exists.");
                return null;
            }

            // A new ProjectorData is created with the given position and rotation and written to
            // disk right away, so a placement is kept even without a clean shutdown.
            _placedProjector = new ProjectorData(position, rotation);
            SaveProjectorData();

            DabLogger.Success(DabLogger.LogModule.INIT, $"Projector placed at ({position.x:F1}, {position.y:F1}, {position.z:F1})");
            return _placedProjector.Id;
        }

        /// <summary>
        /// Removes the placed projector
        /// </summary>
        public static void RemoveProjector()
        {
            if (_placedProjector == null) return;

            string id = _placedProjector.Id;
            // Saving after clearing writes an empty file, and loading an empty file gives no
            // projector.
            _placedProjector = null;
            SaveProjectorData();
            DabLogger.Info(DabLogger.LogModule.INIT, "Projector " + id + " removed.");
        }

        /// <summary>
        /// Updates the video path for the projector
        /// </summary>
        public static void UpdateProjectorVideo(string videoPath)
        {
            if (_placedProjector == null) return;

            _placedProjector.CurrentVideoPath = videoPath;
            SaveProjectorData();
        }

        /// <summary>
        /// Updates the volume for the projector
        /// </summary>
        public static void UpdateProjectorVolume(float volume)
        {
            if (_placedProjector == null) return;

            _placedProjector.Volume = Mathf.Clamp01(volume);
            SaveProjectorData();
        }

        /// <summary>
        /// Updates whether the projector is currently playing
        /// </summary>
        public static void UpdateProjectorPlaying(bool isPlaying)
        {
            if (_placedProjector == null) return;

            // Play, Pause and Stop on the renderer call this often, so it only changes memory; the
            // value is still written whenever another change saves.
            _placedProjector.IsPlaying = isPlaying;
            // Note: Don't save here as it's transient state
        }

        /// <summary>
        /// Updates the projector FOV (affects projection distance)
        /// </summary>
        public static void UpdateProjectorFOV(float fov)
        {
            if (_placedProjector == null) return;

            _placedProjector.ProjectorFOV = Mathf.Clamp(fov, 30f, 120f);
            SaveProjectorData();
        }

        /// <summary>
        /// Updates the projection scale multiplier
        /// </summary>
        public static void UpdateProjectorScale(float scale)
        {
            if (_placedProjector == null) return;

            // Scale and both offsets change often while being adjusted, so they are held in memory
            // until SaveScale writes them.
            _placedProjector.ScaleMultiplier = Mathf.Clamp(scale, 0.1f, 20f);
            // Note: Don't save here - saved explicitly via SaveScale
        }

        /// <summary>
        /// Updates the vertical offset for projection position
        /// </summary>
        public static void UpdateProjectorVerticalOffset(float offset)
        {
            if (_placedProjector == null) return;

            _placedProjector.VerticalOffset = Mathf.Clamp(offset, -10f, 10f);
            // Note: Don't save here - saved explicitly via SaveScale
        }

        /// <summary>
        /// Updates the horizontal offset for projection position
        /// </summary>
        public static void UpdateProjectorHorizontalOffset(float offset)
        {
            if (_placedProjector == null) return;

            _placedProjector.HorizontalOffset = Mathf.Clamp(offset, -10f, 10f);
            // Note: Don't save here - saved explicitly via SaveScale
        }

        /// <summary>
        /// Updates the depth offset for projection quad distance
        /// </summary>
        public static void UpdateProjectorDepthOffset(float depth)
        {
            if (_placedProjector == null) return;

            // There is no save here; the depth reaches disk on the next SaveProjectorData call.
            _placedProjector.DepthOffset = Mathf.Clamp(depth, 1f, 25f);
        }

        /// <summary>
        /// Saves the current scale, vertical offset, and horizontal offset as defaults
        /// </summary>
        public static void SaveScale()
        {
            SaveProjectorData();
        }

        /// <summary>
        /// Refreshes the available video library from the videos folder
        /// </summary>
        public static void RefreshVideoLibrary()
        {
            // Cleared first so a missing folder or a failed scan leaves an empty library, never
            // stale entries.
            _videoLibrary.Clear();

            // Ensure folder exists
            if (!Directory.Exists(_videosFolder))
            {
                Directory.CreateDirectory(_videosFolder);
                // A folder that was just created is empty, so there is nothing to scan.
                return;
            }

            try
            {
                var files = Directory.GetFiles(_videosFolder)
                    .Where(f => SupportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => Path.GetFileName(f))
                    .ToList();

                foreach (var file in files)
                {
                    // One unreadable file is logged and skipped; the other files are still added.
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        _videoLibrary.Add(new VideoFileInfo
                        {
                            FileName = Path.GetFileName(file),
                            FullPath = file,
                            DisplayName = Path.GetFileNameWithoutExtension(file),
                            FileSizeBytes = fileInfo.Length
                        });
                    }
                    catch (Exception ex)
                    {
                        DabLogger.Minor(DabLogger.LogModule.IO, "Error reading video file " + file + ": " + ex.Message);
                    }
                }

                DabLogger.Info(DabLogger.LogModule.IO, $"Video library refreshed: {_videoLibrary.Count} video(s) found.");
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.IO, "Error scanning video folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets a video by its file path
        /// </summary>
        public static VideoFileInfo GetVideoByPath(string path)
        {
            // Exact, case-sensitive match on the full path as stored by the scan.
            return _videoLibrary.FirstOrDefault(v => v.FullPath == path);
        }

        /// <summary>
        /// Gets a video by its file name
        /// </summary>
        public static VideoFileInfo GetVideoByName(string fileName)
        {
            // Names are compared without regard to case; if two names differ only in case, the
            // first in sorted order is returned.
            return _videoLibrary.FirstOrDefault(v => v.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Saves projector data to disk
        /// </summary>
        private static void SaveProjectorData()
        {
            try
            {
                string directory = Path.GetDirectoryName(_dataFilePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var lines = new List<string>();

                if (_placedProjector != null)
                {
                    lines.Add("Id=" + _placedProjector.Id);
                    // Floats are written with the current culture, and LoadProjectorData parses
                    // with the current culture, so a file only reads back correctly under the same
                    // number format.
                    lines.Add($"PosX={_placedProjector.Position.x}");
                    lines.Add($"PosY={_placedProjector.Position.y}");
                    lines.Add($"PosZ={_placedProjector.Position.z}");
                    lines.Add($"RotX={_placedProjector.Rotation.x}");
                    lines.Add($"RotY={_placedProjector.Rotation.y}");
                    lines.Add($"RotZ={_placedProjector.Rotation.z}");
                    lines.Add($"RotW={_placedProjector.Rotation.w}");
                    // A null path writes "VideoPath=" with nothing after it, which loading turns
                    // back into null.
                    lines.Add("VideoPath=" + _placedProjector.CurrentVideoPath);
                    lines.Add($"Volume={_placedProjector.Volume}");
                    lines.Add($"FOV={_placedProjector.ProjectorFOV}");
                    lines.Add($"MaxDistance={_placedProjector.MaxProjectionDistance}");
                    lines.Add($"Scale={_placedProjector.ScaleMultiplier}");
                    lines.Add($"VerticalOffset={_placedProjector.VerticalOffset}");
                    lines.Add($"HorizontalOffset={_placedProjector.HorizontalOffset}");
                    lines.Add($"DepthOffset={_placedProjector.DepthOffset}");
                }

                // The whole file is rewritten each time, and with no projector it holds zero
                // lines.
                File.WriteAllLines(_dataFilePath, lines);
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.IO, "Failed to save projector data: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads projector data from disk
        /// </summary>
        private static void LoadProjectorData()
        {
            // Cleared first so a missing, empty or unreadable file leaves no projector placed.
            _placedProjector = null;

            if (!File.Exists(_dataFilePath))
                return;

            try
            {
                var lines = File.ReadAllLines(_dataFilePath);
                // An empty file is how SaveProjectorData records that no projector is placed.
                if (lines.Length == 0) return;

                var data = new ProjectorData();
                Vector3 pos = Vector3.zero;
                // Components missing from the file keep the identity value; a file with only some
                // of them can give a rotation that is not normalized.
                Quaternion rot = Quaternion.identity;

                foreach (var line in lines)
                {
                    // Split at the first '=' only, so a value containing '=' is kept whole.
                    var parts = line.Split(new[] { '=' }, 2);
                    if (parts.Length == 2)
                    {
                        var key = parts[0].Trim();
                        var val = parts[1].Trim();

                        switch (key)
                        {
                            case "Id": data.Id = val; break;
                            // A value that does not parse leaves the default in place rather than
                            // failing the whole load.
                            case "PosX": if (float.TryParse(val, out float px)) pos.x = px; break;
                            case "PosY": if (float.TryParse(val, out float py)) pos.y = py; break;
                            case "PosZ": if (float.TryParse(val, out float pz)) pos.z = pz; break;
                            case "RotX": if (float.TryParse(val, out float rx)) rot.x = rx; break;
                            case "RotY": if (float.TryParse(val, out float ry)) rot.y = ry; break;
                            case "RotZ": if (float.TryParse(val, out float rz)) rot.z = rz; break;
                            case "RotW": if (float.TryParse(val, out float rw)) rot.w = rw; break;
                            case "VideoPath": data.CurrentVideoPath = string.IsNullOrEmpty(val) ? null : val; break;
                            // Loaded values are not clamped, so a hand-edited file can go past the
                            // ranges the Update methods apply.
                            case "Volume": if (float.TryParse(val, out float volume)) data.Volume = volume; break;
                            case "FOV": if (float.TryParse(val, out float fov)) data.ProjectorFOV = fov; break;
                            case "MaxDistance": if (float.TryParse(val, out float maxDist)) data.MaxProjectionDistance = maxDist; break;
                            case "Scale": if (float.TryParse(val, out float scale)) data.ScaleMultiplier = scale; break;
                            case "VerticalOffset": if (float.TryParse(val, out float vOffset)) data.VerticalOffset = vOffset; break;
                            case "HorizontalOffset": if (float.TryParse(val, out float hOffset)) data.HorizontalOffset = hOffset; break;
                            case "DepthOffset": if (float.TryParse(val, out float dOffset)) data.DepthOffset = dOffset; break;
                        }
                    }
                }

                data.Position = pos;
                data.Rotation = rot;

                // The Id line decides whether the data counts as a placed projector; without it
                // every other loaded value is dropped.
                if (!string.IsNullOrEmpty(data.Id))
                {
                    _placedProjector = data;
                    DabLogger.Info(DabLogger.LogModule.IO, $"Loaded projector {data.Id} at ({pos.x:F1}, {pos.y:F1}, {pos.z:F1})");
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.IO, "Failed to load projector data: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets the videos folder path for display
        /// </summary>
        public static string GetVideosFolderPath()
        {
            return _videosFolder;
        }

        /// <summary>
        /// Copies videos folder path to clipboard
        /// </summary>
        public static void CopyVideosFolderPath()
        {
            try
            {
                if (!Directory.Exists(_videosFolder))
                {
                    Directory.CreateDirectory(_videosFolder);
                }

                // The folder is created first so the copied path exists when pasted.
                GUIUtility.systemCopyBuffer = _videosFolder;
                DabLogger.Info(DabLogger.LogModule.IO, "Copied videos folder path to clipboard: " + _videosFolder);
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.IO, "Could not copy videos folder path: " + ex.Message);
            }
        }
    }
}
