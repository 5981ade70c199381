/*
 * Builds a tube mesh for a ship's anchor cable and rebuilds it every frame; it runs from a hull
 * tube point through the hawse stub to the anchor ring. Start measures the anchor models' vertices
 * to find local crown, ring and arms points, reads the cable plan, and creates a separate mesh
 * object that borrows the material of the renderer named "anchor_cable_LOD0". LateUpdate reads a
 * bool from the ship's ZDO. While it is true, Place sets the dropped anchor's world pose through
 * HfmCable.AnchorRing, and the cable hangs over cached ground heights. Otherwise the cable runs to
 * the stowed anchor's ring. Ground heights are memoized on a half-metre grid.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Ixrilio.Modules.Knarr;

/// <summary>Draws the anchor cable from the hawse stub to the anchor ring. While the
/// anchor is dropped, the dropped anchor is placed on the seabed and re-placed once
/// the ship has moved too far from it; the cable hangs over the ground between them.
/// While stowed, the cable runs to the stowed anchor's ring.</summary>
public class KnarrAnchorCable : MonoBehaviour
{
    private GameObject go;
    private Mesh mesh;
    private MeshRenderer mr;
    private float groundAt = -1f;      // the ground height cache is cleared every 2 s
    private readonly Dictionary<long, float> ground = new();
    private Ship ship;
    private ZNetView nview;
    private Transform dropped, stowed;
    private bool ok;
    /// <summary>
    /// Local points taken once in Start: stub, stub direction and tube are in ship space, crown,
    /// ring and arms in the dropped anchor's space, and stowRingL in the stowed anchor's space.
    /// </summary>
    private Vector3 stubL, stubDirL, tubeL, crownL, ringL, armsL, stowRingL;
    /// <summary>
    /// The dropped anchor's rotation relative to the ship at Start; Place reapplies it on a
    /// heading-only frame, so the ship's roll and pitch don't tilt the laid anchor.
    /// </summary>
    private Quaternion dropRel0;

    // every scratch list is reused across frames
    private readonly List<float> pos = new(), nrm = new(), uv = new();
    private readonly List<int> tri = new();
    private readonly List<Vector3> vV = new(), vN = new();
    private readonly List<Vector2> vU = new();
    /// <summary>
    /// Cached seabed placement, kept until the anchor is stowed or the hawse drifts past the
    /// re-place distance.
    /// </summary>
    private bool placed;
    private Vector3 posW, ringW;
    private Quaternion rotW;

    /// <summary>
    /// Static, so the diagnostic line is logged once for all ships, not once per instance.
    /// </summary>
    private static bool s_logged;

    private void Start()
    {
        ship = GetComponent<Ship>();
        nview = GetComponent<ZNetView>();
        // Any missing component disables the script, and ok stays false, so LateUpdate does
        // nothing.
        if (ship == null || nview == null || nview.GetZDO() == null) { enabled = false; return; }

        var c = KnarrModel.CablePlan;
        var attach = transform.Find("attach_anchor");
        if (c == null || attach == null) { enabled = false; return; }
        dropped = attach.Find("dropped");
        stowed = attach.Find("stowed");
        if (dropped != null) dropRel0 = Quaternion.Inverse(transform.rotation) * dropped.rotation;

        MeshRenderer src = null;
        foreach (var r in GetComponentsInChildren<MeshRenderer>(true))
            if (r.name == "anchor_cable_LOD0") { src = r; break; }
        if (dropped == null || stowed == null || src == null) { enabled = false; return; }

        stubL = new Vector3(c.StubEnd[0], c.StubEnd[1], c.StubEnd[2]);
        stubDirL = new Vector3(c.StubDir[0], c.StubDir[1], c.StubDir[2]);
        tubeL = new Vector3(c.TubeStart[0], c.TubeStart[1], c.TubeStart[2]);

        var dv = Verts(dropped);
        var sv = Verts(stowed);
        // With no readable mesh vertices, the crown and ring can't be measured.
        if (dv.Count == 0 || sv.Count == 0) { enabled = false; return; }

        float top = float.MinValue, bot = float.MaxValue;
        foreach (var v in dv) { top = Mathf.Max(top, v[1]); bot = Mathf.Min(bot, v[1]); }
        // Crown and ring are averages of the vertices near the lowest and highest y; with bot 0
        // and top 2, the crown averages vertices below 0.15, and the ring averages those above 1.9
        // and is then lowered 0.07.
        crownL = Avg(dv, v => v[1] < bot + 0.15f);
        ringL = Avg(dv, v => v[1] > top - 0.10f) - new Vector3(0f, 0.07f, 0f);
        var ad = HfmCable.ArmsDir(dv, bot);
        // Only x and z are kept, so the arms direction lies flat.
        armsL = new Vector3(ad[0], 0f, ad[2]);
        float sTop = float.MinValue;
        foreach (var v in sv) sTop = Mathf.Max(sTop, v[1]);
        stowRingL = Avg(sv, v => v[1] > sTop - 0.10f) - new Vector3(0f, 0.35f, 0f);

        go = new GameObject("hf_anchor_cable");
        go.layer = src.gameObject.layer;
        // the tube vertices are rebuilt every frame; MarkDynamic tells the GPU
        // the buffers change often
        mesh = new Mesh { name = "hf_anchor_cable" };
        mesh.MarkDynamic();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = src.sharedMaterial;
        ok = true;
        if (!s_logged)
        {
            s_logged = true;
            K.Log.LogInfo($"[Knarr] anchor cable: hawse stub {stubL}, dropped crown {crownL} ring {ringL} arms {armsL}, stowed ring {stowRingL}; dropped anchor lies on the seabed (lead 0.5x drop, 1..12 m), plumb past 38 m");
        }

    }

    private static List<float[]> Verts(Transform root)
    {
        var outv = new List<float[]>();
        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
        {
            var m = mf.sharedMesh;
            if (m == null || !m.isReadable) continue;
            foreach (var v in m.vertices)
            {
                // Vertices pass through world space into the root's local space, so each child's
                // own offset and scale are folded in.
                var l = root.InverseTransformPoint(mf.transform.TransformPoint(v));
                outv.Add(new[] { l.x, l.y, l.z });
            }
        }
        return outv;
    }
    private static Vector3 Avg(List<float[]> vs, System.Func<float[], bool> f)
    {
        var s = Vector3.zero; int n = 0;
        foreach (var v in vs) if (f(v)) { s += new Vector3(v[0], v[1], v[2]); n++; }
        // An empty selection yields the zero vector instead of dividing by zero.
        return n > 0 ? s / n : Vector3.zero;
    }

    private static float[] F(Vector3 v) => new[] { v.x, v.y, v.z };
    private static Vector3 U(float[] a) => new(a[0], a[1], a[2]);

    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0;
        // A vertical or zero vector falls back to forward, so normalizing and LookRotation stay
        // defined.
        return v.sqrMagnitude < 1e-6f ? Vector3.forward : v.normalized;
    }

    private float Ground(float x, float z)
    {
        // x and z are doubled and rounded into half-metre cells, with x in the high 32 bits and z
        // in the low 32 bits as uint; a failed query is cached as -1000 until the next clear.
        long key = ((long)Mathf.RoundToInt(x * 2f) << 32) ^ (uint)Mathf.RoundToInt(z * 2f);
        if (ground.TryGetValue(key, out float g)) return g;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out g)) { }
        else g = -1000f;
        ground[key] = g;
        return g;
    }

    private void Place(Vector3 hawse)
    {
        var sdir = transform;
        var fwd = Flat(sdir.forward);
        var rot0 = Quaternion.LookRotation(fwd, Vector3.up);
        var rot = rot0 * dropRel0;
        var sc = dropped.lossyScale;
        var crownAt = Vector3.Scale(sc, crownL);
        var ringVecL = rot0 * Vector3.Scale(sc, ringL - crownL);
        var armsL2 = Flat(rot0 * armsL);              // down the ship
        var p = HfmCable.AnchorRing(F(hawse), F(Flat(sdir.forward)), F(Flat(sdir.right)),
            Ground, F(ringVecL), F(armsL2), out var q,
            out float near, out var raiseAxis, out float raiseAng);
        rotW = rot;
        if (raiseAxis != null) rotW = Quaternion.AngleAxis(raiseAng, U(raiseAxis)) * Quaternion.AngleAxis(near, Vector3.up) * rot;
        // The position puts the scaled crown offset, after rotation, exactly on the returned point
        // q.
        posW = U(q) - (rotW * crownAt);
        ringW = U(p);
        placed = true;
    }

    private void LateUpdate()
    {
        if (!ok) return;
        if (nview == null || !nview.IsValid())
        {
            mr.enabled = false;
            return;
        }
        bool heaved = nview.GetZDO().GetBool(KnarrAnchor.s_anchorKey, false);

        // Clearing the cache every 2 s lets heights be refetched as the ship moves.
        if (Time.time > groundAt) { ground.Clear(); groundAt = Time.time + 2f; }
        var tr = transform;
        var hawse = tr.TransformPoint(stubL);

        if (heaved)
        {
            if (!placed) Place(hawse);
            else
            {
                // Horizontal distance only: a ring at (0, 0) and a hawse at (15, 15) give about
                // 21.21, which is above 21.2, so the anchor is re-placed.
                float d = Mathf.Sqrt((ringW.x - hawse.x) * (ringW.x - hawse.x) + (ringW.z - hawse.z) * (ringW.z - hawse.z));
                if (d > 21.2f) Place(hawse);
            }
            // The dropped anchor is a child of the ship, so its world pose is set again every
            // frame, or it would move with the hull.
            dropped.SetPositionAndRotation(posW, rotW);
        }
        else placed = false;

        var cam = Utils.GetMainCamera();
        // Squared compare: beyond 160 m from the camera the cable is hidden and not rebuilt.
        if (cam != null && (cam.transform.position - hawse).sqrMagnitude > 160f * 160f) { mr.enabled = false; return; }
        mr.enabled = true;
        var to = heaved ? ringW : stowed.TransformPoint(stowRingL);
        // The dropped cable samples the ground and uses 28 and 0.06; the stowed cable hangs free
        // and uses 12 and 0.05.
        var pts = HfmCable.HangTube(F(tr.TransformPoint(tubeL)), F(hawse),
            F(tr.TransformDirection(stubDirL)), F(to), heaved ? Ground : null, heaved ? 28 : 12, heaved ? 0.06f : 0.05f);

        pos.Clear(); nrm.Clear(); uv.Clear(); tri.Clear();
        HfmCable.Tube(pts, 0.025f, 8, pos, nrm, uv, tri, 0f);
        vV.Clear(); vN.Clear(); vU.Clear();
        // Tube writes flat float triples; they are repacked into the reused Vector3 lists the Mesh
        // API takes, so no new lists are allocated each frame.
        for (int i = 0; i < pos.Count; i += 3) { vV.Add(new(pos[i], pos[i + 1], pos[i + 2])); vN.Add(new(nrm[i], nrm[i + 1], nrm[i + 2])); }
        for (int i = 0; i < uv.Count; i += 2) vU.Add(new(uv[i], uv[i + 1]));
        // Clearing first keeps old triangle indices from pointing past a shorter new vertex list.
        mesh.Clear();
        mesh.SetVertices(vV);
        mesh.SetNormals(vN);
        mesh.SetUVs(0, vU);
        // The final true recalculates the bounds, so culling follows the new cable shape.
        mesh.SetTriangles(tri, 0, true);
    }

    // the cable object and its mesh are not children of the ship, so they go with us
    private void OnDestroy()
    {
        if (go != null) Destroy(go);
        if (mesh != null) Destroy(mesh);
    }
}
