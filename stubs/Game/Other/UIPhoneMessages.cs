// Stand-in for the phone's dealer management app (Il2CppScheduleOne.UI.Phone.Messages): one row per
// assigned customer.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppScheduleOne.UI.Phone.Messages
{
    public class DealerManagementApp : MonoBehaviour
    {
        public Il2CppReferenceArray<RectTransform> CustomerEntries;
    }
}
