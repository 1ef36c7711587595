using System;
using System.Linq;
using System.Numerics;

namespace DralaRia.SharpOptiX
{
    public static class Colors
    {
        /// <summary>
        /// Tone correction curve: the monotone cubic through the control points (x, y in [0, range]),
        /// anchored at (0, 0) and (range, range) where the points do not reach the ends, sampled at
        /// nCurvePoints inputs evenly spaced over [0, range]; the values are normalized to [0, 1].
        /// </summary>
        public static float[] CorrectionCurve(Vector2[] ctrlPoints, int nCurvePoints, float range)
        {
            // X values must be distinct, because equal X gives a zero-width segment that divides
            // by zero below.
            var p = ctrlPoints.OrderBy(c => c.X).ToList();
            // Missing ends are anchored at (0,0) and (range,range), so sampling covers [0, range].
            if (p.Count == 0 || p[0].X > 0f)
                p.Insert(0, Vector2.Zero);
            if (p[p.Count - 1].X < range)
                p.Add(new Vector2(range));

            // Fritsch-Carlson tangents: no overshoot between the points
            int n = p.Count;
            float[] d = new float[n - 1];
            float[] m = new float[n];
            for (int k = 0; k < n - 1; k++)
                d[k] = (p[k + 1].Y - p[k].Y) / (p[k + 1].X - p[k].X);
            m[0] = d[0];
            m[n - 1] = d[n - 2];
            for (int k = 1; k < n - 1; k++)
                m[k] = d[k - 1] * d[k] > 0f ? 0.5f * (d[k - 1] + d[k]) : 0f;
            for (int k = 0; k < n - 1; k++)
            {
                if (d[k] == 0f)
                {
                    m[k] = m[k + 1] = 0f;
                    continue;
                }
                float a = m[k] / d[k], b = m[k + 1] / d[k], s = a * a + b * b;
                // Fritsch-Carlson limit: when a²+b² exceeds 9, (a, b) is scaled back onto radius
                // 3, which keeps the segment monotone.
                if (s > 9f)
                {
                    float t = 3f / MathF.Sqrt(s);
                    m[k] = t * a * d[k];
                    m[k + 1] = t * b * d[k];
                }
            }

            float[] curve = new float[nCurvePoints];
            int j = 0;
            for (int i = 0; i < nCurvePoints; i++)
            {
                // Samples are evenly spaced: 5 samples over range 255 give x = 0, 63.75, 127.5,
                // 191.25 and 255.
                float x = nCurvePoints > 1 ? range * i / (nCurvePoints - 1) : 0f;
                // j only moves forward because x increases, and it stops at the last segment.
                while (j < n - 2 && x > p[j + 1].X)
                    j++;
                float h = p[j + 1].X - p[j].X, u = (x - p[j].X) / h, u2 = u * u, u3 = u2 * u;
                float y = (2f * u3 - 3f * u2 + 1f) * p[j].Y + (u3 - 2f * u2 + u) * h * m[j]
                    + (-2f * u3 + 3f * u2) * p[j + 1].Y + (u3 - u2) * h * m[j + 1];
                curve[i] = y / range;
            }
            return curve;
        }
    }
}
