/*
 * Fits a ship's hold with a working interior: a lit hearth cloned from the vanilla prefab, heat
 * triggers, comfort pieces, a large chest, a stair with ladders through the hatch and, if
 * configured, boarding ladders outside each rail. Build runs these steps in order and puts each
 * new object under one parts root, tagged with HoldPart so later passes can tell added objects
 * from the ship's own. Cloned vanilla prefabs go through Strip, which leaves only their look,
 * colliders and chosen effects, and then through SetLayer. The public wrappers expose Strip,
 * SetLayer and AddLadder to other code.
 */
using System.Linq;
using UnityEngine;

namespace Ixrilio.Modules.Knarr
{
    internal static class Hold
    {
        /// <summary>
        /// Overwritten on each Build call with the material set that call received.
        /// </summary>
        internal static Mats LastMats;

        // own comfort group, apart from the vanilla ones
        private const Piece.ComfortGroup HoldComfortGroup = (Piece.ComfortGroup)101;

        /// <summary>
        /// Finds or creates the single kinematic, gravity-free body named hf_heat_body under root.
        /// Build calls this once per heat slice, so after the first call it returns the same
        /// transform each time.
        /// </summary>
        internal static Transform HeatBody(Transform root)
        {
            var t = root.Find("hf_heat_body");
            if (t) return t; // one kinematic body for the heat triggers, keeps the sim cheap
            var go = new GameObject("hf_heat_body") { layer = LayerMask.NameToLayer("character_trigger") };
            go.transform.SetParent(root, false);
            go.AddComponent<HoldPart>();
            var rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true; rb.useGravity = false;
            rb.interpolation = RigidbodyInterpolation.None; rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
            return go.transform;
        }

        /// <summary>
        /// Instantiates the named prefab from the ZNetScene under Builder.Root and names the copy
        /// "hf_" plus the prefab name. Callers reparent it themselves. A missing prefab logs a
        /// warning and returns null, and fpInfo is always null.
        /// </summary>
        internal static GameObject CloneVisual(ZNetScene zns, string prefab, Transform parent, bool keepColliders, out Fireplace fpInfo)
        {
            fpInfo = null;
            var src = zns.GetPrefab(prefab);
            if (src == null) { K.Log.LogWarning("[Knarr] prefab " + prefab + " missing"); return null; }
            var inst = Object.Instantiate(src, Builder.Root, false);
            inst.name = "hf_" + prefab;
            return inst;
        }

        // strip a visual hold piece of the scripts it would run on its own (a vanilla fireplace would
        // add its own use point and let the player put it out); renderers, lights, particles and sound
        // stay, colliders and smoke spawners only when asked; effect areas without a collider go
        private static void Strip(GameObject inst, bool keepColliders, bool keepSmoke)
        {
            // The list is walked from its end, so components found later in the hierarchy order
            // are destroyed before earlier ones.
            foreach (var c in inst.GetComponentsInChildren<Component>(true).Reverse())
            {
                if (c == null || c is Transform || c is Renderer || c is MeshFilter || c is Light
                    || c is ParticleSystem || c is LODGroup || c is LightFlicker || c is LightLod
                    || c is AudioSource || c is ZSFX || c is ParticleSystemRenderer) continue;
                // Colliders survive only when keepColliders is set. Effect areas are always spared
                // here so the second loop can judge them by their collider.
                if (keepColliders && c is Collider) continue;
                if (c is EffectArea) continue;
                if (keepSmoke && c is SmokeSpawner) continue;
                Object.DestroyImmediate(c);
            }
            // An effect area with no collider on its own GameObject has no volume to act in, so
            // only its component is removed. The object and any other kept parts stay.
            foreach (var ea in inst.GetComponentsInChildren<EffectArea>(true))
                if (ea != null && ea.GetComponent<Collider>() == null) Object.DestroyImmediate(ea);
        }

        internal static void StripPublic(GameObject inst, bool keepColliders, bool keepSmoke) => Strip(inst, keepColliders, keepSmoke);
        internal static void SetLayerPublic(GameObject g, int layer) => SetLayer(g, layer);
        internal static void AddLadderPublic(Transform root, Vector3 at, Vector3 target, int layer, string name, Vector3? size = null) => AddLadder(root, at, target, layer, name, size);

        // boarding trigger along the bulwark, leading onto the deck. side: +1 starboard, -1 port.
        internal static void BoardingInteraction(Transform root, Vector3 top, int side, float deckTop, int L)
        {
            float zTop = top.y + 0.1f, zBot = -0.8f, tall = zTop - zBot, depth = 0.7f, width = 0.4f;
            var go = new GameObject(side > 0 ? "hf_boarding_stb" : "hf_boarding_port") { layer = L };
            go.transform.SetParent(root, false); go.AddComponent<HoldPart>();
            go.transform.localPosition = new Vector3(top.x + side * 0.15f, width, top.z);
            var c = go.AddComponent<BoxCollider>(); c.size = new Vector3(0.2f, tall, depth + 0.1f); c.center = new Vector3(0f, (zTop + zBot) / 2f - width, 0f);
            var t = new GameObject("target"); t.transform.SetParent(root, false);
            t.transform.localPosition = new Vector3(top.x - side * 1.4f, deckTop + 0.1f, top.z);
            t.transform.localRotation = Quaternion.LookRotation(new Vector3(-side, 0f, 0f));
            go.AddComponent<Ladder>().m_targetPos = t.transform; go.GetComponent<Ladder>().m_name = "$hf_knarr_ladder_board"; go.GetComponent<Ladder>().m_useDistance = 3.2f;
        }

        /// <summary>
        /// Sets the layer on g and every child, active or not. With keepTriggers, the default,
        /// objects carrying an EffectArea keep their existing layer.
        /// </summary>
        private static void SetLayer(GameObject g, int layer, bool keepTriggers = true)
        {
            foreach (var t in g.GetComponentsInChildren<Transform>(true))
            {
                if (keepTriggers && t.GetComponent<EffectArea>() != null) continue;
                t.gameObject.layer = layer;
            }
        }

        public static void Build(ZNetScene zns, GameObject go, Builder.Cal c, float newDeckY, Mats mats)
        {
            // pin the fixture's state objects
            void On(GameObject g, bool on) { if (g) g.SetActive(on); }
            LastMats = mats;
            // Hold offsets are divided by this scale. With a value of 2, for example, the hearth's
            // 1.3 offset from zMin becomes 0.65.
            float kk = K.Scale.Value;
            int L = go.layer;
            // Falls back to the ship object itself when Geo has no parts root.
            var parts = Geo.PartsRoot ?? go.transform; // everything we add goes here
            // Places the hearth near the zMin end of the hold. For example, zMin -6 and scale 1
            // give fireZ -4.7.
            float fireZ = c.zMin + 1.3f / kk;
            GameObject inst; float zLen, deckDelta; int steps;
            {
                // ---- the fireplace: the vanilla hearth, cloned into the hold ----
                inst = CloneVisual(zns, "hearth", parts, true, out _);
                if (inst != null)
                {
                    var fp = inst.GetComponent<Fireplace>();
                    // The spawner is looked up before Strip runs. If the fireplace has no smoke
                    // spawner reference, the first SmokeSpawner among the children is used.
                    var spawner = fp ? fp.m_smokeSpawner : inst.GetComponentInChildren<SmokeSpawner>(true);
                    if (fp)
                    {
                        // Forces the look of a high, fully fuelled fire. The low, half and empty
                        // variants are switched off.
                        On(fp.m_enabledObject, true); On(fp.m_enabledObjectHigh, true); On(fp.m_enabledObjectLow, false);
                        On(fp.m_fullObject, true); On(fp.m_halfObject, false); On(fp.m_emptyObject, false);
                        if (fp.m_playerBaseObject) Object.DestroyImmediate(fp.m_playerBaseObject);
                    }
                    // Keeps colliders and smoke so the spawner found above still exists when it is
                    // moved below.
                    Strip(inst, true, true);
                    // drop the player-base and burning flags; an area left with nothing is removed,
                    // one without a collider loses its component
                    foreach (var ea in inst.GetComponentsInChildren<EffectArea>(true))
                    {
                        // Clears the two flags bit by bit. An area marked Heat plus Burning keeps
                        // Heat, while one marked only PlayerBase drops to zero and its whole
                        // GameObject is destroyed.
                        ea.m_type &= ~(EffectArea.Type.PlayerBase | EffectArea.Type.Burning);
                        if (ea.m_type == 0) Object.DestroyImmediate(ea.gameObject);
                        else if (ea.GetComponent<Collider>() == null) Object.DestroyImmediate(ea);
                    }
                    inst.transform.SetParent(parts, false);
                    inst.transform.localPosition = new Vector3(0f, c.deckY, fireZ);
                    inst.transform.localRotation = Quaternion.Euler(0, 0, 0);
                    // SetLayer runs before HoldPart is added and leaves effect-area objects on
                    // their own layer.
                    SetLayer(inst, L); inst.AddComponent<HoldPart>();
                    // The point passed in sits 0.9 up and 0.6 forward in hearth space, divided by
                    // scale, and is converted to world space.
                    FireFx.Tune(inst, go.transform, inst.transform.TransformPoint(new Vector3(0, 0.9f / kk, 0.6f / kk)));
                    // smoke: the spawner moves up to the mast root, above the new deck
                    float mast = c.zMin + 0.35f / kk; Vector3 poleRoot = new Vector3(0f, newDeckY + 0.3f / kk, mast);
                    // The spawner is reparented under the parts root so it no longer follows the
                    // hearth, and its m_stopFireOnStart flag is cleared.
                    if (spawner) { spawner.transform.SetParent(parts, false); spawner.transform.localPosition = poleRoot; spawner.m_stopFireOnStart = false; }
                }
            }
            {
                // ---- heat: five box triggers along the hold, between the old and the new deck ----
                zLen = c.zMax - c.zMin; deckDelta = (newDeckY - c.deckY); steps = 5;
                for (int i = 0; i < steps; i++)
                {
                    // Splits zMin to zMax into equal slices. With zLen 10 each slice is 2 long, so
                    // the first runs from zMin to zMin + 2.
                    float za = c.zMin + zLen * i / steps, zb = c.zMin + zLen * (i + 1) / steps;
                    // Uses the narrower of the two slice ends, less the band thickness and a 0.1
                    // gap. The result is never below 0.5, so a tapering bow still gets a 1 m wide
                    // box.
                    float wHalf = Mathf.Max(0.5f, Mathf.Min(Geo.HalfWidthAt(c, za), Geo.HalfWidthAt(c, zb)) - Geo.BandT - 0.1f);
                    var zo = new GameObject("hf_heat"); zo.transform.SetParent(HeatBody(parts), false); zo.AddComponent<HoldPart>();
                    zo.layer = LayerMask.NameToLayer("character_trigger");
                    // Centred halfway between the old and the new deck, so its height of deckDelta
                    // fills the gap between them.
                    zo.transform.localPosition = new Vector3(0f, c.deckY + deckDelta / 2f, (za + zb) / 2f);
                    var bc = zo.AddComponent<BoxCollider>(); bc.isTrigger = true;
                    // The extra 0.02 of length makes neighbouring slices overlap, so no gap opens
                    // between triggers.
                    bc.size = new Vector3(wHalf * 2f, deckDelta, zb - za + 0.02f);
                    zo.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
                }
            }
            {
                // ---- comfort pieces spread along the hold, one per 9 m ----
                int nCom = Mathf.Max(1, Mathf.CeilToInt(zLen * kk / 9f));
                for (int i = 0; i < nCom; i++)
                {
                    // The piece count is at least one and rises with scaled hold length. For
                    // example, zLen 10 at scale 1 gives ceil(1.11) = 2, placed at one quarter and
                    // three quarters of the length.
                    var com = new GameObject("hf_comfort"); com.transform.SetParent(parts, false); com.AddComponent<HoldPart>();
                    com.transform.localPosition = new Vector3(0f, c.deckY + 1.2f / kk, c.zMin + zLen * (i + 0.5f) / nCom);
                    var cp = com.AddComponent<Piece>(); cp.m_name = "$hf_knarr_hearth"; cp.m_comfort = K.HearthComfort.Value;
                    // Each hold piece shares this comfort group, and none can be removed by the
                    // player.
                    cp.m_comfortGroup = HoldComfortGroup; cp.m_canBeRemoved = false;
                }
            }
            {
                // ---- hold chest: the ship's first container becomes one 8x8 chest at the forward end, its own
                //      renderers hidden and a scaled blackmetal chest model shown in their place ----
                var chestDrak = go.GetComponentsInChildren<Container>(true).FirstOrDefault();
                if (chestDrak != null)
                {
                    // Changing width and height gives the container an 8 by 8 grid.
                    chestDrak.m_width = 8; chestDrak.m_height = 8; chestDrak.m_name = "$hf_knarr_hold_chest";
                    foreach (var r in chestDrak.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                    // Sets the world position and rotation, not the local ones, using the hold
                    // coordinates 1.6 before zMax, scaled.
                    chestDrak.transform.position = new Vector3(0f, c.deckY, c.zMax - 1.6f / kk);
                    chestDrak.transform.rotation = Quaternion.Euler(0, 180, 0);
                    var chestModel = CloneVisual(zns, "piece_chest_blackmetal", parts, true, out _);
                    if (chestModel != null)
                    {
                        Strip(chestModel, true, false);
                        chestModel.transform.SetParent(chestDrak.transform, false);
                        chestModel.transform.localPosition = Vector3.zero; chestModel.transform.localRotation = Quaternion.identity;
                        // The model is parented to the container at zero offset, so its scale of 2
                        // / kk applies inside the container's transform.
                        chestModel.transform.localScale = Vector3.one * (2f / kk);
                        SetLayer(chestModel, L); chestModel.AddComponent<HoldPart>();
                        foreach (var r in chestModel.GetComponentsInChildren<Renderer>(true))
                        {
                            r.enabled = true;
                            // Each material is swapped for what Looks.Moveable returns under the
                            // original name plus "_hf". Empty material slots stay empty.
                            r.sharedMaterials = r.sharedMaterials.Select(m => m ? Looks.Moveable(m, m.name + "_hf") : m).ToArray();
                        }
                    }
                }
                else K.Log.LogWarning("[Knarr] Drakkar container not found");
            }
            {
                // ---- hatch to the hold: stair treads with black stringers and posts, gold handrails,
                //      a sloped collider and ladders up and down ----
                var hatchR = Geo.Hatch;
                // The horizontal run is 1.2 times the drop. For example, a 2 m drop gives a 2.4 m
                // run.
                float deckDrop = newDeckY - c.deckY, zEnd = deckDrop * 1.2f;
                // Steps are about 0.27 / kk high with at least six. A 2 m drop at scale 1 gives
                // round(7.4) = 7 steps.
                int nStep = Mathf.Max(6, Mathf.RoundToInt(deckDrop / (0.27f / kk)));
                // The stair is centred on the hatch rectangle and takes 85% of its width. It
                // starts at the hatch edge z0, and z1 is its foot on the old deck.
                float z0 = hatchR.yMin, z1 = z0 + zEnd, hx = hatchR.center.x, hwStep = hatchR.width * 0.85f;  // slanted ramp
                var mbTread = new MeshBuilder(); var mbBlack = new MeshBuilder(); var mbGold = new MeshBuilder();
                for (int i = 0; i < nStep; i++)
                {
                    float u = (i + 1f) / nStep;
                    // u runs from 1/nStep to 1, so py climbs toward the new deck while pz moves
                    // from z1 back to z0. The top tread lands at the hatch edge, and 0.05 is taken
                    // off the height.
                    float py = c.deckY + deckDrop * u - 0.05f, pz = Mathf.Lerp(z1, z0, u);
                    // Each tread is 0.05 deeper than its share of the run, so neighbouring treads
                    // overlap.
                    mbTread.Box(new Vector3(hx, py, pz + zEnd / nStep * 0.5f), new Vector3(hwStep, 0.08f, zEnd / nStep + 0.05f), Quaternion.identity, 0.5f);
                }
                var ramp0 = new Vector3(0f, c.deckY, z1); var ramp1 = new Vector3(0f, newDeckY, z0);
                // The stringers and handrails are rotated so their long axis runs from the foot of
                // the stair to its top.
                var rampRot = Quaternion.LookRotation((ramp1 - ramp0).normalized, Vector3.up);
                float rampLen = (ramp1 - ramp0).magnitude;
                // There is one stringer line just outside each edge of the treads.
                foreach (float sx in new[] { hx - hwStep / 2f - 0.05f, hx + hwStep / 2f + 0.05f })
                {
                    mbBlack.Box(new Vector3(sx, (c.deckY + newDeckY) / 2f, (z1 + z0) / 2f), new Vector3(0.08f, 0.3f, rampLen), rampRot, 0.5f);
                    mbGold.Box(new Vector3(sx, (c.deckY + newDeckY) / 2f + 0.95f / kk, (z1 + z0) / 2f), new Vector3(0.07f, 0.07f, rampLen), rampRot, 0.5f);
                    // Five posts per side, at u = 0, 0.25, 0.5, 0.75 and 1, raised by half their
                    // 0.95 / kk height so they stand on the slope.
                    for (int i = 0; i <= 4; i++)
                    {
                        float u = i / 4f;
                        mbBlack.Box(new Vector3(sx, Mathf.Lerp(c.deckY, newDeckY, u) + 0.47f / kk, Mathf.Lerp(z1, z0, u)), new Vector3(0.07f, 0.95f / kk, 0.07f), Quaternion.identity, 0.5f);
                    }
                }
                mbTread.Emit(parts, "hf_stair_treads", mats.ashFloor, L);
                mbBlack.Emit(parts, "hf_stair_black", mats.black, L);
                mbGold.Emit(parts, "hf_stair_gold", mats.gold, L);
                // One sloped solid box under the treads gives a smooth walking surface, and the
                // visual steps carry no colliders.
                var stairCol = new GameObject("hf_stair_col") { layer = L };
                stairCol.transform.SetParent(parts, false); stairCol.AddComponent<HoldPart>();
                stairCol.transform.localPosition = new Vector3(hx, (c.deckY + newDeckY) / 2f - 0.05f, (z1 + z0) / 2f);
                stairCol.transform.localRotation = rampRot;
                stairCol.AddComponent<BoxCollider>().size = new Vector3(hwStep, 0.1f, rampLen);
                // Two ladders stand in opposite pairs. The first, at the stair foot, moves the
                // player past the hatch edge onto the new deck. The second, beside the hatch,
                // moves the player to the stair foot.
                AddLadder(parts, new Vector3(hx, c.deckY + 0.8f, z1 + 0.6f), new Vector3(hx, newDeckY + 0.1f, z0 - 0.8f), L, "$hf_knarr_ladder_up", size: null);
                AddLadder(parts, new Vector3(hx, newDeckY + 0.8f, z0 - 0.6f), new Vector3(hx, c.deckY + 0.1f, z1 + 0.8f), L, "$hf_knarr_ladder_down", size: null);
                // the ship's own ladders can be hidden
                if (K.HideDrakkarLadders.Value) HideVanillaLadders(go);
                if (K.BoardingLadders.Value) // boarding ladders outside each rail
                {
                    BoardingLadder(go, parts, c, newDeckY, 1, mats, L);
                    BoardingLadder(go, parts, c, newDeckY, -1, mats, L);
                }
                K.Log.LogInfo($"[Knarr] hold: fireplace z={fireZ:F2}, chest z={c.zMax - 1.6f / kk:F2}, hatch {Geo.Hatch}, stair {nStep} steps");
            }
        }

        private static void HideVanillaLadders(GameObject go)
        {
            int n = 0;
            foreach (var l in go.GetComponentsInChildren<Ladder>(true))
            {
                // Skips ladders inside added hold parts and a ladder on the ship root itself.
                if (l.GetComponentInParent<HoldPart>(true) != null || l.gameObject == go) continue; // our ladders
                // a ladder on a larger model or holding the ship is only switched off, not hidden
                if (l.GetComponentsInChildren<Renderer>(true).Length > 8 || l.GetComponentInChildren<Ship>(true) != null) { l.enabled = false; continue; }
                l.gameObject.SetActive(false); n++;
            }
            K.Log.LogInfo($"[Knarr] removed {n} Drakkar ladders");
        }

        // rail ladders: black posts and rungs with gold caps on the outer face of the hull, from below the
        // old deck up past the bulwark, and a boarding trigger beside them leading onto the new deck
        private static void BoardingLadder(GameObject go, Transform root, Builder.Cal c, float newDeckY, int side, Mats mats, int L)
        {
            // Offsets are again divided by scale. The ladder sits 4 / scale toward negative z.
            float fk = K.Scale.Value;
            float fz = -4f / fk, halfW = Geo.HalfWidthAt(c, fz) + 0.12f / fk; // on the band's outer face
            // The ladder reaches from 1.05 / scale below the old deck to 0.1 / scale above the
            // bulwark top on the new deck.
            float topY = newDeckY + K.BulwarkMeters.Value / fk + 0.1f / fk, botY = c.deckY - 0.25f / fk - 0.8f / fk;
            float x = side * halfW, rungW = 0.7f / fk, rx = side * 0.08f / fk;
            var mbW = new MeshBuilder(); var mbGold = new MeshBuilder();
            foreach (float oz in new[] { -rungW / 2f, rungW / 2f })
            {
                // There are two posts, 0.7 / scale apart along z, each spanning the full height,
                // with a gold cube cap just above its top.
                mbW.Box(new Vector3(x + rx, (topY + botY) / 2f, fz + oz), new Vector3(0.09f / fk, topY - botY, 0.09f / fk), Quaternion.identity, 0.5f);
                mbGold.Box(new Vector3(x + rx, topY + 0.06f / fk, fz + oz), new Vector3(0.12f / fk, 0.12f / fk, 0.12f / fk), Quaternion.identity, 0.5f);
            }
            // Rungs start 0.2 above the foot and repeat every 0.35, stopping before the last 0.1
            // below the top. With scale 1 and a 3 m ladder this gives eight rungs.
            for (float ry = botY + 0.2f / fk; ry < topY - 0.1f / fk; ry += 0.35f / fk)
                mbW.Box(new Vector3(x + rx, ry, fz), new Vector3(0.06f / fk, 0.06f / fk, rungW), Quaternion.identity, 0.5f);
            string side0 = side > 0 ? "stb" : "port";
            mbW.Emit(root, "hf_ladder_" + side0, mats.black, L);
            mbGold.Emit(root, "hf_ladder_gold_" + side0, mats.gold, L);
            var go2 = new GameObject("hf_boarding_" + side0) { layer = L };
            go2.transform.SetParent(root, false); go2.AddComponent<HoldPart>();
            // The trigger object sits 0.15 / scale above the old deck. Its collider centre is
            // offset back by that height, so the box still spans botY to topY.
            float yEnter = c.deckY - 0.25f / fk + 0.4f / fk;
            go2.transform.localPosition = new Vector3(x + side * 0.15f / fk, yEnter, fz);
            var col = go2.AddComponent<BoxCollider>(); col.size = new Vector3(0.2f / fk, topY - botY, rungW + 0.1f / fk); col.center = new Vector3(0f, (topY + botY) / 2f - yEnter, 0f);
            var tgt = new GameObject("target"); tgt.transform.SetParent(root, false);
            // The landing point is 1.4 / scale inboard of the hull face but at least 0.5 from the
            // centreline, and it faces inward.
            tgt.transform.localPosition = new Vector3(side * Mathf.Max(0.5f, halfW - 1.4f / fk), newDeckY + 0.1f / fk, fz);
            tgt.transform.localRotation = Quaternion.LookRotation(new Vector3(-side, 0f, 0f));
            go2.AddComponent<Ladder>().m_targetPos = tgt.transform; go2.GetComponent<Ladder>().m_name = "$hf_knarr_ladder_board"; go2.GetComponent<Ladder>().m_useDistance = 3.2f;
        }

        private static void AddLadder(Transform root, Vector3 at, Vector3 target, int layer, string name, Vector3? size = null)
        {
            // a solid box with a vanilla Ladder interaction that moves the player to the target
            var go = new GameObject("hf_ladder"); go.layer = layer; go.transform.SetParent(root, false);
            go.transform.localPosition = at; go.AddComponent<HoldPart>();
            var col = go.AddComponent<BoxCollider>(); col.size = size ?? new Vector3(0.6f, 0.6f, 0.2f); col.isTrigger = false;
            // The target is parented to the ladder's parent, not the ladder, so target and at are
            // both given in root space.
            var tgt = new GameObject("target"); tgt.transform.SetParent(go.transform.parent, false); tgt.transform.localPosition = target;
            // The use distance of 2.5 is shorter than the 3.2 used by boarding triggers.
            var l = go.AddComponent<Ladder>(); l.m_targetPos = tgt.transform; l.m_name = name; l.m_useDistance = 2.5f;
        }
    }
}
