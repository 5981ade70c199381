// Stand-in for the game's ObjectDB (game): the item, recipe and status effect tables with lookups by name and hash.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    private readonly Dictionary<int, StatusEffect> m_effectByHash = new Dictionary<int, StatusEffect>();
    private readonly Dictionary<int, TerrainOp> m_terrainOps = new Dictionary<int, TerrainOp>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    // Rebuilds the lookup tables from the lists; items added later are found only after this.
    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        m_effectByHash.Clear();
        m_terrainOps.Clear();
        foreach (var go in m_items)
        {
            if (go == null) continue;
            m_itemByHash[go.name.GetStableHashCode()] = go;
            var table = go.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (table == null || table.m_pieces == null) continue;
            foreach (var piece in table.m_pieces)
            {
                var op = piece != null ? piece.GetComponent<TerrainOp>() : null;
                if (op != null) m_terrainOps[piece.name.GetStableHashCode()] = op;
            }
        }
        foreach (var se in m_StatusEffects)
            if (se != null) m_effectByHash[se.name.GetStableHashCode()] = se;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var go) ? go : null;

    public StatusEffect GetStatusEffect(int nameHash) => m_effectByHash.TryGetValue(nameHash, out var se) ? se : null;

    public bool TryGetTerrainOp(int hash, out TerrainOp op) => m_terrainOps.TryGetValue(hash, out op);
}
