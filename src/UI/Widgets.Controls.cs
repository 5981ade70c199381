using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Ixrilio.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

// UI building blocks for the Ixrilio board: rows, buttons, text fields and the toggle switch.
// Styling lives in Theme; behaviour lives in the row/button components.
namespace Ixrilio.UI;
public static class Widgets
{
	static GameObject tooltipPrefab;
	// retried each 2s until the game's prefab exists
	static float nextTooltipSearch;

	// Lock state of a control: sets the Selectable and lets its ButtonFx repaint.
	public static void SetInteractable(Selectable s, bool on)
	{
		if (s == null) return;
		if (s.interactable != on) s.interactable = on;
		var fx = s.GetComponent<ButtonFx>();
		// ButtonFx repaints even when the state did not change, so a caller can force a refresh.
		if (fx != null) fx.RefreshInteractable();
	}

	// ButtonFx-owned captions go through its palette; plain controls only need their TMP label recoloured.
	public static void SetCaptionColor(Selectable s, Color c) { SetCaptionColor(s, c, false); }
	public static void SetCaptionColor(Selectable s, Color c, bool overHover)
	{
		if (s == null) return;
		var fx = s.GetComponent<ButtonFx>();
		if (fx != null) { fx.SetCaption(c, overHover); return; }
		var label = s.GetComponentInChildren<TextMeshProUGUI>();
		if (label != null && label.color != c) label.color = c;
	}

	// A plain Button with a bare Image as targetGraphic, gilded when the game's sprite is available.
	public static Button Button(Transform parent, string text, System.Action onClick, float fontSize = 16f, bool header = false)
	{
		var rt = Theme.Fill("Button", parent);
		bool gilded = Gilded.Button != null;
		var img = Theme.Img(rt, gilded ? Gilded.Button : Theme.Frame,
			gilded ? Color.white : new Color(0.85f, 0.85f, 0.85f), true, true);
		var b = rt.gameObject.AddComponent<UnityEngine.UI.Button>();
		b.targetGraphic = img;
		var cb = b.colors;
		cb.normalColor = gilded ? Color.white : new Color(0.85f, 0.85f, 0.85f);
		cb.highlightedColor = Color.white;
		cb.pressedColor = gilded ? new Color(0.92f, 0.88f, 0.82f) : new Color(1f, 0.9f, 0.6f);
		cb.selectedColor = cb.normalColor;
		cb.disabledColor = new Color(0.45f, 0.45f, 0.45f);
		cb.fadeDuration = 0.08f;
		b.colors = cb;

		var label = Theme.Label(rt, text, fontSize, Theme.Gold, TextAlignmentOptions.Center, header);
		label.characterSpacing = header ? 2f : 0.5f;
		ButtonFx.Attach(b, img, label);
		label.rectTransform.offsetMin = new Vector2(8f, 2f);
		label.rectTransform.offsetMax = new Vector2(-8f, -2f);
		// Shrink-fit to the button (10px floor) keeps long titles readable inside the frame.
		label.enableAutoSizing = true;
		label.fontSizeMax = fontSize;
		// Min keeps the floor from exceeding the max. A size 8 button gets min 8 and max 8, so it
		// never grows.
		label.fontSizeMin = Mathf.Min(fontSize, 10f);

		// Wrapped so a null onClick is allowed and simply does nothing.
		b.onClick.AddListener(() => onClick?.Invoke());
		return b;
	}

	public static OptionRow Row(Transform parent, IOption o, Transform popupLayer, bool showModule)
	{
		var row = Theme.Rect("Row_" + o.Key, parent);
		var le = row.gameObject.AddComponent<LayoutElement>();
		le.preferredHeight = 58f;
		le.minHeight = 58f;
		// Row background: the gilded row frame when available, otherwise the palette's tinted slot.
		var bg = Theme.Img(row, Gilded.Row ?? Theme.Slot, new Color(1, 1, 1, Gilded.Row != null ? 1f : 0.55f), true, true);
		if (Gilded.Row != null) Gilded.Fit(bg, Gilded.Row, 10f);
		// The row's pieces, in this order: headline, description, lock, control.
		var label = Theme.Label(row, (showModule ? Options.Display(o.Module) + " › " : "") + Options.KeyLabel(o), 18f, Theme.Parchment, TextAlignmentOptions.Left);
		label.alignment = TextAlignmentOptions.TopLeft;
		// Only the exact " [server-synced]" suffix is removed, because the badge shows that state.
		// The tooltip below still shows the full description.
		var desc = o.Description.Replace(" [server-synced]", "");
		var desc2 = Theme.Label(row, desc, 13f, Theme.TextDim, TextAlignmentOptions.Left);
		desc2.textWrappingMode = TextWrappingModes.Normal;
		desc2.overflowMode = TextOverflowModes.Overflow;
		desc2.alignment = TextAlignmentOptions.TopLeft;    // TMP's Left alignment is vertically centred
		desc2.raycastTarget = false;                       // so hovering the row shows its tooltip, not an I-beam
		label.raycastTarget = false;
		var foreign = o as ForeignOption;
		// Native options get null when not server-synced. Foreign options get an empty string when
		// neither part applies. Both skip the badge below.
		string badge = foreign == null ? (o.ServerSynced ? (ConfigSync.CanEdit(o) ? "SERVER" : "SERVER · LOCKED") : null)
			: string.Join("  ·  ", new[] {
				foreign.AnySync ? (foreign.CanEdit() ? (foreign.ServerSynced ? "SERVER-SYNCED" : "SERVER-SYNCED · IXRILIO") : "LOCKED · ADMIN ONLY") : null,
				foreign.RestartHint ? "RESTART MAY BE NEEDED" : null }.Where(x => x != null));
		TextMeshProUGUI hint = null; RectTransform lockPill = null;
		if (!string.IsNullOrEmpty(badge))
		{
			// A dark ledger tag anchored top-left; the row's fit decides its final spot.
			lockPill = Theme.Rect("LockPill", row);
			lockPill.anchorMin = lockPill.anchorMax = new Vector2(0, 1);
			lockPill.pivot = new Vector2(0, 1);
			Theme.Img(lockPill, Theme.White, new Color32(19, 17, 14, 240), false, false);
			// Thin red plate edge.
			var plate = lockPill.gameObject.AddComponent<Outline>();
			plate.effectColor = new Color32(209, 66, 51, 255);
			plate.effectDistance = new Vector2(1, -1);
			plate.useGraphicAlpha = false;
			// The pill shows only while the setting is locked for this player.
			var locked = foreign == null ? o.ServerSynced && !ConfigSync.CanEdit(o) : foreign.AnySync && !foreign.CanEdit();
			lockPill.gameObject.SetActive(locked);
			hint = Theme.Label(row, badge, 11f, ConfigSync.CanEdit(o) ? Theme.GoldDim : Theme.Bad, TextAlignmentOptions.TopRight);
			// Red and bold while locked.
			if (locked) { hint.fontStyle = FontStyles.Bold; hint.color = Theme.Bad; }
		}

		var tipPrefab = TooltipPrefab();
		if (tipPrefab != null)
		{
			var tip = row.gameObject.AddComponent<UITooltip>();
			tip.m_tooltipPrefab = tipPrefab;
			tip.m_topic = Options.KeyLabel(o);
			tip.m_text = o.Description + $"\nDefault: {o.DefaultBoxed}"
				+ (foreign != null ? "\n" + foreign.Mod.Name + " › " + foreign.Section
					+ (foreign.RestartHint ? "\nThe mod may need a restart (or relog) to apply this." : "")
					+ (foreign.ServerSynced ? "\nServer-synced by the mod itself: on a server only the host or an admin can change it."
					: foreign.AnySync ? "\nThe mod doesn't sync this server setting itself; Ixrilio sends the server's value to players (Server › SyncOtherMods). Your own value comes back when you leave." : "") : "");
		}

		// Pick the control by option type
		bool textFlex = false;
		OptionRow r;
		float wantW;
		// Order matters: an IChoices option with at least one choice gets a dropdown even when its
		// type is KeyCode, an enum or a ranged number. Null or empty Choices fall through to the
		// type checks below.
		if (o.Type == typeof(bool)) { r = row.gameObject.AddComponent<ToggleRow>(); wantW = 80f; }
		else if (o.Type == typeof(KeyboardShortcut)) { r = row.gameObject.AddComponent<ShortcutRow>(); wantW = 230f; }
		else if (o.Type == typeof(Color)) { r = row.gameObject.AddComponent<ColorRow>(); wantW = 200f; }
		else if (o is IChoices ch && ch.Choices?.Length > 0) { r = row.gameObject.AddComponent<DropdownRow>(); wantW = 230f; }
		else if (o.Type == typeof(KeyCode)) { r = row.gameObject.AddComponent<KeybindRow>(); wantW = 180f; }
		else if (o.Type.IsEnum) { r = row.gameObject.AddComponent<DropdownRow>(); wantW = 230f; }
		else if ((o.Type == typeof(float) || o.Type == typeof(int)) && o.HasRange)
		{ r = row.gameObject.AddComponent<SliderRow>(); wantW = 320f + SliderRow.LeadOf(o); }
		else { r = row.gameObject.AddComponent<TextRow>(); wantW = 0f; textFlex = true; }                       // anything else: free-text field

		// Right column
		var ctl = Theme.Rect("Control", row);
		// RowFit gets the pill and controls before Build fills the control column. The hint may be
		// null when there is no badge.
		var fit = row.gameObject.AddComponent<RowFit>();
		fit.Pill = lockPill;
		fit.Init(row, le, label, desc2, hint, ctl, wantW, textFlex);
		// Option and CtlGroup must be set before Build. Refresh and RefreshLock run after it
		// because they touch the controls Build creates.
		r.Option = o;
		r.Tag = hint;
		r.CtlGroup = ctl.gameObject.AddComponent<CanvasGroup>();
		(r as IBuildable).Build(ctl, popupLayer);
		r.Refresh();
		r.RefreshLock();
		return r;
	}

	public static GameObject TooltipPrefab()
	{
		// Unity's object truth test also treats a destroyed prefab as missing, which triggers a
		// fresh search.
		if (tooltipPrefab) return tooltipPrefab;
		// Never cache null, and don't search every frame: the game's prefab may not exist yet.
		if (Time.unscaledTime < nextTooltipSearch) return null;
		// The next search time is set before scanning, so a failed scan also waits 2 s.
		nextTooltipSearch = Time.unscaledTime + 2f;
		foreach (var t in Resources.FindObjectsOfTypeAll<UITooltip>())
			if (t.m_tooltipPrefab != null) return tooltipPrefab = t.m_tooltipPrefab;
		return null;
	}

	public static string Nice(string key)
	{
		var sb = new System.Text.StringBuilder();
		for (int i = 0; i < key.Length; i++)
		{
			// A space goes only before a capital that follows a non-capital. "MaxStackSize"
			// becomes "Max Stack Size", while a run of capitals stays joined: "playerHP" becomes
			// "player HP".
			if (i > 0 && char.IsUpper(key[i]) && !char.IsUpper(key[i - 1])) sb.Append(' ');
			sb.Append(key[i]);
		}
		return sb.ToString();
	}

	// Valheim input. ZInput can throw for an unsupported key; a key that ever throws is remembered and treated
	// as unbound from then on, so poll loops don't throw every frame.
	static readonly HashSet<KeyCode> unsupported = new HashSet<KeyCode>();
	public static bool KeyDown(KeyCode k) => Poll(k, true);
	public static bool KeyHeld(KeyCode k) => Poll(k, false);
	static bool Poll(KeyCode k, bool down)
	{
		// Known-bad keys are skipped before touching ZInput, so they cost no exception after the
		// first.
		if (unsupported.Contains(k)) return false;
		try { return down ? ZInput.GetKeyDown(k, false) : ZInput.GetKey(k, false); }
		catch (System.Exception ex) { Diag.Quiet("Widgets:368", ex); unsupported.Add(k); return false; }
	}

	// Single-line text field with the game's look, which TMP_InputField wants piecewise: the Gilded.Input panel frame
	// under a rect-masked viewport, with one TMP for typed text and one for the placeholder, both parented to the viewport.
	public static TMP_InputField Input(Transform parent, string placeholder)
	{
		var rt = Theme.Fill("Input", parent);
		var img = Theme.Img(rt, Gilded.Input ?? Theme.Slot, Color.white, true, true);
		if (Gilded.Input != null) Gilded.Fit(img, Gilded.Input, 6f);
		var vp = Theme.Fill("Viewport", rt);
		vp.offsetMin = new Vector2(8f, 2f);
		vp.offsetMax = new Vector2(-8f, -2f);
		vp.gameObject.AddComponent<RectMask2D>();
		var content = Theme.Label(vp, "", 16f, Theme.Text, TextAlignmentOptions.Left);
		content.overflowMode = TextOverflowModes.Overflow;
		content.textWrappingMode = TextWrappingModes.NoWrap;
		// Text and placeholder share baseline alignment so the typed text lands where the
		// placeholder was.
		content.alignment = TextAlignmentOptions.BaselineLeft;
		var ph = Theme.Label(vp, placeholder, 16f, Theme.TextDim, TextAlignmentOptions.Left);
		ph.fontStyle = FontStyles.Italic;
		ph.overflowMode = TextOverflowModes.Overflow;
		ph.textWrappingMode = TextWrappingModes.NoWrap;
		ph.alignment = TextAlignmentOptions.BaselineLeft;
		var f = rt.gameObject.AddComponent<TMP_InputField>();
		f.targetGraphic = img;
		f.textViewport = vp;
		f.textComponent = content;
		f.placeholder = ph;
		f.fontAsset = Theme.Body;
		f.pointSize = 16f;
		f.customCaretColor = true;
		f.caretColor = Theme.Gold;
		f.caretWidth = 2;
		f.caretBlinkRate = 0.85f;
		f.selectionColor = new Color(0.9f, 0.7f, 0.3f, 0.35f);
		rt.gameObject.AddComponent<ClickActivate>().Field = f;   // click activates the field
		return f;
	}
}

public class ToggleRow : OptionRow, IBuildable, ITween
{
	UnityEngine.UI.Image track;
	RectTransform knob;
	float t = -1f, pos = -1f, from, goal;   // slide progress; pos<0 means nothing applied yet
	bool on, g3, down;                      // g3 = gilded switch metrics instead of the rounded ones

	/// <summary>
	/// Alphas 140 and 217 out of 255 let the gilded glow fill show through partly.
	/// </summary>
	static readonly Color Off = new Color32(209, 66, 51, 140), On = new Color32(92, 204, 87, 217);

	public void Build(RectTransform ctl, Transform _)
	{
		var sw = Theme.Rect("Switch", ctl);
		Theme.Place(sw, new Vector2(1, .5f), new Vector2(1, .5f), Vector2.zero, new Vector2(64f, 28f));
		g3 = Gilded.Toggle != null;
		if (g3)
		{
			// Gilded frame with a glow fill track and a knob sprite.
			Gilded.Fit(Theme.Img(sw, Gilded.Toggle, Color.white, true, true), Gilded.Toggle, 14f);
			var fill = Theme.Fill("Glow", sw);
			track = Theme.Img(fill, Gilded.ToggleFill, Off, true, false);
			Gilded.Fit(track, Gilded.ToggleFill, 14f);
			knob = Theme.Rect("Knob", sw);
			Theme.Place(knob, new Vector2(0, .5f), new Vector2(.5f, .5f), new Vector2(14f, 0), new Vector2(30f, 30f));
			Theme.Img(knob, Gilded.Knob, Color.white, false, false).preserveAspect = true;
		}
		else
		{
			track = Theme.Img(sw, Theme.Slot, Theme.Bad, true, true);
			knob = Theme.Rect("Knob", sw);
			Theme.Place(knob, new Vector2(0, .5f), new Vector2(.5f, .5f), new Vector2(15f, 0), new Vector2(24f, 24f));
			Theme.Img(knob, Theme.Circle, Theme.Parchment, false, false);
		}
		var b = sw.gameObject.AddComponent<Button>();
		// The gilded variant highlights its frame image. The rounded one uses the track, since it
		// has no frame.
		b.targetGraphic = g3 ? sw.GetComponent<Image>() : track;
		b.transition = Selectable.Transition.None;   // the track colour is driven by Apply
		b.onClick.AddListener(() => { if (Editable) Option.Boxed = !(bool)Option.Boxed; });   // ignore clicks while locked
		HoverGlow.Add(sw, 0.55f);
		sw.gameObject.AddComponent<Press>().Row = this;
	}

	public override void Refresh()
	{
		on = (bool)Option.Boxed;
		Widgets.SetInteractable(GetComponentInChildren<Button>(), Editable);
		float goalPos = on ? 1f : 0f;
		if (t < 0f)
		{
			t = goal = from = goalPos;   // first build: no slide, snap to the value
			Apply(goalPos);
			return;
		}
		// A slide restarts only when the target flips, so repeated Refresh calls with the same
		// value leave a running slide alone. A flip mid-slide starts from the knob's current spot
		// rather than the far end.
		if (goalPos != goal)
		{
			from = Pos();
			goal = goalPos;
			t = 0f;
			UiTween.Run(this);
		}
	}

	/// <summary>
	/// Before any Apply has run, the current position is taken to be the goal.
	/// </summary>
	float Pos() => pos < 0 ? goal : pos;

	void Apply(float e)
	{
		pos = e;
		if (knob == null) return;
		if (g3)
		{
			// Knob x runs from 14 to 50 across the 64-wide switch. At e = 0.5 it sits at 32, the
			// centre. The rounded variant below uses 15 to 49, with the same midpoint.
			knob.anchoredPosition = new Vector2(Mathf.Lerp(14f, 50f, e), 0f);
			track.color = Color.Lerp(Off, On, e);
			return;
		}
		knob.anchoredPosition = new Vector2(Mathf.Lerp(15f, 49f, e), 0f);
		track.color = Color.Lerp(Theme.Bad, Theme.Good, e);
	}

	public bool Step(float dt)
	{
		// The full slide takes 0.16 s. At dt 0.016, t advances 0.1 per call, so it ends after
		// about 10 frames. Returns false once t reaches 1.
		t = Mathf.Min(1f, t + dt / .16f);
		Apply(Mathf.Lerp(from, goal, Ease.InOutCubic(t)));
		return t < 1f;
	}

	// held-down squash of the knob while pressed
	void Down(bool d) { if (knob == null || (d && !Editable) || d == down) return; down = d; knob.localScale = d ? new Vector3(1.06f, 1.06f, 1f) : Vector3.one; }
	void OnDisable()
	{
		UiTween.Stop(this);
		if (t >= 0f) { t = 1f; Apply(goal); }   // finish a mid-slide so reopening doesn't resume from a stale pos
		if (knob != null) knob.localScale = Vector3.one;                                      // and drop a pending press squash
		down = false;
	}

	sealed class Press : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
	{
		public ToggleRow Row;
		public void OnPointerDown(PointerEventData e) => Row?.Down(true);
		public void OnPointerUp(PointerEventData e) => Row?.Down(false);
	}
}
