/*
 * Shows the far side of a linked portal through its opening, with a live view or a saved five-face
 * picture. On enable, the module turns itself off if any installed BepInEx plugin key contains one
 * of several portal-view names. Otherwise it attaches PortalViewKit to every existing portal, and
 * an Awake postfix attaches each new one while On holds. The options set the picture size, the
 * distances, the limits on live rendering and the disk budget that PortalViewKit reads. Snap holds
 * one far portal's captured faces and their lighting, and Opening holds the bounds of a frame's
 * open area.
 */
using BepInEx.Configuration;
using Ixrilio.Core;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Logger = UnityEngine.Logger;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Looking through a linked portal shows the far side. The view is live when that
    /// area is already loaded here; otherwise a saved picture is shown. Nothing is
    /// loaded or spawned at the far side. The module stays off when another
    /// portal-view mod is installed. Client only.
    /// </summary>
    public class PortalViewModule : Core.Module
    {
        public override string Name => "PortalView";
        public override string DisplayName => "Portal View";
        public override string Description =>
            "See the other side through a linked portal (live when that area is already loaded here, otherwise a saved picture; nothing is loaded or spawned there; the toggle for the whole feature, off = the vanilla portal)";
        public override bool ClientOnly => true;

        internal static ModOption<PortalQuality> Quality;
        internal static ModOption<float> ViewRange;
        internal static ModOption<float> CaptureRange;
        internal static ModOption<float> RefreshMin;
        internal static ModOption<float> LiveRange;
        internal static ModOption<float> LiveShadow;
        internal static ModOption<float> LiveLod;
        internal static ModOption<int> MaxWin;
        internal static ModOption<int> DiskMB;
        internal static ModOption<int> LiveFps;
        internal static ModOption<int> LiveRes;
        internal static ModOption<bool> Lights;
        internal static ModOption<bool> Live;

        internal static bool Conflict;
        internal static bool Running;
        internal static PortalViewModule Instance;

        /// <summary>
        /// True only after an enable that found no conflict, while the module's own toggle is still
        /// on.
        /// </summary>
        internal static bool On => Running && Instance != null && Instance.Enabled.Value && !Conflict;

        protected override void BindOptions()
        {
            Quality = Options.Bind(Name, "Quality", PortalQuality.Ultra,
                "Saved picture size: Low 256, Medium 512, High 768, Ultra 1024 pixels per side (five sides per portal). Ultra (default) = the sharpest; lower is lighter on weak PCs");
            ViewRange = Options.Bind(Name, "ViewRange", 40f, "Windows are drawn within this many metres", false, 10f, 80f);
            CaptureRange = Options.Bind(Name, "CaptureRange", 14f,
                "Stand still this close to a portal for 3 seconds and its far-side picture is taken or refreshed", false, 6f, 30f);
            RefreshMin = Options.Bind(Name, "RefreshMinutes", 5f,
                "Earliest time between two pictures of the same portal (only taken while you stand still)", false, 1f, 60f);
            MaxWin = Options.Bind(Name, "MaxWindows", 3, "Most windows drawn at the same time (nearest first)", false, 1f, 6f);
            Lights = Options.Bind(Name, "LocalLights", true,
                "Fires and torches in a saved picture glow more when it is darker there now than when the picture was taken");
            DiskMB = Options.Bind(Name, "DiskLimitMB", 512, "Most disk space for the pictures of one world (oldest are deleted first)", false, 64f, 4096f);
            Live = Options.Bind(Name, "LiveView", true,
                "Live window whenever the far portal's area is already loaded on your PC (nearby portals); the saved picture is only used when it is not loaded (off = saved pictures only)");
            LiveFps = Options.Bind(Name, "LiveFps", 0,
                "Frames per second of a live window. 0 (default) = every frame, like your own view (no reduction; with several live windows they take turns, one render per frame); 5-60 = a cap, cheaper", false, 0f, 60f);
            LiveRange = Options.Bind(Name, "LiveRange", 0f,
                "How far a live window draws. 0 (default) = as far as your own view (the game's own far plane and per-layer distances, no reduction); 20-120 = a cap in metres from the far portal (ground to twice this), cheaper", false, 0f, 120f);
            LiveRes = Options.Bind(Name, "LiveResolution", 1024,
                "Largest height in pixels of a live window's picture (it follows the window's size on your screen up to this, so it stays sharp up close)", false, 256f, 1440f);
            // One-time adoption of the newer LiveResolution default.
            if (!Options.Bind<bool>(Name, "LiveResolutionB29pv", false, "Internal: LiveResolution default applied (b29pv/b30 builds)").Value)
                DefaultMigration.Apply(LiveRes, 512, "b29pv");
            LiveShadow = Options.Bind(Name, "LiveShadowDistance", 500f,
                "Shadow distance cap used only while a live window renders. 500 = the game's own shadow distance (no reduction); lower = cheaper portal pictures with shorter shadows; 0 = no shadows in it. Your own view is never changed", false, 0f, 500f);
            LiveLod = Options.Bind(Name, "LiveLodBias", 1f,
                "Detail (LOD bias) multiplier used only while a live window renders. 1 = full detail (no reduction); lower = cheaper portal pictures. Your own view is never changed", false, 0.2f, 1f);
            // Users still on the old defaults get the new ones.
            DefaultMigration.Apply(LiveShadow, 20f, "b30r6");
            DefaultMigration.Apply(LiveLod, 0.5f, "b30r6");
            DefaultMigration.Apply(Quality, PortalQuality.High, "b30r7");
            DefaultMigration.Apply(LiveFps, 20, "b30r7");
            DefaultMigration.Apply(LiveRange, 60f, "b30r7");
        }

        /// <summary>
        /// Set to a short state text on enable and disable; after a conflict it names the plugin
        /// found.
        /// </summary>
        internal static string Status = "";

        protected override void OnEnable()
        {
            Instance = this;
            Conflict = false;
            Running = false;
            try
            {
                foreach (KeyValuePair<string, BepInEx.PluginInfo> kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
                {
                    // Matching is by lowercase substring of the plugin key, so "Foo.PortalPreview"
                    // matches "portalpreview". The loop goes on after a hit, so Status names the
                    // last match.
                    string k = (kv.Key ?? "").ToLowerInvariant();
                    if (k.Contains("portalpeek") || k.Contains("portalpreview")
                        || k.Contains("immersiveportal") || k.Contains("realportal")
                        || k.Contains("ravengates") || k.Contains("livportal"))
                    {
                        Conflict = true;
                        Status = "off: another portal-view mod is installed (" + kv.Key + ")";
                        Log.LogWarning("[PortalView] " + Status);
                    }
                }
            }
            catch (Exception e) { Diag.Quiet("PortalViewModule:78", e); }
            if (Conflict) return;
            Status = "on";
            // Running is set only once no conflict was found, so the Awake patch attaches nothing
            // in a conflict.
            Running = true;
            try
            {
                foreach (TeleportWorld tw in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.InstanceID))
                    PortalViewKit.Attach(tw);
            }
            catch (Exception e) { Diag.Quiet("PortalViewModule:82", e); }
        }

        protected override void OnDisable()
        {
            Running = false;
            // Running is cleared first, so no new portal gets attached while PortalViewKit shuts
            // down.
            PortalViewKit.Shutdown();
            Status = "off";
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(TeleportWorld), "Awake")]
            private static void Awake(TeleportWorld __instance)
            {
                // The On check also covers the module's toggle being switched off without
                // OnDisable having run.
                try { if (On) PortalViewKit.Attach(__instance); }
                catch (Exception e) { Diag.Quiet("PortalViewModule:90", e); }
            }
        }
    }

    // What one far portal's snapshot looks like: five 90-degree faces, raw bytes
    // turned into textures on first display.
    internal sealed class Snap
    {
        /// <summary>
        /// In Unity's left-handed frame these face forward, right (+90 yaw), left (-90 yaw), up
        /// (-90 pitch) and down (+90 pitch); there is no backward face, hence five.
        /// </summary>
        public static readonly Quaternion[] Rot = {
            Quaternion.identity,
            Quaternion.Euler(0f, 90f, 0f), Quaternion.Euler(0f, -90f, 0f),
            Quaternion.Euler(-90f, 0f, 0f), Quaternion.Euler(90f, 0f, 0f) };
        public const int Faces = 5;
        public string Key;
        public int Res;
        /// <summary>
        /// Stored as an int and cast to TextureFormat when the textures are built, so Raw must hold
        /// exactly that format's bytes at size Res.
        /// </summary>
        public int Fmt;
        public float Day;
        public bool Lin;
        public Color Amb, Sun, Fog;
        public float FogD;
        public long Stamp;
        public float CapY = 1.6f;
        public float Scale = 1f;
        public Vector3 Pos;
        public float Yaw;
        public readonly List<LightRec> Lights = new List<LightRec>();
        public float MeanLum;
        public float Used;
        /// <summary>
        /// One byte array per face, nulled by MakeTextures once every face has a texture.
        /// </summary>
        public byte[][] Raw = new byte[Faces][];
        public Texture2D[] Tex = new Texture2D[Faces];

        public void Free()
        {
            // Only the GPU textures are destroyed; raw bytes already handed over are not restored,
            // so a freed snap needs its bytes again to be shown.
            for (int f = 0; f < Faces; f++)
                if (Tex[f] != null)
                {
                    UnityEngine.Object.Destroy(Tex[f]);
                    Tex[f] = null;
                }
        }

        // Raw bytes to GPU textures; the bytes are handed over on success.
        public bool MakeTextures()
        {
            try
            {
                // Only faces with no texture yet are built, so a repeat call continues where an
                // earlier one stopped.
                for (int f = 0; f < Faces; f++)
                    if (Tex[f] == null && Raw[f] != null)
                    {
                        Texture2D t = new Texture2D(Res, Res, (TextureFormat)Fmt, false, false) { name = "HF_PortalFace" };
                        t.wrapMode = TextureWrapMode.Clamp;
                        t.filterMode = FilterMode.Bilinear;
                        t.LoadRawTextureData(Raw[f]);
                        // The second argument makes each texture non-readable, which drops its
                        // CPU-side copy once it is uploaded.
                        t.Apply(false, true);
                        Tex[f] = t;
                    }
                // Returns false while any face has neither a texture nor raw bytes, and every Raw
                // array is kept in that case.
                for (int f = 0; f < Faces; f++)
                    if (Tex[f] == null) return false;
                for (int f = 0; f < Faces; f++) Raw[f] = null;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[PortalView] picture " + Key + " unreadable: " + e.Message);
                // On an exception every texture is freed. Raw is only cleared after full success,
                // so the bytes are still there for a later try.
                Free();
                return false;
            }
        }
    }

    // The open part of a portal's frame.
    internal sealed class Opening
    {
        /// <summary>
        /// Rows of PortalRules that make up the opening; X0, X1, Y0, Y1 and Z are its bounds.
        /// </summary>
        public List<PortalRules.Row> Rows;
        // Bounds of the opening.
        public float X0, X1, Y0, Y1, Z;
        public string Source;
        public bool OpenTop;
    }
}
