// Stand-in for the game's Piece (game): a buildable object with its cost, category, placement rules and creator.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, All = 100 }

    public enum ComfortGroup { None }

    [Flags]
    public enum UsageTagFlags { None = 0, Misc = 1, misc = Misc, Extra = 2 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public bool m_isUpgrade;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_groundPiece;
    public bool m_allowedInDungeons;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_notOnWood;
    public bool m_notOnFloor;
    public bool m_noInWater;
    public bool m_clipEverything;
    public bool m_randomInitBuildRotation;
    public Heightmap.Biome m_onlyInBiome;
    public float m_extraPlacementDistance;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
    public Requirement[] m_resources = new Requirement[0];
    public float m_returnResourceHeightOffset = 1f;

    private ZNetView m_nview;
    private long m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    private void OnDestroy() { s_allPieces.Remove(this); }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius)
                pieces.Add(piece);
    }

    // Snap points are the direct children tagged "snappoint" of the pieces near the point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        GetAllPiecesInRadius(point, radius, pieces);
        foreach (Piece piece in pieces)
            foreach (Transform child in piece.transform)
                if (child.gameObject.tag == "snappoint" && Vector3.Distance(child.position, point) < radius) points.Add(child);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;

    public bool IsCreator() => Player.m_localPlayer != null && GetCreator() == Player.m_localPlayer.GetPlayerID();

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    /// <summary>
    /// Only the flag counts here; the game's version also refuses while a container on the piece
    /// still holds items.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_canBeRemoved;

    // Drops the recoverable part of the cost where the piece stood.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        Vector3 pos = transform.position + Vector3.up * m_returnResourceHeightOffset;
        foreach (Requirement req in m_resources)
        {
            if (req == null || req.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
            ItemDrop.ItemData item = req.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = req.m_resItem.gameObject;
            item.m_stack = req.m_amount;
            ItemDrop.DropItem(item, req.m_amount, pos, Quaternion.identity);
        }
    }
}
