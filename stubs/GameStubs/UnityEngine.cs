// Stand-in for the Unity engine: objects with components, transforms, Find, Instantiate, Destroy,
// and a frame loop that runs Start and Update of every active MonoBehaviour. Like the engine, it
// logs an exception thrown in a callback, Update or async void handler and goes on. Nothing is drawn.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Il2CppInterop.Runtime.Injection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum RenderMode { ScreenSpaceOverlay }

    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Color(float r, float g, float b, float a = 1)
    {
        public float r = r, g = g, b = b, a = a;

        public static Color yellow => new(1, 0.92f, 0.016f);
        public static Color white => new(1, 1, 1);
    }

    public static class GUIUtility
    {
        /// <summary>The system clipboard; here a string in memory.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class Debug
    {
        public static void LogException(Exception exception) => Console.WriteLine($"[Error  :      Unity Log] {exception}");
    }

    /// <summary>
    /// Unlike UnityEngine.Object, == is not overloaded here, so a destroyed object does not compare
    /// equal to null.
    /// </summary>
    public class Object
    {
        string objectName;

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        /// <summary>There is only one scene here, so every object lasts already.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Only a GameObject can be copied here, because a component passed in fails the cast.
        /// Unity copies the component's whole object and returns the copy's matching component.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)(Object)GameObject.Copy((GameObject)(Object)original, null);

        /// <summary>
        /// Removal happens at once, and the children of a destroyed object stay listed and
        /// findable. Unity delays destruction to the end of the frame and destroys the children
        /// too.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is Component component)
                component.gameObject.components.Remove(component);
            else if (target is GameObject gameObject)
                lock (GameObject.all) GameObject.all.Remove(gameObject);
        }

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            lock (GameObject.all)
                return GameObject.all.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            lock (all) all.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component
        {
            if (typeof(T).IsSubclassOf(typeof(MonoBehaviour)) && typeof(T).Assembly != typeof(GameObject).Assembly && !ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(T)))
                throw new InvalidOperationException($"{typeof(T)} is not registered in Il2Cpp");

            // As in the engine, a second RectTransform is not added and null comes back.
            if (typeof(T) == typeof(RectTransform) && transform is RectTransform)
                return null;

            var component = (T)Activator.CreateInstance(typeof(T), true);
            if (component is RectTransform rect)
            {
                // A RectTransform takes the place of the plain Transform, in the same spot of the tree.
                var old = transform;
                rect.localPosition = old.localPosition;
                rect.gameObject = this;
                components[0] = rect;
                rect.SetParent(old.parent, false);
                old.SetParent(null, false);
                foreach (var child in old.children.ToArray())
                    child.SetParent(rect, false);
            }
            else Attach(component);
            component.OnAttached();
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Components on inactive children are included, unlike Unity's default, which skips them.
        /// </summary>
        public T[] GetComponentsInChildren<T>() where T : class =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        public static GameObject Find(string name)
        {
            // Only a whole object name matches here, whereas Unity's Find also takes a path such
            // as Parent/Child.
            lock (all) return all.FirstOrDefault(o => o.activeInHierarchy && o.name == name);
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        /// <summary>A copy of the object and its children, each with copies of its own components.</summary>
        internal static GameObject Copy(GameObject original, Transform parent)
        {
            var copy = new GameObject(parent == null ? original.name + "(Clone)" : original.name) { active = original.active, hideFlags = original.hideFlags };
            copy.components.Clear();
            // MemberwiseClone copies shallowly, so a copied component's fields still point at the
            // original objects. Unity's Instantiate remaps such references into the copied
            // hierarchy.
            foreach (var component in original.components)
                copy.Attach(component.Copy());
            if (parent != null)
                copy.transform.SetParent(parent, false);
            foreach (var child in original.transform.children)
                Copy(child.gameObject, copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        internal virtual void OnAttached() { }
        internal virtual Component Copy() => (Component)MemberwiseClone();
    }

    public class Transform : Component
    {
        internal List<Transform> children = new();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }

        public Vector3 position
        {
            // Position is only the sum of local offsets, whereas Unity also applies the parents'
            // rotation and scale.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
                position = world;
        }

        public Transform FindChild(string name) => children.FirstOrDefault(c => c.gameObject.name == name);

        internal override Component Copy()
        {
            var copy = (Transform)base.Copy();
            copy.parent = null;
            copy.children = new();
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    public class Canvas : Component
    {
        public RenderMode renderMode { get; set; }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) { }

        internal override Component Copy()
        {
            var copy = (MonoBehaviour)base.Copy();
            copy.started = false;
            return copy;
        }
    }

    /// <summary>
    /// The engine's main loop. Tick runs one frame: work posted to the main thread (continuations of
    /// awaits, async void exceptions), then Start once and Update of each behaviour on an active object.
    /// </summary>
    public static class FrameLoop
    {
        static readonly ConcurrentQueue<(SendOrPostCallback, object)> posted = new();

        public static SynchronizationContext Context { get; } = new MainThreadContext();

        public static void Tick()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            for (int count = posted.Count; count > 0 && posted.TryDequeue(out var work); count--)
                Run(() => work.Item1(work.Item2));

            // Only Start and Update are sent. Unity also sends Awake and OnEnable when a component
            // is added, LateUpdate each frame, and OnDestroy when it is destroyed.
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Run(() => Send(behaviour, "Start"));
                }
                Run(() => Send(behaviour, "Update"));
            }
        }

        static void Send(MonoBehaviour behaviour, string message) =>
            behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(behaviour, null);

        internal static void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e is TargetInvocationException { InnerException: { } inner } ? inner : e); }
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state) => posted.Enqueue((callback, state));
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; }

        /// <summary>A UI graphic needs a RectTransform, so one is added with it.</summary>
        internal override void OnAttached() => gameObject.AddComponent<RectTransform>();
    }

    public class Image : Graphic { }

    public class GraphicRaycaster : MonoBehaviour { }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft, Center }

    public class TMP_FontAsset : UnityEngine.Object { }

    /// <summary>Keeps its text, colour and size, so the host can print the screen.</summary>
    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; }
        public float m_fontSizeMin;
        public float m_maxFontSize;
        public TextAlignmentOptions alignment { get; set; }

        public void SetText(string value) => text = value;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
