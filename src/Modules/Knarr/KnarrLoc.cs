/*
 * Holds the Knarr's English strings and adds them to a Localization instance. It writes straight
 * into the private translation dictionary, or calls AddWord when that field cannot be read. L
 * looks a key up by adding the "$" prefix and passing it to Core.Util.Loc.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Ixrilio.Modules.Knarr
{
    // The Knarr's own words, added to the game's translation table.
    internal static class KnarrLoc
    {
        /// <summary>
        /// Not incremented when loc is null, because Register returns early.
        /// </summary>
        internal static int Version; // bumped on every register

        private static KeyValuePair<string, string> P(string k, string v)
        {
            return new KeyValuePair<string, string>(k, v);
        }

        /// <summary>
        /// Keys are stored without the "$" prefix, which L adds at lookup.
        /// </summary>
        internal static readonly KeyValuePair<string, string>[] Words = new[]
        {
            P("hf_knarr", "Hearth-Knarr"),
            P("hf_knarr_helm", "Helm"),
            P("hf_knarr_anchor_drop", "Drop anchor"),
            P("hf_knarr_anchor_raise", "Raise anchor"),
            P("hf_knarr_anchored", "Anchored"),
            P("hf_knarr_underway", "Under way"),
            P("hf_knarr_anchor_dropping", "Dropping anchor"),
            P("hf_knarr_anchor_weighing", "Weighing anchor"),
            P("hf_knarr_anchor_hint_drop", "{0} · drop"),
            P("hf_knarr_anchor_hint_raise", "{0} · raise"),
            P("hf_knarr_hint_holding", "holding…"),
            P("hf_knarr_hint_sailsfree", "sails free"),
            P("hf_knarr_sleep_ok", "safe to sleep aboard"),
            P("hf_knarr_msg_dropped", "Anchor dropped"),
            P("hf_knarr_msg_raised", "Anchor raised"),
            P("hf_knarr_sleep_needs_anchor", "Drop the anchor to sleep"),
            P("hf_knarr_hold_chest", "Great Hold Chest"),
            P("hf_knarr_hearth", "Knarr Hearth"),
            P("hf_knarr_ladder_board", "Boarding Ladder"),
            P("hf_knarr_ladder_up", "Climb up"),
            P("hf_knarr_ladder_down", "Climb down"),
            P("hf_knarr_slots", "{0} / {1}"),
            P("hf_knarr_ashup", "Ashlands hull upgrade"),
            P("hf_knarr_crouch", "Crouch"),
            P("hf_knarr_ashup_done", "Ashlands hull built: this Knarr can sail the boiling sea"),
            P("hf_knarr_desc", "A tall Ashwood knarr with an enclosed hold below deck: an always-lit hearth at the stern, a great chest at the bow and open floor between."),
        };

        /// <summary>
        /// AccessTools returns null for a member it cannot find; a null field selects the AddWord
        /// path.
        /// </summary>
        private static readonly FieldInfo translations =
            AccessTools.Field(typeof(Localization), "m_translations");
        private static readonly MethodInfo addWord =
            AccessTools.Method(typeof(Localization), "AddWord");

        internal static void Register(Localization loc)
        {
            if (loc == null) return;
            var dict = translations != null ? translations.GetValue(loc) as Dictionary<string, string> : null;
            foreach (var kv in Words)
            {
                if (dict != null)
                {
                    // Existing keys are never overwritten, so translations already loaded win and
                    // repeated Register calls change nothing.
                    if (!dict.ContainsKey(kv.Key)) dict[kv.Key] = kv.Value;
                }
                else addWord?.Invoke(loc, new object[] { kv.Key, kv.Value });
            }
            Version++;
        }

        internal static string L(string key)
        {
            return Core.Util.Loc("$" + key);
        }
    }
}
