/*
 * Harmony patches that extend the game's trash grabber, each acting only while
 * TrashGrabberSettings.Current.Enabled is true and reading every setting live on each call. The
 * Equip patch clones the trash bag's pickup-area decal into TrashGrabberState, the Update patch
 * moves and shows it over hovered trash, and the Unequip patch destroys it. The PickupTrash patch
 * grabs extra items around the clicked one, and the GetCapacity and RefreshVisuals patches let the
 * grabber overfill. Item UI patches swap the capacity text for a fill percentage and add a
 * sell-value label. Further Update postfixes, each carrying a HarmonyAfter attribute that names
 * the previous patch class, run auto pickup, quick dump, sound muting and auto bagging into nearby
 * containers.
 */
using DradeNor;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.ObjectScripts.WateringCan;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.UI.Items;
using Il2CppTMPro;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace DradeNor.TrashGrabber
{
	/// <summary>
	/// Holds the single pickup-circle projector and its material, shared by the Equip, Update and
	/// Unequip patches; a null projector means no circle currently exists.
	/// </summary>
	internal static class TrashGrabberState
	{
		/// <summary>
		/// Created lazily by the Equip patch, read every frame by the Update patch, and set back to
		/// null on unequip so the next equip builds a fresh clone.
		/// </summary>
		internal static DecalProjector PickupAreaProjector;
		/// <summary>
		/// A private copy of the projector's material, so recoloring the circle leaves the material
		/// used by the trash bag's own projector unchanged.
		/// </summary>
		private static Material _projectorMaterial;

		/// <summary>
		/// Does nothing while no material is stored, such as before the first equip or after
		/// unequip.
		/// </summary>
		internal static void ApplyCircleColor(Color color)
		{
			if (_projectorMaterial != null)
			{
				_projectorMaterial.color = color;
			}
		}

		internal static void SetProjectorMaterial(Material mat)
		{
			_projectorMaterial = mat;
		}
	}

	// --- Equip / Unequip / Update ---

	[HarmonyPatch(typeof(Equippable_TrashGrabber), nameof(Equippable_TrashGrabber.Equip))]
	public static class TrashGrabber_Equip_Patch
	{
		/// <summary>
		/// Runs after the game's Equip and builds the circle only when none exists, so re-equipping
		/// with a live projector reuses it; nothing is built while the mod is disabled.
		/// </summary>
		internal static void Postfix()
		{
			if (!TrashGrabberSettings.Current.Enabled) return;
			if (TrashGrabberState.PickupAreaProjector == null)
			{
				try
				{
					// The trash bag equippable is used only as a template for its decal projector;
					// without one the circle is skipped and only a log line records it.
					var bag = Resources.FindObjectsOfTypeAll<TrashBag_Equippable>().FirstOrDefault();
					if (bag == null || bag.PickupAreaProjector == null)
					{
						DabLogger.Minor(DabLogger.LogModule.TRASH, "Could not find TrashBag_Equippable projector to clone.");
						return;
					}
					// The clone is parented under GameManager.Temp, given unit scale, pointed
					// straight down so the decal lands on the ground, and left hidden until the
					// Update patch finds valid hovered trash.
					TrashGrabberState.PickupAreaProjector = GameObject.Instantiate(bag.PickupAreaProjector);
					TrashGrabberState.PickupAreaProjector.transform.SetParent(NetworkSingleton<GameManager>.Instance.Temp);
					TrashGrabberState.PickupAreaProjector.transform.localScale = Vector3.one;
					TrashGrabberState.PickupAreaProjector.transform.forward = -Vector3.up;
					TrashGrabberState.PickupAreaProjector.gameObject.SetActive(false);
					if (TrashGrabberState.PickupAreaProjector.material != null)
					{
						// Copying the material before assigning it ties the color change to this
						// clone alone.
						var mat = new Material(TrashGrabberState.PickupAreaProjector.material);
						TrashGrabberState.PickupAreaProjector.material = mat;
						TrashGrabberState.SetProjectorMaterial(mat);
						TrashGrabberState.ApplyCircleColor(TrashGrabberSettings.Current.CircleColor);
					}
				}
				catch (Exception ex)
				{
					DabLogger.Minor(DabLogger.LogModule.TRASH, "Equip patch failed: " + ex.Message);
				}
			}
		}
	}

	[HarmonyPatch(typeof(Equippable_TrashGrabber), nameof(Equippable_TrashGrabber.Unequip))]
	public static class TrashGrabber_Unequip_Patch
	{
		/// <summary>
		/// Deliberately skips the Enabled check, so a circle created while the mod was on is still
		/// removed after the setting is switched off.
		/// </summary>
		internal static void Postfix()
		{
			if (TrashGrabberState.PickupAreaProjector == null) return;
			TrashGrabberState.PickupAreaProjector.gameObject.SetActive(false);
			GameObject.Destroy(TrashGrabberState.PickupAreaProjector);
			TrashGrabberState.PickupAreaProjector = null;
			TrashGrabberState.SetProjectorMaterial(null);
		}
	}

	[HarmonyPatch(typeof(Equippable_TrashGrabber), "Update")]
	public static class TrashGrabber_Update_Patch
	{
		/// <summary>
		/// Runs every frame while equipped and hides the circle unless the hovered interactable has
		/// a TrashItem that can go in a container.
		/// </summary>
		internal static void Postfix()
		{
			if (!TrashGrabberSettings.Current.Enabled) return;
			if (TrashGrabberState.PickupAreaProjector == null) return;
			if (Singleton<InteractionManager>.Instance.HoveredValidInteractableObject == null)
			{
				TrashGrabberState.PickupAreaProjector.gameObject.SetActive(false);
				return;
			}
			var trashItem = Singleton<InteractionManager>.Instance.HoveredValidInteractableObject.GetComponent<TrashItem>();
			if (trashItem == null || !trashItem.CanGoInContainer)
			{
				TrashGrabberState.PickupAreaProjector.gameObject.SetActive(false);
				return;
			}
			// Decal width follows the pickup radius; for example a radius of 0.9 gives 0.9 / 0.45
			// = 2, so the size becomes (2, 2, 0.5). Abs keeps a negative setting from producing a
			// negative size.
			float projectorScale = Mathf.Abs(TrashGrabberSettings.Current.PickupRadius) / 0.45f;
			TrashGrabberState.PickupAreaProjector.size = new Vector3(projectorScale, projectorScale, 0.5f);
			// Centered on the hovered item and raised 0.1 so the projection starts just above its
			// position.
			TrashGrabberState.PickupAreaProjector.transform.position = trashItem.transform.position + new Vector3(0f, 0.1f, 0f);
			TrashGrabberState.PickupAreaProjector.gameObject.SetActive(true);
		}
	}

	// --- Pickup patches ---

	[HarmonyPatch(typeof(Equippable_TrashGrabber), nameof(Equippable_TrashGrabber.PickupTrash))]
	public static class TrashGrabber_PickupTrash_Patch
	{
		/// <summary>
		/// Avoid recursive / re-entrant PickupTrash loops and runaway performance.
		/// </summary>
		private static bool DontRun;

		/// <summary>
		/// Upper cap on how many items are vacuumed in a single call when Overfilling is ON.
		/// Keeps a huge pickup radius from freezing the frame when hovering over a big pile.
		/// </summary>
		private const int MAX_ITEMS_PER_GRAB = 15;

		/// <summary>
		/// After the game picks up the clicked item, collects every other container-eligible trash
		/// item within PickupRadius of that item (not of the player) and picks them up nearest
		/// first.
		/// </summary>
		internal static void Postfix(Equippable_TrashGrabber __instance, TrashItem item)
		{
			if (!TrashGrabberSettings.Current.Enabled) return;
			// The nested __instance.PickupTrash calls below re-enter this postfix; the flag makes
			// those calls return at once, and the finally block clears it even if a pickup throws.
			if (DontRun) return;
			try
			{
				DontRun = true;
				_nearbyBuffer.Clear();
				float radiusSqr = TrashGrabberSettings.Current.PickupRadiusSquared;
				bool allowOverfilling = TrashGrabberSettings.Current.AllowOverfilling;

				// Gather every trash item within the configured radius.
				foreach (TrashItem trash in NetworkSingleton<TrashManager>.Instance.trashItems)
				{
					// The clicked item is excluded by GUID, since the game has already picked it
					// up.
					if (item.GUID == trash.GUID) continue;
					if (!trash.CanGoInContainer) continue;

					float distSqr = (trash.transform.position - item.transform.position).sqrMagnitude;
					if (distSqr <= radiusSqr)
					{
						_nearbyBuffer.Add(new TrashItemDistance(trash, distSqr));
					}
				}

				// Sort by distance so the vacuum picks up the closest items first.
				_nearbyBuffer.Sort((a, b) => a.distanceSquared.CompareTo(b.distanceSquared));

				// With 20 items in range and overfilling on, budget is 15, so 15 nearby items are
				// picked up and picked ends at 16, which is the total the log reports including
				// the clicked item. With overfilling off, budget covers every item in range and
				// only the capacity check below stops early.
				int picked = 1; // the item the player clicked on counts as 1
				int budget = allowOverfilling
					? Math.Min(_nearbyBuffer.Count, MAX_ITEMS_PER_GRAB)
					: _nearbyBuffer.Count;

				for (int i = 0; i < _nearbyBuffer.Count && picked <= budget; i++)
				{
					__instance.PickupTrash(_nearbyBuffer[i].item);
					picked++;

					// When overfilling is disabled, stop as soon as the bag is full.
					if (!allowOverfilling && __instance.GetCapacity() <= 0) break;
				}

				// Logs only when at least one extra item was grabbed.
				if (picked > 1)
				{
					DabLogger.Info(DabLogger.LogModule.TRASH, $"Area-grabbed {picked} trash items.");
				}
			}
			finally
			{
				DontRun = false;
			}
		}
		/// <summary>
		/// Static list reused and cleared on every call to avoid allocating per pickup; it starts
		/// with room for 64 entries.
		/// </summary>
		private static readonly List<TrashItemDistance> _nearbyBuffer = new List<TrashItemDistance>(64);
		/// <summary>
		/// Pairs each candidate with its squared distance so sorting needs no square roots.
		/// </summary>
		private struct TrashItemDistance
		{
			public TrashItem item;
			public float distanceSquared;

			public TrashItemDistance(TrashItem item, float distanceSquared)
			{
				this.item = item;
				this.distanceSquared = distanceSquared;
			}
		}
	}

	// --- Capacity overfilling ---

	[HarmonyPatch(typeof(Equippable_TrashGrabber), nameof(Equippable_TrashGrabber.GetCapacity))]
	public static class TrashGrabber_GetCapacity_Patch
	{
		/// <summary>
		/// With overfilling on, returning false skips the original GetCapacity and reports
		/// int.MaxValue, so every capacity check, including those in this file, sees room left;
		/// otherwise the game's own value is used.
		/// </summary>
		internal static bool Prefix(ref int __result)
		{
			if (TrashGrabberSettings.Current.Enabled && TrashGrabberSettings.Current.AllowOverfilling)
			{
				__result = int.MaxValue;
				return false;
			}
			return true;
		}
	}

	[HarmonyPatch(typeof(Equippable_TrashGrabber), nameof(Equippable_TrashGrabber.RefreshVisuals))]
	public static class TrashGrabber_RefreshVisuals_Patch
	{
		/// <summary>
		/// With overfilling on, after the game's own refresh the content model's scale is reset to
		/// that of TrashContent_Min; both transforms must exist.
		/// </summary>
		internal static void Postfix(Equippable_TrashGrabber __instance)
		{
			if (!TrashGrabberSettings.Current.Enabled) return;
			if (!TrashGrabberSettings.Current.AllowOverfilling) return;
			if (__instance.TrashContent != null && __instance.TrashContent_Min != null)
			{
				__instance.TrashContent.localScale = __instance.TrashContent_Min.localScale;
			}
		}
	}

	// --- UI override ---

	internal static class TrashGrabberUITracker
	{
		/// <summary>
		/// Maps each item UI, keyed by its native Il2Cpp Pointer rather than the managed wrapper,
		/// to the grabber instance it shows; filled by the Setup and UpdateUI patches.
		/// </summary>
		internal static Dictionary<IntPtr, TrashGrabberInstance> Instances = new Dictionary<IntPtr, TrashGrabberInstance>();
	}

	internal static class TrashGrabberValueLabelTracker
	{
		/// <summary>
		/// One extra value label per item UI, keyed by the UI's native Pointer.
		/// </summary>
		internal static Dictionary<IntPtr, TextMeshProUGUI> Labels = new Dictionary<IntPtr, TextMeshProUGUI>();

		/// <summary>
		/// Returns the cached label while it still exists under Unity's null check; otherwise it
		/// builds a sibling of ValueLabel that copies its font, material, alignment and layout at
		/// 75% font size, and caches it. Returns null when ValueLabel is missing or creation
		/// throws.
		/// </summary>
		internal static TextMeshProUGUI GetOrCreateValueLabel(TrashGrabberItemUI ui)
		{
			try
			{
				if (Labels.TryGetValue(ui.Pointer, out var existing) && existing != null)
				{
					return existing;
				}

				if (ui.ValueLabel == null) return null;

				var labelObj = new GameObject("TrashValueLabel");
				labelObj.transform.SetParent(ui.ValueLabel.transform.parent, false);
				var label = labelObj.AddComponent<TextMeshProUGUI>();

				label.font = ui.ValueLabel.font;
				label.fontMaterial = ui.ValueLabel.fontMaterial;
				label.fontSize = ui.ValueLabel.fontSize * 0.75f;
				label.alignment = ui.ValueLabel.alignment;
				label.color = new Color(0.53f, 0.73f, 0.35f, 1f); // Greenish
				label.enableAutoSizing = false;
				label.overflowMode = TextOverflowModes.Overflow;
				// With raycasting off the added label cannot intercept UI pointer events.
				label.raycastTarget = false;

				var rt = labelObj.GetComponent<RectTransform>();
				var originalRt = ui.ValueLabel.rectTransform;
				rt.anchorMin = originalRt.anchorMin;
				rt.anchorMax = originalRt.anchorMax;
				rt.pivot = originalRt.pivot;
				rt.sizeDelta = originalRt.sizeDelta;
				// Position slightly below the capacity label
				rt.anchoredPosition = originalRt.anchoredPosition + new Vector2(0, -originalRt.sizeDelta.y * 0.8f);

				Labels[ui.Pointer] = label;
				return label;
			}
			catch (Exception ex)
			{
				DabLogger.Minor(DabLogger.LogModule.TRASH, "Failed to create trash value label: " + ex.Message);
				return null;
			}
		}
	}

	[HarmonyPatch(typeof(TrashGrabberItemUI), "Setup")]
	public static class TrashGrabber_ItemUI_Setup_Patch
	{
		/// <summary>
		/// TryCast yields null for any item that is not a TrashGrabberInstance, so only grabber
		/// items are recorded for this UI.
		/// </summary>
		internal static void Postfix(TrashGrabberItemUI __instance, ItemInstance item)
		{
			var tgi = item.TryCast<TrashGrabberInstance>();
			if (tgi != null)
			{
				TrashGrabberUITracker.Instances[__instance.Pointer] = tgi;
			}
		}
	}

	/// <summary>
	/// A single cache shared by all grabbers, reused while the total size is unchanged and less
	/// than 0.5 seconds have passed since it was filled.
	/// </summary>
	internal static class TrashGrabber_ValueHelper
	{
		private static int _cachedValue = 0;
		private static float _cacheTime = 0f;
		private static int _cachedSize = -1;
		private const float CACHE_DURATION = 0.5f; // Cache for 0.5 seconds

		/// <summary>
		/// Value is the sum of SellValue times quantity over paired IDs and quantities; IDs with
		/// quantities 3 and 2 and sell values 1 and 5 give 3 + 10 = 13. Pairing stops at the
		/// shorter list and IDs without a prefab add nothing.
		/// </summary>
		internal static int CalculateValue(TrashGrabberInstance tgi)
		{
			try
			{
				int currentSize = tgi.GetTotalSize();
				
				// Return cached value if still fresh
				if (currentSize == _cachedSize && Time.time - _cacheTime < CACHE_DURATION)
				{
					return _cachedValue;
				}
				
				int totalValue = 0;
				var ids = tgi.GetTrashIDs();
				var quantities = tgi.GetTrashQuantities();
				for (int i = 0; i < ids.Count && i < quantities.Count; i++)
				{
					var prefab = NetworkSingleton<TrashManager>.Instance.GetTrashPrefab(ids[i]);
					if (prefab != null)
					{
						totalValue += prefab.SellValue * quantities[i];
					}
				}
				
				_cachedValue = totalValue;
				_cachedSize = currentSize;
				_cacheTime = Time.time;
				return totalValue;
			}
			catch
			{
				// Any exception returns the last cached value, which is 0 before the first
				// successful calculation.
				return _cachedValue; // Return last cached value on error
			}
		}
	}

	[HarmonyPatch(typeof(TrashGrabberItemUI), nameof(TrashGrabberItemUI.UpdateUI))]
	public static class TrashGrabber_ItemUI_UpdateUI_Patch
	{
		/// <summary>
		/// Only with overfilling on, the capacity text is replaced by fill level relative to 20; a
		/// total size of 30 shows 150%, floored to a whole percent.
		/// </summary>
		internal static void Postfix(TrashGrabberItemUI __instance)
		{
			if (!TrashGrabberSettings.Current.Enabled) return;
			if (!TrashGrabberSettings.Current.AllowOverfilling) return;
			if (__instance.ValueLabel == null) return;

			// Falls back to the UI's own grabber instance when Setup did not record one, and
			// caches it for later frames.
			if (!TrashGrabberUITracker.Instances.TryGetValue(__instance.Pointer, out var tgi))
			{
				tgi = __instance.trashGrabberInstance;
				if (tgi != null)
				{
					TrashGrabberUITracker.Instances[__instance.Pointer] = tgi;
				}
			}

			if (tgi != null)
			{
				float fillLevel = (tgi.GetTotalSize() / 20f) * 100f;
				__instance.ValueLabel.text = Mathf.FloorToInt(fillLevel).ToString() + "%";

				UpdateValueLabel(__instance, tgi);
			}
		}

		/// <summary>
		/// The label is created on first use; turning ShowTrashValue off hides it rather than
		/// destroying it.
		/// </summary>
		private static void UpdateValueLabel(TrashGrabberItemUI ui, TrashGrabberInstance tgi)
		{
			var label = TrashGrabberValueLabelTracker.GetOrCreateValueLabel(ui);
			if (label == null) return;

			if (TrashGrabberSettings.Current.ShowTrashValue)
			{
				int value = TrashGrabber_ValueHelper.CalculateValue(tgi);
				label.text = "$" + value.ToString();
				label.gameObject.SetActive(true);
			}
			else
			{
				label.gameObject.SetActive(false);
			}
		}
	}

	// --- Auto Pick Up ---

	/// <summary>
	/// While the trash grabber is equipped and AutoPickup is enabled, automatically grab
	/// any trash items within PickupRadius — no need to hover over them.
	/// </summary>
	[HarmonyPatch(typeof(Equippable_TrashGrabber), nameof(Equippable_TrashGrabber.Update))]
	public static class TrashGrabber_AutoPickup_Patch
	{
		/// <summary>
		/// One static timer shared by every grabber; it counts down by frame time and a pass runs
		/// only once it reaches zero.
		/// </summary>
		private static float _autoPickupCooldown;

		[HarmonyPostfix]
		[HarmonyAfter("DradeNor.TrashGrabber.TrashGrabber_Update_Patch")]
		internal static void Postfix(Equippable_TrashGrabber __instance)
		{
			if (!TrashGrabberSettings.Current.Enabled) return;
			if (!TrashGrabberSettings.Current.AutoPickup) return;

			_autoPickupCooldown -= Time.deltaTime;
			if (_autoPickupCooldown > 0f) return;

			bool allowOverfilling = TrashGrabberSettings.Current.AllowOverfilling;

			// When overfilling is off, stop scanning (or enqueueing) as soon as the bag is full.
			if (!allowOverfilling && __instance.GetCapacity() <= 0) return;

			// Back off more while the bag is overflowing so we don't keep scanning the world each frame.
			if (allowOverfilling)
			{
				var tgi = __instance.trashGrabberInstance;
				if (tgi != null)
				{
					int totalSize = tgi.GetTotalSize();
					if (totalSize > 100) _autoPickupCooldown = 1.0f;
					else if (totalSize > 40) _autoPickupCooldown = 0.5f;
				}
			}

			try
			{
				// Distance is measured from the player, and only the single closest eligible item
				// is picked up per pass.
				var playerPos = PlayerSingleton<PlayerMovement>.Instance.transform.position;
				float radiusSqr = TrashGrabberSettings.Current.PickupRadiusSquared;

				TrashItem closest = null;
				float closestDistSqr = float.MaxValue;

				foreach (TrashItem trash in NetworkSingleton<TrashManager>.Instance.trashItems)
				{
					if (trash == null) continue;
					if (!trash.CanGoInContainer) continue;

					float distSqr = (trash.transform.position - playerPos).sqrMagnitude;
					if (distSqr <= radiusSqr && distSqr < closestDistSqr)
					{
						closestDistSqr = distSqr;
						closest = trash;
					}
				}

				if (closest != null)
				{
					__instance.PickupTrash(closest);
					// Short cooldown so multiple nearby items get grabbed quickly but don't thrash
					_autoPickupCooldown = Mathf.Max(_autoPickupCooldown, 0.15f);
				}
				else
				{
					// No items nearby - check slower
					_autoPickupCooldown = Mathf.Max(_autoPickupCooldown, 0.3f);
				}
			}
			catch (Exception ex)
			{
				DabLogger.Minor(DabLogger.LogModule.TRASH, "AutoPickup failed: " + ex.Message);
				_autoPickupCooldown = 1.0f; // Back off on error
			}
		}
	}

	// --- Quick Dump ---

	/// <summary>
	/// Once the drop action has been held for a moment, empties the grabber's contents in one go.
	/// Must run AFTER AutoPickup.
	/// </summary>
	[HarmonyPatch(typeof(Equippable_TrashGrabber), nameof(Equippable_TrashGrabber.Update))]
	public static class TrashGrabber_QuickDump_Patch
	{
		[HarmonyPostfix]
		[HarmonyAfter("DradeNor.TrashGrabber.TrashGrabber_AutoPickup_Patch")]
		internal static void Postfix(Equippable_TrashGrabber __instance)
		{
			if (!TrashGrabberSettings.Current.Enabled) return;
			if (!TrashGrabberSettings.Current.QuickDump) return;
			// Acts once the drop has been held for 0.15 seconds and keeps acting every frame while
			// it stays held.
			if (__instance.currentDropTime < 0.15f) return;

			try
			{
				var tgi = __instance.trashGrabberInstance;
				if (tgi == null || tgi.GetTotalSize() <= 0) return;

				// Dump contents. Cap iterations so a bug or absurd overfill can't spin forever.
				for (int guard = 0; tgi.GetTotalSize() > 0 && guard < 10; guard++)
				{
					__instance.EjectTrash();
				}
			}
			catch
			{
				// Silently ignore
			}
		}
	}

	// --- Mute drop sound ---

	/// <summary>
	/// Silences the sound that plays when trash is dropped from the grabber.
	/// Reads the toggle live from TrashGrabberSettings every frame.
	/// </summary>
	[HarmonyPatch(typeof(Equippable_TrashGrabber), nameof(Equippable_TrashGrabber.Update))]
	public static class TrashGrabber_MuteSound_Patch
	{
		[HarmonyPostfix]
		[HarmonyAfter("DradeNor.TrashGrabber.TrashGrabber_QuickDump_Patch")]
		internal static void Postfix(Equippable_TrashGrabber __instance)
		{
			if (!TrashGrabberSettings.Current.Enabled) return;
			if (!TrashGrabberSettings.Current.MuteSound) return;
			// Forces the drop sound's volume multiplier to zero every frame while MuteSound is on.
			if (__instance.TrashDropSound != null)
			{
				__instance.TrashDropSound.volumeMultiplier = 0f;
			}
		}
	}

	// --- Auto Bag ---

	/// <summary>
	/// While the grabber is holding items and a TrashContainer is within 3m, move
	/// up to 5 items per cycle from the vacuum straight into the container.
	/// </summary>
	[HarmonyPatch(typeof(Equippable_TrashGrabber), nameof(Equippable_TrashGrabber.Update))]
	public static class TrashGrabber_AutoBag_Patch
	{
		/// <summary>
		/// Shared static timer for auto bagging; an empty grabber waits 1 second before checking
		/// again.
		/// </summary>
		private static float _autoBagCooldown;

		[HarmonyPostfix]
		[HarmonyAfter("DradeNor.TrashGrabber.TrashGrabber_MuteSound_Patch")]
		internal static void Postfix(Equippable_TrashGrabber __instance)
		{
			if (!TrashGrabberSettings.Current.Enabled) return;
			if (!TrashGrabberSettings.Current.AutoBag) return;

			_autoBagCooldown -= Time.deltaTime;
			if (_autoBagCooldown > 0f) return;

			var tgi = __instance.trashGrabberInstance;
			if (tgi == null || tgi.GetTotalSize() <= 0)
			{
				_autoBagCooldown = 1f;
				return;
			}

			try
			{
				var playerPos = PlayerSingleton<PlayerMovement>.Instance.transform.position;
				const float searchRadius = 3f;
				// Only the first 32 colliders within 3 units of the player fit in the shared
				// buffer.
				int hitCount = Physics.OverlapSphereNonAlloc(playerPos, searchRadius, _overlapBuffer);

				// Find the closest TrashContainer that still has room. OverlapSphereNonAlloc
				// returns results in a random order, so without this loop we'd sometimes pick
				// a far container over a closer one.
				TrashContainer container = null;
				float closestDistSqr = float.MaxValue;
				for (int i = 0; i < hitCount; i++)
				{
					var col = _overlapBuffer[i];
					if (col == null) continue;
					var tc = col.GetComponent<TrashContainer>();
					if (tc == null) continue;
					// Full containers are skipped so a fuller near container does not block a
					// farther one with room.
					if (tc.TrashLevel >= tc.TrashCapacity) continue;
					float dSqr = (col.transform.position - playerPos).sqrMagnitude;
					if (dSqr < closestDistSqr)
					{
						closestDistSqr = dSqr;
						container = tc;
					}
				}

				if (container != null)
				{
					// Walks IDs in order, creating new trash items 0.5 above the container and
					// adding them until 5 are placed or the container fills. With quantities of 3
					// and 4, three items of the first ID and two of the second are placed.
					var ids = tgi.GetTrashIDs();
					var quantities = tgi.GetTrashQuantities();
					const int ITEMS_PER_CYCLE = 5;
					int itemsToAdd = 0;

					// For each ID, add items up to the cycle limit
					for (int i = 0; i < ids.Count && i < quantities.Count && itemsToAdd < ITEMS_PER_CYCLE; i++)
					{
						for (int j = 0; j < quantities[i] && itemsToAdd < ITEMS_PER_CYCLE; j++)
						{
							if (container.TrashLevel >= container.TrashCapacity) break;
							var prefab = NetworkSingleton<TrashManager>.Instance.GetTrashPrefab(ids[i]);
							if (prefab != null)
							{
								var newTrash = NetworkSingleton<TrashManager>.Instance.CreateTrashItem(
									ids[i],
									container.transform.position + Vector3.up * 0.5f,
									UnityEngine.Random.rotation,
									Vector3.zero,
									"",
									true);
								if (newTrash != null)
								{
									container.AddTrash(newTrash);
									itemsToAdd++;
								}
							}
						}
					}

					// Remove the moved items from the grabber.
					if (itemsToAdd > 0)
					{
						// Removes the same count from the grabber, again in ID order from freshly
						// read lists; in that example 3 come off the first ID and 2 off the
						// second.
						var latestIds = tgi.GetTrashIDs();
						var latestQuantities = tgi.GetTrashQuantities();
						int removeRemaining = itemsToAdd;
						for (int i = 0; i < latestIds.Count && removeRemaining > 0; i++)
						{
							int toRemove = Math.Min(latestQuantities[i], removeRemaining);
							tgi.RemoveTrash(latestIds[i], toRemove);
							removeRemaining -= toRemove;
						}

						__instance.RefreshVisuals();
						DabLogger.Info(DabLogger.LogModule.TRASH, $"Auto-bagged {itemsToAdd} items into container.");
					}

					// Dynamic cooldown: run again quickly while there are still items to push.
					_autoBagCooldown = (tgi.GetTotalSize() > 0 && itemsToAdd > 0) ? 0.15f : 0.75f;
				}
				else
				{
					_autoBagCooldown = 1.0f; // No container nearby, check slower
				}
			}
			catch (Exception ex)
			{
				DabLogger.Minor(DabLogger.LogModule.TRASH, "AutoBag failed: " + ex.Message);
				_autoBagCooldown = 2.0f;
			}
		}
		/// <summary>
		/// Reusable collider buffer for OverlapSphereNonAlloc; its 32 slots cap the hits per scan.
		/// </summary>
		private static Il2CppReferenceArray<Collider> _overlapBuffer = new Il2CppReferenceArray<Collider>(32);
	}
}
