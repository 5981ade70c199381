using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Ixrilio.Core;
using Ixrilio.UI;

namespace Ixrilio.UI
{
    /// Surface opacity. Every owned surface follows PanelOpacity - Master x
    /// (the panel's own %) - by driving CanvasRenderer alpha.
    ///
    /// Only a plain Image counts that is not a Mask or a Selectable, and that
    /// sits neither under a Selectable, a PanelKeep nor another PanelFade. Of
    /// those, an Image marked PanelSurface, the root itself or one carrying a
    /// recognised surface sprite is owned; on a vanilla panel also a sliced or
    /// tiled Image at least 120 units square, or one of that size named as a
    /// background, border or frame.
    public sealed class PanelFade : MonoBehaviour
    {
        public string Id = "OtherWindows";
        public bool Vanilla;
        /// Live id for a surface whose opacity follows something other than
        /// Id. Read each frame so a change is followed immediately.
        public System.Func<string> Resolve;
        private readonly List<Graphic> surf = new List<Graphic>();
        private static readonly List<Graphic> scratch = new List<Graphic>();
        private bool dirty = true;   // first frame always scans
        private int seen = -1;       // PanelOpacity.Version already applied
        private int sig;
        private float nextScan;
        /// <summary>
        /// Starting at 1 matches untouched renderers, so a panel that stays at 100 % is never
        /// crawled.
        /// </summary>
        private float applied = 1f;  // alpha the surfaces currently carry
        private string lastId;

        /// <summary>Full re-crawls this run. Diagnostic only.</summary>
        public static int FullScans { get; private set; }

        /// <summary>Cheap signature probes this run. Diagnostic only.</summary>
        public static int SigChecks { get; private set; }

        /// <summary>Surfaces being driven right now. Diagnostic only.</summary>
        public int SurfaceCount { get { return surf.Count; } }

        /// <summary>Alpha most recently applied. Diagnostic only.</summary>
        public float Applied { get { return applied; } }

        /// <summary>
        /// Full crawl on the next frame. Call when a surface is swapped in or
        /// out from outside this component.
        /// </summary>
        public void Dirty() { dirty = true; seen = -1; }

        private void OnEnable()
        {
            // Rescan this one and the nearest PanelFade above it.
            Dirty();
            // Enabling a PanelFade changes what the one above it may own, because IsSurface drops
            // anything under a second PanelFade.
            DirtyAbove(transform);
        }

        /// <summary>
        /// Dirties the PanelFade nearest above the parent of t, if any.
        /// </summary>
        public static void DirtyAbove(Transform t)
        {
            try
            {
                Transform p = t != null ? t.parent : null;
                PanelFade d = p != null ? p.GetComponentInParent<PanelFade>(true) : null;
                if (d != null) d.Dirty();
            }
            catch (Exception e) { Diag.Quiet("PanelFade.DirtyAbove", e); }
        }

        private static readonly List<Image> sigScratch = new List<Image>();

        /// <summary>
        /// Hash of everything that decides which surfaces we own: each
        /// Image's identity, sprite, type and whether it is under 120 units.
        /// A rebound sprite or type changes it without any structural event.
        /// </summary>
        private int Signature()
        {
            int h = unchecked((int)2166136261);
            sigScratch.Clear();
            // Active AND inactive, so a hidden panel is covered too.
            GetComponentsInChildren(true, sigScratch);
            for (int i = 0; i < sigScratch.Count; i++)
            {
                Image im = sigScratch[i];
                if (im == null) continue;
                // The under-120 flag mirrors the size test in IsSurface, so a resize across that
                // edge forces a rescan.
                Rect r = ((RectTransform)im.transform).rect;
                h = PanelOpacityRules.SigStep(h, im.GetInstanceID(),
                    im.sprite != null ? im.sprite.GetInstanceID() : 0,
                    (int)im.type, Mathf.Min(r.width, r.height) < 120f);
            }
            sigScratch.Clear();
            SigChecks++;
            return h;
        }

        private void OnTransformChildrenChanged() { Dirty(); }

        /// <summary>Id to apply right now: Resolve's answer if it names one.</summary>
        public string CurrentId
        {
            get
            {
                if (Resolve != null)
                {
                    try
                    {
                        string r = Resolve();
                        if (!string.IsNullOrEmpty(r)) return r;
                    }
                    catch (Exception e) { Diag.Quiet("PanelFade.Resolve", e); }
                }
                return Id;
            }
        }

        private void LateUpdate()
        {
            string liveId = CurrentId;
            // Effective differs per id, so a changed id must reapply even though Version has not
            // moved.
            if (liveId != lastId) { lastId = liveId; seen = -1; }
            float want = PanelOpacity.Effective(liveId);
            // Fast path: fully opaque and the surfaces already carry alpha 1,
            // so there is nothing to drive.
            if (want >= 0.999f && applied >= 0.999f) { seen = PanelOpacity.Version; return; }
            // While everything stays fully opaque no scan runs at all, so a pending dirty flag is
            // paid off on the first frame below 1.
            bool scan = dirty;
            if (!scan && Time.unscaledTime >= nextScan)
            {
                // One cheap signature pass every 1.5 s catches rebinds that
                // fire no structural event.
                nextScan = Time.unscaledTime + 1.5f;
                scan = Signature() != sig;
            }
            // The signature is taken after the crawl so the next probe compares against what was
            // just scanned, and the probe timer restarts rather than probing again right away.
            if (scan) { Scan(); sig = Signature(); dirty = false; nextScan = Time.unscaledTime + 1.5f; }
            // Nothing changed since the last apply.
            if (!scan && seen == PanelOpacity.Version && Mathf.Abs(want - applied) < 0.0005f) return;
            // Apply also runs after every scan with an unchanged value, so newly owned surfaces
            // pick up the current alpha.
            Apply(want);
            seen = PanelOpacity.Version;
        }

        private void Apply(float a)
        {
            // Runs backwards so RemoveAt on a destroyed entry does not skip the next one.
            for (int i = surf.Count - 1; i >= 0; i--)
            {
                Graphic g = surf[i];
                if (g == null) { surf.RemoveAt(i); continue; }
                CanvasRenderer cr = g.canvasRenderer;
                if (cr == null) continue;
                // Keep the mesh so a transparent surface is not culled.
                cr.cullTransparentMesh = false;
                // The tolerance keeps renderers from being touched every frame once they already
                // carry the value.
                if (Mathf.Abs(cr.GetAlpha() - a) > 0.0005f) cr.SetAlpha(a);
            }
            applied = a;
        }

        /// <summary>
        /// Locate our surfaces among all child graphics, active or not.
        /// </summary>
        private void Scan()
        {
            FullScans++;
            // Snapshot taken before clearing so dropped graphics can be handed back alpha 1 below.
            var prev = new HashSet<Graphic>(surf);
            surf.Clear();
            scratch.Clear();
            // scratch is shared by every PanelFade; it is cleared before and after so no list
            // carries over between instances.
            GetComponentsInChildren(true, scratch);
            for (int i = 0; i < scratch.Count; i++)
            {
                Graphic g = scratch[i];
                if (IsSurface(g)) surf.Add(g);
            }
            // Hand alpha back to any graphic we controlled but no longer own.
            foreach (Graphic g in prev)
                if (g != null && !surf.Contains(g)) g.canvasRenderer.SetAlpha(1f);
            scratch.Clear();
        }

        /// <summary>
        /// Recognise OUR surfaces strictly:
        ///   1. A plain Image only; RawImage never counts.
        ///   2. Not a Mask or a Selectable, not under a Selectable or a
        ///      PanelKeep, and never under another PanelFade.
        ///   3. Marked PanelSurface, the root itself, or a recognised
        ///      surface sprite.
        ///   4. On a vanilla panel only: at least 120 units square and either
        ///      sliced, tiled or named as a background, border or frame.
        /// </summary>
        private bool IsSurface(Graphic g)
        {
            if (g == null || g is RawImage) return false;
            Image im = g as Image;
            if (im == null) return false;
            if (g.GetComponent<Mask>() != null) return false;
            if (g.GetComponent<Selectable>() != null) return false;
            bool opt = g.GetComponent<PanelSurface>() != null;
            for (Transform t = g.transform; t != null; t = t.parent)
            {
                if (t.GetComponent<PanelKeep>() != null) return false;
                // A Selectable on g itself was already rejected above; this catches one on any
                // ancestor.
                if (t != g.transform && t.GetComponent<Selectable>() != null) return false;
                PanelFade f = t.GetComponent<PanelFade>();
                // A surface under a nested PanelFade belongs to that one, so two components never
                // drive the same renderer. The walk stops at this root, so a PanelKeep or
                // Selectable above the root does not exclude anything.
                if (f != null && f != this) return false;
                if (t == transform) break;
            }
            if (opt) return true;
            // The root counts whatever its sprite, type or size, once the exclusions above have
            // passed.
            if (g.transform == transform) return true;
            if (PanelOpacity.IsSurfaceSprite(im.sprite)) return true;
            if (!Vanilla) return false;
            Rect rc = ((RectTransform)g.transform).rect;
            // A 300 x 100 rect fails here: its smaller side is 100.
            if (Mathf.Min(rc.width, rc.height) < 120f) return false;
            if (im.type == Image.Type.Sliced || im.type == Image.Type.Tiled) return true;
            // Otherwise only by name.
            string nm = g.name.ToLowerInvariant();
            // Substring match on the lowercased name, so "Frame_Left" and "NoBackground" both
            // qualify.
            return nm.Contains("bkg") || nm.Contains("background") || nm.Contains("border") || nm.Contains("frame");
        }
    }
}
