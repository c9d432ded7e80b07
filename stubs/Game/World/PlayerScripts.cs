// Stand-in for Il2CppScheduleOne.PlayerScripts: the local player, its inventory, movement and camera.
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local;
        public static List<Player> PlayerList = new List<Player>();
        public string PlayerName;
        public Il2CppScheduleOne.Vehicles.LandVehicle CurrentVehicle;
        public bool IsInVehicle => CurrentVehicle != null;
        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar;
        public bool avatarVisibleToLocalPlayer;
        public void SetVisibleToLocalPlayer(bool vis) => avatarVisibleToLocalPlayer = vis;
    }

    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public Il2CppSystem.Collections.Generic.List<HotbarSlot> hotbarSlots = new Il2CppSystem.Collections.Generic.List<HotbarSlot>();
        public bool EquippingEnabled = true;
        public HotbarSlot equippedSlot;
        public bool isAnythingEquipped => equippedSlot != null;
        // The number keys equip the hotbar slot of that number (a copy of its item's Equippable in
        // hand); the equipped one's key puts it away, as does using its last item up.
        void Update()
        {
            if (equippedSlot != null && equippedSlot.ItemInstance == null) Equip(null);
            for (int i = 0; i < hotbarSlots.Count && i < 9; i++)
                if (Input.GetKeyDown(KeyCode.Alpha1 + i)) Equip(equippedSlot == hotbarSlots[i] ? null : hotbarSlots[i]);
        }
        Il2CppScheduleOne.Equipping.Equippable equipped;
        void Equip(HotbarSlot slot)
        {
            if (equipped != null) { equipped.Unequip(); Destroy(equipped.gameObject); equipped = null; }
            equippedSlot = slot;
            var prefab = slot?.ItemInstance?.Definition?.Equippable;
            if (prefab == null) return;
            equipped = Instantiate(prefab, transform);
            equipped.gameObject.SetActive(true);
            equipped.Equip(slot.ItemInstance);
        }
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot> GetAllInventorySlots()
        {
            var all = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot>();
            foreach (var slot in hotbarSlots) all.Add(slot);
            return all;
        }
        public void SetEquippingEnabled(bool enabled) => EquippingEnabled = enabled;
        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1)
        {
            int room = 0;
            foreach (var slot in hotbarSlots)
            {
                if (slot.IsLocked) continue;
                if (slot.ItemInstance == null) room += item.StackLimit;
                else if (slot.ItemInstance.ID == item.ID) room += System.Math.Max(0, slot.ItemInstance.StackLimit - slot.Quantity);
            }
            return room >= quantity;
        }
        public void AddItemToInventory(ItemInstance item)
        {
            int left = item.Quantity;
            foreach (var slot in hotbarSlots)
            {
                if (left <= 0) return;
                if (slot.IsLocked || slot.ItemInstance == null || slot.ItemInstance.ID != item.ID) continue;
                if (item is QualityItemInstance q && (slot.ItemInstance as QualityItemInstance)?.Quality != q.Quality) continue;
                int add = System.Math.Min(left, slot.ItemInstance.StackLimit - slot.Quantity);
                if (add > 0) { slot.ChangeQuantity(add); left -= add; }
            }
            foreach (var slot in hotbarSlots)
            {
                if (left <= 0) return;
                if (slot.IsLocked || slot.ItemInstance != null) continue;
                int add = System.Math.Min(left, item.StackLimit);
                slot.SetStoredItem(item.GetCopy(add));
                left -= add;
            }
        }
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public const float WalkSpeed = 5f;
        public bool CanMove = true;
        public float MoveSpeedMultiplier = 1f;
        // The player walks where they face, from the game's movement keys W/A/S/D (the arrow keys
        // are not bound to walking).
        void Update()
        {
            if (!CanMove) return;
            var move = transform.right * Axis(KeyCode.D, KeyCode.A) + transform.forward * Axis(KeyCode.W, KeyCode.S);
            if (move.sqrMagnitude > 1f) move = move.normalized;
            transform.position += move * WalkSpeed * MoveSpeedMultiplier * Time.deltaTime;
        }
        static float Axis(KeyCode plus, KeyCode minus) => (Input.GetKey(plus) ? 1f : 0f) - (Input.GetKey(minus) ? 1f : 0f);
    }

    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public bool CanLook = true;
        public Camera Camera;
        void Start()
        {
            if (Camera == null) Camera = gameObject.GetComponentInChildren<Camera>() ?? gameObject.AddComponent<Camera>();
            LockMouse();
        }
        // Mouse look: the mouse turns the player (a degree a unit) and tilts the camera.
        void Update()
        {
            float x = Input.GetAxis("Mouse X"), y = Input.GetAxis("Mouse Y");
            if (!CanLook || (x == 0f && y == 0f)) return;
            transform.Rotate(0f, x, 0f);
            float pitch = Mathf.DeltaAngle(0f, Camera.transform.localRotation.eulerAngles.x) - y;
            Camera.transform.localRotation = Quaternion.Euler(Mathf.Clamp(pitch, -89f, 89f), 0f, 0f);
        }
        public void OverrideTransform(Vector3 worldPos, Quaternion rot, float lerpTime, bool keepParented = false)
        {
            // This stub ignores lerpTime and keepParented and puts the camera at the given pose at
            // once, while the game's camera moves there over lerpTime.
            if (Camera == null) return;
            Camera.transform.position = worldPos;
            Camera.transform.rotation = rot;
        }
        public List<string> activeUIElements = new List<string>();
        public void SetCanLook(bool c) => CanLook = c;
        public void AddActiveUIElement(string name) { if (!activeUIElements.Contains(name)) activeUIElements.Add(name); }
        public void RemoveActiveUIElement(string name) => activeUIElements.Remove(name);
        public void FreeMouse() { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        public void LockMouse() { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
    }
}
