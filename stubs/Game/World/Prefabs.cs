// Stand-in for the game's built-in prefab assets and their item: the FloorRack prefab (an active
// object, as prefab assets are, kept across scene loads, with its mesh and its build handler's grid
// updater) and the floor rack's BuildableItemDefinition with the Equippable that build mode uses.
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using UnityEngine;

namespace Il2CppScheduleOne
{
    static class GamePrefabs
    {
        static BuildableItemDefinition floorRack;

        internal static void AddTo(Registry registry)
        {
            if (floorRack == null)
            {
                var prefab = new GameObject("FloorRack");
                Object.DontDestroyOnLoad(prefab);
                prefab.AddComponent<FloorRack>();
                var mesh = new GameObject("Mesh");
                mesh.transform.SetParent(prefab.transform, false);
                mesh.AddComponent<MeshFilter>().mesh = new Mesh();
                mesh.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Standard"));
                var handler = new GameObject("BuildHandler");
                handler.transform.SetParent(prefab.transform, false);
                handler.AddComponent<BuildUpdate_Grid>();
                var item = prefab.AddComponent<BuildableItem>();
                item.BuildHandler = handler;

                var equippable = new GameObject("Equippable_BuildableItem");
                equippable.SetActive(false);
                Object.DontDestroyOnLoad(equippable);
                floorRack = ScriptableObject.CreateInstance<BuildableItemDefinition>();
                floorRack.ID = floorRack.name = "floorrack";
                floorRack.Name = "Floor Rack";
                floorRack.StackLimit = 10;
                floorRack.BasePurchasePrice = 45f;
                floorRack.BuiltItem = item;
                floorRack.Equippable = equippable.AddComponent<Equippable>();
            }
            registry.AddToRegistry(floorRack);
        }
    }
}
