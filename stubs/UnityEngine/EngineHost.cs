// Stand-in only (no Unity counterpart): the host side of the engine stand-in. The MelonLoader stand-in
// and example/ drive frames, feed input and read the live objects through this class.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        public static string GameFolder { get; set; } = Environment.CurrentDirectory;
        public static ulong Frame => (ulong)Time.frameCount;
        public static event Action Updating;
        public static event Action GuiDrawing;
        public static readonly List<string> GuiTexts = new List<string>();

        // ---- input fed by the host
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        public static Vector3 MousePosition { get; set; }
        public static Vector2 MouseDelta { get; set; }
        public static float ScrollDelta { get; set; }
        public static string InputString { get; set; } = "";
        public static void SetKey(KeyCode key, bool isHeld)
        {
            if (isHeld && held.Add(key)) down.Add(key);
            else if (!isHeld && held.Remove(key)) up.Add(key);
        }
        public static void SetMouseButton(int button, bool isHeld) => SetKey(KeyCode.Mouse0 + button, isHeld);

        // ---- objects
        static readonly List<GameObject> gameObjects = new List<GameObject>();
        static readonly List<Behaviour> ticking = new List<Behaviour>();

        internal static void Register(GameObject go) => gameObjects.Add(go);
        internal static IEnumerable<GameObject> AllGameObjects() => gameObjects.Where(g => !g.destroyed).ToArray();
        public static IEnumerable<GameObject> RootObjects() => gameObjects.Where(g => !g.destroyed && g.transform.parentTransform == null).ToArray();
        internal static int RootIndex(GameObject go) => RootObjects().ToList().IndexOf(go);

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            var live = AllGameObjects().Where(g => includeInactive || g.activeInHierarchy);
            var found = live.Where(g => type.IsInstanceOfType(g)).Cast<Object>()
                .Concat(live.SelectMany(g => g.components.Where(c => !c.destroyed && type.IsInstanceOfType(c))));
            // Resources.FindObjectsOfTypeAll also sees loaded assets.
            return includeInactive ? found.Concat(assets.Values.Where(a => !a.destroyed && type.IsInstanceOfType(a))) : found;
        }

        static readonly Dictionary<(Type, string), Object> assets = new Dictionary<(Type, string), Object>();
        internal static Object Asset(Type type, string name)
        {
            if (!assets.TryGetValue((type, name), out var asset) || asset.destroyed)
            {
                asset = (Object)Construct(type);
                asset.name = System.IO.Path.GetFileNameWithoutExtension(name);
                assets[(type, name)] = asset;
            }
            return asset;
        }

        // ---- messages (the mod's own MonoBehaviours declare them as private methods)
        internal enum Message { Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy }
        static readonly string[] messageNames = Enum.GetNames(typeof(Message));
        static readonly Dictionary<Type, MethodInfo[]> messageCache = new Dictionary<Type, MethodInfo[]>();

        static MethodInfo[] Messages(Type type)
        {
            if (messageCache.TryGetValue(type, out var found)) return found;
            found = new MethodInfo[messageNames.Length];
            for (int i = 0; i < messageNames.Length; i++)
                for (var t = type; t != null && t != typeof(Behaviour) && found[i] == null; t = t.BaseType)
                    found[i] = t.GetMethod(messageNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messageCache[type] = found;
        }

        internal static void Call(Behaviour b, Message message)
        {
            var method = Messages(b.GetType())[(int)message];
            if (method == null) return;
            try
            {
                var result = method.Invoke(b, null);
                if (result is IEnumerator routine && b is MonoBehaviour mb) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        static bool Ticks(Type type)
        {
            var m = Messages(type);
            return m[(int)Message.Start] != null || m[(int)Message.Update] != null || m[(int)Message.LateUpdate] != null || m[(int)Message.OnGUI] != null;
        }

        internal static object Construct(Type type)
        {
            try
            {
                if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                    return Activator.CreateInstance(type, true);
                var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
                if (ctor == null) throw new MissingMethodException(type.FullName + " has neither a parameterless nor an IntPtr constructor");
                return ctor.Invoke(new object[] { IntPtr.Zero });
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(go.transform)) return go.transform;
                var old = go.transformComponent;
                var rect = (Transform)Construct(type);
                rect.owner = go;
                rect.CopyLocal(old);
                rect.parentTransform = old.parentTransform;
                if (old.parentTransform != null) old.parentTransform.childList[old.parentTransform.childList.IndexOf(old)] = rect;
                rect.childList.AddRange(old.childList);
                foreach (var child in old.childList) child.parentTransform = rect;
                go.components[go.components.IndexOf(old)] = rect;
                go.transformComponent = rect;
                old.destroyed = true;
                return rect;
            }
            // UI components require a RectTransform, as their [RequireComponent] does in Unity.
            if (!(go.transform is RectTransform) && (type.Namespace == "UnityEngine.UI" || type.Namespace == "Il2CppTMPro" || type == typeof(Canvas)))
                AddComponent(go, typeof(RectTransform));
            var component = (Component)Construct(type);
            component.owner = go;
            go.components.Add(component);
            if (component is Behaviour b)
            {
                if (Ticks(type)) ticking.Add(b);
                if (go.activeInHierarchy) Wake(b);
            }
            return component;
        }

        static void Wake(Behaviour b)
        {
            if (!b.awoken) { b.awoken = true; Call(b, Message.Awake); }
            if (b.enabled && !b.destroyed && b.owner.activeInHierarchy) Call(b, Message.OnEnable);
        }

        // ---- activation
        static IEnumerable<GameObject> Subtree(GameObject go)
        {
            yield return go;
            foreach (var child in go.transform.childList.ToArray())
                foreach (var g in Subtree(child.gameObject)) yield return g;
        }
        internal static List<(GameObject, bool)> CaptureActive(GameObject go) => Subtree(go).Select(g => (g, g.activeInHierarchy)).ToList();
        internal static void ApplyActiveChanges(List<(GameObject, bool)> before)
        {
            foreach (var (g, was) in before)
            {
                if (g.destroyed || g.activeInHierarchy == was) continue;
                foreach (var b in g.components.OfType<Behaviour>().ToArray())
                {
                    if (b.destroyed) continue;
                    if (!was) Wake(b);
                    else if (b.awoken && b.enabled) Call(b, Message.OnDisable);
                }
                if (was) StopCoroutines(c => c.owner.owner == g);
            }
        }

        // ---- destroying
        static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        internal static void QueueDestroy(Object obj, float delay) => pendingDestroy.Add((obj, Time.time + delay));

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                var tree = Subtree(go).ToList();
                foreach (var g in tree)
                    if (g.activeInHierarchy)
                        foreach (var b in g.components.OfType<Behaviour>().ToArray())
                            if (b.awoken && b.enabled && !b.destroyed) Call(b, Message.OnDisable);
                go.transform.parentTransform?.childList.Remove(go.transform);
                foreach (var g in tree)
                {
                    foreach (var c in g.components.ToArray()) DestroyComponent(c, false);
                    g.destroyed = true;
                    gameObjects.Remove(g);
                }
            }
            else if (obj is Transform) Debug.LogError("Destroying the transform component is not permitted.");
            else if (obj is Component c) DestroyComponent(c, true);
            else obj.destroyed = true;
        }

        static void DestroyComponent(Component c, bool disable)
        {
            if (c.destroyed) return;
            if (c is Behaviour b)
            {
                if (disable && b.awoken && b.enabled && b.owner.activeInHierarchy) Call(b, Message.OnDisable);
                if (b.awoken) Call(b, Message.OnDestroy);
                ticking.Remove(b);
                if (b is MonoBehaviour mb) { StopAllCoroutines(mb); CancelInvoke(mb, null); }
            }
            c.destroyed = true;
            if (!(c is Transform)) c.owner.components.Remove(c);
        }

        // ---- scenes
        internal static void SceneLoading()
        {
            foreach (var root in RootObjects().Where(g => !g.dontDestroyOnLoad).ToArray()) DestroyNow(root);
            pendingDestroy.RemoveAll(p => p.obj.destroyed);
        }

        // ---- instantiating
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Component comp)
            {
                var copy = CloneTree(comp.gameObject, parent, worldPositionStays);
                return copy.components[comp.gameObject.components.IndexOf(comp)];
            }
            if (original is GameObject go) return CloneTree(go, parent, worldPositionStays);
            var clone = original.CloneObject();
            clone.name = original.name + "(Clone)";
            return clone;
        }

        static GameObject CloneTree(GameObject src, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            var copies = new List<Component>();
            GameObject Copy(GameObject s, Transform into)
            {
                var g = s.transform is RectTransform ? new GameObject(s.name, typeof(RectTransform)) : new GameObject(s.name);
                g.SetActiveSilently(s.activeSelf);
                g.layer = s.layer; g.tag = s.tag;
                g.transform.CopyLocal(s.transform);
                if (into != null) { g.transform.parentTransform = into; into.childList.Add(g.transform); }
                map[s] = g; map[s.transform] = g.transform;
                foreach (var c in s.components.Where(c => !(c is Transform) && !c.destroyed))
                {
                    var cc = (Component)c.CloneObject();
                    cc.owner = g;
                    if (cc is Behaviour b) { b.awoken = false; b.started = false; if (Ticks(b.GetType())) ticking.Add(b); }
                    g.components.Add(cc);
                    map[c] = cc; copies.Add(cc);
                }
                foreach (var child in s.transform.childList.ToArray()) Copy(child.gameObject, g.transform);
                return g;
            }
            var root = Copy(src, null);
            root.name = src.name + "(Clone)";
            // Only fields that hold an Object directly are pointed at the copies; Objects inside
            // arrays or lists stay the originals, whereas Unity's Instantiate remaps those as
            // well.
            foreach (var c in copies)
                for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.FieldType.IsValueType && f.GetValue(c) is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
            root.transform.position = src.transform.position;
            root.transform.rotation = src.transform.rotation;
            root.transform.localScale = src.transform.lossyScale;
            if (parent != null)
            {
                root.transform.SetParent(parent, worldPositionStays);
                if (!worldPositionStays) root.transform.CopyLocal(src.transform);
            }
            foreach (var g in Subtree(root).ToArray())
                if (g.activeInHierarchy)
                    foreach (var b in g.components.OfType<Behaviour>().ToArray())
                        if (!b.awoken && !b.destroyed) Wake(b);
            return root;
        }

        // ---- coroutines
        static readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.destroyed || owner.owner == null || !owner.owner.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner, routine = routine };
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        static void Step(Coroutine c)
        {
            c.waitingOn = null;
            c.stepFrame = Time.frameCount;
            while (!c.done)
            {
                if (c.stack.Count == 0) { Finish(c); return; }
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(c); return; }
                if (!more) { c.stack.Pop(); continue; }
                var current = top.Current;
                if (current is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.waitingOn = current;
                if (current is WaitForSeconds w) c.resumeAt = Time.time + w.seconds;
                return;
            }
        }

        static void Finish(Coroutine c) { c.done = true; c.stack.Clear(); coroutines.Remove(c); }

        /// <summary>
        /// WaitForFixedUpdate and any value not listed fall to the last case and resume on the next
        /// frame, as no fixed-step loop runs here, unlike Unity's physics step.
        /// </summary>
        static bool Ready(Coroutine c) => c.waitingOn switch
        {
            WaitForSeconds _ => Time.time >= c.resumeAt,
            WaitForEndOfFrame _ => false,
            Coroutine other => other.done,
            AsyncOperation op => op.isDone,
            _ => true
        };

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed || !c.owner.owner.activeInHierarchy) { Finish(c); continue; }
                if (endOfFrame ? c.waitingOn is WaitForEndOfFrame : c.stepFrame != Time.frameCount && Ready(c)) Step(c);
            }
        }

        internal static void StopCoroutine(Coroutine c) { if (c != null && !c.done) Finish(c); }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine) => StopCoroutines(c => c.owner == owner && c.routine == routine);
        internal static void StopAllCoroutines(MonoBehaviour owner) => StopCoroutines(c => c.owner == (object)owner);
        static void StopCoroutines(Func<Coroutine, bool> which) { foreach (var c in coroutines.Where(which).ToArray()) Finish(c); }

        // ---- Invoke
        class PendingInvoke { public MonoBehaviour owner; public string method; public float at, repeat; }
        static readonly List<PendingInvoke> invokes = new List<PendingInvoke>();
        internal static void Invoke(MonoBehaviour owner, string method, float delay, float repeat) =>
            invokes.Add(new PendingInvoke { owner = owner, method = method, at = Time.time + delay, repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour owner, string method) => invokes.RemoveAll(i => i.owner == (object)owner && (method == null || i.method == method));
        internal static bool IsInvoking(MonoBehaviour owner, string method) => invokes.Any(i => i.owner == (object)owner && i.method == method);
        static void RunInvokes()
        {
            foreach (var i in invokes.ToArray())
            {
                if (i.owner.destroyed) { invokes.Remove(i); continue; }
                if (Time.time < i.at || !i.owner.owner.activeInHierarchy) continue;
                if (i.repeat > 0f) i.at += i.repeat; else invokes.Remove(i);
                // A method name that is not found is skipped silently, whereas Unity logs an error
                // that the invoked method couldn't be called.
                var m = i.owner.GetType().GetMethod(i.method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                try { m?.Invoke(i.owner, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        // ---- the frame
        static void Each(Message message, Func<Behaviour, bool> when)
        {
            foreach (var b in ticking.ToArray())
                if (!b.destroyed && b.isActiveAndEnabled && when(b)) Call(b, message);
        }
        static void Raise(Action handlers)
        {
            if (handlers == null) return;
            foreach (Action h in handlers.GetInvocationList())
                try { h(); } catch (Exception e) { Debug.LogException(e); }
        }

        static double time, unscaledTime, realtime;

        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Each(Message.Start, b => { if (b.started) return false; b.started = true; return true; });
            Each(Message.Update, b => b.started);
            Raise(Updating);
            RunInvokes();
            RunCoroutines(false);
            Each(Message.LateUpdate, b => b.started);
            GuiTexts.Clear();
            // OnGUI runs once per frame here, while Unity calls it several times per frame, once
            // per GUI event such as layout and repaint.
            Each(Message.OnGUI, b => true);
            Raise(GuiDrawing);
            RunCoroutines(true);
            foreach (var p in pendingDestroy.Where(p => p.at <= Time.time).ToArray())
            {
                pendingDestroy.Remove(p);
                if (!p.obj.destroyed) DestroyNow(p.obj);
            }
            // Running sums kept in double, as the engine does, and handed out as float copies.
            time += Time.deltaTime;
            unscaledTime += deltaTime;
            // Real time advances by the given deltaTime rather than by the wall clock as in Unity,
            // so WaitForSecondsRealtime counts simulated frames.
            realtime += deltaTime;
            Time.time = (float)time;
            Time.unscaledTime = (float)unscaledTime;
            Time.realtimeSinceStartup = (float)realtime;
            Time.frameCount++;
            MouseDelta = Vector2.zero;
            down.Clear(); up.Clear();
            ScrollDelta = 0f;
            InputString = "";
        }
    }
}
