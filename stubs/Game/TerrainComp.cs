// Stand-in for the game's TerrainComp (game): a zone's terrain edits (height deltas and paint), applied by operations and kept compressed in its ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    private ZNetView m_nview;
    private Heightmap m_hmap;
    private int m_width = 64;
    private float m_size = 64f;
    private int m_operations;
    private bool m_initialized;
    private bool[] m_modifiedHeight;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedPaint;
    private Color[] m_paintMask;
    private Vector3 m_lastOpPoint;
    private float m_lastOpRadius;
    private uint m_lastDataRevision = uint.MaxValue;

    private void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_hmap = GetComponentInParent<Heightmap>();
        int n = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[n];
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedPaint = new bool[n];
        m_paintMask = new Color[n];
        m_initialized = true;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<ZPackage>("ApplyOperation", RPC_ApplyOperation);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    private void Update()
    {
        CheckLoad();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckLoad()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastDataRevision) return;
        m_lastDataRevision = zdo.DataRevision;
        Load();
    }

    public void ApplyOperation(TerrainOp modifier)
    {
        var pkg = new ZPackage();
        pkg.Write(modifier.transform.position);
        pkg.Write(false);
        pkg.Write(Utils.GetPrefabName(modifier.gameObject).GetStableHashCode());
        m_nview.InvokeRPC("ApplyOperation", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ApplyOperation(long sender, ZPackage pkg)
    {
        if (!m_nview.IsOwner()) return;
        Vector3 pos = pkg.ReadVector3();
        Vector3 rot = Vector3.zero;
        if (pkg.ReadBool()) rot = pkg.ReadVector3();
        int hash = pkg.ReadInt();
        if (ObjectDB.instance == null || !ObjectDB.instance.TryGetTerrainOp(hash, out TerrainOp op) || op == null) return;
        InternalDoOperation(pos, rot, op.m_settings);
        Save(!op.m_settings.m_level && !op.m_settings.m_raise && !op.m_settings.m_smooth);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InternalDoOperation(Vector3 pos, Vector3 rot, TerrainOp.Settings modifier)
    {
        Vector3 origin = transform.position - new Vector3(m_size / 2f, 0f, m_size / 2f);
        float step = m_size / m_width;
        for (int y = 0; y <= m_width; y++)
            for (int x = 0; x <= m_width; x++)
            {
                Vector3 vertex = origin + new Vector3(x * step, 0f, y * step);
                float d = Utils.DistanceXZ(vertex, pos);
                int i = y * (m_width + 1) + x;
                if (modifier.m_level && d <= modifier.m_levelRadius)
                    LevelTerrain(i, pos.y + modifier.m_levelOffset - transform.position.y);
                if (modifier.m_raise && d <= modifier.m_raiseRadius)
                    RaiseTerrain(i, modifier.m_raiseDelta * (1f - d / Mathf.Max(modifier.m_raiseRadius, 0.01f)));
                // This stub only halves the stored smoothing delta, unlike the game, which smooths
                // each vertex toward the heights of its neighbours.
                if (modifier.m_smooth && d <= modifier.m_smoothRadius && m_modifiedHeight[i])
                    m_smoothDelta[i] *= 0.5f;
                // This stub handles only cleared paint, unlike the game's operations, which can
                // also paint dirt, cultivated or paved ground.
                if (modifier.m_paintCleared && d <= modifier.m_paintRadius)
                {
                    m_modifiedPaint[i] = true;
                    m_paintMask[i] = Color.clear;
                }
            }
        m_lastOpPoint = pos;
        m_lastOpRadius = modifier.GetRadius();
        // This stub never refreshes m_hmap after an edit or a Load, unlike the game, which pokes
        // the heightmap so its mesh and collider rebuild and resets the grass.
        m_operations++;
    }

    // A vertex's height change stays within 8 m of the generated ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LevelTerrain(int i, float delta)
    {
        m_modifiedHeight[i] = true;
        m_levelDelta[i] = Mathf.Clamp(delta, -8f, 8f);
        m_smoothDelta[i] = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RaiseTerrain(int i, float delta)
    {
        m_modifiedHeight[i] = true;
        m_levelDelta[i] = Mathf.Clamp(m_levelDelta[i] + delta, -8f, 8f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save(bool paintOnly)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_operations);
        pkg.Write(m_lastOpPoint.x);
        pkg.Write(m_lastOpPoint.y);
        pkg.Write(m_lastOpPoint.z);
        pkg.Write(m_lastOpRadius);
        pkg.Write(m_modifiedHeight.Length);
        for (int i = 0; i < m_modifiedHeight.Length; i++)
        {
            pkg.Write(m_modifiedHeight[i]);
            if (!m_modifiedHeight[i]) continue;
            pkg.Write(m_levelDelta[i]);
            pkg.Write(m_smoothDelta[i]);
        }
        pkg.Write(m_modifiedPaint.Length);
        for (int i = 0; i < m_modifiedPaint.Length; i++)
        {
            pkg.Write(m_modifiedPaint[i]);
            if (!m_modifiedPaint[i]) continue;
            pkg.Write(m_paintMask[i].r);
            pkg.Write(m_paintMask[i].g);
            pkg.Write(m_paintMask[i].b);
            pkg.Write(m_paintMask[i].a);
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_TCData, Utils.Compress(pkg.GetArray()));
        m_lastDataRevision = zdo.DataRevision;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_TCData);
        if (data == null) return false;
        var pkg = new ZPackage(Utils.Decompress(data));
        pkg.ReadInt();
        m_operations = pkg.ReadInt();
        m_lastOpPoint = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
        m_lastOpRadius = pkg.ReadSingle();
        int n = pkg.ReadInt();
        if (n != m_modifiedHeight.Length) return false;
        for (int i = 0; i < n; i++)
        {
            m_modifiedHeight[i] = pkg.ReadBool();
            m_levelDelta[i] = m_modifiedHeight[i] ? pkg.ReadSingle() : 0f;
            m_smoothDelta[i] = m_modifiedHeight[i] ? pkg.ReadSingle() : 0f;
        }
        n = pkg.ReadInt();
        for (int i = 0; i < n && i < m_modifiedPaint.Length; i++)
        {
            m_modifiedPaint[i] = pkg.ReadBool();
            m_paintMask[i] = m_modifiedPaint[i] ? new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle()) : Color.black;
        }
        return true;
    }
}
