using System.Collections.Generic;
using System.Linq;

namespace Ixrilio.Core;

/// <summary>One manifested item.</summary>
public class TradeItem {
    public string Prefab = "";
    public int Stack = 1;
    public int Quality = 1;
    public int Variant;
    /// <summary>The world's difficulty level at the moment the item was manifested; 0 = not
    /// stamped.</summary>
    public int WorldLevel;
    public float Durability;
    public long CrafterId;
    public string CrafterName = "";
    /// <summary>
    /// Ordinal ordering keeps the key order independent of culture.
    /// </summary>
    public SortedDictionary<string, string> Data = new(System.StringComparer.Ordinal);
}

/// <summary>A trade offer: coins plus a list of items.</summary>
public class TradeOffer {
    public int Coins;
    public List<TradeItem> Items = new();

    /// <summary>
    /// Both Text and Hash re-encode the offer on every read.
    /// </summary>
    public string Text => TradeCodec.Encode(this);

    /// <summary>The offer's fingerprint: the codec's hash of its encoded text.</summary>
    public string Hash => TradeCodec.Hash(Text);

    /// <summary>All item stacks plus one per coin.</summary>
    public int Count => Items.Sum(i => i.Stack) + Coins;
}
