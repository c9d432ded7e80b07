// Stand-in for Il2CppScheduleOne.Persistence: the save is one JSON file (SaveFile below); LoadManager.LoadSave builds the world from it (with its sky, the local player's camera and phone apps that the mods look up by path) and SaveManager.Save writes the world back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Il2CppScheduleOne.Persistence
{
    public class SaveFile
    {
        public string PlayerName { get; set; } = "Player";
        public float Cash { get; set; }
        public float OnlineBalance { get; set; }
        public int TimeOfDay { get; set; } = 700;
        public int ElapsedDays { get; set; }
        public List<ItemRecord> Items { get; set; } = new List<ItemRecord>();
        public List<SlotRecord> Hotbar { get; set; } = new List<SlotRecord>();
        public List<DealerRecord> Dealers { get; set; } = new List<DealerRecord>();
        public List<CustomerRecord> Customers { get; set; } = new List<CustomerRecord>();
        public List<ContractRecord> Contracts { get; set; } = new List<ContractRecord>();
        public List<PropertyRecord> Properties { get; set; } = new List<PropertyRecord>();
        public List<EmployeeRecord> EmployeeTypes { get; set; } = new List<EmployeeRecord>();
        public List<EmployeeRecord> Employees { get; set; } = new List<EmployeeRecord>();
        public List<VehicleRecord> Vehicles { get; set; } = new List<VehicleRecord>();
        public List<TrashRecord> TrashTypes { get; set; } = new List<TrashRecord>();
        public List<TrashRecord> Trash { get; set; } = new List<TrashRecord>();
        public List<ShopRecord> Shops { get; set; } = new List<ShopRecord>();
    }

    public class ItemRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; } = "storable";
        public string Category { get; set; }
        public int StackLimit { get; set; } = 20;
        public float Price { get; set; }
        public string DrugType { get; set; }
    }

    public class SlotRecord
    {
        public string Id { get; set; }
        public int Quantity { get; set; }
        public string Quality { get; set; }
        public string Packaging { get; set; }
        public Dictionary<string, int> Trash { get; set; }
    }

    public class DealerRecord
    {
        public string Name { get; set; }
        public bool Recruited { get; set; }
        public float Cash { get; set; }
        public float SigningFee { get; set; }
        public int SlotCount { get; set; } = 8;
        public List<SlotRecord> Slots { get; set; } = new List<SlotRecord>();
        public List<string> Customers { get; set; } = new List<string>();
    }

    public class CustomerRecord
    {
        public string Name { get; set; }
    }

    public class ContractRecord
    {
        public string Customer { get; set; }
        public float Payment { get; set; }
        public List<SlotRecord> Products { get; set; } = new List<SlotRecord>();
        public int WindowStart { get; set; }
        public int WindowEnd { get; set; }
        public float[] Position { get; set; }
    }

    public class PropertyRecord
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public bool Owned { get; set; } = true;
        public bool Business { get; set; }
        public float LaunderCapacity { get; set; }
        public List<LaunderRecord> Laundering { get; set; } = new List<LaunderRecord>();
    }

    public class LaunderRecord
    {
        public float Amount { get; set; }
        public int MinutesSinceStarted { get; set; }
        public int CompletionTime { get; set; } = 1440;
    }

    public class EmployeeRecord
    {
        public string Type { get; set; } = "Botanist";
        public string GUID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Property { get; set; }
        public float DailyWage { get; set; }
        public float SigningFee { get; set; }
        public bool Paid { get; set; }
        public bool Fired { get; set; }
        public bool Home { get; set; }
        public float MoveSpeed { get; set; } = 1f;
        public float[] Position { get; set; }
    }

    public class VehicleRecord
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public float[] Position { get; set; }
    }

    public class TrashRecord
    {
        public string Id { get; set; }
        public int SellValue { get; set; } = 1;
        public float[] Position { get; set; }
    }

    public class ShopRecord
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public List<ListingRecord> Listings { get; set; } = new List<ListingRecord>();
    }

    public class ListingRecord
    {
        public string Id { get; set; }
        public float? Price { get; set; }
    }

    public class LoadManager : Singleton<LoadManager>
    {
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        public bool IsGameLoaded;
        // Leaving a scene ends the loaded game until the next save is loaded, as the game's exit to the menu does.
        static LoadManager() => UnityEngine.SceneManagement.SceneManager.sceneUnloaded += _ => { if (Instance != null) Instance.IsGameLoaded = false; };
        public string LoadedGameFolderPath = string.Empty;
        public string LoadedSavePath = string.Empty;
        public SaveFile LoadedSave;

        public static LoadManager LoadSave(string path)
        {
            var save = JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(path), Json) ?? new SaveFile();
            var managers = new GameObject("@Persistence");
            DontDestroyOnLoad(managers);
            var load = managers.AddComponent<LoadManager>();
            managers.AddComponent<SaveManager>();
            load.LoadedSavePath = Path.GetFullPath(path);
            load.LoadedGameFolderPath = Path.GetDirectoryName(load.LoadedSavePath);
            load.LoadedSave = save;
            bool newGuids = save.Employees.Exists(e => !Guid.TryParse(e.GUID, out _));
            load.BuildWorld(save);
            // An employee gets its GUID at the first load, and the save keeps it from then on.
            if (newGuids) File.WriteAllText(load.LoadedSavePath, JsonSerializer.Serialize(save, Json));
            load.IsGameLoaded = true;
            return load;
        }

        static Vector3 ToVector(float[] p) => p != null && p.Length >= 3 ? new Vector3(p[0], p[1], p[2]) : Vector3.zero;

        void BuildWorld(SaveFile save)
        {
            var world = new GameObject("@World");
            var registry = world.AddComponent<Registry>();
            world.AddComponent<GameManager>().Temp = new GameObject("_Temp").transform;
            var money = world.AddComponent<MoneyManager>();
            money.cashBalance = save.Cash;
            money.onlineBalance = save.OnlineBalance;
            new GameObject("HUD").AddComponent<Il2CppScheduleOne.UI.HUD>();
            var time = world.AddComponent<TimeManager>();
            time.CurrentTime = save.TimeOfDay;
            time.ElapsedDays = save.ElapsedDays;
            var employees = world.AddComponent<EmployeeManager>();
            var vehicles = world.AddComponent<VehicleManager>();
            var trash = world.AddComponent<TrashManager>();
            var messaging = world.AddComponent<MessagingManager>();
            world.AddComponent<Il2CppScheduleOne.Interaction.InteractionManager>();
            world.AddComponent<Il2CppScheduleOne.Building.BuildManager>();
            var sky = world.AddComponent<Il2CppFunly.SkyStudio.TimeOfDayController>();
            sky.weatherController = world.AddComponent<Il2CppFunly.SkyStudio.WeatherController>();
            sky.weatherController.rainDownfallController = world.AddComponent<Il2CppFunly.SkyStudio.RainDownfallController>();
            sky.weatherController.lightningController = world.AddComponent<Il2CppFunly.SkyStudio.LightningController>();

            foreach (var rec in save.Items) registry.AddToRegistry(CreateDefinition(rec));
            GamePrefabs.AddTo(registry);
            GraffitiWorld.Build(registry);
            Ground.Build();

            var playerGo = new GameObject("Player_Local");
            var player = playerGo.AddComponent<Player>();
            player.PlayerName = save.PlayerName;
            Player.Local = player;
            Player.PlayerList.Add(player);
            var inventory = playerGo.AddComponent<PlayerInventory>();
            playerGo.AddComponent<PlayerMovement>();
            var playerCamera = playerGo.AddComponent<PlayerCamera>();
            BuildCameraAndPhone(playerGo.transform, playerCamera);
            // The player's avatar: a body mesh and the head bone that the passport photo frames.
            var avatar = Child(playerGo.transform, "Avatar", false).gameObject.AddComponent<Il2CppScheduleOne.AvatarFramework.Avatar>();
            avatar.HeadBone = Child(avatar.transform, "Armature/Head", false);
            avatar.HeadBone.position = new Vector3(0f, 1.7f, 0f);
            Child(avatar.transform, "Body", false).gameObject.AddComponent<SkinnedMeshRenderer>();
            player.Avatar = avatar;
            for (int i = 0; i < Math.Max(8, save.Hotbar.Count); i++)
            {
                var slot = new HotbarSlot { SlotIndex = i };
                if (i < save.Hotbar.Count) slot.ItemInstance = CreateInstance(save.Hotbar[i]);
                inventory.hotbarSlots.Add(slot);
            }

            var customers = new Dictionary<string, Customer>();
            foreach (var rec in save.Customers) customers[rec.Name] = CreateCustomer(rec.Name);

            foreach (var rec in save.Dealers)
            {
                var go = new GameObject();
                var dealer = go.AddComponent<Dealer>();
                SetNames(dealer, rec.Name);
                go.name = dealer.FirstName; // the game names NPC objects by first name
                dealer.IsRecruited = rec.Recruited;
                dealer.Cash = rec.Cash;
                dealer.SigningFee = rec.SigningFee;
                for (int i = 0; i < rec.SlotCount; i++) new Il2CppScheduleOne.ItemFramework.ItemSlot().SetSlotOwner(dealer.Inventory);
                var items = rec.Slots.ConvertAll(CreateInstance).ToArray();
                new DeserializedItemSet(items).LoadTo(dealer.Inventory.ItemSlots);
                foreach (var name in rec.Customers)
                {
                    if (!customers.TryGetValue(name, out var customer)) customers[name] = customer = CreateCustomer(name);
                    customer.AssignedDealer = dealer;
                    dealer.AssignedCustomers.Add(customer);
                }
                messaging.GetConversation(dealer);
            }

            foreach (var rec in save.Contracts)
            {
                var go = new GameObject("Contract_" + rec.Customer);
                var contract = go.AddComponent<Contract>();
                contract.title = "Deal for " + rec.Customer;
                contract.Payment = rec.Payment;
                contract.DeliveryWindow = new QuestWindowConfig { WindowStartTime = rec.WindowStart, WindowEndTime = rec.WindowEnd };
                foreach (var p in rec.Products)
                    contract.ProductList.entries.Add(new ProductList.Entry { ProductID = p.Id, Quantity = p.Quantity, Quality = ParseQuality(p.Quality) });
                if (rec.Customer != null && !customers.TryGetValue(rec.Customer, out contract.Customer)) customers[rec.Customer] = contract.Customer = CreateCustomer(rec.Customer);
                if (contract.Customer != null) contract.Customer.CurrentContract = contract;
                if (rec.Position == null) continue;
                // The game marks a contract's delivery location with a POI object under the quest.
                var poi = new GameObject("ContractPoI(Clone)").AddComponent<Il2CppScheduleOne.Map.POI>();
                poi.MainText = contract.title;
                poi.transform.SetParent(go.transform, false);
                poi.transform.position = ToVector(rec.Position);
            }

            var properties = new Dictionary<string, Il2CppScheduleOne.Property.Property>(StringComparer.OrdinalIgnoreCase);
            foreach (var rec in save.Properties)
            {
                var go = new GameObject(rec.Name);
                go.SetActive(false);
                Il2CppScheduleOne.Property.Property property;
                if (rec.Business)
                {
                    var business = go.AddComponent<Il2CppScheduleOne.Property.Business>();
                    business.LaunderCapacity = rec.LaunderCapacity;
                    foreach (var op in rec.Laundering)
                        business.LaunderingOperations.Add(new Il2CppScheduleOne.Property.LaunderingOperation { business = business, amount = op.Amount, minutesSinceStarted = op.MinutesSinceStarted, completionTime_Minutes = op.CompletionTime });
                    property = business;
                }
                else property = go.AddComponent<Il2CppScheduleOne.Property.Property>();
                property.PropertyName = rec.Name;
                property.PropertyCode = rec.Code;
                property.IsOwned = rec.Owned;
                go.SetActive(true);
                properties[rec.Code ?? rec.Name] = property;
            }

            foreach (var rec in save.EmployeeTypes)
            {
                var go = new GameObject(rec.Type + "_Prefab");
                go.SetActive(false);
                var prefab = AddEmployee(go, rec.Type);
                prefab.DailyWage = rec.DailyWage;
                prefab.SigningFee = rec.SigningFee;
                employees.EmployeePrefabs.Add(prefab);
            }

            foreach (var rec in save.Employees)
            {
                var go = new GameObject(rec.FirstName + " " + rec.LastName);
                go.transform.position = ToVector(rec.Position);
                var employee = AddEmployee(go, rec.Type);
                if (!Guid.TryParse(rec.GUID, out var guid)) rec.GUID = (guid = Guid.NewGuid()).ToString();
                employee.GUID = guid;
                employee.FirstName = rec.FirstName;
                employee.LastName = rec.LastName;
                employee.DailyWage = rec.DailyWage;
                employee.SigningFee = rec.SigningFee;
                employee.PaidForToday = rec.Paid;
                employee.Fired = rec.Fired;
                employee.Movement.MoveSpeedMultiplier = rec.MoveSpeed;
                if (rec.Home)
                {
                    var bed = new GameObject("Bed");
                    bed.transform.SetParent(go.transform, false);
                    employee.Home = bed.AddComponent<EmployeeHome>();
                }
                if (rec.Property != null && properties.TryGetValue(rec.Property, out var property))
                {
                    employee.AssignedProperty = property;
                    property.Employees.Add(employee);
                }
                employees.AllEmployees.Add(employee);
            }

            foreach (var rec in save.Vehicles)
                vehicles.SpawnVehicle(rec.Code, rec.Name ?? rec.Code).transform.position = ToVector(rec.Position);

            foreach (var rec in save.TrashTypes)
            {
                var go = new GameObject(rec.Id + "_Prefab");
                go.SetActive(false);
                var prefab = go.AddComponent<TrashItem>();
                prefab.ID = rec.Id;
                prefab.SellValue = rec.SellValue;
                trash.TrashPrefabs.Add(prefab);
            }
            foreach (var rec in save.Trash)
                trash.CreateTrashItem(rec.Id, ToVector(rec.Position), Quaternion.identity);

            foreach (var rec in save.Shops)
            {
                var go = new GameObject(rec.Name);
                var shop = go.AddComponent<ShopInterface>();
                shop.ShopName = rec.Name;
                shop.ShopCode = rec.Code;
                foreach (var l in rec.Listings)
                {
                    var item = Registry.GetItem(l.Id) as StorableItemDefinition;
                    shop.Listings.Add(new ShopListing { name = item?.Name ?? l.Id, Item = item, Price = l.Price ?? item?.BasePurchasePrice ?? 0f });
                }
                go.AddComponent<Cart>().Shop = shop;
            }

            // As on the map: Ming, who sells a room for $100, and a slot machine.
            new GameObject("Ming").AddComponent<Il2CppScheduleOne.Dialogue.DialogueController_Ming>().Price = 100f;
            new GameObject("SlotMachine").AddComponent<Il2CppScheduleOne.Casino.SlotMachine>();
        }

        // Player_Local/CameraContainer/Camera (the main camera) and, under it, the phone's
        // OverlayCamera/GameplayMenu/Phone/phone/AppsCanvas with the dealer management app (its
        // customer rows and Assign button) and the map app's scroll content.
        static void BuildCameraAndPhone(Transform player, PlayerCamera playerCamera)
        {
            var camera = Child(player, "CameraContainer/Camera", false).gameObject.AddComponent<Camera>();
            camera.transform.parent.localPosition = new Vector3(0f, 1.7f, 0f); // eye height
            camera.gameObject.tag = "MainCamera";
            playerCamera.Camera = camera;
            var apps = Child(camera.transform, "OverlayCamera/GameplayMenu/Phone/phone/AppsCanvas", true);
            var dealerApp = Child(apps, "DealerManagement", true).gameObject.AddComponent<DealerManagementApp>();
            var background = (RectTransform)Child(dealerApp.transform, "Container/Background", true);
            background.sizeDelta = new Vector2(600f, 500f);
            Child(background, "Title", true);
            var customers = Child(background, "Content/Customers", true);
            var entries = new RectTransform[8];
            for (int i = 0; i < entries.Length; i++)
            {
                entries[i] = (RectTransform)Child(customers, i == 0 ? "CustomerEntry" : $"CustomerEntry ({i})", true);
                entries[i].gameObject.SetActive(false);
            }
            Child(customers, "Assign", true);
            dealerApp.CustomerEntries = entries;
            Child(apps, "MapApp/Container/Scroll View/Viewport/Content", true);
        }

        static Transform Child(Transform parent, string path, bool ui)
        {
            foreach (var part in path.Split('/'))
            {
                var next = parent.Find(part);
                if (next == null)
                {
                    next = (ui ? new GameObject(part, typeof(RectTransform)) : new GameObject(part)).transform;
                    next.SetParent(parent, false);
                }
                parent = next;
            }
            return parent;
        }

        static Employee AddEmployee(GameObject go, string type)
        {
            switch (type)
            {
                case "Handler":
                case "Packager": { var e = go.AddComponent<Packager>(); e.EmployeeType = EEmployeeType.Handler; return e; }
                case "Chemist": { var e = go.AddComponent<Chemist>(); e.EmployeeType = EEmployeeType.Chemist; return e; }
                case "Cleaner": { var e = go.AddComponent<Cleaner>(); e.EmployeeType = EEmployeeType.Cleaner; return e; }
                default: { var e = go.AddComponent<Botanist>(); e.EmployeeType = EEmployeeType.Botanist; return e; }
            }
        }

        static void SetNames(NPC npc, string name)
        {
            int space = (name ?? "").IndexOf(' ');
            npc.FirstName = space < 0 ? name : name.Substring(0, space);
            npc.LastName = space < 0 ? string.Empty : name.Substring(space + 1);
            npc.ID = (name ?? "").ToLowerInvariant().Replace(' ', '_');
        }

        static Customer CreateCustomer(string name)
        {
            var go = new GameObject(name);
            SetNames(go.AddComponent<NPC>(), name);
            return go.AddComponent<Customer>();
        }

        static EQuality ParseQuality(string quality) => Enum.TryParse<EQuality>(quality, true, out var q) ? q : EQuality.Standard;

        static ItemDefinition CreateDefinition(ItemRecord rec)
        {
            ItemDefinition def;
            switch ((rec.Kind ?? "storable").ToLowerInvariant())
            {
                case "product":
                    var product = ScriptableObject.CreateInstance<ProductDefinition>();
                    if (Enum.TryParse<EDrugType>(rec.DrugType, true, out var drug)) product.DrugTypes.Add(new DrugTypeContainer { DrugType = drug });
                    def = product;
                    break;
                case "packaging": def = ScriptableObject.CreateInstance<PackagingDefinition>(); break;
                case "quality": def = ScriptableObject.CreateInstance<QualityItemDefinition>(); break;
                case "buildable": def = ScriptableObject.CreateInstance<BuildableItemDefinition>(); break;
                case "trashgrabber": def = ScriptableObject.CreateInstance<TrashGrabberDefinition>(); GamePrefabs.SetUpTrashGrabber(def); break;
                default: def = ScriptableObject.CreateInstance<StorableItemDefinition>(); break;
            }
            def.ID = rec.Id;
            def.name = rec.Id;
            def.Name = rec.Name ?? rec.Id;
            def.StackLimit = rec.StackLimit;
            if (Enum.TryParse<EItemCategory>(rec.Category, true, out var category)) def.Category = category;
            if (def is StorableItemDefinition storable) storable.BasePurchasePrice = rec.Price;
            return def;
        }

        internal static ItemInstance CreateInstance(SlotRecord rec)
        {
            if (rec == null || string.IsNullOrEmpty(rec.Id)) return null;
            var def = Registry.GetItem(rec.Id);
            if (def == null)
            {
                def = CreateDefinition(new ItemRecord { Id = rec.Id });
                Singleton<Registry>.Instance.AddToRegistry(def);
            }
            var instance = def.GetDefaultInstance(rec.Quantity);
            if (instance is QualityItemInstance quality && rec.Quality != null) quality.Quality = ParseQuality(rec.Quality);
            if (instance is ProductItemInstance product && rec.Packaging != null) product.AppliedPackaging = Registry.GetItem(rec.Packaging) as PackagingDefinition;
            if (instance is Il2CppScheduleOne.ObjectScripts.WateringCan.TrashGrabberInstance grabber && rec.Trash != null)
                foreach (var trash in rec.Trash) grabber.AddTrash(trash.Key, trash.Value);
            return instance;
        }

        internal static SlotRecord ToRecord(ItemInstance item)
        {
            if (item == null) return null;
            return new SlotRecord
            {
                Id = item.ID,
                Quantity = item.Quantity,
                Quality = (item as QualityItemInstance)?.Quality.ToString(),
                Packaging = (item as ProductItemInstance)?.AppliedPackaging?.ID,
            };
        }
    }

    public class TrashGrabberDefinition : StorableItemDefinition
    {
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new Il2CppScheduleOne.ObjectScripts.WateringCan.TrashGrabberInstance(this, quantity);
    }

    public static class ItemDeserializer
    {
        public static ItemInstance LoadItem(string itemString)
        {
            var data = JsonSerializer.Deserialize<ItemData>(itemString);
            return LoadManager.CreateInstance(new SlotRecord { Id = data.ID, Quantity = data.Quantity, Quality = data.Quality, Packaging = string.IsNullOrEmpty(data.PackagingID) ? null : data.PackagingID });
        }
    }

    public class SaveManager : Singleton<SaveManager>
    {
        public bool IsSaving;

        public void Save() => Save(Singleton<LoadManager>.Instance?.LoadedGameFolderPath);

        public void Save(string saveFolderPath)
        {
            var load = Singleton<LoadManager>.Instance;
            if (load == null || load.LoadedSave == null) return;
            IsSaving = true;
            try
            {
                var save = load.LoadedSave;
                var money = NetworkSingleton<MoneyManager>.Instance;
                if (money != null) { save.Cash = money.cashBalance; save.OnlineBalance = money.onlineBalance; }
                var time = NetworkSingleton<TimeManager>.Instance;
                if (time != null) { save.TimeOfDay = time.CurrentTime; save.ElapsedDays = time.ElapsedDays; }
                var inventory = PlayerSingleton<PlayerInventory>.Instance;
                if (inventory != null)
                {
                    save.Hotbar.Clear();
                    foreach (var slot in inventory.hotbarSlots) save.Hotbar.Add(LoadManager.ToRecord(slot.ItemInstance));
                }
                foreach (var rec in save.Dealers)
                {
                    var dealer = Dealer.AllPlayerDealers.Find(d => d != null && d.fullName == rec.Name);
                    if (dealer == null) continue;
                    rec.Recruited = dealer.IsRecruited;
                    rec.Cash = dealer.Cash;
                    rec.Slots.Clear();
                    foreach (var slot in dealer.Inventory.ItemSlots) rec.Slots.Add(LoadManager.ToRecord(slot.ItemInstance));
                }
                var employees = NetworkSingleton<EmployeeManager>.Instance;
                if (employees != null)
                {
                    save.Employees.Clear();
                    foreach (var e in employees.AllEmployees)
                        save.Employees.Add(new EmployeeRecord
                        {
                            Type = e.EmployeeType.ToString(), GUID = e.GUID.ToString(), FirstName = e.FirstName, LastName = e.LastName,
                            Property = e.AssignedProperty?.PropertyCode, DailyWage = e.DailyWage, SigningFee = e.SigningFee,
                            Paid = e.PaidForToday, Fired = e.Fired, Home = e.Home != null, MoveSpeed = e.Movement.MoveSpeedMultiplier,
                            Position = new[] { e.transform.position.x, e.transform.position.y, e.transform.position.z },
                        });
                }
                foreach (var rec in save.Properties)
                {
                    var business = Il2CppScheduleOne.Property.Property.OwnedProperties.Find(p => p.PropertyCode == rec.Code) as Il2CppScheduleOne.Property.Business;
                    if (business == null) continue;
                    rec.LaunderCapacity = business.LaunderCapacity;
                    rec.Laundering.Clear();
                    foreach (var op in business.LaunderingOperations)
                        rec.Laundering.Add(new LaunderRecord { Amount = op.amount, MinutesSinceStarted = op.minutesSinceStarted, CompletionTime = op.completionTime_Minutes });
                }
                var path = string.IsNullOrEmpty(saveFolderPath) ? load.LoadedSavePath : Path.Combine(saveFolderPath, Path.GetFileName(load.LoadedSavePath));
                File.WriteAllText(path, JsonSerializer.Serialize(save, LoadManager.Json));
            }
            finally { IsSaving = false; }
        }
    }
}
