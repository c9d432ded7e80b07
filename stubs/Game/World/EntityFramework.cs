// Stand-in for Il2CppScheduleOne.EntityFramework: placeable world items.
using UnityEngine;

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : MonoBehaviour
    {
        public GameObject BuildHandler;
    }

    public class GridItem : BuildableItem
    {
        public Il2CppScheduleOne.Tiles.Grid OwnerGrid;
        public Vector2 OriginCoordinate;
        public int Rotation;
    }

    public class ClassIdentity : MonoBehaviour
    {
    }
}
