// Stand-in for the game's API: the part of TaleWorlds.Library that ArcaneMagic calls.
using System;
using System.Collections.Generic;

namespace TaleWorlds.Library
{
    public static class BasePath
    {
        /// <summary>The game's root folder, set by the host.</summary>
        public static string Name { get; set; }
    }

    /// <summary>
    /// This stub has no alpha, unlike the game's Color, which also carries an Alpha channel.
    /// </summary>
    public struct Color
    {
        public float Red, Green, Blue;

        public Color(float red, float green, float blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public static Color White => new Color(1f, 1f, 1f);

        public Vec3 ToVec3() => new Vec3(Red, Green, Blue, -1f);
    }

    public struct Vec2
    {
        public float x, y;

        public Vec2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float Distance(Vec2 other) => (float)Math.Sqrt((x - other.x) * (x - other.x) + (y - other.y) * (y - other.y));
    }

    public struct Vec3
    {
        public float x, y, z, w;

        public Vec3(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public Vec2 AsVec2 => new Vec2(x, y);
    }

    public struct Mat3
    {
        public Vec3 s, f, u;

        public static Mat3 Identity => new Mat3 { s = new Vec3(1f, 0f, 0f, -1f), f = new Vec3(0f, 1f, 0f, -1f), u = new Vec3(0f, 0f, 1f, -1f) };
    }

    public struct MatrixFrame
    {
        public Mat3 rotation;
        public Vec3 origin;

        public MatrixFrame(Mat3 rotation, Vec3 origin)
        {
            this.rotation = rotation;
            this.origin = origin;
        }
    }

    public static class Extensions
    {
        /// <summary>A number in [0, 1).</summary>
        public static float NextFloat(this Random random) => random.Next(1 << 24) / (float)(1 << 24);

        /// <summary>A pick weighted by weightFunction; default when every weight is 0.</summary>
        public static T GetRandomElement<T>(this IReadOnlyList<T> list, Func<T, float> weightFunction)
        {
            float total = 0f;
            foreach (T element in list)
                total += weightFunction(element);
            float pick = new Random().NextFloat() * total;
            foreach (T element in list)
            {
                float weight = weightFunction(element);
                if (weight > 0f && pick < weight)
                    return element;
                pick -= weight;
            }
            return default(T);
        }
    }
}
