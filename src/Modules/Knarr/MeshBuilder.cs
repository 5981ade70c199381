/*
 * Collects vertices, UVs and triangle indices through Quad and Box, then Emit builds them into a
 * Mesh on a new child object. Geometry must be added before Emit. Emit leaves the lists as they
 * are, so a second call rebuilds everything added so far.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ixrilio.Modules.Knarr
{
    internal class MeshBuilder
    {
        public readonly List<Vector3> v = new List<Vector3>();
        public readonly List<Vector2> uv = new List<Vector2>();
        /// <summary>
        /// Triangle indices, three per triangle, pointing into v.
        /// </summary>
        public readonly List<int> t = new List<int>();

        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, bool twoSided = false)
        {
            // Index of the first new vertex; the two triangles (a,b,c) and (a,c,d) share the a–c
            // diagonal.
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            uv.Add(ua); uv.Add(ub); uv.Add(uc); uv.Add(ud);
            t.Add(i); t.Add(i + 1); t.Add(i + 2);
            t.Add(i); t.Add(i + 2); t.Add(i + 3);
            if (twoSided)
            {
                // The back face gets its own four vertices in reverse order, so a two-sided quad
                // costs 8 vertices and 4 triangles and the recalculated normals face opposite
                // ways.
                Quad(d, c, b, a, ud, uc, ub, ua, false);
            }
        }

        /// <summary>
        /// Adds six quads (24 vertices): unit ±1 corners scaled by half the size, rotated, then
        /// offset. UVs follow real size times uvScale, so a length of 2 at 0.5 spans u from 0 to 1.
        /// </summary>
        public void Box(Vector3 center, Vector3 size, Quaternion rot, float uvScale = 0.5f)
        {
            Vector3 h = size * 0.5f;
            Vector3 P(float x, float y, float z) => center + rot * new Vector3(x * h.x, y * h.y, z * h.z);
            Vector2 U(float a, float e) => new Vector2(a * uvScale, e * uvScale);
            // The ±Z faces use length by height, the ±X faces width by height, and the ±Y faces
            // length by width.
            float uW = size.z, uL = size.x, uH = size.y;
            Quad(P(-1, -1, 1), P(-1, 1, 1), P(1, 1, 1), P(1, -1, 1), U(0, 0), U(0, uH), U(uL, uH), U(uL, 0));
            Quad(P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), P(-1, -1, -1), U(0, 0), U(0, uH), U(uL, uH), U(uL, 0));
            Quad(P(-1, -1, -1), P(-1, 1, -1), P(-1, 1, 1), P(-1, -1, 1), U(0, 0), U(0, uH), U(uW, uH), U(uW, 0));
            Quad(P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), P(1, -1, -1), U(0, 0), U(0, uH), U(uW, uH), U(uW, 0));
            Quad(P(-1, 1, 1), P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), U(0, uW), U(0, 0), U(uL, 0), U(uL, uW));
            Quad(P(-1, -1, -1), P(-1, -1, 1), P(1, -1, 1), P(1, -1, -1), U(0, 0), U(0, uW), U(uL, uW), U(uL, 0));
        }

        public GameObject Emit(Transform parent, string name, Material mat, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<HoldPart>();
            var mesh = new Mesh
            {
                name = name,
                indexFormat = v.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16
            };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            // Every quad owns its vertices, so normals stay flat across box edges. Tangents need
            // both normals and UVs, so this order matters.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // The new mesh and the given material are assigned as shared, not instanced copies.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }
    }
}
