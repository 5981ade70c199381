using System.Collections.Generic;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules.Hud;

/// <summary>
/// Takes the place of vanilla's status effect list: buffs and debuffs in two
/// rows of their own, with a framed icon, a timer bar under each and a glow
/// when an effect flashes or is about to run out.
/// </summary>
public class BuffFrame : HudElement
{
  public override string Id => "BuffFrame";
  public override string OpacityPanel => "Buffs";
  public override string Title => "Buffs";
  public override Vector2 Anchor => new(1f, 1f);
  public override Vector2 DefaultPos => new(-300f, -24f); // clear of minimap

  private ModOption<int> IconSize;
  private RectTransform buffRow, debuffRow;
  private readonly List<HudSlot> buffs = new(), debuffs = new();
  private readonly List<StatusEffect> effects = new();
  private readonly Dictionary<HudSlot, Image> rims = new(), plates = new();

  protected override void BindExtra()
  {
    IconSize = Options.Bind(Mod, "IconSize", 40, "Buff icon size", false, 24f, 72f);
  }

  public override IEnumerable<Transform> Replaces(global::Hud h)
  {
    yield return h.m_statusEffectListRoot;
  }

  protected override void Build()
  {
    // The pools, rims and plates belong to rows made by an earlier build, so they are emptied here
    // and Tick makes fresh slots under the new rows.
    buffs.Clear();
    debuffs.Clear();
    effects.Clear();
    rims.Clear();
    plates.Clear();

    Root.sizeDelta = new Vector2(420, 130);
    buffRow = Row("Buffs", 0);
    // 60 high rows with a 6 px gap: the debuff row starts 66 below the buff row.
    debuffRow = Row("Debuffs", -66);
  }

  private RectTransform Row(string n, float y)
  {
    var r = Theme.Rect(n, Root);
    Theme.Place(r, new Vector2(1, 1), new Vector2(1, 1), new Vector2(0, y), new Vector2(420, 60));
    var g = r.gameObject.AddComponent<HorizontalLayoutGroup>();
    g.spacing = 6;
    g.childAlignment = TextAnchor.UpperRight;
    g.childControlWidth = g.childControlHeight = false;
    g.childForceExpandWidth = false;
    // Combined with right alignment, the first slot sits at the right edge and later ones are
    // added to its left.
    g.reverseArrangement = true;
    return r;
  }

  // Gilded chrome: the empty socket as the slot, a ring around the art and
  // a plate under the timer.
  private Image Rim(HudSlot s) { return rims.TryGetValue(s, out var m) && m != null ? m : null; }
  private Image Plate(HudSlot s) { return plates.TryGetValue(s, out var m) && m != null ? m : null; }

  private HudSlot Gild(HudSlot s)
  {
    if (Gilded.Slot3 != null)
    {
      s.Border.sprite = Gilded.Slot3;
      Gilded.Fit(s.Border, Gilded.Slot3, 8);
    }
    if (Gilded.BuffRim3 != null)
    {
      var ring = Theme.Img(Theme.Fill("Rim", s.Root), Gilded.BuffRim3, Color.white, true, false);
      ring.transform.SetSiblingIndex(s.Icon.transform.GetSiblingIndex() + 1); // over the art
      rims[s] = ring;
      // The art is inset 3 px on each side so the ring covers its edge.
      s.Icon.rectTransform.offsetMin = new Vector2(3, 3);
      s.Icon.rectTransform.offsetMax = new Vector2(-3, -3);
    }
    // The timer sits as a small bar off the button's bottom edge, out of
    // the icon's way.
    if (s.Timer != null)
    {
      var host = s.Timer.rectTransform.parent as RectTransform;
      if (host != null)
      {
        host.offsetMin = new Vector2(-6, -21);
        host.offsetMax = new Vector2(6, -2);
        if (Gilded.TimerPlate3 != null)
        {
          // A plate 42 px wide, centred on the timer's host and as tall as it.
          var pl = Theme.Img(Theme.Rect("Plate", host, new Vector2(0.5f, 0), new Vector2(0.5f, 1), new Vector2(-21, 0), new Vector2(21, 0)),
              Gilded.TimerPlate3, Color.white, true, false);
          Gilded.Fit(pl, Gilded.TimerPlate3, 5);
          // First sibling, so it is drawn behind the timer text.
          pl.transform.SetAsFirstSibling();
          pl.enabled = false; // a plate with nothing on it is not drawn
          plates[s] = pl;
        }
      }
      s.Timer.fontSize = 14;
      s.Timer.fontStyle = TMPro.FontStyles.Bold;
      s.Timer.color = new Color(1f, 0.94f, 0.78f);
      Theme.Outline(s.Timer, 0.3f, new Color32(10, 6, 2, 255));
      s.Timer.fontSharedMaterial = Theme.UnderlayPreset(s.Timer.fontSharedMaterial,
          new Color(0, 0, 0, 0.85f), 0.6f, -0.6f, 0.35f, 0.15f);
    }
    return s;
  }

  private void FitRim(HudSlot s, float size)
  {
    var r = Rim(s);
    // The trim scales with the icon. At size 40 the rim gets 11.2 and the socket 7.2.
    if (r != null) Gilded.Fit(r, Gilded.BuffRim3, size * 0.28f); // ring sits at the button edge
    // Only a border that Gild gave the socket sprite is refitted.
    if (Gilded.Slot3 != null && s.Border.sprite == Gilded.Slot3)
        Gilded.Fit(s.Border, Gilded.Slot3, size * 0.18f);
  }

  private static readonly HashSet<string> debuffNames = new()
  {
    "$se_wet_name","$se_cold_name","$se_freezing_name","$se_smoked_name",
    "$se_encumbered_name","$se_poison_name","$se_burning_name","$se_frost_name",
    "$se_tared_name","$se_harpooned_name","$se_puke_name",
  };
  /// <summary>
  /// The type checks catch the effect classes; the name list catches debuffs with no class of their
  /// own, such as cold or encumbered.
  /// </summary>
  private static bool IsDebuff(StatusEffect se) =>
      se is SE_Poison || se is SE_Burning || se is SE_Frost || se is SE_Wet || se is SE_Smoke
      || se is SE_Harpooned || se is SE_Puke || debuffNames.Contains(se.m_name);

  public override void Tick(Player p)
  {
    effects.Clear();
    p.GetSEMan().GetHUDStatusEffects(effects);

    int b = 0, d = 0;
    float size = IconSize.Value;
    foreach (var se in effects)
    {
      bool bad = IsDebuff(se);
      var pool = bad ? debuffs : buffs;
      var row = bad ? debuffRow : buffRow;
      // Each row counts its own slots, so buffs and debuffs both start at index 0.
      int i = bad ? d++ : b++;
      while (pool.Count <= i) pool.Add(Gild(new HudSlot(row, size, false, true)));
      var s = pool[i];
      s.Root.gameObject.SetActive(true);

      if (s.LastSize != size)
      {
        s.LastSize = size;
        s.Root.sizeDelta = new Vector2(size, size);
        var le = s.Root.GetComponent<LayoutElement>();
        le.preferredWidth = le.preferredHeight = size;
        FitRim(s, size);
      }

      // Only re-set what changed.
      bool dirty = s.LastSe != se;
      if (dirty)
      {
        s.LastSe = se;
        s.Icon.sprite = se.m_icon;
        s.Border.color = Color.white;
        var rim = Rim(s);
        // Debuffs get a red rim, not a red square behind the art.
        if (rim != null) rim.color = bad ? new Color(1f, 0.55f, 0.48f) : Color.white;
        else s.Border.color = bad ? Theme.Bad : Color.white;
        s.Durability.gameObject.SetActive(false);
        s.Count.text = "";
        s.SetTooltip(se.m_name, se.GetTooltipString());
      }

      // An effect with no duration (m_ttl of 0 or less) gets -1. It shows its icon text instead of
      // a countdown.
      float ttl = se.m_ttl > 0f ? se.GetRemaningTime() : -1f;
      if (ttl >= 0f) HudSlot.Put(s.Timer, HudSlot.Time(ttl));
      else if (dirty || (Time.frameCount & 15) == (i & 15)) // HUD text only moves when it changes
        s.Timer.text = se.GetIconText();

      // The plate only shows when there is text on it.
      var pl = Plate(s);
      if (pl != null)
      {
        bool on = !string.IsNullOrEmpty(s.Timer.text);
        if (pl.enabled != on) pl.enabled = on;
      }

      // Flashing or about to expire.
      s.SetGlow(new Color(1f, 0.8f, 0.3f, se.m_flashIcon || (ttl >= 0f && ttl < 10f) ? HudSlot.Flash() : 0f));
    }

    // LastSe is cleared so a hidden slot applies everything again when it is reused, even for the
    // same effect.
    for (int i = b; i < buffs.Count; i++) { buffs[i].Root.gameObject.SetActive(false); buffs[i].LastSe = null; }
    for (int i = d; i < debuffs.Count; i++) { debuffs[i].Root.gameObject.SetActive(false); debuffs[i].LastSe = null; }
  }
}
