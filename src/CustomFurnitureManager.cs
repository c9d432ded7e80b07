using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppFishNet;
using Il2CppFishNet.Managing;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Trash;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DradeNor;

/// <summary>
/// Custom furniture manager that loads .glb furniture models from the mod folder,
/// clones an existing buildable shelf, replaces its visual with the user's .glb model,
/// and registers it as a buildable item in the game registry for in-game placement.
///
/// No compilation needed — just drop .glb files into their item subfolder inside the Furniture folder
/// alongside a preview .png with the same name and restart the game.
///
/// All furniture items are full game shelves with configurable storage slots
/// and configurable scale (tweak per-model in the catalog below).
/// </summary>
public static class CustomFurnitureManager
{
    /// <summary>
    /// A shelf definition describing one horizontal item-placement surface.
    /// localY is the height of the shelf plane above the object's origin.
    /// localZ is the depth offset of the shelf plane.
    /// xMin/xMax define the longitudinal extent (product x-range in local space).
    /// </summary>
    public struct ShelfDef
    {
        public float localY;
        public float localZ;
        public float xMin;
        public float xMax;

        public ShelfDef(float y, float z, float xmin, float xmax)
        {
            localY = y;
            localZ = z;
            xMin = xmin;
            xMax = xmax;
        }

        /// <summary>Width of this shelf surface in world units.</summary>
        public float Width => xMax - xMin;
    }

    public struct FurnitureEntry
    {
        public string GlbFileName;
        public string DisplayName;
        public string Description;
        public string ItemId;
        public float Price;
        public float Scale;
        /// <summary>StorageEntity SlotCount — controls how many item stacks the locker holds.</summary>
        public int StorageSlots;
        /// <summary>
        /// Shelf placement plane definitions. Each entry defines a horizontal
        /// surface where stock items can be placed.
        /// </summary>
        public ShelfDef[] Shelves;

        public FurnitureEntry(string glbFileName, string displayName, string description, string itemId, float price, float scale, int storageSlots = 5, ShelfDef[] shelves = null)
        {
            GlbFileName = glbFileName;
            DisplayName = displayName;
            Description = description;
            ItemId = itemId;
            Price = price;
            Scale = scale;
            // Slot count is kept within 1..20 no matter what the catalog passes: 0 becomes 1 and
            // 50 becomes 20. StorageSlots is never below 1 after construction.
            StorageSlots = Math.Clamp(storageSlots, 1, 20);
            Shelves = shelves;
        }
    }

    /// <summary>
    /// Furniture catalog. Each entry maps a .glb file to a buildable item.
    /// </summary>
    public static readonly FurnitureEntry[] Catalog = new FurnitureEntry[]
    {
        new("Simple BookShelf.glb", "Simple Bookshelf", "A sturdy wooden bookshelf with open compartments for organizing your stash", "dab_simple_bookshelf", 1000f, 1.0f, 5,
            shelves: new ShelfDef[]
            {
                new(0.035f, 0f, -0.713f, 0.713f),  // bottom compartment
                new(0.527f, 0f, -0.713f, 0.160f),   // middle-left compartment
                new(0.835f, 0f,  -0.037f, 0.713f),  // middle-right compartment
                new(1.040f, 0f, -0.713f, -0.128f), // upper-left compartment
                new(1.594f, 0f, -0.713f, 0.713f),   // top compartment
            }),
        new("Seaford Octagonal.glb", "Seaford Octagonal", "A stylish octagonal display shelf for showing off your finest product", "dab_seaford_octagonal", 5000f, 2.5f, 8,
            shelves: new ShelfDef[]
            {
                new(0.0f, 0.12f, -0.30f, 0.30f),       // bottom shelf
                new(0.35f, 0.12f, -0.38f, 0.38f),    // middle lower
                new(0.70f, 0.12f, -0.38f, 0.38f),    // middle upper
                new(1.05f, 0.12f, -0.30f, 0.30f),// top shelf
            }),
    };

    private static bool _s1mapiAvailable;
    private static bool _initialized;

    // Cache: registered custom item definitions keyed by item ID
    private static Dictionary<string, BuildableItemDefinition> _registered = new();

    // All GameObjects we created via Instantiate (cloned FloorRack prefabs) — destroyed on Reset
    private static List<GameObject> _clonedPrefabs = new();

    // Cached Equippable prefab harvested from an existing game BuildableItemDefinition
    private static Equippable _cachedEquippable;

    /// <summary>Path to the Furniture subfolder inside the mod data directory.</summary>
    public static string GetFurnitureFolder()
    {
        return Path.Combine(Main.ModDataPath, "Furniture");
    }

    /// <summary>Path to a specific item's subfolder (named after its model file, without extension).</summary>
    public static string GetItemFolder(FurnitureEntry entry)
    {
        string itemName = Path.GetFileNameWithoutExtension(entry.GlbFileName);
        return Path.Combine(GetFurnitureFolder(), itemName);
    }

    public static bool IsS1MAPIAvailable()
    {
        // Only a positive result is cached. A negative result makes every call check the disk
        // again until the DLL appears or Reset clears the flag.
        if (_s1mapiAvailable) return true;
        try
        {
            // Either the Mono or the Il2Cpp build of S1MAPI in UserLibs counts as available. Only
            // the presence of the file is checked, not whether it loads.
            var userLibs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserLibs");
            _s1mapiAvailable =
                File.Exists(Path.Combine(userLibs, "S1MAPI_Mono.dll")) ||
                File.Exists(Path.Combine(userLibs, "S1MAPI_Il2Cpp.dll"));
            if (_s1mapiAvailable) DabLogger.Info(DabLogger.LogModule.FURNITURE, "S1MAPI detected in UserLibs");
        }
        catch { _s1mapiAvailable = false; }
        return _s1mapiAvailable;
    }

    /// <summary>
    /// Called once at startup. Creates Furniture folder, scans for .glb models,
    /// and registers them as buildable items when S1MAPI is available.
    /// </summary>
    public static void Initialize()
    {
        // The flag is set before any work is done, so a failure partway through is not retried
        // until Reset clears it.
        if (_initialized) return;
        _initialized = true;

        try
        {
            var folder = GetFurnitureFolder();
            // The Furniture folder and each per-item folder are created even when S1MAPI is
            // missing, so players have somewhere to drop models.
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            // Ensure each catalog item has its own subfolder
            foreach (var entry in Catalog)
            {
                string itemDir = GetItemFolder(entry);
                if (!Directory.Exists(itemDir))
                {
                    Directory.CreateDirectory(itemDir);
                    DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Created furniture folder: {itemDir}");
                }
            }

            if (!IsS1MAPIAvailable())
            {
                DabLogger.Info(DabLogger.LogModule.FURNITURE, "S1MAPI not available — furniture registration skipped");
                return;
            }

            RegisterAllItems();
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.FURNITURE, $"Furniture initialization failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Re-registers all furniture items after a game reload (running → main menu → load).
    /// Safe to call repeatedly — clears stale registry entries first.
    /// </summary>
    public static void ReRegisterAll()
    {
        if (!IsS1MAPIAvailable()) return;
        // Only the lookup cache is cleared here. Clones from the earlier registration stay in
        // _clonedPrefabs, and each call adds one new clone per catalog entry that has a model.
        _registered.Clear();
        RegisterAllItems();
    }

    /// <summary>
    /// Reset state on game scene change so the folder scanner can run again after re-login.
    /// Destroys all cloned prefabs so they don't persist invisibly in the scene.
    /// </summary>
    public static void Reset()
    {
        // Destroy all cloned shelf GameObjects so they don't linger in the scene
        foreach (var pfb in _clonedPrefabs)
        {
            if (pfb != null)
            {
                // Exceptions from Destroy are swallowed so that one failing clone does not stop
                // the rest of the reset.
                try { Object.Destroy(pfb); }
                catch { }
            }
        }
        _clonedPrefabs.Clear();

        _initialized = false;
        // Availability is cleared as well, so the next Initialize checks UserLibs again.
        _s1mapiAvailable = false;
        _registered.Clear();
        _cachedEquippable = null;
        DabLogger.Info(DabLogger.LogModule.FURNITURE, "Furniture system reset (clones destroyed, ready for re-init)");
    }

    /// <summary>Get the catalog of all known furniture items.</summary>
    public static FurnitureEntry[] GetCatalog() => Catalog;

    /// <summary>Check if a specific furniture item's .glb file exists.</summary>
    public static bool HasModelFile(FurnitureEntry entry)
    {
        return File.Exists(Path.Combine(GetItemFolder(entry), entry.GlbFileName));
    }

    /// <summary>Get the full path to a furniture item's preview image, or null if it doesn't exist.</summary>
    public static string GetPreviewImagePath(FurnitureEntry entry)
    {
        string pngName = Path.GetFileNameWithoutExtension(entry.GlbFileName) + ".png";
        string path = Path.Combine(GetItemFolder(entry), pngName);
        return File.Exists(path) ? path : null;
    }

    /// <summary>Check if a custom item has been successfully registered.</summary>
    public static bool IsRegistered(string itemId)
    {
        return _registered.ContainsKey(itemId);
    }

    /// <summary>Get the registered BuildableItemDefinition for a custom item, or null.</summary>
    public static BuildableItemDefinition GetRegisteredItem(string itemId)
    {
        // TryGetValue leaves def as null when the ID is not registered, and that null is what gets
        // returned.
        _registered.TryGetValue(itemId, out var def);
        return def;
    }

    /// <summary>Get the catalog entry for a given item ID, or null.</summary>
    public static FurnitureEntry? GetCatalogEntry(string itemId)
    {
        // The first catalog entry with a matching ID wins, so IDs are expected to be unique across
        // the catalog.
        foreach (var entry in Catalog)
            if (entry.ItemId == itemId) return entry;
        return null;
    }

    // ==================== INTERNAL ====================

    private static void RegisterAllItems()
    {
        int registered = 0;

        // Each entry has its own try block, so one bad model does not stop the remaining catalog
        // entries from registering.
        foreach (var entry in Catalog)
        {
            try
            {
                string folder = GetItemFolder(entry);
                string glbPath = Path.Combine(folder, entry.GlbFileName);
                if (!File.Exists(glbPath))
                {
                    DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Skipping '{entry.DisplayName}' — .glb file not found: {entry.GlbFileName}");
                    continue;
                }

                var def = RegisterShelf(entry, glbPath);
                // A null result comes back when the template, the model or the file content is
                // missing. The reason is already logged inside RegisterShelf.
                if (def != null)
                {
                    _registered[entry.ItemId] = def;
                    registered++;
                    DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Registered furniture: '{entry.DisplayName}' (ID: {entry.ItemId})");
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.FURNITURE, $"Failed to register '{entry.DisplayName}': {ex.Message}");
            }
        }

        DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Furniture registration complete: {registered}/{Catalog.Length} items");
    }

    /// <summary>
    /// Creates a furniture shelf by cloning an existing game item (FloorRack)
    /// that already works, then customizing it for our item.
    ///
    /// The cloned item's BuildableItem already has the BuildHandler and grid config,
    /// so we reuse them instead of creating our own.
    /// </summary>
    private static BuildableItemDefinition RegisterShelf(FurnitureEntry entry, string glbPath)
    {
        var glbBytes = File.ReadAllBytes(glbPath);
        // An empty file is rejected before any clone is made, so nothing has to be cleaned up on
        // this path.
        if (glbBytes == null || glbBytes.Length == 0)
        {
            DabLogger.Minor(DabLogger.LogModule.FURNITURE, $"Empty .glb file: {glbPath}");
            return null;
        }

        DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Loaded .glb: {glbBytes.Length} bytes from {entry.GlbFileName}");

        // Use FloorRack (vanilla) as template
        var sourcePrefab = FindFloorRackPrefab();
        if (sourcePrefab == null)
        {
            DabLogger.Minor(DabLogger.LogModule.FURNITURE, "Could not find FloorRack prefab via S1MAPI");
            return null;
        }

        // CLONE the prefab — template stays pristine
        var clone = Object.Instantiate(sourcePrefab);
        clone.name = $"CustomFurniture_{entry.ItemId}";
        clone.transform.position = Vector3.zero;
        // The clone is marked to survive scene loads, which is why it has to be tracked in
        // _clonedPrefabs and destroyed explicitly in Reset.
        Object.DontDestroyOnLoad(clone);
        _clonedPrefabs.Add(clone);

        // Add StorageEntity + interactable to the CLONE (configurable slot count via SlotCount)
        var storage = clone.AddComponent<StorageEntity>();
        storage.SlotCount = entry.StorageSlots;
        storage.MaxAccessDistance = 6f;
        storage.StorageEntityName = entry.DisplayName;
        storage.AccessSettings = StorageEntity.EAccessSettings.Full;
        storage.DisplayRowCount = 1;

        var interactable = clone.AddComponent<StorageEntityInteractable>();
        interactable.message = "Access Storage";
        DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Added StorageEntity ({entry.StorageSlots} slots) + StorageEntityInteractable to template for '{entry.DisplayName}'");

        // Load the .glb model into a container
        var modelContainer = LoadGlbModel(glbBytes);
        if (modelContainer == null)
        {
            // The clone stays in _clonedPrefabs after being destroyed here. Reset's null check
            // covers that, because a destroyed Unity object compares equal to null.
            Object.Destroy(clone);
            DabLogger.Minor(DabLogger.LogModule.FURNITURE, $"Failed to load .glb model for '{entry.DisplayName}'");
            return null;
        }

        // Replace visual: destroy original children, attach .glb model
        ReplaceVisualMesh(clone, modelContainer, entry.Scale);
        FixShaders(clone);

        // Set buildable layer 0 on all transforms so placement raycast detects collider
        foreach (var t in clone.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = 0;

        // Create BuildableItemDefinition
        var itemDef = ScriptableObject.CreateInstance<BuildableItemDefinition>();
        itemDef.Name = entry.DisplayName;
        itemDef.name = entry.ItemId;
        itemDef.Description = entry.Description;
        itemDef.ID = entry.ItemId;
        // A stack limit of 1 means each shelf takes its own inventory slot.
        itemDef.StackLimit = 1;
        itemDef.BasePurchasePrice = entry.Price;

        // Try to load preview image as the item icon
        string pngPath = GetPreviewImagePath(entry);
        if (pngPath != null)
        {
            try
            {
                var imgBytes = File.ReadAllBytes(pngPath);
                // The 2x2 size is only a placeholder. LoadImage resizes the texture to the PNG's
                // real dimensions, and the sprite rect is read from the texture afterwards.
                var texture = new Texture2D(2, 2);
                if (ImageConversion.LoadImage(texture, imgBytes))
                {
                    itemDef.Icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                    DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Set icon for '{entry.DisplayName}' from preview image");
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.FURNITURE, $"Failed to load icon for '{entry.DisplayName}': {ex.Message}");
            }
        }

        // The cloned prefab already carries the BuildableItem — use it as the built item
        var builtItem = clone.GetComponent<BuildableItem>();
        if (builtItem != null)
        {
            itemDef.BuiltItem = builtItem;

            // Enable grid rotation on the build handler's grid updater
            if (builtItem.BuildHandler != null)
            {
                // BuildHandler may not hold it directly — search its descendants
                var gridUpdate = builtItem.BuildHandler.GetComponentInChildren<BuildUpdate_Grid>();
                if (gridUpdate != null)
                {
                    gridUpdate.AllowRotation = true;
                    DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Enabled rotation for '{entry.DisplayName}'");
                }
                else
                {
                    DabLogger.Minor(DabLogger.LogModule.FURNITURE, $"BuildUpdate_Grid not found on BuildHandler or children for '{entry.DisplayName}'");
                }
            }

            DabLogger.Info(DabLogger.LogModule.FURNITURE, $"BuiltItem set for '{entry.DisplayName}', BuildHandler={(builtItem.BuildHandler != null ? builtItem.BuildHandler.name : "NULL")}");
        }
        else
        {
            DabLogger.Minor(DabLogger.LogModule.FURNITURE, $"No BuildableItem component on clone for '{entry.DisplayName}'");
        }

        // Borrow the Equippable from an existing game BuildableItemDefinition
        var equippable = FindEquippablePrefab();

        if (equippable != null)
        {
            itemDef.Equippable = equippable;
            DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Equippable set for '{entry.DisplayName}' (borrowed from existing game item)");
        }
        else
        {
            DabLogger.Minor(DabLogger.LogModule.FURNITURE, $"Could not find Equippable prefab — item will NOT be placeable from hotbar!");
        }

        // Clone is already in the scene as BuildableItem prefab — keep only one instance.
        // Hide it since we place via the game's build system, not directly.
        clone.SetActive(false);

        // Add to game registry
        try
        {
            // The registry is found here with FindObjectOfType. FindEquippablePrefab reaches it
            // through Singleton<Registry>.Instance instead, so the two lookups can disagree on
            // which instance they return.
            var registry = Object.FindObjectOfType<Registry>();
            if (registry != null)
            {
                registry.AddToRegistry(itemDef);
                DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Added '{entry.DisplayName}' to game registry");
            }
            else
            {
                DabLogger.Minor(DabLogger.LogModule.FURNITURE, "Registry singleton not found — item not registered");
            }
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.FURNITURE, $"Registry.AddToRegistry failed: {ex.Message}");
        }

        // The definition is returned even when the registry is missing or AddToRegistry throws.
        // Callers will then list it in _registered even though the game registry may not hold it.
        return itemDef;
    }

    /// <summary>
    /// Search all existing game BuildableItemDefinitions for one with a non-null Equippable.
    /// Caches the result so subsequent calls are instant.
    /// </summary>
    private static Equippable FindEquippablePrefab()
    {
        // The cache is emptied only by Reset, so every shelf registered between resets borrows the
        // same Equippable.
        if (_cachedEquippable != null)
            return _cachedEquippable;

        try
        {
            var registry = Il2CppScheduleOne.DevUtilities.Singleton<Registry>.Instance;
            if (registry == null)
            {
                DabLogger.Minor(DabLogger.LogModule.FURNITURE, "Registry singleton not available for Equippable lookup");
                return null;
            }

            var allItems = registry.GetAllItems();
            if (allItems == null)
            {
                DabLogger.Minor(DabLogger.LogModule.FURNITURE, "Registry.GetAllItems() returned null");
                return null;
            }

            foreach (var item in allItems)
            {
                // TryCast gives null for registry items that are not BuildableItemDefinitions, and
                // those are skipped. The first definition in registry order that has an Equippable
                // wins.
                var bid = item.TryCast<BuildableItemDefinition>();
                if (bid == null) continue;
                if (bid.Equippable == null) continue;

                // Cache the first one found
                _cachedEquippable = bid.Equippable;
                DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Found Equippable prefab from game item '{bid.Name}' ({bid.Equippable.GetType().Name})");
                return _cachedEquippable;
            }

            DabLogger.Minor(DabLogger.LogModule.FURNITURE, "No game BuildableItemDefinition has a non-null Equippable");
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.FURNITURE, $"Equippable lookup failed: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Find the FloorRack source prefab for cloning, first through S1MAPI's prefab
    /// lookup and then from an existing FloorRack in the scene.
    /// </summary>
    private static GameObject FindFloorRackPrefab()
    {
        // 1) Try S1MAPI's custom prefab system (Prefabs.Custom(name).Find())
        try
        {
            // S1MAPI is reached only by reflection, so this assembly has no compile-time
            // dependency on it. If the type cannot be resolved, the search goes straight to the
            // scene fallback.
            var prefabClass = Type.GetType("S1MAPI.S1.Prefabs, S1MAPI");
            if (prefabClass != null)
            {
                var customMethod = prefabClass.GetMethod("Custom",
                    BindingFlags.Static | BindingFlags.Public);
                if (customMethod != null)
                {
                    // Each spelling is tried in order. An exception for one name is logged and the
                    // loop moves on to the next spelling, so a bad name does not end the search.
                    foreach (var name in new[] { "FloorRack", "Floor Rack", "floorrack", "floor_rack" })
                    {
                        try
                        {
                            var customPrefab = customMethod.Invoke(null, new object[] { name });
                            if (customPrefab != null)
                            {
                                var findMethod = customPrefab.GetType().GetMethod("Find",
                                    BindingFlags.Instance | BindingFlags.Public);
                                if (findMethod != null)
                                {
                                    var prefab = findMethod.Invoke(customPrefab, null) as GameObject;
                                    if (prefab != null)
                                    {
                                        DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Got FloorRack prefab via S1MAPI Prefabs.Custom('{name}').Find()");
                                        return prefab;
                                    }
                                }
                            }
                        }
                        catch (Exception ex2)
                        {
                            // Reflection wraps the callee's exception in a
                            // TargetInvocationException, so the inner message is logged when there
                            // is one.
                            DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Prefabs.Custom('{name}') failed: {ex2.InnerException?.Message ?? ex2.Message}");
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.FURNITURE, $"S1MAPI Prefabs lookup failed: {ex.Message}");
        }

        // 2) Fallback: use an existing FloorRack object in the scene as template
        try
        {
            // This finds only an active FloorRack that is already placed in the loaded scene. A
            // fresh save with none placed gets null.
            var existing = Object.FindObjectOfType<FloorRack>();
            if (existing != null)
            {
                DabLogger.Info(DabLogger.LogModule.FURNITURE, "Using existing FloorRack from scene as prefab template (live object — may have runtime state)");
                return existing.gameObject;
            }
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.FURNITURE, $"FloorRack scene lookup failed: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Loads .glb bytes into a GameObject through S1MAPI's glTF loader, trying
    /// GltfLoader.LoadGlb, GltfLoader.Load and GltfImporter.Load in turn.
    /// </summary>
    private static GameObject LoadGlbModel(byte[] glbBytes)
    {
        // Use S1MAPI.Gltf.GltfLoader via reflection.
        try
        {
            var gltfLoaderType = Type.GetType("S1MAPI.Gltf.GltfLoader, S1MAPI");
            if (gltfLoaderType == null)
            {
                DabLogger.Minor(DabLogger.LogModule.FURNITURE, "S1MAPI.Gltf.GltfLoader type not found");
                return null;
            }

            var loaderMethods = gltfLoaderType.GetMethods(
                BindingFlags.Static | BindingFlags.Public);

            // A missing shader gives null here, and that null is passed to the loaders unchanged.
            var shader = Shader.Find("Universal Render Pipeline/Lit");

            // Log available methods for diagnostics
            DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Attempting to load GLB ({glbBytes.Length} bytes), available methods: {string.Join(", ", loaderMethods.Select(m => m.Name + "(" + string.Join(",", m.GetParameters().Select(p => p.ParameterType.Name)) + ")"))}");

            // 1) Try LoadGlb(byte[], Shader) — synchronous
            var sig2 = loaderMethods.FirstOrDefault(m => m.Name == "LoadGlb" && m.GetParameters().Length == 2);
            if (sig2 != null)
            {
                try
                {
                    var modelObj = sig2.Invoke(null, new object[] { glbBytes, shader }) as GameObject;
                    if (modelObj != null)
                    {
                        modelObj.SetActive(true);
                        return modelObj;
                    }
                    DabLogger.Info(DabLogger.LogModule.FURNITURE, "LoadGlb returned null");
                }
                catch (Exception ex)
                {
                    var inner = ex.InnerException ?? ex;
                    DabLogger.Minor(DabLogger.LogModule.FURNITURE, $"LoadGlb failed: [{inner.GetType().Name}] {inner.Message}\n{inner.StackTrace}");
                }
            }

            // 2) Try Load(byte[], Shader) — async but might work synchronously
            var loadMethod = loaderMethods.FirstOrDefault(m => m.Name == "Load" && m.GetParameters().Length == 2);
            if (loadMethod != null)
            {
                try
                {
                    // The result is accepted only if the call returns a GameObject directly. Any
                    // other return type, such as a task, becomes null through "as" and falls
                    // through to the next attempt.
                    var modelObj = loadMethod.Invoke(null, new object[] { glbBytes, shader }) as GameObject;
                    if (modelObj != null)
                    {
                        modelObj.SetActive(true);
                        return modelObj;
                    }
                    DabLogger.Info(DabLogger.LogModule.FURNITURE, "Load returned null");
                }
                catch (Exception ex)
                {
                    var inner = ex.InnerException ?? ex;
                    DabLogger.Minor(DabLogger.LogModule.FURNITURE, $"Load failed: [{inner.GetType().Name}] {inner.Message}\n{inner.StackTrace}");
                }
            }

            // 3) Try GltfImporter directly with (byte[]) — the S1MAPI runtime importer might need a different API
            var gltfImporterType = Type.GetType("S1MAPI.Gltf.GltfImporter, S1MAPI");
            if (gltfImporterType != null)
            {
                // The importer must have a public parameterless constructor. Otherwise
                // CreateInstance throws, skips the outer catch's remaining attempts and ends in
                // the outer catch.
                var importer = Activator.CreateInstance(gltfImporterType);
                // Try Load(byte[]) overload
                var loadSig = gltfImporterType.GetMethods(
                    BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(m => m.Name == "Load" && m.GetParameters().Length == 1);
                if (loadSig != null)
                {
                    try
                    {
                        var modelObj = loadSig.Invoke(importer, new object[] { glbBytes }) as GameObject;
                        if (modelObj != null)
                        {
                            modelObj.SetActive(true);
                            return modelObj;
                        }
                        DabLogger.Info(DabLogger.LogModule.FURNITURE, "GltfImporter.Load returned null");
                    }
                    catch (Exception ex)
                    {
                        var inner = ex.InnerException ?? ex;
                        DabLogger.Minor(DabLogger.LogModule.FURNITURE, $"GltfImporter.Load failed: [{inner.GetType().Name}] {inner.Message}\n{inner.StackTrace}");
                    }
                }
            }

            DabLogger.Minor(DabLogger.LogModule.FURNITURE, "All GLB loading methods failed or returned null");
        }
        catch (Exception ex)
        {
            var inner = ex.InnerException ?? ex;
            DabLogger.Minor(DabLogger.LogModule.FURNITURE, $"GLB model loading failed: [{inner.GetType().Name}] {inner.Message}\n{inner.StackTrace}");
        }

        return null;
    }

    /// <summary>
    /// Replaces the visual render mesh of a cloned shelf with a new model container.
    /// Destroys existing visual children (keeps only buildable/collider children),
    /// parents your .glb model into the root, and applies position/scale.
    /// </summary>
    private static void ReplaceVisualMesh(GameObject clone, GameObject customModel, float scale)
    {
        // Keep buildable/collider children, destroy everything else (visual meshes)
        var keepNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "BuildPoint", "FootprintTiles", "CenterPoint", "ProceduralTiles", "Obstacles", "Bounds"
        };

        int destroyed = 0;
        // Children are collected first and destroyed in a second pass. DestroyImmediate changes
        // childCount and the child indices right away, so destroying while indexing would skip
        // siblings.
        var childrenToDestroy = new System.Collections.Generic.List<Transform>();

        for (int i = 0; i < clone.transform.childCount; i++)
        {
            childrenToDestroy.Add(clone.transform.GetChild(i));
        }

        foreach (var child in childrenToDestroy)
        {
            // A child is removed only if its name is not on the keep list and some MeshRenderer
            // sits in its subtree. Unlisted children with no mesh renderers, such as pure collider
            // or logic objects, stay in place.
            if (!keepNames.Contains(child.gameObject.name))
            {
                var mrs = child.GetComponentsInChildren<MeshRenderer>(true);
                if (mrs.Length > 0)
                {
                    DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Destroying visual child '{child.gameObject.name}' ({mrs.Length} renderers)");
                    // DestroyImmediate is used so the old meshes are already gone when the bounds,
                    // layers and shaders are computed further down in the same frame.
                    Object.DestroyImmediate(child.gameObject);
                    destroyed++;
                }
            }
        }

        // Determine vertical offset from BuildPoint Y-position.
        float yOffset = 0f;
        var buildPointTransform = clone.transform.Find("BuildPoint");
        if (buildPointTransform != null)
        {
            yOffset = buildPointTransform.localPosition.y;
            DabLogger.Info(DabLogger.LogModule.FURNITURE, $"BuildPoint Y offset: {yOffset:F3} (model will be placed at this Y)");
        }

        // Parent model into root and apply transform (no nesting now)
        customModel.transform.SetParent(clone.transform, false);
        // Scale is uniform on all three axes. The catalog uses 1.0 for the bookshelf and 2.5 for
        // the octagonal shelf.
        customModel.transform.localScale = Vector3.one * scale;
        customModel.transform.localRotation = Quaternion.identity;
        // The model's origin is placed at the BuildPoint height, or at 0 when the clone has no
        // BuildPoint child. For example, a BuildPoint at local y 0.05 puts the model 0.05 above
        // the root.
        customModel.transform.localPosition = new Vector3(0f, yOffset, 0f);

        // Log clone children for debugging
        for (int i = 0; i < clone.transform.childCount; i++)
        {
            var child = clone.transform.GetChild(i);
            DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Clone child[{i}]: '{child.gameObject.name}' localPos=({child.localPosition.x:F3},{child.localPosition.y:F3},{child.localPosition.z:F3}) " +
                $"localScale=({child.localScale.x:F3},{child.localScale.y:F3},{child.localScale.z:F3})");
            for (int j = 0; j < child.childCount; j++)
            {
                var grandchild = child.GetChild(j);
                DabLogger.Info(DabLogger.LogModule.FURNITURE, $"  └ '{child.gameObject.name}/{grandchild.gameObject.name}' localPos=({grandchild.localPosition.x:F3},{grandchild.localPosition.y:F3},{grandchild.localPosition.z:F3})");
            }
        }

        // Set BoxCollider to match the loaded model's actual mesh bounds
        var renderers = customModel.GetComponentsInChildren<Renderer>(true);
        // When the model has no renderers, no BoxCollider is added here, and the shelf keeps only
        // whatever colliders survived on the kept children.
        if (renderers.Length > 0)
        {
            // The first renderer's bounds seed the box and every other renderer is encapsulated
            // into it. Starting from an empty Bounds would have pulled the world origin into the
            // box.
            Bounds combined = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                combined.Encapsulate(renderers[i].bounds);

            var boxCol = clone.AddComponent<BoxCollider>();
            // combined.center is in world space, so it has to go through InverseTransformPoint to
            // become the collider's local centre. Size is taken from the world bounds unchanged,
            // which matches only while the clone root has unit scale and no rotation. The clone is
            // placed at the origin before this runs.
            boxCol.center = clone.transform.InverseTransformPoint(combined.center);
            boxCol.size = combined.size;
            DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Model bounds: center={combined.center}, size={combined.size}");
        }

        // Log final result
        var finalMeshes = clone.GetComponentsInChildren<MeshRenderer>(true);
        DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Replaced visual mesh: destroyed {destroyed} original children, " +
            $"added custom model at scale {scale}, " +
            $"clone now has {finalMeshes.Length} MeshRenderers");
    }

    /// <summary>
    /// Converts any remaining Standard shader materials to URP Lit on the cloned
    /// hierarchy. Prevents pink/magenta rendering of imported .glb models.
    /// </summary>
    private static void FixShaders(GameObject root)
    {
        var urpLit = Shader.Find("Universal Render Pipeline/Lit");
        // If the URP Lit shader cannot be found, every material is left exactly as loaded.
        if (urpLit == null) return;

        var renderers = root.GetComponentsInChildren<Renderer>(true);
        foreach (var rend in renderers)
        {
            // Disabled renderers are skipped, so their materials keep their original shader.
            if (!rend.enabled) continue;
            // Renderer.material hands back a per-renderer material instance. The swap below
            // therefore touches only this clone's renderers, not assets shared with other objects.
            var mat = rend.material;
            if (mat == null || mat.shader == null) continue;

            // If shader isn't URP (e.g. still Standard or Pink), swap it
            var shaderName = mat.shader.name.ToLower();
            // The match ignores case, and any shader name containing "universal" or "urp" counts
            // as already converted.
            if (!shaderName.Contains("universal") && !shaderName.Contains("urp"))
            {
                Texture tex = null;
                if (mat.HasProperty("_MainTex")) tex = mat.GetTexture("_MainTex");
                else if (mat.HasProperty("_BaseMap")) tex = mat.GetTexture("_BaseMap");
                var col = mat.color;

                // Texture and colour are read before the shader swap because the property names
                // change with the new shader. They are then written back under both the URP names
                // (_BaseMap, _BaseColor) and the legacy names, so the look survives whichever name
                // the material reads.
                mat.shader = urpLit;

                if (tex != null)
                {
                    mat.SetTexture("_BaseMap", tex);
                    mat.SetTexture("_MainTex", tex);
                }

                mat.color = col;
                mat.SetColor("_BaseColor", col);
            }
        }
    }
}
