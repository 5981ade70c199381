// Stand-in for the game's ByUsagePieceList (game): the build menu tabs by usage tag and the pieces in each.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class ByUsagePieceList
{
    private Piece.UsageTagFlags[] m_usageTags = (Piece.UsageTagFlags[])Enum.GetValues(typeof(Piece.UsageTagFlags));
    private List<int> m_availableTags = new List<int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailableTags(PieceTable pieceTable)
    {
        m_availableTags.Clear();
        for (int i = 0; i < m_usageTags.Length; i++) m_availableTags.Add(i);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetTagDisplayName(int index) =>
        index >= 0 && index < m_availableTags.Count && m_availableTags[index] < m_usageTags.Length ? m_usageTags[m_availableTags[index]].ToString() : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailablePiecesWithTag(PieceTable pieceTable, int tagId, IList<Piece> resultOut)
    {
        if (pieceTable == null || tagId < 0 || tagId >= m_usageTags.Length) return;
        foreach (Piece p in pieceTable.m_availablePieces)
            if (p != null && (p.m_usage & m_usageTags[tagId]) != 0) resultOut.Add(p);
    }
}
