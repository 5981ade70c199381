// Stand-in for the game's PieceTable (game): a build tool's pieces, its category tabs and the selection in each tab.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public const int GridWidth = 15;

    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();

    public HashSet<Piece> m_availablePieces = new HashSet<Piece>();
    public HashSet<Piece> m_enabledPieces = new HashSet<Piece>();
    private List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();

    internal Piece.PieceCategory m_selectedCategory;
    internal readonly Dictionary<Piece.PieceCategory, Vector2Int> m_selectedPiece = new Dictionary<Piece.PieceCategory, Vector2Int>();

    // Lists the pieces whose names are in knownPieces (all of them with noPlacementCost), per category.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownPieces, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        m_enabledPieces.Clear();
        foreach (List<Piece> list in m_availablePiecesByCategory) list.Clear();
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled) continue;
            // player and hideUnavailable are ignored here; the game's version, with
            // hideUnavailable set, also leaves out pieces the player lacks the materials for.
            if (!noPlacementCost && (knownPieces == null || !knownPieces.Contains(piece.m_name))) continue;
            m_availablePieces.Add(piece);
            m_enabledPieces.Add(piece);
            if (piece.m_category == Piece.PieceCategory.All)
                foreach (Piece.PieceCategory c in m_categories) InCategory(c).Add(piece);
            else InCategory(piece.m_category).Add(piece);
        }
    }

    internal List<Piece> InCategory(Piece.PieceCategory category)
    {
        int index = Mathf.Max(0, (int)category);
        while (m_availablePiecesByCategory.Count <= index) m_availablePiecesByCategory.Add(new List<Piece>());
        return m_availablePiecesByCategory[index];
    }

    internal Vector2Int GetSelectedIndex() => m_selectedPiece.TryGetValue(m_selectedCategory, out Vector2Int v) ? v : new Vector2Int(0, 0);

    internal Piece GetSelectedPiece()
    {
        List<Piece> list = InCategory(m_selectedCategory);
        Vector2Int sel = GetSelectedIndex();
        int i = sel.y * GridWidth + sel.x;
        return i >= 0 && i < list.Count ? list[i] : null;
    }
}
