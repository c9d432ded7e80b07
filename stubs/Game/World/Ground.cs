// Stand-in for the game's map: the ground (a building grid of 1 m tiles, top at y = 0) and two walls
// along it, 3 m either side of where the player starts (facing north, +z), with colliders.
using UnityEngine;

namespace Il2CppScheduleOne
{
    static class Ground
    {
        internal static void Build()
        {
            var ground = new GameObject("Ground");
            var box = ground.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -0.5f, 0f);
            box.size = new Vector3(400f, 1f, 400f);
            ground.AddComponent<Il2CppScheduleOne.Tiles.Grid>();
            foreach (float x in new[] { 3f, -3f })
            {
                var wall = new GameObject(x > 0 ? "Wall_East" : "Wall_West");
                wall.transform.position = new Vector3(x, 2f, 0f);
                wall.AddComponent<BoxCollider>().size = new Vector3(0.2f, 4f, 10f);
            }
        }
    }
}
