// Stand-in for Il2CppScheduleOne.Building: the build mode that places buildable items on grids. While
// building, the ghost follows the grid point the player looks at and a left click places the item
// there, using up one from the equipped hotbar slot.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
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
        ItemInstance building;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartBuilding(ItemInstance item)
        {
            StopBuilding();
            building = item;
            var def = item?.Definition as BuildableItemDefinition;
            currentBuildHandler = new GameObject("BuildHandler");
            if (def?.BuiltItem != null)
            {
                var ghost = Instantiate(def.BuiltItem.gameObject, currentBuildHandler.transform);
                foreach (var collider in ghost.GetComponentsInChildren<Collider>(true)) collider.enabled = false; // the ghost is not solid
                ghost.SetActive(true);
            }
        }

        void Update()
        {
            var cam = PlayerSingleton<PlayerCamera>.Instance?.Camera;
            if (currentBuildHandler == null || cam == null) return;
            if (!Physics.Raycast(new Ray(cam.transform.position, cam.transform.forward), out var hit, 8f, ~0, QueryTriggerInteraction.Ignore)) return;
            var grid = hit.collider.GetComponentInParent<Il2CppScheduleOne.Tiles.Grid>();
            if (grid == null) return;
            var tile = grid.transform.InverseTransformPoint(hit.point);
            var coordinate = new Vector2(Mathf.Round(tile.x), Mathf.Round(tile.z));
            currentBuildHandler.transform.position = grid.transform.TransformPoint(new Vector3(coordinate.x, 0f, coordinate.y));
            if (!Input.GetMouseButtonDown(0)) return;
            CreateGridItem(building, grid, coordinate, 0);
            PlayerSingleton<PlayerInventory>.Instance?.equippedSlot?.ChangeQuantity(-1);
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
            if (grid != null) go.transform.position = grid.transform.TransformPoint(new Vector3(originCoordinate.x, 0f, originCoordinate.y));
            var gridItem = go.GetComponent<GridItem>() ?? go.AddComponent<GridItem>();
            gridItem.OwnerGrid = grid;
            gridItem.OriginCoordinate = originCoordinate;
            gridItem.Rotation = rotation;
            return gridItem;
        }
    }
}
