/*
 * Finds the point of a 3D triangle nearest to a query point, with two solvers that fill the same
 * result properties: the squared and plain distance, the two points, the barycentric weights and
 * the two edges. Both write a point on the triangle as tri0 + s*Edge0 + t*Edge1, with s, t >= 0
 * and s + t <= 1, and minimise the squared distance Q(s,t) = a00 s² + 2 a01 s t + a11 t² + 2 b0 s
 * + 2 b1 t + c over that region. Get branches on which of seven regions of the (s,t) plane the
 * unconstrained minimum falls in. UseConjugateGradient follows the line where dQ/ds is zero across
 * the triangle, using private helpers for edges and segments.
 */
using System;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Each call to Get or UseConjugateGradient overwrites every result property, so one instance
    /// holds only the latest query.
    /// </summary>
    public class TriDistanceQuery
    {
        public float Distance
        {
            get;
            private set;
        }

        public float SqrDistance
        {
            get;
            private set;
        }

        /// <summary>
        /// X weights tri0, Y weights tri1 and Z weights tri2. They are 1 - s - t, s and t, so they
        /// sum to 1.
        /// </summary>
        public System.Numerics.Vector3 Barycentric
        {
            get { return barycentric; }
        }

        /// <summary>
        /// Edge0 = tri1 - tri0 and Edge1 = tri2 - tri0, as set by the last query.
        /// </summary>
        public System.Numerics.Vector3 Edge0 { get; private set; }
        public System.Numerics.Vector3 Edge1 { get; private set; }

        /// <summary>
        /// The cross product's length is the area of the parallelogram spanned by e0 and e1, and
        /// half of it is the triangle's area. Example: e0 = (1,0,0) and e1 = (0,1,0) give cross
        /// (0,0,1) and an area of 0.5.
        /// </summary>
        public static float Area(System.Numerics.Vector3 e0, System.Numerics.Vector3 e1)
        {
            var cross = new System.Numerics.Vector3(
                e0.Y * e1.Z - e0.Z * e1.Y,
                e0.Z * e1.X - e0.X * e1.Z,
                e0.X * e1.Y - e0.Y * e1.X);
            return 0.5f * cross.Length();
        }

        /// <summary>
        /// Worked example: point (0.25,0.25,1) against triangle (0,0,0), (1,0,0), (0,1,0). This
        /// gives a00 = a11 = 1, a01 = 0, b0 = b1 = -0.25 and det = 1, so s = t = 0.25 in region 0.
        /// The closest point is (0.25,0.25,0), Distance is 1 and Barycentric is (0.5,0.25,0.25).
        /// </summary>
        public void Get(System.Numerics.Vector3 point, System.Numerics.Vector3 tri0, System.Numerics.Vector3 tri1, System.Numerics.Vector3 tri2)
        {
            // Here kDiff runs from the point to tri0, so b0 and b1 are the linear terms of Q
            // directly.
            var kDiff = tri0 - point;

            Edge0 = tri1 - tri0;
            Edge1 = tri2 - tri0;
            var a00 = System.Numerics.Vector3.Dot(Edge0, Edge0);
            var a01 = System.Numerics.Vector3.Dot(Edge0, Edge1);
            var a11 = System.Numerics.Vector3.Dot(Edge1, Edge1);
            var b0 = System.Numerics.Vector3.Dot(kDiff, Edge0);
            var b1 = System.Numerics.Vector3.Dot(kDiff, Edge1);
            // det = |Edge0|²|Edge1|² - (Edge0·Edge1)² is never negative in exact arithmetic. The
            // clamp removes a small negative left by float rounding.
            var det = Math.Max(a00 * a11 - a01 * a01, 0);

            // These are the unconstrained minimiser scaled by det. Comparing s + t with det,
            // rather than with 1, places it in a region without dividing first.
            var s = a01 * b1 - a11 * b0;
            var t = a01 * b0 - a00 * b1;

            if (s + t <= det)
            {
                if (s < 0)
                {
                    // In region 4 both s and t are below zero. The sign of b0 (dQ/ds at the
                    // origin) decides whether the minimum lies on edge t = 0 or on edge s = 0.
                    if (t < 0) // region 4
                    {
                        if (b0 < 0)
                        {
                            t = 0;
                            if (-b0 >= a00)
                            {
                                s = 1;
                            }
                            else
                            {
                                // Where dQ/ds = a00 s + b0 is zero along t = 0, clamped to [0,1]
                                // by the test above.
                                s = -b0 / a00;
                            }
                        }
                        else
                        {
                            s = 0;
                            if (b1 >= 0)
                            {
                                t = 0;
                            }
                            else
                            if (-b1 >= a11)
                            {
                                t = 1;
                            }
                            else
                            {
                                t = -b1 / a11;
                            }
                        }
                    }
                    else // region 3
                    {
                        // In region 3, s < 0 and t >= 0. The minimum lies on edge s = 0 at t =
                        // -b1/a11, clamped to [0,1].
                        s = 0;
                        if (b1 >= 0)
                        {
                            t = 0;
                        }
                        else if (-b1 >= a11)
                        {
                            t = 1;
                        }
                        else
                        {
                            t = -b1 / a11;
                        }
                    }
                }
                else if (t < 0) // region 5
                {
                    // Example for region 5: point (0.5,-1,0) with the unit triangle gives s = 0.5
                    // and t = -1. Then t becomes 0 and s = -b0/a00 = 0.5, so the closest point is
                    // (0.5,0,0) at distance 1.
                    t = 0;
                    if (b0 >= 0)
                    {
                        s = 0;
                    }
                    else if (-b0 >= a00)
                    {
                        s = 1;
                    }
                    else
                    {
                        s = -b0 / a00;
                    }
                }
                else // region 0
                {
                    // minimum at interior point
                    s /= det;
                    // Only here are s and t divided by det, turning the scaled values into true
                    // parameters.
                    t /= det;
                }
            }
            else
            {
                float tmp0, tmp1, numer, denom;

                // In region 2, tmp0 and tmp1 are dQ/ds and dQ/dt at vertex (0,1). If tmp1 > tmp0,
                // Q falls when moving along the hypotenuse toward (1,0), so the minimum is on that
                // edge. Otherwise it is on edge s = 0.
                if (s < 0) // region 2
                {
                    tmp0 = a01 + b0;
                    tmp1 = a11 + b1;
                    if (tmp1 > tmp0)
                    {
                        numer = tmp1 - tmp0;
                        // denom is |Edge0 - Edge1|², the squared length of the hypotenuse edge, so
                        // s = numer/denom is the fraction along it.
                        denom = a00 - 2 * a01 + a11;
                        if (numer >= denom)
                        {
                            s = 1;
                            t = 0;
                        }
                        else
                        {
                            s = numer / denom;
                            t = 1 - s;
                        }
                    }
                    else
                    {
                        s = 0;
                        if (tmp1 <= 0)
                        {
                            t = 1;
                        }
                        else if (b1 >= 0)
                        {
                            t = 0;
                        }
                        else
                        {
                            t = -b1 / a11;
                        }
                    }

                }
                else if (t < 0) // region 6
                {
                    // Region 6 mirrors region 2 with s and t swapped, testing the derivatives at
                    // vertex (1,0) instead.
                    tmp0 = a01 + b1;
                    tmp1 = a00 + b0;
                    if (tmp1 > tmp0)
                    {
                        numer = tmp1 - tmp0;
                        denom = a00 - 2 * a01 + a11;
                        if (numer >= denom)
                        {
                            t = 1;
                            s = 0;
                        }
                        else
                        {
                            t = numer / denom;
                            s = 1 - t;
                        }
                    }
                    else
                    {
                        t = 0;
                        if (tmp1 <= 0)
                        {
                            s = 1;
                        }
                        else if (b0 >= 0)
                        {
                            s = 0;
                        }
                        else
                        {
                            s = -b0 / a00;
                        }
                    }

                }
                else // region 1
                {
                    // In region 1, numer is the derivative of Q along the hypotenuse at (0,1),
                    // pointing toward (1,0). Example: point (1,1,0) with the unit triangle gives
                    // numer = 1 and denom = 2, so s = t = 0.5.
                    numer = a11 + b1 - a01 - b0;
                    if (numer <= 0)
                    {
                        s = 0;
                        t = 1;
                    }
                    else
                    {
                        denom = a00 - 2 * a01 + a11;
                        if (numer >= denom)
                        {
                            s = 1;
                            t = 0;
                        }
                        else
                        {
                            s = numer / denom;
                            t = 1 - s;
                        }
                    }
                }
            }

            // The array held by Closest is written in place, not replaced, so a caller keeping a
            // reference to it sees each new result.
            Closest[0] = point;
            Closest[1] = tri0 + s * Edge0 + t * Edge1;
            var diff = Closest[0] - Closest[1];
            SqrDistance = System.Numerics.Vector3.Dot(diff, diff);

            Distance = (float)Math.Sqrt(SqrDistance);

            barycentric.X = 1 - s - t;
            barycentric.Y = s;
            barycentric.Z = t;
        }

        /// <summary>
        /// The name stands as given. This solves the same minimisation as Get by a different
        /// method: dQ/ds is linear, and its values at the three corners decide whether the minimum
        /// lies on edge s = 0 or on the segment where dQ/ds = 0 crosses the triangle. Worked
        /// example: point (0.25,0.25,1) with the unit triangle reaches the interior case with alpha
        /// = 1/3, giving s = t = 0.25, the same result as Get.
        /// </summary>
        public void UseConjugateGradient(System.Numerics.Vector3 point, System.Numerics.Vector3 tri0, System.Numerics.Vector3 tri1, System.Numerics.Vector3 tri2)
        {
            var kDiff = point - tri0;

            Edge0 = tri1 - tri0;
            Edge1 = tri2 - tri0;
            var fA00 = System.Numerics.Vector3.Dot(Edge0, Edge0);
            var fA01 = System.Numerics.Vector3.Dot(Edge0, Edge1);
            var fA11 = System.Numerics.Vector3.Dot(Edge1, Edge1);
            // kDiff runs from tri0 to the point here, so negating these dot products gives the
            // same b0 and b1 as Get.
            var fB0 = -System.Numerics.Vector3.Dot(kDiff, Edge0);
            var fB1 = -System.Numerics.Vector3.Dot(kDiff, Edge1);
            // fF00, fF10 and fF01 are dQ/ds (halved) at the corners (0,0), (1,0) and (0,1).
            // Because dQ/ds is linear, their signs show where its zero line crosses the triangle.
            float fF00 = fB0;
            float fF10 = fB0 + fA00;
            float fF01 = fB0 + fA01;

            // Solve the linear system.
            float[] afR0 = new float[2];
            float[] afS0 = new float[2];
            float[] afMin = new float[2];
            // If fF00 and fF01 are both at least 0, then fF10 = fF00 + a00 is too, so dQ/ds >= 0
            // over the whole triangle and the minimum has s = 0.
            if (fF00 >= 0f)
            {
                if (fF01 >= 0f)
                {
                    // Minimum is p0.
                    afMin = GetMinEdge02(fA11, fB1);
                }
                else
                {
                    // afR0 is where dQ/ds = 0 meets edge s = 0, and afS0 is where it meets the
                    // hypotenuse. fH0 and fH1 are scaled derivatives of Q along that segment at
                    // its two ends.
                    afR0[0] = 0f;
                    afR0[1] = fF00 / (fF00 - fF01);
                    afS0[0] = fF01 / (fF01 - fF10);
                    afS0[1] = 1f - afS0[0];
                    float fDet = afS0[1] - afR0[1];
                    float fH0 = fDet * (fA11 * afR0[1] + fB1);
                    if (fH0 >= 0f)
                    {
                        // Minimum is p0.
                        afMin = GetMinEdge02(fA11, fB1);
                    }
                    else
                    {
                        float fH1 = fDet * (fA01 * afS0[0] + fA11 * afS0[1] + fB1);
                        if (fH1 <= 0f)
                        {
                            // Minimum is p1.
                            afMin = GetMinEdge12(fA01, fA11, fB1, fF10, fF01);
                        }
                        else
                        {
                            // Minimum is interior to segment.
                            afMin = GetMinInterior(afR0, fH0, afS0, fH1);
                        }
                    }
                }
            }
            else if (fF01 <= 0f)
            {
                // When fF00 and fF01 are both negative and fF10 <= 0 too, dQ/ds < 0 everywhere, so
                // the minimum sits on the hypotenuse s + t = 1.
                if (fF10 <= 0f)
                {
                    // Minimum is p1.
                    afMin = GetMinEdge12(fA01, fA11, fB1, fF10, fF01);
                }
                else
                {
                    // The zero line now enters through edge t = 0 at afR0 and leaves through the
                    // hypotenuse at afS0. Example with the unit triangle and point (0.25,0.25,1):
                    // afR0 = (0.25,0) and afS0 = (0.25,0.75).
                    afR0[0] = fF00 / (fF00 - fF10);
                    afR0[1] = 0f;
                    afS0[0] = fF01 / (fF01 - fF10);
                    afS0[1] = 1f - afS0[0];
                    float fH0 = afS0[1] * (fA01 * afR0[0] + fB1);
                    if (fH0 >= 0f)
                    {
                        // Minimum is p0.
                        afMin = afR0;
                    }
                    else
                    {
                        float fH1 = afS0[1] * (fA01 * afS0[0] + fA11 * afS0[1] + fB1);
                        if (fH1 <= 0f)
                        {
                            // Minimum is p1.
                            afMin = GetMinEdge12(fA01, fA11, fB1, fF10, fF01);
                        }
                        else
                        {
                            // Minimum is interior to segment.
                            afMin = GetMinInterior(afR0, fH0, afS0, fH1);
                        }
                    }
                }
            }
            else if (fF10 <= 0f)
            {
                // This branch has the same crossing as the fF00 >= 0, fF01 < 0 case, from edge s =
                // 0 to the hypotenuse, with the signs reversed.
                afR0[0] = 0f;
                afR0[1] = fF00 / (fF00 - fF01);
                afS0[0] = fF01 / (fF01 - fF10);
                afS0[1] = 1f - afS0[0];
                float fDet = afS0[1] - afR0[1];
                float fH0 = fDet * (fA11 * afR0[1] + fB1);
                if (fH0 >= 0f)
                {
                    // Minimum is p0.
                    afMin = GetMinEdge02(fA11, fB1);
                }
                else
                {
                    float fH1 = fDet * (fA01 * afS0[0] + fA11 * afS0[1] + fB1);
                    if (fH1 <= 0f)
                    {
                        // Minimum is p1.
                        afMin = GetMinEdge12(fA01, fA11, fB1, fF10, fF01);
                    }
                    else
                    {
                        // Minimum is interior to segment.
                        afMin = GetMinInterior(afR0, fH0, afS0, fH1);
                    }
                }
            }
            else
            {
                // The zero line runs from edge t = 0 at afR0 to edge s = 0 at afS0 = (0,
                // fF00/(fF00 - fF01)).
                afR0[0] = fF00 / (fF00 - fF10);
                afR0[1] = 0f;
                afS0[0] = 0f;
                afS0[1] = fF00 / (fF00 - fF01);
                float fH0 = afS0[1] * (fA01 * afR0[0] + fB1);
                if (fH0 >= 0f)
                {
                    // Minimum is p0.
                    afMin = afR0;
                }
                else
                {
                    float fH1 = afS0[1] * (fA11 * afS0[1] + fB1);
                    if (fH1 <= 0f)
                    {
                        // Minimum is p1.
                        afMin = GetMinEdge02(fA11, fB1);
                    }
                    else
                    {
                        // Minimum is interior to segment.
                        afMin = GetMinInterior(afR0, fH0, afS0, fH1);
                    }
                }
            }

            // Construct result.
            Closest[0] = point;
            // afMin holds (s, t). When it is afR0 itself, the shared array is only read, so the
            // aliasing has no effect.
            Closest[1] = tri0 + afMin[0] * Edge0 + afMin[1] * Edge1;

            var diff = Closest[0] - Closest[1];
            SqrDistance = System.Numerics.Vector3.Dot(diff, diff);
            Distance = (float)Math.Sqrt(SqrDistance);

            // These are the same barycentric rules as Get: the weights are 1 - s - t, s and t.
            barycentric.X = 1f - afMin[0] - afMin[1];
            barycentric.Y = afMin[0];
            barycentric.Z = afMin[1];
        }
        /// <summary>
        /// Minimises Q on edge s = 0, where dQ/dt = a11 t + b1, giving t = -b1/a11 clamped to
        /// [0,1]. result[0] stays at its default of 0, which is s.
        /// </summary>
        private float[] GetMinEdge02(float a11, float b1)
        {
            float[] result = new float[2];
            if (b1 >= 0f)
            {
                result[1] = 0f;
            }
            else if (a11 + b1 <= 0f)
            {
                result[1] = 1f;
            }
            else
            {
                result[1] = -b1 / a11;
            }
            return result;
        }

        /// <summary>
        /// Minimises Q on the hypotenuse, with result[1] as t and result[0] = 1 - t.
        /// </summary>
        private float[] GetMinEdge12(float a01, float a11, float b1, float f10, float f01)
        {
            float[] result = new float[2];
            // h0 and h1 are the derivatives along the hypotenuse at (1,0) and (0,1), obtained by
            // subtracting dQ/ds from dQ/dt at each corner.
            float h0 = a01 + b1 - f10;
            if (h0 >= 0f)
            {
                result[1] = 0f;
            }
            else
            {
                float h1 = a11 + b1 - f01;
                if (h1 <= 0f)
                {
                    result[1] = 1f;
                }
                else
                {
                    // The derivative is linear along the edge, so its zero lies at fraction h0/(h0
                    // - h1) from (1,0).
                    result[1] = h0 / (h0 - h1);
                }
            }
            result[0] = 1f - result[1];
            return result;
        }

        /// <summary>
        /// Interpolates between the segment ends p0 and p1 at the point where the linearly varying
        /// derivative, h0 at p0 and h1 at p1, is zero. The callers reach it only when h0 &lt; 0
        /// &lt; h1.
        /// </summary>
        private float[] GetMinInterior(float[] p0, float h0, float[] p1, float h1)
        {
            float[] closest = new float[2];
            // Example: h0 = -0.1875 and h1 = 0.375 give fAlpha = 1/3.
            float fAlpha = h0 / (h0 - h1);
            float fOmAlpha = 1f - fAlpha;
            closest[0] = fOmAlpha * p0[0] + fAlpha * p1[0];
            closest[1] = fOmAlpha * p0[1] + fAlpha * p1[1];
            return closest;
        }

        /// <summary>
        /// Index 0 is the query point and index 1 is the nearest point on the triangle. Both start
        /// at the origin until a query runs.
        /// </summary>
        public System.Numerics.Vector3[] Closest { get; private set; } = new System.Numerics.Vector3[2] { new System.Numerics.Vector3(0), new System.Numerics.Vector3(0) };
        private System.Numerics.Vector3 barycentric = new System.Numerics.Vector3(0);
    }
}
