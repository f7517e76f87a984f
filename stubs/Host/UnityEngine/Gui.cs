// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI (GUI.DrawTexture records what each
// Repaint drew in GUI.Drawn), Event, EventType, TextAnchor.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public struct DrawnItem { public string texture; public Rect rect; public Rect texCoords; public Color color; }

        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        // What the last completed Repaint drew, rects already transformed by GUI.matrix (bounding boxes).
        public static List<DrawnItem> Drawn { get; private set; } = new List<DrawnItem>();
        static List<DrawnItem> drawing;

        public static void DrawTexture(Rect position, Texture image) => DrawTextureWithTexCoords(position, image, new Rect(0, 0, 1, 1));
        /// <summary>
        /// Nothing reaches a screen: the call only records a bounding box, and only during the
        /// host's repaint pass with a Repaint event.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
            if (drawing == null || !image || Event.current == null || Event.current.type != EventType.Repaint) return;
            var m = matrix;
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (var (x, y) in new[] { (position.x, position.y), (position.x + position.width, position.y),
                                           (position.x, position.y + position.height), (position.x + position.width, position.y + position.height) })
            {
                float tx = m.m00 * x + m.m01 * y + m.m03, ty = m.m10 * x + m.m11 * y + m.m13;
                if (tx < x0) x0 = tx; if (tx > x1) x1 = tx; if (ty < y0) y0 = ty; if (ty > y1) y1 = ty;
            }
            drawing.Add(new DrawnItem { texture = image.name, rect = new Rect(x0, y0, x1 - x0, y1 - y0), texCoords = texCoords, color = color });
        }

        internal static void BeginRepaint() => drawing = new List<DrawnItem>();
        internal static void EndRepaint() { Drawn = drawing; drawing = null; }
        internal static void Clear() { Drawn = new List<DrawnItem>(); drawing = null; color = Color.white; matrix = Matrix4x4.identity; }
    }

    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Used }

    public class Event
    {
        public static Event current { get; internal set; }   // the event being dispatched to OnGUI
        public EventType type;
        public Vector2 mousePosition;   // GUI space, origin top-left
        public int button;
        public bool shift;
        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}
