/*
 * Stand-in for the Unity engine: only the members that the plug-in, the example host and the tests
 * call. There is no renderer; GUI.Label and GUI.DrawTexture print one line each, so that a run shows
 * what would be painted. The host runs frames with GameObject.RunFrame and sets Time.time,
 * Screen.height and SystemInfo.graphicsDeviceType.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the few Unity types the plug-in and tests use: a GameObject keeps its components,
    /// runs Awake when one is added, and on each RunFrame runs Update and then OnGUI, found by
    /// name.
    /// </summary>
    public class Component
    {
        public GameObject gameObject;
        public Transform transform { get { return gameObject.transform; } }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout = true;
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class GameObject
    {
        public readonly Transform transform = new Transform();
        private readonly List<Component> m_components = new List<Component>();

        /// <summary>
        /// As the engine does: the component is attached and its Awake runs before this returns.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.gameObject = this;
            m_components.Add(c);
            // Only Awake runs here; Unity also calls OnEnable at this point and Start before the
            // first Update, and this stub calls neither.
            Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in m_components)
                if (c is T t) return t;
            return null;
        }

        /// <summary>
        /// One frame: Update on each enabled component, then OnGUI on each one still enabled.
        /// </summary>
        public void RunFrame()
        {
            foreach (var c in m_components.ToArray()) if (IsOn(c)) Call(c, "Update");
            // Unity calls OnGUI several times a frame, once per GUI event; this stub calls it
            // once, so each draw prints one line.
            foreach (var c in m_components.ToArray()) if (IsOn(c)) Call(c, "OnGUI");
        }

        private static bool IsOn(Component c)
        {
            return !(c is Behaviour b) || b.enabled;
        }

        // The engine finds these messages by name, private ones included.
        private static void Call(Component c, string message)
        {
            var m = c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null) return;
            // An exception ends the rest of this frame and reaches the host; Unity logs it and
            // goes on with the other components.
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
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
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp(t, 0f, 1f);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public override string ToString()
        {
            return "RGBA(" + GUI.F(r) + ", " + GUI.F(g) + ", " + GUI.F(b) + ", " + GUI.F(a) + ")";
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public override string ToString()
        {
            return "(x " + GUI.F(x) + ", y " + GUI.F(y) + ", w " + GUI.F(width) + ", h " + GUI.F(height) + ")";
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
    }

    public static class Time
    {
        public static float time;
    }

    public static class Screen
    {
        public static int height = 1080;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Direct3D11;
    }

    public class Texture
    {
    }

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Texture
    {
        private readonly int m_width;
        private readonly Color[] m_pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            m_width = width;
            m_pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) { m_pixels[y * m_width + x] = color; }
        // Uploads to the GPU in the engine; there is none here.
        public void Apply() { }
    }

    public enum TextAnchor { MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum ScaleMode { StretchToFill }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();
        public bool richText = true;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            richText = other.richText;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white;

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Console.WriteLine("GUI.Label " + position + " size " + style.fontSize + " \"" + text + "\"");
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
                                       Color color, float borderWidth, float borderRadius)
        {
            Console.WriteLine("GUI.DrawTexture " + position + " " + color + " radius " + F(borderRadius));
        }

        internal static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// The rectangle on screen in pixels, y up.
        /// </summary>
        public Rect rect;

        /// <summary>
        /// Unity gives world-space corners from the transform and canvas; here they are the rect
        /// itself, in the same order: bottom-left, top-left, top-right, bottom-right.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            corners[0] = new Vector3(rect.x, rect.y, 0);
            corners[1] = new Vector3(rect.x, rect.y + rect.height, 0);
            corners[2] = new Vector3(rect.x + rect.width, rect.y + rect.height, 0);
            corners[3] = new Vector3(rect.x + rect.width, rect.y, 0);
        }
    }
}

namespace UnityEngine.UI
{
    public class RawImage
    {
        public RectTransform rectTransform = new RectTransform();
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4 }
}
