// Stand-in for the game's handover screen (Il2CppScheduleOne.UI.Handover): only its outcome enum is read.
using UnityEngine;

namespace Il2CppScheduleOne.UI.Handover
{
    public class HandoverScreen : MonoBehaviour
    {
        public enum EHandoverOutcome
        {
            Cancelled,
            Finalize
        }
    }
}
