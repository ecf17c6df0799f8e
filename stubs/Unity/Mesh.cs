/*
 * STAND-IN for the Unity engine: Mesh. It stores what is set on it (vertices, uv, triangles, colors,
 * normals, name, bounds); RecalculateBounds really computes the box around the vertices (a convex
 * MeshCollider reads it); normals and tangents are not recomputed (nothing reads them back). Sub-meshes
 * and the list setters the game's mesh builders call store the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }

        public int vertexCount => vertices?.Length ?? 0;

        /// <summary>The smallest axis-aligned box holding every vertex (empty at the origin when there are none).</summary>
        public void RecalculateBounds()
        {
            var v = vertices;
            if (v == null || v.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = v[0], max = v[0];
            for (int i = 1; i < v.Length; i++)
            {
                min = Vector3.Min(min, v[i]);
                max = Vector3.Max(max, v[i]);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Sub-meshes, the index format and the list setters the game's mesh builders use.
        private int[][] _subMeshes = { new int[0] };

        public IndexFormat indexFormat { get; set; }

        public int subMeshCount
        {
            get => _subMeshes.Length;
            set
            {
                int old = _subMeshes.Length;
                Array.Resize(ref _subMeshes, Math.Max(1, value));
                for (int i = old; i < _subMeshes.Length; i++) _subMeshes[i] = new int[0];
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();

        /// <summary>Channel 0 is uv; the other channels are not kept (nothing reads them).</summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) uv = uvs.ToArray();
        }

        public void SetTriangles(List<int> inTriangles, int submesh) => SetTriangles(inTriangles.ToArray(), submesh);

        /// <summary>Sets one sub-mesh's triangles; triangles then holds every sub-mesh's, in order.</summary>
        public void SetTriangles(int[] inTriangles, int submesh)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            _subMeshes[submesh] = (int[])inTriangles.Clone();
            triangles = _subMeshes.SelectMany(t => t).ToArray();
        }

        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
    }
}
