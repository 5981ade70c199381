using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using Ixrilio.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Ixrilio.Modules
{
    /// <summary>Admin command that carves terrain like the player's own level-ground hoe:
    /// mark two points and <c>hf_trail carve</c> lays a walkable ramp between them,
    /// zigzagging when the straight line would be too steep (switchbacks). It applies
    /// the game's own level-ground terrain operation (mud_road_v2) along the path. The
    /// server checks the request and plans the strokes; the requesting client carves
    /// them.</summary>
    public class TrailsModule : Module
    {
        public override string Name => "Trails";
        public override string DisplayName => "Carved Trails";
        public override string Description => "Admin: hf_trail a / b / carve — carve a walkable switchback ramp between two points with normal terraforming";

        static ModOption<float> MaxGrade;
        static ModOption<float> Step;
        const string RpcReq = "HF_TrailReq";
        const string RpcDo = "HF_TrailDo";
        const string RpcMsg = "HF_TrailMsg";
        /// <summary>Level-ground operation prefabs to try, in order.</summary>
        static readonly string[] OpNames = { "mud_road_v2", "mud_road" };
        static Vector3? ptA, ptB;
        static ZRoutedRpc regFor;

        protected override void BindOptions()
        {
            MaxGrade = Options.Bind(Name, "TrailMaxGrade", 15f,
                "Steepest a carved trail may be (degrees). Steeper routes become switchbacks", true, 5f, 30f);
            Step = Options.Bind(Name, "TrailStep", 1.5f,
                "Metres between level-ground strokes along the trail", true, 0.75f, 3f);
        }

        /// <summary>Plans the stroke positions from a to b. If the straight line is steeper
        /// than maxGradeDeg, the path zigzags sideways (at most 40 m per turn); strokes are
        /// spaced about step metres apart and their heights follow the walked length.</summary>
        internal static List<Vector3> Plan(Vector3 a, Vector3 b, float maxGradeDeg, float step)
        {
            var A = new Vector2(a.x, a.z);
            var B = new Vector2(b.x, b.z);
            float dist = Vector2.Distance(A, B);
            // The horizontal run needed to climb the height at the max grade. For example, a 10 m
            // rise at 15° gives 10 / tan 15° ≈ 37.3 m.
            float horiz = Mathf.Abs(b.y - a.y) / Mathf.Tan(maxGradeDeg * Mathf.Deg2Rad);
            var pts = new List<Vector2> { A };
            // Zigzags only when the straight line is too short for that run. Points 1 m or less
            // apart get a straight path, which also avoids dividing by a near-zero distance.
            if (horiz > dist && dist > 1f)
            {
                // Continuing the example, a 10 m straight distance with a 37.3 m run gives 4
                // segments, which become 5.
                int segs = Mathf.CeilToInt(horiz / dist);
                if (segs % 2 == 0) segs++;
                float runPerSeg = horiz / segs;
                float sPer = dist / segs;
                // Sideways span per turn so each zigzag leg keeps the same overall grade; the corners
                // sit mid-segment, so the first and last legs are half legs at that grade too
                float turn = Mathf.Sqrt(Mathf.Max(0f, runPerSeg * runPerSeg - sPer * sPer));
                // Beyond the 40 m cap the legs are shorter than needed, so the grade can exceed
                // the maximum.
                turn = Mathf.Min(turn, 40f);
                var dir = (B - A).normalized;
                var perp = new Vector2(-dir.y, dir.x);
                for (int i = 1; i <= segs; i++)
                    pts.Add(A + dir * (sPer * (i - 0.5f)) + perp * (i % 2 == 1 ? turn : -turn) * 0.5f);
            }
            pts.Add(B);

            float total = 0f;
            for (int i = 1; i < pts.Count; i++) total += Vector2.Distance(pts[i - 1], pts[i]);
            var res = new List<Vector3>();
            float walked = 0f;
            for (int i = 1; i < pts.Count; i++)
            {
                float segLen = Vector2.Distance(pts[i - 1], pts[i]);
                // Every segment gets at least one stroke, about step metres apart.
                int n = Mathf.Max(1, Mathf.CeilToInt(segLen / step));
                // Later segments start at k = 1, so a shared corner point is not added twice.
                for (int k = (i == 1 ? 0 : 1); k <= n; k++)
                {
                    float t = (float)k / n;
                    var p = Vector2.Lerp(pts[i - 1], pts[i], t);
                    // Height follows the fraction of path length walked, not the straight-line
                    // progress, so every leg keeps the same grade.
                    float y = Mathf.Lerp(a.y, b.y, total > 0f ? (walked + segLen * t) / total : 1f);
                    res.Add(new Vector3(p.x, y, p.y));
                }
                walked += segLen;
            }
            return res;
        }

        // ---- Server side: check the sender, plan, send the strokes back to the requester --

        static void SrvReq(long sender, Vector3 a, Vector3 b)
        {
            void Reply(string m)
            {
                Plugin.Log.LogInfo("[Trails] " + m);
                if (sender == ZDOMan.GetSessionID()) Util.Msg(m, true);            // host running client code locally
                else ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcMsg, m);
            }
            var zn = ZNet.instance;
            if (zn == null || !zn.IsServer()) return;
            // The host's own requests are treated as admin without a peer lookup.
            bool admin = sender == ZDOMan.GetSessionID();
            string who = "host";
            if (!admin)
            {
                var peer = zn.GetPeer(sender);
                if (peer == null) return;
                who = peer.m_playerName;
                admin = Util.SenderIsAdmin(sender);
            }
            if (!admin)
            {
                Reply("hf_trail: admins only");
                return;
            }
            // Only horizontal distance counts towards the 300 m limit; height difference is not
            // checked.
            if (Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z)) > 300f)
            {
                Reply("hf_trail: points are more than 300 m apart");
                return;
            }

            var pts = Plan(a, b, MaxGrade.Value, Step.Value);
            var pkg = new ZPackage();
            pkg.Write(pts.Count);
            foreach (var p in pts) pkg.Write(p);
            Reply($"hf_trail: {who} carving {pts.Count} strokes from {a.x:0},{a.y:0},{a.z:0} to {b.x:0},{b.y:0},{b.z:0} (max {MaxGrade.Value:0}°)");
            if (sender == ZDOMan.GetSessionID()) { pkg.SetPos(0); CliDo(sender, pkg); }   // host running client code locally
            else ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcDo, pkg);
        }

        // ---- Client side: carve the received strokes here with the game's level-ground operation --

        static void CliDo(long sender, ZPackage pkg)
        {
            var zn = ZNet.instance;
            // The expected sender is this machine when hosting, otherwise the server peer's id, or
            // 0 with no network.
            long server = zn == null ? 0 : (zn.IsServer() ? ZDOMan.GetSessionID() : zn.GetServerPeer()?.m_uid ?? 0);
            if (sender != server) return;                                          // only the server may carve
            int n = pkg.ReadInt();
            var pts = new List<Vector3>(n);
            for (int i = 0; i < n; i++) pts.Add(pkg.ReadVector3());
            Plugin.Instance.StartCoroutine(Carve(pts));
        }

        static IEnumerator Carve(List<Vector3> pts)
        {
            string chisel = null;
            float radius = 2f;
            foreach (var cand in OpNames)
            {
                var prefab = ZNetScene.instance?.GetPrefab(cand);
                var op = prefab != null ? prefab.GetComponent<TerrainOp>() : null;
                if (op != null) { chisel = cand; radius = op.GetRadius(); break; }
            }
            if (chisel == null) { Util.Msg("hf_trail: the game's level-ground operation wasn't found", true); yield break; }

            var go = new GameObject(chisel);
            go.SetActive(false);
            // The object is inactive before the component is added, so the TerrainOp's Awake does
            // not run; it only supplies the name and position for ApplyOperation.
            var dummy = go.AddComponent<TerrainOp>();                              // inactive stand-in named after the operation prefab
            int done = 0, skipped = 0;
            var hms = new List<Heightmap>();
            foreach (var pos in pts)
            {
                go.transform.position = pos;
                hms.Clear();
                // A stroke with no loaded heightmap in range is counted as skipped, not carved.
                Heightmap.FindHeightmap(pos, radius, hms);                         // ground loaded nearby; if not, walk there and run hf_trail carve again
                if (hms.Count == 0) skipped++;
                foreach (var hm in hms)
                {
                    var tc = hm.GetAndCreateTerrainCompiler();
                    if (tc != null) tc.ApplyOperation(dummy);
                }
                // Yields after every 4 strokes, so a long trail does not stall one frame.
                if (++done % 4 == 0) yield return null;                            // spread the work across frames
            }
            Object.Destroy(go);
            Util.Msg(skipped > 0
                ? $"hf_trail: done ({skipped} strokes were outside loaded ground — walk closer and carve again)"
                : "hf_trail: done", true);
        }

        /// <summary>Registers the routed RPC handlers once per RPC instance, on both
        /// sides.</summary>
        static void Register()
        {
            var r = ZRoutedRpc.instance;
            // Registers again only when the RPC instance changes, for example after a new session.
            if (r == null || r == regFor) return;
            regFor = r;
            r.Register<Vector3, Vector3>(RpcReq, SrvReq);
            r.Register<ZPackage>(RpcDo, CliDo);
            r.Register<string>(RpcMsg, (long s, string m) => Util.Msg(m, true));
        }

        [HarmonyPatch]
        static class Patches
        {
            /// <summary>
            /// Prevents adding the console command twice; it is reset if creation throws, so a
            /// later InitTerminal can retry.
            /// </summary>
            static bool cmd;
            [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
            static void GameStart() { Register(); }
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Start")]
            static void NetStart() { Register(); ptA = ptB = null; }

            [HarmonyPostfix, HarmonyPatch(typeof(Terminal), "InitTerminal")]
            static void Command()
            {
                if (cmd) return;
                cmd = true;
                try
                {
                    new Terminal.ConsoleCommand(
                        "hf_trail",
                        "Ixrilio (admin): hf_trail a | b | carve | clear  (mark two points where you stand, then carve a switchback ramp between them)",
                        args =>
                        {
                            Register();
                            var p = Player.m_localPlayer;
                            if (p == null) return;
                            string sub = args.Args.Length > 1 ? args.Args[1] : "";
                            if (sub == "a") { ptA = p.transform.position; args.Context.AddString($"Trail start set at {ptA.Value.x:0},{ptA.Value.y:0},{ptA.Value.z:0}"); }
                            else if (sub == "b") { ptB = p.transform.position; args.Context.AddString($"Trail end set at {ptB.Value.x:0},{ptB.Value.y:0},{ptB.Value.z:0}"); }
                            else if (sub == "clear") { ptA = ptB = null; args.Context.AddString("Trail points cleared"); }
                            else if (sub == "carve")
                            {
                                if (!ptA.HasValue || !ptB.HasValue) { args.Context.AddString("Set both points first: hf_trail a, then hf_trail b"); return; }
                                // Goes to the server, which checks admin rights and plans the
                                // strokes before this client carves them.
                                ZRoutedRpc.instance.InvokeRoutedRPC(RpcReq, ptA.Value, ptB.Value);
                            }
                            else args.Context.AddString("Usage: hf_trail a | b | carve | clear");
                        },
                        isCheat: false, isNetwork: false, onlyServer: false);
                }
                catch { cmd = false; }
            }
        }
    }
}
