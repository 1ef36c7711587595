/*
 * Splits a simple polygon into triangles by ear clipping and returns vertex indices in threes. 3D
 * input is first projected onto the coordinate plane where it has the largest area. Triangulate
 * orders the vertices counter-clockwise by signed area, then repeatedly removes a vertex whose
 * corner forms a convex ear with no remaining vertex inside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DralaRia.SharpOptiX
{
    public class Triangulator
    {
        private List<Vector2> m_points = new List<Vector2>();

        public Triangulator(Vector2[] points)
        {
            m_points = new List<Vector2>(points);
        }

        /// <summary>
        /// Projects onto XY, XZ and YZ and keeps the projection with the largest absolute area,
        /// with ties going to XY and then XZ. A unit square at y = 5 in the XZ plane has area 0 in
        /// XY and YZ and area 1 in XZ, so XZ is used.
        /// </summary>
        public Triangulator(Vector3[] points)
        {
            Vector2[] v0 = new Vector2[points.Length];
            Vector2[] v1 = new Vector2[points.Length];
            Vector2[] v2 = new Vector2[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                v0[i] = new Vector2(points[i].X, points[i].Y);
                v1[i] = new Vector2(points[i].X, points[i].Z);
                v2[i] = new Vector2(points[i].Y, points[i].Z);
            }
            float a0 = Math.Abs(Area(v0));
            float a1 = Math.Abs(Area(v1));
            float a2 = Math.Abs(Area(v2));
            if (a0 >= a1 && a0 >= a2)
            {
                m_points = new List<Vector2>(v0);
            }
            else if (a1 >= a0 && a1 >= a2)
            {
                m_points = new List<Vector2>(v1);
            }
            else
            {
                m_points = new List<Vector2>(v2);
            }
        }

        public int[] Triangulate()
        {
            List<int> indices = new List<int>();
            int n = m_points.Count;
            if (n < 3)
            {
                return indices.ToArray();
            }

            // V is the working list of original indices; it is reversed when the signed area is
            // not positive, so clipping always walks counter-clockwise.
            int[] V = new int[n];
            if (0.0f < Area())
            {
                for (int v = 0; v < n; ++v)
                {
                    V[v] = v;
                }
            }
            else
            {
                for (int v = 0; v < n; ++v)
                {
                    V[v] = (n - 1) - v;
                }
            }

            int nv = n;

            // Gives up after 2 × nv tries without finding an ear, for example on self-intersecting
            // or degenerate input, and then returns the triangles found so far.
            int count = 2 * nv;
            for (int v = nv - 1; nv > 2;)
            {
                if (0 >= (count--))
                {
                    return indices.ToArray();
                }

                // u, v and w are three consecutive slots of V, wrapping at nv; the first candidate
                // is slots nv−1, 0 and 1.
                int u = v;
                if (nv <= u)
                {
                    u = 0;
                }
                v = u + 1;
                if (nv <= v)
                {
                    v = 0;
                }
                int w = v + 1;
                if (nv <= w)
                {
                    w = 0;
                }

                // When an ear is found, its triangle is recorded, the middle vertex is removed by
                // shifting V left, and the retry budget is reset; a simple polygon with n vertices
                // ends with n−2 triangles.
                if (Snip(u, v, w, nv, V))
                {
                    int a = V[u];
                    int b = V[v];
                    int c = V[w];
                    indices.Add(a);
                    indices.Add(b);
                    indices.Add(c);
                    for (int s = v, t = v + 1; t < nv; ++s, ++t)
                    {
                        V[s] = V[t];
                    }
                    nv--;
                    count = 2 * nv;
                }
            }

            // Reversing the index list reverses both the order of the triangles and the vertex
            // order within each one, so (a,b,c) comes out as (c,b,a).
            indices.Reverse();
            return indices.ToArray();
        }

        /// <summary>
        /// Shoelace formula giving signed area, positive for counter-clockwise order: the unit
        /// square (0,0),(1,0),(1,1),(0,1) sums to 2, which gives 1.
        /// </summary>
        private static float Area(Vector2[] points)
        {
            int n = points.Length;
            float a = 0.0f;
            for (int p = n - 1, q = 0; q < n; p = q++)
            {
                Vector2 pval = points[p];
                Vector2 qval = points[q];
                a += pval.X * qval.Y - qval.X * pval.Y;
            }
            return a * 0.5f;
        }

        private static float Area(List<Vector2> points)
        {
            int n = points.Count;
            float a = 0.0f;
            for (int p = n - 1, q = 0; q < n; p = q++)
            {
                Vector2 pval = points[p];
                Vector2 qval = points[q];
                a += pval.X * qval.Y - qval.X * pval.Y;
            }
            return a * 0.5f;
        }

        private float Area()
        {
            return Area(m_points);
        }

        private bool Snip(int u, int v, int w, int n, int[] V)
        {
            int p;

            Vector2 A = m_points[V[u]];
            Vector2 B = m_points[V[v]];
            Vector2 C = m_points[V[w]];

            // Rejects a corner whose cross product is zero or negative, meaning collinear or
            // reflex, because float.Epsilon is the smallest positive float.
            if (float.Epsilon > (((B.X - A.X) * (C.Y - A.Y)) - ((B.Y - A.Y) * (C.X - A.X))))
            {
                return false;
            }

            for (p = 0; p < n; p++)
            {
                if (p == u || p == v || p == w)
                {
                    continue;
                }
                Vector2 P = m_points[V[p]];
                if (InsideTriangle(A, B, C, P))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when P lies on the inner side of all three edges of the counter-clockwise triangle
        /// ABC; points on an edge count as inside, so they also block the ear.
        /// </summary>
        private static bool InsideTriangle(Vector2 A, Vector2 B, Vector2 C, Vector2 P)
        {
            float ax = C.X - B.X;
            float ay = C.Y - B.Y;
            float bx = A.X - C.X;
            float by = A.Y - C.Y;
            float cx = B.X - A.X;
            float cy = B.Y - A.Y;
            float apx = P.X - A.X;
            float apy = P.Y - A.Y;
            float bpx = P.X - B.X;
            float bpy = P.Y - B.Y;
            float cpx = P.X - C.X;
            float cpy = P.Y - C.Y;

            float aCROSSbp = ax * bpy - ay * bpx;
            float cCROSSap = cx * apy - cy * apx;
            float bCROSScp = bx * cpy - by * cpx;

            return aCROSSbp >= 0 && bCROSScp >= 0 && cCROSSap >= 0;
        }
    }
}
