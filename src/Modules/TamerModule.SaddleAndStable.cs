/*
 * Fits a generated saddle mesh to a tamed mount, handles saddle colour requests, and keeps each
 * player's Stable of registered mounts. MeasureFit turns the mount's attach point, scale and
 * capsule collider into a rounded Fit. MeshFor takes that fit, starts a background
 * SaddleGeo.Build, polls it on later calls, and turns at most one finished result into a Mesh per
 * frame, cached by the fit's key. EnsureVisual adds the hidden child that SaddleVisual fills once
 * the fit is known. The colour sits in the mount's ZDO under "HF_SaddleDye" and only the owner's
 * RpcSaddleDye writes it. The Stable roster is an encoded string in the player's customData, with
 * a decoded copy cached against that string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using UnityEngine;

namespace Ixrilio.Modules;

/// <summary>Pets and Mounts: the fitted saddle visual, saddle colours and the Stable of registered mounts.</summary>
public partial class TamerModule : Module
{
    // The saddle fit for a mount: the seat height from the attach point (lowered by SeatBelowAttach), the species
    // ratios, the capsule collider where it agrees, and the per-kind size factors; sizes rounded to the centimetre.
    internal static SaddleGeo.Fit MeasureFit(Tameable t, Sadle s, Mount kind, out string how)
    {
        // Ratios gives the per-kind multipliers that turn seat height into width, length and
        // depth, the Wide value copied into the fit, and seatF, the unscaled seat height used when
        // the attach point is implausible.
        Ratios(kind, out float aR, out float lR, out float dR, out float wideR, out float seatF);
        Transform root = t.transform;
        Vector3 ls = root.lossyScale;
        // Both factors are floored at 0.05 and taken as absolute values, so a zero or mirrored
        // scale cannot collapse or flip the measurements; sxz uses the larger horizontal axis.
        float sy = Mathf.Max(0.05f, Mathf.Abs(ls.y));
        float sxz = Mathf.Max(0.05f, Mathf.Max(Mathf.Abs(ls.x), Mathf.Abs(ls.z)));
        // The attach point: the seat height.
        Transform attach = s.m_attachPoint != null ? s.m_attachPoint : s.transform;
        // InverseTransformPoint gives a root-local height with the root scale removed, so
        // multiplying by sy brings it back to metres: local y 1.2 on a root scaled 1.5 gives 1.8.
        float attachH = root.InverseTransformPoint(attach.position).y * sy;
        // The negated test also catches NaN, because every comparison with NaN is false.
        if (!(attachH > 0.3f && attachH < 6f))
        {
            attachH = seatF * sy; // an implausible attach height: the species-scaled default
        }
        // The seat never drops below 0.30 m, even when the attach point sits within
        // SeatBelowAttach of the root.
        float seat = Mathf.Max(0.30f, attachH - SeatBelowAttach);
        float a = aR * seat;
        float l = lR * seat;
        float d = dR * seat;
        string how0 = "no capsule";
        // The mount's own capsule is used first, otherwise the first one found among its children.
        CapsuleCollider cap = t.GetComponent<CapsuleCollider>() ?? t.GetComponentInChildren<CapsuleCollider>();
        if (cap != null)
        {
            float r = cap.radius * sxz;
            // The height is scaled by sy only when the capsule runs along Y (direction 1); X and Z
            // capsules use the horizontal factor.
            how0 = "capsule r " + r.ToString("0.00") + " h " + (cap.height * (cap.direction == 1 ? sy : sxz)).ToString("0.00") + " dir " + cap.direction;
            // Only a radius within 60% to 160% of the ratio width is trusted. With a = 0.40, radii
            // from 0.24 to 0.64 count, and r = 0.50 moves a to 0.40 + 0.3 × 0.10 = 0.43.
            if (r > 0.6f * a && r < 1.6f * a)
            {
                a = Mathf.Lerp(a, r, 0.3f); // a close capsule radius pulls the width toward it
            }
        }
        // In this method, entries 0 and 1 only appear in the log text, while 2 and 3 scale width
        // and length; depth is left unscaled.
        float[] f = FitCfg(kind);
        a *= f[2];
        l *= f[3];
        how = "seat height " + attachH.ToString("0.00") + " m, root scale " + ls.x.ToString("0.00") + "/" + ls.y.ToString("0.00") + "/" + ls.z.ToString("0.00") + ", " + how0 + ", offsets " + f[0].ToString("0.00") + "/" + f[1].ToString("0.00") + ", size x" + f[2].ToString("0.00") + "/x" + f[3].ToString("0.00");
        // Each size is clamped and then rounded to 0.01, so near-identical mounts produce equal
        // values. For example, a = 0.434 becomes 0.43, and a = 0.9 clamps to 0.75.
        return new SaddleGeo.Fit
        {
            Kind = KindIndex(kind),
            A = Mathf.Round(Mathf.Clamp(a, 0.14f, 0.75f) * 100f) / 100f,
            L = Mathf.Round(Mathf.Clamp(l, 0.40f, 1.30f) * 100f) / 100f,
            D = Mathf.Round(Mathf.Clamp(d, 0.28f, 1.30f) * 100f) / 100f,
            Wide = wideR,
            Slots = SlotsFor(kind)
        };
    }

    /// <summary>
    /// Finished meshes by fit key. An entry can be a destroyed Unity mesh, which the != null test
    /// in MeshFor treats as missing.
    /// </summary>
    private static readonly Dictionary<string, Mesh> fitMeshes = new Dictionary<string, Mesh>();
    /// <summary>
    /// Background builds in flight by fit key. A key leaves when its task completes and comes back
    /// only when its conversion is pushed to a later frame.
    /// </summary>
    private static readonly Dictionary<string, Task<SaddleGeo.Data>> pendingBuilds = new Dictionary<string, Task<SaddleGeo.Data>>();
    /// <summary>
    /// The frame of the last task-to-mesh conversion, which enforces one conversion per frame.
    /// </summary>
    private static int lastBuildFrame = -1;
    /// <summary>
    /// Prefab names that LogFit has already written.
    /// </summary>
    private static readonly HashSet<string> fitLogged = new HashSet<string>();

    // The mesh on the main thread: the generation runs off it (SaddleGeo), so building the mesh is a handful of
    // array copies. Until it is ready the vanilla saddle stays.
    private static Mesh MeshFor(SaddleGeo.Fit fit)
    {
        string key = fit.Key;
        // The comparison uses Unity's equality, so a destroyed cached mesh is rebuilt rather than
        // returned.
        if (fitMeshes.TryGetValue(key, out Mesh cached) && cached != null)
        {
            return cached;
        }
        // Once any build has failed, every fit gets null here for as long as the flag stays set,
        // not only the failed key.
        if (buildBroken)
        {
            return null;
        }
        if (!pendingBuilds.TryGetValue(key, out Task<SaddleGeo.Data> task))
        {
            // The first request: the generation runs off the main thread and is polled on later calls; the cap
            // bounds the builds in flight.
            if (pendingBuilds.Count >= 2)
            {
                return null;
            }
            SaddleGeo.Fit f = fit;
            pendingBuilds[key] = Task.Run(() => SaddleGeo.Build(f));
            return null;
        }
        if (!task.IsCompleted)
        {
            return null; // still building: vanilla saddle meanwhile
        }
        // The task is removed before its result is checked, so a faulted task is not polled again;
        // the one-per-frame path puts it back.
        pendingBuilds.Remove(key);
        if (task.IsFaulted || task.IsCanceled)
        {
            // A broken recipe should not be asked again every frame.
            buildBroken = true;
            Plugin.Log.LogWarning("[Tamer] saddle model build failed: " + (task.Exception != null ? task.Exception.GetBaseException().Message : "cancelled") + "; the vanilla saddle stays");
            return null;
        }
        // When another mesh was already built this frame, the finished task is re-added and the
        // next call in a later frame converts it.
        if (lastBuildFrame == Time.frameCount)
        {
            pendingBuilds[key] = task; // one mesh per frame is the budget; the next fit waits a frame, vanilla meanwhile
            return null;
        }
        lastBuildFrame = Time.frameCount;
        SaddleGeo.Data d = task.Result;
        Mesh m = new Mesh
        {
            name = "HF_Saddle_" + key,
            indexFormat = d.V.Count > 60000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16
        };
        m.SetVertices(d.V);
        m.SetNormals(d.N);
        m.SetUVs(0, d.UV);
        m.SetColors(d.C);
        m.SetTriangles(d.T, 0);
        m.RecalculateBounds();
        // A tangent failure is only logged; the mesh is still cached and returned with its bounds
        // and normals.
        try { m.RecalculateTangents(); } catch (Exception ex) { Diag.Quiet("TamerSaddle:240", ex); }
        // Past 40 entries the whole cache is emptied rather than trimmed, so later requests for
        // those keys start new builds.
        if (fitMeshes.Count > 40)
        {
            fitMeshes.Clear(); // the cache is bounded
        }
        fitMeshes[key] = m;
        return m;
    }

    // "bone/path" for the fit log: the path from below the stop transform down to the node.
    private static string PathOf(Transform tr, Transform stop)
    {
        List<string> parts = new List<string>();
        // Names are collected upward and then reversed to read top-down; the stop transform itself
        // is excluded, and if it is not an ancestor the path runs to the scene root.
        while (tr != null && tr != stop)
        {
            parts.Add(tr.name);
            tr = tr.parent;
        }
        parts.Reverse();
        return string.Join("/", parts);
    }

    // The one-shot measurements for the log: the vanilla saddle's renderers and the species' body, so a mis-fit has
    // its numbers next to it. Once per prefab, and only the first few.
    private static void LogFit(Tameable t, Sadle s, Mount kind, SaddleGeo.Fit fit, string how, List<Renderer> vanilla)
    {
        try
        {
            string key = Util.PrefabName(t.gameObject);
            // Add fails for a prefab already logged. The post-increment lets counts 0 to 8 pass,
            // so at most nine prefabs are logged, and the counter only advances for new prefabs.
            if (!fitLogged.Add(key) || fitLogs++ > 8)
            {
                return;
            }
            Transform root = t.transform;
            Transform attach = s.m_attachPoint;
            Plugin.Log.LogInfo("[Tamer] fit " + key + " (" + kind + "): scale " + root.lossyScale + "; " + how +
                               "; model A " + fit.A.ToString("0.00") + " L " + fit.L.ToString("0.00") + " D " + fit.D.ToString("0.00") + " wide " + fit.Wide.ToString("0.0") + " slots " + fit.Slots);
            Plugin.Log.LogInfo("[Tamer] fit " + key + ": Sadle '" + PathOf(s.transform, root) + "', attach '" +
                               (attach != null ? PathOf(attach, root) : "none") + "' at root-space " + (attach != null ? root.InverseTransformPoint(attach.position).ToString("0.000") : "-") +
                               ", anim '" + s.m_attachAnimation + "', detach " + s.m_detachOffset + ", stamina " + s.m_maxStamina + ", hover '" + s.m_hoverText + "'");
            List<string> chain = new List<string>();
            // The chain starts at the attach point and walks up to eight ancestors, stopping
            // before root; with no attach point it is empty.
            for (Transform x = attach; x != null && x != root && chain.Count < 8; x = x.parent)
            {
                chain.Add(x.name);
            }
            Plugin.Log.LogInfo("[Tamer] fit " + key + ": bone chain " + string.Join(" < ", chain));
            // Only the first four vanilla renderers are described.
            foreach (Renderer r in vanilla.Take(4))
            {
                Material m = r.sharedMaterial;
                SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                Plugin.Log.LogInfo("[Tamer] fit " + key + ": vanilla saddle renderer " + r.GetType().Name + " '" + r.name + "' bounds " + r.bounds.size.ToString("0.00") +
                                   " rootBone " + (smr != null && smr.rootBone != null ? smr.rootBone.name : "-") + " material '" + (m != null ? m.name : "-") +
                                   "' shader '" + (m != null && m.shader != null ? m.shader.name : "-") + "' keywords [" + (m != null ? string.Join(" ", m.shaderKeywords) : "") +
                                   "] textures [" + (m != null ? string.Join(" ", m.GetTexturePropertyNames().Select(n => n + "=" + (m.GetTexture(n) != null ? m.GetTexture(n).name : "-"))) : "") + "]");
            }
            LODGroup lod = t.GetComponentInChildren<LODGroup>(true);
            Plugin.Log.LogInfo("[Tamer] fit " + key + ": LODGroup " + (lod != null ? lod.lodCount + " levels" : "none"));
            Renderer body = null;
            float best = 0;
            // The renderer with the largest world-bounds volume, inactive ones included, is taken
            // as the body; the saddle's own children and particle renderers are skipped.
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
            {
                if (r.transform.IsChildOf(s.transform) || r is ParticleSystemRenderer)
                {
                    continue;
                }
                Vector3 sz = r.bounds.size;
                float v = sz.x * sz.y * sz.z;
                if (v > best)
                {
                    best = v;
                    body = r;
                }
            }
            if (body != null)
            {
                Plugin.Log.LogInfo("[Tamer] fit " + key + ": body renderer '" + body.name + "' " + body.GetType().Name + " bounds " + body.bounds.size.ToString("0.00") + " (world axes)");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Tamer] fit log: " + e.Message);
        }
    }

    // The saddle's visual: a hidden child under the saddle that SaddleVisual builds and shows once the fit is known.
    // A wolf needs its own saddle child; every other kind needs UniOn.
    internal static void EnsureVisual(Tameable t)
    {
        try
        {
            // The Instance check covers the module not yet existing; the Enabled option turns all
            // visuals off.
            if (t == null || t.m_saddle == null || Instance == null || !Instance.Enabled.Value)
            {
                return;
            }
            Mount kind = KindOf(t.gameObject);
            if (kind == Mount.None)
            {
                return;
            }
            // For a wolf, only the saddle child named HF_WolfSaddle gets a visual; for every other
            // kind, UniOn decides.
            if (kind == Mount.Wolf)
            {
                if (t.m_saddle.gameObject.name != "HF_WolfSaddle")
                {
                    return;
                }
            }
            else if (!UniOn)
            {
                return;
            }
            Transform seat = t.m_saddle.transform;
            // One visual per saddle.
            if (seat.Find("HF_SaddleVisual") != null)
            {
                return;
            }
            // The visual shares the saddle's layer, so layer-based rendering and culling treat
            // both alike.
            GameObject go = new GameObject("HF_SaddleVisual") { layer = t.m_saddle.gameObject.layer };
            go.transform.SetParent(seat, false);
            go.AddComponent<MeshFilter>(); // the mesh is built once the fit is known: the size comes from the mount
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            // The renderer stays off until a mesh exists, which leaves the vanilla saddle showing
            // in the meantime.
            mr.enabled = false;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
            go.AddComponent<SaddleVisual>().Init(t, t.m_saddle, kind);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Tamer] saddle visual: " + e.Message);
        }
    }

    // A transform anywhere under root by name, case-insensitive.
    internal static Transform FindBone(Transform root, string name)
    {
        // The search includes the root itself and inactive transforms, and the first match in
        // GetComponentsInChildren order wins.
        foreach (Transform c in root.GetComponentsInChildren<Transform>(true))
        {
            if (string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase))
            {
                return c;
            }
        }
        return null;
    }

    // A saddle in the player's inventory; a dyed one wins.
    internal static ItemDrop.ItemData FindSaddle(Player p)
    {
        Inventory inv = p != null ? p.GetInventory() : null;
        if (inv == null)
        {
            return null;
        }
        ItemDrop.ItemData any = null;
        // The first saddle is remembered as a fallback; the first one carrying HF_Dye custom data
        // is returned at once.
        foreach (ItemDrop.ItemData i in inv.GetAllItems())
        {
            if (i == null || !SaddleRules.IsSaddleName(i.m_shared.m_name))
            {
                continue;
            }
            any ??= i;
            if (i.m_customData != null && i.m_customData.ContainsKey("HF_Dye"))
            {
                return i;
            }
        }
        return any;
    }

    // The saddle textures: the atlas with its metal layer.
    internal static List<ValueTuple<Texture, Texture>> SaddleTextures()
    {
        List<ValueTuple<Texture, Texture>> textures = new List<ValueTuple<Texture, Texture>>();
        try
        {
            // If building either texture throws, the list comes back empty instead of holding a
            // partial pair.
            textures.Add(new ValueTuple<Texture, Texture>(HfAtlas(), HfMetal()));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Tamer] saddle textures: " + e.Message);
        }
        return textures;
    }

    /// <summary>
    /// This is a reference comparison with the cached atlas, so it is false whenever either side is
    /// null.
    /// </summary>
    internal static bool IsHfAtlas(Texture t) => t != null && hfAtlas != null && t == hfAtlas;

    // The mount to recolour: the one being ridden, else the one hovered, if it can be dyed.
    internal static Tameable MountToDye(Player p)
    {
        if (p == null)
        {
            return null;
        }
        // The mount being ridden is found through the player's doodad controller; when nothing is
        // ridden, the hovered object's Tameable parent is used.
        Tameable t = p.GetDoodadController() is Sadle s ? s.GetTameable() : null;
        if (t == null)
        {
            GameObject h = ((Humanoid)p).GetHoverObject();
            t = h != null ? h.GetComponentInParent<Tameable>() : null;
        }
        return MountDyeable(t) ? t : null;
    }

    /// <summary>
    /// A reflected accessor for Tameable's private m_nview, shared by the dye and Stable checks.
    /// </summary>
    private static readonly AccessTools.FieldRef<Tameable, ZNetView> tameNv = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");
    /// <summary>
    /// Per sender, the start time of the current one-second window and the count of requests in it.
    /// </summary>
    private static readonly Dictionary<long, ValueTuple<float, int>> dyeRate = new Dictionary<long, ValueTuple<float, int>>();

    internal static bool MountDyeable(Tameable t)
    {
        // Unity's bool conversion also rejects a Tameable whose object has been destroyed.
        if (t == null || !(bool)t)
        {
            return false;
        }
        Character c = t.GetComponent<Character>();
        ZNetView nv = tameNv(t);
        // A SaddleLook component is required because SendMountDye routes edits through it.
        return c != null && c.IsTamed() && nv != null && nv.IsValid() && Saddled(t) && t.GetComponent<SaddleLook>() != null;
    }

    internal static string MountDyeCode(Tameable t)
    {
        ZNetView nv = tameNv(t);
        // An absent or invalid value comes back as an empty string.
        string v = nv != null && nv.IsValid() ? nv.GetZDO().GetString("HF_SaddleDye", "") : "";
        return SaddleRules.ValidDye(v) ? v : "";
    }

    internal static void SendMountDye(Tameable t, string code)
    {
        SaddleLook v = t != null ? t.GetComponent<SaddleLook>() : null;
        if (v != null)
        {
            // The edit goes through SaddleLook; without that component nothing is sent.
            v.Edit(code);
        }
    }

    // The mount's owner: a tame beast wearing a saddle takes a recolour. A SET, not a toggle (concurrent senders
    // converge), and nobody else's mount.
    private static void RpcSaddleDye(Tameable t, long sender, string code)
    {
        try
        {
            ZNetView nv = tameNv(t);
            // Only the owner of the mount's ZNetView acts, so a single peer writes the ZDO.
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || !UniOn)
            {
                return;
            }
            if (!SaddleRules.ValidDye(code))
            {
                return;
            }
            Character c = t.GetComponent<Character>();
            if (c == null || !c.IsTamed() || !Saddled(t))
            {
                return;
            }
            // The sender needs ward access at the mount's position.
            if (!Util.SenderHasWardAccess(sender, t.transform.position))
            {
                return;
            }
            // The sender must resolve to a player within 60 m of the mount; uid is that player's
            // ID, used in the ownership test below.
            if (!SenderPlayer(sender, nv.transform.position, 60f, out long uid))
            {
                return;
            }
            long owner = nv.GetZDO().GetLong(ZStableOwner, 0L); // a mount registered to someone else keeps its colour
            if (owner != 0L && owner != uid)
            {
                return;
            }
            // A window more than one second old starts a new window with a count of zero.
            if (!dyeRate.TryGetValue(sender, out ValueTuple<float, int> rate) || Time.time - rate.Item1 > 1f)
            {
                rate = new ValueTuple<float, int>(Time.time, 0);
            }
            // A 13th request inside the same second is dropped, but its count is still stored, so
            // the sender stays blocked until the window runs out.
            if (++rate.Item2 > 12)
            {
                dyeRate[sender] = rate;
                return;
            }
            dyeRate[sender] = rate;
            // Past 64 senders the whole table is cleared, which resets every sender's count.
            if (dyeRate.Count > 64)
            {
                dyeRate.Clear();
            }
            // The ZDO write is skipped when it already holds the same code.
            if (nv.GetZDO().GetString("HF_SaddleDye", "") != code)
            {
                nv.GetZDO().Set("HF_SaddleDye", code);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Tamer] saddle colour rpc: " + e.Message);
        }
    }

    // ---- The Stable: registered mounts with names ----
    private static void BindStable()
    {
        StableKey = Options.Bind("Tamer", "StableKey", KeyCode.Keypad9, "Opens the Stable window (your registered mounts). Looking at your own saddled tame that is not registered yet: registers it (rebind in Key Bindings)");
        CycleMountKey = Options.Bind("Tamer", "CycleMountKey", KeyCode.Keypad4, "Switches your active mount to the next one in your Stable (also a button in the Stable window; rebind in Key Bindings)");
        RecallMountKey = Options.Bind("Tamer", "RecallMountKey", KeyCode.Keypad8, "Sends your ACTIVE mount back to the Stable (recall). It must be near you (loaded), not ridden by someone else, and not in combat; you are got off first if you ride it. Summon Mount brings the same animal back (rebind in Key Bindings)");
        // The slot count is bounded to the range 1 to 12 given here.
        StableSlots = Options.Bind("Tamer", "StableSlots", 6, "How many mounts one player can register in the Stable", true, 1, 12);
        StableAutoRegister = Options.Bind("Tamer", "StableAutoRegister", true, "Riding a saddled mount for the first time registers it in your Stable (and makes it active if you have none)");
    }

    /// <summary>
    /// The decoded roster for stableRaw. The roster is static and shared, so callers that change it
    /// copy it first, as StableRelease and StableSetActive do.
    /// </summary>
    private static List<StableRules.Entry> stableCache = new List<StableRules.Entry>();

    // The roster, cached per customData value.
    internal static List<StableRules.Entry> StableList(Player p)
    {
        string raw = p != null && p.m_customData != null && p.m_customData.TryGetValue(StableData, out string v) ? v : "";
        // Any difference in the raw string, including a different player's data, decodes again; an
        // equal string returns the cached list itself.
        if (!string.Equals(raw, stableRaw))
        {
            stableCache = StableRules.Decode(raw);
            stableRaw = raw;
        }
        return stableCache;
    }

    private static string StableActiveId(Player p) => p != null && p.m_customData != null && p.m_customData.TryGetValue(StableActiveData, out string v) ? v : "";
    private static void StableSave(Player p, List<StableRules.Entry> list, string active)
    {
        if (p == null || p.m_customData == null)
        {
            return;
        }
        // Decoding right after encoding leaves the cache holding exactly what was stored.
        string raw = StableRules.Encode(list);
        p.m_customData[StableData] = raw;
        stableRaw = raw;
        stableCache = StableRules.Decode(raw);
        // An empty active ID removes the key rather than storing an empty string.
        if (string.IsNullOrEmpty(active))
        {
            p.m_customData.Remove(StableActiveData);
        }
        else
        {
            p.m_customData[StableActiveData] = active;
        }
    }

    // ZDOID "userId:id" both directions
    private static string IdStr(ZDOID id) => id.UserID + ":" + id.ID;
    private static bool TryId(string s, out ZDOID id)
    {
        id = ZDOID.None;
        // Parsing relies on StableRules.ValidId having accepted the string first; id stays ZDOID.None
        // on rejection.
        if (!StableRules.ValidId(s))
        {
            return false;
        }
        // For example, "12345:67" splits at the first colon into UserID 12345 and ID 67.
        int c = s.IndexOf(':');
        id = new ZDOID(long.Parse(s.Substring(0, c)), uint.Parse(s.Substring(c + 1)));
        return true;
    }

    private static long NowUnix => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private static string StableKeyName => Theme.KeyName(StableKey != null ? StableKey.Value : KeyCode.Keypad9);

    private static string MountName(Tameable t)
    {
        try
        {
            // A name stored on the ZDO under HF_StableName takes precedence; otherwise the
            // localized hover name is used.
            string overridden = t.GetComponent<ZNetView>()?.GetZDO()?.GetString("HF_StableName", "");
            return string.IsNullOrEmpty(overridden) ? Localization.instance.Localize(t.GetHoverName()) : overridden;
        }
        catch (Exception e)
        {
            // Any failure while reading the name falls back to "Mount".
            Diag.Quiet("TamerStable:56", e);
            return "Mount";
        }
    }
    private static StableRules.Entry EntryFor(Tameable t)
    {
        Character c = t.GetComponent<Character>();
        ZNetView nv = t.GetComponent<ZNetView>();
        // Stars are the level minus one, floored at zero, so level 1 gives 0 and level 3 gives 2.
        // Position and the Seen time are snapshots taken now.
        return new StableRules.Entry
        {
            Id = IdStr(nv.GetZDO().m_uid),
            Name = StableRules.Sanitize(MountName(t)),
            Species = StableRules.Sanitize(Localization.instance.Localize(c.m_name)),
            Stars = Mathf.Max(0, c.GetLevel() - 1),
            Saddled = Saddled(t),
            X = t.transform.position.x,
            Y = t.transform.position.y,
            Z = t.transform.position.z,
            Seen = NowUnix
        };
    }

    private static bool Registrable(Tameable t, out string why)
    {
        why = null;
        Character c = t != null ? t.GetComponent<Character>() : null;
        ZNetView nv = t != null ? t.GetComponent<ZNetView>() : null;
        // The checks run in order and the first failure supplies the message shown to the player.
        if (c == null || nv == null || !nv.IsValid())
        {
            why = "Nothing to register";
            return false;
        }
        if (!c.IsTamed())
        {
            why = "Only a tame animal can be registered";
            return false;
        }
        if (KindOf(t.gameObject) == Mount.None)
        {
            why = "That animal cannot carry a saddle";
            return false;
        }
        Player p = Player.m_localPlayer;
        long owner = nv.GetZDO().GetLong(ZStableOwner, 0L);
        // A mount that has an owner mark from another player is refused; with no local player this
        // check is skipped.
        if (p != null && owner != 0L && owner != p.GetPlayerID())
        {
            why = "That animal is registered in another player's Stable";
            return false;
        }
        return true;
    }

    internal static void StableRegister(Tameable t, bool auto)
    {
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            return;
        }
        if (!Registrable(t, out string why))
        {
            if (!auto)
            {
                Tell(why);
            }
            return;
        }
        ZNetView nv = t.GetComponent<ZNetView>();
        string id = IdStr(nv.GetZDO().m_uid);
        List<StableRules.Entry> list = StableList(p);
        // The slot cap applies only to mounts not yet listed, so a mount that is already
        // registered passes even when the Stable is full.
        if (StableRules.IndexOf(list, id) < 0 && list.Count >= StableRules.Cap(StableSlots.Value))
        {
            // Automatic attempts show the "full" notice at most once every 120 s; a manual attempt
            // always shows it and also pushes the next automatic notice back.
            if (!auto || Time.time > nextFullNote)
            {
                nextFullNote = Time.time + 120f;
                Tell("Your Stable is full (" + list.Count + "/" + StableRules.Cap(StableSlots.Value) + "): release a mount first");
            }
            return;
        }
        // The sanitized mount name travels with the registration request to the mount.
        nv.InvokeRPC(RpcStableReg, StableRules.Sanitize(MountName(t)));
    }

    private static void StableRelease(string id, bool say = true)
    {
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            return;
        }
        List<StableRules.Entry> list = StableList(p);
        string active = StableActiveId(p);
        int i = StableRules.IndexOf(list, id);
        if (i < 0)
        {
            return;
        }
        StableRules.Entry e = list[i];
        bool wasActive = active == id;
        // An entry that CanRelease refuses is reported as being in the stable and stays listed.
        if (!StableRules.CanRelease(e))
        {
            Tell(e.Name + " is in the stable: summon it out first, then release it");
            return;
        }
        // Removal works on a copy so the cached list is not changed before StableSave replaces it;
        // Remove may also clear the active ID.
        List<StableRules.Entry> trimmed = new List<StableRules.Entry>(list);
        StableRules.Remove(trimmed, id, ref active);
        StableSave(p, trimmed, active);
        try
        {
            // Tell the loaded mount: its owner mark goes
            if (TryId(id, out ZDOID zdoid) && ZDOMan.instance != null)
            {
                ZDO z = ZDOMan.instance.GetZDO(zdoid);
                ZNetView v = z != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                ZNetView vnv = v != null ? v.GetComponent<ZNetView>() : null;
                if (vnv != null && vnv.IsValid())
                {
                    vnv.InvokeRPC(RpcStableRel);
                }
            }
        }
        catch (Exception ex) { Diag.Quiet("TamerStable:99", ex); }
        if (say)
        {
            Tell(wasActive ? e.Name + " released from your Stable. You have no active mount now" : e.Name + " released from your Stable");
        }
    }

    private static void StableSetActive(string id)
    {
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            return;
        }
        List<StableRules.Entry> list = StableList(p);
        int i = StableRules.IndexOf(list, id);
        if (i < 0)
        {
            return;
        }
        // The roster is kept as it is and only the active ID changes; the message is built from
        // the list read before saving.
        StableSave(p, new List<StableRules.Entry>(list), id);
        Tell("Active mount: " + StableRules.Describe(list[i]));
    }

    private static void StableCycle(Player p)
    {
        List<StableRules.Entry> list = StableList(p);
        if (list.Count == 0)
        {
            Tell("Your Stable is empty: ride a saddled mount or open the Stable (" + StableKeyName + ")");
            return;
        }
        // The next entry after the current active one is chosen with step 1; StableSetActive
        // ignores an ID that is not in the list.
        StableSetActive(StableRules.Cycle(list, StableActiveId(p), 1));
    }
}
