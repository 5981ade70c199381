/*
 * Registers four decorative build pieces whose meshes are built from primitive cubes and a sphere
 * rather than loaded models. BindOptions fills the static kinds table and binds one cost option
 * per entry. OnEnable then hands each entry to PieceKit with delegates that read the cost and
 * enabled state when called. Build(kind) later creates the piece, runs the entry's Shape delegate
 * to add geometry, and sets up damage. The wood, stone and earth materials are cached in static
 * fields shared by all four shapes, and BindOptions must run before OnEnable because OnEnable
 * iterates kinds.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules;

/// <summary>
/// Four grave decorations for the player build hammer, in the furniture
/// tab: a wooden grave cross, a weathered one, a stone cross and a
/// wood-and-mound grave marker. They are decorations only, and every cost
/// is configurable.
/// </summary>
public class GraveyardModule : Module
{
    /// <summary>
    /// One table row per piece. The prefab Id is also the source of the option key, and Shape adds
    /// child geometry under a given transform. Stone switches the station icon, health, material
    /// type and borrowed effects.
    /// </summary>
    private class Kind
    {
        public string Id, Title, Desc, DefCost, Station;
        public Action<Transform> Shape;
        public bool Stone;
        public ModOption<string> Cost;
    }

    /// <summary>
    /// Filled by BindOptions and read by OnEnable and Build, so it stays null until options are
    /// bound.
    /// </summary>
    private static Kind[] kinds;
    private static Material wood, stone, earth;

    public override string Name => "Graveyard";
    public override string DisplayName => "Graveyard";
    public override string Description => "Grave crosses and markers for the hammer (Furniture tab)";

    protected override void BindOptions()
    {
        kinds = new[]
        {
            new Kind { Id = "HF_GraveCross_Wood", Title = "Wooden grave cross", Desc = "A simple cross of fresh timber.",
                DefCost = "Wood:3", Station = "piece_workbench", Shape = t => Cross(t, Wood(1f), 0f) },
            new Kind { Id = "HF_GraveCross_Old", Title = "Weathered grave cross", Desc = "An old, grey cross, leaning a little.",
                DefCost = "Wood:3", Station = "piece_workbench", Shape = t => Cross(t, Wood(0.55f), 6f) },
            new Kind { Id = "HF_GraveCross_Stone", Title = "Stone grave cross", Desc = "A heavy cross of cut stone on a plinth.",
                DefCost = "Stone:6", Station = "piece_stonecutter", Stone = true, Shape = StoneCross },
            new Kind { Id = "HF_GraveMarker", Title = "Grave marker", Desc = "A small wooden marker at the head of an earth mound.",
                DefCost = "Wood:2", Station = "piece_workbench", Shape = Marker }
        };
        foreach (Kind k in kinds)
        {
            // Substring(3) drops the three-character "HF_" prefix, so "HF_GraveCross_Wood" binds
            // the key "GraveCross_WoodCost" with the default "Wood:3".
            k.Cost = Options.Bind<string>(Name, k.Id.Substring(3) + "Cost", k.DefCost,
                "Cost of the " + k.Title.ToLowerInvariant());
        }
    }

    protected override void OnEnable()
    {
        foreach (Kind k in kinds)
        {
            // Each Build and Cost lambda reads this copy, so each registered piece keeps its own
            // Kind.
            var kk = k;
            PieceKit.Add(new PieceKit.Def
            {
                Prefab = k.Id,
                Build = () => Build(kk),
                Cost = () => kk.Cost.Value,
                Station = k.Station,
                IconItem = k.Stone ? "Stone" : "Wood",
                Enabled = () => Enabled.Value
            });
        }
    }

    private static Material Wood(float shade)
    {
        // Fetch the material again when the cached one is not one of our HF_ clones.
        if (wood == null || (ZNetScene.instance != null && !wood.name.StartsWith("HF_")))
        {
            // Re-fetches when nothing is cached, or, once ZNetScene exists, when the cached
            // material's name lacks the HF_ prefix; otherwise the cached material is reused.
            wood = PieceKit.VanillaMat(Color.white, new Color(0.55f, 0.4f, 0.26f),
                "wood_pole", "wood_beam", "wood_wall_half");
        }
        // A full shade returns the shared cached material itself. Lower shades get a new copy on
        // each call, so tinting never alters the shared one.
        if (shade >= 0.99f)
        {
            return wood;
        }
        var m = new Material(wood) { name = wood.name + "_old" };
        if (m.HasProperty("_Color"))
        {
            // Tints toward grey by scaling each channel slightly less. Shade 0.55 multiplies
            // wood's colour by (0.55, 0.5335, 0.5225), which makes the weathered cross darker and
            // cooler.
            m.color = new Color(shade, shade * 0.97f, shade * 0.95f) * wood.color;
        }
        return m;
    }

    private static Material Stone()
    {
        // Same refresh rule as Wood, but with no tinted variants, so every stone shape shares this
        // one material.
        if (stone == null || (ZNetScene.instance != null && !stone.name.StartsWith("HF_")))
        {
            return stone = PieceKit.VanillaMat(Color.white, new Color(0.55f, 0.55f, 0.53f),
                "stone_pillar", "stone_wall_1x1", "stone_wall_2x1");
        }
        return stone;
    }

    /// <summary>A dark earth material for the marker's mound.</summary>
    private static Material Earth()
    {
        if (earth == null)
        {
            // Created once and never refreshed; the mound is its only user.
            return earth = PieceKit.Mat(new Color(0.24f, 0.18f, 0.12f), default(Color), 0f, 0.05f);
        }
        return earth;
    }

    /// <summary>
    /// The tilt rotates the cube about its local Z axis only.
    /// </summary>
    private static void Box(Transform t, Vector3 pos, Vector3 size, Material m, float tilt = 0f)
    {
        PieceKit.Part(t, PrimitiveType.Cube, pos, size, new Vector3(0, 0, tilt), m);
    }

    /// <summary>A grave cross: upright plus crossbar, optionally leaning a little.</summary>
    private static void Cross(Transform t, Material m, float lean)
    {
        var root = new GameObject("Cross").transform;
        root.SetParent(t, false);
        // Leans the whole cross forward about X and a little sideways about Z. For the weathered
        // cross, lean 6 gives (6, 0, 2.4) degrees, while lean 0 leaves it upright.
        root.localEulerAngles = new Vector3(lean, 0, lean * 0.4f);
        Box(root, new Vector3(0, 0.7f, 0), new Vector3(0.11f, 1.4f, 0.09f), m);
        // The crossbar gets an extra Z tilt of half the lean (3 degrees at lean 6), so it sits
        // askew on the upright. It is centred at 1.05, near the top of the 1.4-tall upright.
        Box(root, new Vector3(0, 1.05f, 0), new Vector3(0.62f, 0.10f, 0.08f), m, lean * 0.5f);
    }

    private static void StoneCross(Transform t)
    {
        Material m = Stone();
        Box(t, new Vector3(0, 0.12f, 0), new Vector3(0.6f, 0.24f, 0.4f), m);       // plinth
        Box(t, new Vector3(0, 0.82f, 0), new Vector3(0.18f, 1.2f, 0.14f), m);      // upright
        Box(t, new Vector3(0, 1.08f, 0), new Vector3(0.66f, 0.17f, 0.13f), m);     // crossbar
    }

    /// <summary>A small wooden marker pushed into an earth mound.</summary>
    private static void Marker(Transform t)
    {
        // The squashed sphere is centred 0.75 behind the origin and reaches from about z −1.65 to
        // 0.15. The board below sits at z 0.10, at the mound's front edge.
        PieceKit.Part(t, PrimitiveType.Sphere, new Vector3(0, 0, -0.75f),
            new Vector3(0.9f, 0.35f, 1.8f), Vector3.zero, Earth());
        Box(t, new Vector3(0, 0.38f, 0.10f), new Vector3(0.42f, 0.62f, 0.07f), Wood(0.80f));
        Box(t, new Vector3(0, 0.66f, 0.10f), new Vector3(0.3f, 0.08f, 0.075f), Wood(0.80f));
    }

    private static GameObject Build(Kind k)
    {
        // The marker is picked out by its Id, not by a flag on Kind, so that it gets a box
        // covering its mound.
        bool marker = k.Id == "HF_GraveMarker";
        // The last two vectors are a centre and a size. Crosses use a 1.4-tall box centred at 0.7,
        // matching the upright; the marker's 1.8-deep box is moved back by 0.3 to cover the mound.
        GameObject go = PieceKit.NewPiece(k.Id, k.Title,
            k.Desc + " Decoration; holds no weight.",
            marker ? new Vector3(0f, 0.35f, -0.3f) : new Vector3(0f, 0.7f, 0f),
            marker ? new Vector3(0.9f, 0.7f, 1.8f) : new Vector3(0.65f, 1.4f, 0.3f));
        Piece piece = go.GetComponent<Piece>();
        piece.m_category = Piece.PieceCategory.Furniture;
        piece.m_groundPiece = false;
        piece.m_onlyInBiome = Heightmap.Biome.None;

        Transform root = new GameObject("Visual").transform;
        root.SetParent(go.transform, false);
        // Shape builds under a separate "Visual" child so that one object can serve as every wear
        // state below.
        k.Shape(root);

        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_materialType = k.Stone ? WearNTear.MaterialType.Stone : WearNTear.MaterialType.Wood;
        // Stone pieces get three times the wood health: 600 against 200.
        wear.m_health = k.Stone ? 600f : 200f;
        wear.m_supports = false;
        wear.m_noRoofWear = true;

        // Borrow the vanilla wood/stone place, hit, destroy and switch effects.
        GameObject refPrefab = ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab(k.Stone ? "stone_pillar" : "wood_pole")
            : null;
        // Without a ZNetScene, or when the reference prefab is missing, the piece keeps its
        // default effects.
        if (refPrefab != null)
        {
            Piece refPiece = refPrefab.GetComponent<Piece>();
            if (refPiece != null)
            {
                piece.m_placeEffect = refPiece.m_placeEffect;
            }
            WearNTear refWear = refPrefab.GetComponent<WearNTear>();
            if (refWear != null)
            {
                wear.m_destroyedEffect = refWear.m_destroyedEffect;
                wear.m_hitEffect = refWear.m_hitEffect;
                wear.m_switchEffect = refWear.m_switchEffect;
            }
        }

        GameObject whole = root.gameObject;
        // All three wear states point at the same visual, so the model does not change as health
        // drops.
        wear.m_new = whole;
        wear.m_worn = whole;
        wear.m_broken = whole;
        return go;
    }
}
