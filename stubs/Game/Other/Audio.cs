// Stand-in for the game's audio wrapper (Il2CppScheduleOne.Audio): a sound source's volume multiplier
// is kept as state; nothing is heard.
using UnityEngine;

namespace Il2CppScheduleOne.Audio
{
    public class AudioSourceController : MonoBehaviour
    {
        public float volumeMultiplier = 1f;
    }
}
