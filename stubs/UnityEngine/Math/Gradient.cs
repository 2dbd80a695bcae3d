// Stand-in for the Unity engine (UnityEngine): the Gradient math type.
using System;

namespace UnityEngine
{
    [Serializable]
    public class Gradient : IEquatable<Gradient>
    {
        [SerializeField] GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set => m_ColorKeys = Sorted(value ?? new GradientColorKey[0], k => k.time);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set => m_AlphaKeys = Sorted(value ?? new GradientAlphaKey[0], k => k.time);
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        static T[] Sorted<T>(T[] keys, Func<T, float> time)
        {
            var copy = (T[])keys.Clone();
            Array.Sort(copy, (p, q) => time(p).CompareTo(time(q)));
            return copy;
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            var ck = m_ColorKeys;
            if (ck.Length > 0)
            {
                int i = Segment(ck.Length, k => ck[k].time, time, out float s);
                c = i < 0 ? ck[0].color : i >= ck.Length - 1 ? ck[ck.Length - 1].color
                    : Color.LerpUnclamped(ck[i].color, ck[i + 1].color, s);
            }
            float alpha = 1f;
            var ak = m_AlphaKeys;
            if (ak.Length > 0)
            {
                int i = Segment(ak.Length, k => ak[k].time, time, out float s);
                alpha = i < 0 ? ak[0].alpha : i >= ak.Length - 1 ? ak[ak.Length - 1].alpha
                    : ak[i].alpha + (ak[i + 1].alpha - ak[i].alpha) * s;
            }
            c.a = alpha;
            return c;
        }

        static int Segment(int count, Func<int, float> time, float t, out float s)
        {
            s = 0f;
            if (t <= time(0)) return -1;
            for (int i = 0; i < count - 1; i++)
            {
                float t0 = time(i), t1 = time(i + 1);
                if (t <= t1)
                {
                    s = t1 > t0 ? (t - t0) / (t1 - t0) : 1f;
                    return i;
                }
            }
            return count - 1;
        }

        public bool Equals(Gradient other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            if (m_ColorKeys.Length != other.m_ColorKeys.Length || m_AlphaKeys.Length != other.m_AlphaKeys.Length) return false;
            for (int i = 0; i < m_ColorKeys.Length; i++)
                if (!m_ColorKeys[i].color.Equals(other.m_ColorKeys[i].color) || m_ColorKeys[i].time != other.m_ColorKeys[i].time) return false;
            for (int i = 0; i < m_AlphaKeys.Length; i++)
                if (m_AlphaKeys[i].alpha != other.m_AlphaKeys[i].alpha || m_AlphaKeys[i].time != other.m_AlphaKeys[i].time) return false;
            return true;
        }

        public override bool Equals(object o) => o is Gradient g && Equals(g);
        public override int GetHashCode() => m_ColorKeys.Length * 31 + m_AlphaKeys.Length;
    }
}
