// Stand-in for Il2CppScheduleOne.Interaction: objects the player can hover and interact with; hovering raises onHovered,
// interacting raises onInteractStart.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne.Interaction
{
    public class InteractableObject : MonoBehaviour
    {
        public enum EInteractableState { Default, Invalid, Disabled, Label }
        public string message = "<Message>";
        public EInteractableState _interactionState;
        public UnityEvent onHovered = new UnityEvent();
        public UnityEvent onInteractStart = new UnityEvent();
        public void SetMessage(string _message) => message = _message;
        public void SetInteractableState(EInteractableState state) => _interactionState = state;
    }

    public class InteractionManager : Singleton<InteractionManager>
    {
        public InteractableObject HoveredValidInteractableObject;
    }
}
