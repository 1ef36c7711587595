/*
 * Tests creating, updating, transforming, deleting and saving geometry through the static PyOptiX7
 * scene. Each test makes a 32 x 32 empty scene and destroys it in finally. HostArray pins a named
 * buffer, copies it out as floats and unpins it, and most checks compare those copies with values
 * worked out by hand. Where the renderer's copy is checked, update_geometry_raw first marks the
 * buffers and sync_geometry_data brings them back before HostArray reads them.
 */
using System;
using System.Linq;
using DralaRia.SharpOptiX.Py;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DralaRia.SharpOptiX.Tests
{
    // Job 12 (primitive geometry), job 15 (geometry transforms) and the scene JSON of every geometry type
    // setup_geometry creates, through PyOptiX7. What the renderer holds is read back with sync_geometry_data:
    // a raw update marks buffers as changed on the GPU, and the sync downloads them into the host arrays.
    public class GeometryTests
    {
        /// <summary>
        /// Picks one geometry object by name out of a saved scene, so the round-trip test compares
        /// only that geometry.
        /// </summary>
        static JObject Geometry(string json, string name) => (JObject)JObject.Parse(json)["GeometryObjects"][name];

        // The host array of a buffer, read through pin_geometry_buffer.
        internal static unsafe float[] HostArray(string name, Buffers kind)
        {
            long addr, shapeAddr;
            int shapeSize;
            uint dataType;
            // Gets the data address, the address of the shape as uint dimensions, the number of
            // dimensions and a type code; the type code is not used here.
            Assert.True(PyOptiX7.pin_geometry_buffer(name, (int)kind, &addr, &shapeAddr, &shapeSize, &dataType));
            try
            {
                // The element count is the product of the dimensions, e.g. a shape of 3 and 3
                // gives 9 floats; with zero dimensions it stays 1.
                int count = 1;
                for (int i = 0; i < shapeSize; i++)
                    count *= (int)((uint*)shapeAddr)[i];
                // Copies while the buffer is still pinned; the unpin in finally runs whether or
                // not the copy throws.
                return new Span<float>((void*)addr, count).ToArray();
            }
            finally
            {
                Assert.True(PyOptiX7.unpin_geometry_buffer(name, (int)kind));
            }
        }

        [Fact]
        public unsafe void PrimitivesAreSetUpUpdatedAndDeleted()
        {
            Assert.True(PyOptiX7.create_empty_scene_ptr(32, 32, IntPtr.Zero, 0, 0));
            try
            {
                // Three particles at the origin and the unit points on x and y, with radii 0.1 to
                // 0.3; moved shifts every coordinate by 2.
                float[] pos = { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, r = { 0.1f, 0.2f, 0.3f };
                float[] moved = pos.Select(x => x + 2).ToArray();
                fixed (float* p = pos, pr = r, pm = moved)
                {
                    Assert.NotEqual(0u, PyOptiX7.setup_geometry((int)GeometryType.ParticleSet, 0, "p", "diffuse", false, 3, p, null, null, pr, null, null, null));
                    // The raw update marks the positions as changed on the renderer side. After
                    // update_geometry sends moved, the sync must return moved rather than pos.
                    Assert.NotEqual(0u, PyOptiX7.update_geometry_raw("p", 3, p, false, null, false, null, false, null, false, null, false, null, false));
                    Assert.NotEqual(0u, PyOptiX7.update_geometry("p", null, 3, pm, null, null, null, null, null, null));
                }
                Assert.True(PyOptiX7.sync_geometry_data("p"));
                Assert.Equal(moved, HostArray("p", Buffers.Positions));
                Assert.Equal(3, PyOptiX7.get_geometry_size("p"));

                Assert.True(PyOptiX7.delete_geometry("p"));
                // get_geometry_size returns -1 once the name is gone.
                Assert.Equal(-1, PyOptiX7.get_geometry_size("p"));

                // textured particles pin their own arrays
                fixed (float* p = pos, pr = r)
                    Assert.NotEqual(0u, PyOptiX7.setup_geometry((int)GeometryType.ParticleSetTextured, 0, "t", "diffuse", false, 3, p, null, null, pr, p, p, null));
                // Read straight after setup with no sync, the textured particle's radii, U and V
                // must be the arrays passed in; pos was passed as both U and V.
                Assert.Equal(r, HostArray("t", Buffers.Radii));
                Assert.True(pos.SequenceEqual(HostArray("t", Buffers.U)) && pos.SequenceEqual(HostArray("t", Buffers.V)));

                // parallelepipeds given U and V get W = U x V; new radii alone rescale U, V and W in the renderer
                float[] u = { 2, 0, 0 }, v = { 0, 3, 0 }, w = { 0, 0, 6 }, half = { 0.5f };
                fixed (float* p = pos, pu = u, pv = v, pw = w, ph = half)
                {
                    Assert.NotEqual(0u, PyOptiX7.setup_geometry((int)GeometryType.Parallelepipeds, 0, "b", "diffuse", false, 1, p, null, null, null, pu, pv, null));
                    Assert.True(u.SequenceEqual(HostArray("b", Buffers.U)) && w.SequenceEqual(HostArray("b", Buffers.W)));
                    // The const-size variant gets the same W = (0, 0, 6) passed explicitly.
                    Assert.NotEqual(0u, PyOptiX7.setup_geometry((int)GeometryType.ParallelepipedsConstSize, 0, "bc", "diffuse", false, 1, p, null, null, null, pu, pv, pw));
                    foreach (var name in new[] { "b", "bc" })
                    {
                        // Both start with W = (0, 0, 6). After marking U, V and W and sending only
                        // the radius 0.5, the synced W must be (0, 0, 0.5).
                        Assert.NotEqual(0u, PyOptiX7.update_geometry_raw(name, 1, null, false, null, false, null, false, pu, false, pv, false, pw, false));
                        Assert.NotEqual(0u, PyOptiX7.update_geometry(name, null, 1, null, null, null, ph, null, null, null));
                        Assert.True(PyOptiX7.sync_geometry_data(name));
                        Assert.Equal(new[] { 0, 0, 0.5f }, HostArray(name, Buffers.W));
                    }
                }

                // vectors left out are completed from the one given, which stays
                float[] x2 = Enumerable.Repeat(new[] { 2f, 0, 0 }, 16).SelectMany(a => a).ToArray();
                fixed (float* px = x2)
                {
                    Assert.NotEqual(0u, PyOptiX7.setup_geometry((int)GeometryType.Parallelograms, 0, "gu", "diffuse", false, 16, px, null, null, null, px, null, null));
                    Assert.NotEqual(0u, PyOptiX7.setup_geometry((int)GeometryType.Parallelepipeds, 0, "bu", "diffuse", false, 1, px, null, null, null, px, null, null));
                    Assert.NotEqual(0u, PyOptiX7.setup_geometry((int)GeometryType.Tetrahedrons, 0, "tu", "diffuse", false, 1, px, null, null, null, px, null, null));
                    // For the textured particle, px is passed as radii and V with U left out; the
                    // completed U and V must hold no NaN.
                    Assert.NotEqual(0u, PyOptiX7.setup_geometry((int)GeometryType.ParticleSetTextured, 0, "tv", "diffuse", false, 1, px, null, null, px, null, px, null));
                }
                float[] gv = HostArray("gu", Buffers.V);
                // Each completed V of the parallelograms must have no x part and a nonzero length
                // in y and z, so it is perpendicular to U = (2, 0, 0) and not zero.
                for (int i = 0; i < gv.Length; i += 3)
                    Assert.True(gv[i] == 0 && gv[i + 1] * gv[i + 1] + gv[i + 2] * gv[i + 2] > 0, $"V {gv[i]}, {gv[i + 1]}, {gv[i + 2]}");
                Assert.Equal(new[] { 2f, 0, 0 }, HostArray("bu", Buffers.U));
                // For one parallelepiped with U = (2, 0, 0), the completed V and W are (0, -2, 0)
                // and (0, 0, -2), each as long as U.
                Assert.Equal(new[] { 0f, -2, 0, 0, 0, -2 }, HostArray("bu", Buffers.V).Concat(HostArray("bu", Buffers.W)));
                Assert.Equal(new[] { 2f, 0, 0 }, HostArray("tu", Buffers.U));
                Assert.DoesNotContain(HostArray("tv", Buffers.U).Concat(HostArray("tv", Buffers.V)), float.IsNaN);
            }
            finally
            {
                PyOptiX7.destroy_scene();
            }
        }

        [Fact]
        public unsafe void MovedRotatedAndScaledPrimitivesReachTheRenderer()
        {
            Assert.True(PyOptiX7.create_empty_scene_ptr(32, 32, IntPtr.Zero, 0, 0));
            try
            {
                // Two parallelograms at (1, 0, 0) and (0, 1, 0), each with U = (1, 0, 0) and V =
                // (0, 0, 1).
                float[] pos = { 1, 0, 0, 0, 1, 0 }, u = { 1, 0, 0, 1, 0, 0 }, v = { 0, 0, 1, 0, 0, 1 };
                fixed (float* p = pos, pu = u, pv = v)
                {
                    Assert.NotEqual(0u, PyOptiX7.setup_geometry((int)GeometryType.Parallelograms, 0, "g", "diffuse", false, 2, p, null, null, null, pu, pv, null));
                    Assert.NotEqual(0u, PyOptiX7.update_geometry_raw("g", 2, p, false, null, false, null, false, pu, false, null, false, null, false));
                }
                // Worked through: the move by (1, 0, 0) gives (2, 0, 0) and (1, 1, 0). A quarter
                // turn about z at the origin maps (x, y) to (-y, x), giving (0, 2, 0) and (-1, 1,
                // 0). Scaling by 2 about the origin gives (0, 4, 0) and (-2, 2, 0). U ignores the
                // move, turns to (0, 1, 0) and scales to (0, 2, 0).
                Assert.True(PyOptiX7.move_geometry("g", 1, 0, 0, true));
                Assert.True(PyOptiX7.rotate_geometry_about("g", 0, 0, (float)Math.PI / 2, 0, 0, 0, true));
                Assert.True(PyOptiX7.scale_geometry_c("g", 2, 0, 0, 0, true));
                Assert.True(PyOptiX7.sync_geometry_data("g"));

                float[] expectedPos = { 0, 4, 0, -2, 2, 0 }, expectedU = { 0, 2, 0, 0, 2, 0 };
                // Compared within 1e-5, because turning by the float pi / 2 leaves small rounding
                // errors instead of exact zeros.
                Assert.Equal(expectedPos, HostArray("g", Buffers.Positions), new FloatComparer());
                Assert.Equal(expectedU, HostArray("g", Buffers.U), new FloatComparer());

                // a mesh vertex scaled about a point: the renderer's vertices, marked by a raw update, follow
                float[] tri = { 0, 0, 0, 1, 0, 0, 0, 1, 0 };
                int[] face = { 0, 1, 2 };
                fixed (float* pt = tri)
                fixed (int* pf = face)
                {
                    // One triangle with vertices (0, 0, 0), (1, 0, 0) and (0, 1, 0).
                    Assert.NotEqual(0u, PyOptiX7.setup_mesh("m", "diffuse", 3, 1, 0, 0, 0, pt, pf, null, null, null, null, null, null, false));
                    Assert.NotEqual(0u, PyOptiX7.update_geometry_raw("m", 3, pt, false, null, false, null, false, null, false, null, false, null, false));
                    // Scaling only vertex 1 by 2 about the origin moves it to (2, 0, 0); the other
                    // vertices stay.
                    Assert.True(PyOptiX7.scale_primitive_c("m", 1, 2, 0, 0, 0, true) && PyOptiX7.sync_geometry_data("m"));
                    Assert.Equal(new float[] { 0, 0, 0, 2, 0, 0, 0, 1, 0 }, HostArray("m", Buffers.Positions));
                    // A second raw update marks the positions again before vertex 2 is scaled by
                    // (1, 3, 1), which gives (0, 3, 0) while vertex 1 keeps (2, 0, 0).
                    Assert.NotEqual(0u, PyOptiX7.update_geometry_raw("m", 3, pt, false, null, false, null, false, null, false, null, false, null, false));
                    Assert.True(PyOptiX7.scale_primitive_xyz_c("m", 2, 1, 3, 1, 0, 0, 0, true) && PyOptiX7.sync_geometry_data("m"));
                    Assert.Equal(new float[] { 0, 0, 0, 2, 0, 0, 0, 3, 0 }, HostArray("m", Buffers.Positions));
                }

                // a tetrahedron scales about its centroid, base point plus a quarter of its edges
                float[] zero = { 0, 0, 0 }, ex = { 4, 0, 0 }, ey = { 0, 4, 0 }, ez = { 0, 0, 4 };
                // Base at the origin with edges of length 4 along each axis, so the centroid is
                // (0, 0, 0) + (4, 4, 4) / 4 = (1, 1, 1).
                fixed (float* p0 = zero, pu = ex, pv = ey, pw = ez)
                    Assert.NotEqual(0u, PyOptiX7.setup_geometry((int)GeometryType.Tetrahedrons, 0, "t", "diffuse", false, 1, p0, null, null, null, pu, pv, pw));
                // Scaling by 2 about (1, 1, 1) takes the base to (1, 1, 1) + 2 * (-1, -1, -1) =
                // (-1, -1, -1). The scale by 0.5 about the unchanged centroid brings it back to
                // (0, 0, 0). Neither step is synced, so the host arrays themselves are expected to
                // change.
                Assert.True(PyOptiX7.scale_primitive("t", 0, 2, true));
                Assert.Equal(new float[] { -1, -1, -1 }, HostArray("t", Buffers.Positions), new FloatComparer());
                Assert.True(PyOptiX7.scale_geometry("t", 0.5f, true));
                Assert.Equal(zero, HostArray("t", Buffers.Positions), new FloatComparer());

                // a textured particle turned about a point moves with its vectors
                fixed (float* pu = ex, pv = ey)
                    Assert.NotEqual(0u, PyOptiX7.setup_geometry((int)GeometryType.ParticleSetTextured, 0, "x", "diffuse", false, 1, pu, null, null, pu, pu, pv, null));
                // A quarter turn about z at the origin takes the position and U from (4, 0, 0) to
                // (0, 4, 0), and V from (0, 4, 0) to (-4, 0, 0).
                Assert.True(PyOptiX7.rotate_primitive_about("x", 0, 0, 0, (float)Math.PI / 2, 0, 0, 0, true));
                Assert.Equal(new float[] { 0, 4, 0, 0, 4, 0, -4, 0, 0 }, HostArray("x", Buffers.Positions).Concat(HostArray("x", Buffers.U)).Concat(HostArray("x", Buffers.V)), new FloatComparer());

                // spheres scaled per axis take the mean factor: (2, 2, 2) doubles them, (1, 1, 1) keeps them
                float[] five = Enumerable.Range(0, 15).Select(i => (float)i).ToArray(), half = Enumerable.Repeat(0.5f, 5).ToArray();
                foreach (var type in new[] { GeometryType.ParticleSet, GeometryType.ParticleSetConstSize, GeometryType.ParticleSetTextured, GeometryType.BSplineCube })
                {
                    fixed (float* p = five, pr = half)
                        Assert.NotEqual(0u, PyOptiX7.setup_geometry((int)type, 0, "s" + type, "diffuse", false, 5, p, null, null, pr, null, null, null));
                    Assert.True(PyOptiX7.scale_geometry_xyz("s" + type, 2, 2, 2, true));
                    Assert.All(HostArray("s" + type, Buffers.Radii), r => Assert.Equal(1f, r, 5));
                }
                // Sphere 0 scaled by (1, 1, 1) keeps radius 1 and sphere 1 scaled by (3, 3, 3)
                // gets 3, so the radii read 1, 3, 1, 1, 1.
                Assert.True(PyOptiX7.scale_primitive_xyz("sParticleSet", 0, 1, 1, 1, true) && PyOptiX7.scale_primitive_xyz_c("sParticleSet", 1, 3, 3, 3, 0, 0, 0, true));
                Assert.Equal(new[] { 1f, 3, 1, 1, 1 }, HostArray("sParticleSet", Buffers.Radii), new FloatComparer());
            }
            finally
            {
                PyOptiX7.destroy_scene();
            }
        }

        /// <summary>
        /// Nineteen types, each run as its own case of the round-trip test below.
        /// </summary>
        public static TheoryData<GeometryType> SetupTypes() => new TheoryData<GeometryType>
        {
            GeometryType.ParticleSet, GeometryType.ParticleSetTextured, GeometryType.ParticleSetConstSize,
            GeometryType.Parallelograms, GeometryType.ParallelogramsConstSize,
            GeometryType.Parallelepipeds, GeometryType.ParallelepipedsConstSize, GeometryType.Tetrahedrons,
            GeometryType.BezierChain, GeometryType.BSplineLin, GeometryType.BSplineQuad, GeometryType.BSplineQuadRocaps,
            GeometryType.BSplineCube, GeometryType.BSplineCubeRocaps, GeometryType.CatmullRom, GeometryType.CatmullRomRocaps,
            GeometryType.OptixBezier, GeometryType.OptixBezierRocaps, GeometryType.Ribbon,
        };

        [Theory]
        [MemberData(nameof(SetupTypes))]
        public unsafe void EveryGeometryTypeIsUpdatedSavedAndLoadedBack(GeometryType type)
        {
            Assert.True(PyOptiX7.create_empty_scene_ptr(32, 32, IntPtr.Zero, 0, 0));
            try
            {
                const int n = 5;
                // x steps by 3 per point (0, 3, 6, 9, 12) while y and z are 0.1 * i, e.g. point 1
                // is (3, 0.4, 0.5); moved adds 1 to every coordinate.
                float[] pos = Enumerable.Range(0, 3 * n).Select(i => (float)(i % 3 == 0 ? i : 0.1 * i)).ToArray();
                float[] c = Enumerable.Range(0, 3 * n).Select(i => 0.05f * i).ToArray();
                float[] r = Enumerable.Range(0, n).Select(i => 0.1f + 0.01f * i).ToArray();
                float[] u = Enumerable.Repeat(new[] { 0.5f, 0, 0 }, n).SelectMany(x => x).ToArray();
                float[] v = Enumerable.Repeat(new[] { 0, 0.5f, 0 }, n).SelectMany(x => x).ToArray();
                float[] w = Enumerable.Repeat(new[] { 0, 0, 0.5f }, n).SelectMany(x => x).ToArray();
                float[] moved = pos.Select(x => x + 1).ToArray();
                fixed (float* pp = pos, pc = c, pr = r, pu = u, pv = v, pw = w, pm = moved)
                {
                    Assert.NotEqual(0u, PyOptiX7.setup_geometry((int)type, 0, "g", "diffuse", false, n, pp, null, pc, pr, pu, pv, pw));
                    Assert.NotEqual(0u, PyOptiX7.update_geometry("g", null, n, pm, null, null, null, null, null, null));
                }
                // The saved JSON is loaded back and saved again. Only geometry g is compared, and
                // it must come out of the round trip unchanged.
                string saved = PyOptiX7.save_scene_to_json();

                Assert.True(PyOptiX7.load_scene_from_json(saved));
                Assert.True(JToken.DeepEquals(Geometry(saved, "g"), Geometry(PyOptiX7.save_scene_to_json(), "g")));
            }
            finally
            {
                PyOptiX7.destroy_scene();
            }
        }

        class FloatComparer : System.Collections.Generic.IEqualityComparer<float>
        {
            /// <summary>
            /// Equal within 1e-5. GetHashCode returns 0 for every value, so values that compare
            /// equal never land in different hash buckets.
            /// </summary>
            public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-5f;
            public int GetHashCode(float f) => 0;
        }
    }
}
