using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using Ixrilio.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Ixrilio.Modules
{
    /// <summary>Place a trader NPC you've found: Haldor, Hildir or the Bog Witch, with their
    /// full trade list (location assets). "Found" means you've talked to the trader or come
    /// near them in the world. You must find each one before you can build it; the flag is
    /// per character.</summary>
    public class TraderStallModule : Module
    {
        /// <summary>
        /// The full key is this prefix plus Who, spaces kept, so each trader has its own entry in
        /// the player's custom data and the flag stays per character.
        /// </summary>
        const string MetKey = "HF_MetTrader_";
        class Kind
        {
            public string Id, Who, Match, Loc;                 // Match = prefab/object name fragment; Loc = location asset
            public ModOption<string> Cost;
            public string DefCost;
        }
        static readonly Kind[] Kinds = new Kind[]
        {
            new Kind { Id = "HF_Stall_Haldor", Who = "Haldor", Match = "vendor", Loc = "Vendor_BlackForest", DefCost = "FineWood:10,Coins:500" },
            new Kind { Id = "HF_Stall_Hildir", Who = "Hildir", Match = "hildir", Loc = "Hildir_camp", DefCost = "FineWood:10,Coins:1000" },
            new Kind { Id = "HF_Stall_BogWitch", Who = "Bog Witch", Match = "bogwitch", Loc = "BogWitch_Camp", DefCost = "FineWood:10,Coins:1500" },
        };
        /// <summary>How close you must come to a trader to "find" them.</summary>
        static ModOption<float> DiscoverRange;

        public override string Name => "TraderStalls";
        public override string DisplayName => "Placeable Traders";
        public override string Description => "Place Haldor, Hildir or the Bog Witch (same wares and prices); each unlocks once you've found them";

        protected override void BindOptions()
        {
            // Substring(9) strips the 9-character "HF_Stall_" prefix, so "HF_Stall_Hildir" gives
            // the option name "HildirTraderCost".
            foreach (var k in Kinds)
                k.Cost = Options.Bind(Name, k.Id.Substring(9) + "TraderCost", k.DefCost,
                    "Cost to place " + k.Who);
            DiscoverRange = Options.Bind(Name, "DiscoverRange", 20f,
                "You 'find' a trader by coming this close to them (or trading); that unlocks placing them", false, 5f, 60f);
        }

        protected override void OnEnable()
        {
            foreach (var kind in Kinds)
            {
                // The Build and Cost lambdas capture this per-iteration local, so each piece keeps
                // its own kind.
                var k = kind;
                PieceKit.Add(new PieceKit.Def
                {
                    Prefab = k.Id, Build = () => BuildTrader(k), Cost = () => k.Cost.Value,
                    Station = "piece_workbench", IconItem = "Coins", Enabled = () => Enabled.Value,
                });
            }
            // The scanner lives on the plugin object; OnDisable removes it again.
            Plugin.Instance.gameObject.AddComponent<Finder>();
        }

        protected override void OnDisable()
        {
            var f = Plugin.Instance.GetComponent<Finder>();
            if (f) Object.Destroy(f);
        }

        static bool Met(Player p, Kind k)
        {
            // Only the key's presence counts as met; the stored value is never read.
            return p != null && p.m_customData != null && p.m_customData.ContainsKey(MetKey + k.Who);
        }

        static void MarkMet(Player p, Kind k)
        {
            // Returning when already met means the log line and centre message appear once per
            // trader per character.
            if (p == null || p.m_customData == null || Met(p, k)) return;
            p.m_customData[MetKey + k.Who] = "1";
            Plugin.Log.LogInfo("Placeable Traders: found " + k.Who + ", placing them is unlocked");
            p.Message(MessageHud.MessageType.Center, "You found " + k.Who + ". You can now place " + k.Who + " with the hammer");
        }

        /// <summary>Which trader kind a world trader is (by its prefab name), or null,
        /// excluding the stalls themselves (they carry the same component).</summary>
        static Kind KindOf(Trader t)
        {
            // A placed stall carries a copied Trader, so stalls are skipped; otherwise standing
            // near or talking to your own stall would count as finding that trader.
            if (t == null || t.GetComponentInParent<Placed>() != null) return null;
            // Joins the root prefab name, object name and display name, lowercased, so a match in
            // any of them is enough.
            string n = (Util.PrefabName(t.transform.root.gameObject) + " " + t.name + " " + t.m_name).ToLowerInvariant();
            // The first kind in array order wins. "Bog Witch" is also tried as "bogwitch", with
            // the space removed.
            return Kinds.FirstOrDefault(k => n.Contains(k.Match) || n.Contains(k.Who.ToLowerInvariant().Replace(" ", "")));
        }

        static GameObject BuildTrader(Kind k)
        {
            var go = PieceKit.NewPiece(k.Id, k.Who,
                k.Who + " settles here and trades as usual. Unlocks once you've found " + k.Who + " in the world. Remove with the hammer for a refund.",
                new Vector3(0, 0.9f, 0), new Vector3(0.8f, 1.8f, 0.8f));
            var piece = go.GetComponent<Piece>();
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            // The kind is stored as an index into Kinds; Placed clamps it when reading.
            go.AddComponent<Placed>().kind = System.Array.IndexOf(Kinds, k);
            return go;
        }

        /// <summary>Tracks traders as they spawn.</summary>
        [HarmonyPatch]
        static class TraderTrack
        {
            [HarmonyPostfix, HarmonyPatch(typeof(Trader), "Start")]
            static void Seen(Trader __instance)
            {
                // Destroyed traders stay in the set until Finder prunes them.
                if (__instance != null) known.Add(__instance);
            }
        }
        static readonly HashSet<Trader> known = new HashSet<Trader>();

        /// <summary>Watches your surroundings and records which traders you've seen.</summary>
        class Finder : MonoBehaviour
        {
            float t;
            void Start()
            {
                // Catches traders whose Start ran before this component existed, since the patch
                // only records later spawns.
                foreach (var tr in Object.FindObjectsOfType<Trader>()) known.Add(tr);
            }
            void Update()
            {
                // Scans at most once every 2 seconds.
                if ((t += Time.deltaTime) < 2f) return;
                t = 0f;
                var p = Player.m_localPlayer;
                if (p == null) return;
                // Once every trader is met, there is nothing left to unlock, so the scan is
                // skipped.
                if (Kinds.All(k => Met(p, k))) return;
                // Unity's null check also removes destroyed traders, whose transform can no longer
                // be read.
                known.RemoveWhere(x => x == null);
                foreach (var tr in known)
                    if (Vector3.Distance(tr.transform.position, p.transform.position) < DiscoverRange.Value)
                    {
                        var k = KindOf(tr);
                        if (k != null) MarkMet(p, k);
                    }
            }
        }

        /// <summary>The placed stall: a copy of the real trader from their location asset
        /// sits on it. Loading is retried until the trader is found; afterwards the NPC is
        /// kept upright and settled onto the ground for a few frames.</summary>
        public class Placed : MonoBehaviour, Hoverable
        {
            public int kind;
            /// <summary>
            /// Clamping keeps a bad index from throwing; it falls back to the first or last kind.
            /// </summary>
            Kind K => Kinds[Mathf.Clamp(kind, 0, Kinds.Length - 1)];
            GameObject npc;
            float retry;
            bool ghost;

            void Awake()
            {
                var nv = GetComponent<ZNetView>();
                // No valid ZNetView means this is the build-mode placement preview, not a
                // networked piece.
                ghost = nv == null || !nv.IsValid();
                KeepUpright(nv);
            }

            void KeepUpright(ZNetView nv)
            {
                var e = transform.eulerAngles;
                // Returns early when already level within 0.01 degrees, so the ZDO is not
                // rewritten on every settle.
                if (Mathf.Abs(Mathf.DeltaAngle(e.x, 0f)) < 0.01f && Mathf.Abs(Mathf.DeltaAngle(e.z, 0f)) < 0.01f)
                    return;
                transform.rotation = Quaternion.Euler(0f, e.y, 0f);
                // The owner also stores the upright rotation in the ZDO.
                if (nv != null && nv.IsValid() && nv.IsOwner()) nv.GetZDO().SetRotation(transform.rotation);
            }
            int settle = 0;
            void LateUpdate()
            {
                if (npc == null || settle <= 0) return;
                settle--;
                // settle counts down from 30 and Settle runs on every third frame, so about 10
                // passes in all.
                if (settle % 3 == 0) Settle();
            }

            void Settle()
            {
                if (npc == null) return;
                KeepUpright(GetComponent<ZNetView>());
                // Upright at our rotation, but keeping the trader's own tilt relative to
                // their location; then the lowest mesh is put on our base height.
                npc.transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f) * upright;
                float lowest = float.MaxValue;
                foreach (var rn in npc.GetComponentsInChildren<Renderer>(false))
                    if (rn is MeshRenderer || rn is SkinnedMeshRenderer) lowest = Mathf.Min(lowest, rn.bounds.min.y);
                // Only corrects offsets between 0.02 m and 5 m; a larger gap is left alone, so odd
                // bounds cannot fling the NPC far away.
                if (lowest < float.MaxValue && Mathf.Abs(lowest - transform.position.y) > 0.02f
                    && Mathf.Abs(lowest - transform.position.y) < 5f)
                    npc.transform.position += Vector3.up * (transform.position.y - lowest);
            }

            Quaternion upright = Quaternion.identity;

            void Update()
            {
                // Load attempts are 5 seconds apart, or 60 seconds after a failed search.
                if (npc != null || Time.time < retry || ZNetScene.instance == null) return;
                retry = Time.time + 5f;
                var nv = GetComponent<ZNetView>();
                ghost = nv == null || !nv.IsValid();
                // The named location is tried first; matching by name is only the fallback.
                var loc = LocationAssets.Load(n => n == K.Loc);
                var src = loc != null ? loc.GetComponentsInChildren<Trader>(true).FirstOrDefault() : null;
                if (src == null)
                {
                    // Location renamed/missing: find a trader among all known locations.
                    foreach (var n in LocationAssets.Names().Where(n => n.ToLowerInvariant().Contains(K.Match)))
                    {
                        var l = LocationAssets.Load(x => x == n);
                        src = l != null ? l.GetComponentsInChildren<Trader>(true).FirstOrDefault() : null;
                        if (src != null) break;
                    }
                }
                // Waits 60 seconds before searching again, and lists the known locations in the
                // warning.
                if (src == null) { retry = Time.time + 60f; Plugin.Log.LogWarning("Placeable Traders: no trader found for " + K.Who + ". Locations: " + string.Join(",", LocationAssets.Names())); return; }
                // The trader's rotation relative to their location, with the yaw removed;
                // a tilt of more than 30 degrees is dropped and the trader stands upright.
                var rel = (loc != null ? Quaternion.Inverse(loc.transform.rotation) : Quaternion.identity) * src.transform.rotation;
                // Removes the yaw part, so only the trader's tilt is kept; the stall's own yaw is
                // applied in Settle.
                upright = Quaternion.Euler(0f, -rel.eulerAngles.y, 0f) * rel;
                if (Vector3.Angle(upright * Vector3.up, Vector3.up) > 30f) upright = Quaternion.identity;
                // The copy is parented to the stall, so it moves and is removed with the piece.
                npc = LocationAssets.Detached(src.gameObject, transform);
                npc.transform.localPosition = Vector3.zero;
                // Kinematic bodies without gravity keep physics from dropping or pushing the copy
                // off its settled spot.
                foreach (var rb in npc.GetComponentsInChildren<Rigidbody>(true))
                {
                    rb.isKinematic = true;
                    rb.useGravity = false;
                }
                if (ghost)
                {
                    // Just like a piece ghost: nothing about it acts or blocks in build mode.
                    foreach (var c in npc.GetComponentsInChildren<Collider>(true)) Destroy(c);
                    foreach (var b in npc.GetComponentsInChildren<MonoBehaviour>(true)) b.enabled = false;
                    foreach (var t in npc.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = gameObject.layer;
                }
                npc.SetActive(true);
                Settle();
                // Keep settling for a few more frames while terrain and model finish loading.
                settle = 30;
                if (ghost) return;
                // The stall's own box collider would be hovered instead of the trader.
                var bc = GetComponent<BoxCollider>();
                if (bc != null) bc.enabled = false;
                // A low base below the NPC keeps the piece removable with the hammer.
                var removeBase = new GameObject("RemoveBase") { layer = LayerMask.NameToLayer("piece_nonsolid") };
                removeBase.transform.SetParent(transform, false);
                var c2 = removeBase.AddComponent<BoxCollider>();
                c2.center = new Vector3(0, 0.12f, 0); c2.size = new Vector3(1.1f, 0.24f, 1.1f);
                // Adds a body-sized capsule when the copy has no collider, so there is something
                // to hover and interact with.
                if (npc.GetComponentInChildren<Collider>() == null)
                {
                    var cap = npc.AddComponent<CapsuleCollider>();
                    cap.center = new Vector3(0, 0.9f, 0);
                    cap.height = 1.8f;
                    cap.radius = 0.4f;
                }
            }

            public string GetHoverName() => K.Who;
            public float GetHoverOffset() => 0f;
            public string GetHoverText()
            {
                // The "on the way" text is shown only until the NPC has loaded; after that the
                // text is empty.
                return npc != null ? "" : K.Who + "\n<color=#999180>" + K.Who + " is on the way...</color>";
            }
        }

        [HarmonyPatch]
        static class Patches
        {
            /// <summary>Nobody settles at a camp you haven't found.</summary>
            [HarmonyPrefix, HarmonyPatch(typeof(Player), "TryPlacePiece")]
            static bool Gate(Player __instance, Piece piece, ref bool __result)
            {
                // Stalls are recognised by the piece name equal to the Id.
                var k = piece == null ? null : Kinds.FirstOrDefault(x => x.Id == piece.name);
                // The no-cost cheat bypasses the met check, as do pieces that are not stalls.
                if (k == null || __instance.NoCostCheat() || Met(__instance, k)) return true;
                __instance.Message(MessageHud.MessageType.Center, "Find " + k.Who + " in the world first");
                // Skipping the original with a false result reports the placement as failed.
                __result = false;
                return false;
            }

            /// <summary>Talking to a trader (at their own camp or yours) counts as having met them.</summary>
            [HarmonyPostfix, HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
            static void Talked(Trader __instance, Humanoid character)
            {
                // Only the local player's own interactions unlock anything.
                if (!(character is Player p) || p != Player.m_localPlayer) return;
                var k = KindOf(__instance);
                if (k != null) MarkMet(p, k);
            }
        }
    }
}
