// Stand-in for Il2CppScheduleOne.Building: the build mode that places buildable items on grids.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.Building
{
    public class BuildUpdate_Grid : MonoBehaviour
    {
        public bool AllowRotation;
    }

    public class BuildManager : Singleton<BuildManager>
    {
        public GameObject currentBuildHandler;
        public Material ghostMaterial_White;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartBuilding(ItemInstance item)
        {
            StopBuilding();
            var def = item?.Definition as BuildableItemDefinition;
            currentBuildHandler = new GameObject("BuildHandler");
            if (def?.BuiltItem != null)
            {
                var ghost = Instantiate(def.BuiltItem.gameObject, currentBuildHandler.transform);
                ghost.SetActive(true);
            }
        }

        public void StopBuilding()
        {
            if (currentBuildHandler != null) Destroy(currentBuildHandler);
            currentBuildHandler = null;
        }

        public void ApplyMaterial(GameObject obj, Material mat, bool allMaterials = true)
        {
            foreach (var r in obj.GetComponentsInChildren<Renderer>(true)) r.material = mat;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GridItem CreateGridItem(ItemInstance item, Il2CppScheduleOne.Tiles.Grid grid, Vector2 originCoordinate, int rotation, string guid = "")
        {
            var def = item?.Definition as BuildableItemDefinition;
            GameObject go = def?.BuiltItem != null ? Instantiate(def.BuiltItem.gameObject) : new GameObject(def?.Name ?? "GridItem");
            go.SetActive(true);
            var gridItem = go.GetComponent<GridItem>() ?? go.AddComponent<GridItem>();
            gridItem.OwnerGrid = grid;
            gridItem.OriginCoordinate = originCoordinate;
            gridItem.Rotation = rotation;
            return gridItem;
        }
    }
}
