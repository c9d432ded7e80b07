// Stand-in for UnityEngine.UI scrolling and masking (ScrollRect, Mask, RectMask2D): settings and scroll position are kept, nothing is clipped.
namespace UnityEngine.UI
{
    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        // 1 is the top, 0 the bottom.
        public float verticalNormalizedPosition { get; set; } = 1f;
    }

    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class RectMask2D : MonoBehaviour
    {
    }
}
