// Stand-in for Il2CppScheduleOne.Trash: trash lying in the world, trash containers and the manager that spawns trash.
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Trash
{
    public class TrashItem : MonoBehaviour
    {
        public string ID;
        public Guid GUID = Guid.NewGuid();
        public bool CanGoInContainer = true;
        public int SellValue = 1;
        public int Size = 1;
        void OnDestroy() => NetworkSingleton<TrashManager>.Instance?.trashItems.Remove(this);
    }

    public class TrashContainer : MonoBehaviour
    {
        public int TrashCapacity = 10;
        public List<string> Contents = new List<string>();
        public int TrashLevel => Contents.Count;
        public void AddTrash(TrashItem item)
        {
            Contents.Add(item.ID);
            Destroy(item.gameObject);
        }
    }

    public class TrashManager : NetworkSingleton<TrashManager>
    {
        public Il2CppSystem.Collections.Generic.List<TrashItem> trashItems = new Il2CppSystem.Collections.Generic.List<TrashItem>();
        public List<TrashItem> TrashPrefabs = new List<TrashItem>();

        public TrashItem GetTrashPrefab(string id) => TrashPrefabs.Find(p => p != null && p.ID == id);

        public TrashItem CreateTrashItem(string id, Vector3 posiiton, Quaternion rotation, Vector3 initialVelocity = default, string guid = "", bool startKinematic = false)
        {
            var prefab = GetTrashPrefab(id);
            var go = new GameObject(id);
            go.transform.position = posiiton;
            go.transform.rotation = rotation;
            var item = go.AddComponent<TrashItem>();
            go.AddComponent<Il2CppScheduleOne.Interaction.InteractableObject>();
            item.ID = id;
            if (prefab != null) { item.SellValue = prefab.SellValue; item.Size = prefab.Size; item.CanGoInContainer = prefab.CanGoInContainer; }
            if (Guid.TryParse(guid, out var g)) item.GUID = g;
            trashItems.Add(item);
            return item;
        }
    }
}
