/*
 * Registers four decorative grave pieces with the hammer, each described by a Kind entry holding
 * its prefab id, texts, default cost, crafting station and a Shape callback that attaches its
 * mesh. BindOptions must run before OnEnable, because it fills the kinds array and binds a cost
 * option for every entry, which OnEnable then hands to PieceKit as delegates. Build creates the
 * piece, lets Shape fill a "Visual" child, and adds a WearNTear that copies effects from a vanilla
 * pole or pillar prefab when a scene is live. Materials are cached in static fields and shared by
 * all pieces.
 */
using System;
using Ixrilio.Core;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Grave crosses for the new furniture tab: three styles — carved oak, weathered oak, and
    /// a stone cross carrying the Braddan runestone's legend — plus a Norse churchyard marker
    /// (a hogback stone on a mound ringed with standing stones).
    /// </summary>
    public class GraveyardModule : Module
    {
        public override string Name => "Graveyard";
        public override string DisplayName => "Graveyard";
        public override string Description => "Grave crosses and markers for the hammer (Furniture tab)";

        /// <summary>
        /// Stays null until BindOptions runs, so OnEnable depends on that order.
        /// </summary>
        private static Kind[] kinds;

        // Shared material sets, built over vanilla materials (see PieceKit.VanillaMat).
        // The weathered cross gets its own sun-bleached tint.
        private static Material wood;
        /// <summary>
        /// Rebuilt by Stone() until, with a scene present, its name starts with "HF_"; wood follows
        /// the same rule in Wood().
        /// </summary>
        private static Material stone;
        /// <summary>
        /// Built once on first use and never replaced.
        /// </summary>
        private static Material earth;
        /// <summary>
        /// One entry per piece; Stone selects the stone health, material type, effect prototype and
        /// icon item, and Cost is filled in by BindOptions.
        /// </summary>
        private class Kind
        {
            public string Id, Title, Desc, DefCost, Station;
            public Action<Transform> Shape;
            public bool Stone;
            public ModOption<string> Cost;
        }

        protected override void BindOptions()
        {
            kinds = new[]
            {
                new Kind { Id = "HF_GraveCross_Wood", Title = "Wooden grave cross",
                    Desc = "A carved cross of oiled oak in the form of the Norse churchyard crosses of Herjolfsnes: moulded capitals, a knot-boss at the crossing. Runes up its shaft read kuþ almáttigr gæti Guðleifar vel, \"Almighty God, protect Guðleifr well\"; on the back, maria.",
                    DefCost = "Wood:3", Station = "piece_workbench",
                    Shape = t => ArtMesh.Attach(t, "Cross", ArtLooks.WoodCross(false), WoodFor(1f)) },
                new Kind { Id = "HF_GraveCross_Old", Title = "Weathered grave cross",
                    Desc = "A carved cross gone silver-grey with the years, lichen on its arms, still whole and firmly set. \"Cattle die, kinsmen die, the self dies the same; but word-fame never dies for him who gets a good name.\" (Hávamál 76)",
                    DefCost = "Wood:3", Station = "piece_workbench",
                    Shape = t => ArtMesh.Attach(t, "Cross", ArtLooks.WoodCross(true), WoodFor(0.55f)) },
                new Kind { Id = "HF_GraveCross_Stone", Title = "Stone grave cross",
                    Desc = "A ring-headed cross of cut stone. Round its socket, painted red, the runes of the Braddan cross: \"Thorleif Hnakki raised this cross in memory of Fiacc, his son.\"",
                    DefCost = "Stone:6", Station = "piece_stonecutter", Stone = true, Shape = StoneCrossLods },
                new Kind { Id = "HF_GraveMarker", Title = "Hogback grave marker",
                    Desc = "A hogback stone, a house for the dead roofed in carved shingles, on a mound ringed by a ship of standing stones. Its runestone reads, as at Glavendrup: \"Ragnhild set this stone.\" \"One thing I know that never dies: the judgement on each one dead.\" (Hávamál 77)",
                    DefCost = "Wood:2", Station = "piece_workbench",
                    Shape = t => ArtMesh.Attach(t, "Marker", ArtLooks.Marker(), k => k == "wood" ? Wood(0.8f) : k == "earth" ? Earth() : null) },
            };
            // The option key drops the first three characters of the id, so "HF_GraveCross_Wood"
            // becomes "GraveCross_WoodCost".
            foreach (Kind c in kinds) c.Cost = Options.Bind(Name, c.Id.Substring(3) + "Cost", c.DefCost,
                "Cost of the " + c.Title.ToLowerInvariant());
        }

        protected override void OnEnable()
        {
            foreach (Kind c in kinds)
            {
                // Each closure below captures its own kind rather than the loop variable.
                Kind kk = c;
                // Build and Cost are passed as delegates, so the prefab is made and the cost
                // option read when PieceKit calls them, and a changed cost setting is picked up
                // then.
                PieceKit.Add(new PieceKit.Def { Prefab = c.Id, Build = () => Build(kk), Cost = () => kk.Cost.Value, Station = c.Station,
                    IconItem = c.Stone ? "Stone" : "Wood", Enabled = () => Enabled.Value });
            }
        }

        private static Material Wood(float shade)
        {
            // Rebuilt when nothing is cached, or when a ZNetScene exists and the cached material's
            // name does not start with "HF_".
            if (wood == null || (ZNetScene.instance != null && !wood.name.StartsWith("HF_")))
                wood = PieceKit.VanillaMat(Color.white, new Color(0.55f, 0.40f, 0.26f),
                    "wood_pole", "wood_beam", "wood_wall_half");
            // At full shade the shared material is returned; any lower shade allocates a fresh
            // tinted copy on every call.
            if (shade >= 0.99f) return wood;
            Material m = new Material(wood) { name = wood.name + "_old" };
            // For shade 0.55 the multiplier is (0.55, 0.5335, 0.5225), a slightly warm grey
            // applied over the base wood colour.
            if (m.HasProperty("_Color")) m.color = new Color(shade, shade * 0.97f, shade * 0.95f) * wood.color;
            return m;
        }

        private static Material Stone()
        {
            // Same caching rule as Wood: reuse the cache unless it is empty, or a scene exists and
            // its name lacks "HF_".
            return stone != null && (ZNetScene.instance == null || stone.name.StartsWith("HF_")) ? stone
                : stone = PieceKit.VanillaMat(Color.white, new Color(0.55f, 0.55f, 0.53f),
                    "stone_pillar", "stone_wall_1x1", "stone_wall_2x1");
        }

        private static Material Earth()
        {
            return earth != null ? earth : earth = PieceKit.Mat(new Color(0.24f, 0.18f, 0.12f), default, 0f, 0.05f);
        }

        /// <summary>
        /// Maps the mesh's material keys; any key other than "wood" or "earth" yields null.
        /// </summary>
        private static Func<string, Material> WoodFor(float shade) =>
            key => key == "wood" ? Wood(shade) : key == "earth" ? Earth() : null;

        // The stone cross carries three levels of detail.
        private static void StoneCrossLods(Transform t)
        {
            Func<string, Material> lmat = k => k == "stone" ? Stone() : null;
            GameObject cross = ArtMesh.Attach(t, "Cross", ArtLooks.StoneCross(0), lmat);
            GameObject lod1 = ArtMesh.Attach(t, "Cross_LOD1", ArtLooks.StoneCross(1), lmat);
            GameObject lod2 = ArtMesh.Attach(t, "Cross_LOD2", ArtLooks.StoneCross(2), lmat);
            // The group sits on the Visual object; full detail shows above 30% of screen height,
            // LOD1 from 10% to 30%, and LOD2 below 10% down to zero, so the cross is never culled
            // by distance.
            LODGroup g = t.gameObject.AddComponent<LODGroup>();
            g.SetLODs(new[] { new LOD(0.30f, new[] { cross.GetComponent<MeshRenderer>() }),
                new LOD(0.10f, new[] { lod1.GetComponent<MeshRenderer>() }),
                new LOD(0.00f, new[] { lod2.GetComponent<MeshRenderer>() }) });
            // Recomputes the group's bounds after the renderers are assigned.
            g.RecalculateBounds();
        }

        private static GameObject Build(Kind k)
        {
            // The marker is recognised by its id alone; every other kind gets the upright cross
            // box.
            bool marker = k.Id == "HF_GraveMarker";
            // Each centre's height is half the box height (0.35 of 0.7, 0.7 of 1.4), so each box
            // rests on the pivot; the marker's is also shifted 0.3 back.
            GameObject go = PieceKit.NewPiece(k.Id, k.Title,
                k.Desc + " Decoration; holds no weight.",
                marker ? new Vector3(0f, 0.35f, -0.3f) : new Vector3(0f, 0.7f, 0f),
                marker ? new Vector3(0.9f, 0.7f, 1.8f) : new Vector3(0.65f, 1.4f, 0.3f));
            Piece piece = go.GetComponent<Piece>();
            piece.m_category = Piece.PieceCategory.Furniture;
            piece.m_groundPiece = false;
            // No biome restriction is placed on these pieces.
            piece.m_onlyInBiome = Heightmap.Biome.None;    // meadow graves included

            Transform visual = new GameObject("Visual").transform;
            visual.SetParent(go.transform, false);
            k.Shape(visual);

            WearNTear wnt = go.AddComponent<WearNTear>();
            wnt.m_materialType = k.Stone ? WearNTear.MaterialType.Stone : WearNTear.MaterialType.Wood;
            // Stone crosses take three times the damage of wooden pieces: 600 against 200.
            wnt.m_health = k.Stone ? 600f : 200f;
            wnt.m_supports = false;
            wnt.m_noRoofWear = true;
            // Without a scene or the prefab, the piece keeps whatever default effects PieceKit
            // gave it.
            GameObject proto = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(k.Stone ? "stone_pillar" : "wood_pole") : null;
            if (proto != null)
            {
                Piece pp = proto.GetComponent<Piece>();
                if (pp != null) piece.m_placeEffect = pp.m_placeEffect;
                WearNTear pw = proto.GetComponent<WearNTear>();
                if (pw != null)
                {
                    wnt.m_destroyedEffect = pw.m_destroyedEffect;
                    wnt.m_hitEffect = pw.m_hitEffect;
                    wnt.m_switchEffect = pw.m_switchEffect;
                }
            }
            // All three wear states point at the same Visual, so damage never swaps the mesh.
            wnt.m_new = visual.gameObject;
            wnt.m_worn = visual.gameObject;
            wnt.m_broken = visual.gameObject;
            return go;
        }
    }
}
