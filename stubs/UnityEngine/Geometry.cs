// Part of the engine stand-in: rectangles, colours, bounds, rays and planes.
using System;

namespace UnityEngine
{
    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new Vector2(width, height);
        public Vector2 min => new Vector2(xMin, yMin);

        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public override bool Equals(object other) => other is Rect r && this == r;
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;
    }

    /// <summary>
    /// No alpha channel in this stub, unlike Unity's Color32, so the conversion from Color below
    /// drops a.
    /// </summary>
    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;

        public Color32(byte r, byte g, byte b) { this.r = r; this.g = g; this.b = b; }

        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b));
        private static byte ToByte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
    }

    public struct Bounds
    {
        /// <summary>
        /// The size is ignored and no extents are kept, unlike Unity's Bounds.
        /// </summary>
        public Bounds(Vector3 center, Vector3 size) { this.center = center; }

        public Vector3 center { get; set; }
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }

        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
    }

    public struct Plane { }
}
