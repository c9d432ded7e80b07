// Stand-in for the game's UI root namespace (Il2CppScheduleOne.UI): the graffiti menu and the phone
// keyboard's key type.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.UI
{
    public class GraffitiMenu : Singleton<GraffitiMenu>
    {
        public Canvas Canvas;
        public RectTransform ConfirmPanel;
    }

    public class KeyboardButton : MonoBehaviour
    {
    }
}
