// Stand-in for the graffiti part of the game's Main scene: the GraffitiMenu, two empty graffiti walls
// (SpraySurfaceInteraction with its surface, canvas and camera position) and the spray paint item.
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Il2CppScheduleOne
{
    static class GraffitiWorld
    {
        internal static void Build(Registry registry)
        {
            var menu = new GameObject("GraffitiMenu").AddComponent<GraffitiMenu>();
            menu.Canvas = menu.gameObject.AddComponent<Canvas>();
            var confirm = new GameObject("ConfirmPanel").AddComponent<RectTransform>();
            confirm.SetParent(menu.transform, false);
            confirm.gameObject.SetActive(false);
            menu.ConfirmPanel = confirm;

            // Far from the player, so they stand in no other job's raycast.
            Wall("GraffitiWall", new Vector3(100f, 0f, 100f));
            Wall("GraffitiWall (1)", new Vector3(110f, 0f, 100f));

            var spray = ScriptableObject.CreateInstance<StorableItemDefinition>();
            spray.ID = spray.name = "spraypaint";
            spray.Name = "Spray Paint";
            spray.StackLimit = 10;
            registry.AddToRegistry(spray);
        }

        // The wall's forward points out of the painted face; the surface spans Width x Height
        // hundredths of a unit from its bottom-left point, and the camera looks at it from 1 unit out.
        static void Wall(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            var surface = go.AddComponent<WorldSpraySurface>();
            surface.BottomLeftPoint = Child(go.transform, "BottomLeftPoint", new Vector3(-1.28f, 0f, 0f));
            surface.Projector = Child(go.transform, "Projector", new Vector3(0f, 1.28f, 0f)).gameObject.AddComponent<DecalProjector>();
            var interaction = go.AddComponent<SpraySurfaceInteraction>();
            interaction.SpraySurface = surface;
            interaction.IntObj = go.AddComponent<InteractableObject>();
            interaction.CameraPosition = Child(go.transform, "CameraPosition", new Vector3(0f, 1.28f, 1f));
            interaction.Canvas = Child(go.transform, "Canvas", Vector3.zero).gameObject.AddComponent<Canvas>();
            interaction.Canvas.gameObject.SetActive(false);
        }

        static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPosition;
            return t;
        }
    }
}
