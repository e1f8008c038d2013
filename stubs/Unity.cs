// Stand-in of Unity (UnityEngine): only the members the mod calls, for running it without the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        /// <summary>
        /// Prints as (r, g, b, a) with at most two decimals, so white gives (1, 1, 1, 1), whereas
        /// Unity's Color prints as RGBA with three decimals.
        /// </summary>
        public override string ToString() => $"({r:0.##}, {g:0.##}, {b:0.##}, {a:0.##})";
    }

    public class Texture2D
    {
        public string name;
    }

    public enum TextAnchor { UpperLeft, MiddleLeft }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
        public static float Clamp(float value, float min, float max) => value < min ? min : (value > max ? max : value);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    /// <summary>Groups shift the rects drawn inside them by the group's position.</summary>
    public static class GUI
    {
        private static readonly Stack<Vector2> offsets = new Stack<Vector2>();

        public static Vector2 Offset => offsets.Count > 0 ? offsets.Peek() : Vector2.zero;

        /// <summary>
        /// This only shifts later rects, where Unity's group also clips what falls outside it.
        /// </summary>
        public static void BeginGroup(Rect position)
        {
            Vector2 o = Offset;
            offsets.Push(new Vector2(o.x + position.x, o.y + position.y));
        }

        public static void EndGroup()
        {
            if (offsets.Count > 0) offsets.Pop();
        }

        public static void ResetGroups() => offsets.Clear();
    }
}
