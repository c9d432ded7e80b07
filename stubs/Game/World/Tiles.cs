// Stand-in for Il2CppScheduleOne.Tiles: the building grid and its coordinates.
using UnityEngine;

namespace Il2CppScheduleOne.Tiles
{
    public class Grid : MonoBehaviour
    {
    }

    public class Coordinate : Il2CppSystem.Object
    {
        public int x;
        public int y;
        public Coordinate(int _x, int _y) { x = _x; y = _y; }
    }
}
