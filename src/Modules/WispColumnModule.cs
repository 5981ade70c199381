using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Placed Wisp Torches clear the mist only around themselves. Extra Demister
    /// components, each with a copy of the torch's own force field, are stacked above
    /// the torch one force-field radius apart, so the whole column is clear up to a
    /// fixed height.
    /// </summary>
    public class WispColumnModule : Module
    {
        public override string Name => "WispColumn";
        public override string DisplayName => "Wisp Sky Column";
        public override string Description => "Placed Wisp Torches clear the mist in a column all the way up to the sky";

        private const string Prefab = "piece_groundtorch_mist";
        private const string Tag = "HF_WispColumn";
        private const float Height = 110f; // total height to clear, in metres
        private static bool on, broken, logged;

        [HarmonyPatch]
        static class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Piece), "Awake")]
            static void Post(Piece __instance)
            {
                if (!on || broken) return;
                try
                {
                    // Every Piece Awake passes through here, so anything that is not the Wisp
                    // Torch prefab is dropped first.
                    if (Util.PrefabName(__instance.gameObject) != Prefab) return;
                    var nview = __instance.GetComponent<ZNetView>();
                    // Pieces without a valid ZNetView, such as ghost or preview instances, get no
                    // column.
                    if (nview == null || !nview.IsValid()) return;
                    Add(__instance.gameObject);
                }
                catch (System.Exception ex)
                {
                    // After the first exception the patch stays off for the session, instead of
                    // throwing on every piece that spawns.
                    broken = true;
                    Plugin.Log.LogWarning("[WispColumn] off after error: " + ex.Message);
                }
            }
        }

        protected override void BindOptions() { } // fixed 110 m column, no settings

        protected override void OnEnable() { on = true; Refresh(); }
        protected override void OnDisable() { on = false; Refresh(); }

        // Cover torches that were already placed when the module is switched on, or
        // strip ours back off. One FindObjectsByType pass on enable/disable only.
        private static void Refresh()
        {
            try
            {
                // A single scan on enable or disable reaches torches that were awakened before the
                // module was switched on.
                foreach (var p in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
                {
                    if (p == null || Util.PrefabName(p.gameObject) != Prefab) continue;
                    if (on) Add(p.gameObject); else Remove(p.gameObject);
                }
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[WispColumn] refresh failed: " + ex.Message); }
        }

        private static Transform? Existing(GameObject torch)
        {
            var d = torch.GetComponentInChildren<Demister>(true);
            // The tagged child under the Demister marks a torch as done. This keeps Add idempotent
            // and gives Remove exactly our objects.
            return d != null ? d.transform.Find(Tag) : null;
        }

        private static void Remove(GameObject torch)
        {
            var c = Existing(torch);
            if (c != null) Object.Destroy(c.gameObject);
        }

        // Builds a tagged child under the torch's Demister that cancels the inherited
        // scale and stacks demisters at heights n*radius, each with a copy of the
        // torch's force field, so the column spacing is the torch's own value.
        private static void Add(GameObject torch)
        {
            if (broken || Existing(torch) != null) return;

            var d = torch.GetComponentInChildren<Demister>(true);
            var src = d != null ? d.GetComponent<ParticleSystemForceField>() : null;
            if (src == null)
            {
                if (!logged) { logged = true; Plugin.Log.LogWarning("[WispColumn] Wisp Torch has no Demister/force field in this build; column not added"); }
                return;
            }
            float range = src.endRange;
            // A radius under 1 m would need more than 110 copies, so such torches are skipped.
            if (range < 1f) return;

            var holder = new GameObject(Tag);
            holder.transform.SetParent(d!.transform, false);
            // The world rotation is reset so the column rises straight up, even when the torch is
            // tilted.
            holder.transform.rotation = Quaternion.identity;
            // Cancel the parent scale: heights are then in true metres and the
            // copied radii/length are used as is.
            var ls = d!.transform.lossyScale;
            // The scale is floored at 1e-4 so a zero scale axis cannot cause a division by zero.
            // With a parent lossyScale of 0.5 the holder gets 2, which keeps net scale at 1.
            holder.transform.localScale = new Vector3(1f / Mathf.Max(ls.x, 1e-4f), 1f / Mathf.Max(ls.y, 1e-4f), 1f / Mathf.Max(ls.z, 1e-4f));

            // Copies are spaced one radius apart to reach the full height. A 10 m radius gives
            // ceil(110/10) = 11 copies at 10..110 m, and a 12 m radius gives 10 copies reaching
            // 120 m.
            int copies = Mathf.CeilToInt(Height / range);
            for (int i = 1; i <= copies; i++)
            {
                // Inactive while the force field is filled in, activated once it is set up.
                var go = new GameObject("Demister" + i);
                // The object is added inactive so Demister's Awake and OnEnable run only after the
                // force field on it is fully configured.
                go.SetActive(false);
                go.transform.SetParent(holder.transform, false);
                go.transform.localPosition = new Vector3(0f, i * range, 0f);
                var f = go.AddComponent<ParticleSystemForceField>();
                f.shape = src.shape;
                f.startRange = src.startRange;
                f.endRange = src.endRange;
                f.length = src.length;
                f.directionX = src.directionX;
                f.directionY = src.directionY;
                f.directionZ = src.directionZ;
                f.gravity = src.gravity;
                f.gravityFocus = src.gravityFocus;
                f.rotationSpeed = src.rotationSpeed;
                f.rotationAttraction = src.rotationAttraction;
                f.rotationRandomness = src.rotationRandomness;
                f.drag = src.drag;
                f.multiplyDragByParticleSize = src.multiplyDragByParticleSize;
                f.multiplyDragByParticleVelocity = src.multiplyDragByParticleVelocity;
                f.vectorField = src.vectorField;
                f.vectorFieldSpeed = src.vectorFieldSpeed;
                f.vectorFieldAttraction = src.vectorFieldAttraction;
                var dm = go.AddComponent<Demister>();
                // The vanilla delay is copied so the added demisters switch off on the same timing
                // as the torch's own.
                dm.m_disableForcefieldDelay = d!.m_disableForcefieldDelay;
                go.SetActive(true);
            }
            // one-time confirmation in the log so the values are verifiable
            if (!logged) { logged = true; Plugin.Log.LogInfo($"[WispColumn] Wisp Torch column: radius {range:0.#} m (from the torch's force field), {copies} extra demisters up to {copies * range:0} m above the torch"); }
        }
    }
}
