/*
 * Lets players dye gear, and shows that dye on every copy of a player. The Dye Table window
 * (Panel) gathers the dyeable items in the local bag, or takes a saddled mount from TamerModule.
 * It decodes the target's stored code into a working Dye, lets swatch buttons change single
 * regions, and on Apply writes the encoded text into the item's custom data or sends it to the
 * mount. WornLook sits on each player. Once a second it publishes the local player's worn codes
 * into that player's zdo, then reads the codes back from the zdo and repaints the matching
 * equipment instances with recoloured textures. The Harmony patches attach WornLook when a player
 * wakes and place the window's opener button under the inventory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Dye your gear. The Dye Table window (a button on the inventory) colours an item's four regions
    /// (<see cref="DyeRegions.Names"/>: main, cloth, metal, details). The dye is kept in the item's own data
    /// (HF_Dye) as the text <see cref="Encode"/> writes; worn gear shows it through <see cref="WornLook"/>,
    /// and a saddle takes its dye onto the mount that wears it,
    /// where the Tamer's saddle look <see cref="Decode"/>s it and <see cref="DyeRegions.Recolor"/>s the
    /// saddle. Opened while riding or looking at a saddled mount, the window dyes that mount's saddle.
    /// </summary>
    public class DyeModule : Core.Module
    {
        public override string Name => "Dye";
        public override string DisplayName => "Dye Table";
        public override string Description => "Dye your gear: the Dye Table window (a button on the inventory) colours an item's main, cloth, metal and detail regions; a dyed saddle shows its colours on the mount";

        internal const string DyeKey = "HF_Dye";
        /// <summary>
        /// Set by OnEnable and OnDisable; the inventory Tick reads it to decide whether the opener
        /// button is shown.
        /// </summary>
        private static bool on;

        protected override void BindOptions() { }
        protected override void OnEnable() { on = true; }
        protected override void OnDisable()
        {
            // Disabling closes the window and hides the opener, so no dye UI stays on screen while
            // the module is off.
            on = false;
            Panel.Close();
            if (opener != null) opener.SetActive(false);
        }

        /// <summary>One region's colour: the dye's hue and saturation, and V scaling the pixel's own value.</summary>
        public struct Tint
        {
            /// <summary>
            /// False means the region keeps its own colour; default(Tint) is unset, which is what
            /// the None button stores.
            /// </summary>
            public bool IsSet;
            /// <summary>
            /// After Encode or Decode, H and S lie in 0..1 and V in 0..2; a swatch picked in the
            /// window sets V to at least 0.3.
            /// </summary>
            public float H, S, V;
        }

        /// <summary>A dye: one tint per region.</summary>
        public class Dye
        {
            /// <summary>
            /// Indexed in DyeRegions order, one tint per region.
            /// </summary>
            public Tint[] Regions = new Tint[DyeRegions.Count];

            public bool Any
            {
                get
                {
                    foreach (Tint t in Regions) if (t.IsSet) return true;
                    return false;
                }
            }
        }

        /// <summary>"h;s;v" for each region in order, joined by '|', a region without colour left empty; ""
        /// for no dye. This is the form SaddleRules.ValidDye accepts.</summary>
        public static string Encode(Dye d)
        {
            // No set region gives "", which Apply takes as "wash the dye out".
            if (d == null || !d.Any) return "";
            var parts = new string[DyeRegions.Count];
            for (int r = 0; r < DyeRegions.Count; r++)
            {
                Tint t = d.Regions[r];
                // At most three decimals and always a dot. For example H=0.5, S=1, V=0.3 gives
                // "0.5;1;0.3". An unset region leaves its slot empty, so only the first of four
                // regions set gives "0.5;1;0.3|||".
                parts[r] = t.IsSet ? string.Format(CultureInfo.InvariantCulture, "{0:0.###};{1:0.###};{2:0.###}",
                    Mathf.Clamp01(t.H), Mathf.Clamp01(t.S), Mathf.Clamp(t.V, 0f, 2f)) : "";
            }
            return string.Join("|", parts);
        }

        /// <summary>The dye a code stands for; a region it cannot read stays without colour.</summary>
        public static Dye Decode(string code)
        {
            var d = new Dye();
            if (string.IsNullOrEmpty(code)) return d;
            string[] parts = code.Split('|');
            // A code with fewer parts leaves the later regions unset, and extra parts are ignored.
            // An empty part splits into one field, fails the count of three, and stays unset.
            for (int r = 0; r < DyeRegions.Count && r < parts.Length; r++)
            {
                string[] v = parts[r].Split(';');
                // Values are clamped again, so a code made outside Encode still lands in the same
                // ranges.
                if (v.Length == 3 && Num(v[0], out float h) && Num(v[1], out float s) && Num(v[2], out float val))
                    d.Regions[r] = new Tint { IsSet = true, H = Mathf.Clamp01(h), S = Mathf.Clamp01(s), V = Mathf.Clamp(val, 0f, 2f) };
            }
            return d;
        }

        private static bool Num(string s, out float f) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f);

        public static bool PanelOpen => Panel.IsOpen;

        /// <summary>
        /// The inventory's Dye Table button; it is rebuilt whenever the inventory's player panel is
        /// a different object.
        /// </summary>
        private static GameObject opener;

        /// <summary>The Dye Table window: the item (or mount) being dyed, a row of colours per region, Apply.</summary>
        public static class Panel
        {
            /// <summary>
            /// Twelve swatches, laid out six to a row for each region.
            /// </summary>
            private static readonly Color[] Swatches =
            {
                new Color32(224, 69, 58, 255), new Color32(255, 154, 60, 255), new Color32(232, 186, 92, 255), new Color32(90, 209, 138, 255),
                new Color32(46, 125, 50, 255), new Color32(79, 195, 247, 255), new Color32(106, 123, 255, 255), new Color32(176, 124, 255, 255),
                new Color32(141, 110, 99, 255), new Color32(158, 158, 158, 255), new Color32(58, 58, 58, 255), new Color32(245, 245, 245, 255),
            };

            private static RectTransform win;
            private static GearWindow.Cell box;
            private static TextMeshProUGUI what;
            private static readonly TextMeshProUGUI[] shown = new TextMeshProUGUI[DyeRegions.Count];
            private static readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            /// <summary>
            /// Mount and pick are alternative targets. When mount is set it wins in Load, Apply and
            /// Refresh.
            /// </summary>
            private static Tameable mount;
            private static ItemDrop.ItemData pick;
            private static int index;
            /// <summary>
            /// Unsaved edits; nothing is stored until Apply.
            /// </summary>
            private static Dye work = new Dye();

            public static bool IsOpen => win != null && win.parent.gameObject.activeSelf;

            /// <summary>Empties the chosen-item box; true when it held something.</summary>
            public static bool DropPick()
            {
                // False when the window is closed or nothing is chosen. Otherwise the target and
                // the working dye are cleared.
                if (!IsOpen || (pick == null && mount == null)) return false;
                pick = null;
                mount = null;
                work = new Dye();
                Refresh();
                return true;
            }

            internal static void Open()
            {
                Player p = Player.m_localPlayer;
                if (p == null) return;
                if (win == null) Build();
                // The list is a snapshot of the bag taken at open time; later inventory changes
                // are not seen until the window is opened again.
                items.Clear();
                foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                    if (Dyeable(it)) items.Add(it);
                mount = TamerModule.MountToDye(p);
                index = 0;
                // A mount given by TamerModule takes precedence, and pick stays null; otherwise
                // the first dyeable item is chosen, or nothing if the bag has none.
                pick = mount == null && items.Count > 0 ? items[0] : null;
                Load();
                win.parent.gameObject.SetActive(true);
                UiTween.PanelOpened();
                UiFocus.Grab();
            }

            internal static void Close()
            {
                if (win != null) win.parent.gameObject.SetActive(false);
                pick = null;
                mount = null;
            }

            // Worn gear, weapons and shields (WeaponRules.CanDye) and saddles.
            private static bool Dyeable(ItemDrop.ItemData it)
            {
                // The four armour types are always dyeable; every other type depends on the weapon
                // and saddle rules.
                switch (it.m_shared.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Helmet:
                    case ItemDrop.ItemData.ItemType.Chest:
                    case ItemDrop.ItemData.ItemType.Legs:
                    case ItemDrop.ItemData.ItemType.Shoulder:
                        return true;
                }
                return WeaponRules.CanDye(it) || SaddleRules.IsSaddleName(it.m_shared.m_name);
            }

            private static void Load()
            {
                // Reads the current code from the mount or from the item's data; a missing code
                // decodes to an all-unset Dye.
                string code = mount != null ? TamerModule.MountDyeCode(mount)
                    : pick != null && pick.m_customData.TryGetValue(DyeKey, out string c) ? c : "";
                work = Decode(code);
                Refresh();
            }

            private static void Step(int d)
            {
                if (items.Count == 0) return;
                mount = null;
                // The arrows leave the saddle and step through the bag, wrapping around. With 3
                // items at index 0, Step(-1) gives (0-1+3)%3 = 2. When nothing is picked, either
                // arrow starts at 0.
                index = pick == null ? 0 : (index + d + items.Count) % items.Count;
                pick = items[index];
                Load();
            }

            private static void Apply()
            {
                string code = Encode(work);
                if (mount != null) TamerModule.SendMountDye(mount, code);
                else if (pick != null)
                {
                    // An empty code removes the key instead of storing "", so a washed item
                    // carries no dye entry.
                    if (code.Length == 0) pick.m_customData.Remove(DyeKey);
                    else pick.m_customData[DyeKey] = code;
                }
                else return;
                Util.Msg(code.Length == 0 ? "Dye washed out" : "Dyed", false);
                // Reached only when a mount or a pick is set, so the pick branch has an item to
                // name.
                Plugin.Log.LogInfo($"[Dye] {(mount != null ? "saddle of " + Util.PrefabName(mount.gameObject) : Util.Loc(pick.m_shared.m_name))}: {(code.Length == 0 ? "none" : code)}");
            }

            private static void Build()
            {
                // Close is passed as the window's close action, so closing it also clears the
                // target.
                win = PlainWindow.Make("HF_DyePanel", "DYE TABLE", "Dye", new Vector2(640f, 520f), 30005, Close);
                GearWindow.Btn(win, "HF_DyeW_L", "<", 30f, 80f, 40f, 64f, () => Step(-1));
                box = GearWindow.MakeCell(win, "Chosen", 80f, 76f, 72f, () => DropPick());
                GearWindow.Btn(win, "HF_DyeW_R", ">", 162f, 80f, 40f, 64f, () => Step(1));
                what = GearWindow.Text(win, "What", 220f, 86f, 390f, 60f, 17f, Theme.Text);
                for (int r = 0; r < DyeRegions.Count; r++)
                {
                    // Copies of the loop variables, so each button's lambda keeps its own region
                    // and colour.
                    int region = r;
                    float y = 170f + r * 76f;
                    GearWindow.Text(win, "Name" + r, 30f, y, 120f, 24f, 16f, Theme.Gold).text = DyeRegions.Names[r];
                    GearWindow.Text(win, "Hint" + r, 30f, y + 24f, 150f, 40f, 12f, Theme.TextDim).text = DyeRegions.Hints[r];
                    shown[r] = GearWindow.Text(win, "Now" + r, 30f, y + 50f, 150f, 20f, 12f, Theme.Text);
                    for (int i = 0; i < Swatches.Length; i++)
                    {
                        Color c = Swatches[i];
                        // Column i%6 and row i/6. Swatch 7 sits at x=190+34=224, one row (34)
                        // below the region's first row.
                        var b = GearWindow.Btn(win, "HF_Dye_" + r + "_" + i, "", 190f + (i % 6) * 34f, y + (i / 6) * 34f, 30f, 30f, () => Set(region, c));
                        b.GetComponent<UnityEngine.UI.Image>().color = c;
                    }
                    GearWindow.Btn(win, "HF_Dye_" + r + "_none", "None", 400f, y, 80f, 30f, () => { work.Regions[region] = default; Refresh(); });
                }
                GearWindow.Btn(win, "Apply", "Apply", 440f, 460f, 170f, 40f, Apply);
            }

            private static void Set(int region, Color c)
            {
                Color.RGBToHSV(c, out float h, out float s, out float v);
                // The value is floored at 0.3: the grey 58,58,58 has v≈0.227 and is stored as 0.3.
                work.Regions[region] = new Tint { IsSet = true, H = h, S = s, V = Mathf.Max(0.3f, v) };
                Refresh();
            }

            private static void Refresh()
            {
                if (win == null) return;
                box.Show(pick);
                what.text = mount != null ? "The saddle on your " + Util.PrefabName(mount.gameObject)
                    : pick != null ? Util.Loc(pick.m_shared.m_name)
                    : items.Count == 0 ? "Nothing in your bag takes a dye" : "Choose an item with the arrows";
                for (int r = 0; r < DyeRegions.Count; r++)
                {
                    Tint t = work.Regions[r];
                    shown[r].text = t.IsSet ? "dyed" : "its own colour";
                    // The preview clamps V to 1, since a decoded V can reach 2.
                    shown[r].color = t.IsSet ? Color.HSVToRGB(t.H, t.S, Mathf.Clamp01(t.V)) : Theme.TextDim;
                }
            }
        }

        /// <summary>Shows the dye of a player's worn armour on its instances. The wearer publishes each worn
        /// item's code in its own zdo, so every client recolours that player's gear alike.</summary>
        internal sealed class WornLook : MonoBehaviour
        {
            static readonly int MainTex = Shader.PropertyToID("_MainTex");
            /// <summary>
            /// Types, Keys and parts share one order: 0 helmet, 1 chest, 2 legs, 3 shoulder.
            /// bodyInst starts at chest, hence s-1 below.
            /// </summary>
            static readonly ItemDrop.ItemData.ItemType[] Types =
                { ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder };
            static readonly string[] Keys = { "HF_HelmetDye", "HF_ChestDye", "HF_LegsDye", "HF_ShoulderDye" };
            static readonly AccessTools.FieldRef<VisEquipment, GameObject> helmetInst = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_helmetItemInstance");
            static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>>[] bodyInst =
            {
                AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_chestItemInstances"),
                AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_legItemInstances"),
                AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_shoulderItemInstances"),
            };

            /// <summary>
            /// Applied, For and Size record what was last painted: the code, a hash of the instance
            /// ids, and the texture size. A repaint happens only when one of them changes.
            /// </summary>
            sealed class Part
            {
                public string Applied;
                public int For, Size;
                public List<Texture> Made = new List<Texture>();
                // Material copies given to the instance's renderers, which this component must destroy.
                public readonly List<Material> Own = new List<Material>();
            }

            readonly Part[] parts = { new Part(), new Part(), new Part(), new Part() };
            Player p;
            ZNetView nv;
            VisEquipment ve;
            /// <summary>
            /// Time of the next check, kept per component.
            /// </summary>
            float next;

            void Awake()
            {
                p = GetComponent<Player>();
                nv = GetComponent<ZNetView>();
                ve = GetComponent<VisEquipment>();
            }

            void Update()
            {
                // Checks once a second; the saddle look keeps the same pace.
                if (Time.time < next || nv == null || !nv.IsValid() || ve == null) return;
                next = Time.time + 1f;
                try
                {
                    ZDO z = nv.GetZDO();
                    bool mine = p == Player.m_localPlayer;
                    if (mine) Publish(z);
                    // The texture size can differ for the local player and for others, and a
                    // change of it forces a repaint.
                    int size = DyeRegions.SizeFor(mine);
                    for (int s = 0; s < parts.Length; s++)
                    {
                        // The helmet is a single instance, wrapped in a list. The body lists are
                        // copied, so RemoveAll never changes VisEquipment's own list.
                        List<GameObject> worn = s == 0 ? new List<GameObject> { helmetInst(ve) } : new List<GameObject>(bodyInst[s - 1](ve) ?? new List<GameObject>());
                        worn.RemoveAll(g => g == null);
                        int id = 0;
                        // Combines the ids in order; it changes when the game swaps instances, and
                        // an empty slot gives 0.
                        foreach (GameObject go in worn) id = id * 31 + go.GetInstanceID();
                        string code = z.GetString(Keys[s], "");
                        // A code that fails the saddle rule's check is treated as no dye, so
                        // malformed zdo text paints nothing.
                        if (!SaddleRules.ValidDye(code)) code = "";
                        Part part = parts[s];
                        if (code == part.Applied && id == part.For && size == part.Size) continue;
                        // The flag says the instances changed, so material copies made for the old
                        // ones are dropped.
                        Paint(part, worn, code, size, id != part.For);
                        part.Applied = code;
                        part.For = id;
                        part.Size = size;
                    }
                }
                catch (Exception e) { Diag.Quiet("Dye.WornLook", e); }
            }

            // The local player's worn items' codes, kept in its zdo for every client to read.
            void Publish(ZDO z)
            {
                var codes = new string[Keys.Length];
                foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
                {
                    // Equipped items outside the four armour types give -1 and are skipped. Slots
                    // with no dyed item stay null and are published as "".
                    int s = Array.IndexOf(Types, it.m_shared.m_itemType);
                    if (s >= 0 && it.m_customData.TryGetValue(DyeKey, out string c)) codes[s] = c;
                }
                for (int s = 0; s < Keys.Length; s++)
                    if (z.GetString(Keys[s], "") != (codes[s] ?? "")) z.Set(Keys[s], codes[s] ?? "");
            }

            void Paint(Part part, List<GameObject> worn, string code, int size, bool replaced)
            {
                // Last paint's textures are released only at the end, after every material points at its new one.
                List<Texture> old = part.Made;
                // The previous textures stay alive until every material has been pointed at its
                // new texture.
                part.Made = new List<Texture>();
                // The game replaced the instance: the copies made for the old one go with it.
                if (replaced)
                {
                    foreach (Material m in part.Own) if (m != null) Destroy(m);
                    part.Own.Clear();
                }
                Dye dye = Decode(code);
                foreach (GameObject go in worn)
                    foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                    {
                        // Particle, trail and line renderers are not recoloured.
                        if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                        Material[] mats = r.sharedMaterials;
                        for (int i = 0; i < mats.Length; i++)
                        {
                            if (mats[i] == null || !mats[i].HasProperty(MainTex)) continue;
                            // Original maps a texture this code made back to its source. An
                            // unpainted material gives shown == tex.
                            Texture shown = mats[i].GetTexture(MainTex), tex = DyeRegions.Original(shown);
                            Texture metal = mats[i].HasProperty("_MetallicGlossMap") ? mats[i].GetTexture("_MetallicGlossMap") : null;
                            // Recolours only when some region is dyed, the source texture is
                            // known, and the analysis of the texture finds a region the dye
                            // touches.
                            Texture2D recoloured = dye.Any && tex != null && DyeRegions.Affects(DyeRegions.Analyse(tex, metal), dye) ? DyeRegions.Recolor(tex, metal, dye, size) : null;
                            // Undyed regions and never painted materials are left as they are.
                            if (recoloured == null && shown == tex) continue;
                            // The first paint gives the renderer its own copies, so others wearing the item keep theirs.
                            if (!part.Own.Contains(mats[i])) { mats = r.materials; part.Own.AddRange(mats); }
                            // With no recolour, the original texture is put back, undoing an
                            // earlier paint.
                            mats[i].SetTexture(MainTex, recoloured != null ? recoloured : tex);
                            if (recoloured != null) part.Made.Add(recoloured);
                        }
                    }
                // Released only now; no material still shows these textures.
                foreach (Texture t in old) DyeRegions.Release(t);
            }

            void OnDestroy()
            {
                // Frees every texture made and every material copied for this player.
                foreach (Part part in parts)
                {
                    foreach (Texture t in part.Made) DyeRegions.Release(t);
                    foreach (Material m in part.Own) if (m != null) Destroy(m);
                }
            }
        }

        [HarmonyPatch]
        private static class Patches
        {
            // Every player gets the look that shows its worn gear's dye, as a tame gets its saddle's.
            [HarmonyPostfix, HarmonyPatch(typeof(Character), "Awake")]
            private static void Wear(Character __instance)
            {
                try
                {
                    // Only players that have VisEquipment, and never twice on the same object.
                    if (__instance is Player && __instance.GetComponent<VisEquipment>() != null && __instance.GetComponent<WornLook>() == null)
                        __instance.gameObject.AddComponent<WornLook>();
                }
                catch (Exception e) { Diag.Quiet("Dye.Wear", e); }
            }

            // The Dye Table button under the inventory; the window closes the inventory and takes its place.
            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "Update")]
            private static void Tick(InventoryGui __instance)
            {
                try
                {
                    bool show = on && InventoryGui.IsVisible() && __instance.m_player != null;
                    if (!show) { if (opener != null && opener.activeSelf) opener.SetActive(false); return; }
                    // Built on first show, and built again when the player panel is a new object.
                    if (opener == null || opener.transform.parent != __instance.m_player)
                    {
                        if (opener != null) UnityEngine.Object.Destroy(opener);
                        RectTransform rt = Theme.Rect("HF_Dye_Open", __instance.m_player);
                        rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
                        rt.pivot = new Vector2(1f, 1f);
                        rt.anchoredPosition = new Vector2(0f, -6f);
                        rt.sizeDelta = new Vector2(140f, 34f);
                        // The button hides the inventory first, then opens the dye window in its
                        // place.
                        Widgets.Button(rt, "Dye Table", () => { InventoryGui.instance?.Hide(); Panel.Open(); }, 15f);
                        opener = rt.gameObject;
                    }
                    if (!opener.activeSelf) opener.SetActive(true);
                }
                catch (Exception e) { Diag.Quiet("Dye.Tick", e); }
            }
        }
    }
}
