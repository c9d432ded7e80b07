// Stand-in for Il2CppScheduleOne.Map: points of interest shown on the map.
using UnityEngine;

namespace Il2CppScheduleOne.Map
{
    public class POI : MonoBehaviour
    {
        public string MainText;
    }
}
