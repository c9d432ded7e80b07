/*
 * Shared shape and size flags; UpdateState keeps MinimapRadius at 75 times the scale, so a scale
 * of 1.5 gives 112.5.
 */
namespace DradeNor.Minimap
{
    public static class MinimapState
    {
        public static bool IsCircleMode { get; set; } = true;
        public static float MinimapRadius { get; set; } = 75f;
        public static float ScaleFactor { get; set; } = 1f;

        public static void UpdateState(bool isCircle, float scaleFactor)
        {
            IsCircleMode = isCircle;
            ScaleFactor = scaleFactor;
            MinimapRadius = 75f * scaleFactor;
        }
    }
}
