// Stand-in for the game engine: only the members that the plug-in, the game stand-in and the host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>A point or direction in 3D space.</summary>
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
        }
    }

    /// <summary>A point or direction in 2D space.</summary>
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float magnitude => MathF.Sqrt(x * x + y * y);

        public static float Distance(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y).magnitude;
    }

    /// <summary>A colour with red, green, blue and alpha from 0 to 1.</summary>
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    /// <summary>Float helpers.</summary>
    public static class Mathf
    {
        public const float Rad2Deg = 180f / MathF.PI;

        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float f) => MathF.Abs(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
    }

    /// <summary>
    /// Base of everything in the scene. There is no == overload: a destroyed object only turns
    /// false through the implicit bool conversion.
    /// </summary>
    public class Object
    {
        /// <summary>Every live component, in the order they were attached.</summary>
        internal static readonly List<Component> Live = new List<Component>();

        public string name;

        internal bool destroyed;

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        /// <summary>Copies a GameObject with all its components (Awake is called on the copied behaviours).</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)(Object)CloneGameObject((GameObject)(Object)original);
        }

        private static GameObject CloneGameObject(GameObject original)
        {
            GameObject copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = original.transform.position;
            foreach (Component component in original.components)
            {
                copy.Attach(component.Clone());
            }
            foreach (Component component in copy.components.ToArray())
            {
                (component as MonoBehaviour)?.Call("Awake");
            }
            return copy;
        }

        /// <summary>
        /// Destroys at once: a GameObject takes its components with it; a behaviour gets OnDestroy.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o)
            {
                return;
            }
            o.destroyed = true;
            if (o is GameObject gameObject)
            {
                foreach (Component component in gameObject.components.ToArray())
                {
                    Destroy(component);
                }
                return;
            }
            Component destroyed = (Component)o;
            Live.Remove(destroyed);
            destroyed.gameObject.components.Remove(destroyed);
            (destroyed as MonoBehaviour)?.Call("OnDestroy");
        }

        /// <summary>Live components of type T.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Live.OfType<T>().ToArray();
        }
    }

    /// <summary>A thing in the scene: a name, a transform and components.</summary>
    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform();
        }

        public Transform transform { get; }

        /// <summary>First live component assignable to T, else default.</summary>
        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T match && component)
                {
                    return match;
                }
            }
            return default;
        }

        /// <summary>Attaches a new component; a behaviour is registered for frames and gets Awake.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Attach(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            Live.Add(component);
        }
    }

    /// <summary>Where a GameObject is.</summary>
    public class Transform
    {
        public Vector3 position;
    }

    /// <summary>A part attached to a GameObject.</summary>
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>Field-by-field copy, used by Instantiate.</summary>
        internal Component Clone()
        {
            return (Component)MemberwiseClone();
        }
    }

    /// <summary>
    /// A component with a script: its Awake, Update, LateUpdate and OnDestroy methods (any access,
    /// no parameters) are found by name and called by the engine.
    /// </summary>
    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls the named lifecycle method if the runtime type (or a base) declares one.</summary>
        internal void Call(string message)
        {
            Type type = GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(type, message)] = method;
            }
            method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    /// <summary>The host drives frames through this.</summary>
    public static class EngineLoop
    {
        /// <summary>
        /// One frame: advances the clock, then Update and LateUpdate on the live behaviours in the
        /// order they were added; one destroyed earlier in the frame is skipped.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            MonoBehaviour[] behaviours = Object.Live.OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour)
                {
                    behaviour.Call("Update");
                }
            }
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour)
                {
                    behaviour.Call("LateUpdate");
                }
            }
        }
    }

    /// <summary>The frame clock.</summary>
    public static class Time
    {
        public static float time;
        public static float deltaTime;
    }

    /// <summary>Which GUI control has keyboard focus (0 = none).</summary>
    public static class GUIUtility
    {
        public static int keyboardControl;
    }

    /// <summary>The mouse cursor.</summary>
    public static class Cursor
    {
        public static CursorLockMode lockState;
    }

    public enum CursorLockMode
    {
        None, Locked, Confined
    }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, LeftShift, LeftControl, LeftAlt, Return, Escape
    }

    /// <summary>Draws a line through points; here it only stores what it is given.</summary>
    public class LineRenderer : Component
    {
        private Vector3[] points = new Vector3[0];

        public Color startColor, endColor;
        public float startWidth, endWidth;
        public bool loop;

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, value);
        }

        /// <summary>Copies the first positionCount points.</summary>
        public void SetPositions(Vector3[] positions)
        {
            Vector3[] copy = new Vector3[points.Length];
            Array.Copy(positions, copy, Math.Min(positions.Length, copy.Length));
            points = copy;
        }

        public Vector3 GetPosition(int index) => points[index];
    }

    /// <summary>
    /// Immediate-mode GUI: records what is drawn as text lines and hands back the clicks and text
    /// the host gave for this pass.
    /// </summary>
    public static class GUILayout
    {
        /// <summary>What the last pass drew, one string per line.</summary>
        public static List<string> Drawn = new List<string>();

        private static List<string> row;
        private static readonly Dictionary<string, int> buttons = new Dictionary<string, int>();
        private static int fields;
        private static (string Label, int N)? pendingClick, click;
        private static Dictionary<int, string> pendingTexts = new Dictionary<int, string>(), texts = new Dictionary<int, string>();

        public static void Label(string text)
        {
            Add(text);
        }

        public static bool Button(string text)
        {
            buttons.TryGetValue(text, out int n);
            buttons[text] = ++n;
            Add("[" + text + "]");
            if (click == (text, n))
            {
                click = null;
                return true;
            }
            return false;
        }

        public static string TextField(string text)
        {
            int n = ++fields;
            if (texts.Remove(n, out string typed))
            {
                text = typed;
            }
            Add("[#" + n + " " + text + "]");
            return text;
        }

        public static void BeginHorizontal()
        {
            row = new List<string>();
        }

        public static void EndHorizontal()
        {
            Drawn.Add(string.Join("  ", row));
            row = null;
        }

        /// <summary>Host: the Nth button with this label (from 1, within one pass) returns true on the next pass.</summary>
        public static void Click(string label, int n = 1)
        {
            pendingClick = (label, n);
        }

        /// <summary>Host: the Nth text field returns this value on the next pass.</summary>
        public static void Type(int field, string value)
        {
            pendingTexts[field] = value;
        }

        /// <summary>Host: call before drawing; clears Drawn and makes the pending click and text current.</summary>
        public static void BeginPass()
        {
            Drawn.Clear();
            row = null;
            buttons.Clear();
            fields = 0;
            click = pendingClick;
            pendingClick = null;
            texts = pendingTexts;
            pendingTexts = new Dictionary<int, string>();
        }

        private static void Add(string item)
        {
            if (row != null)
            {
                row.Add(item);
            }
            else
            {
                Drawn.Add(item);
            }
        }
    }
}
