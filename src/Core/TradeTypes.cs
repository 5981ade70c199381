namespace Ixrilio.Core
{
    /// <summary>The game side of a trade, as the escrow protocol sees it.</summary>
    public interface ITradeHost
    {
        bool BuildEscrow(string expectHash, out TradeOffer mine, out string why);
        string ValidateIncoming(TradeOffer theirs);
        void WriteJournal(TradeJournal j);
        void Remove(TradeOffer mine, string markerKey);
        bool Fits(TradeOffer incoming);
        bool Add(TradeOffer incoming, string markerKey);
        void Restore(TradeOffer mine, string markerKey);
        void DebitAgain(TradeOffer mine, string markerKey);
        /// <summary>
        /// Recovery reads these markers to learn which side of a trade already reached the
        /// inventory.
        /// </summary>
        bool Marker(string key);
        void ClearMarker(string key);
        void SaveProfile();
    }

    // JState and LState stand in TradeJournal.cs and TradeLedger.cs, beside the records that store them by name
    // (Enum.TryParse): the same names, and JState keeps Orphaned. These copies are kept out of the build.
#if TRADETYPES_OLD_STATES
    public enum JState
    {
        Prepared = 0,
        Done = 1,
        Aborted = 2,
    }

    public enum LState
    {
        Preparing = 0,
        Committed = 1,
        Aborted = 2,
        Complete = 3,
    }
#endif

    /// <summary>
    /// Every field defaults to false, so an empty plan does nothing. Decide sets Wait only on its
    /// own, never with another field.
    /// </summary>
    public struct RecoveryPlan
    {
        public bool RestoreOut;
        public bool DebitOut;
        public bool CreditIn;
        public bool Wait;
    }
}
