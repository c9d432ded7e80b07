// Stand-in for the game's built-in prefab assets and their item: the FloorRack prefab (an active
// object, as prefab assets are, kept across scene loads, with its mesh and its build handler's grid
// updater) and the floor rack's BuildableItemDefinition with the Equippable that build mode uses;
// the trash grabber's Equippable and item tile, and the trash bag's Equippable.
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI.Items;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;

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
                floorRack.Equippable = equippable.AddComponent<Equippable_BuildableItem>();
            }
            registry.AddToRegistry(floorRack);
        }

        static Equippable_TrashGrabber trashGrabber;
        static TrashGrabberItemUI trashGrabberUI;

        // The trash grabber's Equippable (its content mesh between a min and max scale) and item
        // tile (a capacity label), and the trash bag's Equippable with its pickup-area decal.
        internal static void SetUpTrashGrabber(ItemDefinition def)
        {
            if (trashGrabber == null)
            {
                trashGrabber = Prefab("Equippable_TrashGrabber").AddComponent<Equippable_TrashGrabber>();
                trashGrabber.TrashContent = Child(trashGrabber.transform, "TrashContent", Vector3.one * 0.2f);
                trashGrabber.TrashContent_Min = Child(trashGrabber.transform, "TrashContent_Min", Vector3.one * 0.2f);
                trashGrabber.TrashContent_Max = Child(trashGrabber.transform, "TrashContent_Max", Vector3.one);
                trashGrabber.TrashDropSound = trashGrabber.gameObject.AddComponent<Il2CppScheduleOne.Audio.AudioSourceController>();
                var bag = Prefab("TrashBag_Equippable").AddComponent<TrashBag_Equippable>();
                bag.PickupAreaProjector = Child(bag.transform, "PickupArea", Vector3.one).gameObject.AddComponent<DecalProjector>();
                bag.PickupAreaProjector.material = new Material(Shader.Find("Standard"));
                trashGrabberUI = Prefab("TrashGrabberItemUI", typeof(RectTransform)).AddComponent<TrashGrabberItemUI>();
                var label = new GameObject("ValueLabel", typeof(RectTransform));
                label.transform.SetParent(trashGrabberUI.transform, false);
                trashGrabberUI.ValueLabel = label.AddComponent<TextMeshProUGUI>();
            }
            def.Equippable = trashGrabber;
            def.CustomItemUI = trashGrabberUI;
        }

        static GameObject Prefab(string name, params System.Type[] components)
        {
            var go = new GameObject(name, components);
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            return go;
        }

        static Transform Child(Transform parent, string name, Vector3 scale)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localScale = scale;
            return t;
        }
    }
}
