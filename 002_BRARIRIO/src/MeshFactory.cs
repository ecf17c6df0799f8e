/*
 * Builds procedural Unity meshes (rounded boxes, bevelled cylinders, solids of revolution, a
 * centre-dense grid and a quad) and memoises them in one static dictionary. Each public method
 * first builds a string key from its arguments and returns the stored mesh on a hit. On a miss it
 * fills vertex, normal and UV lists, sorts triangles into two submesh index lists, uploads them,
 * recalculates derived data and stores the result. Callers with equal keys receive the same Mesh
 * instance, so a mesh handed out here is shared, and editing it changes every user.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BRARIRIO
{
    /// <summary>
    /// Procedural rounded geometry with box-projected UVs. Meshes have two submesh
    /// slots that share one vertex buffer — slot 0 is the top face, slot 1 is
    /// the sides — so the two sections can take different materials.
    /// </summary>
    public static class MeshFactory
    {
        /// <summary>
        /// Keys start with a per-shape prefix ("rb", "cy", "la", "grid", "quad"), so different
        /// shapes never share an entry; nothing in this class removes entries.
        /// </summary>
        static readonly Dictionary<string, Mesh> Cache = new Dictionary<string, Mesh>();

        /// <summary>
        /// Box with rounded edges and corners. Quads whose averaged normal points
        /// mostly upward go into submesh 0, the rest into submesh 1.
        /// </summary>
        public static Mesh RoundedBox(Vector3 size, float radius, float uvScale = 0.5f)
        {
            // Floats are formatted to two decimals, so inputs that round alike reuse one mesh:
            // radius 0.061 and 0.064 both become "0.06".
            string key = $"rb{size.x:F2}_{size.y:F2}_{size.z:F2}_{radius:F2}_{uvScale:F2}";
            if (Cache.TryGetValue(key, out Mesh cached)) return cached;

            Vector3 h = size * 0.5f;
            // Caps the radius at 95% of the smallest half-extent so the inner core keeps a
            // positive size; size (1, 0.2, 1) with radius 0.5 gives h.y = 0.1 and radius 0.095.
            radius = Mathf.Min(radius, Mathf.Min(h.x, Mathf.Min(h.y, h.z)) * 0.95f);
            // Core box; offsetting its surface outward by radius gives the rounded surface.
            Vector3 inner = h - Vector3.one * radius;
            // Per-axis sample positions from Coords, dense on the rounded ends and sparse across
            // the flat middle.
            float[] ux = Coords(h.x, radius), uy = Coords(h.y, radius), uz = Coords(h.z, radius);

            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var top = new List<int>();
            var side = new List<int>();

            // Adds one triangle, wound so its geometric normal agrees with n, and silently drops
            // triangles with near-zero area. Because winding is fixed here, the six face lambdas
            // below need not share a handedness.
            void AddQuad(List<int> list, int a, int b, int c, Vector3 n)
            {
                Vector3 cross = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                if (cross.sqrMagnitude < 1e-12f) return;
                if (Vector3.Dot(cross, n) >= 0f)
                {
                    list.Add(a); list.Add(b); list.Add(c);
                }
                else
                {
                    list.Add(a); list.Add(c); list.Add(b);
                }
            }

            // Samples a grid of (u, v) on one face plane and snaps each point onto the rounded
            // surface: clamp it into the core box, take the offset as the outward normal, then
            // step radius along it. With h = (1,1,1) and r = 0.2, p = (0.9, 1, 0) clamps to (0.8,
            // 0.8, 0), giving normal (0.447, 0.894, 0) and vertex (0.889, 0.979, 0).
            void Patch(Vector3 n, float[] us, float[] vs, System.Func<float, float, Vector3> pos)
            {
                int first = verts.Count;
                for (int j = 0; j < vs.Length; j++)
                {
                    for (int i = 0; i < us.Length; i++)
                    {
                        Vector3 p = pos(us[i], vs[j]);
                        Vector3 q = new Vector3(Mathf.Clamp(p.x, -inner.x, inner.x),
                                                Mathf.Clamp(p.y, -inner.y, inner.y),
                                                Mathf.Clamp(p.z, -inner.z, inner.z));
                        Vector3 away = p - q;
                        // The offset is zero only when radius is zero; then the face normal n is
                        // used.
                        Vector3 nrm = away.sqrMagnitude > 1e-8f ? away.normalized : n;
                        Vector3 pt = q + nrm * radius;
                        verts.Add(pt);
                        norms.Add(nrm);
                        // UVs are projected from the final snapped position, so they follow the
                        // rounded surface.
                        uvs.Add(BoxUV(pt, nrm) * uvScale);
                    }
                }
                // Vertices are row-major: (i, j) sits at first + j * us.Length + i, so b is its
                // right neighbour, c the one in the next row and d the diagonal.
                for (int j = 0; j < vs.Length - 1; j++)
                {
                    for (int i = 0; i < us.Length - 1; i++)
                    {
                        int a = first + j * us.Length + i;
                        int b = a + 1, c = a + us.Length, d = c + 1;
                        Vector3 avg = (norms[a] + norms[b] + norms[c] + norms[d]).normalized;
                        // A cell goes to slot 0 when its averaged normal is within about 44
                        // degrees of straight up, so slot 0 takes the flat top plus the upper part
                        // of the rounded top edges. Bottom-facing cells have negative y and always
                        // land in slot 1.
                        List<int> slot = avg.y > 0.72f ? top : side;
                        AddQuad(slot, a, c, b, avg);
                        AddQuad(slot, b, c, d, avg);
                    }
                }
            }

            // Each patch covers its face plane out to the box edge, and the snapping in Patch
            // turns those edge strips into the rounded edges and corners.
            Patch(Vector3.up, ux, uz, (u, v) => new Vector3(u, h.y, -v));
            Patch(Vector3.down, ux, uz, (u, v) => new Vector3(u, -h.y, v));
            Patch(Vector3.forward, ux, uy, (u, v) => new Vector3(-u, v, h.z));
            Patch(Vector3.back, ux, uy, (u, v) => new Vector3(u, v, -h.z));
            Patch(Vector3.right, uz, uy, (u, v) => new Vector3(h.x, v, u));
            Patch(Vector3.left, uz, uy, (u, v) => new Vector3(-h.x, v, -u));

            var mesh = new Mesh { name = key };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            // subMeshCount must be 2 before SetTriangles writes slot 1, and normals and UVs must
            // be set before RecalculateTangents, which depends on both.
            mesh.subMeshCount = 2;
            mesh.SetTriangles(top, 0);
            mesh.SetTriangles(side, 1);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            Cache[key] = mesh;
            return mesh;
        }

        /// <summary>
        /// Returns ascending samples from -h to h: three steps over each rounded end (30, 60 and 90
        /// degrees), then evenly spaced points across the flat span. For h = 1 and r = 0.2 this
        /// gives -1, -0.973, -0.9, -0.8, 0.8, 0.9, 0.973, 1.
        /// </summary>
        static float[] Coords(float h, float r)
        {
            var list = new List<float> { -h };
            for (int i = 1; i <= 3; i++)
            {
                float t = i / 3f * Mathf.PI * 0.5f;
                list.Add(-h + r - r * Mathf.Cos(t));
            }
            // Roughly one flat segment per 0.75 units of flat length, clamped to 1..8 segments;
            // with one segment, no interior points are added.
            int flats = Mathf.Clamp(Mathf.RoundToInt((h - r) * 2f / 1.5f), 1, 8);
            for (int i = 1; i < flats; i++) list.Add(Mathf.Lerp(-(h - r), h - r, (float)i / flats));
            for (int i = 3; i >= 1; i--)
            {
                float t = i / 3f * Mathf.PI * 0.5f;
                list.Add(h - r + r * Mathf.Cos(t));
            }
            list.Add(h);

            // Merges neighbours closer than 1e-4, such as the collapsed arc samples when the
            // radius is near zero, so no zero-width rows of cells are built.
            var dedup = new List<float>();
            foreach (var v in list)
                if (dedup.Count == 0 || Mathf.Abs(v - dedup[dedup.Count - 1]) > 1e-4f) dedup.Add(v);
            return dedup.ToArray();
        }

        /// <summary>
        /// Planar projection onto the axis the normal points along most; ties go to Y first, then
        /// X.
        /// </summary>
        static Vector2 BoxUV(Vector3 p, Vector3 n)
        {
            Vector3 a = new Vector3(Mathf.Abs(n.x), Mathf.Abs(n.y), Mathf.Abs(n.z));
            if (a.y >= a.x && a.y >= a.z) return new Vector2(p.x, p.z);
            if (a.x >= a.z) return new Vector2(p.z, p.y);
            return new Vector2(p.x, p.y);
        }

        /// <summary>
        /// Cylinder centred on the origin with a bevelled top rim: it spans
        /// -height/2 to height/2. Submesh 0 is the cap, submesh 1 the side and
        /// the underside.
        /// </summary>
        public static Mesh Cylinder(float radius, float height, int seg = 24, float uvScale = 0.5f, float bevel = 0.04f)
        {
            string key = $"cy{radius:F2}_{height:F2}_{seg}_{uvScale:F2}_{bevel:F2}";
            if (Cache.TryGetValue(key, out Mesh cached)) return cached;

            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var top = new List<int>();
            var side = new List<int>();

            float h = height * 0.5f;
            float circumference = Mathf.PI * 2f * radius;
            // Three rings: the base, the start of the bevel, and the top rim pulled in by bevel.
            // With radius 0.2, height 1 and bevel 0.02, ys = (-0.5, 0.48, 0.5) and rs = (0.2, 0.2,
            // 0.18).
            float[] ys = { -h, h - bevel, h };
            float[] rs = { radius, radius, radius - bevel };

            // side wraps; normal turns from radial to upward over the bevel band
            for (int ring = 0; ring < ys.Length; ring++)
            {
                // seg + 1 vertices per ring: the first and last share a position but differ in U,
                // so the texture does not wrap back across the seam.
                for (int i = 0; i <= seg; i++)
                {
                    float ang = (float)i / seg * Mathf.PI * 2f;
                    Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                    verts.Add(dir * rs[ring] + Vector3.up * ys[ring]);
                    // Only the rim ring leans 45 degrees upward, so shading blends from radial to
                    // upward across the bevel band.
                    norms.Add(ring == 2 ? (dir + Vector3.up).normalized : dir);
                    // U is measured in circumference length, so texel density around the side
                    // matches the height direction.
                    uvs.Add(new Vector2((float)i / seg * circumference, ys[ring]) * uvScale);
                }
            }
            for (int ring = 0; ring < ys.Length - 1; ring++)
            {
                for (int i = 0; i < seg; i++)
                {
                    int a = ring * (seg + 1) + i, b = a + 1, c = a + seg + 1, d = c + 1;
                    side.Add(a); side.Add(c); side.Add(b);
                    side.Add(b); side.Add(c); side.Add(d);
                }
            }
            // cap: a triangle fan from the centre out to the inner edge of the bevel
            int capCentre = verts.Count;
            verts.Add(Vector3.up * h); norms.Add(Vector3.up); uvs.Add(Vector2.zero);
            for (int i = 0; i <= seg; i++)
            {
                float ang = (float)i / seg * Mathf.PI * 2f;
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                // These duplicate the rim ring's positions but with a straight-up normal, giving a
                // flat cap with a hard edge where it meets the bevel.
                verts.Add(dir * (radius - bevel) + Vector3.up * h); norms.Add(Vector3.up);
                uvs.Add(new Vector2(dir.x, dir.z) * (radius - bevel) * uvScale);
            }
            for (int i = 0; i < seg; i++)
            {
                // The cap fan is wound opposite to the underside fan below because it faces the
                // other way.
                top.Add(capCentre); top.Add(capCentre + 2 + i); top.Add(capCentre + 1 + i);
            }
            // underside is a plain triangle fan
            int botCentre = verts.Count;
            // Underside triangles go into slot 1 with the sides, so slot 0 holds only the cap.
            verts.Add(Vector3.down * h); norms.Add(Vector3.down); uvs.Add(Vector2.zero);
            for (int i = 0; i <= seg; i++)
            {
                float ang = (float)i / seg * Mathf.PI * 2f;
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                verts.Add(dir * radius + Vector3.down * h); norms.Add(Vector3.down);
                uvs.Add(new Vector2(dir.x, dir.z) * radius * uvScale);
            }
            for (int i = 0; i < seg; i++)
            {
                side.Add(botCentre); side.Add(botCentre + 1 + i); side.Add(botCentre + 2 + i);
            }

            var mesh = new Mesh { name = key };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(top, 0);
            mesh.SetTriangles(side, 1);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            Cache[key] = mesh;
            return mesh;
        }

        /// <summary>
        /// Solid of revolution about the Y axis. All triangles go into submesh 1;
        /// submesh 0 stays empty. Normals are recalculated, so they are shared
        /// across the profile.
        /// </summary>
        public static Mesh Lathe(Vector2[] profile, int seg = 32, float uvScale = 0.1f)
        {
            // Each profile point contributes its default Vector2 string, so profiles that print
            // identically share a mesh.
            string key = $"la{string.Join("", profile)}{seg}_{uvScale:F2}";
            if (Cache.TryGetValue(key, out Mesh cached)) return cached;

            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // Running length along the profile, used as V so long segments are not stretched;
            // profile (0.5,0), (0.5,1), (0.2,1.4) gives 0, 1 and 1.5.
            float along = 0f;
            for (int r = 0; r < profile.Length; r++)
            {
                if (r > 0) along += Vector2.Distance(profile[r], profile[r - 1]);
                for (int i = 0; i <= seg; i++)
                {
                    float ang = (float)i / seg * Mathf.PI * 2f;
                    // Profile x is the radius and y the height.
                    verts.Add(new Vector3(Mathf.Cos(ang) * profile[r].x, profile[r].y, Mathf.Sin(ang) * profile[r].x));
                    // U is arc length at that point's radius, so narrower rings take
                    // proportionally less texture.
                    uvs.Add(new Vector2((float)i / seg * Mathf.PI * 2f * profile[r].x, along) * uvScale);
                }
            }
            for (int r = 0; r < profile.Length - 1; r++)
            {
                for (int i = 0; i < seg; i++)
                {
                    int a = r * (seg + 1) + i, b = a + 1, c = a + seg + 1, d = c + 1;
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    tris.Add(b); tris.Add(c); tris.Add(d);
                }
            }
            var mesh = new Mesh { name = key };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = 2;
            // An empty slot 0 keeps the two-slot layout the other shapes use, so the side material
            // still lands on slot 1.
            mesh.SetTriangles(new int[0], 0);
            mesh.SetTriangles(tris, 1);
            // No normals are supplied, so they must be computed from the triangles before
            // tangents.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            Cache[key] = mesh;
            return mesh;
        }

        /// <summary>
        /// Flat square on the XZ plane. Vertex spacing is dense in the middle and
        /// coarse at the rim, so a vertex animation has most of its detail near
        /// the centre.
        /// </summary>
        public static Mesh Grid(float size, int cells)
        {
            // Unlike the other keys, size uses default float formatting, not two decimals.
            string key = $"grid{size}_{cells}";
            if (Cache.TryGetValue(key, out Mesh cached)) return cached;

            var verts = new Vector3[(cells + 1) * (cells + 1)];
            var uvs = new Vector2[verts.Length];
            for (int j = 0; j <= cells; j++)
                for (int i = 0; i <= cells; i++)
                {
                    // Maps the index to -1..1; with cells = 4 the values -1, -0.5, 0, 0.5, 1
                    // become -1, -0.25, 0, 0.25, 1 after squaring, so the inner cells are a third
                    // the width of the outer ones.
                    float px = i / (float)cells * 2f - 1f;
                    float pz = j / (float)cells * 2f - 1f;
                    // Squaring concentrates cells toward the centre while keeping
                    // the perimeter at exactly ±1.
                    px = Mathf.Sign(px) * px * px;
                    pz = Mathf.Sign(pz) * pz * pz;
                    verts[j * (cells + 1) + i] = new Vector3(px * size * 0.5f, 0f, pz * size * 0.5f);
                    // The UVs keep the warped -1..1 coordinates, not 0..1.
                    uvs[j * (cells + 1) + i] = new Vector2(px, pz);
                }

            var tris = new int[cells * cells * 6];
            int t = 0;
            for (int j = 0; j < cells; j++)
                for (int i = 0; i < cells; i++)
                {
                    int a = j * (cells + 1) + i, b = a + 1, c = a + cells + 1, d = c + 1;
                    tris[t++] = a; tris[t++] = c; tris[t++] = b;
                    tris[t++] = b; tris[t++] = c; tris[t++] = d;
                }

            // 32-bit indices allow the grid to pass 65536 vertices, which happens once cells
            // exceeds 255.
            var mesh = new Mesh { name = key, indexFormat = IndexFormat.UInt32 };
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = tris;
            mesh.RecalculateNormals();
            // Padded in height so vertices displaced in the shader stay inside the bounds.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(size, 4f, size));
            Cache[key] = mesh;
            return mesh;
        }

        /// <summary>Unit quad on the XY plane facing +Z — for sprites.</summary>
        public static Mesh Quad()
        {
            // Fixed key: there is only one quad.
            if (Cache.TryGetValue("quad", out Mesh cached)) return cached;
            var mesh = new Mesh { name = "quad" };
            mesh.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0) };
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            // Two triangles sharing the diagonal between vertices 1 and 2.
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            mesh.RecalculateNormals();
            Cache["quad"] = mesh;
            return mesh;
        }
    }
}
