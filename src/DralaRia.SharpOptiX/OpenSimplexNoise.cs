using System;
using System.Collections.Generic;
using System.Linq;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Smooth gradient noise over the simplex lattice in 2, 3 and 4 dimensions, in [-1, 1].
    /// The gradients at the lattice points are chosen by a permutation made from the seed:
    /// the same seed gives the same noise at the same point.
    /// </summary>
    public class OpenSimplexNoise
    {
        // Squared radius of the kernel around each lattice point: the height of a lattice simplex,
        // so a kernel ends where the simplices touching its point end and the noise is continuous.
        const double R2 = 0.5;

        // 1 / the largest sum over the corners of (R2 - d2)^4 |d| inside a simplex, for 2, 3 and 4 dimensions
        // (rounded down): with unit gradients the noise can not leave [-1, 1].
        static readonly double[] _scale = { 0.0, 0.0, 99.2, 107.6, 108.5 };

        // Unit gradients: the directions to the cube's corners and edge midpoints (one zero at most).
        static readonly double[][][] _gradients = { null, null, Gradients(2), Gradients(3), Gradients(4) };

        /// <summary>
        /// The permutation is stored twice: (x &amp; 255) + h, with h below 256, stays within 511
        /// without a second mask.
        /// </summary>
        readonly int[] _perm = new int[512];

        public OpenSimplexNoise(long seed)
        {
            int[] p = Enumerable.Range(0, 256).ToArray();
            // A negative seed is used as its unsigned bit pattern.
            ulong s = (ulong)seed;
            // Fisher–Yates shuffle driven by a 64-bit linear congruential step. The high bits (s
            // >> 33) are used because the low bits of a power-of-two-modulus generator cycle
            // quickly.
            for (int i = 255; i > 0; i--)
            {
                s = s * 6364136223846793005UL + 1442695040888963407UL;
                int j = (int)((s >> 33) % (ulong)(i + 1));
                (p[i], p[j]) = (p[j], p[i]);
            }
            for (int i = 0; i < 512; i++)
                _perm[i] = p[i & 255];
        }

        public double Evaluate(double x, double y)
        {
            return Noise(stackalloc double[] { x, y });
        }

        public double Evaluate(double x, double y, double z)
        {
            return Noise(stackalloc double[] { x, y, z });
        }

        public double Evaluate(double x, double y, double z, double w)
        {
            return Noise(stackalloc double[] { x, y, z, w });
        }

        static double[][] Gradients(int n)
        {
            var g = new List<double[]>();
            // The candidates are all 3^n vectors with components -1, 0 and 1. Keeping those with
            // at most one zero gives 8, 20 and 48 gradients for n = 2, 3 and 4, and drops the zero
            // vector before its length of 0 is divided by.
            for (int c = 0; c < (int)Math.Pow(3, n); c++)
            {
                double[] v = new double[n];
                for (int i = 0, k = c; i < n; i++, k /= 3)
                    v[i] = k % 3 - 1;
                double l = Math.Sqrt(v.Sum(a => a * a));
                if (v.Count(a => a == 0.0) <= 1)
                    g.Add(v.Select(a => a / l).ToArray());
            }
            return g.ToArray();
        }

        double Noise(Span<double> p)
        {
            int n = p.Length;
            // Skew and unskew factors: for n = 2, f = (√3 - 1)/2 ≈ 0.366 and g = (3 - √3)/6 ≈
            // 0.211.
            double f = (Math.Sqrt(n + 1) - 1) / n, g = (1 - 1 / Math.Sqrt(n + 1)) / n;
            Span<int> cell = stackalloc int[n];
            Span<int> rank = stackalloc int[n];
            Span<double> d0 = stackalloc double[n];

            // skew to the hypercubic lattice: the cell, and the offset from its origin in world space
            double s = 0.0, t = 0.0;
            for (int i = 0; i < n; i++)
                s += p[i];
            s *= f;
            for (int i = 0; i < n; i++)
            {
                // Floor rather than a cast, so negative coordinates fall in the cell below: -0.3
                // goes to -1, not 0.
                cell[i] = (int)Math.Floor(p[i] + s);
                t += cell[i];
            }
            t *= g;
            for (int i = 0; i < n; i++)
                d0[i] = p[i] - cell[i] + t;

            // the simplex: its k-th corner steps by 1 along the k largest offsets
            for (int i = 0; i < n; i++)
            {
                // Ties are broken by index, so the ranks always form a permutation of 0..n-1 and
                // every corner is well defined.
                rank[i] = 0;
                for (int j = 0; j < n; j++)
                    if (d0[j] > d0[i] || (d0[j] == d0[i] && j < i))
                        rank[i]++;
            }

            double[][] grads = _gradients[n];
            double sum = 0.0;
            for (int k = 0; k <= n; k++)
            {
                int h = 0;
                for (int i = n - 1; i >= 0; i--)
                    h = _perm[((cell[i] + (rank[i] < k ? 1 : 0)) & 255) + h];
                // h lies in 0..255 and the table holds 8, 20 or 48 gradients, so the modulus picks
                // some of them slightly more often.
                double[] gr = grads[h % grads.Length];
                double d2 = 0.0, dot = 0.0;
                for (int i = 0; i < n; i++)
                {
                    // Offset to corner k: subtract its unit steps, then add back the unskew of k
                    // steps, which is k * g per axis.
                    double d = d0[i] - (rank[i] < k ? 1 : 0) + k * g;
                    d2 += d * d;
                    dot += gr[i] * d;
                }
                double a = R2 - d2;
                // Corners farther away than the kernel radius add nothing.
                if (a > 0.0)
                {
                    a *= a;
                    sum += a * a * dot;
                }
            }
            return _scale[n] * sum;
        }
    }
}
