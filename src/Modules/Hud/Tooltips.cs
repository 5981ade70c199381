using System;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using UnityEngine;

namespace Ixrilio.Modules.Hud;

// Skins the item tooltip — the gilded rectangle and gilded title — and 'compare on hover':
// appends the item equipped in the same slot. Weapons compare against the equipped weapon
// when no item of the same type is equipped.
public class TooltipStyle : HudElement
{
    // Compare-on-hover appends the equipped item's tooltip too. On by default.
    private static ModOption<bool> Compare;
    private static TooltipStyle instance;

    public override string Id => "Tooltips";
    public override string Title => "Tooltips";
    // The GameObject has no extent of its own, so the editor must not grab it.
    public override bool Movable => false;
    protected override void BindExtra()
    {
        instance = this;
        Compare = Options.Bind(Mod, "CompareEquipped", true,
            "Append the currently equipped item to item tooltips");
    }
    protected override void Build() => Root.sizeDelta = Vector2.zero;
    /// <summary>
    /// Static entry points can fire before BindExtra() runs; until then everything is left to the
    /// game.
    /// </summary>
    private static bool On => instance != null && instance.Enabled.Value;

    // The panel child Skin() retinted. Read-only.
    internal static UnityEngine.UI.Image OwnedPanel(GameObject tip) =>
        On && tip != null && tip.transform.childCount > 0
            ? tip.transform.GetChild(0).GetComponent<UnityEngine.UI.Image>() : null;

    // Restyles the pooled tooltip box. Idempotent.
    internal static void Skin()
    {
        if (!On) return;
        var go = tooltipObj();
        // A tooltip without a child panel has nothing to restyle.
        if (go == null || go.transform.childCount == 0) return;
        var panel = go.transform.GetChild(0);
        // The gilded rectangle as the box's backdrop.
        var img = panel.GetComponent<UnityEngine.UI.Image>();
        var sp = Gilded.Pref && Gilded.Frame3 != null ? Gilded.Frame3 : Theme.Frame;
        // Comparing sprites makes repeat calls cheap and keeps Skin() idempotent.
        if (img != null && img.sprite != sp)
        {
            img.sprite = sp; img.type = Gilded.SliceType(sp);
            img.color = Color.white;
            // Fit is applied only to the gilded sprite, not to the Theme.Frame fallback.
            if (sp == Gilded.Frame3) Gilded.Fit(img, sp, 14f);
        }
        var topic = Utils.FindChild(go.transform, "Topic", Utils.IterativeSearchType.DepthFirst);
        if (topic != null)
        {
            var tmp = topic.GetComponent<TMPro.TMP_Text>();
            if (tmp)
            {
                // Title in the mod font when it is usable.
                if (Theme.Usable(Theme.Norse)) { tmp.font = Theme.Norse; tmp.fontSharedMaterial = Theme.Norse.material; }
                // White vertex tint under a gilded vertical gradient — light gold at the top to a
                // deeper gold at the baseline.
                ((UnityEngine.UI.Graphic)tmp).color = Color.white;
                tmp.enableVertexGradient = true;
                tmp.colorGradient = new TMPro.VertexGradient(
                    new Color(1f, .93f, .68f), new Color(1f, .93f, .68f),
                    new Color(.86f, .60f, .24f), new Color(.86f, .60f, .24f));
                tmp.characterSpacing = 1.5f;
            }
        }
        var text = Utils.FindChild(go.transform, "Text", Utils.IterativeSearchType.DepthFirst);
        if (text != null)
        {
            var tmp = text.GetComponent<TMPro.TMP_Text>();
            if (tmp) { ((UnityEngine.UI.Graphic)tmp).color = Gilded.Pref ? Gilded.Text : Theme.Text; tmp.lineSpacing = 6f; }
        }
        // Fade the tooltip box in when it is shown. Attached once per pooled GameObject.
        if (!go.GetComponent<TooltipFadeOnEnable>()) go.AddComponent<TooltipFadeOnEnable>();
        // 'Tooltips' opacity slider: the pooled box is one GameObject, so one attach covers every
        // later hover.
        if (!go.GetComponent<PanelFade>())
            PanelOpacity.Attach(go, "Tooltips");
    }

    /// <summary>
    /// Bound once through reflection; the private field names must exist on the game types.
    /// </summary>
    private static readonly AccessTools.FieldRef<GameObject> tooltipObj =
        AccessTools.StaticFieldRefAccess<GameObject>(AccessTools.Field(typeof(UITooltip), "m_tooltip"));
    private static readonly AccessTools.FieldRef<InventoryGrid, RectTransform> anchorRef =
        AccessTools.FieldRefAccess<InventoryGrid, RectTransform>("m_tooltipAnchor");

    // The last item's tooltip text with its compare suffix, recomputed at most every 0.25 s.
    private static ItemDrop.ItemData cItem, cEq;
    private static float cUntil;
    private static string cText, cTopic;

    // Sets the tooltip text for an inventory item; false = handled, true = let the game do it.
    internal static bool CreateTooltip(InventoryGrid grid, ItemDrop.ItemData item, UITooltip tooltip)
    {
        // Any missing input falls through to the game's own tooltip.
        if (!On || item == null || tooltip == null || grid == null) return true;
        try
        {
            // One malformed item must not break tooltips for the whole session.
            float now = Time.unscaledTime;
            // Cache keyed on the item reference: a change of equipped gear can show for up to 0.25
            // s before the suffix catches up.
            if (item != cItem || now >= cUntil || cText == null)
            {
                var eq = Compare.Value ? EquippedFor(item) : null;
                cItem = item; cEq = eq; cUntil = now + .25f;
                cTopic = item.m_shared.m_name;
                cText = item.GetTooltip();
                if (eq != null)
                    cText += "\n\n<color=#947338><smallcaps>Equipped · " + eq.m_shared.m_name + "</smallcaps></color>\n" + eq.GetTooltip();
            }
            // Topic and text come from the cache, so repeat hovers rebuild no strings.
            tooltip.Set(cTopic, cText, anchorRef(grid));
            return false;
        }
        catch (Exception e) { Diag.Quiet("TooltipStyle:78", e); cText = null; return true; }
    }

    // Your equipped item of the same type, or null. A weapon falls back to any equipped weapon.
    private static ItemDrop.ItemData EquippedFor(ItemDrop.ItemData item)
    {
        // No compare for an item already worn or one that cannot be equipped.
        if (item.m_equipped || !item.IsEquipable()) return null;
        var p = Player.m_localPlayer;
        if (p == null) return null;
        ItemDrop.ItemData best = null;
        foreach (var e in p.GetInventory().GetEquippedItems())
        {
            // Skips the hovered item in case it appears among the equipped ones.
            if (e == item) continue;
            // A same-type match wins at once over any weapon fallback.
            if (e.m_shared.m_itemType == item.m_shared.m_itemType) return e; // same slot
            // Among several equipped weapons, the last one listed is kept.
            if (item.IsWeapon() && e.IsWeapon()) best = e;                   // weapon vs weapon
        }
        return best;
    }
}

// Fades the stock hover tooltip box in each time it is enabled.
internal sealed class TooltipFadeOnEnable : MonoBehaviour
{
    /// <summary>
    /// A 0.1 s fade, replayed on every show because the box is pooled and re-enabled.
    /// </summary>
    private void OnEnable() => Ixrilio.UI.FadeIn.Play(gameObject, 0.1f, true);
}
