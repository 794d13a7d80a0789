// Stand-in for the Unity engine (UnityEngine): objects, components, the frame loop that calls
// Awake, Update and OnDestroy by reflection, coroutines, time and the few value types the plugin uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Object, == is not overridden here, so a destroyed object does not compare
    /// equal to null.
    /// </summary>
    public class Object
    {
        static readonly List<Object> Live = new List<Object>();
        public string name { get; set; }
        public Object() { Live.Add(this); }
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays) { return original.Clone(parent); }
        /// <summary>
        /// Destroying a component here takes down its whole GameObject, and does so at once,
        /// whereas Unity removes only that component and waits until the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go == null) { Live.Remove(obj); return; }
            go.SetActive(false);
            go.transform.parent?.Children.Remove(go.transform);
            foreach (Component c in go.Components) { Engine.Remove(c); Live.Remove(c); }
            Live.Remove(go);
        }
        internal static Object[] All(Type type) { return Live.Where(type.IsInstanceOfType).ToArray(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        bool _active = true;
        public Transform transform { get; private set; }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            foreach (Component c in Components) c.OnActiveChanged(value);
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            if (c is MonoBehaviour behaviour) Engine.Add(behaviour);
            return c;
        }
        public Component GetComponent(Type type) { return Components.FirstOrDefault(type.IsInstanceOfType); }
        public T GetComponent<T>() { return Components.OfType<T>().FirstOrDefault(); }
        /// <summary>
        /// Unlike Unity's Instantiate, the copied components are shallow member copies that are
        /// never registered with Engine, so they get no Awake or Update, and child transforms are
        /// not copied.
        /// </summary>
        internal GameObject Clone(Transform parent)
        {
            GameObject copy = new GameObject(name + "(Clone)", transform.GetType());
            copy._active = _active;
            foreach (Component c in Components) if (!(c is Transform)) copy.Components.Add(c.CloneFor(copy));
            if (transform is RectTransform from) { RectTransform to = (RectTransform)copy.transform; to.anchorMin = from.anchorMin; to.anchorMax = from.anchorMax; to.pivot = from.pivot; to.sizeDelta = from.sizeDelta; to.anchoredPosition = from.anchoredPosition; }
            copy.transform.parent = parent;
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(string type) { return gameObject.Components.FirstOrDefault(c => c.GetType().Name == type); }
        internal virtual void OnActiveChanged(bool active) { }
        internal virtual Component CloneFor(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent
        {
            get { return _parent; }
            set { _parent?.Children.Remove(this); _parent = value; value?.Children.Add(this); }
        }
        public void SetAsLastSibling() { if (_parent != null) { _parent.Children.Remove(this); _parent.Children.Add(this); } }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
    }

    public sealed class Canvas : Component { }

    public sealed class CanvasRenderer : Component
    {
        public Color Color { get; private set; } = Color.white;
        public void SetColor(Color color) { Color = color; }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// The first step runs at the next Frame, not at once as in Unity.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) { Engine.Start(this, routine); }
        public void StopAllCoroutines() { Engine.Stop(this); }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float seconds) { Seconds = seconds; }
    }

    public sealed class TextAsset : Object
    {
        public string text { get; }
        public TextAsset(string text) { this.text = text; }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) { return Object.All(type); }
    }

    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup { get { return (float)Clock.Elapsed.TotalSeconds; } }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Max(float a, float b) { return a > b ? a : b; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f, 1f); } }
        public override string ToString() { return FormattableString.Invariant($"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})"); }
    }

    // The frame loop: Awake on AddComponent, Update each frame, coroutines after, OnDestroy on quit.
    public static class Engine
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<Routine> Routines = new List<Routine>();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        sealed class Routine { internal MonoBehaviour Owner; internal IEnumerator Body; internal float ResumeAt; }

        internal static void Add(MonoBehaviour behaviour)
        {
            Behaviours.Add(behaviour);
            Call(behaviour, "Awake");
        }
        internal static void Remove(Component component)
        {
            if (component is MonoBehaviour behaviour && Behaviours.Remove(behaviour)) { Stop(behaviour); Call(behaviour, "OnDestroy"); }
        }
        internal static void Start(MonoBehaviour owner, IEnumerator body) { Routines.Add(new Routine { Owner = owner, Body = body }); }
        internal static void Stop(MonoBehaviour owner) { Routines.RemoveAll(r => r.Owner == owner); }

        public static void Frame()
        {
            // Update runs and coroutines step whatever the GameObject's active state, whereas
            // Unity skips inactive objects and stops their coroutines.
            foreach (MonoBehaviour behaviour in Behaviours.ToArray()) Call(behaviour, "Update");
            foreach (Routine routine in Routines.ToArray())
            {
                if (Time.realtimeSinceStartup < routine.ResumeAt || !Routines.Contains(routine)) continue;
                bool more;
                try { more = routine.Body.MoveNext(); }
                catch (Exception e) { Console.WriteLine("[Error:Engine] " + e); more = false; }
                if (!more) { Routines.Remove(routine); continue; }
                // Only WaitForSecondsRealtime delays a routine here; any other yielded value,
                // including a nested IEnumerator, resumes on the next frame, where Unity would
                // first run the nested routine to its end.
                if (routine.Body.Current is WaitForSecondsRealtime wait) routine.ResumeAt = Time.realtimeSinceStartup + wait.Seconds;
            }
        }

        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in Behaviours.ToArray()) Object.Destroy(behaviour.gameObject);
        }

        static void Call(MonoBehaviour behaviour, string message)
        {
            MethodInfo method;
            if (!Messages.TryGetValue((behaviour.GetType(), message), out method)) Messages[(behaviour.GetType(), message)] = method = behaviour.GetType().GetMethod(message, Any, null, Type.EmptyTypes, null);
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error:Engine] " + message + ": " + e.InnerException); }
        }
    }
}
