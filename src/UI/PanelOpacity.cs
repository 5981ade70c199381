using System.Collections.Generic;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.UI
{
    /// <summary>
    /// How solid the panels' backgrounds and frames are: a Master percentage times each panel's
    /// own (PanelOpacityRules.Panels), in the PanelOpacity settings section. A window joins with
    /// Attach; its PanelFade reads Effective. Version moves on every change, saved or live, so
    /// fades and previews know when to repaint.
    /// </summary>
    public static class PanelOpacity
    {
        public static ModOption<int> Master;
        public static readonly Dictionary<string, ModOption<int>> Per = new Dictionary<string, ModOption<int>>();
        public static int Version { get; private set; }

        // Where a slider on the F7 page stands while it is dragged, by panel id (the master under
        // its key). Saving that slider drops its entry.
        private static readonly Dictionary<string, int> live = new Dictionary<string, int>();

        // The decoration sprites that make a panel's surface: window plate, corners, title bar and frames.
        private static readonly HashSet<string> surfaces = new HashSet<string>
        {
            "HF_g3_window", "HF_g3_window_corners", "HF_g3_titlebar", "HF_g3_frame", "HF_g3_header",
            "HF_g_frame", "HF_g2_frame", "HF_g_banner",
        };

        internal static void Bind()
        {
            const string m = PanelOpacityRules.Module;
            Master = Options.Bind(m, PanelOpacityRules.MasterKey, PanelOpacityRules.Default,
                "How solid the background and frame of every Ixrilio panel are, in percent; each panel's own value multiplies this. Text, icons and buttons stay solid",
                false, PanelOpacityRules.Min, PanelOpacityRules.Max);
            Hook(PanelOpacityRules.MasterKey, Master);
            foreach (PanelOpacityRules.Panel p in PanelOpacityRules.Panels)
            {
                ModOption<int> o = Options.Bind(m, p.Id, PanelOpacityRules.Default, p.What, false,
                    PanelOpacityRules.Min, PanelOpacityRules.Max);
                Options.KeyNames[m + "." + p.Id] = p.Title;
                Per[p.Id] = o;
                Hook(p.Id, o);
            }
        }

        private static void Hook(string key, ModOption<int> o)
        {
            o.Changed += _ => { live.Remove(key); Version++; };
            // The sliders move in the rules' 5 % steps and show the result while dragged.
            SliderRow.Style(o, PanelOpacityRules.Step, v => { live[key] = PanelOpacityRules.Snap(v); Version++; });
        }

        /// <summary>Drops every slider's dragged value, back to the saved ones.</summary>
        public static void ClearLive()
        {
            if (live.Count == 0) return;
            live.Clear();
            Version++;
        }

        public static int MasterPct =>
            live.TryGetValue(PanelOpacityRules.MasterKey, out int v) ? v
            : PanelOpacityRules.Snap(Master != null ? Master.Value : PanelOpacityRules.Default);

        /// <summary>A panel's own percentage; an id with no setting stays at 100 and follows Master alone.</summary>
        public static int PanelPct(string id)
        {
            if (id == null) return PanelOpacityRules.Default;
            if (live.TryGetValue(id, out int v)) return v;
            return Per.TryGetValue(id, out ModOption<int> o) ? PanelOpacityRules.Snap(o.Value) : PanelOpacityRules.Default;
        }

        /// <summary>The alpha a panel's surfaces carry: Master times the panel's own.</summary>
        public static float Effective(string id) => PanelOpacityRules.Effective(MasterPct, PanelPct(id));

        /// <summary>Lets go's surfaces follow the panel id's opacity. vanilla: the game's own panel, where
        /// large sliced backgrounds count as surfaces too.</summary>
        public static void Attach(GameObject go, string id, bool vanilla = true)
        {
            if (go == null) return;
            PanelFade f = go.GetComponent<PanelFade>() ?? go.AddComponent<PanelFade>();
            f.Id = id;
            f.Vanilla = vanilla;
            f.Dirty();
        }

        public static bool IsSurfaceSprite(Sprite s) => s != null && (surfaces.Contains(s.name) || s == Theme.Frame);
    }
}
