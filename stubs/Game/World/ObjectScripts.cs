// Stand-in for Il2CppScheduleOne.ObjectScripts: placed objects (grow containers, racks).
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne.ObjectScripts
{
    public class GrowContainer : MonoBehaviour
    {
        public List<string> RequiredItemIDs = new List<string>();
        public int ActionsCompleted;
    }

    public class FloorRack : MonoBehaviour
    {
    }
}
