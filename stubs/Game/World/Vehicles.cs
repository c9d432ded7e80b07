// Stand-in for Il2CppScheduleOne.Vehicles: the player's vehicles, entering/leaving them, and dealership listings.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles
{
    public class LandVehicle : MonoBehaviour
    {
        public string VehicleName;
        public string VehicleCode;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterVehicle()
        {
            if (Player.Local != null) Player.Local.CurrentVehicle = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExitVehicle()
        {
            if (Player.Local != null && Player.Local.CurrentVehicle == this) Player.Local.CurrentVehicle = null;
        }
    }

    public class VehicleListing : Il2CppSystem.Object
    {
        public string vehicleName;
        public string vehicleCode;
        public float price;
    }

    public class Dealership : MonoBehaviour
    {
        public void SpawnVehicle(string vehicleCode) => NetworkSingleton<VehicleManager>.Instance.SpawnVehicle(vehicleCode, vehicleCode);
    }

    public class VehicleManager : NetworkSingleton<VehicleManager>
    {
        public Il2CppSystem.Collections.Generic.List<LandVehicle> PlayerOwnedVehicles = new Il2CppSystem.Collections.Generic.List<LandVehicle>();

        public LandVehicle SpawnVehicle(string vehicleCode, string name)
        {
            var go = new GameObject(name);
            var vehicle = go.AddComponent<LandVehicle>();
            vehicle.VehicleCode = vehicleCode;
            vehicle.VehicleName = name;
            PlayerOwnedVehicles.Add(vehicle);
            return vehicle;
        }
    }
}
