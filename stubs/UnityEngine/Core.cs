// Stand-in for Unity's object model: Object, GameObject, components, the Transform
// hierarchy, MonoBehaviour messages, Time and the frame loop (Engine.Frame), run by the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b) { return IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return id; }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        /// <summary>Done at the end of the frame, or t seconds later.</summary>
        public static void Destroy(Object obj, float t) { if (!IsNull(obj)) Engine.pendingDestroys.Add(new KeyValuePair<float, Object>(Time.time + t, obj)); }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Engine.objects.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components).OfType<T>().Where(c => c != null).ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            // Only a GameObject or Component original is handled in this stub. Any other Object
            // gives a NullReferenceException, whereas Unity's Instantiate also clones other
            // Objects such as ScriptableObjects.
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            foreach (Object made in map.Values) made.Remap(map);
            copy.transform.localPosition = source.transform.position;
            copy.transform.localRotation = source.transform.rotation;
            copy.Activate();
            return (T)map[original];
        }

        // Points every reference at an original of the copied hierarchy to its copy; assets stay shared.
        internal virtual void Remap(Dictionary<Object, Object> map)
        {
            for (Type t = GetType(); t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(this);
                    if (v is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(this, mapped);
                    else if (v is Object[] arr && arr.Any(e => e != null && map.ContainsKey(e)))
                    {
                        Array fresh = (Array)arr.Clone();
                        for (int i = 0; i < arr.Length; i++) if (arr[i] != null && map.TryGetValue(arr[i], out mapped)) fresh.SetValue(mapped, i);
                        f.SetValue(this, fresh);
                    }
                }
            }
        }

        // A copy with its own identity that has not yet been woken.
        internal Object ShallowCopy()
        {
            Object o = (Object)MemberwiseClone();
            o.id = ++nextId;
            o.destroyed = false;
            if (o is Component c) c.awoken = c.started = c.onEnabled = false;
            return o;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        bool active = true;
        public int layer { get; set; }
        public Transform transform { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            Engine.objects.Add(this);
        }

        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public void SetActive(bool value)
        {
            if (value == active) return;
            if (!value) ForHierarchy(c => c.Deactivate());
            active = value;
            if (value) Activate();
        }

        // Awake and OnEnable for every component of the hierarchy that is now live.
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray()) c.Wake();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Activate();
        }

        void ForHierarchy(Action<Component> act)
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray()) act(c);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.ForHierarchy(act);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(need.type) == null) AddComponent(need.type);
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(c => type.IsInstanceOfType(c) && c != null); }
        public T GetComponentInChildren<T>() { return transform.GetComponentInChildren<T>(); }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(name) { layer = layer, active = active, hideFlags = hideFlags };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component c in components)
            {
                if (c is Transform || c == null) continue;
                Component made = (Component)c.ShallowCopy();
                made.gameObject = copy;
                copy.components.Add(made);
                map[c] = made;
            }
            foreach (Transform child in transform.children) child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            bool live = activeInHierarchy;
            foreach (Component c in components.ToArray()) c.Remove(live);
            transform.SetParent(null, false);
            destroyed = true;
            Engine.objects.Remove(this);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        internal bool awoken, started, onEnabled;

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>()
        {
            T found = gameObject.GetComponent<T>();
            if (found != null) return found;
            foreach (Transform child in transform.children) { found = child.GetComponentInChildren<T>(); if (found != null) return found; }
            return default(T);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) { T found = t.gameObject.GetComponent<T>(); if (found != null) return found; }
            return default(T);
        }

        internal virtual bool Live { get { return gameObject.activeInHierarchy; } }
        internal void Wake()
        {
            if (!awoken) { awoken = true; Engine.Send(this, "Awake"); if (destroyed) return; }
            if (Live && !onEnabled) { onEnabled = true; Engine.Send(this, "OnEnable"); }
        }
        internal void Deactivate() { if (onEnabled) { onEnabled = false; Engine.Send(this, "OnDisable"); } }
        internal void Remove(bool live)
        {
            if (destroyed) return;
            if (live) Deactivate();
            if (awoken) Engine.Send(this, "OnDestroy");
            destroyed = true;
            gameObject.components.Remove(this);
        }
        /// <summary>
        /// Destroying a Transform removes its whole GameObject in this stub, whereas Unity refuses
        /// to destroy a Transform component and logs an error.
        /// </summary>
        internal override void DestroyNow() { if (this is Transform) gameObject.DestroyNow(); else Remove(gameObject.activeInHierarchy); }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                if (!awoken || !gameObject.activeInHierarchy) return;
                if (value) Wake(); else Deactivate();
            }
        }
        public bool isActiveAndEnabled { get { return isEnabled && gameObject.activeInHierarchy; } }
        internal override bool Live { get { return isEnabled && base.Live; } }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        Vector3 localPos, scale = Vector3.one;
        Quaternion localRot = Quaternion.identity;

        public Transform parent { get { return parentTransform; } }
        public Transform root { get { Transform t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public bool IsChildOf(Transform other) { for (Transform t = this; t != null; t = t.parentTransform) if (t == other) return true; return false; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 lossy = lossyScale;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
                Vector3 ps = newParent != null ? newParent.lossyScale : Vector3.one;
                scale = new Vector3(lossy.x / ps.x, lossy.y / ps.y, lossy.z / ps.z);
            }
        }

        public Vector3 localPosition { get { return localPos; } set { localPos = value; } }
        public Quaternion localRotation { get { return localRot; } set { localRot = value; } }
        public Vector3 localScale { get { return scale; } set { scale = value; } }

        public Vector3 position
        {
            get { return parentTransform == null ? localPos : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPos); }
            set { localPos = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }
        public Quaternion rotation
        {
            get { return parentTransform == null ? localRot : parentTransform.rotation * localRot; }
            set { localRot = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }
        public Vector3 lossyScale
        {
            get { Vector3 p = parentTransform == null ? Vector3.one : parentTransform.lossyScale; return new Vector3(p.x * scale.x, p.y * scale.y, p.z * scale.z); }
        }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public Matrix4x4 localToWorldMatrix
        {
            get { Matrix4x4 own = Matrix4x4.TRS(localPos, localRot, scale); return parentTransform == null ? own : parentTransform.localToWorldMatrix * own; }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
    }

    public class Camera : Behaviour { }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine("[Info   : Unity] " + message); }
        public static void LogWarning(object message) { Console.WriteLine("[Warning: Unity] " + message); }
        public static void LogError(object message) { Console.WriteLine("[Error  : Unity] " + message); }
        public static void LogException(Exception e) { LogError(e); }
    }

    /// <summary>The host's handle on the engine: one call of Frame runs one frame.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<KeyValuePair<float, Object>> pendingDestroys = new List<KeyValuePair<float, Object>>();
        static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();

        public static IEnumerable<GameObject> Objects { get { return objects.Where(g => !g.destroyed).ToList(); } }

        internal static void Send(Component c, string message)
        {
            if (!(c is MonoBehaviour)) return;
            MethodInfo m = Message(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static MethodInfo Message(Type type, string message)
        {
            string key = type.FullName + ":" + message;
            if (messages.TryGetValue(key, out MethodInfo m)) return m;
            for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[key] = m;
        }

        static List<MonoBehaviour> LiveBehaviours()
        {
            return objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled && b.awoken).ToList();
        }

        /// <summary>Runs one frame of dt seconds: Start, Update, LateUpdate, the render event, then the frame's destroys.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            // realtimeSinceStartup only advances by the frame's dt here, so it stays equal to game
            // time, while in Unity it measures real elapsed time.
            Time.realtimeSinceStartup += dt;
            InputSystem.InputSystem.Update();
            foreach (MonoBehaviour b in LiveBehaviours()) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in LiveBehaviours()) if (b.started && b.isActiveAndEnabled) Send(b, "Update");
            foreach (MonoBehaviour b in LiveBehaviours()) if (b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");
            Rendering.RenderPipelineManager.Render(Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToList());
            // Due destroys run after the render event in this stub, while Unity completes delayed
            // destruction before rendering.
            foreach (var due in pendingDestroys.Where(p => p.Key <= Time.time + 1e-5f).ToList())
            {
                pendingDestroys.Remove(due);
                if (due.Value) due.Value.DestroyNow();
            }
        }

        /// <summary>Runs frames at 60 a second for the given time.</summary>
        public static void Run(float seconds)
        {
            for (int i = Mathf.RoundToInt(seconds * 60f); i > 0; i--) Frame();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene { }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Host side: a single-mode load drops every object not kept with DontDestroyOnLoad.</summary>
        public static Scene LoadScene(string name)
        {
            // The scene changes at once in this stub: the name is ignored, no objects are loaded,
            // and sceneLoaded fires before the call returns. Unity's LoadScene completes on the
            // next frame and returns void.
            foreach (GameObject g in Engine.Objects) if (g.transform.parent == null && !g.keepOnLoad) g.DestroyNow();
            Scene scene = new Scene();
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
            return scene;
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        internal static void Render(List<Camera> cameras) { beginContextRendering?.Invoke(new ScriptableRenderContext(), cameras); }
    }
}
