/*
 * Changes copper deposits through Harmony patches on MineRock5 and DropTable. A prefix and a
 * finalizer on DamageArea keep a per-thread counter that is above zero only while a copper section
 * is being damaged. A GetDropList postfix reads that counter and swaps some CopperOre entries for
 * TinOre, using a running fractional carry. A postfix on RPC_Damage counts broken sections on the
 * owning peer. Once enough are gone, it flags the deposit in its ZDO and breaks every section
 * still standing through DamageArea, so those drops pass through the same split.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    // Prospector: copper deposits pop whole instead of being chipped away section by
    // section, and part of the ore drops as tin. After CopperFullPopAfter sections have
    // been broken, the deposit is marked popped in its own ZDO and the remaining sections
    // break at once through the vanilla damage path, so every section drops as in vanilla.
    // Tin share: copper ore in drop lists generated while a copper deposit section is
    // being damaged is exchanged for tin with a carried fraction, so the total ore count
    // is unchanged.
    public class ProspectorModule : Core.Module
    {
        static ModOption<int> PopAfter;
        static ModOption<float> TinShare;

        /// <summary>
        /// Key for the popped flag; it is stored on the deposit's ZDO, so a deposit that already
        /// carries it is not popped again by any later RPC_Damage.
        /// </summary>
        static readonly int sPopped = "HF_copperPopped".GetStableHashCode();
        static readonly AccessTools.FieldRef<MineRock5, ZNetView> nvRef =
            AccessTools.FieldRefAccess<MineRock5, ZNetView>("m_nview");
        static readonly FieldInfo areasField = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
        static readonly DamageAreaFn damageArea =
            AccessTools.MethodDelegate<DamageAreaFn>(
                AccessTools.Method(typeof(MineRock5), "DamageArea")); // non-RPC sibling
        delegate bool DamageAreaFn(MineRock5 r, int i, HitData hit);

        /// <summary>
        /// This is a counter rather than a flag, so a DamageArea call made while another one is
        /// running leaves the outer call still counted when the inner one returns.
        /// </summary>
        [ThreadStatic] static int copperDepth;

        static IList areasRef(MineRock5 r)
        {
            return areasField?.GetValue(r) as IList;
        }

        /// <summary>
        /// A deposit counts as copper when any entry in its drop table is a prefab named CopperOre;
        /// a null rock, table or drop list gives false.
        /// </summary>
        static bool IsCopper(MineRock5 r)
        {
            var d = r != null ? r.m_dropItems : null;
            if (d?.m_drops == null) return false;
            foreach (var drop in d.m_drops)
                if (drop.m_item != null && drop.m_item.name == "CopperOre") return true;
            return false;
        }

        [HarmonyPatch]
        static class Patches
        {
            [HarmonyPatch(typeof(MineRock5), "DamageArea"), HarmonyPrefix]
            static void Enter(MineRock5 __instance, ref bool __state)
            {
                // __state hands this result to Leave, so only calls that raised the counter lower
                // it.
                __state = IsCopper(__instance);
                if (__state) copperDepth++;
            }
            [HarmonyPatch(typeof(MineRock5), "DamageArea"), HarmonyFinalizer]
            static Exception Leave(bool __state, Exception __exception)
            {
                // The finalizer runs whether or not DamageArea threw, so the counter cannot stay
                // raised; returning the exception unchanged lets it reach the caller.
                if (__state && copperDepth > 0) copperDepth--;
                return __exception;
            }
            [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new Type[] { }), HarmonyPostfix]
            static void Split(List<GameObject> __result)
            {
                if (copperDepth <= 0 || __result == null || TinShare.Value <= 0f) return;
                // The TinOre prefab is looked up once and then cached; while ObjectDB has no
                // instance or no such prefab, the list is left untouched.
                if (tinPrefab == null) tinPrefab = ObjectDB.instance?.GetItemPrefab("TinOre");
                if (tinPrefab == null) return;
                for (int i = 0; i < __result.Count; i++)
                {
                    if (__result[i] == null || __result[i].name != "CopperOre") continue;
                    // With share 0.4 and five CopperOre entries, the carry runs 0.4, 0.8, 1.2 (the
                    // third entry becomes tin, carry 0.2), 0.6, then 1.0 (the fifth becomes tin,
                    // carry 0). That gives 3 copper and 2 tin. The carry is static, so any
                    // remainder spills into the next list.
                    tinCarry += Mathf.Clamp01(TinShare.Value);
                    if (tinCarry >= 1f)
                    {
                        tinCarry--;
                        __result[i] = tinPrefab;
                    }
                }
            }
            [HarmonyPatch(typeof(MineRock5), "RPC_Damage"), HarmonyPostfix]
            static void Pop(MineRock5 __instance)
            {
                try
                {
                    if (PopAfter.Value <= 0 || !IsCopper(__instance)) return;
                    var nview = nvRef(__instance);
                    // Only the owning peer pops, so the remaining sections are broken by one peer
                    // rather than by every peer that runs this RPC.
                    if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                    var areas = areasRef(__instance);
                    if (areas == null) return;
                    int gone = 0, alive = 0;
                    foreach (var a in areas) { if (Health(a) <= 0f) gone++; else alive++; }
                    // With PopAfter 5 and eight sections, after the fifth break gone is 5 and
                    // alive is 3, so the three left are broken below.
                    if (alive == 0 || gone < PopAfter.Value) return;
                    var zdo = nview.GetZDO();
                    if (zdo.GetBool(sPopped)) return;
                    // The flag is written before any section is broken, so repeated RPC_Damage
                    // calls on this deposit stop at the check above.
                    zdo.Set(sPopped, true);
                    for (int i = 0; i < areas.Count && nview.IsValid(); i++)
                    {
                        if (Health(areas[i]) <= 0f) continue;
                        // Tier 100 and ten million structural damage are far above ordinary hits,
                        // so the hit can break each section in one call.
                        var hit = new HitData { m_toolTier = 100, m_hitType = HitData.HitType.Structural };
                        hit.m_damage.m_damage = 10000000f;
                        // The hit point is the section collider's centre, read by reflection; the
                        // deposit's own position is used when no collider is found.
                        var col = AccessTools.Field(areas[i].GetType(), "m_collider").GetValue(areas[i]) as Collider;
                        hit.m_point = col != null ? col.bounds.center : __instance.transform.position;
                        // The call goes through the patched DamageArea, so Enter and Leave wrap it
                        // and the tin split applies to these drops too.
                        damageArea(__instance, i, hit);
                    }
                    Plugin.Log.LogInfo($"[Prospector] copper deposit popped: {alive} remaining section(s) broken after {gone}");
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Prospector] pop failed: " + e.Message); }
            }

            /// <summary>
            /// The FieldInfo is taken from the first area's type and cached, so every later area is
            /// read as that same type.
            /// </summary>
            static float Health(object area)
            {
                if (healthField == null) healthField = AccessTools.Field(area.GetType(), "m_health");
                return (float)healthField.GetValue(area);
            }
            static GameObject tinPrefab;
            static FieldInfo healthField;
        }
        static float tinCarry;

        public override string Name { get { return "Prospector"; } }
        public override string DisplayName { get { return "Prospector"; } }
        public override string Description { get { return "Copper deposits pop whole after a few sections are broken and drop part of their ore as tin"; } }

        protected override void BindOptions()
        {
            PopAfter = Options.Bind(Name, "CopperFullPopAfter", 5,
                "Copper deposits: when this many sections have been broken, the whole remaining deposit breaks at once and drops all its ore (same total as vanilla). 0 = off (vanilla)", true, 0f, 50f);
            TinShare = Options.Bind(Name, "CopperTinShare", 0.4f,
                "Share of the copper ore from copper deposits that drops as Tin Ore instead (0 = all copper, vanilla; 0.4 = 3/5 copper, 2/5 tin). The total ore count is unchanged", true, 0f, 1f);
        }
    }
}
