/*
 * Checks that scene variables, height-field and parametric surfaces, graphs and meshes set up
 * through PyOptiX7 hold the values, sizes and buffers their inputs imply, and that they survive a
 * save and load of the scene JSON. Every test runs in its own 32 x 24 scene. Arrays are passed as
 * addresses of pinned arrays whose handles are kept in a static list and freed only after the
 * scene has been destroyed. Geometry buffers are read back by pinning them with
 * pin_geometry_buffer, copying them as Vector3 values and unpinning them again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using DralaRia.SharpOptiX.Py;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DralaRia.SharpOptiX.Tests
{
    // Jobs 7 (scene variables), 13 (surfaces and graphs) and 14 (meshes) through PyOptiX7,
    // with the renderer stand-in.
    public unsafe class SceneDataTests
    {
        /// <summary>
        /// The _ptr entry points take the geometry type as an int.
        /// </summary>
        const int Mesh = (int)GeometryType.Mesh, Graph = (int)GeometryType.Graph;

        /// <summary>
        /// Handles are kept here until InScene frees them after destroy_scene.
        /// </summary>
        static readonly List<GCHandle> _pinned = new List<GCHandle>();

        static void InScene(Action test)
        {
            Assert.True(PyOptiX7.create_empty_scene_ptr(32, 24, IntPtr.Zero, 0, 0));
            try { test(); }
            finally
            {
                // The scene is destroyed before the pins are freed, so the renderer never keeps an
                // address of an array that may have moved.
                PyOptiX7.destroy_scene();
                _pinned.ForEach(h => h.Free());
                _pinned.Clear();
            }
        }

        // Array data as the host passes it (pinned until the scene ends).
        static IntPtr P<T>(T[] a) where T : unmanaged
        {
            // A pinned handle keeps the garbage collector from moving the array while its address
            // is held outside managed code.
            var h = GCHandle.Alloc(a, GCHandleType.Pinned);
            _pinned.Add(h);
            return h.AddrOfPinnedObject();
        }

        // Host copy of a geometry buffer, as the host reads it (pin_geometry_buffer).
        static Vector3[] Buffer(string name, Buffers kind)
        {
            long addr = 0, shape = 0; int shapeSize = 0; uint type = 0;
            // Returns the buffer's address, a pointer to its shape, the shape's length and an
            // element type code.
            Assert.True(PyOptiX7.pin_geometry_buffer(name, (int)kind, &addr, &shape, &shapeSize, &type));
            // Element 1 of the shape is used as the number of Vector3 items; the copy is made
            // before the finally unpins, so the returned array does not depend on the pin.
            try { return new Span<Vector3>((void*)addr, (int)((uint*)shape)[1]).ToArray(); }
            finally { PyOptiX7.unpin_geometry_buffer(name, (int)kind); }
        }

        static uint[] SurfaceSize(string name)
        {
            uint x = 0, z = 0;
            // Grid counts along x and z.
            Assert.True(PyOptiX7.get_surface_size(name, &x, &z));
            return new[] { x, z };
        }

        [Fact]
        public void SceneVariables()
        {
            InScene(() =>
            {
                Assert.True(PyOptiX7.is_defined("tonemap_exposure")); // predefined by the scene
                Assert.False(PyOptiX7.is_defined("my_int"));

                int i; uint u, ux, uy; float f, fx, fy, fz;
                // my_int becomes defined only through this set.
                Assert.True(PyOptiX7.set_int("my_int", -3, true));
                Assert.True(PyOptiX7.get_int("my_int", &i) && i == -3);
                Assert.True(PyOptiX7.is_defined("my_int"));
                Assert.True(PyOptiX7.set_uint("my_uint", 7u, false));
                Assert.True(PyOptiX7.get_uint("my_uint", &u) && u == 7u);
                Assert.True(PyOptiX7.set_uint2("path_seg_range", 3u, 9u, false));
                Assert.True(PyOptiX7.get_uint2("path_seg_range", &ux, &uy) && ux == 3u && uy == 9u);
                Assert.True(PyOptiX7.set_float("tonemap_gamma", 2.2f, true));
                Assert.True(PyOptiX7.get_float("tonemap_gamma", &f) && f == 2.2f);
                Assert.True(PyOptiX7.set_float2("my_float2", 1.5f, -2f, false));
                Assert.True(PyOptiX7.get_float2("my_float2", &fx, &fy) && fx == 1.5f && fy == -2f);
                Assert.True(PyOptiX7.set_float3("bg_color", 0.1f, 0.2f, 0.3f, false));
                Assert.True(PyOptiX7.get_float3("bg_color", &fx, &fy, &fz) && fx == 0.1f && fy == 0.2f && fz == 0.3f);

                // each name is read with its own type only; no output, no value
                Assert.False(PyOptiX7.get_float("my_int", &f));
                Assert.False(PyOptiX7.get_int("tonemap_gamma", &i));
                // A null output pointer makes the read fail even for a defined name.
                Assert.False(PyOptiX7.get_uint_ptr("my_uint", IntPtr.Zero));
                Assert.False(PyOptiX7.get_int_ptr("undefined", new IntPtr(&i)));
            });
        }

        [Fact]
        public void SurfacesAndGraphs()
        {
            InScene(() =>
            {
                // y(x, z) on a 3 x 2 grid, with a floor
                float[] y = { 0, 1, 2, 3, 4, 5 }, c = Enumerable.Repeat(0.5f, 18).ToArray(), r = Enumerable.Repeat(0.1f, 6).ToArray();
                float[] fc = { 0.1f, 0.2f, 0.3f };
                // Ranges x -1..1 and z 0..2 with the floor at y = -1, as the position checks in
                // the next test show; fc colours the floor.
                Assert.NotEqual(0u, PyOptiX7.setup_surface_ptr(Mesh, "s", "diffuse", 3, 2, P(y), IntPtr.Zero, IntPtr.Zero, P(c), P(fc), -1, 1, 0, 2, -1, true));
                Assert.NotEqual(0u, PyOptiX7.update_surface_ptr("s", "diffuse", 3, 2, P(y), IntPtr.Zero, IntPtr.Zero, P(c), IntPtr.Zero, -1, 1, 0, 2, -2));
                Assert.Equal(new uint[] { 3, 2 }, SurfaceSize("s"));
                // 6 + 20 + 4 = 30 vertices for a 3 x 2 grid.
                Assert.Equal(6 + 4 * 5 + 4, PyOptiX7.get_geometry_size("s"));      // grid, walls, base
                // 2 * 2 * 1 + 4 * 5 - 6 = 18 faces.
                Assert.Equal(2 * 2 * 1 + 4 * 5 - 6, PyOptiX7.get_faces_count("s"));
                Assert.NotEqual(0u, PyOptiX7.setup_surface_ptr(Graph, "sg", "diffuse", 3, 2, P(y), P(r), IntPtr.Zero, P(c), P(fc), -1, 1, 0, 2, -1, false));
                Assert.NotEqual(0u, PyOptiX7.update_surface_ptr("sg", "", 3, 2, P(y), P(r), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, -1, 1, 0, 2, float.NaN));
                Assert.Equal(6 + 6, PyOptiX7.get_geometry_size("sg"));             // grid, a floor vertex below each border vertex

                // parametric surfaces, 3 x 2 then 4 x 2
                float[] pos = Enumerable.Range(0, 24).Select(i => (float)(i * i % 7)).ToArray(), cc = { 0.9f, 0.1f, 0.1f };
                Assert.NotEqual(0u, PyOptiX7.setup_psurface_ptr(Mesh, "p", "diffuse", 3, 2, P(pos), IntPtr.Zero, IntPtr.Zero, P(cc), IntPtr.Zero, false, false, true));
                Assert.NotEqual(0u, PyOptiX7.update_psurface_ptr("p", "", 4, 2, P(pos), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
                // A 4 x 2 grid has 3 * 1 cells of 2 triangles each, 6 faces.
                Assert.Equal(3 * 2, PyOptiX7.get_faces_count("p"));
                Assert.NotEqual(0u, PyOptiX7.setup_psurface_ptr(Graph, "pg", "diffuse", 3, 2, P(pos), P(r), IntPtr.Zero, P(cc), IntPtr.Zero, true, false, false));
                Assert.NotEqual(0u, PyOptiX7.update_psurface_ptr("pg", "", 3, 2, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, P(c)));

                // graph: 3 vertices, 2 edges
                int[] edges = { 0, 1, 1, 2 };
                Assert.NotEqual(0u, PyOptiX7.setup_graph_ptr("g", "diffuse", 3, 2, P(pos), P(r), P(edges), P(cc), IntPtr.Zero));
                Assert.NotEqual(0u, PyOptiX7.update_graph_ptr("g", "", 3, 2, P(pos), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, P(c)));
                // The size counts vertices: 3.
                Assert.Equal(3, PyOptiX7.get_geometry_size("g"));

                // surfaces and graphs, edges included, load back from the scene JSON
                string json = PyOptiX7.save_scene_to_json();
                Assert.True(PyOptiX7.load_scene_from_json(json));
                // The JSON after reloading must be identical to the JSON that was loaded.
                Assert.Equal(json, PyOptiX7.save_scene_to_json());
            });
        }

        [Fact]
        public void SurfaceFloorFollowsTheGridAndRanges()
        {
            InScene(() =>
            {
                // All-zero normals, one per grid vertex (6 * 3 = 18 floats).
                float[] y = { 0, 1, 2, 3, 4, 5 }, fc = { 0.1f, 0.2f, 0.3f }, n = Enumerable.Repeat(0f, 18).ToArray();
                Assert.NotEqual(0u, PyOptiX7.setup_surface_ptr(Mesh, "s", "diffuse", 3, 2, P(y), IntPtr.Zero, P(n), IntPtr.Zero, P(fc), -1, 1, 0, 2, -1, false));
                var p = Buffer("s", Buffers.Positions);
                Assert.Equal(new Vector3(1, 5, 2), p[5]);                          // x, z from the ranges, y from the data
                Assert.Equal(p[0], p[6]);                                          // wall z = 0: border, then at the floor
                Assert.Equal(new Vector3(1, -1, 0), p[11]);
                // The last four vertices are the base corners at the floor, going around the x and
                // z ranges.
                Assert.Equal(new[] { new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(1, -1, 2), new Vector3(-1, -1, 2) }, p[^4..]);
                // The floor colour fc ends up on the base vertices, the last of which is checked.
                Assert.Equal(new Vector3(0.1f, 0.2f, 0.3f), Buffer("s", Buffers.Colors)[^1]);
                Assert.Equal(new Vector3(0.94f), Buffer("s", Buffers.Colors)[0]);  // no surface colors: the default

                // outward normals of walls and base, given normals kept on the grid
                var normals = JObject.Parse(PyOptiX7.save_scene_to_json()).SelectTokens("$..NormalsArray").Single().Values<float>().ToArray();
                // Vertex 7, in the wall at z = 0, points to -z; vertex 13 points to +x, and the
                // base points to -y.
                Assert.Equal(new float[] { 0, 0, -1 }, normals[(3 * 7)..(3 * 8)]);
                Assert.Equal(new float[] { 1, 0, 0 }, normals[(3 * 13)..(3 * 14)]);
                Assert.Equal(new float[] { 0, -1, 0 }, normals[^3..]);
                // The zero normals given for the grid are kept as they were.
                Assert.Equal(new float[3], normals[..3]);

                // NaN ranges keep the previous ones; the floor moves, without data
                Assert.NotEqual(0u, PyOptiX7.update_surface_ptr("s", "", 3, 2, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, float.NaN, float.NaN, float.NaN, float.NaN, -3));
                p = Buffer("s", Buffers.Positions);
                Assert.Equal(new Vector3(1, 5, 2), p[5]);
                Assert.Equal(new Vector3(-1, -3, 2), p[^1]);

                // graph floor: below the border, in order around it
                float[] r = Enumerable.Repeat(0.1f, 6).ToArray();
                // Graph with ranges x 0..2 and z 0..1, floor at -1.
                Assert.NotEqual(0u, PyOptiX7.setup_surface_ptr(Graph, "g", "diffuse", 3, 2, P(y), P(r), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, 2, 0, 1, -1, false));
                var g = Buffer("g", Buffers.Positions);
                // The floor vertices 6 to 11 follow the border of the 3 x 2 grid around its edge,
                // 0, 1, 2, 5, 4, 3, each under its border vertex at y = -1.
                Assert.Equal(new[] { 0, 1, 2, 5, 4, 3 }.Select(i => new Vector3(g[i].X, -1, g[i].Z)), g[6..]);
            });
        }

        /// <summary>
        /// Writes two named objects with one triangle each into a new temporary folder; the face
        /// indices count across the whole file, so the second face uses 4 5 6.
        /// </summary>
        static string Obj(string a, string b)
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory("scenedata").FullName, "two.obj");
            File.WriteAllText(file, $"o {a}\nv 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\no {b}\nv 0 0 1\nv 1 0 1\nv 0 1 1\nf 4 5 6\n");
            return file;
        }

        [Fact]
        public void Meshes()
        {
            InScene(() =>
            {
                float[] pos = { 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1 }, cc = { 0.5f, 0.5f, 0.5f };
                int[] idx = { 0, 1, 2, 0, 2, 3 };
                Assert.NotEqual(0u, PyOptiX7.setup_mesh_ptr("m", "diffuse", 4, 2, 0, 0, 0, P(pos), P(idx), P(cc), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, true));
                // After the update to 3 vertices and 1 face, one face is left.
                Assert.NotEqual(0u, PyOptiX7.update_mesh_ptr("m", "", 3, 1, 0, 0, P(pos), P(idx), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
                Assert.Equal(1, PyOptiX7.get_faces_count("m"));

                string file = Obj("a", "b");
                // The result is a JSON object keyed by object name; here both objects in the file
                // are loaded.
                var all = JObject.Parse(PyOptiX7.load_mesh_obj_ptr(file, null, "a", "diffuse", P(cc), true));
                Assert.Equal(new[] { "a", "b" }, all.Properties().Select(o => o.Name));
                var one = JObject.Parse(PyOptiX7.load_mesh_obj_ptr(Obj("c", "d"), "d", null, "diffuse", IntPtr.Zero, false));
                // Object d has 3 vertices.
                Assert.Equal(3, (int)one["d"]["Size"]);
                // The second argument maps object names to materials as JSON; both objects are
                // loaded.
                var many = JObject.Parse(PyOptiX7.load_multiple_mesh_obj_ptr(Obj("e", "f"), "{\"f\": \"diffuse\"}", "diffuse", null));
                Assert.Equal(2, many.Count);
                Assert.NotEqual(0u, PyOptiX7.load_merged_mesh_obj_ptr(file, "merged", "diffuse", IntPtr.Zero, true));
                // Merging the two objects of the file gives 3 + 3 = 6 vertices.
                Assert.Equal(6, PyOptiX7.get_geometry_size("merged"));
            });
        }
    }
}
