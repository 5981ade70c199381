/*
 * Loads a picture from the Portrait config folder, turns it into a round 256 px sprite for the
 * local player, and shares a small PNG copy with group members over three routed RPCs. A hidden
 * Runner object's Update drives the local side each frame in a fixed order: it finishes any file
 * read, rescans the folder, collects or starts a background crop, then runs NetTick. NetTick
 * debounces changes, builds the shared copy by walking a size ladder, announces its fingerprint,
 * and once a second drops state for players who left. Incoming announcements, requests and parts
 * pass rate buckets and group-membership checks; completed parts are validated, decoded and kept
 * in a 64-entry LRU cache keyed by fingerprint. All state is static, so the Runner, the Harmony
 * patches and the worker tasks share it; the tasks get captured local references to the byte
 * buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// A Module whose state is static, so the Runner, the RPC handlers and the patches can reach it
    /// without holding the module instance.
    /// </summary>
    public class PortraitModule : Module
    {
        /// <summary>Your own picture as the round icon beside your name in the player, target and
        ///  party frames; no picture = the gold letter. Other players' pictures are taken only from
        ///  members of your current group.
        ///
        /// Client-only: when you load a picture its 8-byte fingerprint is announced (routed RPC);
        /// a group member who does not have it cached asks once, and then receives it as small
        /// parts, which are reassembled and checked (declared size, then the hash). Someone who
        /// leaves the group is forgotten together with their picture.</summary>
        public static ModOption<string> FileName;
        /// <summary>
        /// Saved zoom percent; Framing snaps it with PortraitRules.SnapZoom, and BuildMine snaps it
        /// again for the shared copy, so both see the same step.
        /// </summary>
        public static ModOption<int> Zoom;
        public static ModOption<int> OffsetX;
        public static ModOption<int> OffsetY;
        public static ModOption<bool> ShowMine;
        public static ModOption<bool> ShowOthers;

        /// <summary>
        /// Incremented by Bump whenever anything a HUD might draw changes (own sprite, toggles, a
        /// remote fingerprint or cache entry); a surface can compare it to the value it last saw to
        /// decide whether to redraw.
        /// </summary>
        public static int Version { get; private set; }

        static void Bump() => Version++;

        /// <summary>Your picture as a sprite, or null: the "what to draw" question every HUD
        ///  surface asks, in one sentence. Safe to call every frame.</summary>
        public static Sprite Mine => mine;

        // Live preview overrides for the F7 page (null = use the saved slider); a saved change
        // clears its override.
        static readonly int?[] live = new int?[3];
        /// <summary>
        /// Index 0 is zoom and 1 and 2 are the X and Y offsets; any other index is ignored. The
        /// value is snapped exactly like the saved option, so the preview shows the same framing a
        /// save would produce, and PumpCrop notices the difference on the next Update and recrops.
        /// </summary>
        internal static void SetLive(int which, int v)
        {
            if (which < 0 || which > 2) return;
            live[which] = which == 0 ? PortraitRules.SnapZoom(v) : PortraitRules.SnapOff(v);
        }
        /// <summary>
        /// Reverts all three preview values to the saved sliders in one step.
        /// </summary>
        internal static void ClearLive() => live[0] = live[1] = live[2] = null;
        /// <summary>
        /// A live preview value wins over the saved option; an option not yet bound falls back to
        /// 100 % zoom and centred offsets. Example: no live zoom and Zoom = 150 gives z =
        /// SnapZoom(150), while a live X of 40 gives x = 40 whatever OffsetX holds.
        /// </summary>
        internal static void Framing(out int z, out int x, out int y)
        {
            z = live[0] ?? PortraitRules.SnapZoom(Zoom?.Value ?? 100);
            x = live[1] ?? PortraitRules.SnapOff(OffsetX?.Value ?? 0);
            y = live[2] ?? PortraitRules.SnapOff(OffsetY?.Value ?? 0);
        }

        /// <summary>
        /// Owns its texture: DropSprite destroys the sprite and the texture together.
        /// </summary>
        static Sprite mine;                    // null = the gold-letter fallback
        /// <summary>
        /// Pixel size of the file as its header declared it, not the size of the working copy.
        /// </summary>
        public static int SourceW { get; private set; }
        public static int SourceH { get; private set; }
        public static string SourceName { get; private set; } = "";
        /// <summary>
        /// Only changes through SetStatus, which ignores a repeat of the same text.
        /// </summary>
        public static string Status { get; private set; } = "";      // why there is no portrait

        public override string Name => "Portrait";
        public override string DisplayName => "Portrait";
        public override string Description => "Your own picture as the round icon beside your name (player, target and party frames), cropped into the circle; the gold letter is the fallback";
        public override bool ClientOnly => true;

        /// <summary>
        /// BepInEx/config/Ixrilio/Portrait, the only folder scanned for a picture.
        /// </summary>
        internal static string Dir => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Ixrilio", "Portrait");

        protected override void BindOptions()
        {
            FileName = Options.Bind(Name, "PictureFile", "", "Picture to use from BepInEx/config/Ixrilio/Portrait (file name only, e.g. me.png). Empty = the newest PNG or JPG in that folder");
            Zoom = Options.Bind(Name, "Zoom", 100, "Portrait zoom in percent (100-300, steps of 5): 100 = the largest square that fits the picture, higher zooms in on the face", false, 100, 300);
            OffsetX = Options.Bind(Name, "OffsetX", 0, "Portrait horizontal position (-100 = left edge of the picture, 0 = centre, 100 = right edge). Only moves when the picture is wider than the circle (or zoomed in)", false, -100, 100);
            OffsetY = Options.Bind(Name, "OffsetY", 0, "Portrait vertical position (-100 = top of the picture, 0 = centre, 100 = bottom). Only moves when the picture is taller than the circle (or zoomed in)", false, -100, 100);
            ShowMine = Options.Bind(Name, "ShowMyPortrait", true, "Use your picture instead of your gold letter, and let other Ixrilio players see it (128 px, sent once per change). Off = your letter badge, and nothing is sent");
            ShowOthers = Options.Bind(Name, "ShowOtherPortraits", true, "Show other players' pictures in your target and party frames. Off = their letter badges, and you never download their pictures");
            // Display labels for option keys, indexed as "Module.Key".
            Options.KeyNames[$"{Name}.PictureFile"] = "Picture File";
            Options.KeyNames[$"{Name}.OffsetX"] = "Offset X";
            Options.KeyNames[$"{Name}.OffsetY"] = "Offset Y";
            Options.KeyNames[$"{Name}.ShowMyPortrait"] = "Show My Portrait";
            Options.KeyNames[$"{Name}.ShowOtherPortraits"] = "Show Other Portraits";
            // New options never touch an existing config: one line in the log says what arrived.
            DefaultMigration.AddNew(Options.Bind(Name, "NewKeys_Audit28a", "", "Internal: the Portrait settings whose arrival was noted once in the log (art 1.1.160)"),
                new IOption[] { Enabled, FileName, Zoom, OffsetX, OffsetY, ShowMine, ShowOthers }, "art 1.1.160 portraits");
            // Handlers are wired only after every option is bound, because several of them touch
            // other options and fields.
            BindExtra();
        }

        void BindExtra()
        {
            // Besides redrawing, LocalChanged restarts the shared-copy build, so turning the
            // option off lets NetTick announce fingerprint 0.
            ShowMine.Changed += _ => { Bump(); LocalChanged(); };
            ShowOthers.Changed += _ => { Bump(); };
            // Clearing seenKey makes Rescan treat the next pick as new, even when the same file is
            // still chosen.
            FileName.Changed += _ => { seenKey = null; Rescan(true); };
            // A saved slider value takes effect by dropping its preview override, so Framing reads
            // the option again.
            Zoom.Changed += _ => { live[0] = null; };
            OffsetX.Changed += _ => { live[1] = null; };
            OffsetY.Changed += _ => { live[2] = null; };
            PortraitPage.StyleSliders();
        }

        /// <summary>
        /// Skipped in headless (batch) mode. Creates the folder and writes the readme only when
        /// none exists, so an edited readme is kept; any failure is logged as a warning and not
        /// thrown.
        /// </summary>
        internal static void EnsureFolder()
        {
            if (Application.isBatchMode) return;
            try
            {
                System.IO.Directory.CreateDirectory(Dir);
                string readme = Path.Combine(Dir, "readme.txt");
                if (!System.IO.File.Exists(readme))
                    System.IO.File.WriteAllText(readme,
                        "Ixrilio portrait\r\n" +
                        "====================\r\n\r\n" +
                        "Put ONE picture (PNG or JPG) of yourself in this folder. It becomes the round icon beside your name in the\r\n" +
                        "player frame, and other Ixrilio players see it in their target and party frames, instead of the gold letter.\r\n\r\n" +
                        "* The newest picture here is used, or the one named in F7 > HUD > Portrait > Picture File.\r\n" +
                        "* It is cut to a square and into a circle, like a Discord profile picture. Use Zoom and Offset X / Y in\r\n" +
                        "  F7 > HUD > Portrait (with the live preview) to centre your face.\r\n" +
                        "* Any size up to 8192 px and 24 MB. Others receive a 128 px circle (at most 24 KB), sent once when it changes.\r\n" +
                        "* Turn Show My Portrait off to go back to the letter and send nothing. Show Other Portraits hides everyone else's.\r\n" +
                        "* Pictures here stay on your PC: Ixrilio never uploads or packages this folder.\r\n");
            }
            catch (Exception e)
            { Plugin.Log.LogWarning($"[Portrait] could not create {Dir}: {e.Message}"); }
        }

        /// <summary>
        /// The folder must exist before Enable, because StartWatch returns without a watcher when
        /// the folder is absent.
        /// </summary>
        protected override void OnEnable()
        {
            EnsureFolder();
            Enable();
        }
        /// <summary>
        /// Unlike DisableImpl, nothing here destroys the Runner object; it stays and idles while
        /// enabled is false.
        /// </summary>
        protected override void OnDisable() => Disable();

        /// <summary>
        /// Read every frame by Runner.Update and by For, ForName and the RPC handlers; false makes
        /// all of them do nothing.
        /// </summary>
        static bool enabled;
        static Runner runner;
        /// <summary>
        /// Routed RPC names; every client running the module registers the same three.
        /// </summary>
        const string RpcHash = "HF_PortraitHash", RpcAsk = "HF_PortraitAsk", RpcPart = "HF_PortraitPart";
        const int MaxCached = 64;                   // remote pictures kept
        const int MaxSenders = 128;                 // tracked senders (rate buckets, waiting announcements)

        /// <summary>
        /// Count of dropped or failed incoming messages; only incremented in this class.
        /// </summary>
        internal static int Rejected;

        /// <summary>
        /// Creates the Runner only once, hidden and kept across scene loads, then reuses it on
        /// later enables. The watcher starts before the forced rescan, and EnableNet schedules a
        /// fresh announcement.
        /// </summary>
        void EnableImpl()
        {
            enabled = true;
            if (runner == null)
            {
                var go = new GameObject("HF_Portrait");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideAndDontSave;
                runner = go.AddComponent<Runner>();
            }
            StartWatch();
            Rescan(true);
            EnableNet();
        }
        /// <summary>
        /// enabled goes false first so the Runner and handlers stop; DisableNet sends a last empty
        /// announcement before the network state is cleared.
        /// </summary>
        void DisableImpl()
        {
            enabled = false;
            StopWatch();
            DisableNet();
            ClearLocal("module off");
            Bump();
        }
        void Enable() => EnableImpl();
        void Disable() => DisableImpl();

        // ---------- the file: find it, check it, decode it, crop it ----------

        class Runner : MonoBehaviour
        {
            /// <summary>
            /// FinishRead runs before Rescan because Rescan returns early while a read is in
            /// flight. Any exception goes to Diag.Quiet, and the next frame simply tries again.
            /// </summary>
            void Update()
            {
                if (!enabled) return;
                try
                {
                    if (reading != null && reading.IsCompleted) FinishRead();
                    Rescan(false);
                    PumpCrop();
                    NetTick();
                }
                catch (Exception e) { Diag.Quiet("Portrait.Update", e); }
            }
        }

        /// <summary>
        /// volatile because watcher events are raised on thread-pool threads while Update reads the
        /// flag on the main thread. It starts true so the first scan looks at the folder.
        /// </summary>
        static volatile bool folderChanged = true;   // a watcher event for the folder
        /// <summary>
        /// For example "me.png|&lt;ticks&gt;|52344"; "" when no file was picked, and null forces
        /// the next scan to reread whatever is picked.
        /// </summary>
        static string seenKey;                       // file | write time | size of the last file looked at
        /// <summary>
        /// Unscaled times: nextScan limits folder scans to one every 3 s, and nextSafety marks the
        /// 60 s scan that does not depend on watcher events.
        /// </summary>
        static float nextScan, nextSafety;

        static System.IO.FileSystemWatcher watcher;

        /// <summary>
        /// Always disposes any previous watcher first. When the folder does not exist the watcher
        /// stays null, and ShouldScan gets false as its watcher argument.
        /// </summary>
        static void StartWatch()
        {
            StopWatch();
            if (Application.isBatchMode) return;
            try
            {
                if (!System.IO.Directory.Exists(Dir)) return;
                var w = new System.IO.FileSystemWatcher(Dir)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
                };
                // Created, Changed and Deleted share one handler; Renamed needs its own lambda
                // because its delegate type differs.
                System.IO.FileSystemEventHandler ev = (s, e) => folderChanged = true;
                w.Created += ev; w.Changed += ev; w.Deleted += ev;
                w.Renamed += (s, e) => folderChanged = true;
                // On a watcher error the flag is raised and the watcher is disposed and nulled; it
                // stays null until StartWatch runs again, so scanning relies on the timers.
                w.Error += (s, e) => { folderChanged = true; var old = watcher; watcher = null; try { old?.Dispose(); } catch (Exception x) { Diag.Quiet("Portrait.WatchError", x); } };
                w.EnableRaisingEvents = true;
                watcher = w;
                // Raised so the first Rescan after starting reads the folder even before any event
                // arrives.
                folderChanged = true;
            }
            catch (Exception e)
            {
                watcher = null;
                // The 60 s safety scan still finds every change.
                Diag.Quiet("Portrait.Watch", e);
            }
        }

        /// <summary>
        /// The field is cleared before disposal so no code path finds a disposed watcher in it.
        /// </summary>
        static void StopWatch()
        {
            var w = watcher; watcher = null;
            if (w != null) { try { w.EnableRaisingEvents = false; w.Dispose(); } catch (Exception e) { Diag.Quiet("Portrait.Unwatch", e); } }
        }

        /// <summary>
        /// force and the timers are judged by PortraitRules.ShouldScan. reread clears seenKey even
        /// when the method then returns early, so the next scan that passes the gate rereads the
        /// file.
        /// </summary>
        internal static void Rescan(bool force, bool reread = false)
        {
            if (reread) seenKey = null;              // look at the file again now
            if (!enabled || Application.isBatchMode) return;
            if (!PortraitRules.ShouldScan(force, Time.unscaledTime, nextScan, watcher != null, folderChanged, nextSafety)) return;
            // Both timers restart after any scan that passes the gate.
            nextScan = Time.unscaledTime + 3f;
            nextSafety = Time.unscaledTime + 60f;
            // The flag is only consumed when no read is in flight, so a change seen during a read
            // triggers another scan after FinishRead.
            if (reading == null) folderChanged = false;
            if (reading != null) return;                          // a read is still in flight

            string pick = null;
            DateTime when = default;
            long size = 0;
            try
            {
                if (System.IO.Directory.Exists(Dir))
                {
                    // The named picture, or else the newest PNG or JPG in the folder.
                    pick = PortraitRules.PickFile(new System.IO.DirectoryInfo(Dir).GetFiles()
                        .Select(f => (f.Name, f.LastWriteTimeUtc)).ToList(), FileName?.Value ?? "");
                    if (pick != null)
                    {
                        var fi = new System.IO.FileInfo(Path.Combine(Dir, pick));
                        when = fi.LastWriteTimeUtc; size = fi.Length;
                    }
                }
            }
            catch (Exception e) { SetStatus("can't read the Portrait folder: " + e.Message, true); return; }

            // Name, write time and size together; an unchanged file keeps its key and is not read
            // again every 3 s.
            string key = pick == null ? "" : pick + "|" + when.Ticks + "|" + size;
            if (key == seenKey) return;                          // nothing changed since the last look
            seenKey = key;

            if (pick == null)
            {
                // The message names the configured file when one is set, otherwise it says the
                // folder is empty.
                ClearLocal(string.IsNullOrEmpty(FileName?.Value) ? "no picture in the Portrait folder" : $"Picture File not found: {FileName.Value}");
                Bump(); LocalChanged();
            }
            else if (size > 24L << 20)
            {
                // 24L << 20 is 25,165,824 bytes; a bigger file is refused before any of it is
                // read, for example a 30 MB file reports "30 MB, max 24 MB".
                ClearLocal($"{pick}: file too big ({size / 1048576f:0.#} MB, max 24 MB)", warn: true);
                Bump(); LocalChanged();
            }
            else
            {
                string path = Path.Combine(Dir, pick);
                // The name and time are kept apart from seenKey so FinishRead reports the file it
                // actually read, even if the folder changes meanwhile.
                readingName = pick; readingTime = when;
                // The read runs on the thread pool; Runner.Update polls IsCompleted and calls
                // FinishRead on the main thread.
                reading = Task.Run(() => System.IO.File.ReadAllBytes(path));
            }
        }

        static Task<byte[]> reading;
        static string readingName;
        static DateTime readingTime;

        /// <summary>
        /// Repeating the same status does nothing, so a bad file warns once; a warning is written
        /// only when warn is set and the text is not empty.
        /// </summary>
        static void SetStatus(string s, bool warn)
        {
            if (Status == s) return;
            Status = s;
            if (warn && !string.IsNullOrEmpty(s)) Plugin.Log.LogWarning("[Portrait] " + s + " (showing the letter badge instead)");
        }

        /// <summary>
        /// Releases the sprite, the RGBA work buffer and the work texture. It neither bumps Version
        /// nor schedules a network update; its callers do that.
        /// </summary>
        static void ClearLocal(string why, bool warn = false)
        {
            DropSprite(ref mine);
            Work = null; WorkW = WorkH = 0; SourceW = SourceH = 0; SourceName = "";
            if (WorkTex != null) { UnityEngine.Object.Destroy(WorkTex); WorkTex = null; }
            SetStatus(why, warn);
        }

        /// <summary>
        /// Destroys the sprite and then its texture, and nulls the caller's field through ref.
        /// Meant only for sprites whose texture was created here.
        /// </summary>
        static void DropSprite(ref Sprite s)
        {
            if (s == null) return;
            var t = s.texture;
            UnityEngine.Object.Destroy(s);
            if (t != null) UnityEngine.Object.Destroy(t);
            s = null;
        }

        /// <summary>
        /// Checks in order: the read succeeded, the header is PNG or JPG, neither side exceeds 8192
        /// px, the decode works, and both sides are at least 8 px. The header check comes before
        /// LoadImage, so a 10000×6000 picture is refused without being decoded.
        /// </summary>
        static void FinishRead()
        {
            byte[] raw = null;
            string fileName = readingName;
            try { raw = reading.Result; }
            catch (Exception e) { reading = null; ClearLocal($"{fileName}: can't read ({(e.InnerException ?? e).Message})", warn: true); Bump(); LocalChanged(); return; }
            reading = null;

            if (!ImageHeader.Size(raw, out int w, out int h))
            { ClearLocal($"{fileName}: not a PNG or JPG", warn: true); Bump(); LocalChanged(); return; }
            if (w > 8192 || h > 8192)
            { ClearLocal($"{fileName}: too large ({w}×{h} px, max 8192 px)", warn: true); Bump(); LocalChanged(); return; }
            // A 2×2 placeholder; LoadImage replaces its size and contents.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                if (!ImageConversion.LoadImage(tex, raw, false) || tex.width < 8 || tex.height < 8)
                { ClearLocal($"{fileName}: can't decode this picture", warn: true); Bump(); LocalChanged(); return; }
                tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
                // PortraitRules.WorkSize chooses the working size; a picture already at that size
                // is copied, otherwise it is shrunk on the GPU.
                PortraitRules.WorkSize(tex.width, tex.height, out int tw, out int th);
                var w3 = tw == tex.width && th == tex.height ? Copy(tex) : Shrink(tex, tw, th);
                var px = w3.GetPixels32();
                // Pixels are flattened to plain RGBA bytes because the crop and the shared copy
                // are built on worker threads, where Unity textures cannot be used.
                var b = new byte[px.Length * 4];
                for (int i = 0; i < px.Length; i++) { b[i * 4] = px[i].r; b[i * 4 + 1] = px[i].g; b[i * 4 + 2] = px[i].b; b[i * 4 + 3] = px[i].a; }
                if (WorkTex != null) UnityEngine.Object.Destroy(WorkTex);
                w3.filterMode = FilterMode.Trilinear; w3.wrapMode = TextureWrapMode.Clamp;
                // Builds mipmaps and keeps the texture readable.
                w3.Apply(true, false);
                WorkTex = w3;

                Work = b; WorkW = w3.width; WorkH = w3.height;
                SourceW = w; SourceH = h; SourceName = fileName;
                SetStatus("", false);
                Plugin.Log.LogInfo($"[Portrait] using {fileName} ({w}×{h} px)");
                // Only marks the crop dirty; PumpCrop starts the actual crop on the next Update.
                Recrop();
            }
            catch (Exception e)
            { ClearLocal($"{fileName}: {e.Message}", warn: true); Bump(); LocalChanged(); }
            finally { UnityEngine.Object.Destroy(tex); }
        }

        /// <summary>
        /// An RGBA32 copy with a mip chain; Apply(false) leaves the mipmaps for FinishRead's later
        /// Apply(true, false) to build.
        /// </summary>
        static Texture2D Copy(Texture2D src)
        {
            var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true);
            t.SetPixels32(src.GetPixels32());
            t.Apply(false);
            return t;
        }

        /// <summary>Halving blits on the GPU (bilinear smooths), then one exact resize.</summary>
        static Texture2D Shrink(Texture2D src, int tw, int th)
        {
            // The active render texture is saved because ReadPixels needs the target active; the
            // finally block puts it back.
            var prev = RenderTexture.active;
            var tmps = new List<RenderTexture>();
            Texture c = src;
            int cw = src.width, ch = src.height;
            try
            {
                // Halves while half of both sides still reaches the target. Example: 4000×3000 to
                // 1000×750 goes 2000×1500, then 1000×750, then stops since 500 < 1000; the final
                // blit is same size. Each bilinear halving averages neighbours, which one large
                // step would skip.
                while (cw / 2 >= tw && ch / 2 >= th && cw / 2 > 0 && ch / 2 > 0)
                {
                    cw /= 2; ch /= 2;
                    // Temporary targets are requested as sRGB.
                    var r = RenderTexture.GetTemporary(cw, ch, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                    r.filterMode = FilterMode.Bilinear;
                    Graphics.Blit(c, r);
                    tmps.Add(r); c = r;
                }
                var fin = RenderTexture.GetTemporary(tw, th, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                tmps.Add(fin);
                Graphics.Blit(c, fin);
                RenderTexture.active = fin;
                var t = new Texture2D(tw, th, TextureFormat.RGBA32, true);
                // ReadPixels copies from the active render texture into the new readable texture.
                t.ReadPixels(new Rect(0, 0, tw, th), 0, 0);
                t.Apply(false);
                return t;
            }
            finally
            {
                RenderTexture.active = prev;
                // Every temporary, including the final one, is released after its pixels were
                // copied out.
                foreach (var r in tmps) RenderTexture.ReleaseTemporary(r);
            }
        }

        /// <summary>What to draw for a player (null = the gold letter). Safe to call every frame.</summary>
        public static Sprite For(Player p)
        {
            // The local player's picture depends only on ShowMine; everyone else needs ShowOthers
            // and is looked up by the user id of their ZDO.
            if (!enabled || p == null) return null;
            if (p == Player.m_localPlayer)
                return (ShowMine != null && ShowMine.Value) ? Mine : null;
            if (ShowOthers == null || !ShowOthers.Value) return null;
            return Remote(p.GetZDOID().UserID, p.GetPlayerName());
        }

        /// <summary>For party/target panels that already carry the member's NAME. Never turns an
        ///  unknown name into a sender id (the id is the thing being looked up).</summary>
        public static Sprite ForName(string name)
        {
            if (!enabled || string.IsNullOrEmpty(name)) return null;
            var me = Player.m_localPlayer;
            // The local player is matched by name, so a name equal to your own resolves to your
            // picture.
            if (me != null && me.GetPlayerName() == name) return (ShowMine != null && ShowMine.Value) ? Mine : null;
            if (ShowOthers == null || !ShowOthers.Value) return null;
            // Passing id 0 makes UidOf map the name through the current player list.
            return Remote(0, name);
        }

        static Sprite Remote(long id, string name)
        {
            Sprite s = null;
            RemoteLookup(id, name, ref s);
            return s;
        }

        /// <summary>
        /// Sender id to fingerprint through hashOf, then fingerprint to sprite through cache.
        /// Fingerprint 0 means the sender offers nothing; a hit moves the entry to the front of the
        /// LRU list.
        /// </summary>
        static void RemoteLookup(long id, string name, ref Sprite s)
        {
            long uid = UidOf(id, name);
            if (uid == 0) return;
            if (hashOf.TryGetValue(uid, out long h) && h != 0 && cache.TryGetValue(h, out Sprite v)) { s = v; Touch(h); }
        }

        // ---------- network: announce a fingerprint, answer a request ----------

        static long sentHash = -1;            // the fingerprint last announced in this session (-1 = none yet)
        /// <summary>
        /// -1 means nothing is waiting to be sent; otherwise the unscaled time after which NetTick
        /// builds and announces.
        /// </summary>
        static float netDirtyAt = -1;          // when to send (debounce)
        static int rung = -1;                  // ladder position while fitting into 24 KB (-2 = done, -1 = start over)
        /// <summary>
        /// Only group members are kept; NetTick removes anyone no longer in the player list.
        /// </summary>
        static readonly Dictionary<long, long> hashOf = new Dictionary<long, long>();          // sender -> fingerprint
        static readonly Dictionary<long, Sprite> cache = new Dictionary<long, Sprite>();       // fingerprint -> sprite
        static readonly LinkedList<long> lru = new LinkedList<long>();                         // oldest at the end
        static readonly Dictionary<long, float> askedAt = new Dictionary<long, float>();       // fingerprint -> when it was asked for
        static readonly Dictionary<string, float> answeredAt = new Dictionary<string, float>();// (asker|fingerprint)
        /// <summary>
        /// Per sender: tokens left and the time of the last refill, managed by PortraitRules.Take
        /// through Allow.
        /// </summary>
        static readonly Dictionary<long, (float left, float at)> bucket = new Dictionary<long, (float, float)>();
        static readonly PortraitRules.Assembler assembler = new PortraitRules.Assembler();
        /// <summary>
        /// Announcements from senders not yet in the player list, with the time they arrived;
        /// NetTick promotes them once the sender appears and drops them after 10 s.
        /// </summary>
        static readonly Dictionary<long, (long hash, bool want, float at)> pending = new Dictionary<long, (long, bool, float)>();
        static float nextNetTick;

        /// <summary>
        /// Resetting sentHash to -1 makes the next announcement ask the group for their
        /// fingerprints in return.
        /// </summary>
        void EnableNet()
        {
            sentHash = -1;                     // a fresh connection: announce again, whatever was last sent
            netDirtyAt = Time.unscaledTime;    // and offer the picture as soon as the net settles
        }

        void DisableNet()
        {
            // Fingerprint 0 is stored by receivers as no picture, so Remote stops returning a
            // sprite for you.
            if (Live()) Announce(0, false);    // nobody keeps a portrait of you once the module is off
            ClearNet();
        }

        /// <summary>
        /// The 1.5 s delay lets a run of changes settle before one rebuild. Nulling rungTask
        /// abandons a build in flight; its result is never read.
        /// </summary>
        static void LocalChanged()
        {
            netDirtyAt = Time.unscaledTime + 1.5f;
            rung = -1;
            rungTask = null;
        }

        /// <summary>The net copy: our own circle as a PNG, or null (nothing of ours is sent). Built
        ///  on a worker thread at the first ladder step whose PNG fits in 24 KB; a picture that fits
        ///  at no step is not sent.</summary>
        internal static byte[] MyPng;
        /// <summary>
        /// Fingerprint of MyPng; 0 when nothing is shared. MyPx and MyBits record the ladder step
        /// that produced it.
        /// </summary>
        internal static long MyHash;
        internal static int MyPx, MyBits;

        /// <summary>
        /// Two parts: once the debounce time has passed and a local player exists, the shared copy
        /// is built and announced; then, at most once a second, the group-related state is tidied.
        /// </summary>
        static void NetTick()
        {
            if (!Live()) return;
            float now = Time.unscaledTime;
            if (netDirtyAt >= 0 && now >= netDirtyAt && Player.m_localPlayer != null)
            {
                // BuildMine moves at most one step per call, so a rebuild spans several frames;
                // returning here keeps netDirtyAt set so the next frame continues.
                if (rung != -2) BuildMine();
                if (rung != -2) return;                     // still builds
                netDirtyAt = -1;
                // Offers 0 when ShowMine is off. The first announcement after a reset asks for
                // replies, and nothing is sent when the offer equals what was last sent.
                long offer = (ShowMine?.Value ?? false) ? MyHash : 0;
                if (offer != sentHash) Announce(offer, sentHash == -1);
            }

            if (now < nextNetTick) return;
            // Housekeeping runs once per second; Live() has already ensured ZNet.instance exists.
            nextNetTick = now + 1f;
            assembler.Expire(now);
            var zn = ZNet.instance;
            var here = new HashSet<long>(zn.GetPlayerList().Select(p => p.m_characterID.UserID));
            // Forget the picture of anyone who left the group.
            foreach (long u in hashOf.Keys.Where(k => !here.Contains(k)).ToList()) { hashOf.Remove(u); Bump(); }
            // OnAsk refuses repeats within 30 s, so entries older than 60 s are no longer needed.
            foreach (string k in answeredAt.Where(kv => now - kv.Value > 60).Select(kv => kv.Key).ToList())
                answeredAt.Remove(k);
            foreach (var kv in pending.ToList())
            {
                // A parked announcement is handled as if it had just arrived, which may reply and
                // request the picture.
                if (here.Contains(kv.Key)) { pending.Remove(kv.Key); Took(kv.Key, kv.Value.hash, kv.Value.want); }
                else if (now - kv.Value.at > 10) pending.Remove(kv.Key);
            }
            if (ShowOthers?.Value ?? false)
                foreach (var kv in hashOf.ToList()) Fetch(kv.Key, kv.Value);
        }

        internal static byte[] Work;                              // the source picture as RGBA bytes
        internal static int WorkW, WorkH;
        internal static Texture2D WorkTex;
        /// <summary>
        /// -1 differs from any snapped zoom, so the first PumpCrop always crops.
        /// </summary>
        static int cropZ = -1, cropX, cropY;
        /// <summary>
        /// The worker task for the current ladder step; rungZ, rungX and rungY hold the framing it
        /// uses.
        /// </summary>
        static Task<byte[]> rungTask;
        static int rungZ, rungX, rungY;
        static Task<byte[]> cropping;
        /// <summary>
        /// Framing of the crop in flight, copied to cropZ, cropX and cropY once its result is
        /// turned into a sprite.
        /// </summary>
        static int pendingZ = -1, pendingX, pendingY;
        static bool cropDirty;

        /// <summary>
        /// Forces a crop even when the framing is unchanged, as after a new picture is loaded.
        /// </summary>
        internal static void Recrop() => cropDirty = true;

        /// <summary>One cropped+resampled circle of the source. Pure and thread-safe: it reads the
        ///  source bytes only, shared by the sprite (256 px) and the net copy.</summary>
        internal static byte[] Circle(byte[] work, int w, int h, int zoom, int ox, int oy, int n)
        {
            // PortraitRules.CropRect picks the source rectangle from zoom and offsets, Resample
            // scales it to n×n, and ApplyCircle masks it; a null from Resample is returned
            // unchanged.
            var v = PortraitRules.Resample(work, w, h, true, PortraitRules.CropRect(w, h, zoom, ox, oy), n);
            if (v != null) PortraitRules.ApplyCircle(v, n, -1d);
            return v;
        }

        /// <summary>
        /// First collects a finished crop, then starts a new one if the framing changed. Only one
        /// crop runs at a time, since the method returns while it is incomplete.
        /// </summary>
        static void PumpCrop()
        {
            if (cropping != null)
            {
                if (!cropping.IsCompleted) return;
                byte[] b = null;
                try { b = cropping.Result; } catch (Exception e) { SetStatus("crop failed: " + (e.InnerException ?? e).Message, true); }
                cropping = null;
                // A result that arrives after the picture was cleared is dropped.
                if (b != null && Work != null)
                {
                    var t = new Texture2D(256, 256, TextureFormat.RGBA32, true);
                    t.filterMode = FilterMode.Trilinear; t.wrapMode = TextureWrapMode.Clamp; t.anisoLevel = 2;
                    t.name = "HF_Portrait";
                    // The 256×256 RGBA bytes go in directly; Apply(true, false) builds mipmaps and
                    // keeps the pixels readable.
                    t.SetPixelData(b, 0); t.Apply(true, false);
                    // The old sprite is destroyed only once the new one is ready, so there is no
                    // frame without a picture.
                    DropSprite(ref mine);
                    mine = Sprite.Create(t, new Rect(0, 0, 256, 256),
                        new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                    cropZ = pendingZ; cropX = pendingX; cropY = pendingY;
                    Bump(); LocalChanged();                      // and the shared copy is rebuilt
                }
            }
            if (Work == null) return;
            Framing(out int z, out int x, out int y);
            // Example: dragging the preview zoom to 150 while cropZ is 100 starts a new crop;
            // equal values and no dirty flag skip it.
            if (!cropDirty && z == cropZ && x == cropX && y == cropY) return;
            cropDirty = false;
            pendingZ = z; pendingX = x; pendingY = y;
            // Locals give the task a fixed snapshot even if Work is replaced or cleared before it
            // finishes.
            var w = Work; int ww = WorkW, wh = WorkH;
            cropping = Task.Run(() => Circle(w, ww, wh, z, x, y, 256));
        }

        /// <summary>
        /// Network messages need ZNet and routed RPC, a client rather than a dedicated server, and
        /// a non-headless process.
        /// </summary>
        static bool Live() => ZNet.instance != null && ZRoutedRpc.instance != null && !ZNet.instance.IsDedicated() && !Application.isBatchMode;

        /// <summary>
        /// A nonzero ZDO user id is used as is; otherwise the first player-list entry with the same
        /// name supplies the id, and 0 means unknown.
        /// </summary>
        static long UidOf(long zdoUser, string name)
        {
            if (zdoUser != 0) return zdoUser;
            var zn = ZNet.instance;
            if (zn == null || string.IsNullOrEmpty(name)) return 0;
            foreach (var pi in zn.GetPlayerList()) if (pi.m_name == name) return pi.m_characterID.UserID;
            return 0;
        }

        /// <summary>
        /// Membership means the sender's user id appears in ZNet's current player list.
        /// </summary>
        static bool Known(long sender)                     // sender is in my current group
        {
            var zn = ZNet.instance;
            if (zn == null) return false;
            foreach (var pi in zn.GetPlayerList()) if (pi.m_characterID.UserID == sender) return true;
            return false;
        }

        // One sender may not flood me: tokens per sender (a request or a part each take one).
        static bool Allow(long sender, float burst, float per)
        {
            // An unknown sender reads as (0, 0) and starts with a full burst; burst and per are
            // passed unchanged to PortraitRules.Take.
            bucket.TryGetValue(sender, out var b);
            if (b.at == 0 && b.left == 0) b = (burst, Time.unscaledTime);
            float left = b.left;
            bool ok = PortraitRules.Take(ref left, ref b.at, Time.unscaledTime, burst, per);
            bucket[sender] = (left, b.at);
            // Past 128 tracked senders every bucket is dropped, and each sender starts again with
            // a full burst.
            if (bucket.Count > MaxSenders) bucket.Clear();
            return ok;
        }

        /// <summary>
        /// Destroys every cached remote sprite and its texture, empties all network tables and
        /// resets sentHash, so the next announcement asks for replies again.
        /// </summary>
        static void ClearNet()
        {
            foreach (var s in cache.Values)
                if (s != null) { var t = s.texture; UnityEngine.Object.Destroy(s); if (t != null) UnityEngine.Object.Destroy(t); }
            cache.Clear(); lru.Clear(); hashOf.Clear(); pending.Clear(); askedAt.Clear(); answeredAt.Clear(); bucket.Clear(); assembler.Clear();
            sentHash = -1;
            Bump();
        }

        /// <summary>
        /// A step machine across frames: rung -1 starts over, 0 to n-1 is the current ladder step,
        /// and -2 means done. With no picture or ShowMine off, the shared copy is cleared and the
        /// build ends at once.
        /// </summary>
        static void BuildMine()
        {
            if (Work == null || !(ShowMine?.Value ?? false))
            {
                if (MyHash != 0 || MyPng != null) { MyPng = null; MyHash = 0; }
                rung = -2;
                return;
            }
            // PortraitRules.NetLadder supplies (size, bits) pairs; earlier entries are tried
            // first.
            var ladder = PortraitRules.NetLadder().ToList();
            // The framing is taken from the saved options, not the live preview, and held for
            // every step of this build.
            if (rung < 0) { rung = 0; rungZ = PortraitRules.SnapZoom(Zoom.Value); rungX = PortraitRules.SnapOff(OffsetX.Value); rungY = PortraitRules.SnapOff(OffsetY.Value); rungTask = null; }
            if (rung >= ladder.Count)
            {
                // Nothing fits 24 KB: share nothing and say so.
                MyPng = null; MyHash = 0; rung = -2;
                SetStatus("could not fit your picture into 24 KB for other players", true);
                return;
            }
            var (px, bits) = ladder[rung];
            if (rungTask == null)
            {
                var w = Work; int ww = WorkW, wh = WorkH;
                int z = rungZ, x = rungX, y = rungY;
                // Crops at the step's size and posterizes to its bit depth on a worker thread; the
                // next call polls the task.
                rungTask = Task.Run(() => { var c = Circle(w, ww, wh, z, x, y, px); PortraitRules.Posterize(c, bits); return c; });
                return;
            }
            if (!rungTask.IsCompleted) return;
            byte[] raw = null;
            try { raw = rungTask.Result; } catch (Exception e) { Diag.Quiet("Portrait.rung", e); }
            rungTask = null;
            byte[] png = null;
            if (raw != null)
            {
                // PNG encoding needs a Unity texture, so it runs on the main thread; the raw data
                // is px × px × 4 bytes.
                var tex = new Texture2D(px, px, TextureFormat.RGBA32, false);
                try { tex.LoadRawTextureData(raw); tex.Apply(false); png = tex.EncodeToPNG(); }
                catch (Exception e) { Diag.Quiet("Portrait.encode", e); }
                finally { UnityEngine.Object.Destroy(tex); }
            }
            // A step may slightly exceed 24 KB (a hard detail picture): step down instead of failing.
            if (png != null && png.Length <= 24576 && PortraitRules.ValidNetPng(png, out _, out string why2))
            {
                // The hash of the PNG bytes is the fingerprint announced to the group.
                MyPng = png; MyHash = PortraitRules.Hash(png); MyPx = px; MyBits = bits; rung = -2;
                Plugin.Log.LogInfo($"[Portrait] shared copy: {px} px, {bits}-bit, {png.Length / 1024f:0.0} KB");
                return;
            }
            // The next call starts the next, smaller ladder step.
            rung++;
        }

        // ------- wire -------
        // Every message is a ZPackage: Int32 version = 1, then its fields.
        // A package that can't be read is caught by the guarded handler.

        static void Announce(long hash, bool wantReply)
        {
            // Recorded before sending, so NetTick and Took compare against what was announced.
            sentHash = hash;
            var p = new ZPackage();
            p.Write(1); p.Write(hash); p.Write(wantReply);
            // Target 0 sends the announcement to every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcHash, p);
        }

        static void OnHash(long sender, ZPackage p)
        {
            // A valid announcement is 4 + 8 + 1 = 13 bytes, so anything over MaxCached (64) is
            // refused without reading; messages from yourself are ignored.
            if (!Live() || p == null || p.Size() > MaxCached || sender == ZNet.GetUID()) return;
            // The rate check comes before any field is read.
            if (!Allow(sender, 6, 0.2f)) { Rejected++; return; }
            if (p.ReadInt() != 1) return;
            long h = p.ReadLong();
            bool want = p.ReadBool();
            if (!Known(sender))
            {
                // The group reply reaches me before its membership packet: remember it briefly.
                if (pending.Count < MaxSenders) pending[sender] = (h, want, Time.unscaledTime);
                return;
            }
            Took(sender, h, want);
        }

        /// <summary>
        /// Bumps only when the sender's fingerprint changes. A requested reply goes straight to
        /// that sender with wantReply false, so two players do not keep answering each other.
        /// </summary>
        static void Took(long sender, long h, bool want)
        {
            if (!hashOf.TryGetValue(sender, out long old) || old != h) { hashOf[sender] = h; Bump(); }
            if (want && Player.m_localPlayer != null && sentHash != -1)
            {
                var p = new ZPackage(); p.Write(1); p.Write(sentHash); p.Write(false);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcHash, p);
            }
            Fetch(sender, h);
        }

        static void Fetch(long sender, long h)
        {
            // Nothing is asked for fingerprint 0, with ShowOthers off, or for a cached picture.
            if (h == 0 || !(ShowOthers?.Value ?? false) || cache.ContainsKey(h)) return;
            // The 30 s wait is per fingerprint, whichever sender holds it; past 256 entries the
            // table is emptied.
            if (askedAt.TryGetValue(h, out float t) && Time.unscaledTime - t <= 30) return;
            askedAt[h] = Time.unscaledTime;
            if (askedAt.Count > 256) askedAt.Clear();
            // A request is 4 + 8 = 12 bytes, within the 32-byte limit OnAsk checks.
            var p = new ZPackage(); p.Write(1); p.Write(h);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAsk, p);
        }

        static void OnAsk(long sender, ZPackage p)
        {
            // Answers only while a shared copy exists and ShowMine is on.
            if (!Live() || p == null || p.Size() > 32 || MyPng == null || !(ShowMine?.Value ?? false)) return;
            if (!Allow(sender, 4, 0.1f) || !Known(sender)) { Rejected++; return; }
            if (p.ReadInt() != 1) return;
            long h = p.ReadLong();
            // A request for an older fingerprint is ignored, because only the current PNG is held.
            if (h != MyHash || h == 0) return;                   // not the picture we hold now
            string key = sender + "|" + h;
            float now = Time.unscaledTime;
            // The same sender asking for the same fingerprint within 30 s gets no second copy.
            if (answeredAt.TryGetValue(key, out float t) && now - t < 30) return;
            answeredAt[key] = now;
            var parts = PortraitRules.Split(MyPng);
            for (int i = 0; i < parts.Count; i++)
            {
                // Each part carries version, fingerprint, whole PNG length, part index and part
                // count, then its bytes.
                var q = new ZPackage(); q.Write(1); q.Write(h); q.Write(MyPng.Length); q.Write(i); q.Write(parts.Count);
                q.Write(parts[i]);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcPart, q);
            }
        }

        static void OnPart(long sender, ZPackage p)
        {
            if (!Live() || p == null || !(ShowOthers?.Value ?? false)) return;
            // The size is checked BEFORE anything is read out of the packet.
            if (p.Size() > 8256 || !Allow(sender, 8, 1.0f) || !Known(sender)) { Rejected++; return; }
            if (p.ReadInt() != 1) return;
            long h = p.ReadLong();
            int total = p.ReadInt(), index = p.ReadInt(), count = p.ReadInt();
            // Only a picture I actually asked this sender for, not one already held.
            if (!hashOf.TryGetValue(sender, out long known) || known != h || cache.ContainsKey(h) || !askedAt.ContainsKey(h)) return;
            // The length the bytes will claim is checked BEFORE reading them, so the part is decided once.
            int mark = p.GetPos();
            int blen = p.ReadInt();
            // The declared length must be 0 to 8192, fit in what is left of the packet, and agree
            // with PortraitRules.PartOk for this part.
            if (blen < 0 || blen > 8192 || blen > p.Size() - p.GetPos() ||
                !PortraitRules.PartOk(total, index, count, blen)) { Rejected++; return; }
            p.SetPos(mark);
            var bytes = p.ReadByteArray();
            // The assembler collects parts per sender and fingerprint and hands back the whole PNG
            // in done only when it reports Complete.
            var r = assembler.Add(sender, h, total, index, count, bytes, Time.unscaledTime, out byte[] done);
            if (r == PortraitRules.PartResult.Rejected || r == PortraitRules.PartResult.BadHash)
            { Rejected++; if (r == PortraitRules.PartResult.BadHash) Plugin.Log.LogWarning("[Portrait] a picture from another player failed its checksum; ignored"); return; }
            if (r != PortraitRules.PartResult.Complete) return;
            var s = Decode(done, out string why);
            if (s == null){ Rejected++; Plugin.Log.LogWarning("[Portrait] ignored a picture from another player: " + why); return; }
            Store(h, s);
            // Removing the asked mark lets OnPart refuse further parts for this now-cached
            // fingerprint.
            askedAt.Remove(h);
            Bump();
        }

        /// <summary>Every check on the wire bytes, then decode. The sprite (if any) is handed to
        ///  the caller, who adds it to <see cref="cache"/>. Never touches Unity with unchecked data: the
        ///  bytes were checksummed and the dimensions declared and re-checked before LoadImage.</summary>
        internal static Sprite Decode(byte[] png, out string why)
        {
            // ValidNetPng also yields the declared width, which the decoded size must match
            // exactly.
            if (!PortraitRules.ValidNetPng(png, out int w, out why)) return null;
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            try
            {
                if (!ImageConversion.LoadImage(tex, png, false)) { why = "can't decode"; UnityEngine.Object.Destroy(tex); return null; }
                if (tex.width != w || tex.height != w) { why = $"decoded to {tex.width}×{tex.height}, header said {w}"; UnityEngine.Object.Destroy(tex); return null; }
                var px = tex.GetPixels32();
                var b = new byte[px.Length * 4];
                for (int i = 0; i < px.Length; i++) { b[i * 4] = px[i].r; b[i * 4 + 1] = px[i].g; b[i * 4 + 2] = px[i].b; b[i * 4 + 3] = px[i].a; }
                PortraitRules.ApplyCircle(b, w, -1d);   // be circular even if the sender's copy was edited
                var t = new Texture2D(w, w, TextureFormat.RGBA32, true);
                t.filterMode = FilterMode.Trilinear; t.wrapMode = TextureWrapMode.Clamp; t.anisoLevel = 2;
                t.name = "HF_PortraitRemote";
                // Apply(true, true) builds mipmaps and makes the texture unreadable, releasing its
                // CPU-side pixel copy.
                t.SetPixelData(b, 0); t.Apply(true, true);
                UnityEngine.Object.Destroy(tex);
                why = "";
                return Sprite.Create(t, new Rect(0, 0, w, w), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            }
            catch (Exception e) { why = "decode error: " + e.Message; if (tex != null) UnityEngine.Object.Destroy(tex); return null; }
        }

        /// <summary>
        /// Inserts at the front of the LRU list, then evicts from the back, destroying sprite and
        /// texture, until at most 64 remain.
        /// </summary>
        static void Store(long h, Sprite s)
        {
            cache[h] = s; Touch(h);
            while (cache.Count > MaxCached && lru.Count > 0)
            {
                long last = lru.Last.Value; lru.RemoveLast();
                if (cache.TryGetValue(last, out Sprite old)) { cache.Remove(last); if (old != null) { var t = old.texture; UnityEngine.Object.Destroy(old); if (t != null) UnityEngine.Object.Destroy(t); } }
            }
        }
        /// <summary>
        /// Moves a fingerprint to the front, adding it if absent; the list is scanned linearly.
        /// </summary>
        static void Touch(long h)
        { var n = lru.Find(h); if (n != null) lru.Remove(n); lru.AddFirst(h); }

        /// <summary>
        /// An exception inside a handler is counted and logged as a warning instead of reaching the
        /// RPC dispatcher.
        /// </summary>
        static void Safe(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { Rejected++; Plugin.Log.LogWarning($"[Portrait] ignored a bad {what} message: {e.Message}"); }
        }

        public override IEnumerable<Type> PatchClasses()
            => base.PatchClasses().Where(t => t != typeof(NetCore));

        /// <summary>
        /// A postfix on ZNet.Awake registers the three handlers with the current ZRoutedRpc
        /// instance; each handler does nothing while the module is disabled.
        /// </summary>
        [HarmonyPatch]
        internal static class NetCore
        {
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Awake")]
            static void Register()
            {
                var r = ZRoutedRpc.instance;
                if (r == null) return;
                r.Register<ZPackage>(RpcHash, (long s, ZPackage p) => { if (enabled) Safe("portrait hash", () => OnHash(s, p)); });
                r.Register<ZPackage>(RpcAsk, (long s, ZPackage p) => { if (enabled) Safe("portrait request", () => OnAsk(s, p)); });
                r.Register<ZPackage>(RpcPart, (long s, ZPackage p) => { if (enabled) Safe("portrait part", () => OnPart(s, p)); });
            }
        }

        [HarmonyPatch]
        static class NetPatches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
            static void Spawned(Player __instance)
            {
                // After the local player spawns, the next announcement asks for replies again and
                // goes out about a second later.
                if (__instance == Player.m_localPlayer) { sentHash = -1; netDirtyAt = Time.unscaledTime + 1f; }
            }
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "OnDestroy")]
            static void NetGone() => ClearNet();
        }
    }
}
