using System;
using System.Collections.Generic;

namespace Ixrilio.Core
{
    /// <summary>
    /// The client side of the escrow trade protocol, with the game behind
    /// <see cref="ITradeHost"/>. A new trade moves items out before the server
    /// is asked anything, so the abort and recovery paths are the ones that can
    /// lose goods.
    /// </summary>
    public class TradeClientCore
    {
        public readonly TradeJournal Journal;
        readonly ITradeHost host;
        readonly Func<long> now;

        public TradeClientCore(TradeJournal j, ITradeHost host, Func<long> clock)
        {
            Journal = j;
            this.host = host;
            now = clock;
        }

        /// <summary>
        /// Marker key for our own escrowed goods. Pass an empty id to get the bare
        /// prefix.
        /// </summary>
        public static string OutKey(string id) { return "HF_Tx_out_" + id; }
        /// <summary>See <see cref="OutKey"/>.</summary>
        public static string InKey(string id) { return "HF_Tx_in_" + id; }

        /// <summary>
        /// What startup recovery must do for each outcome and marker combination.
        /// A wrong cell either doubles a trade (restoring escrow the server already
        /// gave to the other side) or loses one. A trade the server still holds open
        /// is waited on.
        /// </summary>
        public static RecoveryPlan Decide(string outcome, bool outMarker, bool inMarker)
        {
            // Committed re-debits only when our out marker is missing and credits only when the in
            // marker is missing, so neither side happens twice. For example, Committed with the
            // out marker present and no in marker yields a credit alone.
            switch (outcome)
            {
                case "Committed":
                    return new RecoveryPlan { DebitOut = !outMarker, CreditIn = !inMarker };
                case "Preparing":
                case "Hold":
                    return new RecoveryPlan { Wait = true };
                default:
                    // Aborted and anything unknown salvage the escrow.
                    return new RecoveryPlan { RestoreOut = outMarker };
            }
        }

        /// <summary>Validates our offer and the peer's (its letter checked against
        /// its hash), journals the intent, then removes our goods into escrow. The
        /// removal is undone when the peer's goods would not fit.</summary>
        public string Prepare(string id, string myHash, string theirsText, string theirsHash)
        {
            TradeOffer mine;
            string why;
            // A false result with no reason still refuses the trade, with a generic text.
            if (!host.BuildEscrow(myHash, out mine, out why)) return why ?? "your offer changed";

            TradeOffer theirs;
            // The hash is checked against the raw letter. A letter that decodes but is not the
            // text that was hashed is still refused.
            if (!TradeCodec.TryDecode(theirsText, out theirs) || TradeCodec.Hash(theirsText) != theirsHash)
                return "the other offer was damaged";

            var bad = host.ValidateIncoming(theirs);
            if (bad != null) return bad;

            // The journal is written before anything leaves the inventory. A crash after this but
            // before Remove leaves a Prepared entry with no out marker, and recovery then restores
            // nothing.
            Journal.Begin(id, mine.Text, theirsText, now());
            host.WriteJournal(Journal);   // durable intent precedes the first deletion

            // The out marker set here is what Decide later reads to learn whether the removal
            // happened.
            host.Remove(mine, OutKey(id));
            // The fit is tested after our goods are gone, so the space they free counts toward the
            // peer's offer.
            if (!host.Fits(theirs))
            {
                host.Restore(mine, OutKey(id));
                Journal.Finish(id, JState.Aborted, false, now());
                host.WriteJournal(Journal);
                return "no room in your inventory for the other offer";
            }
            host.SaveProfile();           // the debit and journal intent are on disk
                                          // before the server is asked
            return null;
        }

        /// <summary>Applies the peer's confirmed goods once; an existing receipt
        /// marker means they already landed.</summary>
        public bool Commit(string id)
        {
            JEnt e = Journal.Find(id);
            if (e == null) return false;
            TradeOffer theirs;
            // An unreadable incoming letter settles as Done and committed without any credit.
            if (!TradeCodec.TryDecode(e.In, out theirs))
            {
                // The incoming letter cannot be read, so:
                Journal.Finish(id, JState.Done, true, now());   // nothing to receive, but the
                host.WriteJournal(Journal);                      // record still has to finish
                return true;
            }
            // Add runs only when no in marker exists. A failed Add leaves the entry unfinished and
            // returns false, so a later Commit or Recover can retry it.
            if (!host.Marker(InKey(id)) && !host.Add(theirs, InKey(id))) return false;
            Journal.Finish(id, JState.Done, true, now());
            host.WriteJournal(Journal);
            host.SaveProfile();
            return true;
        }

        /// <summary>Returns the escrowed goods, only while the journal entry is still
        /// Prepared: once it is settled, returning them would copy them.</summary>
        public void Abort(string id)
        {
            JEnt e = Journal.Find(id);
            // A missing or already settled entry makes Abort do nothing.
            if (e == null || e.State != JState.Prepared) return;
            TradeOffer mine;
            // Without the out marker the removal never took place, so nothing is returned.
            if (host.Marker(OutKey(id)) && TradeCodec.TryDecode(e.Out, out mine)) host.Restore(mine, OutKey(id));
            Journal.Finish(id, JState.Aborted, false, now());
            host.WriteJournal(Journal);
            host.SaveProfile();
        }

        /// <summary>
        /// Settles one journal entry against the server's recorded (or absent) result.
        /// Returns false while the trade must be waited on or the credit failed.
        /// </summary>
        public bool Recover(string id, string outcome, string serverOut, string serverIn)
        {
            JEnt e = Journal.Find(id);
            // A Done+Committed entry means Commit already finished its own credit
            // (journal Finish runs only after the credit call succeeds). No server
            // outcome takes that settlement away: a false "Aborted" here would retire
            // the journal, Tidy would then clear the HF_Tx_in_ marker, and the goods
            // would be lost.
            if (e != null && e.State == JState.Done && e.Committed && outcome != "Committed")
                return true;
            RecoveryPlan plan = Decide(outcome, host.Marker(OutKey(id)), host.Marker(InKey(id)));
            if (plan.Wait) return false;
            // The journal's own letters win. The server's copies are used only when no local entry
            // exists.
            string outText = e?.Out ?? serverOut;
            string inText  = e?.In  ?? serverIn;

            bool touched = false;
            if (plan.RestoreOut)
            {
                TradeOffer mine;
                // A missing text falls back to a fixed literal instead of handing null to the
                // decoder.
                if (TradeCodec.TryDecode(outText ?? "0#", out mine)) { host.Restore(mine, OutKey(id)); touched = true; }
            }
            if (plan.DebitOut)
            {
                TradeOffer mine;
                if (TradeCodec.TryDecode(outText ?? "0#", out mine)) { host.DebitAgain(mine, OutKey(id)); touched = true; }
            }
            if (plan.CreditIn)
            {
                TradeOffer theirs;
                // An unreadable letter still goes through Add, as an empty offer, rather than
                // skipping the credit step.
                if (!TradeCodec.TryDecode(inText ?? "0#", out theirs)) theirs = new TradeOffer();
                // Any restore or debit already applied is saved before reporting failure. The
                // entry stays Prepared, so the trade is retried.
                if (!host.Add(theirs, InKey(id))) { if (touched) host.SaveProfile(); return false; }
                touched = true;
            }

            // Finalize a lingering Prepared entry so it stops looking recoverable.
            if (e != null && e.State == JState.Prepared)
            {
                // Every outcome other than Committed, unknown ones included, retires the entry as
                // Aborted.
                Journal.Finish(id,
                    outcome == "Committed" ? JState.Done    : JState.Aborted,
                    outcome == "Committed",
                    now());
                host.WriteJournal(Journal);
                touched = true;
            }
            if (touched) host.SaveProfile();
            return true;
        }

        /// <summary>Retires the journal entries the journal prunes and clears the
        /// markers they leave behind.</summary>
        public void Tidy()
        {
            // Markers are cleared only for pruned ids. Clearing the in marker of a live entry
            // would let Commit credit the goods again.
            foreach (string id in Journal.Prune())
            {
                host.ClearMarker(OutKey(id));
                host.ClearMarker(InKey(id));
            }
        }
    }
}
