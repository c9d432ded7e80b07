// Stand-in for Il2CppScheduleOne.AvatarFramework: the character model of the player and NPCs.
using UnityEngine;

namespace Il2CppScheduleOne.AvatarFramework
{
    public class Avatar : MonoBehaviour
    {
        public Transform Armature;
        public Transform BodyContainer;
        public Transform HeadBone;
        public EyeController Eyes;
    }

    public class EyeController : MonoBehaviour
    {
    }
}
