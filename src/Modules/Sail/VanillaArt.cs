using System.Collections.Generic;
using System.Linq;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules.Sail;

/// <summary>
/// The game's own materials on the Seafaring art where the game has a match: the serpent's skin
/// for the kraken arms, the longship's oar wood for the oars, its shields for the rail shields,
/// and a carved, shadowed face for the name board letters. Without the game's prefab the
/// shipped art stays as it is.
/// </summary>
internal static class VanillaArt
{
    private static readonly Dictionary<string, Material> found = new Dictionary<string, Material>();

    /// <summary>The serpent's skin material, or null when the serpent is not in the scene.</summary>
    internal static Material SerpentSkin() => Borrow("Serpent", "", true);

    /// <summary>A fitting group put in the game's materials where it has them; only the rail shields do.</summary>
    internal static void Dress(string group, GameObject g)
    {
        if (g == null || group != "sea_shields") return;
        Paint(g, Borrow("VikingShip", "shield", false));
    }

    internal static void Oar(GameObject g) => Paint(g, Borrow("VikingShip", "oar", false));

    /// <summary>The name board's letters look cut into the wood: a dark underlay set down and to the right.</summary>
    internal static void CarvedBevel(TMPro.TextMeshPro t)
    {
        if (t == null || t.fontSharedMaterial == null) return;
        t.fontSharedMaterial = UI.Theme.UnderlayPreset(t.fontSharedMaterial, new Color(0.10f, 0.05f, 0.02f, 0.85f), 0.6f, -0.6f, 0.2f, 0.1f);
    }

    private static void Paint(GameObject g, Material m)
    {
        if (g == null || m == null) return;
        foreach (var r in g.GetComponentsInChildren<Renderer>(true))
            r.sharedMaterials = Enumerable.Repeat(m, Mathf.Max(1, r.sharedMaterials.Length)).ToArray();
    }

    // The first material of a prefab's renderer whose name holds 'part' (any renderer for ""),
    // cached by prefab and part; a miss is retried while the scene may still be loading.
    private static Material Borrow(string prefab, string part, bool skinned)
    {
        string key = prefab + "|" + part;
        if (found.TryGetValue(key, out var m) && m != null) return m;
        try
        {
            var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (go == null) return null;
            IEnumerable<Renderer> rs = skinned ? go.GetComponentsInChildren<SkinnedMeshRenderer>(true) : go.GetComponentsInChildren<Renderer>(true);
            var r = rs.FirstOrDefault(x => x.sharedMaterial != null && x.name.ToLowerInvariant().Contains(part));
            m = r != null ? r.sharedMaterial : null;
        }
        catch (System.Exception e) { Diag.Quiet("Seafaring:vanilla-art", e); m = null; }
        if (m != null) found[key] = m;
        return m;
    }
}
