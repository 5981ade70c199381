/*
 * Runs the Stable's gestures on the local player (rename, recall, auto-register, periodic
 * maintenance and refresh) and the handlers that answer them on the peer owning each tame animal's
 * ZDO. A gesture sends an RPC through the animal's ZNetView. The owning handler checks the
 * sender's distance through SenderPlayer and the owner stamp, writes the ZDO, and answers through
 * RpcStableReply; StableReply then merges that single entry into the local list and saves it.
 * Recall parks the animal: the owner marks and moves the ZDO, sends a routed parked notice and
 * destroys the object. Parked notices wait in pendingMsgs until the ZDO, or the server's answer
 * from ServerStableAsk, confirms them. The static restamp fields, maintTried, recallCd and askRate
 * carry retries and rate limits between calls.
 */
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Ixrilio.Modules
{
    public partial class TamerModule : Module
    {
        // Rename a registered mount. The animal must be loaded nearby.
        private static void StableRename(string id, string name)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // Sanitizing comes before the empty check, so a name made only of characters that
            // Sanitize drops is never sent.
            name = StableRules.Sanitize(name);
            if (name.Length == 0) return;
            if (!TryId(id, out ZDOID zid) || ZDOMan.instance == null) return;
            ZDO z = ZDOMan.instance.GetZDO(zid);
            // The RPC has to go through the animal's live ZNetView, so a ZDO that is known but not
            // instantiated on this peer is not enough.
            var nv = z != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
            var ownerNv = nv != null ? nv.GetComponent<ZNetView>() : null;
            if (ownerNv == null || !ownerNv.IsValid()) { Tell("Go close to the animal to rename it"); return; }
            var list = StableList(p);
            int i = StableRules.IndexOf(list, id);
            var t = nv.GetComponent<Tameable>();
            // The gate applies only to listed animals with a Tameable. The lambda repeats this
            // call with the same id and name, so after a re-registration the rename can run again
            // without reopening the editor; on false nothing is sent now.
            if (t != null && i >= 0 && !StampGate(p, id, ShownName(list[i]), t, ownerNv, () => StableRename(id, name))) return;
            // OwnerStableName on the owning peer checks distance and stamp again before writing,
            // and answers through RpcStableReply.
            ownerNv.InvokeRPC("HF_StableName", name);
        }


        // Rename the mount you are hovering, whether or not it is registered. A registered mount keeps
        // its name in step with the Stable; an unregistered one just takes the label.
        private static void RenameHovered(Player p)
        {
            // No rename while the player controls a doodad such as a saddle, or is dead.
            if (p.GetDoodadController() != null || p.IsDead()) return;
            var obj = p.GetHoverObject();
            // GetComponentInParent, because the hovered object can be a child collider of the
            // animal.
            var t = obj != null ? obj.GetComponentInParent<Tameable>() : null;
            if (t == null) return;
            var ch = t.GetComponent<Character>(); var nv = t.GetComponent<ZNetView>();
            if (ch == null || nv == null || !nv.IsValid() || !ch.IsTamed()) { Tell("Only a tame animal can be renamed"); return; }

            var own = StableRules.StampOf(nv.GetZDO().GetLong(ZStableOwner, 0L), p.GetPlayerID());
            // Another player's stamp blocks even the local label, not just the Stable name.
            if (own == StableRules.Stamp.Other) { Tell(StableRules.StampText(own, MountName(t))); return; }
            string id = IdStr(nv.GetZDO().m_uid);
            // Owner stamp AND in the list: once the Stable entry is gone, the stamp is harmless.
            bool mine = own == StableRules.Stamp.Mine && StableRules.IndexOf(StableList(p), id) >= 0;
            // The callback runs later, when the editor closes, so t and nv are checked again: the
            // animal may have unloaded meanwhile. mine keeps the value it had when the editor
            // opened.
            StringEditor.Open("Animal name", MountName(t), s =>
            {
                s = StableRules.Sanitize(s);
                if (s.Length == 0 || t == null || nv == null || !nv.IsValid()) return;
                // Only the label is capped at 20 characters: a 25-character name shows its first
                // 20, while StableRename receives the whole sanitized string. A failing SetText is
                // logged quietly and the Stable rename still goes ahead.
                try { t.SetText(s.Length > 20 ? s.Substring(0, 20) : s); } catch (Exception e) { Diag.Quiet("TamerStable:137", e); }
                if (mine) StableRename(id, s);
            });
        }


        /// <summary>
        /// A null ZDO or player is read as id 0 on that side, so StableRules.StampOf always gets
        /// two numbers.
        /// </summary>
        private static StableRules.Stamp StampOf(ZDO z, Player p)
            => StableRules.StampOf(z != null ? z.GetLong(ZStableOwner, 0L) : 0L, p != null ? p.GetPlayerID() : 0L);


        /// <summary>
        /// Id of the mount whose re-registration is being waited on, or "" when none is.
        /// restampTime, restampThen and restampAt, set below, hold when it was asked, the gesture
        /// to retry and when to retry it.
        /// </summary>
        private static string restampId = "";
        // A mount in your list without your stamp is registered again first. While you wait, the gesture
        // is retried shortly after, without asking again, until the stamp arrives or the wait runs out.
        private static bool StampGate(Player p, string id, string name, Tameable t, ZNetView nv, Action retry)
        {
            // The gate passes at once when the ZDO carries the local player's stamp. A wait for
            // this id is then over, so it is cleared.
            var own = StampOf(nv.GetZDO(), p);
            if (own == StableRules.Stamp.Mine) { if (restampId == id) restampId = ""; return true; }
            bool mineInList = StableRules.IndexOf(StableList(p), id) >= 0;
            // pending is true while a re-registration for this same id was sent less than 6 s ago.
            bool pending = restampId == id && Time.time - restampTime < 6f;
            if (StableRules.NeedsRestamp(mineInList, own))
            {
                // First attempt: record the id and the time, store the retry for 0.8 s later, send
                // RpcStableReg to the owner and return false, so the caller stops for now.
                if (!pending)
                {
                    restampId = id;
                    restampTime = Time.time;
                    restampThen = retry;
                    restampAt = Time.time + 0.8f;
                    nv.InvokeRPC(RpcStableReg, StableRules.Sanitize(MountName(t)));
                    Tell("Re-registering " + name + " in your Stable...");
                    Plugin.Log.LogInfo($"[Stable] {id} had no stamp: re-registering for player {p.GetPlayerID()}");
                    return false;
                }
                // While pending and under 3 s, each new gesture replaces the stored retry, due 0.5
                // s later. Example: request at t=10, gesture at t=11.5 gives a retry at 12.0. A
                // gesture at t=13.5 (past 3 s, under 6 s) falls through and reports the stamp
                // text.
                if (Time.time - restampTime < 3f) { restampThen = retry; restampAt = Time.time + 0.5f; return false; }
            }
            // Reached when no re-registration applies or the wait has run out: the wait is
            // dropped, and the player is told why from the stamp.
            restampId = "";
            Tell(StableRules.StampText(own, name));
            return false;
        }


        /// <summary>
        /// Per entry id, the time a maintenance re-registration was last sent; the same entry is
        /// not tried again within 120 s.
        /// </summary>
        private static readonly Dictionary<string, float> maintTried = new Dictionary<string, float>();
        // One animal per tick, every 5 s, only mounts that are here and ready (farther than 30 m or
        // stabled ones are skipped). The answer to HF_StableReg lands later with its own notice.
        private static void StableMaintain(Player p)
        {
            if (Time.time < nextMaint) return;
            // nextMaint advances before the early returns, so even a skipped pass waits another 5
            // s.
            nextMaint = Time.time + 5f;
            // No maintenance while a gesture retry is stored, so its registration is not doubled.
            // A player id of 0 also stops the pass.
            if (restampThen != null || ZDOMan.instance == null || ZNetScene.instance == null || p.GetPlayerID() == 0L) return;
            foreach (var e in StableList(p))
            {
                if (e.Stabled || !TryId(e.Id, out ZDOID zid)) continue;
                ZDO z = ZDOMan.instance.GetZDO(zid);
                // Only ZDOs with no stamp at all are candidates; ones stamped by this player or
                // another are skipped.
                if (z == null || StampOf(z, p) != StableRules.Stamp.None) continue;
                if (maintTried.TryGetValue(e.Id, out float tried) && Time.time - tried < 120f) continue;
                var nv = ZNetScene.instance.FindInstance(z);
                var t = nv != null ? nv.GetComponent<Tameable>() : null;
                var ownerNv = nv != null ? nv.GetComponent<ZNetView>() : null;
                // The animal must be instantiated on this peer and within 30 m of the player.
                if (t == null || ownerNv == null || !ownerNv.IsValid() || Vector3.Distance(nv.transform.position, p.transform.position) > 30f) continue;
                maintTried[e.Id] = Time.time;
                // Past 64 entries the whole table is cleared, which also resets every 120 s wait.
                if (maintTried.Count > 64) maintTried.Clear();
                ownerNv.InvokeRPC(RpcStableReg, StableRules.Sanitize(MountName(t)));
                Plugin.Log.LogInfo($"[Stable] {e.Id} had no stamp: re-registering for player {p.GetPlayerID()}");
                // Returning after the first send keeps it to one registration per pass.
                return;
            }
        }


        // Refresh the cached entries against reality: the saddle, and where each one is right now.
        // When something changes it saves.
        private static void StableRefresh(Player p)
        {
            var list = StableList(p);
            if (list.Count == 0) return;
            var kept = new List<StableRules.Entry>(list.Count);
            string active = StableActiveId(p); bool changed = false;
            long me = p.GetPlayerID();
            foreach (var e in list)
            {
                // keep starts as the cached entry, so an entry whose id does not parse, or whose
                // ZDO is unknown here, is kept unchanged.
                var keep = e; bool gone = false; string why = null;
                if (TryId(e.Id, out ZDOID zid) && ZDOMan.instance != null)
                {
                    ZDO z = ZDOMan.instance.GetZDO(zid);
                    var nv = z != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                    if (z != null)
                    {
                        long own = z.GetLong(ZStableOwner, 0L);
                        // Another player's stamp removes the entry; a zero stamp keeps it.
                        if (own != 0L && own != me) { gone = true; why = "is no longer registered to you"; }
                        else
                        {
                            var pos = z.GetPosition();
                            string dn = z.GetString("HF_StableName", "");
                            bool parked = z.GetInt(ZStabled, 0) == 1;
                            // Position and Seen come from the ZDO only when neither the ZDO nor
                            // the cache says stabled, so a parked animal keeps its last real spot,
                            // not the parking spot. A cached Stabled stays true only while no
                            // instance is loaded. Example: cache true, ZStabled 0, instance
                            // present gives Stabled false, but this pass still keeps the cached
                            // position.
                            keep = new StableRules.Entry
                            {
                                Id = e.Id,
                                Name = string.IsNullOrEmpty(dn) ? e.Name : StableRules.Sanitize(dn),
                                Species = e.Species, Stars = e.Stars, Saddled = e.Saddled,
                                X = parked || e.Stabled ? e.X : pos.x, Y = parked || e.Stabled ? e.Y : pos.y,
                                Z = parked || e.Stabled ? e.Z : pos.z,
                                Seen = parked || e.Stabled ? e.Seen : NowUnix,
                                Stabled = parked || (e.Stabled && nv == null),
                            };
                            if (nv != null)
                            {
                                var t = nv.GetComponent<Tameable>(); var ch = nv.GetComponent<Character>();
                                // Stars is the level minus 1, at least 0: level 3 gives 2, level 0
                                // gives 0.
                                if (ch != null && ch.IsDead()) { gone = true; why = "has died"; }
                                else if (t != null) { keep.Saddled = Saddled(t); keep.Stars = Mathf.Max(0, ch.GetLevel() - 1); }
                            }
                        }
                    }
                }
                // A removed entry that was the active mount clears the active id, and the message
                // says so.
                if (gone) { changed = true; bool wasActive = active == e.Id; if (wasActive) active = ""; Tell(wasActive ? e.Name + " " + why + ": you have no active mount now" : e.Name + " " + why + ": removed from your Stable"); continue; }
                // A change of position or Seen alone does not count as a change: it refreshes the
                // cache without a save.
                if (keep.Name != e.Name || keep.Saddled != e.Saddled || keep.Stars != e.Stars || keep.Stabled != e.Stabled) changed = true;
                kept.Add(keep);
            }
            // Without changes the refreshed list replaces stableCache directly; otherwise
            // StableSave writes it with the possibly cleared active id.
            if (changed) StableSave(p, kept, active); else stableCache = kept;
        }


        // With the option on, a saddle equipped on a tame animal the Stable does not have registers it.
        private static void StableAutoRide(Player p, Sadle s)
        {
            // Nothing happens with the option off; ids already in the list are skipped below.
            if (!StableAutoRegister.Value) return;
            var t = s.GetTameable();
            if (t == null) return;
            var nv = t.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            string id = IdStr(nv.GetZDO().m_uid);
            if (StableRules.IndexOf(StableList(p), id) >= 0) return;
            StableRegister(t, true);
        }


        // The Stable RPCs of a tame animal. They are handled on the peer that owns the ZDO; replies
        // travel back to the requester.
        private static void StableRegisterRpcs(Tameable t, ZNetView nv)
        {
            // Each handler captures this animal's Tameable and ZNetView. The reply RPC lives on
            // the animal too, so the owner answers the requester over the same view; its handler
            // ignores the sender.
            nv.Register<string>(RpcStableReg, (long sender, string name) => OwnerStableReg(t, nv, sender, name));
            nv.Register(RpcStableRel, (long sender) => OwnerStableRel(t, nv, sender));
            nv.Register<string>("HF_StableName", (long sender, string name) => OwnerStableName(t, nv, sender, name));
            nv.Register<string>(RpcStableReply, (long sender, string text) => StableReply(text));
            nv.Register(RpcStableRecall, (long sender) => OwnerStableRecall(t, nv, sender));
        }


        // The request comes from a player near this animal. Match the sender id against the players.
        private static bool SenderPlayer(long sender, Vector3 near, float maxDist, out long pid)
        {
            pid = 0L;
            foreach (var pl in Player.GetAllPlayers())
            {
                // Players are matched by the UserID of their ZDOID; the first match decides.
                if (pl == null || pl.GetZDOID().UserID != sender) continue;
                pid = pl.GetPlayerID();                  // decided by the id: do not keep scanning
                // pid is set even when the answer is false. False means a player id of 0, or a
                // player farther than maxDist.
                return pid != 0L && Vector3.Distance(pl.transform.position, near) <= maxDist;
            }
            // No loaded player with that UserID: false, and pid stays 0.
            return false;
        }


        private static void OwnerStableReg(Tameable t, ZNetView nv, long sender, string name)
        {
            // Replies go only to the sender; a failure is logged quietly.
            void Reply(string s) { try { nv.InvokeRPC(sender, RpcStableReply, s); } catch (Exception e) { Diag.Quiet("TamerStable:244", e); } }
            // A peer that does not own the ZDO ignores the request without a reply.
            if (!nv.IsValid() || !nv.IsOwner() || Instance == null || !Instance.Enabled.Value) return;
            var ch = t.GetComponent<Character>();
            if (ch == null || ch.IsDead() || !ch.IsTamed()) { Reply("err|Only a tame animal can be registered"); return; }
            if (KindOf(t.gameObject) == Mount.None) { Reply("err|That animal cannot carry a saddle"); return; }
            // The sender must be within 40 m of the animal.
            if (!SenderPlayer(sender, nv.transform.position, 40f, out long pid))
            { Reply("err|Stand next to the animal to register it"); return; }
            if (!Util.SenderHasWardAccess(sender, nv.transform.position)) { Reply("err|You are not allowed to do that here (ward)"); return; }

            var d = nv.GetZDO();
            long cur = d.GetLong(ZStableOwner, 0L);
            // A stamp held by another player refuses the request. A zero stamp or the sender's own
            // stamp is overwritten, and ZStableUid takes the sender's peer id.
            if (cur != 0L && cur != pid) { Reply("err|That animal is registered in another player's Stable"); return; }
            d.Set(ZStableOwner, pid); d.Set(ZStableUid, sender);
            string nm = StableRules.Sanitize(name);
            // A name already stored on the ZDO is kept; registering does not overwrite it.
            if (nm.Length > 0 && string.IsNullOrEmpty(d.GetString("HF_StableName", ""))) d.Set("HF_StableName", nm);
            // The reply carries one encoded entry, which StableReply adds to the requester's list.
            Reply("ok|" + StableRules.Encode(new List<StableRules.Entry> { EntryFor(t) }));
        }


        private static void OwnerStableRel(Tameable t, ZNetView nv, long sender)
        {
            if (!nv.IsValid() || !nv.IsOwner()) return;
            // Release accepts a sender up to 1000 m away, and never replies.
            if (!SenderPlayer(sender, nv.transform.position, 1000f, out long pid)) return;
            var d = nv.GetZDO();
            // The stamp is cleared only when it belongs to the sender.
            if (d.GetLong(ZStableOwner, 0L) != pid) return;
            d.Set(ZStableOwner, 0L); d.Set(ZStableUid, 0L);
        }


        // Rename: only the player the ZDO is registered to, and only from the owner.
        private static void OwnerStableName(Tameable t, ZNetView nv, long sender, string name)
        {
            void Reply(string s) { try { nv.InvokeRPC(sender, RpcStableReply, s); } catch (Exception e) { Diag.Quiet("TamerStable:268", e); } }
            if (!nv.IsValid() || !nv.IsOwner()) return;
            // A sender farther than 40 m, or not found, gets no reply.
            if (!SenderPlayer(sender, nv.transform.position, 40f, out long pid)) return;
            var d = nv.GetZDO();
            var own = StableRules.StampOf(d.GetLong(ZStableOwner, 0L), pid);
            if (own != StableRules.Stamp.Mine) { Reply("err|" + StableRules.StampText(own, MountName(t))); return; }
            string nm = StableRules.Sanitize(name);
            // An empty name after sanitizing changes nothing and gets no reply.
            if (nm.Length == 0) return;
            d.Set("HF_StableName", nm);
            Reply("ok|" + StableRules.Encode(new List<StableRules.Entry> { EntryFor(t) }));
        }


        private static void StableReply(string text)
        {
            var p = Player.m_localPlayer;
            if (p == null || string.IsNullOrEmpty(text)) return;
            if (text.StartsWith("err|")) { Tell(text.Substring(4)); return; }
            if (!text.StartsWith("ok|")) return;                 // ok|<encoded> carries a single mount
            var one = StableRules.Decode(text.Substring(3));
            // Anything but exactly one decoded entry is ignored.
            if (one.Count != 1) return;
            var e = one[0];
            // A copy is changed, so the cached list stays as it was if Add refuses.
            var list = new List<StableRules.Entry>(StableList(p));
            string active = StableActiveId(p);
            bool existed = StableRules.IndexOf(list, e.Id) >= 0;
            // Full reports the count and the cap; Invalid is dropped silently.
            var res = StableRules.Add(list, e, StableSlots.Value);
            if (res == StableRules.AddResult.Full)
            { Tell($"Your Stable is full ({list.Count}/{StableRules.Cap(StableSlots.Value)}): release a mount first"); return; }
            if (res == StableRules.AddResult.Invalid) return;
            string prev = active;
            // The new entry is announced as active only when it became active through this call:
            // active equals its id and prev did not.
            active = StableRules.ResolveActive(list, active, true);
            StableSave(p, list, active);
            // An entry already in the list, such as a rename answer, is saved without a notice.
            if (!existed) Tell(active == e.Id && prev != e.Id
                ? StableRules.Describe(e) + " registered in your Stable and made your active mount"
                : StableRules.Describe(e) + " registered in your Stable");
        }


        // ZNetScene.m_instances is private; read it by reflection so a parked animal can be taken out of it.
        private static System.Collections.Generic.Dictionary<ZDO, ZNetView> SceneInstances()
        {
            try
            {
                // The FieldInfo is cached in instField after the first lookup. Any failure returns
                // null, which OwnerStableRecall reports as the stable not being available.
                if (instField == null) instField = AccessTools.Field(typeof(ZNetScene), "m_instances");
                return instField?.GetValue(ZNetScene.instance) as System.Collections.Generic.Dictionary<ZDO, ZNetView>;
            }
            catch (Exception e) { Diag.Quiet("TamerStable:299", e); return null; }
        }

        // The AI's current target, read by reflection: an animal with a live target is fighting.
        private static bool AnimalFighting(GameObject go)
        {
            try
            {
                var mai = go.GetComponent<MonsterAI>();
                if (mai == null) return false;
                if (aiTargetField == null) aiTargetField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
                // The target counts only when it is non-null under Unity's check and alive; any
                // exception counts as not fighting.
                return (aiTargetField?.GetValue(mai) as Character) is Character target && target != null && !target.IsDead();
            }
            catch (Exception e) { Diag.Quiet("TamerStable:302", e); return false; }
        }

        // The name shown for an entry: its own name, else its species.
        private static string ShownName(StableRules.Entry e)
            => !string.IsNullOrEmpty(e.Name) ? e.Name : e.Species;


        // Recall the active mount. The park itself runs on the peer that owns the animal's ZDO.
        // A ridden mount is left first; afterDismount marks the call that follows the dismount.
        internal static void StableRecall(Player p, bool afterDismount)
        {
            if (p == null || Instance == null || !Instance.Enabled.Value || p.IsDead() || p.IsTeleporting()) return;
            var list = StableList(p);
            // ResolveActive returns "" when there is no usable active mount.
            string id = StableRules.ResolveActive(list, StableActiveId(p), false);
            if (id.Length == 0) { Tell("No active mount: open the Stable (" + StableKeyName + ")"); return; }
            var entry = list[StableRules.IndexOf(list, id)];
            string who = ShownName(entry);
            if (!TryId(id, out ZDOID zid)) return;           // corrupt id from an old stable
            ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(zid) : null;
            // go is null when the animal is not loaded here, which makes here false for every
            // check below.
            GameObject go = z != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z)?.gameObject : null;
            var tame = go != null ? go.GetComponent<Tameable>() : null;
            var ch = go != null ? go.GetComponent<Character>() : null;
            var nv = go != null ? go.GetComponent<ZNetView>() : null;
            bool here = tame != null && ch != null && nv != null && nv.IsValid();
            // ridden: the local player's doodad is the saddle of this same animal.
            bool ridden = here && p.GetDoodadController() is Sadle rs && rs.GetTameable() == tame;
            // saddled: the saddle has a user while the local player is not the rider.
            bool saddled = here && !ridden && tame.m_saddle != null && tame.m_saddle.HaveValidUser();
            // Hurt a moment ago, or the animal has a live target: no recall while fighting.
            bool fighting = Time.time - lastHurt < CombatSeconds || (here && AnimalFighting(go));
            // The stamp gate applies only to loaded, unstabled mounts; the retry keeps the same
            // afterDismount.
            if (!entry.Stabled && here && !StampGate(p, id, who, tame, nv, () => StableRecall(p, afterDismount))) return;
            // After a dismount the remaining cooldown is passed as 0, because the first call
            // already set nextRecall. Example: recall at t=100 sets 104; the follow-up at 100.4
            // would otherwise see 3.6 s left and fail.
            var verdict = StableRules.CanRecall(entry.Stabled, here,
                here ? StampOf(z, p) : StableRules.Stamp.None,
                here && ch.IsTamed() && !ch.IsDead(), saddled, fighting,
                afterDismount ? 0f : nextRecall - Time.time, here && z.Persistent);
            if (verdict != StableRules.Recall.Ok) { Tell(StableRules.RecallText(verdict, who)); return; }
            nextRecall = Time.time + 4f;

            if (ridden && !afterDismount)
            {
                // dismounting is true only during StopDoodadControl and is reset in finally, even
                // on an exception. The recall is stored to run again 0.4 s later as the
                // after-dismount call.
                dismounting = true;
                try { p.StopDoodadControl(); } finally { dismounting = false; }
                recallPending = id;
                recallAt = Time.time + 0.4f;
                return;
            }
            // Still ridden on the follow-up call: give up with a message rather than trying to
            // dismount again.
            if (ridden) { Tell("Could not get you off the mount: try again"); return; }
            // The request goes to the ZDO's owner, where OwnerStableRecall checks it again and
            // parks the animal.
            nv.InvokeRPC(RpcStableRecall);
        }


        /// <summary>
        /// Per sender, the time until which that sender's next recall is refused: 2 s after each
        /// accepted one.
        /// </summary>
        private static readonly Dictionary<long, float> recallCd = new Dictionary<long, float>();
        // Runs on the peer that owns the ZDO: only the owner can park the animal. The ZDO is marked
        // stabled and moved to a parking spot, the requester is told, and the local object is destroyed.
        private static void OwnerStableRecall(Tameable t, ZNetView nv, long sender)
        {
            void Reply(string s) { try { nv.InvokeRPC(sender, RpcStableReply, s); } catch (Exception e) { Diag.Quiet("TamerStable:338", e); } }
            if (!nv.IsValid() || !nv.IsOwner() || Instance == null || !Instance.Enabled.Value) return;
            var ch = t.GetComponent<Character>();
            var z = nv.GetZDO();
            var insts = SceneInstances();
            if (ch == null || insts == null || ZRoutedRpc.instance == null)
            { Reply("err|The stable is not available"); return; }
            // The owner accepts a recall from up to 300 m away.
            if (!SenderPlayer(sender, nv.transform.position, 300f, out long pid))
            { Reply("err|Stand closer to your mount to recall it"); return; }
            string who = Localization.instance.Localize(t.GetHoverName());
            string custom = z.GetString("HF_StableName", ""); if (!string.IsNullOrEmpty(custom)) who = custom;
            // wait is the sender's remaining cooldown: negative once it has passed, 0 when the
            // sender has none.
            float wait = recallCd.TryGetValue(sender, out float last) ? last - Time.time : 0f;
            bool saddled = t.m_saddle != null && t.m_saddle.HaveValidUser();
            // The owner repeats the verdict from its own ZDO: the stabled flag, the stamp against
            // the sender's id, the saddle and the fight state.
            var verdict = StableRules.CanRecall(z.GetInt(ZStabled, 0) == 1, true,
                StableRules.StampOf(z.GetLong(ZStableOwner, 0L), pid),
                ch.IsTamed() && !ch.IsDead(), saddled, AnimalFighting(nv.gameObject), wait, z.Persistent);
            if (verdict != StableRules.Recall.Ok) { Reply("err|" + StableRules.RecallText(verdict, who)); return; }
            recallCd[sender] = Time.time + 2f;
            // Past 64 senders the cooldown table is cleared.
            if (recallCd.Count > 64) recallCd.Clear();

            // The entry is built while the object still exists, already marked Stabled.
            var e = EntryFor(t); e.Stabled = true;
            string enc = StableRules.Encode(new List<StableRules.Entry> { e });
            Vector3 site = nv.transform.position; var go = nv.gameObject;
            // A 50×50 grid of spots 4 m apart starting at 15500, at height 40. Example: ID 1234
            // gives x = 15500 + 34×4 = 15636 and z = 15500 + 24×4 = 15596.
            Vector3 area = new Vector3(15500f + (z.m_uid.ID % 50u) * 4f, 40f, 15500f + (z.m_uid.ID / 50u % 50u) * 4f);
            // Parking spot far out in the world, picked by the animal's ZDO id so parked animals do not collide.

            z.Set(ZStableLast, site);                       // where it was sent from
            z.Set(ZStabled, 1);
            z.SetPosition(area);
            // The parked notice is routed to the requester, who queues it through StableParked. A
            // failed send is logged quietly and parking continues.
            try { ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcStableParked, new object[] { enc }); } catch (Exception ex) { Diag.Quiet("TamerStable:354", ex); }
            nv.ResetZDO();                                  // drop the ref before the gameobject goes
            // Removing the ZDO from m_instances means the scene keeps no entry pointing at the
            // destroyed view.
            insts.Remove(z);
            UnityEngine.Object.Destroy(go);                 // at no point is there more than one entity with this ZDO
            // Ownership is released only after the object is gone.
            z.SetOwner(0L);
            Plugin.Log.LogInfo($"[Stable] {who} parked (ZDO {IdStr(z.m_uid)}) for player {pid}");
        }


        /// <summary>
        /// Notices waiting for confirmation. Queue stops adding at 32, so newer notices are dropped
        /// while it is full.
        /// </summary>
        private static readonly List<PendingMsg> pendingMsgs = new List<PendingMsg>();
        // A parked notice may arrive before the animal's ZDO does: queue it.
        private static void StableParked(long sender, string enc) => Queue(true, sender, enc);


        private static void Queue(bool parked, long sender, string arg)
        {
            if (string.IsNullOrEmpty(arg) || pendingMsgs.Count >= 32) return;
            pendingMsgs.Add(new PendingMsg { Parked = parked, Sender = sender, Arg = arg, At = Time.time });
            // Checking at once lets a notice whose ZDO is already known apply without waiting.
            CheckPending();
        }


        // Check each queued notice against the animal's ZDO; without a local copy, ask the server
        // once a second and use its answer. Accepted notices are applied, rejected ones logged.
        private static void CheckPending()
        {
            // The loop runs backwards, so RemoveAt does not skip the next message.
            for (int i = pendingMsgs.Count - 1; i >= 0; i--)
            {
                var m = pendingMsgs[i];
                AuditRules.StableMsg verdict;
                try
                {
                    string id = m.Arg;
                    // A parked notice carries one encoded entry; any other notice carries the bare
                    // id.
                    if (m.Parked)
                    {
                        var one = StableRules.Decode(m.Arg);
                        if (one.Count != 1) { pendingMsgs.RemoveAt(i); continue; }
                        id = one[0].Id;
                    }
                    if (!TryId(id, out ZDOID zid)) { pendingMsgs.RemoveAt(i); continue; }
                    ZDO z = ZDOMan.instance?.GetZDO(zid);
                    float age = Time.time - m.At;
                    m.Id = id;
                    bool exists = z != null;
                    bool stabled = z != null && z.GetInt(ZStabled, 0) == 1;
                    long owner = z != null ? z.GetOwner() : 0L;
                    bool server = ZNet.instance != null && ZNet.instance.IsServer();
                    // On a client without the ZDO, a server answer (Srv 1) supplies exists,
                    // stabled and owner.
                    if (!exists && !server && m.Srv == 1) { exists = true; stabled = m.SrvStabled; owner = m.SrvOwner; }
                    // The last argument is true on the server, or when m.Srv is 0.
                    verdict = AuditRules.StableCheck(m.Parked, exists, stabled, owner, m.Sender, age, server || m.Srv == 0);
                    // While waiting, a client without the ZDO asks the server at most once a
                    // second per message.
                    if (verdict == AuditRules.StableMsg.Wait && !server && z == null && Time.time - m.AskedAt >= 1f && ZRoutedRpc.instance != null)
                    {
                        m.AskedAt = Time.time;
                        ZRoutedRpc.instance.InvokeRoutedRPC(RpcStableAsk, id);
                    }
                    if (verdict == AuditRules.StableMsg.Accept && !exists && !server && m.Srv < 0)
                        Plugin.Log.LogInfo("[Stable] the server did not answer about " + id + " (older server): accepted the " + (m.Parked ? "parked" : "died") + " notice");
                }
                catch (Exception e) { Diag.Once("TamerStable.CheckPending", e); verdict = AuditRules.StableMsg.Reject; }
                // Wait keeps the message for a later check; any other verdict removes it before it
                // is applied.
                if (verdict == AuditRules.StableMsg.Wait) continue;
                pendingMsgs.RemoveAt(i);
                if (verdict == AuditRules.StableMsg.Reject)
                    Plugin.Log.LogWarning($"[Stable] ignored a {(m.Parked ? "parked" : "died")} notice from peer {m.Sender}: the animal's data does not match");
                else if (m.Parked) ApplyParked(m.Arg);
                else ApplyGone(m.Arg);
            }
        }


        /// <summary>
        /// Per sender, the start of the current one-second window and the number of asks in it.
        /// </summary>
        private static readonly Dictionary<long, (float, int)> askRate = new Dictionary<long, (float, int)>();
        // Server side of the ask: tells a peer whether the server holds the animal's ZDO, whether it is
        // stabled and who owns it, as "<id>|<exists>|<stabled>|<owner>".
        private static void ServerStableAsk(long sender, string id)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZRoutedRpc.instance == null) return;
                if (!TryId(id, out ZDOID zid)) return;
                // A new window starts when the old one is a second or more old.
                if (!askRate.TryGetValue(sender, out var rate) || Time.time - rate.Item1 >= 1f) rate = (Time.time, 0);
                // The 11th ask in a window is dropped, and its count is still stored. Example: ten
                // asks between t=5.0 and 5.9 are answered, one at 5.95 is ignored, and one at 6.0
                // starts a new window.
                if (++rate.Item2 > 10) { askRate[sender] = rate; return; }    // one peer cannot use this as a flood
                askRate[sender] = rate;
                // Past 256 senders every window is cleared.
                if (askRate.Count > 256) askRate.Clear();
                ZDO z = ZDOMan.instance.GetZDO(zid);
                // For a known ZDO that is not stabled this gives "<id>|1|0|<owner>"; an unknown
                // one gives "<id>|0|0|0".
                string info = id + "|" + (z != null ? "1" : "0") + "|"
                            + ((z != null && z.GetInt(ZStabled, 0) == 1) ? "1" : "0") + "|"
                            + ((z != null ? z.GetOwner() : 0L).ToString());
                // The answer is routed only to the peer that asked.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcStableInfo, info);
            }
            catch (Exception e) { Diag.Once("TamerStable.ServerStableAsk", e); }
        }
    }
}
