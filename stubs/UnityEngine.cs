// Stand-in for the Unity engine (UnityEngine), which cannot be had here: only the members that the plugin and
// the example call. The host advances Time itself, and GUI.Box draws nothing but keeps the last box shown.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    public class MonoBehaviour : Object
    {
        // The engine calls a behaviour's Awake, Update and OnGUI by name; the host does the same through this.
        public void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(this, null);
        }
    }

    public static class Time
    {
        public static float time;
        public static float unscaledTime;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }

        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }

        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }

        // The angle in degrees between two directions.
        public static float Angle(Vector3 from, Vector3 to)
        {
            float m = from.magnitude * to.magnitude;
            if (m == 0f) return 0f;
            double cos = (from.x * to.x + from.y * to.y + from.z * to.z) / m;
            return (float)(Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos))) * 180.0 / Math.PI);
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public enum TextAnchor { UpperLeft }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize = 12;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        // A plain measure: every character is 0.6 of the font size wide, every line 1.2 of it high.
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content.text ?? "").Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * fontSize * 0.6f + padding.left + padding.right,
                lines.Length * fontSize * 1.2f + padding.top + padding.bottom);
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();

        // What the last Box showed, for the host to print: nothing is drawn.
        public static Rect shownRect;
        public static string shownText;

        public static void Box(Rect position, string text, GUIStyle style)
        {
            shownRect = position;
            shownText = text;
        }
    }

    public static class Screen
    {
        public static int width = 1920;
    }
}
