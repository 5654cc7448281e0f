// Part of the engine stand-in: float math helpers.
using System;

namespace UnityEngine
{
    public struct Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;
        public static readonly float Epsilon = float.Epsilon;

        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        /// <summary>
        /// Unlike Unity, where PerlinNoise can return values slightly below 0 or above 1, this stub
        /// clamps the result to 0..1 in its last step.
        /// </summary>
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int value) => Math.Abs(value);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Exp(float power) => MathF.Exp(power);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Acos(float f) => MathF.Acos(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Round(float f) => MathF.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;

        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);

        public static float DeltaAngle(float current, float target)
        {
            var delta = Repeat(target - current, 360f);
            if (delta > 180f) delta -= 360f;
            return delta;
        }

        public static float LerpAngle(float a, float b, float t) => a + DeltaAngle(a, b) * Clamp01(t);

        public static int NextPowerOfTwo(int value)
        {
            if (value <= 1) return 1;
            var p = 1;
            while (p < value) p <<= 1;
            return p;
        }

        // The nearest power of two (599 gives 512).
        public static int ClosestPowerOfTwo(int value)
        {
            if (value <= 1) return 1;
            var next = NextPowerOfTwo(value);
            var prev = next >> 1;
            return value - prev < next - value ? prev : next;
        }

        // Deterministic 2-D gradient noise, about 0..1.
        public static float PerlinNoise(float x, float y)
        {
            var xi = (int)MathF.Floor(x) & 255;
            var yi = (int)MathF.Floor(y) & 255;
            var xf = x - MathF.Floor(x);
            var yf = y - MathF.Floor(y);
            var u = Fade(xf);
            var v = Fade(yf);
            var aa = Perm[Perm[xi] + yi];
            var ab = Perm[Perm[xi] + yi + 1];
            var ba = Perm[Perm[xi + 1] + yi];
            var bb = Perm[Perm[xi + 1] + yi + 1];
            var x1 = LerpUnclamped(Grad(aa, xf, yf), Grad(ba, xf - 1f, yf), u);
            var x2 = LerpUnclamped(Grad(ab, xf, yf - 1f), Grad(bb, xf - 1f, yf - 1f), u);
            return Clamp01((LerpUnclamped(x1, x2, v) + 1f) * 0.5f);
        }

        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        private static float Grad(int hash, float x, float y)
        {
            switch (hash & 7)
            {
                case 0: return x + y;
                case 1: return -x + y;
                case 2: return x - y;
                case 3: return -x - y;
                case 4: return x;
                case 5: return -x;
                case 6: return y;
                default: return -y;
            }
        }

        private static readonly int[] Perm = BuildPermutation();

        private static int[] BuildPermutation()
        {
            var p = new int[512];
            var random = new System.Random(1234);
            var basis = new int[256];
            for (var i = 0; i < 256; i++) basis[i] = i;
            for (var i = 255; i > 0; i--)
            {
                var j = random.Next(i + 1);
                (basis[i], basis[j]) = (basis[j], basis[i]);
            }
            for (var i = 0; i < 512; i++) p[i] = basis[i & 255];
            return p;
        }
    }
}
