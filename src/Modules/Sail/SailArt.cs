/*
 * Loads one packed model resource, turns its textures, materials and meshes into Unity objects,
 * and builds GameObject hierarchies, box colliders and a bone-weighted skinned mesh from its
 * nodes. Model() parses and caches the model. Prepare() fills s_mats and sizes s_meshes, which
 * MeshOf and Node index into. Group and Skinned call Prepare themselves, but Node and Colliders
 * read the static fields directly, so a Prepare or Group call must come first. Every mesh and
 * material made here is shared by all objects built from it, cached in static fields for the life
 * of the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrilio.Core;
using Ixrilio.Modules.Knarr;
using UnityEngine;

namespace Ixrilio.Modules.Sail;

internal static class SailArt
{
  const string Resource = "Ixrilio.assets.knarr_sea_parts.png";
  static HfmModel s_model;
  /// <summary>
  /// Set before the first attempt, so a failed load is never retried and Model keeps returning
  /// null.
  /// </summary>
  static bool s_tried;
  static Material s_trim;
  static Material[] s_mats;
  static Mesh[] s_meshes;

  /// <summary>
  /// Holds the reason for the last failed load: a missing resource or the caught exception's type
  /// and message.
  /// </summary>
  internal static string LoadError;

  internal static HfmModel Model()
  {
    if (s_tried) return s_model;
    s_tried = true;
    try
    {
      using var st = HfRes.Open(typeof(SailArt).Assembly, Resource);
      if (st == null) { LoadError = "sail_parts resource missing"; return null; }
      // Read may return fewer bytes than asked, so the loop keeps reading until the buffer is full
      // or the stream ends.
      var bytes = new byte[st.Length]; int off = 0, r;
      while (off < bytes.Length && (r = st.Read(bytes, off, bytes.Length - off)) > 0) off += r;
      s_model = HfmReader.FromPngOrRaw(bytes);
      Plugin.Log.LogInfo($"[Seafaring] parts loaded: {s_model.Meshes.Count} meshes, {s_model.Materials.Count} materials, {s_model.Textures.Count} textures, {s_model.Nodes.Count} nodes");
    }
    catch (Exception e) { LoadError = e.GetType().Name + ": " + e.Message; s_model = null; Plugin.Log.LogWarning("[Seafaring] parts: " + LoadError); }
    return s_model;
  }

  // Host material: the game's own wood floor piece shader when reachable, else a generic shader.
  private static Material BaseSrc()
  {
    var zns = ZNetScene.instance;
    Material wood = null;
    // Names are tried in order. The first prefab with a renderer whose shared material uses
    // Custom/Piece wins. Before ZNetScene exists every name is skipped and the fallback shader is
    // used.
    foreach (var pn in new[] { "ashwood_floor_2x2", "wood_floor" })
    {
      var p = zns != null ? zns.GetPrefab(pn) : null;
      if (p == null) continue;
      var r = p.GetComponentsInChildren<Renderer>(true).FirstOrDefault(x => x.sharedMaterial != null
        && x.sharedMaterial.shader.name == "Custom/Piece");
      if (r != null) { wood = r.sharedMaterial; break; }
    }
    return wood ?? ShaderPick.Mat("Standard", "Legacy Shaders/Diffuse", "Sprites/Default");
  }

  private static Texture2D Tex(HfmTexture h)
  {
    // Format 1 maps to BC7 and 2 to BC5; any other value is loaded as raw RGBA32. An unsupported
    // format returns null, and Prepare treats a null texture as an empty slot.
    var fmt = h.Format == 1 ? TextureFormat.BC7 : h.Format == 2 ? TextureFormat.BC5 : TextureFormat.RGBA32;
    if (!SystemInfo.SupportsTextureFormat(fmt)) return null;
    var t = new Texture2D(h.W, h.H, fmt, h.Mips, h.Linear) { name = "hf_sail_" + h.Name };
    t.LoadRawTextureData(h.Data);
    t.filterMode = FilterMode.Trilinear;
    t.anisoLevel = 8;
    t.wrapMode = h.Clamp ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
    // Keeps the loaded mips and marks the texture non-readable, which drops its CPU-side copy.
    t.Apply(false, true);
    return t;
  }

  private static void Prepare()
  {
    // s_mats doubles as the done flag. If the model failed to load, it stays null and each call
    // exits at the next check.
    if (s_mats != null) return;
    var m = Model();
    if (m == null) return;
    var host = BaseSrc();
    // Kept in m.Textures order, so a material's Albedo, Normal and other indices address this
    // array directly; -1 means no texture.
    var tex = m.Textures.Select(Tex).ToArray();
    s_mats = new Material[m.Materials.Count];
    for (int i = 0; i < m.Materials.Count; i++)
    {
      var hm = m.Materials[i];
      var mat = Looks.Moveable(host, "hf_sail_" + hm.Name);
      var c = new Color(hm.Color[0], hm.Color[1], hm.Color[2], hm.Color[3]);
      // With an albedo texture the tint is white so the texture shows unchanged. Without one, the
      // stored colour is converted to gamma space and used on a plain white texture.
      if (hm.Albedo >= 0 && tex[hm.Albedo] != null) { mat.SetTexture("_MainTex", tex[hm.Albedo]); mat.SetColor("_Color", Color.white); }
      else { mat.SetTexture("_MainTex", Texture2D.whiteTexture); mat.SetColor("_Color", c.gamma); }
      if (mat.HasProperty("_BumpMap"))
      {
        if (hm.Normal >= 0 && tex[hm.Normal] != null) { mat.SetTexture("_BumpMap", tex[hm.Normal]); mat.EnableKeyword("_NORMALMAP"); if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", hm.NormalStrength); }
        else { mat.SetTexture("_BumpMap", null); mat.DisableKeyword("_NORMALMAP"); }
      }
      // When a combined metal/smooth map exists, the scalar _Metallic and _Glossiness are set to
      // 1f. Otherwise the material's own scalar values are used.
      if (hm.MetalSmooth >= 0 && tex[hm.MetalSmooth] != null)
      {
        mat.EnableKeyword("_METALLICGLOSSMAP");
        if (mat.HasProperty("_MetallicGlossMap")) mat.SetTexture("_MetallicGlossMap", tex[hm.MetalSmooth]);
        if (mat.HasProperty("_MetallicTex")) mat.SetTexture("_MetallicTex", tex[hm.MetalSmooth]);
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 1f);
        if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 1f);
      }
      else
      {
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", hm.Metallic);
        if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", hm.Smoothness);
      }
      // Emission is only applied when Special is 3. Strength is raised to at least 1, so a
      // strength of 0.5 still gives the plain emission colour.
      if (hm.Special == 3 && mat.HasProperty("_EmissionColor"))
      {
        mat.SetColor("_EmissionColor", new Color(hm.Emission[0], hm.Emission[1], hm.Emission[2]) * Mathf.Max(1f, hm.EmissionStrength));
        mat.EnableKeyword("_EMISSION");
        if (hm.EmissionMap >= 0 && tex[hm.EmissionMap] != null && mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", tex[hm.EmissionMap]);
      }
      if (hm.Cutout && mat.HasProperty("_Cutoff"))
      {
        mat.SetFloat("_Cutoff", hm.Cutoff);
        mat.EnableKeyword("_ALPHATEST_ON");
        // Cutout materials move to the AlphaTest queue so they draw after opaque geometry.
        mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
      }
      s_mats[i] = mat;
    }
    // Only sized here; MeshOf builds each entry the first time a node asks for it.
    s_meshes = new Mesh[m.Meshes.Count];
  }

  private static Mesh MeshOf(int i)
  {
    if (s_meshes[i] != null) return s_meshes[i];
    var hm = s_model.Meshes[i];
    int n = hm.VertexCount;
    var me = new Mesh { name = "hf_sail_" + hm.Name, hideFlags = HideFlags.DontUnloadUnusedAsset };
    // Positions and normals are flat xyz triples and UVs flat xy pairs. For example, vertex 2
    // reads Pos[6..8] and Uv[4..5].
    var v = new Vector3[n]; var nr = new Vector3[n]; var uv = new Vector2[n];
    for (int j = 0; j < n; j++)
    {
      v[j] = new Vector3(hm.Pos[j * 3], hm.Pos[j * 3 + 1], hm.Pos[j * 3 + 2]);
      nr[j] = new Vector3(hm.Nrm[j * 3], hm.Nrm[j * 3 + 1], hm.Nrm[j * 3 + 2]);
      uv[j] = new Vector2(hm.Uv[j * 2], hm.Uv[j * 2 + 1]);
    }
    // 16-bit indices cannot address more than 65535 vertices, so larger meshes switch to 32-bit
    // indices.
    me.indexFormat = n > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
    me.vertices = v; me.normals = nr; me.uv = uv;
    // One submesh per index list, in the same order as the mesh's SubMaterial list that Node
    // assigns.
    me.subMeshCount = hm.SubIndices.Count;
    for (int s = 0; s < hm.SubIndices.Count; s++) me.SetTriangles(hm.SubIndices[s], s, false);
    me.RecalculateBounds();
    me.RecalculateTangents();
    // Frees the CPU copy, so the mesh becomes non-readable. Verts reads the model's arrays for
    // this reason.
    me.UploadMeshData(true);
    return s_meshes[i] = me;
  }

  private static Vector3 V(float[] a) => new(a[0], a[1], a[2]);
  private static Quaternion Q(float[] a)
  {
    var q = new Quaternion(a[0], a[1], a[2], a[3]);
    // An all-zero quaternion is not a valid rotation, so it is read as identity.
    return q.x == 0 && q.y == 0 && q.z == 0 && q.w == 0 ? Quaternion.identity : q;
  }

  // All nodes of a group, in authored coordinates, shipped materials.
  internal static GameObject Group(Transform parent, string group, string name = null, Func<HfmNode, bool> only = null)
  {
    Prepare();
    if (s_model == null) return null;
    var go = new GameObject(name ?? "hf_sf_" + group);
    go.transform.SetParent(parent, false);
    go.layer = parent.gameObject.layer;
    // The optional filter only sees nodes already in the group.
    foreach (var n in s_model.Nodes.Where(n => n.Group == group && (only == null || only(n)))) Node(go.transform, n);
    return go;
  }

  // Prefer the parent ship's own matching material when it has one.
  private static Material Borrowed(Transform anyChild, string hfmName)
  {
    var ship = anyChild != null ? anyChild.GetComponentInParent<Ship>() : null;
    if (ship == null) return null;
    // The name is prefix-matched, so "M_Knarr_Trim" looks for materials starting with
    // "hf_knarr_M_Knarr_Trim". The first match in renderer order is returned.
    string want = "hf_knarr_" + hfmName.TrimStart('_');
    foreach (var r in ship.GetComponentsInChildren<Renderer>(true))
      foreach (var m in r.sharedMaterials)
        if (m != null && m.name.StartsWith(want, StringComparison.Ordinal)) return m;
    return null;
  }

  internal static List<BoxCollider> Colliders(GameObject go, string node)
  {
    var list = new List<BoxCollider>();
    if (s_model == null || go == null) return list;
    foreach (var c in s_model.Colliders)
    {
      int k = c.Role != null ? c.Role.IndexOf(':') : -1;
      // Role is read as text before and after the first colon. Only the part after it is compared,
      // so role "a:mast" matches node "mast". Roles without a colon are skipped, and only Kind 0
      // entries become boxes.
      if (k < 0 || c.Role[(k + 1)..] != node || c.Kind != 0) continue;
      var g = new GameObject(c.Name) { layer = go.layer };
      g.transform.SetParent(go.transform, false);
      g.transform.localPosition = V(c.Center);
      g.transform.localRotation = Q(c.Rot);
      var box = g.AddComponent<BoxCollider>();
      box.size = V(c.Size);
      box.isTrigger = c.Trigger;
      list.Add(box);
    }
    return list;
  }

  internal static GameObject Node(Transform parent, HfmNode n)
  {
    var go = new GameObject(n.Name) { layer = parent.gameObject.layer };
    go.transform.SetParent(parent, false);
    go.transform.localPosition = V(n.Pos);
    go.transform.localRotation = Q(n.Rot);
    if (n.Mesh >= 0)
    {
      var hm = s_model.Meshes[n.Mesh];
      go.AddComponent<MeshFilter>().sharedMesh = MeshOf(n.Mesh);
      var mr = go.AddComponent<MeshRenderer>();
      mr.sharedMaterials = hm.SubMaterial.Select(i =>
      {
        if (s_model.Materials[i].Name != "M_Knarr_Trim") return s_mats[i];
        // Borrowed once from the first ship that has the material, then reused for every later
        // node, including nodes on other ships. While none is found, each call searches again.
        if (s_trim == null) s_trim = Borrowed(parent, "M_Knarr_Trim");
        return s_trim ?? s_mats[i];
      }).ToArray();
      mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
      mr.receiveShadows = true;
    }
    return go;
  }

  // Visible armature mesh, bound to the given bones; with a serpent skin available it replaces the shipped materials.
  static readonly Dictionary<string, Mesh> s_skinned = [];
  internal static SkinnedMeshRenderer Skinned(Transform armRoot, string node, Transform[] bones, int layer)
  {
    Prepare();
    if (s_model == null || bones == null || bones.Length == 0) return null;
    var nn = s_model.Node(node);
    if (nn == null || nn.Mesh < 0) return null;
    var skin = VanillaArt.SerpentSkin();
    string key = node + (skin != null ? "|serpent" : "");
    if (!s_skinned.TryGetValue(key, out var mesh) || mesh == null)
    {
      var hm = s_model.Meshes[nn.Mesh];
      int n = hm.VertexCount;
      var local = V(nn.Pos);
      mesh = new Mesh { name = "hf_sail_skin_" + hm.Name, hideFlags = HideFlags.DontUnloadUnusedAsset };
      var v = new Vector3[n]; var nr = new Vector3[n]; var uv = new Vector2[n]; var bw = new BoneWeight[n];
      for (int j = 0; j < n; j++)
      {
        // Vertices are offset by the node position so the mesh sits in the armature root's space,
        // not the node's.
        v[j] = new Vector3(hm.Pos[j * 3], hm.Pos[j * 3 + 1], hm.Pos[j * 3 + 2]) + local;
        nr[j] = new Vector3(hm.Nrm[j * 3], hm.Nrm[j * 3 + 1], hm.Nrm[j * 3 + 2]);
        uv[j] = new Vector2(hm.Uv[j * 2], hm.Uv[j * 2 + 1]);
        // With a skin, u is the angle around the node's vertical axis divided by π, and v is
        // height times 0.35. A vertex straight along +x gets u 0; one along -x gets u 1.
        if (skin != null) uv[j] = new Vector2(Mathf.Abs(Mathf.Atan2(v[j].z - local.z, v[j].x - local.x)) / Mathf.PI, v[j].y * 0.35f);
        SailRules.KrakenWeights(v[j].y, out int a, out int bn, out float w);
        // Bone indices are clamped into the bones array. Equal indices give one bone with full
        // weight; otherwise the weight is split as 1-w and w.
        a = Mathf.Clamp(a, 0, bones.Length - 1);
        bn = Mathf.Clamp(bn, 0, bones.Length - 1);
        bw[j] = bn == a ? new BoneWeight { boneIndex0 = a, weight0 = 1f } : new BoneWeight { boneIndex0 = a, weight0 = 1f - w, boneIndex1 = bn, weight1 = w };
      }
      mesh.indexFormat = n > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
      mesh.vertices = v; mesh.normals = nr; mesh.uv = uv; mesh.boneWeights = bw;
      mesh.subMeshCount = hm.SubIndices.Count;
      for (int s = 0; s < hm.SubIndices.Count; s++) mesh.SetTriangles(hm.SubIndices[s], s, false);
      var poses = new Matrix4x4[bones.Length];
      // Bone i is taken to rest i*1.25 units up the y axis, so bone 2's bind pose translates by
      // (0, -2.5, 0).
      for (int i = 0; i < poses.Length; i++) poses[i] = Matrix4x4.Translate(new Vector3(0f, -i * 1.25f, 0f));
      mesh.bindposes = poses;
      mesh.RecalculateBounds();
      mesh.RecalculateTangents();
      mesh.UploadMeshData(true);
      s_skinned[key] = mesh;
    }
    var go = new GameObject(node) { layer = layer };
    go.transform.SetParent(armRoot, false);
    var smr = go.AddComponent<SkinnedMeshRenderer>();
    smr.sharedMesh = mesh;
    smr.bones = bones;
    smr.rootBone = bones[0];
    // Fixed bounds, 14 units wide and centred 4 up. With updateWhenOffscreen off they are not
    // recomputed from the bones.
    smr.localBounds = new Bounds(new Vector3(0f, 4f, 0f), new Vector3(14f, 14f, 14f));
    smr.quality = SkinQuality.Bone2;
    smr.updateWhenOffscreen = false;
    var hmn = s_model.Meshes[nn.Mesh];
    // A serpent skin replaces every submesh material; otherwise the shipped materials are used in
    // submesh order.
    smr.sharedMaterials = hmn.SubMaterial.Select(i => skin != null ? skin : s_mats[i]).ToArray();
    smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
    smr.receiveShadows = true;
    return smr;
  }

  /// <summary>
  /// Only loads the model; materials and meshes are not prepared.
  /// </summary>
  internal static HfmNode Find(string name) { Model(); return s_model?.Node(name); }

  // Authored local-space vertices of one mesh node.
  internal static Vector3[] Verts(string node)
  {
    Model();
    var n = s_model?.Node(node);
    if (n == null || n.Mesh < 0) return null;
    var hm = s_model.Meshes[n.Mesh];
    var v = new Vector3[hm.VertexCount];
    // Taken from the model's arrays, not from the uploaded mesh, which is no longer readable.
    for (int j = 0; j < v.Length; j++) v[j] = new Vector3(hm.Pos[j * 3], hm.Pos[j * 3 + 1], hm.Pos[j * 3 + 2]);
    return v;
  }

  /// <summary>
  /// Returns an empty sequence when the model failed to load.
  /// </summary>
  internal static IEnumerable<HfmNode> Nodes(string group) { Model(); return s_model != null ? s_model.Nodes.Where(n => n.Group == group) : Enumerable.Empty<HfmNode>(); }
}
