// Stand-in for the game's item tiles (Il2CppScheduleOne.UI.Items): an item tile shows its item; the
// trash grabber's tile shows how full the grabber is.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts.WateringCan;
using Il2CppTMPro;
using UnityEngine;

namespace Il2CppScheduleOne.UI.Items
{
    public class ItemUI : MonoBehaviour
    {
        public ItemInstance itemInstance;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Setup(ItemInstance item)
        {
            itemInstance = item;
            if (item != null) item.onDataChanged += UpdateUI;
            UpdateUI();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void UpdateUI()
        {
        }
    }

    public class TrashGrabberItemUI : ItemUI
    {
        public TextMeshProUGUI ValueLabel;
        public TrashGrabberInstance trashGrabberInstance;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Setup(ItemInstance item)
        {
            trashGrabberInstance = item?.TryCast<TrashGrabberInstance>();
            base.Setup(item);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateUI()
        {
            base.UpdateUI();
            if (trashGrabberInstance != null && ValueLabel != null)
                ValueLabel.text = Mathf.RoundToInt(trashGrabberInstance.GetTotalSize() / 20f * 100f) + "%";
        }
    }
}
