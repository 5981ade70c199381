/*
 * Harmony patches for the netcode module, grouped by feature. A console command prints or resets
 * the owner meter. Fireplace and smelter ticks are replaced by quiet ticks when Quieting is set
 * and the object passes FireOwned or SmeltOwned, and the fuel and ore RPCs first settle the object
 * to the current time. Transpilers redirect the snow read and write in WearNTear.UpdateWear, route
 * the single ZDO send in ZDOMan.SendZDOs to ZSend, and swap the support lookup in UpdateSupport.
 * Other hooks report build, location, object and RPC events to SettledBuilds and mark changed ZDOs
 * for the per-peer PeerScan state. The smelter patches coordinate through the shared static fields
 * smForce, smFreeze and smSkipping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Splatform;
using Ixrilio.Core;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Netcode (F7 > Netcode): cuts the network traffic that builds up in a busy area and
    /// slows the game down.
    /// </summary>
    public partial class NetModule : Core.Module
    {
        #region Quiet fire, smelter and snow

        static partial class OwnStatsPatches
        {
            /// <summary>
            /// Postfix on Terminal.InitTerminal. The ownCmdMade flag means the command is built
            /// only once even if InitTerminal runs again, and the catch clears the flag so a later
            /// InitTerminal can retry. Building the ConsoleCommand is the only step taken, because
            /// the object is not kept here.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(Terminal), "InitTerminal")]
            static void Cmd()
            {
                if (ownCmdMade) return;
                ownCmdMade = true;
                try
                {
                    new Terminal.ConsoleCommand("hf_owners", "Ixrilio owner meter (host / single player): hf_owners | hf_owners reset", delegate (Terminal.ConsoleEventArgs a)
                    {
                        try
                        {
                            if (!on) { Out("Netcode is turned off (F7 > Netcode)"); return; }
                            // Args[0] is the command word, so Args[1] is the first argument.
                            // "reset" in any letter case clears the meter and skips the report,
                            // and any other argument still prints the report.
                            if (a.Args != null && a.Args.Length > 1 && a.Args[1].ToLowerInvariant() == "reset") { NetModule.OwnStatsReset(); Out("owner meter reset"); return; }
                            var net = ZNet.instance;
                            // Only a connected non-server game prints this note, and it prints it
                            // ahead of the report. With no ZNet instance the note is skipped.
                            if (net != null && !net.IsServer()) Out("(the server decides owners: these are only the changes your own game made; a dedicated server writes its owner meter to its log every 10 minutes)");
                            // OwnReport returns one multi-line string, which is split on newlines
                            // so that each line goes to Out on its own.
                            foreach (var l in NetModule.OwnReport().Split('\n')) Out(l);
                        }
                        catch (Exception eh) { Out("hf_owners failed: " + eh.Message); }
                    });
                }
                catch (Exception ex) { Diag.Quiet("NetOwnStats:cmd", ex); ownCmdMade = false; }
            }
        }

        // Clears the fire, smelter and pending-snow state kept for the previous world.
        static class Quieted
        {
            internal static void Clear()
            {
                fireMem.Clear(); smeltSeen.Clear(); snowPending.Clear();
            }
        }

        [HarmonyPatch]
        static class QuietFire
        {
            // Runs before (and instead of) vanilla UpdateFireplace, but only once the object is ours.
            [HarmonyPrefix, HarmonyPriority(Priority.Low)]
            [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
            static bool Tick(Fireplace __instance)
            {
                // Returning true lets vanilla UpdateFireplace run. Only when both checks pass does
                // the quiet path replace it.
                if (!Quieting || !FireOwned(__instance, out ZNetView nv)) return true;
                try
                {
                    // The false flag marks an ordinary tick, while Settle passes true. fireState
                    // runs only after FireTick succeeds, and then false suppresses vanilla.
                    FireTick(__instance, nv, false);
                    fireState(__instance);
                    return false;
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[Net] quiet fire fell back to vanilla: " + ex.Message); fireMem.Remove(__instance.GetInstanceID()); return true; }
            }

            // Fuel is about to change: settle to now before vanilla writes.
            [HarmonyPrefix] [HarmonyPatch(typeof(Fireplace), "RPC_AddFuel")] static void AddFuel(Fireplace __instance) { Settle(__instance); }
            [HarmonyPrefix] [HarmonyPatch(typeof(Fireplace), "RPC_AddFuelAmount")] static void AddFuelAmount(Fireplace __instance) { Settle(__instance); }
            [HarmonyPrefix] [HarmonyPatch(typeof(Fireplace), "RPC_SetFuelAmount")] static void SetFuelAmount(Fireplace __instance) { Settle(__instance); }
            [HarmonyPrefix] [HarmonyPatch(typeof(Fireplace), "RPC_ToggleOn")] static void ToggleOn(Fireplace __instance) { Settle(__instance); }

            /// <summary>
            /// Shared by the four fuel and toggle RPC prefixes, so the object is brought up to date
            /// before the handler writes new values. On failure the fireMem entry for the instance
            /// is dropped and the RPC still runs.
            /// </summary>
            static void Settle(Fireplace f)
            {
                if (!Quieting || !FireOwned(f, out ZNetView nv)) return;
                try { FireTick(f, nv, true); }
                catch (Exception ex) { Diag.Quiet("NetQuiet:79", ex); fireMem.Remove(f.GetInstanceID()); /* vanilla writes; next tick resyncs */ }
            }
        }

        [HarmonyPatch]
        static class QuietSmelter
        {
            // Runs before vanilla UpdateSmelter, only for ours; a due tick runs vanilla in full.
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
            static bool Tick(Smelter __instance)
            {
                Smelter s = __instance;
                // smSkipping is cleared at the start of every call, so it only ever names the
                // smelter of the tick in progress.
                smSkipping = null;
                // smForce equals this smelter while Settle invokes UpdateSmelter itself, which
                // forces a full vanilla tick.
                if (smForce == s || !Quieting || !SmeltOwned(s, out ZNetView nv)) return true;
                try
                {
                    ZDO z = nv.GetZDO();
                    long start = z.GetLong(ZDOVars.s_startTime, 0);
                    // A start time of zero is left to vanilla.
                    if (start == 0) return true;
                    // HashSet.Add returns true only the first time an instance ID is seen, so
                    // fresh marks a first sighting.
                    bool fresh = smeltSeen.Add(s.GetInstanceID());
                    // Past 20000 entries the set is emptied, and every smelter then counts as
                    // fresh again on its next tick.
                    if (smeltSeen.Count > 20000) smeltSeen.Clear();
                    // smRoof and smSmoke are by-reference accessors. They are read here for the
                    // cached state and assigned to further down.
                    bool roof = smRoof(s), smoke = smSmoke(s);
                    // The roof is only rechecked live when the smelter needs a roof and has a
                    // check point. Otherwise the cached value is reused, so no roof change is
                    // seen.
                    bool liveRoof = s.m_requiresRoof && s.m_roofCheckPoint ? Cover.IsUnderRoof(s.m_roofCheckPoint.position) : roof;
                    bool liveSmoke = s.m_smokeSpawner != null && s.m_smokeSpawner.IsBlocked();
                    // A visible change needs an earlier sighting plus a change in roof or smoke.
                    // On a first sighting vis is always false, even if the cached values are
                    // stale.
                    bool vis = !fresh && (liveRoof != roof || liveSmoke != smoke);
                    float fuel = smFuel(s);
                    int queue = smQueue(s);
                    // cold holds when production can go on. That means fuel is present or none is
                    // needed (m_maxFuel 0), ore is queued or none is needed (m_maxOre 0), the time
                    // per product is positive, the roof is satisfied and smoke is not blocked.
                    bool cold = (s.m_maxFuel == 0 || fuel > 0f) && (s.m_maxOre == 0 || queue > 0)
                        && s.m_secPerProduct > 0f && (!s.m_requiresRoof || roof) && !smoke;
                    // Ticks are 100 ns, so dividing by 1e7 gives seconds. A start time 12 s in the
                    // past gives 1.2e8 ticks, which is 12.0.
                    double elapsed = (ZNet.instance.GetTime().Ticks - start) / 1e7;
                    float speed = SmelteryModule.Speed(s);
                    // NetRules.SmelterDue makes the decision from these inputs together with the
                    // smelter speed and the QuietSmeltSecs and QuietIdleSecs settings.
                    if (NetRules.SmelterDue(fresh, vis, elapsed, z.GetFloat(ZDOVars.s_accTime, 0), cold,
                        smBake(s), s.m_secPerProduct, fuel, s.m_maxFuel, s.m_fuelPerProduct, speed, QuietSmeltSecs.Value, QuietIdleSecs.Value))
                    {
                        // smFreeze keeps vanilla UpdateRoof and UpdateSmoke from running during
                        // this full tick. After then redraws once.
                        if (vis) smFreeze = s; // real visible change: refresh the visuals after the full tick
                        tot.QuietWrite++;
                        return true; // full vanilla tick
                    }
                    // On a skipped tick the live roof and smoke values are written back into the
                    // cached fields. This makes the next comparison start from them, so the same
                    // change is not reported twice.
                    if (s.m_requiresRoof) smRoof(s) = liveRoof;
                    smSmoke(s) = liveSmoke;
                    smState(s);
                    // smSkipping names this smelter until the postfix clears it. Harmony runs
                    // postfixes even when a prefix skipped the original.
                    smSkipping = s;
                    tot.QuietSkip++;
                    return false;
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[Net] quiet smelter fell back to vanilla: " + ex.Message); smFreeze = null; return true; }
            }

            // One visual refresh after a full vanilla tick that saw a visible change.
            [HarmonyPostfix] [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
            static void After(Smelter __instance)
            {
                // This postfix runs after both skipped and full ticks, so smSkipping never
                // outlives the call.
                if (smSkipping == __instance) smSkipping = null;
                if (smFreeze != __instance) return;
                // smFreeze has to be cleared before the refresh calls, because the Roof and Smoke
                // prefixes below would otherwise block them.
                smFreeze = null;
                try { smUpdateRoof(__instance); smUpdateSmoke(__instance); smState(__instance); }
                catch (Exception ex) { Diag.Quiet("NetQuiet:161", ex); /* next real tick redraws */ }
            }

            // While a smelter is frozen the vanilla roof and smoke refresh methods are skipped.
            [HarmonyPrefix, HarmonyPatch(typeof(Smelter), "UpdateRoof")]
            static bool Roof(Smelter __instance) { return smFreeze != __instance; }
            /// <summary>
            /// These prefixes only block while smFreeze names the instance, that is from a
            /// visible-change tick's prefix until After clears it.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(Smelter), "UpdateSmoke")]
            static bool Smoke(Smelter __instance) { return smFreeze != __instance; }

            // Ore or fuel is about to change: settle to now before vanilla writes.
            [HarmonyPrefix] [HarmonyPatch(typeof(Smelter), "RPC_AddOre")] static void Ore(Smelter __instance) { Settle(__instance); }
            [HarmonyPrefix] [HarmonyPatch(typeof(Smelter), "RPC_AddFuel")] static void Fuel(Smelter __instance) { Settle(__instance); }

            static void Settle(Smelter s)
            {
                // Nothing is settled when quieting is off, when the smelter fails SmeltOwned, or
                // when there is no ZNet instance to read the time from.
                if (!Quieting || !SmeltOwned(s, out ZNetView nv) || ZNet.instance == null) return;
                long start = nv.GetZDO().GetLong(ZDOVars.s_startTime, 0);
                // The comparison is in ticks, so 1e7 is one second. A start time 0.4 s ago is 4e6
                // ticks and is skipped.
                if (start == 0 || ZNet.instance.GetTime().Ticks - start < 1.0 * 1e7) return; // under one second since the start time: nothing to settle
                // smForce makes Tick pass this smelter to vanilla, so the reflected UpdateSmelter
                // runs in full. The finally clears the flag even when the call throws.
                smForce = s;
                try { smUpdate.Invoke(s, null); }
                catch (Exception ex) { Plugin.Log.LogWarning("[Net] smelter settle: " + ex.Message); }
                finally { smForce = null; }
            }
        }

        [HarmonyPatch]
        static class QuietSnow
        {
            // Redirects the one snow write and the one snow read in UpdateWear to SnowSet / SnowGet.
            [HarmonyTranspiler, HarmonyPatch(typeof(WearNTear), "UpdateWear")]
            static IEnumerable<CodeInstruction> Redirect(IEnumerable<CodeInstruction> ins)
            {
                var code = new List<CodeInstruction>(ins);
                // If the snow key field or the ZDO Set float method was not resolved, the code is
                // returned unchanged.
                if (snowVar == null || zdoSetFloat == null) return code; // nothing to patch
                MethodInfo set = AccessTools.Method(typeof(NetModule), nameof(SnowSet));
                MethodInfo get = AccessTools.Method(typeof(NetModule), nameof(SnowGet));
                var writes = new List<int>(); var reads = new List<int>();
                for (int i = 0; i < code.Count; i++)
                {
                    // Each load of the static snow key field is a candidate. The scan then looks
                    // for the first following call to a ZDO float setter or getter.
                    if (code[i].opcode != OpCodes.Ldsfld || !Equals(code[i].operand, snowVar)) continue;
                    // The window covers the next five instructions, i+1 to i+5. The first call
                    // found decides the candidate, and an unrelated call just continues the
                    // search.
                    for (int j = i + 1; j < Math.Min(code.Count, i + 6); j++)
                    {
                        var oj = code[j].opcode; if (oj != OpCodes.Callvirt && oj != OpCodes.Call) continue;
                        if (Equals(code[j].operand, zdoSetFloat)) { writes.Add(j); break; }
                        if (Equals(code[j].operand, zdoGetFloat)) { reads.Add(j); break; }
                    }
                }
                // Exactly one write and one read must be found. Anything else leaves UpdateWear
                // untouched.
                if (writes.Count != 1 || reads.Count != 1 || zdoGetFloat == null || set == null || get == null) { Plugin.Log.LogWarning("[Net] Deep North snow code not as expected (writes " + writes.Count + ", reads " + reads.Count + "); snow stays vanilla"); return code; }
                // A static call taking the ZDO as its first argument uses the same stack as the
                // instance call it replaces. MoveLabelsFrom keeps branch targets that pointed at
                // the old call.
                code[writes[0]] = new CodeInstruction(OpCodes.Call, set).MoveLabelsFrom(code[writes[0]]); // stack: (ZDO, string, float)
                code[reads[0]] = new CodeInstruction(OpCodes.Call, get).MoveLabelsFrom(code[reads[0]]);   // stack: (ZDO, string, float)
                return code;
            }
        }
        #endregion

        #region Package compression
        [HarmonyPatch]
        static class SendPatches
        {
            [HarmonyPrefix, HarmonyPatch(typeof(ZDOMan), "SendZDOToPeers2")]
            static bool Multi(ZDOMan __instance)
            {
                // While MultiOn is off, any lastSend entries are cleared through SendReset and
                // vanilla SendZDOToPeers2 runs.
                if (!MultiOn) { if (lastSend.Count > 0) SendReset(); return true; }
                // MultiRound stands in for the vanilla pass whenever it completes.
                try { MultiRound(__instance); return false; }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[Net] several players per frame fell back to vanilla: " + ex.Message);
                    // multiBroken records the failure, and this prefix still relies on MultiOn for
                    // its next decision.
                    multiBroken = true;
                    return true; // the vanilla pass runs instead: no round lost
                }
            }

            [HarmonyTranspiler, HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
            static IEnumerable<CodeInstruction> Pack(IEnumerable<CodeInstruction> ins)
            {
                var code = ins.ToList();
                // RewriteZdoSend edits the list in place, turning calls of ZRpc.Invoke(string,
                // object[]) into ZSend, and returns how many it matched.
                int matches = NetSendRules.RewriteZdoSend(code,
                    AccessTools.Method(typeof(ZRpc), "Invoke", new Type[] { typeof(string), typeof(object[]) }),
                    AccessTools.Method(typeof(NetModule), "ZSend"));
                // compPatched is true only when exactly one send was matched.
                compPatched = (matches == 1);
                if (matches != 1) Plugin.Log.LogWarning("[Net] compression: ZDOMan.SendZDOs looks different (" + matches + " sends found, expected 1): packages stay vanilla (game update?)");
                return code;
            }

            // Both sides say hello when the connection opens.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZDOMan), "AddPeer")]
            static void Add(ZNetPeer netPeer)
            {
                // The hello is skipped when the module is off, when the peer has no ZRpc, or when
                // zdoData is unset.
                if (!on || netPeer?.m_rpc == null || zdoData == null) return;
                try
                {
                    ZRpc rpc = netPeer.m_rpc;
                    // Errors from a received compressed package are counted in CompRefused and
                    // logged, and they do not escape the RPC handler.
                    rpc.Register<ZPackage>(RpcZData, (r, pkg) => { try { ZRecv(r, pkg); } catch (Exception e) { CompRefused++; Plugin.Log.LogWarning("[Net] compressed world update: " + e.Message); } });
                    // NetSendRules.OnHello records the peer in zCaps. A reply of 1 goes back only
                    // when it returns true, so the exchange stops instead of echoing forever.
                    rpc.Register<int>(RpcZCaps, (r, v) => { if (NetSendRules.OnHello(zCaps, r, v)) r.Invoke(RpcZCaps, 1); });
                    // Both ends send their own hello as soon as they add the peer.
                    rpc.Invoke(RpcZCaps, 1);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[Net] compression hello: " + ex.Message); }
            }

            // Forget the peer's hello when it leaves.
            [HarmonyPrefix, HarmonyPatch(typeof(ZDOMan), "RemovePeer")]
            static void Remove(ZNetPeer netPeer)
            {
                // zCaps is keyed by the peer's ZRpc, so the entry has to go before the connection
                // is gone.
                if (netPeer?.m_rpc != null) zCaps.Remove(netPeer.m_rpc);
            }
        }
        #endregion

        #region Settled builds

        /// <summary>
        /// Every WearNTear is registered on Start, and the OnDestroy prefix below unregisters it
        /// before vanilla teardown.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "Start")] static class SetWntStart { static void Postfix(WearNTear __instance) { try { SettledBuilds.Added(__instance); } catch (Exception e) { Plugin.Log.LogWarning("[Net] settled builds: " + e.Message); } } }
        [HarmonyPatch(typeof(WearNTear), "OnDestroy")] static class SetWntDestroy { static void Prefix(WearNTear __instance) { try { SettledBuilds.Removed(__instance); } catch (Exception e) { Diag.Quiet("NetSettled:875", e); } } }
        // If these names are missing, the look change is caught by the renderer check instead.
        [HarmonyPatch] static class SetWntLook
        {
            /// <summary>
            /// Each of the four names that resolves is patched. A missing name is logged and
            /// skipped, and the rest still get the postfix.
            /// </summary>
            static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                foreach (string n in new[] { "SetHealthVisual", "UpdateSnowVisual", "UpdateWear", "SetAshlandsMaterialValue" })
                {
                    var m = AccessTools.Method(typeof(WearNTear), n);
                    if (m != null) yield return m;
                    else Plugin.Log.LogInfo("[Net] settled builds: WearNTear." + n + " not found; that look change is caught by the renderer check instead");
                }
            }
            static void Postfix(WearNTear __instance) { try { SettledBuilds.LookChanged(__instance); } catch (Exception e) { Diag.Quiet("NetSettled:888", e); } }
        }
        [HarmonyPatch] static class SetBlock
        {
            static System.Reflection.MethodBase target;
            /// <summary>
            /// Harmony calls Prepare before TargetMethod. Returning false drops the whole patch,
            /// and target caches the nested UpdateBlock found here.
            /// </summary>
            static bool Prepare()
            {
                var inner = AccessTools.Inner(typeof(MaterialMan), "PropertyContainer");
                target = inner != null ? AccessTools.Method(inner, "UpdateBlock") : null;
                if (target == null) Plugin.Log.LogInfo("[Net] settled builds: MaterialMan.PropertyContainer.UpdateBlock not found; highlight and material changes are caught by the renderer check instead");
                return target != null;
            }
            static System.Reflection.MethodBase TargetMethod() => target;
            /// <summary>
            /// __instance is typed as object because the nested container type is only reached by
            /// reflection.
            /// </summary>
            static void Postfix(object __instance) { try { SettledBuilds.BlockChanged(__instance); } catch (Exception e) { Diag.Quiet("NetSettled:903", e); } }
        }
        /// <summary>
        /// Only locations whose SpawnLocation returned true are reported.
        /// </summary>
        [HarmonyPatch(typeof(LocationProxy), "SpawnLocation")] static class SetLocSpawn { static void Postfix(LocationProxy __instance, bool __result) { if (!__result) return; try { SettledBuilds.LocAdded(__instance); } catch (Exception e) { Diag.Quiet("NetSettled:907", e); } } }
        [HarmonyPatch(typeof(LocationProxy), "OnDestroy")] static class SetLocDestroy { static void Prefix(LocationProxy __instance) { try { SettledBuilds.LocRemoved(__instance); } catch (Exception e) { Diag.Quiet("NetSettled:910", e); } } }
        [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        static class SetCreate
        {
            /// <summary>
            /// When TrySkip accepts the ZDO, vanilla CreateObject is skipped and its caller
            /// receives null instead of a GameObject. A failed check falls through to normal
            /// creation.
            /// </summary>
            static bool Prefix(ZDO zdo, ref GameObject __result)
            {
                try { if (SettledBuilds.TrySkip(zdo)) { __result = null; return false; } }
                catch (Exception e) { Plugin.Log.LogWarning("[Net] settled builds: skip check failed, created normally: " + e.Message); }
                return true;
            }
        }
        [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
        static class SetRemove
        {
            /// <summary>
            /// Priority.Last places this postfix after other postfixes on RemoveObjects.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void Postfix() { try { SettledBuilds.AfterRemove(); } catch (Exception e) { Diag.Once("NetSettled.AfterRemove", e); } }
        }
        [HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed")]
        static class SetZdoGone
        {
            [HarmonyPrefix, HarmonyPriority(Priority.Last)]
            static void Prefix(ZDO zdo) { try { if (zdo != null) SettledBuilds.ZdoDestroyed(zdo); } catch (Exception e) { Diag.Once("NetSettled.ZdoDestroyed", e); } }
        }
        [HarmonyPatch(typeof(ZNetScene), "IsAreaReady")]
        static class SetAreaReady
        {
            static void Postfix(Vector3 point, bool __result)
            {
                // Only a false result, meaning the area is not ready, is passed on with its point.
                if (__result) return; try { SettledBuilds.AreaNotReady(point); } catch (Exception e) { Diag.Quiet("NetSettled:935", e); }
            }
        }
        /// <summary>
        /// Each routed RPC reports its target ZDOID before it is handled.
        /// </summary>
        [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
        static class SetRpc { static void Prefix(ZRoutedRpc.RoutedRPCData data) { try { if (data != null) SettledBuilds.Rpc(data.m_targetZDO); } catch (Exception e) { Diag.Quiet("NetSettled:938", e); } } }
        // Replaces the support lookup in UpdateSupport with SettledBuilds.SupportLookup.
        [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
        static class SetSupport
        {
            /// <summary>
            /// loggedN starts at -1 so the first transpile always logs. Later runs log again only
            /// when the count of replaced calls changes.
            /// </summary>
            static int loggedN = -1;
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                MethodInfo gen = null, repl = null;
                try
                {
                    // The parameterless generic GetComponentInParent is picked and closed over
                    // WearNTear, which is the exact method the call sites use.
                    foreach (var x in typeof(Component).GetMethods(BindingFlags.Public | BindingFlags.Instance))
                        if (x.Name == "GetComponentInParent" && x.IsGenericMethodDefinition && x.GetParameters().Length == 0) { gen = x.MakeGenericMethod(typeof(WearNTear)); break; }
                    repl = typeof(SettledBuilds).GetMethod("SupportLookup", BindingFlags.Public | BindingFlags.Static);
                }
                catch (Exception e) { Diag.Quiet("NetSettled:959", e); }
                int n = 0;
                foreach (var c in code)
                {
                    // The Component receiver already on the stack becomes SupportLookup's
                    // argument. Labels and exception blocks move across so the control flow stays
                    // the same.
                    if (gen != null && repl != null && (c.opcode == OpCodes.Callvirt || c.opcode == OpCodes.Call) && c.operand is MethodInfo op && op == gen)
                    { n++; yield return new CodeInstruction(OpCodes.Call, repl).MoveLabelsFrom(c).MoveBlocksFrom(c); continue; }
                    yield return c;
                }
                // This is an iterator, so the count is stored only after Harmony has read every
                // instruction.
                SettledBuilds.supportPatched = n;
                if (n != loggedN) { loggedN = n; Plugin.Log.LogInfo(n > 0 ? "[Net] settled builds: support lookup ready (" + n + " call(s))" : "[Net] settled builds: support lookup not found in this game version; SettledSkip stays off"); }
            }
        }
        #endregion

        #region Fast sync: only changed holders
        /// <summary>
        /// Scan state for one peer: its zone, simulation distance, the flags for the current round,
        /// the change tracker, and the near and distant ZDO sets and lists.
        /// </summary>
        sealed class PeerScan
        {
            public Vector2s Zone;
            public SimulationDistance Sim;
            public bool HasArea, FullRound, VerifyRound;
            public object Known;
            public readonly SyncTracker<ZDO> Tracker = new SyncTracker<ZDO>();
            public readonly HashSet<uint> Near = new HashSet<uint>(), Distant = new HashSet<uint>();
            public readonly List<ZDO> VNear = new List<ZDO>(), VDistant = new List<ZDO>();
            public readonly System.Func<ZDO, int> KindFn;
            public readonly System.Func<ZDO, bool> ShouldFn;
            public PeerScan()
            {
                // The delegates are built once per scan. Both lambdas capture this, so ShouldFn
                // reads the current Known on every call.
                KindFn = z => Kind(this, z);
                ShouldFn = z => Should(Known, z);
            }
        }

        [HarmonyPatch]
        static class FastSyncHooks
        {
            /// <summary>
            /// Changes are only marked while at least one peer scan exists.
            /// </summary>
            static void Mark(ZDO z) { if (scans.Count > 0) MarkAll(z); }
            /// <summary>
            /// ZDOs are marked when a data or owner revision rises, when an owner is set, when one
            /// is added to a sector and when its sector is invalidated.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(ZDO), "IncreaseDataRevision")] static void Data(ZDO __instance) { Mark(__instance); }
            [HarmonyPostfix, HarmonyPatch(typeof(ZDO), "IncreaseOwnerRevision")] static void Owner(ZDO __instance) { Mark(__instance); }
            [HarmonyPostfix, HarmonyPatch(typeof(ZDO), "SetOwnerInternal")] static void Recv(ZDO __instance) { Mark(__instance); }
            [HarmonyPostfix, HarmonyPatch(typeof(ZDOMan), "AddToSector")] static void Moved(ZDO zdo) { Mark(zdo); }
            [HarmonyPostfix, HarmonyPatch(typeof(ZDOMan), "ZDOSectorInvalidated")] static void Forgot(ZDO zdo) { Mark(zdo); }
        }

        // Reads the data and owner revisions a peer has seen for an object.
        sealed class PeerInfoOf<T> : IPeerInfo where T : struct
        {
            /// <summary>
            /// The readers are built once per struct type T. A missing field throws on first use of
            /// the type, and no reader is ever null.
            /// </summary>
            static readonly System.Func<T, uint> d = FieldReader.Of<T, uint>("m_dataRevision") ?? throw new System.MissingFieldException("PeerZDOInfo", "m_dataRevision");
            static readonly System.Func<T, ushort> o = FieldReader.Of<T, ushort>("m_ownerRevision") ?? throw new System.MissingFieldException("PeerZDOInfo", "m_ownerRevision");
            public bool Get(object dict, ZDOID id, out uint data, out ushort owner)
            {
                T info;
                // dict must be a Dictionary keyed by ZDOID with T values. An unknown id yields
                // zero revisions and false.
                if (((Dictionary<ZDOID, T>)dict).TryGetValue(id, out info)) { data = d(info); owner = o(info); return true; }
                data = 0; owner = 0; return false;
            }
        }
        #endregion
    }
}
