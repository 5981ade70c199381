/*
 * Checks the model-editing helpers on a small hand-built model. HfmHatch plans a hatch opening
 * from the deck colliders, cuts triangles and places a stair; its plane, box-distance and
 * stair-end helpers get checked separately. HfmStemFill patches a stem seam. Knarr builds a bare
 * ship near the player, with upgrade flags on its ZDO, for the ledger and rowing tests.
 */
using System;
using System.Linq;
using Ixrilio.Core;
using Ixrilio.Modules.Knarr;
using Ixrilio.Modules.Sail;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Ixrilio.Tests
{
    public class ModuleTypesTests
    {
        /// <summary>
        /// The pitch becomes a quaternion about x, (sin a/2, 0, 0, cos a/2); 90° gives about
        /// (0.707, 0, 0, 0.707).
        /// </summary>
        static HfmCollider Box(string name, float x, float y, float z, float sx, float sy, float sz, float pitchDeg = 0f)
        {
            double a = pitchDeg * Math.PI / 180d;
            return new HfmCollider
            {
                Name = name, Center = new[] { x, y, z }, Size = new[] { sx, sy, sz },
                Rot = new[] { (float)Math.Sin(a / 2d), 0f, 0f, (float)Math.Cos(a / 2d) },
            };
        }

        /// <summary>A hold floor under a deck with an opening x -1..1, z -3..0, the old stair standing pitched
        /// beside it, and a body mesh with the hull skin, a small prop in the old stair's room and a stem seam face.</summary>
        static HfmModel Hold()
        {
            var m = new HfmModel();
            // The floor box, centred at 0.5 and 1 m high, has its top at 1. The deck boxes,
            // centred at 3.9 and 0.2 m thick, have theirs at 4. These give the plan's Floor 1 and
            // Deck 4.
            m.Colliders.Add(Box("collider_hold_floor", 0f, 0.5f, 0f, 4f, 1f, 10f));
            // Port spans x -2..-1 and starboard 1..2, leaving x -1..1 open. The box behind the
            // hatch ends at z -3 and the fore box starts at 0, leaving z -3..0 open.
            m.Colliders.Add(Box("collider_deck_aft_port", -1.5f, 3.9f, -2f, 1f, 0.2f, 2f));
            m.Colliders.Add(Box("collider_deck_aft_stb", 1.5f, 3.9f, -2f, 1f, 0.2f, 2f));
            m.Colliders.Add(Box("collider_deck_aft_behind_hatch", 0f, 3.9f, -4f, 4f, 0.2f, 2f));
            m.Colliders.Add(Box("collider_deck_fore", 0f, 3.9f, 2f, 4f, 0.2f, 4f));
            m.Colliders.Add(Box("collider_stair", 0.9f, 2.5f, 1f, 0.8f, 0.1f, 3f, 45f));
            float[] pos =
            {
                -2f, 0f, -5f, 2f, 0f, -5f, 0f, 4f, 5f,            // hull skin
                0.8f, 2.4f, 1f, 1f, 2.4f, 1f, 0.9f, 2.6f, 1.1f,   // prop in the old stair's room
                0f, 1f, 6f, 0.1f, 2f, 6.5f, -0.1f, 2f, 6.5f,      // stem seam
            };
            // Normals are zero and there are two UV values per vertex. The three triangles index
            // vertices 0 to 8 in one submesh.
            var mesh = new HfmMesh { Name = "body", Pos = pos, Nrm = new float[pos.Length], Uv = new float[pos.Length / 3 * 2] };
            mesh.SubMaterial.Add(0);
            mesh.SubIndices.Add(Enumerable.Range(0, 9).ToArray());
            m.Meshes.Add(mesh);
            m.Nodes.Add(new HfmNode { Name = "body_LOD0", Group = "body", Mesh = 0, LodMask = 1 });
            return m;
        }

        [Fact]
        public void KnarrHoldGetsItsHatchStairFromTheModelOrFallsBackWithoutTheArt()
        {
            Boot.World();
            // Without the model resource, Get returns null and LoadError says why.
            Assert.Null(KnarrModel.Get());
            Assert.Equal("model resource missing", KnarrModel.LoadError);

            var m = Hold();
            // Apply edits the model in place and also returns the plan.
            var plan = HfmHatch.Apply(m);
            Assert.True(plan.Ok, plan.Why);
            Assert.Equal((-1f, 1f, -3f, 0f, 1f, 4f), (plan.X0, plan.X1, plan.ZAft, plan.ZFore, plan.Floor, plan.Deck));
            Assert.Equal(1, plan.CutTris);
            // 12 × 12 + 2 × 12 = 168 triangles are added.
            Assert.Equal(12 * 12 + 2 * 12, plan.AddedTris);
            // The stair comes down from the opening's aft edge to the floor, inside the opening's width.
            var stair = m.Colliders.Single(c => c.Name == "collider_stair");
            HfmHatch.StairEnds(stair, out float za, out float ya, out float zb, out float yb, out float sx);
            // 0.6 is the stair's width from its ends.
            Assert.Equal(0.6f, sx, 3);
            Assert.InRange(za, -0.1f, 0.1f);
            Assert.InRange(ya, 0.9f, 1.1f);
            Assert.InRange(zb, -3.1f, -2.9f);
            Assert.InRange(yb, 3.9f, 4.1f);

            // A second pass finds nothing left to fill, so the fill is applied once only.
            Assert.Equal(1, HfmStemFill.Apply(m));
            Assert.Equal(0, HfmStemFill.Apply(m));
            Assert.Equal(1, HfmStemFill.Expected);

            // Without the fore deck the opening has no fore edge and no plan can be made.
            m.Colliders.RemoveAll(c => c.Name == "collider_deck_fore");
            Assert.False(HfmHatch.Apply(m).Ok);
        }

        [Fact]
        public void HatchSolidTestsPlanesDistancesAndStairEnds()
        {
            // Centred at (1, 2, 3) and sized 2 × 2 × 4, the box pitched 90° spans y 0..4 and z
            // 2..4.
            var box = Box("b", 1f, 2f, 3f, 2f, 2f, 4f, 90f);
            var planes = HfmHatch.Planes(box);
            Assert.Equal(6, planes.Count);
            bool Inside(float x, float y, float z) => planes.All(p => p[0] * x + p[1] * y + p[2] * z - p[3] <= 1e-4f);
            // Turned a quarter about x, the box's 4 m depth stands upright.
            Assert.True(Inside(1f, 3.9f, 3f));
            Assert.False(Inside(1f, 2f, 4.5f));
            // The distance is negative inside: at the centre it is -1, half the smallest extent.
            // On the x face it is 0, and 1 m above the top it is 1.
            Assert.Equal(-1f, HfmHatch.BoxDist(box, 1f, 2f, 3f), 3);
            Assert.Equal(0f, HfmHatch.BoxDist(box, 2f, 2f, 3f), 3);
            Assert.Equal(1f, HfmHatch.BoxDist(box, 1f, 5f, 3f), 3);
            // The point (5, 7, 3) is 3 beyond x 2 and 3 beyond y 4, so the distance is √18 = 3√2.
            Assert.Equal(3f * MathF.Sqrt(2f), HfmHatch.BoxDist(box, 5f, 7f, 3f), 3);

            var convex = new HfmCollider
            {
                Name = "c", Kind = 1, Verts = new[] { 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f },
                Tris = new[] { 0, 1, 2, 0, 1, 3, 0, 2, 3, 1, 2, 3 },
            };
            // A tetrahedron with four triangles gives four planes. A convex collider with no
            // vertices gives none.
            Assert.Equal(4, HfmHatch.Planes(convex).Count);
            Assert.Empty(HfmHatch.Planes(new HfmCollider { Name = "e", Kind = 1 }));

            HfmHatch.StairEnds(Box("s", 0f, 2f, 0f, 1f, 0.1f, 2f, -30f), out float za, out float ya, out float zb, out float yb, out _);
            // Pitched -30°, the stair's end at greater z is also the higher one.
            Assert.True(ya < yb && za < zb);
            HfmHatch.StairEnds(Box("f", 0f, 2f, 0f, 1f, 0.1f, 2f), out za, out ya, out zb, out yb, out _);
            // Unpitched, the ends sit at half the 2 m length either side of the centre.
            Assert.Equal((-1f, 1f), (za, zb));
        }
    
        /// <summary>A Knarr afloat with its stern board at the local player, its network view first so the ship
        /// wakes with its data (as a spawned one does) and gets its seafaring parts.</summary>
        static SeaShip Knarr(SailRules.Upg fitted)
        {
            var go = new GameObject(K.PrefabName);
            // The ship is placed so the first board position lands 0.9 m to the side of the player
            // and 0.35 m below and behind them, with no rotation.
            go.transform.position = Player.m_localPlayer.transform.position - new Vector3(SailRules.BoardPos[0][0] - 0.9f, SailRules.BoardPos[0][1] + 0.35f, SailRules.BoardPos[0][2] + 0.35f);
            // The upgrade flags go on the ZDO before Ship is added, so the ship wakes with them.
            go.AddComponent<ZNetView>().GetZDO().Set(SeafaringModule.ZUpg, (int)fitted);
            go.AddComponent<Rigidbody>();
            go.AddComponent<Ship>();
            Boot.Frames(2);
            return go.GetComponent<SeaShip>();
        }

        [Fact]
        public void ShipsLedgerOpensAtTheSternBoardAndListsTheShipsParts()
        {
            var p = Boot.World();
            var ship = Knarr(SailRules.Upg.Benches | SailRules.Upg.Shields);
            try
            {
                var board = ship.GetComponentsInChildren<BoardUse>().First();
                Assert.True(board.Interact(p, false, false));
                Assert.True(Ledger.IsOpen);
                // The ledger text is read from the label whose parent is named Body.
                var body = Object.FindObjectsOfType<TextMeshProUGUI>().Single(t => t.transform.parent.name == "Body").text;
                Assert.Contains("Anchor: up", body);
                Assert.Contains("Name board: not carved", body);
                Assert.Contains(SailRules.UpgName(SailRules.Upg.Benches) + ": fitted", body);
                Assert.Contains(SailRules.UpgName(SailRules.Upg.Shields) + ": fitted", body);
                Assert.Contains(SailRules.UpgName(SailRules.Upg.Awning) + ": -", body);
                Assert.Contains("Livestock pen: -", body);
                // Escape closes the ledger without opening the game menu.
                Boot.Press(KeyCode.Escape);
                Assert.False(Ledger.IsOpen);
                Assert.False(Menu.IsVisible());
            }
            finally
            {
                Ledger.Close();
                ZNetScene.instance.Destroy(ship.gameObject);
            }
        }
    
        [Fact]
        public void CrewAtTheOarsRowTheShipHarder()
        {
            Boot.World();
            var ship = Knarr(SailRules.Upg.Benches);
            // A second peer, whose character ZDO is placed 0.5 m above the first seat.
            var bob = Boot.Peer(777778, "Oarsman");
            var seat = SailRules.SeatPos[0];
            var body = ZDOMan.instance.CreateNewZDO(ship.transform.position + new Vector3(seat[0], seat[1] + 0.5f, seat[2]), "Player".GetStableHashCode());
            bob.m_characterID = body.m_uid;
            var seafarer = (ModOption<float>)Options.Find("Sailing", "RowSpeedMultiplier");
            float was = seafarer.Value;
            // Each stroke starts from rest and runs a 0.02 s step, so the speeds compare only the
            // push of that step.
            float Stroke()
            {
                ship.body.linearVelocity = Vector3.zero;
                ship.ship.CustomFixedUpdate(0.02f);
                return ship.body.linearVelocity.magnitude;
            }
            try
            {
                // The multiplier is set to 1 so only the rowers change the stroke; the old value
                // is restored in the finally block.
                seafarer.Value = 1f;
                ship.nview.InvokeRPC("Forward");
                Assert.Equal(Ship.Speed.Slow, ship.ship.GetSpeedSetting());
                float alone = Stroke();
                Assert.True(alone > 0f);

                // The row request arrives as if from the second peer, with the ship's ZDO id and 0
                // as arguments.
                ZRoutedRpc.instance.Deliver(bob.m_rpc, bob.m_uid, SeaNet.RpcRow, ship.Z.m_uid, 0);
                EngineLoop.Run(3, 1f);
                Assert.Equal(1, ship.Rowers);
                // One rower makes the stroke 15 % stronger than rowing alone.
                Assert.Equal(alone * 1.15f, Stroke(), 4);
            }
            finally
            {
                seafarer.Value = was;
                ZDOMan.instance.DestroyZDO(body);
                ZNet.instance.Disconnect(bob);
                ZNetScene.instance.Destroy(ship.gameObject);
            }
        }
    }
}
