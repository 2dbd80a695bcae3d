// Stand-in for the Unity engine (UnityEngine): the Random number helpers (a seeded System.Random).
using System;

namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_rng = new System.Random(Environment.TickCount);

        /// <summary>
        /// NextDouble never reaches 1, so value and the float Range never return their upper end;
        /// Unity treats both ends as inclusive.
        /// </summary>
        public static float value => (float)s_rng.NextDouble();

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return (int)(minInclusive + (long)(s_rng.NextDouble() * ((long)maxExclusive - minInclusive)));
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), phi = value * 2f * Mathf.PI, r = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3(r * (float)Math.Cos(phi), r * (float)Math.Sin(phi), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Cbrt(value);

        public static Vector2 insideUnitCircle
        {
            get
            {
                float phi = value * 2f * Mathf.PI, r = (float)Math.Sqrt(value);
                return new Vector2(r * (float)Math.Cos(phi), r * (float)Math.Sin(phi));
            }
        }

    }
}
