/*
 * Holds a decoded model as plain mutable lists and arrays: HfmReader fills them in file order, and
 * HfmClear later edits meshes, nodes and colliders in place. Nodes, materials and meshes refer to
 * each other by index into the model's lists rather than by reference, so removing or reordering
 * list entries would break those links.
 */
using System.Collections.Generic;

namespace Ixrilio.Modules.Knarr;

/// <summary>One decoded .hfm model.</summary>
public sealed class HfmModel
{
    public int Version;
    public string Info = "";
    public readonly List<HfmTexture> Textures = new();
    public readonly List<HfmMaterial> Materials = new();
    public readonly List<HfmMesh> Meshes = new();
    public readonly List<HfmNode> Nodes = new();
    public readonly List<HfmCollider> Colliders = new();

    /// <summary>
    /// Linear search that returns the first node whose name matches exactly, or null when none
    /// does; HfmClear uses it to find body_LOD0.
    /// </summary>
    public HfmNode? Node(string name)
    {
        foreach (var n in Nodes)
            if (n.Name == name) return n;
        return null;
    }
}

/// <summary>One baked texture: pixel data in its GPU format for its full mip chain.</summary>
public sealed class HfmTexture
{
    public string Name;
    public int W, H;
    public int Format;   // 0 = RGBA8, 1 and 2 = 16-byte 4x4 blocks
    public int Mips;
    public bool Linear;
    public bool Point;
    public bool Clamp;
    public byte[] Data;
}

/// <summary>One material: base colour, PBR factors and texture indices.</summary>
public sealed class HfmMaterial
{
    public string Name;
    public float[] Color = new float[4];
    public float Metallic;
    public float Smoothness;
    public float[] Emission = new float[3];
    public float EmissionStrength;   // HFM3: 0..100
    public int Albedo = -1, Normal = -1, MetalSmooth = -1;
    public int Special;
    public bool Cutout;
    public float Cutoff;

    // HFM3 only.
    public float NormalStrength = 1f;
    public int Occlusion = -1;
    public float OcclusionStrength = 1f;
    public int EmissionMap = -1;
}

public sealed class HfmMesh
{
    public string Name;
    /// <summary>
    /// Interleaved x, y, z: vertex i sits at Pos[i*3] to Pos[i*3+2], and VertexCount is derived
    /// from this array's length alone.
    /// </summary>
    public float[] Pos;          // 3 * VertexCount
    public float[] Nrm;          // 3 * VertexCount
    public float[] Uv;           // 2 * VertexCount
    /// <summary>
    /// Parallel to SubIndices: entry s is the material index for triangle list s, so the two lists
    /// must be changed together.
    /// </summary>
    public readonly List<int> SubMaterial = new();
    public readonly List<int[]> SubIndices = new();

    public int VertexCount => Pos.Length / 3;
    public int Tris { get { int n = 0; foreach (var s in SubIndices) n += s.Length / 3; return n; } }
}

public sealed class HfmNode
{
    public string Name;
    public string Group;
    public float[] Pos = new float[3];
    public float[] Rot = new float[4];
    /// <summary>
    /// Index into the model's Meshes; the reader accepts negative values, and HfmClear skips nodes
    /// whose Mesh is below zero.
    /// </summary>
    public int Mesh = -1;
    public int LodMask;
    public bool Generated;
}

/// <summary>A collider primitive the model carries.</summary>
public sealed class HfmCollider
{
    public string Name;
    public string Role;
    public int Kind;            // 0 = box, 1 = triangle mesh
    public bool Trigger;
    public float[] Center = new float[3];
    public float[] Rot = new float[4];
    public float[] Size = new float[3];
    public float[]? Verts;
    public int[]? Tris;
}
