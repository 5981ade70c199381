/*
 * Keeps the ship's smoke puffs moving sensibly. Every 0.1 s, while the local player is within 90
 * m, each puff is classified by its position in ship space and has its velocity set or is moved.
 * Setup fills the hold, hatch and optional vent geometry that the classification uses.
 * HoldDraftRules holds that classification and the drift direction, and this component applies the
 * result on top of the ship's own velocity.
 */
using System.Linq;
using UnityEngine;

namespace Ixrilio.Modules.Knarr
{
    // Steers smoke puffs near the ship: puffs inside the hold drift out through the hatch,
    // those in the vent flue are moved to the chimney top, the rest rise.
    public class KnarrHoldDraft : MonoBehaviour
    {
        /// <summary>
        /// Update handles these values specially, and any other value that Classify returns gets
        /// the hatch drift.
        /// </summary>
        private const int ClassNone = 0, ClassFloor = 2, ClassVent = 3, ClassFog = 4;

        public HoldDraftRules.Hold H;
        /// <summary>
        /// The vent is only used when Setup found a flue collider and smoke node.
        /// </summary>
        public Vector3 FlueOut; // local-space hearth chimney top: the vent's puff source
        private Rigidbody m_ship; private float m_t;
        private void Awake() { m_ship = GetComponent<Rigidbody>(); }

        private void Update()
        {
            // Time builds up until at least 0.1 s has passed, and the whole span becomes dt for
            // the velocity blend below.
            m_t += Time.deltaTime; if (m_t < 0.1f) return;
            float dt = m_t; m_t = 0f;
            var p = Player.m_localPlayer; if (p == null || (p.transform.position - transform.position).sqrMagnitude > 90f * 90f) return;
            var all = Smoke.Instances; if (all == null || all.Count == 0) return;
            // Ship velocity is added to each steered puff, so puffs move with a sailing ship
            // instead of being left behind.
            var vs = m_ship != null ? m_ship.linearVelocity : Vector3.zero;
            var us = transform;
            // Walks backward over the shared puff list.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var sm = all[i] as Smoke;
                if (sm == null) continue;
                var lp = us.InverseTransformPoint(sm.transform.position);
                int cls = HoldDraftRules.Classify(in H, lp.x, lp.y, lp.z);
                if (cls == ClassNone) continue;
                if (cls == ClassFog) { sm.m_vel = Vector3.up; continue; }
                var rb = sm.GetComponent<Rigidbody>();
                if (cls == ClassVent)
                {
                    // The puff is moved to the chimney top with up to 0.2 of random offset in x
                    // and z. Its body takes the ship's velocity, so it leaves the chimney together
                    // with the ship.
                    Vector3 root = us.TransformPoint(FlueOut + new Vector3(UnityEngine.Random.Range(-0.2f, 0.2f), 0f, UnityEngine.Random.Range(-0.2f, 0.2f)));
                    sm.transform.position = root;
                    if (rb != null) { rb.position = root; rb.linearVelocity = vs; }
                    sm.m_vel = Vector3.up; continue;
                }
                Vector3 want;
                if (cls == ClassFloor) want = Vector3.up;
                else
                {
                    HoldDraftRules.DriftDir(in H, lp.x, lp.z, out float dx, out float dz);
                    // Horizontal drift toward the exit is weighted 1.3 against a 0.35 rise, in
                    // ship space.
                    want = new Vector3(dx * 1.3f, 0.35f, dz * 1.3f);
                }
                sm.m_vel = vs + us.TransformDirection(want);
                // The body eases toward the target instead of snapping to it. At dt 0.1 the blend
                // factor is 0.2, and from dt 0.5 on it reaches the target at once.
                if (rb != null) rb.linearVelocity = Vector3.Lerp(rb.linearVelocity, sm.m_vel, Mathf.Clamp01(dt * 2f));
            }
        }

        internal static void Setup(GameObject go, KnarrHoldInfo hi, HfmModel m, KnarrHoldVolume hv)
        {
            var draft = go.AddComponent<KnarrHoldDraft>();
            var hold = new HoldDraftRules.Hold
            {
                HalfX = hi.HalfX, FloorTop = hi.FloorTop, DeckUnder = hi.DeckUnder, DeckTop = hi.DeckTop, Z0 = hi.Z0, Z1 = hi.Z1,
                HX0 = hi.HatchX0, HX1 = hi.HatchX1, HZ0 = hi.HatchZ0, HZ1 = hi.HatchZ1
            };
            // With station data, SetHull gives the draft box a hull-shaped width, and otherwise it
            // stays a flat box of plus or minus HalfX.
            if (hv != null && hv.xStb != null) HoldDraftRules.SetHull(ref hold, hv.xStb, hv.xPort, hi.Z0, 0.25f, 0.25f);
            else K.Log.LogWarning($"[Knarr] hold draft: no dry-hold stations; the draft box stays +-{hold.HalfX:F2} m");
            // A vent needs both the first solid chimney collider and the smoke attach node.
            // Without either, puffs only leave by the hatch.
            var flue = m.Colliders.FirstOrDefault(col => col.Name.StartsWith("collider_chimney") && !col.Trigger);
            var smokeNode = m.Node("attach_chimney_smoke");
            if (flue != null && smokeNode != null)
            {
                float[] corners = HfmSeal.BoxCorners(flue);
                float x0 = float.MaxValue, x1 = float.MinValue, yBot = float.MaxValue, z0 = float.MaxValue, z1 = float.MinValue;
                // The corners come as flat x, y, z triples. Only their x and z extents and the
                // lowest y are kept, giving the flue footprint and its bottom.
                for (int n = 0; n + 2 < corners.Length; n += 3)
                {
                    x0 = Mathf.Min(x0, corners[n]);
                    x1 = Mathf.Max(x1, corners[n]);
                    yBot = Mathf.Min(yBot, corners[n + 1]);
                    z0 = Mathf.Min(z0, corners[n + 2]);
                    z1 = Mathf.Max(z1, corners[n + 2]);
                }
                hold.Vent = true;
                hold.VX0 = x0; hold.VX1 = x1; hold.VZ0 = z0; hold.VZ1 = z1; hold.VBottom = yBot;
                draft.FlueOut = new Vector3(smokeNode.Pos[0], smokeNode.Pos[1], smokeNode.Pos[2]);
            }
            // H is assigned only after the vent fields are filled in.
            draft.H = hold;
            K.Log.LogInfo($"[Knarr] hold draft: y {hold.FloorTop:F2}..{hold.DeckUnder:F2} (deck top {hold.DeckTop:F2}), z {hold.Z0:F2}..{hold.Z1:F2}, "
                + (hold.Stb != null ? $"hull-shaped width (inner skin, {hold.Stb.Length} stations, widest +-{hold.HalfX:F2})" : $"flat +-{hold.HalfX:F2}")
                + $"; hatch x {hold.HX0:F2}..{hold.HX1:F2} z {hold.HZ0:F2}..{hold.HZ1:F2}"
                + (hold.Vent ? $", vent flue x {hold.VX0:F2}..{hold.VX1:F2} z {hold.VZ0:F2}..{hold.VZ1:F2} from y {hold.VBottom:F2} out at {draft.FlueOut}" : ", no vent (hatch only)"));
        }
    }
}
