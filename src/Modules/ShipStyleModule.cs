/*
 * Lets a player give a ship its own hull, trim, shield and sail tints and a custom sail picture
 * that every client sees. A request comes from the config-driven Apply (key or console) or from
 * the picker window as an RPC carrying four hex strings and image bytes. The ship's owner checks
 * the sender's cooldown, the colours and the image size, then stores them on the ship's ZDO and
 * bumps a revision counter. A Styled component on each ship polls that counter about once a second
 * and, when it changes, multiplies the tints onto the ship's materials and swaps the sail texture.
 * The picker lists pictures in the sails folder, reads them off the main thread one at a time as
 * their cells scroll into view, and shrinks or re-encodes oversized ones to fit the limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Configuration;
using Ixrilio.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Per-ship recolouring: give your longship or cog its own hull, trim, shield and sail
    /// tints and a custom sail picture, synced to everyone. The tints are multiplied onto
    /// every relevant material. Requests go to the ship's owner, who stores them on the
    /// ship's ZDO; every client then applies them to its local copy of the ship.
    /// </summary>
    public class ShipStyleModule : Module
    {
        public override string Name => "Shipwright";
        public override string DisplayName => "Shipwright";
        public override string Description => "Per-ship colours for hull, trim, shields and sail, plus custom sail images (synced to everyone)";

        /// <summary>
        /// Static so the nested Runner, Picker and Patches can read them; they stay null until
        /// BindOptions runs, which HelmHint checks for.
        /// </summary>
        private static ModOption<string> Hull;
        private static ModOption<string> Trim;
        private static ModOption<string> Shield;
        private static ModOption<string> Sail;
        private static ModOption<string> SailImage;
        private static ModOption<KeyCode> ApplyKey;
        private static ModOption<KeyCode> PickerKey;

        /// <summary>
        /// ZDO keys. OwnerStyle raises ZRev by one on each accepted change, and Styled compares it
        /// with its last seen value to decide when to restyle.
        /// </summary>
        private const string ZRev    = "HF_ShipRev";
        private const string ZHull   = "HF_ShipHull";
        private const string ZTrim   = "HF_ShipTrim";
        private const string ZShield = "HF_ShipShield";
        private const string ZSail   = "HF_ShipSail";
        private const string ZImg    = "HF_ShipImg"; // PNG or JPG bytes; empty = no custom sail
        /// <summary>
        /// RPC registered on every ship in the Awake patch and invoked by Apply and Picker.Send.
        /// The package is four colour strings (hull, trim, shield, sail) followed by the image byte
        /// array, and OwnerStyle reads it back in that order.
        /// </summary>
        private const string RpcStyle = "HF_ShipStyle";

        /// <summary>Most we store on the ship ZDO.</summary>
        public const int MaxBytes = 262144;
        /// <summary>Longest side we accept.</summary>
        public const int MaxPx = 1024;
        /// <summary>Seconds between two style changes from the same sailor.</summary>
        public const float CooldownSec = 5f;

        /// <summary>Where sail pictures live.</summary>
        internal static string SailDir => Path.Combine(BepInEx.Paths.ConfigPath, "Ixrilio", "Sails");

        /// <summary>
        /// Puts a leading '#' on the trimmed string because ColorUtility.TryParseHtmlString reads
        /// hex only in that form: "6B4A2E" becomes "#6B4A2E", and " #6B4A2E " becomes "#6B4A2E".
        /// </summary>
        private static string Hash(string s)
        {
            s = s.Trim();
            return s.StartsWith("#") ? s : "#" + s;
        }

        protected override void BindOptions()
        {
            // An empty value passes ValidHex and makes Restyle leave that part at the colour it
            // had before styling.
            Hull   = Options.Bind(Name, "HullColor", "", "Hull tint as hex (e.g. #6B4A2E). Empty = keep the ship's current hull colour");
            Trim   = Options.Bind(Name, "TrimColor", "", "Metal trim tint as hex. Empty = keep");
            Shield = Options.Bind(Name, "ShieldColor", "", "Shield tint as hex. Empty = keep");
            Sail   = Options.Bind(Name, "SailColor", "", "Sail tint as hex. Empty = keep");
            SailImage = Options.Bind(Name, "SailImage", "",
                "Sail picture: a PNG or JPG file name in BepInEx/config/Ixrilio/Sails (max 256 KB, 1024 px). Empty = vanilla sail");
            ApplyKey = Options.Bind(Name, "ApplyKey", KeyCode.None,
                "While standing on a ship, press this to give it the colours and sail above (or use the console: hf_ship apply / hf_ship clear)");
            PickerKey = Options.Bind(Name, "SailPickerKey", KeyCode.N,
                "While standing on or steering a ship you have ward access to, press this to open the sail picture picker (or use the console: hf_ship pick). None = console only");
        }

        protected override void OnEnable()
        {
            // Make the folder so there's somewhere to put images, even before one is set.
            try { Directory.CreateDirectory(SailDir); } catch { /* IO error */ }
            // Writes the folder's README only if it is missing, so a README the player has edited
            // is left alone.
            Picker.EnsureReadme();
            // Key polling lives on the plugin's object; OnDisable finds this Runner by type and
            // destroys it.
            Plugin.Instance.gameObject.AddComponent<Runner>();
        }
        protected override void OnDisable()
        {
            Picker.Close();
            var runner = Plugin.Instance.GetComponent<Runner>();
            if (runner) UnityEngine.Object.Destroy(runner);
            // Each Styled ship gets back the colours and textures it had before its first restyle.
            foreach (var s in UnityEngine.Object.FindObjectsOfType<Styled>()) s.Restore();
        }

        /// <summary>
        /// Empty or null counts as valid and means "keep". Otherwise an optional '#' followed by
        /// exactly 6 (RGB) or 8 (RGBA) hex digits: "#6B4A2E" passes, while "6B4A2" and "#FFF" fail.
        /// </summary>
        public static bool ValidHex(string s)
        {
            if (string.IsNullOrEmpty(s)) return true;
            s = s.Trim();
            if (s.StartsWith("#")) s = s.Substring(1);
            return (s.Length == 6 || s.Length == 8) && s.All(Uri.IsHexDigit);
        }

        internal static Ship CurrentShip()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return null;
            // Prefers the ship being steered, then the one stood on, then Ship.GetLocalShip; null
            // when there is no local player.
            return p.GetControlledShip() ?? p.GetStandingOnShip() ?? Ship.GetLocalShip();
        }

        /// <summary>
        /// With clear set, sends four empty colours and an empty image, which resets the ship to
        /// its original look on every client.
        /// </summary>
        private static void Apply(bool clear)
        {
            Ship ship = Ship.GetLocalShip();
            Player p = Player.m_localPlayer;
            if (ship == null || p == null) { Util.Msg("Stand on your ship first", true); return; }
            // Returns without sending when the local check finds no access to a ward at the ship's
            // position; the receiving side checks the sender again.
            if (!PrivateArea.CheckAccess(ship.transform.position, 0f, true, false)) return;

            ZPackage pkg = new ZPackage();
            byte[] img = new byte[0];
            if (!clear && !string.IsNullOrWhiteSpace(SailImage.Value))
            {
                // Read the file as is, so the picture is sent byte for byte; the texture
                // below only checks that it decodes and fits.
                string leaf = Path.GetFileName(SailImage.Value.Trim());
                string file = Path.Combine(SailDir, leaf);
                if (!File.Exists(file)) { Util.Msg("Sail image not found: " + leaf, true); return; }
                img = File.ReadAllBytes(file);
                // Example: a 300000-byte file gives "Sail image too big (292 KB, max 256 KB)",
                // using integer division by 1024.
                if (img.Length > MaxBytes) { Util.Msg($"Sail image too big ({img.Length / 1024} KB, max {MaxBytes / 1024} KB)", true); return; }
                // LoadImage resizes this 2×2 texture to the picture's real size, which the size
                // check then reads; the texture is only a probe and is destroyed right away.
                Texture2D probe = new Texture2D(2, 2);
                bool ok = ImageConversion.LoadImage(probe, img) && probe.width <= MaxPx && probe.height <= MaxPx;
                UnityEngine.Object.Destroy(probe);
                if (!ok) { Util.Msg($"Sail image must be a PNG/JPG up to {MaxPx} px", true); return; }
            }

            // All four colours are checked before anything is written, so one bad value aborts the
            // whole request.
            foreach (var o in new[] { Hull, Trim, Shield, Sail })
            {
                if (!clear && !ValidHex(o.Value))
                { Util.Msg($"{o.Entry.Definition.Key} isn't a colour: {o.Value}", true); return; }
            }

            // Write order must match the reads in OwnerStyle.
            pkg.Write(clear ? "" : Hull.Value.Trim());
            pkg.Write(clear ? "" : Trim.Value.Trim());
            pkg.Write(clear ? "" : Shield.Value.Trim());
            pkg.Write(clear ? "" : Sail.Value.Trim());
            pkg.Write(img);
            ship.GetComponent<ZNetView>().InvokeRPC(RpcStyle, pkg);
            // This message appears as soon as the RPC leaves; the owner can still drop the
            // request, for example during the per-sender cooldown.
            Util.Msg(clear ? "Ship style cleared" : "Ship styled", true);
        }

        // When each sailor last restyled a ship, so a sailor can't restyle again within the cooldown.
        private static readonly Dictionary<long, float> lastStyleBy = new Dictionary<long, float>();

        /// <summary>
        /// Runs in the RPC handler after the ward check. It validates the request, then stores it
        /// on the ZDO, and only the current owner of the ship's ZNetView does either.
        /// </summary>
        private static void OwnerStyle(Ship ship, long sender, ZPackage pkg)
        {
            ZNetView nv = ship.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;

            float now = Time.realtimeSinceStartup;
            // Example: a sender accepted at realtime 100 s is ignored at 103 s (3 < 5) and
            // accepted again from 105 s. The time is recorded before the packet is parsed, so a
            // malformed packet also starts the cooldown.
            if (lastStyleBy.TryGetValue(sender, out float t) && now - t < CooldownSec)
            {
                Plugin.Log.LogInfo($"[Shipwright] style change from {sender} ignored: {CooldownSec:0} s cooldown");
                return; // this sailor just restyled the ship
            }
            // Once more than 256 senders are tracked the table is emptied, which also ends every
            // running cooldown.
            if (lastStyleBy.Count > 256) lastStyleBy.Clear();
            lastStyleBy[sender] = now;

            try
            {
                // A short or malformed package makes these reads throw; the catch below logs it
                // and nothing is stored.
                string hull = pkg.ReadString(), trim = pkg.ReadString();
                string shield = pkg.ReadString(), sail = pkg.ReadString();
                byte[] img = pkg.ReadByteArray();
                // Empty colours pass ValidHex, and an empty image means no custom sail. A null
                // image or one above MaxBytes drops the whole request.
                if (!ValidHex(hull) || !ValidHex(trim) || !ValidHex(shield) || !ValidHex(sail)
                    || img == null || img.Length > MaxBytes)
                    return;
                // Hand-sent packet or a file we can't even read the size from: refuse it outright.
                if (img.Length > 0 && (!ImageHeader.Size(img, out int iw, out int ih) || iw > MaxPx || ih > MaxPx))
                { Plugin.Log.LogInfo("[Shipwright] sail image refused: not a PNG/JPG up to " + MaxPx + " px"); return; }

                // A ship that was never styled reads 0 for ZRev, which Styled relies on. The
                // counter goes up after the other values are set.
                ZDO z = nv.GetZDO();
                z.Set(ZHull, hull);
                z.Set(ZTrim, trim);
                z.Set(ZShield, shield);
                z.Set(ZSail, sail);
                z.Set(ZImg, img);
                z.Set(ZRev, z.GetInt(ZRev) + 1);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Shipwright] bad style packet: {ex.Message}"); }
        }

        private class Runner : MonoBehaviour
        {
            private void Update()
            {
                // Typing in a text field suppresses both keys.
                if (ApplyKey.Value != KeyCode.None && ZInput.GetKeyDown(ApplyKey.Value, false) && !Util.Typing())
                    Apply(false);
                // Opens the picker only when it is not already open, no UI input block, inventory,
                // menu or map is showing, and the player is on or steering a ship.
                if (PickerKey.Value != KeyCode.None && !Picker.IsOpen && ZInput.GetKeyDown(PickerKey.Value, false) && !Util.Typing()
                    && !UI.InputBlock.Any && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen()
                    && Player.m_localPlayer != null && CurrentShip() != null)
                    Picker.Open();
            }
        }

        /// <summary>Per-ship look, applied on every client from the ZDO.</summary>
        internal class Styled : MonoBehaviour
        {
            private Ship ship;
            private ZNetView nv;
            /// <summary>
            /// Original colour and main texture per material instance, captured the first time
            /// Restyle sees each one. Tints always multiply onto these originals, never onto a
            /// previous tint, and OnDestroy destroys these material instances.
            /// </summary>
            private readonly Dictionary<Material, Color> origColor = new Dictionary<Material, Color>();
            private readonly Dictionary<Material, Texture> origTex = new Dictionary<Material, Texture>();
            /// <summary>
            /// -1 never equals a ZDO value, so the first poll always goes on to the checks below.
            /// </summary>
            private int rev = -1;
            /// <summary>
            /// Time.time of the next allowed poll.
            /// </summary>
            private float next;
            private Texture2D sailTex;

            private void Awake()
            {
                ship = GetComponent<Ship>();
                nv = GetComponent<ZNetView>();
            }

            // ZDOs arrive asynchronously and not always in order, so poll cheaply for the
            // revision counter rather than trusting a single set callback.
            private void Update()
            {
                // At most one ZDO poll per second per ship.
                if (Time.time < next || nv == null || !nv.IsValid()) return;
                next = Time.time + 1f;
                int r = nv.GetZDO().GetInt(ZRev);
                if (r == rev) return;
                rev = r;
                // Revision 0 with nothing captured means the ship was never styled, so its
                // materials are left untouched. Once originals exist, a return to 0 still restyles
                // and so restores them.
                if (r == 0 && origColor.Count == 0) return;
                try { Restyle(); }
                catch (Exception ex) { Plugin.Log.LogWarning($"[Shipwright] restyle failed: {ex.Message}"); }
            }

            private enum Part { Hull, Trim, Shield, Sail }

            // Anything under the ship's sail object is sail; otherwise the renderer and
            // material names decide. Whatever matches nothing counts as hull.
            private Part PartOf(Renderer r, Material m)
            {
                // Parent and material names are tested in a fixed order: shield, then sail, then
                // trim. A renderer named "shield_01" counts as Shield even if its material
                // mentions iron, and a material named "iron_mat" on an unnamed part counts as
                // Trim. A null parent leaves just the renderer name plus a space.
                if (ship.m_sailObject != null && r.transform.IsChildOf(ship.m_sailObject.transform))
                    return Part.Sail;
                string path = (r.name + " " + r.transform.parent?.name).ToLowerInvariant();
                string mat = m != null ? m.name.ToLowerInvariant() : "";
                if (path.Contains("shield") || mat.Contains("shield")) return Part.Shield;
                if (path.Contains("sail") || mat.Contains("sail")) return Part.Sail;
                if (mat.Contains("metal") || mat.Contains("iron") || path.Contains("trim")) return Part.Trim;
                return Part.Hull;
            }

            public void Restore()
            {
                // The null checks skip materials that Unity has already destroyed.
                foreach (var kv in origColor) if (kv.Key != null) kv.Key.color = kv.Value;
                foreach (var kv in origTex) if (kv.Key != null) kv.Key.mainTexture = kv.Value;
                if (sailTex != null) { UnityEngine.Object.Destroy(sailTex); sailTex = null; }
                rev = -1; // forces the next Update to re-style from the ZDO
            }

            private void OnDestroy()
            {
                // Frees the decoded sail texture and the per-renderer material copies that the
                // dictionaries recorded.
                if (sailTex != null) { UnityEngine.Object.Destroy(sailTex); sailTex = null; }
                foreach (var m in origColor.Keys) if (m != null) UnityEngine.Object.Destroy(m);
                origColor.Clear();
                origTex.Clear();
            }

            private void Restyle()
            {
                ZDO z = nv.GetZDO();
                // Missing keys read as empty here, which the colour step below treats as "keep".
                var parts = new Dictionary<Part, string>
                {
                    { Part.Hull, z.GetString(ZHull) }, { Part.Trim, z.GetString(ZTrim) },
                    { Part.Shield, z.GetString(ZShield) }, { Part.Sail, z.GetString(ZSail) }
                };
                byte[] img = z.GetByteArray(ZImg);

                // The previous sail texture is destroyed on every restyle and rebuilt only if the
                // stored image passes the checks below.
                if (sailTex != null) { UnityEngine.Object.Destroy(sailTex); sailTex = null; }
                // The cheap header size check comes before the full decode; a failed check leaves
                // sailTex null, and the sail falls back to its original texture.
                if (img != null && img.Length > 0 && img.Length <= MaxBytes
                    && ImageHeader.Size(img, out int w, out int h) && w <= MaxPx && h <= MaxPx)
                {
                    // Built with mipmaps because it is shown on a 3D sail. LoadImage replaces the
                    // 2×2 size with the picture's own.
                    Texture2D probe = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (ImageConversion.LoadImage(probe, img) && probe.width <= MaxPx && probe.height <= MaxPx)
                        sailTex = probe;
                    else UnityEngine.Object.Destroy(probe);
                }

                // Includes inactive renderers so parts hidden at this moment are tinted too.
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                    foreach (Material m in r.materials)
                    {
                        // A material without _Color cannot take a tint, so it is skipped and never
                        // captured.
                        if (m == null || !m.HasProperty("_Color")) continue;
                        if (!origColor.ContainsKey(m))
                        {
                            origColor[m] = m.color;
                            origTex[m] = m.HasProperty("_MainTex") ? m.mainTexture : null;
                        }
                        Part part = PartOf(r, m);
                        Color mult;
                        // Example: original colour (0.8, 0.8, 0.8) with "#FF8000" gives (0.8, 0.4,
                        // 0). Empty or unparsable hex falls back to the captured original.
                        m.color = ValidHex(parts[part]) && parts[part].Length > 0
                            && ColorUtility.TryParseHtmlString(Hash(parts[part]), out mult)
                            ? origColor[m] * mult
                            : origColor[m];
                        // Sail materials get the custom picture when one decoded, otherwise their
                        // captured original texture.
                        if (part == Part.Sail && m.HasProperty("_MainTex"))
                            m.mainTexture = sailTex != null ? sailTex : origTex[m];
                    }
                }
            }
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Ship), "Awake")]
            private static void Awake(Ship __instance)
            {
                ZNetView nv = __instance.GetComponent<ZNetView>();
                // A ship without a ZNetView or ZDO gets neither the RPC handler nor Styled.
                if (nv == null || nv.GetZDO() == null) return;
                Ship ship = __instance;
                // The handler runs on whichever instance receives the RPC; OwnerStyle then ignores
                // it unless this instance owns the ship.
                nv.Register<ZPackage>(RpcStyle, (long s, ZPackage pkg) =>
                {
                    // Only senders with access to the ward the ship is in may restyle it.
                    if (Util.SenderHasWardAccess(s, ship.transform.position))
                        OwnerStyle(ship, s, pkg);
                });
                // Guards against adding a second Styled if the patch runs again on the same
                // object.
                if (__instance.GetComponent<Styled>() == null)
                    __instance.gameObject.AddComponent<Styled>();
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
            private static void HelmHint(ref string __result)
            {
                // Adds the hint only when the key is bound and the game produced hover text, so an
                // empty result stays empty.
                if (PickerKey == null || PickerKey.Value == KeyCode.None || string.IsNullOrEmpty(__result)) return;
                __result += "\n[<color=yellow><b>" + UI.Theme.KeyName(PickerKey.Value) + "</b></color>] Sail picture";
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Terminal), "InitTerminal")]
            private static void Cmd()
            {
                try
                {
                    // "hf_ship pick" opens the picker and "hf_ship clear" clears; any other
                    // argument, or none, applies the settings.
                    new Terminal.ConsoleCommand("hf_ship", "Ixrilio: hf_ship apply | clear | pick  (style the ship you stand on from the Shipwright settings, or pick a sail picture)",
                        (Terminal.ConsoleEventArgs a) => { if (a.Args.Length > 1 && a.Args[1] == "pick") Picker.Open(); else Apply(a.Args.Length > 1 && a.Args[1] == "clear"); });
                }
                catch (Exception) { /* already registered */ }
            }
        }

        /// <summary>
        /// The picker window is built once and reused. Its entries, thumbnails and selected ship
        /// live in static fields, Open fills them and Close frees them.
        /// </summary>
        internal static class Picker
        {
            /// <summary>Biggest source file we will read at all. A 24 MP camera photo is about 6 MB, so this lets those through.</summary>
            const long MaxSourceBytes = 24L << 20;
            /// <summary>Biggest side we will decode at all.</summary>
            const int MaxSourcePx = 8192;
            /// <summary>Longest side of a grid thumbnail.</summary>
            const int ThumbPx = 160;

            private class Entry
            {
                /// <summary>
                /// State runs 0 queued → 1 reading → 2 loaded, or → 3 refused at any check. Only
                /// state 2 can be selected, and only a non-null Payload enables Apply.
                /// </summary>
                public string Path, Name;
                public long Size;
                public RectTransform Cell;
                public Image Thumb, Frame;
                public TextMeshProUGUI Info;
                public CanvasGroup Group;
                public int State;                    // 0 queued, 1 reading, 2 loaded, 3 refused
                public Task<byte[]> Read;
                public byte[] Payload;               // what Apply sends: can stay bigger than the thumbnail
                public string Note;
                public Texture2D Tex;                // the 160 px grid copy, not the big image
                public Sprite Sprite;
                public int W, H;
            }
            static readonly List<Entry> entries = new List<Entry>();

            static GameObject go;
            static RectTransform grid, viewport, winRt;
            static TextMeshProUGUI head, status;
            static Button applyBtn, clearBtn;
            static Entry selected;
            /// <summary>
            /// Ship chosen when the window opened; Send only targets it, and Ticker closes the
            /// window once the player leaves it.
            /// </summary>
            static Ship ship;
            /// <summary>
            /// Realtime of the last picker send. Starting at -99 s puts the first wait well below
            /// zero, so the first send is never held back.
            /// </summary>
            static float lastSend = -99f;

            public static bool IsOpen => go != null && go.activeSelf;

            public static void EnsureReadme()
            {
                try
                {
                    Directory.CreateDirectory(SailDir);
                    string f = Path.Combine(SailDir, "README.txt");
                    // An existing README is never overwritten.
                    if (File.Exists(f)) return;
                    File.WriteAllText(f,
                        "Ixrilio sail pictures\r\n=========================\r\n\r\n" +
                        "Put PNG or JPG pictures in this folder, then stand on or steer your ship and press N (F7 > Shipwright > Sail Picker Key)\r\n" +
                        "or type  hf_ship pick  in the console. Pick a picture and press Apply. Everyone on the server sees it.\r\n\r\n" +
                        "Limits: the picture sent to the ship is at most 256 KB and 1024 x 1024 px. Bigger pictures (phone photos) are shrunk\r\n" +
                        "to 1024 px and re-saved automatically when the result fits; otherwise they are greyed out with the reason.\r\n" +
                        "Square or 4:3 pictures fit the sail best. You need access to the ward the ship is in.\r\n\r\n" +
                        "The F7 setting Shipwright > Sail Image (a file name from this folder) with the Apply Key still works too.\r\n");
                }
                catch (Exception ex) { Plugin.Log.LogDebug($"[Shipwright] sails README: {ex.Message}"); }
            }

            public static void Open()
            {
                Ship s = CurrentShip();
                if (s == null || Player.m_localPlayer == null)
                { Util.Msg("Stand on or steer your ship first", true); return; }
                // Without ward access at the ship the window does not open.
                if (!PrivateArea.CheckAccess(s.transform.position, 0f, true, false)) return;
                ship = s;
                EnsureReadme();
                // Built on first use only; Close just hides it.
                if (go == null) Build();
                go.SetActive(true);
                UI.Theme.FitWindow(winRt, new Vector2(900f, 720f));
                GildedUIModule.TypeNow(go); Ixrilio.UI.UiTween.PanelOpened(); Ixrilio.UI.UiFocus.Grab();
                // The file list and thumbnails are rebuilt every time the window opens.
                Fill();
            }

            public static void Close() { if (go != null) go.SetActive(false); Free(); ship = null; }

            /// <summary>
            /// Destroys thumbnails and grid cells and drops payloads. A read still running is
            /// abandoned by clearing its reference, so its result is never used.
            /// </summary>
            private static void Free()
            {
                foreach (var e in entries)
                {
                    if (e.Sprite != null) UnityEngine.Object.Destroy(e.Sprite);
                    if (e.Tex != null) UnityEngine.Object.Destroy(e.Tex);
                    if (e.Cell != null) UnityEngine.Object.Destroy(e.Cell.gameObject);
                    e.Sprite = null; e.Tex = null; e.Payload = null; e.Read = null;
                }
                entries.Clear();
                selected = null;
            }

            // ---------------------------------------------------------------------
            // UI

            private static RectTransform Box(Transform p, string n, float x, float y, float w, float h)
            {
                // Anchored to the parent's top-left corner with y measured downward: Box(win,
                // "Title", 270, 14, …) puts the box 270 px right of and 14 px below that corner.
                RectTransform r = UI.Theme.Rect(n, p);
                UI.Theme.Place(r, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(w, h));
                return r;
            }

            private static void Build()
            {
                go = new GameObject("HF_SailPicker", typeof(RectTransform), typeof(Canvas),
                    typeof(CanvasScaler), typeof(GraphicRaycaster));
                // The window object survives scene loads, so Build runs once per session.
                UnityEngine.Object.DontDestroyOnLoad(go);
                var canvas = go.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 29100;
                var scaler = go.GetComponent<CanvasScaler>();
                // Layout is in 1920×1080 reference units, scaled evenly between width and height.
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;
                UI.HfCanvas.Register(scaler);

                RectTransform win = UI.Theme.Rect("Window", go.transform);
                UI.Theme.Place(win, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900f, 720f));
                winRt = win;
                Ixrilio.UI.Gilded.WindowBg(win);

                RectTransform title = Box(win, "Title", 270f, 14f, 360f, 54f);
                UI.Theme.PlaqueImg(title);
                title.gameObject.AddComponent<UI.Draggable>().Target = win;
                UI.Theme.Label(title, "SAIL PICTURE", 24f, UI.Theme.Gold, TextAlignmentOptions.Center, true);
                UI.Widgets.Button(Box(win, "Close", 840f, 22f, 40f, 36f), "X", Close, 18f);

                head = UI.Theme.Label(Box(win, "Head", 30f, 76f, 840f, 58f), "", 14f, UI.Theme.Parchment, TextAlignmentOptions.Left);
                head.textWrappingMode = TextWrappingModes.Normal;

                RectTransform scroll = Box(win, "Scroll", 30f, 140f, 840f, 470f);
                UI.Theme.Img(scroll, UI.Theme.Slot, Color.white, true, true);
                viewport = scroll;
                var sr = scroll.gameObject.AddComponent<ScrollRect>();
                sr.horizontal = false;
                sr.scrollSensitivity = 30f;
                scroll.gameObject.AddComponent<RectMask2D>();
                // The grid is anchored to the top edge and stretched across the viewport;
                // ContentSizeFitter grows its height as rows of four 190 px cells are added, which
                // is what the vertical ScrollRect scrolls.
                grid = UI.Theme.Rect("Grid", scroll, new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero, Vector2.zero);
                grid.pivot = new Vector2(0.5f, 1f);
                var gl = grid.gameObject.AddComponent<GridLayoutGroup>();
                gl.cellSize = new Vector2(190f, 190f);
                gl.spacing = new Vector2(10f, 10f);
                gl.padding = new RectOffset(12, 12, 12, 12);
                gl.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                gl.constraintCount = 4;
                grid.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                sr.content = grid;
                sr.viewport = scroll;

                status = UI.Theme.Label(Box(win, "Status", 30f, 616f, 840f, 26f), "", 14f, UI.Theme.TextDim, TextAlignmentOptions.Left);
                applyBtn = UI.Widgets.Button(Box(win, "Apply", 30f, 650f, 200f, 46f), "APPLY", ApplySelected, 20f);
                // Sends an empty image, which OwnerStyle stores as "no custom sail" while keeping
                // the ship's colours.
                clearBtn = UI.Widgets.Button(Box(win, "Vanilla", 244f, 650f, 200f, 46f), "Vanilla sail", () => Send(new byte[0], "Sail picture removed"), 16f);
                UI.Widgets.Button(Box(win, "Folder", 458f, 650f, 200f, 46f), "Open folder", OpenFolder, 16f);
                UI.Widgets.Button(Box(win, "Refresh", 672f, 650f, 198f, 46f), "Refresh", Fill, 16f);

                // Ticker lives on the window object, so it only updates while the window is
                // active.
                go.AddComponent<Ticker>();
            }

            /// <summary>One item per file. Thumbnails load later, as their cells come into view while the window is open.</summary>
            private static void Fill()
            {
                // Refresh does nothing while the window is hidden.
                if (!IsOpen) return;
                Free();
                string[] files = new string[0];
                try
                {
                    // Only .png, .jpg and .jpeg files, sorted by path without regard to case.
                    files = Directory.GetFiles(SailDir)
                        .Where(f => { string x = Path.GetExtension(f).ToLowerInvariant(); return x == ".png" || x == ".jpg" || x == ".jpeg"; })
                        .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"[Shipwright] can't list {SailDir}: {ex.Message}"); }

                foreach (string f in files)
                {
                    var e = new Entry { Path = f, Name = System.IO.Path.GetFileName(f) };
                    // A file that cannot be measured keeps Size 0; its read then fails and Finish
                    // refuses it.
                    try { e.Size = new FileInfo(f).Length; } catch { /* file vanished between listing and reading */ }
                    RectTransform cell = UI.Theme.Rect("Sail", grid);
                    e.Cell = cell;
                    e.Group = cell.gameObject.AddComponent<CanvasGroup>();
                    e.Frame = UI.Theme.Img(cell, UI.Gilded.Slot3 ?? UI.Theme.Slot, Color.white, true, true);
                    RectTransform pic = UI.Theme.Rect("Thumb", cell, new Vector2(0f, 0f), new Vector2(1f, 1f),
                        new Vector2(10f, 52f), new Vector2(-10f, -10f));
                    e.Thumb = pic.gameObject.AddComponent<Image>();
                    e.Thumb.preserveAspect = true;
                    e.Thumb.raycastTarget = false;
                    // Transparent until Finish assigns a thumbnail sprite.
                    e.Thumb.color = new Color(1f, 1f, 1f, 0f);          // empty until the file has been read
                    UI.Theme.Label(UI.Theme.Rect("Name", cell, new Vector2(0f, 0f), new Vector2(1f, 0f),
                        new Vector2(8f, 26f), new Vector2(-8f, 50f)), e.Name, 14f, UI.Theme.Text, TextAlignmentOptions.Center);
                    e.Info = UI.Theme.Label(UI.Theme.Rect("Info", cell, new Vector2(0f, 0f), new Vector2(1f, 0f),
                        new Vector2(6f, 4f), new Vector2(-6f, 26f)), "loading…", 12f, UI.Theme.TextDim, TextAlignmentOptions.Center);
                    var b = cell.gameObject.AddComponent<Button>();
                    b.targetGraphic = e.Frame;
                    // Each listener needs its own reference to this entry.
                    Entry captured = e;
                    b.onClick.AddListener(() => Select(captured));
                    entries.Add(e);
                }
                selected = null;
                head.text = $"Pictures in <color=#F5CC73>BepInEx/config/Ixrilio/Sails</color> ({entries.Count}). PNG or JPG; the ship gets at most 256 KB and 1024 px. "
                    + "Bigger pictures, like phone photos, are shrunk to 1024 px automatically when they then fit. "
                    + "Your ship's colours are kept; everyone sees the sail.";
                status.text = entries.Count == 0 ? "No pictures yet: press Open folder, copy PNG/JPG files in, then Refresh." : "Pick a picture.";
                Buttons();
            }

            private static void Select(Entry e)
            {
                // Queued or reading entries cannot be selected yet; refused ones show their reason
                // instead.
                if (e.State != 2)
                { status.text = e.State == 3 ? $"{e.Name}: {e.Note}" : $"{e.Name} is still loading…"; return; }
                selected = e;
                foreach (var x in entries) if (x.Frame != null) x.Frame.color = x == e ? UI.Theme.Gold : Color.white;
                status.text = $"{e.Name}: {e.Note}";
                Buttons();
            }

            private static void Buttons()
            {
                // Apply is clickable only for a loaded entry with something to send.
                if (applyBtn != null) UI.Widgets.SetInteractable(applyBtn, selected != null && selected.Payload != null);
            }

            private static void ApplySelected()
            {
                if (selected?.Payload != null) Send(selected.Payload, "Sail picture: " + selected.Name);
            }

            /// <summary>Keeps the current hull/trim/shield colours and just changes the sail.</summary>
            private static void Send(byte[] img, string done)
            {
                // Closes the window if the ship object or its network view has gone.
                if (ship == null || ship.GetComponent<ZNetView>() is var nv && (nv == null || !nv.IsValid()))
                { Util.Msg("The ship is gone", true); Close(); return; }
                // The player must still be on or steering the ship the window was opened for.
                if (CurrentShip() != ship) { Util.Msg("Stand on or steer this ship", true); return; }
                if (!PrivateArea.CheckAccess(ship.transform.position, 0f, true, false)) return;

                // Example: last send at 100 s, now 102 s, gives a wait of 3 s and "Please wait 3
                // s". This local cooldown comes before the owner's own per-sender check.
                float wait = CooldownSec - (Time.realtimeSinceStartup - lastSend);
                if (wait > 0f) { status.text = $"Please wait {Mathf.CeilToInt(wait)} s before changing the sail again."; return; }
                if (img.Length > MaxBytes) { status.text = "Too big to send"; return; }

                ZDO z = ship.GetComponent<ZNetView>().GetZDO();
                // Re-sends the colours already on the ZDO so only the sail changes; a stored value
                // that fails ValidHex is sent as empty, meaning "keep".
                string Keep(string key) { string v = z.GetString(key, ""); return ValidHex(v) ? v : ""; }
                var pkg = new ZPackage();
                pkg.Write(Keep(ZHull));
                pkg.Write(Keep(ZTrim));
                pkg.Write(Keep(ZShield));
                pkg.Write(Keep(ZSail));
                pkg.Write(img);
                ship.GetComponent<ZNetView>().InvokeRPC(RpcStyle, pkg);
                // Starts the local cooldown once the RPC is sent, whether or not the owner accepts
                // it.
                lastSend = Time.realtimeSinceStartup;
                Util.Msg(done, true);
                status.text = $"{done} (sent to the ship's owner)";
                Plugin.Log.LogInfo($"[Shipwright] picker sent {img.Length / 1024f:0.#} KB to ship {z.m_uid}");
            }

            private static void OpenFolder()
            {
                try
                {
                    EnsureReadme();
                    // The trailing separator marks the path as a folder before it becomes a file
                    // URI for Application.OpenURL.
                    Application.OpenURL(new Uri(SailDir + Path.DirectorySeparatorChar).AbsoluteUri);
                    status.text = "Opened " + SailDir;
                }
                catch (Exception ex) { status.text = "Can't open the folder: " + ex.Message; }
            }

            // ---------------------------------------------------------------------
            // Loading, one at a time, only for cells the player can see.

            private static bool Visible(RectTransform cell)
            {
                // Unity fills corners as bottom-left, top-left, top-right, bottom-right, so index
                // 0 is the bottom and 1 the top.
                var c = new Vector3[4];
                var v = new Vector3[4];
                cell.GetWorldCorners(c);
                viewport.GetWorldCorners(v);
                // Only vertical overlap matters because the grid scrolls up and down: a cell whose
                // bottom is below the viewport's top and whose top is above its bottom is visible.
                return c[0].y <= v[1].y && c[1].y >= v[0].y;    // some of the cell is on screen
            }

            /// <summary>
            /// Called once a frame by Ticker. Each call either finishes one completed read, waits
            /// while a read is running, or starts one new read.
            /// </summary>
            private static void Step()
            {
                // A finishing read first: decode, then let any other finished read wait its turn next frame.
                foreach (var e in entries)
                    if (e.State == 1 && e.Read != null && e.Read.IsCompleted)
                    { Finish(e); return; }
                // One read at a time keeps at most one file's bytes in flight and one decode per
                // frame.
                if (entries.Any(e => e.State == 1)) return; // one at a time, and each decode comes to us as a main-thread job

                // The first queued cell in list order that is on screen goes next; cells scrolled
                // out of view stay queued.
                foreach (var e in entries)
                {
                    if (e.State != 0 || e.Cell == null || !Visible(e.Cell)) continue;
                    // Too-large files are refused from their listed size without being read, one
                    // per frame.
                    if (e.Size > MaxSourceBytes) { Refuse(e, $"file too big ({e.Size / 1048576f:0.#} MB, max {MaxSourceBytes >> 20} MB)"); return; }
                    string path = e.Path;
                    e.State = 1;
                    // The worker thread only reads the file; decoding and thumbnails happen later
                    // in Finish on the main thread.
                    e.Read = Task.Run(() => File.ReadAllBytes(path)); // the disk part only; never touches Unity objects
                    return;
                }
            }

            private static void Refuse(Entry e, string why)
            {
                // A refused entry keeps no payload and cannot be selected or applied.
                e.State = 3; e.Note = why; e.Payload = null; e.Read = null;
                if (e.Group != null) e.Group.alpha = 0.45f;
                if (e.Info != null) { e.Info.text = why; e.Info.color = UI.Theme.BadWorld; }
                // A thumbnail that already exists stays visible under the 45 % fade; otherwise the
                // picture area stays empty.
                if (e.Thumb != null && e.Sprite == null) e.Thumb.color = new Color(1f, 1f, 1f, 0f);
            }

            /// <summary>The read finished: check what it is, make a grid thumbnail, and decide what Apply will send.</summary>
            private static void Finish(Entry e)
            {
                byte[] data = null;
                // Task.Result wraps a read error in an AggregateException, so the inner
                // exception's message is shown.
                try { data = e.Read.Result; }
                catch (Exception ex) { Refuse(e, "can't read: " + (ex.InnerException ?? ex).Message); return; }
                e.Read = null;

                if (!ImageHeader.Size(data, out int w, out int h)) { Refuse(e, "not a PNG or JPG"); return; }
                e.W = w; e.H = h;
                // Checked from the header before decoding, so a picture wider or taller than 8192
                // px is never decoded in full.
                if (w > MaxSourcePx || h > MaxSourcePx) { Refuse(e, $"too large ({w}×{h} px, max {MaxSourcePx} px)"); return; }

                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                try
                {
                    if (!ImageConversion.LoadImage(tex, data)) { Refuse(e, "can't decode this picture"); return; }
                    tex.filterMode = FilterMode.Bilinear;
                    tex.wrapMode = TextureWrapMode.Clamp;

                    // The grid keeps only this 160 px copy with alpha; the full decode is
                    // destroyed in the finally below.
                    e.Tex = Shrink(tex, ThumbPx, true);            // always small: never the full-size decode
                    e.Sprite = Sprite.Create(e.Tex, new Rect(0, 0, e.Tex.width, e.Tex.height), new Vector2(0.5f, 0.5f));
                    e.Thumb.sprite = e.Sprite;
                    e.Thumb.color = Color.white;

                    if (data.Length <= MaxBytes && w <= MaxPx && h <= MaxPx)
                    {
                        // Fits every limit, so the original bytes are sent as they are.
                        e.Payload = data;               // the file itself, byte for byte: no re-encode, no quality loss
                        e.Note = $"{w}×{h} px, {data.Length / 1024f:0} KB: sent as is";
                    }
                    else
                    {
                        // Too big to send as is: shrink it and re-save in the native format.
                        Texture2D small = Shrink(tex, MaxPx, ImageHeader.IsPng(data));
                        byte[] re = null;
                        string how = "";
                        try
                        {
                            // PNG sources try PNG first. If that is still over MaxBytes, or the
                            // source was JPG, JPG is tried at 90, 82, 74 and 66 % quality until a
                            // result fits; the 66 % result is checked only after the loop.
                            if (ImageHeader.IsPng(data)) { re = small.EncodeToPNG(); how = "PNG"; }
                            foreach (int q in new[] { 90, 82, 74, 66 })
                            {
                                if (re != null && re.Length <= MaxBytes) break;
                                re = small.EncodeToJPG(q); how = $"JPG {q} %";
                            }
                        }
                        finally { UnityEngine.Object.Destroy(small); }

                        // These sizes only feed the note. Example: 4000×3000 gives k = 0.256 and
                        // 1024×768; a picture already within 1024 px but too heavy keeps its own
                        // size.
                        int sw = Mathf.Min(w, MaxPx), sh = h;
                        if (w > MaxPx || h > MaxPx) { float k = MaxPx / (float)Mathf.Max(w, h); sw = Mathf.Max(1, Mathf.RoundToInt(w * k)); sh = Mathf.Max(1, Mathf.RoundToInt(h * k)); }
                        if (re == null || re.Length > MaxBytes)
                        { Refuse(e, $"still {(re != null ? re.Length : 0) / 1024} KB after shrinking (max {MaxBytes / 1024} KB)"); return; }
                        e.Payload = re;
                        e.Note = $"{w}×{h} px, {data.Length / 1024f:0} KB → shrunk to {sw}×{sh} {how}, {re.Length / 1024f:0} KB";
                    }

                    e.State = 2;
                    // The cell shows the real size and KB when sent as is, otherwise
                    // "auto-shrunk".
                    e.Info.text = e.Payload == data ? $"{w}×{h} · {data.Length / 1024f:0} KB" : $"{w}×{h} → auto-shrunk";
                    e.Info.color = UI.Theme.TextDim;
                }
                catch (Exception ex) { Refuse(e, "error: " + ex.Message); }
                finally { UnityEngine.Object.Destroy(tex); }
            }

            /// <summary>Shrinks on the GPU so the longest side is at most maxPx: repeated halving blits, one last blit to the exact size, then a read-back.</summary>
            private static Texture2D Shrink(Texture2D src, int maxPx, bool alpha)
            {
                // Example: 4000×3000 with maxPx 1024 gives scale 0.256 and a target of 1024×768.
                // Pictures already within maxPx keep scale 1 and are copied at their own size.
                int w = src.width, h = src.height;
                float scale = Mathf.Min(1f, maxPx / (float)Mathf.Max(w, h));
                int dw = Mathf.Max(1, Mathf.RoundToInt(w * scale)), dh = Mathf.Max(1, Mathf.RoundToInt(h * scale));

                // Halve while a whole halving still lands at or above the target, then one filtered blit down to the exact size.
                var prev = RenderTexture.active;
                var made = new List<RenderTexture>();
                Texture cur = src;
                int cw = w, ch = h;
                try
                {
                    // For 4000×3000 → 1024×768 it halves once to 2000×1500; 1000×750 would fall
                    // below the target, so the final blit goes straight from 2000×1500 to
                    // 1024×768.
                    while (cw / 2 >= dw && ch / 2 >= dh && cw / 2 > 0 && ch / 2 > 0)
                    {
                        cw /= 2; ch /= 2;
                        RenderTexture rt = RenderTexture.GetTemporary(cw, ch, 0, RenderTextureFormat.ARGB32);
                        rt.filterMode = FilterMode.Bilinear;
                        Graphics.Blit(cur, rt);
                        made.Add(rt);
                        cur = rt;
                    }
                    RenderTexture last = RenderTexture.GetTemporary(dw, dh, 0, RenderTextureFormat.ARGB32);
                    made.Add(last);
                    Graphics.Blit(cur, last);
                    RenderTexture.active = last;
                    // RGB24 is used when alpha is not needed. ReadPixels copies from the active
                    // render texture, which is why it is set to the final target just above.
                    Texture2D outTex = new Texture2D(dw, dh, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, false);
                    outTex.ReadPixels(new Rect(0f, 0f, dw, dh), 0, 0);
                    outTex.Apply(false);
                    return outTex;
                }
                finally
                {
                    RenderTexture.active = prev;
                    // Every temporary render texture, including the final one, goes back to the
                    // pool; only outTex outlives the call.
                    foreach (var rt in made) RenderTexture.ReleaseTemporary(rt);
                }
            }

            // ---------------------------------------------------------------------

            /// <summary>Drives reads and owns the close keys for the picker window.</summary>
            private class Ticker : MonoBehaviour
            {
                private void Update()
                {
                    if (!IsOpen) return;
                    if (ZInput.GetKeyDown(KeyCode.Escape, false))
                    { Close(); UI.SettingsPanel.SwallowEscapeFrame = Time.frameCount; return; }
                    Player p = Player.m_localPlayer;
                    // Closes when the player is missing or dead, or no longer on the ship the
                    // window was opened for.
                    if (p == null || p.IsDead() || ship == null || CurrentShip() != ship) { Close(); return; }
                    // A failing step is logged, and the window stays open for the next frame.
                    try { Step(); }
                    catch (Exception ex) { Plugin.Log.LogWarning($"[Shipwright] picker: {ex.Message}"); }
                }
                /// <summary>
                /// Frees the entries if the window object is ever destroyed.
                /// </summary>
                private void OnDestroy() { Free(); }
            }
        }
    }
}
