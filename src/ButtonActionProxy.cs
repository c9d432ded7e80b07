/*
 * Bridges UI events to managed delegates through a static registry keyed by integer ids. A caller
 * registers an Action, gets an id, and hands it to a proxy component with SetId; Invoke looks the
 * id up and runs the Action. Destroying the component removes its entry, and id 0 means no action
 * throughout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DradeNor
{
    /// <summary>
    /// A lightweight MonoBehaviour to receive Unity UI events (like Button.onClick)
    /// and forward them to managed C# Actions.
    /// This is necessary because Il2Cpp's delegate marshaling is notoriously finicky.
    /// </summary>
    public class ButtonActionProxy : MonoBehaviour
    {
        /// <summary>
        /// Starts at 1 so 0 is never handed out and can mean unregistered.
        /// </summary>
        private static int _nextId = 1;
        private static readonly Dictionary<int, Action> _actions = new Dictionary<int, Action>();
        private int _id;

        /// <summary>
        /// Native-pointer constructor, which Il2Cpp-side component types need to be wrapped from
        /// the runtime.
        /// </summary>
        public ButtonActionProxy(IntPtr ptr) : base(ptr) { }

        public static int Register(Action a)
        {
            if (a == null) return 0;
            int id = _nextId++;
            _actions[id] = a;
            return id;
        }

        public static void Unregister(int id)
        {
            if (id == 0) return;
            _actions.Remove(id);
        }

        public void SetId(int id) => _id = id;

        /// <summary>
        /// Kept out of Il2Cpp registration because it touches managed-only types; the public Invoke
        /// wraps it.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void InvokeManaged()
        {
            try
            {
                if (_id != 0 && _actions.TryGetValue(_id, out var a))
                {
                    if (a != null) a();
                }
            }
            catch (Exception e)
            {
                // Exceptions from the action are logged and not rethrown, so one failing handler
                // does not break the UI event.
                DabLogger.Critical(DabLogger.LogModule.UI, "Button action failed", e);
            }
        }

        public void Invoke()
        {
            InvokeManaged();
        }

        private void OnDestroy()
        {
            // Frees the registry entry so the Action is not kept alive after the component is
            // gone.
            try { Unregister(_id); } catch { }
        }
    }
}
