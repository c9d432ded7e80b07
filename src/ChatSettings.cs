/*
 * Serializable chat and HUD preferences held as public fields: chat and timestamps default to on,
 * while the HUD overlay and notification sound default to off.
 */
using System;

namespace DradeNor
{
    [Serializable]
    public class ChatSettings
    {
        public bool ChatEnabled = true;
        public bool ShowTimestamps = true;
        public bool HudOverlayEnabled = false;
        public bool NotifySoundEnabled = false;
        // HUD placement (normalized 0-1 screen coords, top-left anchor of widget)
        public float HudAnchorX = 0.01f;
        public float HudAnchorY = 0.85f;
        public float HudWidth = 0.22f;
        public float HudHeight = 0.08f;
    }
}
