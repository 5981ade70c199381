using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Modules.Knarr;

/// <summary>The dry hold volume of the ship: per-station port and starboard
/// half-widths along z between the hold floor and the deck underside. Live
/// volumes register themselves so camera, wetness and swim checks can ask
/// whether a point lies inside a hold, where no liquid level is reported.</summary>
public class KnarrHoldVolume : MonoBehaviour
{
    /// <summary>Distance the hold skin stands inside the hull's side faces.</summary>
    public const float Inset = 0.25f;
    /// <summary>Sample grid step along z.</summary>
    public const float Step = 0.25f;

    // lowest allowed top of the hold volume
    public const float WindowHead = 2.5f;

    /// <summary>Inset applied when a camera enters the hold from outside.</summary>
    public const float CameraEnterInset = 0.2f;

    /// <summary>
    /// Only volumes that passed Register are listed, so each entry has a ZDO and at least two
    /// stations.
    /// </summary>
    private static readonly List<KnarrHoldVolume> s_live = new();
    public static int LiveCount => s_live.Count;

    /// <summary>
    /// These are serialized, so copies of the object keep their stations, while the bounds below
    /// are not and are rebuilt in Awake. Starboard values are positive and port values negative.
    /// </summary>
    public float[] xPort, xStb;              // half-width slabs along z, Inset off the side faces
    [System.NonSerialized] public float yMin, yMax, zMin, zMax;
    private Transform tr;
    private float reach2;
    private bool started;

    private void Awake()
    {
        tr = transform;
        var hi = GetComponent<KnarrHoldInfo>();
        KnarrHoldInfo = hi;
        // Without a plan or stations the volume stays inert: CameraInside returns false and
        // Register skips it.
        if (hi == null || xStb == null) { xStb = null; return; }

        // the hold's vertical span: the floor top plane up to the deck underside,
        // but never lower than the window head
        yMin = hi.FloorTop - 0.05f;
        yMax = Mathf.Max(hi.DeckUnder, WindowHead);
        zMin = hi.Z0;
        // The span ends at the last station so interpolation never reads past the arrays; 105
        // stations from Z0 -13 reach exactly 13.
        zMax = Mathf.Min(hi.Z1, hi.Z0 + (xStb.Length - 1) * Step);
        // This is a sum, not a true diagonal; with the defaults 13 + 8 + max(4.8, 6.1) gives 27.1,
        // so reach2 is about 734.
        float diag = Mathf.Max(Mathf.Abs(zMin), Mathf.Abs(zMax)) + 8f
                     + Mathf.Max(0f, Mathf.Max(yMax, hi.DeckTop + 1f));
        reach2 = diag * diag;   // squared cull radius around the ship
    }

    private void Start() { started = true; Register(); }
    /// <summary>
    /// The first enable comes before Start, so registration waits for Start; later re-enables
    /// register at once.
    /// </summary>
    private void OnEnable() { if (started) Register(); }

    private void Register()
    {
        var znv = GetComponent<ZNetView>();
        if (znv == null || znv.GetZDO() == null || xStb == null || xStb.Length < 2) return;
        if (!s_live.Contains(this)) s_live.Add(this);
        KnarrTorch.HoldRegistered(this);
    }

    private void OnDisable()
    {
        s_live.Remove(this);
        if (s_live.Count == 0) KnarrHoldShell.ResetCausticExcl();
    }

    private KnarrHoldInfo KnarrHoldInfo;
    internal static List<KnarrHoldVolume> Live => s_live;
    internal Transform Tr => tr;

    /// <summary>Body test in local space, shrunk by the given inset on every side;
    /// the half-widths are interpolated linearly between the two nearest stations</summary>
    public bool ContainsLocal(Vector3 p, float inset)
    {
        if (p.y < yMin + inset || p.y > yMax - inset ||
            p.z < zMin + inset || p.z > zMax - inset) return false;
        float s = (p.z - zMin) / Step;
        // Clamping i to Length-2 keeps i+1 in range; a point 1.1 past zMin gives s 4.4, i 4 and f
        // 0.4.
        int i = Mathf.Clamp((int)s, 0, xStb.Length - 2);
        float f = s - i;
        return p.x <= xStb[i] + (xStb[i + 1] - xStb[i]) * f - inset
            && p.x >= xPort[i] + (xPort[i + 1] - xPort[i]) * f + inset;
    }

    /// <summary>Whether a local x lies within the hold skin widened by Inset at the
    /// station nearest z; true when no stations are known</summary>
    public bool InsideSkinX(float x, float z)
    {
        if (xStb == null || xStb.Length < 2) return true;
        float s = (z - zMin) / Step;
        // z is not range-checked here, so FloorToInt and Clamp01 hold points beyond either end to
        // the width of the end station.
        int i = Mathf.Clamp(Mathf.FloorToInt(s), 0, xStb.Length - 2);
        float f = Mathf.Clamp01(s - i);
        return x <= xStb[i] + (xStb[i + 1] - xStb[i]) * f + Inset
            && x >= xPort[i] + (xPort[i + 1] - xPort[i]) * f - Inset;
    }

    /// <summary>Camera test: the hold body, or the hatch opening up to the deck top
    /// plus the near clip distance</summary>
    public bool CameraInside(Vector3 world, bool wasInside, float nearClip)
    {
        if (xStb == null || (world - tr.position).sqrMagnitude > reach2)
            return false;                                 // cull radius
        var l = tr.InverseTransformPoint(world);
        // hysteresis: a camera already inside uses no inset, one entering
        // from outside must come CameraEnterInset past the boundary
        float ci = wasInside ? 0f : CameraEnterInset;
        if (ContainsLocal(l, ci)) return true;
        // the hatch opening, up to the deck top plus the near clip
        var info = KnarrHoldInfo;
        if (info == null) return false;
        // Above the hull body only the hatch rectangle counts, up to nearClip over the deck top,
        // and ci narrows it the same way as the body.
        return l.x >= info.HatchX0 + ci && l.x <= info.HatchX1 - ci
            && l.z >= info.HatchZ0 + ci && l.z <= info.HatchZ1 - ci
            && l.y >= yMin + ci && l.y <= info.DeckTop + nearClip - ci;
    }

    /// <summary>
    /// Without an inset the early return keeps s non-negative, so only the upper end needs
    /// clamping; callers need a volume with at least two stations.
    /// </summary>
    public bool ContainsLocal(Vector3 p)
    {
        if (p.y < yMin || p.y > yMax || p.z < zMin || p.z > zMax) return false;
        float s = (p.z - zMin) / Step;
        int i = Mathf.Min((int)s, xStb.Length - 2);
        float f = s - i;
        return p.x <= xStb[i] + (xStb[i + 1] - xStb[i]) * f
            && p.x >= xPort[i] + (xPort[i + 1] - xPort[i]) * f;
    }

    /// <summary>World-space body test; points outside the cull radius are rejected first</summary>
    public bool ContainsWorld(Vector3 w)
    {
        if ((w - tr.position).sqrMagnitude > reach2) return false;
        return ContainsLocal(tr.InverseTransformPoint(w));
    }

    /// <summary>True when the point lies inside a live hold but not under its hatch opening</summary>
    public static bool UnderDeck(Vector3 w)
    {
        // This returns at the first hold containing the point; a point under the hatch counts as
        // open, and a missing plan counts as under deck.
        for (int i = 0; i < s_live.Count; i++)
        {
            var h = s_live[i];
            if (h == null || (w - h.tr.position).sqrMagnitude > h.reach2) continue;
            var l = h.tr.InverseTransformPoint(w);
            if (!h.ContainsLocal(l)) continue;
            var info = h.KnarrHoldInfo;
            return info == null || l.x < info.HatchX0 || l.x > info.HatchX1 || l.z < info.HatchZ0 || l.z > info.HatchZ1;
        }
        return false;
    }

    public static bool InAnyHold(Vector3 w)
    {
        for (int i = 0; i < s_live.Count; i++)
        {
            var h = s_live[i];
            if (h != null && h.ContainsWorld(w)) return true;
        }
        return false;
    }

    public static KnarrHoldVolume Of(Ship s)
    {
        if (s == null) return null;
        for (int i = 0; i < s_live.Count; i++)
            if (s_live[i] != null && s_live[i].tr == s.transform) return s_live[i];
        return null;
    }

    /// <summary>Liquid level for the camera: no surface inside any live hold,
    /// otherwise the world's liquid level</summary>
    public static float CameraLiquidLevel(Vector3 p, float waveFactor, LiquidType type)
    {
        // A level far below any point makes a camera inside a hold read as above water.
        if (s_live.Count > 0 && InAnyHold(p)) return -10000f;
        return Floating.GetLiquidLevel(p, waveFactor, type);
    }

    // -- construction ---------------------------------------------------------

    /// <summary>Adds the volume to the given object and fills its station arrays
    /// from the model's side faces and the hold plan</summary>
    internal static KnarrHoldVolume Build(GameObject go, KnarrModel.Result res, KnarrHoldInfo hiNull)
    {
        var tr = go.transform;

        // the hold z-span and half-width come from the KnarrHoldInfo
        var hi = hiNull;
        if (hi == null) { K.Log.LogWarning("[Knarr] dry hold: no KnarrHoldInfo, hold stays vanilla water"); return null; }
        float z0 = hi.Z0, z1 = hi.Z1, halfX = hi.HalfX;
        // A hold shorter than 2 m, or a model without side faces, gets no volume.
        if (z1 - z0 < 2f || res.sideFaces.Count == 0) return null;

        HfmSeal.HoldStations(res.sideFaces, z0, z1, halfX, res.haveFloor ? res.floorHalf : 5f, Step, Inset, out var xStb, out var xPort, out int rows);
        int n = xStb.Length;

        var vol = go.AddComponent<KnarrHoldVolume>();
        vol.xStb = xStb;
        vol.xPort = xPort;

        // vertical span as used by Awake, for the log
        float floorTop = hi.FloorTop - 0.05f;
        float maskTop = Mathf.Max(hi.DeckUnder, WindowHead);

        float minW = float.MaxValue, maxW = 0f;
        for (int s = 0; s < n; s++)
        {
            // This takes the narrower side at each station, with the port width made positive.
            float w = Mathf.Min(xStb[s], -xPort[s]);
            minW = Mathf.Min(minW, w); maxW = Mathf.Max(maxW, w);
        }

        K.Log.LogInfo($"[Knarr] dry hold volume (H2, shared with the camera floor): y {floorTop:F2}..{maskTop:F2} (KnarrHoldInfo), z {z0:F2}..{z1:F2}, inner skin - {Inset:F2} m -> half-width {minW:F2}..{maxW:F2} m ({rows} side walls, {res.sideFaces.Count(f => f.Convex)} convex, {n} stations)");
        return vol;
    }
}
