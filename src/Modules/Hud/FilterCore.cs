using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using BepInEx.Configuration;
using Ixrilio.Core;
using Ixrilio.UI;

namespace Ixrilio.Modules.Hud
{
    /// <summary>
    /// The shared filter gate: keep an entry when no filter is active (all + empty search),
    /// or when it passes the category tab AND the search text (case-insensitive).
    /// </summary>
    public static class FilterCore
    {
        public static bool Active(int cat, string query)
        {
            // Category 0 means all. A search of only whitespace counts as no filter.
            return cat != 0 || !string.IsNullOrWhiteSpace(query);
        }

        public static bool Keep(int cat, string query, int itemCat, string name)
        {
            // A nonzero category must match exactly before the text is checked.
            if (cat != 0 && itemCat != cat) return false;
            string q = (query ?? "").Trim();
            // An empty or null query keeps everything. A null name matches only an empty query.
            return q.Length == 0 || (name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
