// Stand-in for UnityEngine.EventSystems: the current EventSystem, pointer data and raycast results; raycasts hit nothing.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }

        private void OnEnable() { if (current == null) current = this; }

        private void OnDisable() { if (current == this) current = null; }

        /// <summary>
        /// Always false here, and RaycastAll below only clears its list; in Unity both report UI
        /// objects under the pointer.
        /// </summary>
        public bool IsPointerOverGameObject() => false;

        public void RaycastAll(PointerEventData eventDataCurrentPosition, IList<RaycastResult> raycastResults) => raycastResults.Clear();
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }

        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}
