/*
 * Holds the state of one projector (its pose, current video, volume, playback flag and projection
 * tuning) and describes a video file with a readable size. Each new projector gets a 12-character
 * uppercase hex ID taken from a fresh GUID.
 */
using System;
using UnityEngine;

namespace DradeNor
{
    /// <summary>
    /// Data class for storing projector information
    /// </summary>
    [Serializable]
    public class ProjectorData
    {
        public string Id { get; set; }
        public Vector3 Position { get; set; }
        public Quaternion Rotation { get; set; }
        public string CurrentVideoPath { get; set; }
        public float Volume { get; set; } = 1.0f;
        public bool IsPlaying { get; set; } = false;
        
        // Projection settings
        public float VerticalOffset { get; set; } = 0f;
        public float HorizontalOffset { get; set; } = 0f;
        public float ProjectorFOV { get; set; } = 60f;         // Projector lens angle
        public float MaxProjectionDistance { get; set; } = 15f; // Max projection range
        public float ScaleMultiplier { get; set; } = 1.0f;     // Picture size multiplier
        public float DepthOffset { get; set; } = 5f;           // Distance to projection surface
        
        /// <summary>
        /// Keeps the first 12 of the 32 hex digits that the "N" format gives and uppercases them,
        /// so the ID is shorter than a full GUID.
        /// </summary>
        public ProjectorData()
        {
            // Generate unique ID
            Id = Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();
        }
        
        /// <summary>
        /// Chains to the parameterless constructor, so the ID is generated before the pose is set.
        /// </summary>
        public ProjectorData(Vector3 position, Quaternion rotation) : this()
        {
            Position = position;
            Rotation = rotation;
        }
    }
    
    /// <summary>
    /// Information about a video file
    /// </summary>
    public class VideoFileInfo
    {
        public string FileName { get; set; }
        public string FullPath { get; set; }
        public string DisplayName { get; set; }
        public long FileSizeBytes { get; set; }
        public string FileSizeFormatted
        {
            get
            {
                // Each threshold is a power of 1024. For example, 1536 bytes reaches the KB line
                // as "1.5 KB", and 3,221,225,472 bytes falls through to the GB line as "3.00 GB",
                // which uses two decimals.
                if (FileSizeBytes < 1024) return $"{FileSizeBytes} B";
                if (FileSizeBytes < 1024 * 1024) return $"{FileSizeBytes / 1024f:F1} KB";
                if (FileSizeBytes < 1024 * 1024 * 1024) return $"{FileSizeBytes / (1024f * 1024f):F1} MB";
                return $"{FileSizeBytes / (1024f * 1024f * 1024f):F2} GB";
            }
        }
    }
}
