/*
 * Builds the boat prefab, caches it and registers it with the networked scene and the hammer's
 * build pieces. Build clones the Ashlands ship and first tries to fit a loaded custom model onto
 * it through BuildCustom and HoldCustom. If that is off or fails, it reshapes the clone itself:
 * Calibrate measures the hull, then the deck, rig, sail, hold, anchors and triggers are adjusted,
 * the Longship's handling is copied in and the clone is scaled last. Clones sit under an inactive
 * Root, and later scene starts only re-register the cached s_prefab. The Longship handling cached
 * in s_L lets ApplySynced re-apply speed and health settings to live boats once a Build has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ixrilio.Modules.Knarr
{
    internal static class Builder
    {
        /// <summary>
        /// Holds the finished prefab once either build path succeeds. After that, Build only
        /// re-registers it, and AddToHammer and RemoveFromHammer return early while it is still
        /// null.
        /// </summary>
        private static GameObject s_prefab;
        private static Transform s_root;
        /// <summary>
        /// These two flags keep dumps to at most one per process, even though Build runs again on
        /// each scene start. The first covers the source ships here, the second the finished prefab
        /// in Register.
        /// </summary>
        private static bool s_dumped;
        private static bool s_dumpedKnarr;

        /// <summary>
        /// Calibration figures for the cloned hull in its own unscaled local units. In outline,
        /// each Vector2 holds a position along the length in x and the half width there in y. zMin
        /// and zMax bound the stretch where the hull is near full beam.
        /// </summary>
        internal class Cal
        {
            public float deckY, gunwaleY, halfBeam, halfLen;
            public bool readable;
            public float zMin, zMax;
            public int layer;
            public float deckHalfWidth;
            public List<Vector2> outline = new List<Vector2>();
        }

        /// <summary>
        /// Created on first use and set inactive, so clones parented under it stay inactive in the
        /// hierarchy. DontDestroyOnLoad keeps it, and the cached prefab under it, across scene
        /// loads.
        /// </summary>
        internal static Transform Root
        {
            get
            {
                if (s_root == null)
                {
                    var go = new GameObject("HF_Knarr_Prefabs");
                    go.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    s_root = go.transform;
                }
                return s_root;
            }
        }

        // --- Zone registration (Start) ---
        public static void Build(ZNetScene zns)
        {
            // The scene's private name-hash table is read by reflection. This yields the
            // dictionary object itself, so the assignment in Register changes what the scene
            // resolves for this hash.
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(zns);
            int hash = K.PrefabName.GetStableHashCode();

            // An entry that exists, is alive and is not a KnarrKeep placeholder means a real
            // prefab is already registered, so a repeated call changes nothing.
            if (named.TryGetValue(hash, out var existing) && existing != null && !KnarrKeep.IsPlaceholder(existing))
                return; // already ours

            // Called on every path that goes on to register, including the cached one just below.
            KnarrKeep.Release(zns, named, hash);

            // The prefab is built only while s_prefab is null. Later scene starts only put the
            // cached object back into this scene's tables.
            if (s_prefab != null)
            {
                Register(zns, named, hash, s_prefab);
                return;
            }

            var src = zns.GetPrefab("VikingShip_Ashlands");
            var longship = zns.GetPrefab("VikingShip");
            // Both vanilla ships are needed: the Drakkar is cloned for the body and the Longship
            // supplies the handling. Returning here leaves s_prefab null, so the next Build call
            // tries again.
            if (src == null || longship == null) { K.Log.LogWarning("Drakkar/Longship prefab missing; Knarr disabled."); return; }
            // CheckDisk returns null when the assembly's files pass. Any other value is the
            // description logged below, and Build again leaves without setting s_prefab.
            string missing = Ixrilio.Core.HfRes.CheckDisk(typeof(Builder).Assembly);
            if (missing != null) { K.Log.LogError("[Knarr] Knarr disabled this session, its asset files are missing or damaged: " + missing + ". Existing Knarrs are kept safe and return once the files are in place."); return; }

            if (K.DumpPrefabs.Value && !s_dumped)
            {
                s_dumped = true;
                foreach (var n in new[] { "VikingShip_Ashlands", "VikingShip", "Karve" })
                {
                    var p = zns.GetPrefab(n);
                    if (p) Dump.Prefab(p);
                }
            }
            // Reset on each full build so the flag describes whichever path below actually
            // produces the prefab.
            K.UsingCustomHull = false;
            if (K.CustomHull.Value)
            {
                var model = KnarrModel.Get();
                if (model == null)
                    K.Log.LogWarning("[Knarr] custom model unavailable (" + KnarrModel.LoadError + "); using the cloned-Drakkar look");
                else
                {
                    GameObject built = null;
                    // BuildCustom destroys its partial clone before rethrowing. A failure here
                    // leaves nothing behind, and with built back at null the code falls through to
                    // the cloned-Drakkar path.
                    try { built = BuildCustom(zns, src, longship, model); }
                    catch (Exception e) { K.Log.LogWarning("[Knarr] custom hull failed, using the cloned-Drakkar look: " + e); built = null; }
                    if (built != null)
                    {
                        K.UsingCustomHull = true;
                        s_prefab = built;
                        // The loaded model is released only after a successful custom build.
                        KnarrModel.Release();
                        Register(zns, named, hash, built);
                        K.Log.LogInfo("[Knarr] registered HF_Knarr with Ilsa's custom hull");
                        return;
                    }
                }
            }

            // Cloned-hull path. Parenting under the inactive Root keeps the copy from running. The
            // identity transform makes every measurement below read in the Drakkar's unscaled
            // local units; the scale is applied only at the end.
            var go = UnityEngine.Object.Instantiate(src, Root, false);
            go.name = K.PrefabName;
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            go.AddComponent<KnarrTag>();

            // S converts game metres to local units. Example: deckY 1.0, HeadroomMeters 2 and S
            // 1.25 put newDeck at 1.0 + 1.6 + Geo.DeckThick; with BulwarkMeters 1, bandTop then
            // sits 0.8 local units above that.
            float S = K.Scale.Value;
            var cal = Calibrate(go);
            K.Log.LogInfo($"[Knarr] calibration (Drakkar local): deckY={cal.deckY:F2} gunwaleY={cal.gunwaleY:F2} halfBeam={cal.halfBeam:F2} halfLen={cal.halfLen:F2} readableHull={cal.readable}");

            // Rim metres become local via /S.
            float newDeck = cal.deckY + K.HeadroomMeters.Value / S + Geo.DeckThick; // headroom above the hold floor plus the deck planking
            float bandTop = newDeck + K.BulwarkMeters.Value / S;                   // bulwark above the new deck
            // raise is the headroom plus planking, which is the vertical lift given to the rig.
            float raise = newDeck - cal.deckY;
            var mats = Looks.Prepare(zns, go);

            // Order matters. RaiseRig uses the calibrated zMin, zMax and gunwale, and ScaleSail
            // runs after it so its yard-head check sees the raised rig. Hold.Build runs before
            // HideClutter and ExtendTriggersAndMask; both skip anything under a HoldPart, so the
            // hold's own renderers and triggers stay as built.
            Geo.Build(go, cal, newDeck, bandTop, mats);
            RaiseRig(go, cal, raise);
            ScaleSail(go, cal, bandTop);
            if (K.StaticSail.Value) MakeSailStatic(go);
            Hold.Build(zns, go, cal, newDeck, mats);
            AnchorPoints(go, cal, bandTop);
            // A Null graphics device means nothing is rendered. The sail and hull material changes
            // are skipped then, while geometry and colliders are still built.
            bool ok = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
            if (ok) Looks.ApplySail(go);
            if (ok && K.AshwoodHull.Value) Looks.RecolourHull(go);
            HideClutter(go);
            ExtendTriggersAndMask(go, cal, bandTop);

            // Localization tokens replace the Drakkar's name and description.
            var piece = go.GetComponent<Piece>();
            piece.m_name = "$hf_knarr";
            piece.m_description = "$hf_knarr_desc";
            var karvePrefab = zns.GetPrefab("Karve");
            var karveP = karvePrefab ? karvePrefab.GetComponent<Piece>() : null;
            // Build cost and crafting station are copied from the Karve when it exists; otherwise
            // the Drakkar's values stay. New Requirement objects are made so the two pieces do not
            // share entries.
            if (karveP != null)
            {
                piece.m_resources = karveP.m_resources.Select(r => new Piece.Requirement
                {
                    m_resItem = r.m_resItem, m_amount = r.m_amount, m_recover = r.m_recover, m_amountPerLevel = r.m_amountPerLevel
                }).ToArray();
                piece.m_craftingStation = karveP.m_craftingStation;
            }

            var wnt = go.GetComponent<WearNTear>();
            if (wnt)
            {
                // stamp the configured health with the same world-level factor the syncs use
                var znvS = go.GetComponent<ZNetView>();
                // The factor is 1 + world level × piece HP multiplier, used only when the prefab's
                // ZNetView has a ZDO and a Game instance exists; otherwise it is 1. Example: world
                // level 2, multiplier 0.5 and K.Health 1000 give 2000.
                float lvlS = znvS != null && znvS.GetZDO() != null && Game.instance != null ? 1f + Game.m_worldLevel * Game.instance.m_worldLevelPieceHPMultiplier : 1f;
                float baseS = K.Health.Value * lvlS;
                if (!Mathf.Approximately(wnt.m_health, baseS)) wnt.m_health = baseS;
            }

            var ship = go.GetComponent<Ship>();
            // The Longship handling is cached in s_L for ApplySynced. The clone's own values are
            // read only for its float size, which is multiplied by S.
            var H = ReadHandling(longship.GetComponent<Ship>(), longship.GetComponent<Rigidbody>());
            s_L = H;
            s_haveL = true;
            var D = ReadHandling(ship, go.GetComponent<Rigidbody>());
            // The waterline passed in is 0.25 m below the hold floor, converted to local units by
            // dividing by S.
            ApplyHandling(go, ship, H, D.floatSize * S, cal.deckY - 0.25f / S, cal.deckY, S);
            ship.m_ashlandsReady = K.AshlandsReady.Value;
            // Scaling comes last so every step above could work in unscaled local units.
            go.transform.localScale = Vector3.one * S;

            s_prefab = go;
            Register(zns, named, hash, go);

            K.Log.LogInfo($"[Knarr] usable hold floor: {Geo.FloorReport}");
            K.Log.LogInfo($"[Knarr] registered HF_Knarr (scale {S}, hold floor y={cal.deckY:F2}, new deck y={newDeck:F2}, rise {raise:F2} local)");
        }

        /// <summary>
        /// Runs the audit, the scene lists, the optional dump and the hammer entry in that order.
        /// An audit exception only warns, so registration still completes.
        /// </summary>
        private static void Register(ZNetScene zns, Dictionary<int, GameObject> named, int hash, GameObject go)
        {
            // audit the piece once per registration
            try { KnarrPieceAudit.Prefab(go, K.UsingCustomHull); } catch (Exception e) { K.Log.LogWarning("[Knarr] piece audit: " + e.Message); }
            // The Contains check keeps repeated registrations from adding the same object to the
            // scene's prefab list twice. The hash entry is simply overwritten.
            if (!zns.m_prefabs.Contains(go)) zns.m_prefabs.Add(go);
            named[hash] = go;
            if (K.DumpPrefabs.Value && !s_dumpedKnarr)
            {
                s_dumpedKnarr = true;
                try { Dump.Prefab(go); }
                catch (Exception e) { K.Log.LogWarning("[KnarrDump] " + e.Message); }
            }
            // Also reached from Build for the cached prefab, so each scene start puts the piece
            // back on the hammer when ObjectDB is up.
            AddToHammer();
        }

        public static void RemoveFromHammer()
        {
            // Returns without effect before the first build or while no ObjectDB exists.
            if (s_prefab == null || ObjectDB.instance == null) return;
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            var pt = hammer ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (pt != null) pt.m_pieces.Remove(s_prefab);
        }

        /// <summary>
        /// Re-applies the Longship handling (scaled by the speed factor) and the session health to a live boat.
        /// </summary>
        internal static void ApplySynced(GameObject go)
        {
            // The ship is left alone until a Build has cached the Longship handling, but health is
            // still synced. The speed factor is floored at 0.1. Example with k 2: forward damping
            // halves, while sail force and reverse thrust double.
            var ship = go.GetComponent<Ship>();
            if (ship != null && s_haveL)
            {
                float k = Mathf.Max(0.1f, K.SpeedFactor.Value);
                var L = s_L;
                // Uses the live float box size, falling back to the Longship's cached size when
                // the ship has no float collider.
                Vector3 floatWorld = ship.m_floatCollider ? ship.m_floatCollider.size : L.floatSize;
                ship.m_dampingForward = L.dampFwd / k;
                ship.m_sailForceFactor = L.sailFactor * k;
                ship.m_backwardForce = L.backward * k;
                // With SameTurningCircle set, the steering velocity factor keeps the Longship
                // value whatever the speed factor.
                ship.m_stearVelForceFactor = K.SameTurningCircle.Value ? L.stearVel : L.stearVel / k;
                var rb = go.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    K.Log.LogInfo($"[Knarr] rigidbody from the Longship: drag {rb.linearDamping} -> {L.rbDrag}, angular drag {rb.angularDamping} -> {L.rbAngDrag}, max angular velocity {rb.maxAngularVelocity} -> {L.rbMaxAng}");
                    rb.linearDamping = L.rbDrag; rb.angularDamping = L.rbAngDrag; rb.maxAngularVelocity = L.rbMaxAng;
                }
                // The sail force offset grows with the float box width relative to the Longship's
                // and shrinks with k. Example: Longship width 4, live width 6, offset 1 and k 1
                // give 1.5.
                ship.m_sailForceOffset = L.sailOffset * (floatWorld.x / Mathf.Max(0.1f, L.floatSize.x)) / k;
                ship.m_ashlandsReady = K.AshlandsReady.Value;
            }
            SyncHealth(go.GetComponent<WearNTear>(), go.GetComponent<ZNetView>());
        }

        private static void SyncHealth(WearNTear wnt, ZNetView nv)
        {
            // mult is zero at world level 0, so the base health is used unchanged. Example: world
            // level 3 with multiplier 0.25 gives 1.75 × K.Health.
            if (wnt == null) return;
            float mult = Game.m_worldLevel > 0 && Game.instance != null ? Game.m_worldLevel * Game.instance.m_worldLevelPieceHPMultiplier : 0f;
            float single = K.Health.Value * (1f + mult);
            // When the maximum already matches within 0.01, the method returns here. The
            // percentage and visual are therefore refreshed only after the maximum changed.
            if (Mathf.Abs(wnt.m_health - single) < 0.01f) return; wnt.m_health = single;

            if (nv == null || !nv.IsValid()) return; // no ZDO yet - the next ApplySynced pass fixes it
            // The current health stored in the ZDO defaults to the new maximum, is divided by that
            // maximum and clamped to 0..1. A boat with no stored value therefore shows as
            // undamaged.
            s_hpPct(wnt) = Mathf.Clamp01(nv.GetZDO().GetFloat(ZDOVars.s_health, single) / single);
            // The visual refresh goes through the reflected UpdateVisual. If that method was not
            // found, the null-conditional call skips it; a thrown exception only warns.
            try { s_updateVisual?.Invoke(wnt, new object[] { false }); }
            catch (Exception e) { K.Log.LogWarning("[Knarr] health visual: " + e.Message); }
        }

        /// <summary>
        /// Reflected accessors for WearNTear's private health percentage and UpdateVisual method,
        /// resolved once when the class is initialised.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTear, float> s_hpPct =
            AccessTools.FieldRefAccess<WearNTear, float>("m_healthPercentage");
        private static readonly System.Reflection.MethodInfo s_updateVisual =
            AccessTools.Method(typeof(WearNTear), "UpdateVisual", null, null);

        public static void AddToHammer()
        {
            if (s_prefab == null || ObjectDB.instance == null) return;
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            var pt = hammer ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (pt == null) return;
            // Checked first so repeated scene starts do not add the piece to the hammer twice.
            if (!pt.m_pieces.Contains(s_prefab)) pt.m_pieces.Add(s_prefab);
        }

        private static Cal Calibrate(GameObject go)
        {
            var c = new Cal();
            var ship = go.GetComponent<Ship>();
            // Triggers and the float collider are left out, so only solid colliders compete to be
            // the deck.
            var cols = go.GetComponentsInChildren<Collider>(true).Where(x => !x.isTrigger && x != ship.m_floatCollider).ToList();
            c.layer = go.layer;

            // The deck is the collider with the largest horizontal footprint that is under 1 local
            // unit tall. If none qualifies, the second pass accepts any collider whose height is
            // under half its width; bestArea is still 0 then, because the first pass found
            // nothing.
            Collider deck = null;
            float bestArea = 0f;
            foreach (var col in cols)
            {
                var b = Bnd.Of(col);
                float area = b.size.x * b.size.z;
                if (b.size.y < 1.0f && area > bestArea) { bestArea = area; deck = col; }
            }
            if (deck == null)
                foreach (var col in cols)
                {
                    var b = Bnd.Of(col);
                    float area = b.size.x * b.size.z;
                    if (b.size.y < b.size.x * 0.5f && area > bestArea) { bestArea = area; deck = col; }
                }
            if (deck != null)
            {
                c.deckHalfWidth = Bnd.Of(deck).extents.x;
                K.Log.LogInfo($"[Knarr] deck collider '{deck.name}' {Bnd.Of(deck).size} (local)");
            }

            var hull = HullRenderer(go);
            // With no hull renderer, a 12 × 6 × 30 box centred on the origin stands in for the
            // hull bounds.
            var bounds = hull != null ? Bnd.Of(hull) : new Bounds(Vector3.zero, new Vector3(12f, 6f, 30f));
            // Without a deck collider, the deck is put 35% of the way up the hull bounds. Example:
            // bounds from -2 with height 6 give 0.1.
            c.deckY = deck != null ? Bnd.Of(deck).max.y : bounds.min.y + bounds.size.y * 0.35f;
            c.halfBeam = bounds.extents.x;
            c.halfLen = bounds.extents.z * 0.86f; // prow closed off ~14%
            // A first guess, replaced below from the mesh when it can be read.
            c.gunwaleY = c.deckY + 1.2f;

            var mf = hull ? hull.GetComponent<MeshFilter>() : null;
            // Takes the mesh from a MeshFilter, else from a SkinnedMeshRenderer.
            Mesh mesh = mf ? mf.sharedMesh : (hull as SkinnedMeshRenderer) is SkinnedMeshRenderer smr ? smr.sharedMesh : null;
            // Vertices can only be read from a mesh marked readable. Otherwise the estimates above
            // stand and the outline is built from Shape further down.
            if (mesh != null && mesh.isReadable)
            {
                c.readable = true;
                var world = mesh.vertices.Select(p => hull.transform.localToWorldMatrix.MultiplyPoint3x4(p)).ToArray();
                // The gunwale is the highest vertex within 1.5 units of midships; with no vertex
                // there, the earlier guess is kept.
                float upper = world.Where(p => Mathf.Abs(p.z) < 1.5f).Select(p => p.y).DefaultIfEmpty(c.gunwaleY).Max();
                c.gunwaleY = upper;
                // The beam is set by the widest vertex in the top 0.8 units of the hull.
                c.halfBeam = world.Where(p => p.y > upper - 0.8f).Select(p => Mathf.Abs(p.x)).DefaultIfEmpty(c.halfBeam).Max();
                var near = world.Where(p => p.y > upper - 0.8f && Mathf.Abs(p.x) > 0.25f).ToArray();
                // Top-band vertices away from the centreline set the length, trimmed to 97%, but
                // only when more than 20 of them exist.
                if (near.Length > 20) c.halfLen = near.Max(p => Mathf.Abs(p.z)) * 0.97f;
                // 49 stations run from stern to bow, and each takes the widest top-band vertex
                // within 1.5 station spacings. Example: halfLen 12 gives a spacing of 0.5 and a
                // window of ±0.75. Stations with no vertex get -1 and are filled from Shape below.
                int n = 48;
                c.outline.Clear();
                for (int i = 0; i <= n; i++)
                {
                    float z = Mathf.Lerp(-c.halfLen, c.halfLen, i / (float)n);
                    float x = near.Where(p => Mathf.Abs(p.z - z) < c.halfLen / n * 1.5f).Select(p => Mathf.Abs(p.x)).DefaultIfEmpty(-1f).Max();
                    c.outline.Add(new Vector2(z, x));
                }
                for (int i = 0; i < c.outline.Count; i++)
                    if (c.outline[i].y < 0f) c.outline[i] = new Vector2(c.outline[i].x, Shape(c.outline[i].x, c));
            }

            // Calibration settings override measured values. Deck and gunwale overrides apply
            // above -0.5, beam and length overrides above 0, so values at or under those
            // thresholds keep the measurements.
            if (K.CalDeckY.Value > -0.5f) c.deckY = K.CalDeckY.Value;
            if (K.CalGunwaleY.Value > -0.5f) c.gunwaleY = K.CalGunwaleY.Value;
            if (K.CalHalfBeam.Value > 0f) c.halfBeam = K.CalHalfBeam.Value;
            if (K.CalHalfLength.Value > 0f) c.halfLen = K.CalHalfLength.Value;
            // The outline is rebuilt from Shape when there was no mesh outline, or when beam or
            // length was overridden, since a sampled outline would not fit the new dimensions.
            if (!c.readable || K.CalHalfBeam.Value > 0f || K.CalHalfLength.Value > 0f)
            {
                c.outline.Clear();
                int n = 48;
                for (int i = 0; i <= n; i++)
                {
                    float z = Mathf.Lerp(-c.halfLen, c.halfLen, i / (float)n);
                    c.outline.Add(new Vector2(z, Shape(z, c)));
                }
            }
            // Each half width is floored at 0.35 so the ends never pinch to zero.
            for (int i = 0; i < c.outline.Count; i++) c.outline[i] = new Vector2(c.outline[i].x, Mathf.Max(0.35f, c.outline[i].y));
            // zMin and zMax span the stations wider than 55% of the beam; halfBeam 3 gives a 1.65
            // threshold. With none that wide, ±60% of halfLen is used.
            var mid = c.outline.Where(p => p.y > c.halfBeam * 0.55f).ToList();
            c.zMin = mid.Count > 0 ? mid.Min(p => p.x) : -c.halfLen * 0.6f;
            c.zMax = mid.Count > 0 ? mid.Max(p => p.x) : c.halfLen * 0.6f;
            return c;
        }

        private static float Shape(float z, Cal c)
        {
            // Full beam amidships, falling to zero at ±halfLen. Example: halfBeam 3, halfLen 10, z
            // 5 give t 0.5 and 1 - 0.5^2.4 ≈ 0.811; raised to 0.55 that is ≈ 0.891, so about 2.67.
            float t = Mathf.Clamp01(Mathf.Abs(z) / c.halfLen);
            return c.halfBeam * Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Pow(t, 2.4f)), 0.55f);
        }

        internal static Renderer HullRenderer(GameObject go)
        {
            Renderer best = null;
            float bestVol = 0f;
            var lod = go.GetComponentInChildren<LODGroup>(true);
            // When a LODGroup has levels, only its most detailed level is searched, so
            // lower-detail copies of the hull are not counted.
            Renderer[] rends = lod != null && lod.GetLODs().Length > 0 ? lod.GetLODs()[0].renderers : go.GetComponentsInChildren<Renderer>(true);
            foreach (var r in rends)
            {
                if (r == null || r.sharedMaterial == null) continue;
                string m = r.sharedMaterial.name.ToLowerInvariant();
                // The result is the largest-volume renderer whose material passes this name
                // filter, or null when none does.
                if (!(m.Contains("ashlandsship") || m.StartsWith("ship"))) continue; // Ashlands* or Ship*
                if (m.Contains("sail")) continue;
                var b = Bnd.Of(r);
                float vol = b.size.x * b.size.y * b.size.z;
                if (vol > bestVol) { bestVol = vol; best = r; }
            }
            return best;
        }

        /// <summary>
        /// Moves the rig up so it sits on the raised deck: mast, sail and its anchor points, the control point, every
        /// ShipControlls and the helm chairs, each only once (transforms under another moved one are skipped), plus
        /// every Ladder target that does not already move with them.
        /// </summary>
        private static void RaiseRig(GameObject go, Cal c, float dY)
        {
            // Collects every rig transform first and moves them only afterwards, so one lift value
            // applies to all of them.
            var ship = go.GetComponent<Ship>();
            var set = new List<Transform>();
            void Add(Transform t) { if (t != null && t != go.transform && !set.Contains(t)) set.Add(t); }
            if (ship.m_mastObject) Add(ship.m_mastObject.transform);
            if (ship.m_sailObject) Add(ship.m_sailObject.transform);
            Add(ship.m_controlGuiPos);
            Add(ship.m_sailBottomTransform);
            Add(ship.m_sailFurledPosition);
            Add(ship.m_sailMidfurledPosition);
            Add(ship.m_sailUnfurledPosition);
            foreach (var sc in go.GetComponentsInChildren<ShipControlls>(true)) Add(sc.transform);
            // Only chairs lower than 0.6 above the gunwale and within 2 units of the full-beam
            // stretch are lifted; chairs outside that region stay put.
            foreach (var ch in go.GetComponentsInChildren<Chair>(true))
                if (ch.transform.position.y < c.gunwaleY + 0.6f &&
                    ch.transform.position.z > c.zMin - 2f &&
                    ch.transform.position.z < c.zMax + 2f) Add(ch.transform);
            // Keeping only the topmost members stops a child from being moved twice, once on its
            // own and once with its parent.
            var roots = set.Where(t => !set.Any(o => o != t && t.IsChildOf(o))).ToList();
            foreach (var t in roots) t.position += Vector3.up * dY;
            // Ladder targets are lifted separately unless they already sit under a moved root.
            foreach (var l in go.GetComponentsInChildren<Ladder>(true))
                if (l.m_targetPos && !roots.Any(t => l.m_targetPos.IsChildOf(t))) l.m_targetPos.position += Vector3.up * dY;
            K.Log.LogInfo($"[Knarr] raised {roots.Count} rig transforms by {dY:F2}: " + string.Join(", ", roots.Select(t => t.name)));
        }

        /// <summary>
        /// Scales the mast and sail about the mast foot so the sail cloth is as wide as the planform gives for the beam,
        /// then lifts the rig if the yard head ends up below bandTop + 1.9 m.
        /// </summary>
        private static void ScaleSail(GameObject go, Cal c, float bandTop)
        {
            var ship = go.GetComponent<Ship>();
            if (ship == null || ship.m_mastObject == null) return;
            float S = K.Scale.Value;
            float ratio = 1f;

            var sailR = SailRenderer(ship);
            float beamW = 2f * c.halfBeam * S;                                  // deck width in METRES
            float sailWidth = Ixrilio.Core.KnarrPlanform.SailWidthFor(beamW);
            if (sailR != null)
            {
                var b = Bnd.Of(sailR);
                // The rig width is the larger horizontal extent of the sail bounds in metres;
                // below 1 m the ratio stays 1. Example: a wanted 9 m against 12 m of cloth gives
                // 0.75.
                float rigW = Mathf.Max(b.size.x, b.size.z) * S;
                if (rigW > 1f) ratio = sailWidth / rigW;
                K.Log.LogInfo($"[Knarr] sail cloth now {rigW:F1} x {b.size.y * S:F1} m (world) -> rig scale {ratio:F2} for {sailWidth:F1} m width (proportional: beam {beamW:F2} m, yard {Ixrilio.Core.KnarrPlanform.YardFor(beamW):F1} m)");
            }
            // Within 1% of unchanged the method returns, which also skips the yard-head lift
            // below.
            if (Mathf.Abs(ratio - 1f) < 0.01f) return;

            var mast = ship.m_mastObject.transform;
            // Foot: the LOWEST renderer under the mast.
            float footY = Bnd.Of(mast.gameObject, out var mb) ? mb.min.y : mast.position.y;
            // The foot is the lowest point of the mast's renderer bounds, or the mast origin when
            // Bnd.Of finds none. The rig is scaled about that point so the mast stays on its step.
            var foot = new Vector3(mast.position.x, footY, mast.position.z);

            var set = new List<Transform>() { mast };
            void Add(Transform t) { if (t != null && t != go.transform && !set.Contains(t)) set.Add(t); }
            if (ship.m_sailObject) Add(ship.m_sailObject.transform);
            Add(ship.m_sailBottomTransform);
            Add(ship.m_sailFurledPosition);
            Add(ship.m_sailMidfurledPosition);
            Add(ship.m_sailUnfurledPosition);
            // Uses the same topmost-only filter as RaiseRig. Positions scale about the foot, but
            // sizes scale only for transforms carrying a renderer and for the mast, so empty
            // marker transforms just move.
            var roots = set.Where(t => !set.Any(o => o != t && t.IsChildOf(o))).ToList();
            foreach (var t in roots)
            {
                t.position = foot + (t.position - foot) * ratio;
                if (t.GetComponentInChildren<Renderer>(true) != null || t == mast) t.localScale *= ratio;
            }

            // keep the yard head at least 1.9 m above the deck band
            float oldHead = ship.m_sailUnfurledPosition ? ship.m_sailUnfurledPosition.position.y : float.MaxValue;
            // Without an unfurled marker, oldHead is float.MaxValue, so lift is negative and
            // nothing moves. Example: bandTop 4 and S 1.25 give a target of 5.52; a head at 5.0 is
            // lifted by 0.52.
            float lift = (bandTop + 1.9f / K.Scale.Value) - oldHead;
            if (lift > 0f) foreach (var t in roots) t.position += Vector3.up * lift;
            Bnd.Of(mast.gameObject, out var rm);
            K.Log.LogInfo($"[Knarr] sail x{ratio:F2} about foot y={footY:F2}; lifted {Mathf.Max(0f, lift):F2}; rig bounds now {rm.size} (local, x{K.Scale.Value} world)");
        }

        /// <summary>Adds the two anchor attach points and the KnarrAnchor, and logs the points in game metres, local to the ship origin (+X starboard, +Z toward the prow).</summary>
        private static void AnchorPoints(GameObject go, Cal c, float bandTop)
        {
            float S = K.Scale.Value;
            float wl = c.deckY - 0.25f / S; // waterline: 0.25 m under the hold floor
            // fmtS reports a local point in game metres, with height measured from the waterline.
            Func<Transform, string> fmtS = t => { var p = t.localPosition; return $"({p.x * S:F2}, {(p.y - wl) * S:F2}, {p.z * S:F2})"; };
            // The anchor station is 15.5 m forward, capped at 95% of the half length.
            float az = Mathf.Min(15.5f / S, c.halfLen * 0.95f); // on the foredeck
            float halfAtAz = Geo.HalfWidthAt(c, az);
            var dr = new GameObject("attach_anchor").transform;
            dr.SetParent(go.transform, false);
            // The anchor point sits 3 m to starboard, clamped between 0.3 m and 0.25 m inside the
            // half width at that station, and 0.1 m above the band. Example: S 1.25 and half width
            // 2 give 3/S = 2.4, capped to 1.8.
            dr.localPosition = new Vector3(Mathf.Clamp(3f / S, 0.3f / S, halfAtAz - 0.25f / S), bandTop + 0.1f / S, az);
            var ch = new GameObject("attach_anchor_chain").transform;
            ch.SetParent(go.transform, false);
            ch.localPosition = new Vector3(halfAtAz + 0.05f / S, bandTop - 0.5f / S, az + 0.3f / S); // overboard starboard, under the foredeck rail
            go.AddComponent<KnarrAnchor>();
            K.Log.LogInfo($"[Knarr] attach_anchor {fmtS(dr)}  attach_anchor_chain {fmtS(ch)}  (game metres, origin = waterline centre, +X starboard, +Z bow)");
        }

        internal static Renderer SailRenderer(Ship ship)
        {
            var host = ship.m_sailObject ? ship.m_sailObject : ship.m_mastObject;
            if (!host) return null;
            // Picks the first non-particle renderer with "sail" in its material name, under the
            // sail object or else the mast. Null when neither object exists or nothing matches.
            return host.GetComponentsInChildren<Renderer>(true).FirstOrDefault(x => x.sharedMaterial && x.sharedMaterial.name.ToLowerInvariant().Contains("sail") && !(x is ParticleSystemRenderer));
        }

        /// <summary>
        /// Static fallback sail: removes the cloth simulation (the sail cloth and every MagicaCloth component) and adds a StaticSail.
        /// </summary>
        private static void MakeSailStatic(GameObject go)
        {
            var ship = go.GetComponent<Ship>();
            // The cloth component is held in a private Ship field, so it is fetched by reflection.
            var cloth = AccessTools.Field(typeof(Ship), "m_sailCloth").GetValue(ship) as Component;
            if (cloth != null) UnityEngine.Object.DestroyImmediate(cloth);
            // The remaining cloth components are matched by namespace prefix, under the sail
            // object or, lacking one, the mast.
            foreach (var c in (ship.m_sailObject ? ship.m_sailObject : ship.m_mastObject).GetComponentsInChildren<Component>(true))
                if (c != null && c.GetType().Namespace != null && c.GetType().Namespace.StartsWith("MagicaCloth"))
                    UnityEngine.Object.DestroyImmediate(c);
            ship.m_hasSail = false;
            go.AddComponent<StaticSail>();
            K.Log.LogInfo("[Knarr] static sail fallback enabled (MagicaCloth removed)");
        }

        /// <summary>
        /// Extends each hull trigger up to bandTop+1.5 and stretches the water-mask quads up to just under the deck band.
        /// </summary>
        private static void ExtendTriggersAndMask(GameObject go, Cal c, float bandTop)
        {
            var ship = go.GetComponent<Ship>();
            foreach (var bc in go.GetComponentsInChildren<BoxCollider>(true))
            {
                // Skips non-triggers, the float collider, effect areas and hold parts.
                if (!bc.isTrigger || bc == ship.m_floatCollider) continue;
                if (bc.GetComponent<EffectArea>() != null || bc.GetComponentInParent<HoldPart>() != null) continue;
                var b = Bnd.Of(bc);
                // need is how far the top must rise to reach 1.5 above the band. BoxCollider size
                // is local, so need is divided by the lossy y scale. Example: bandTop 4, top 3 and
                // scale 1.25 give size +2 and centre +1, so the bottom stays in place.
                float need = bandTop + 1.5f - b.max.y;
                if (need <= 0f) continue;
                Vector3 s = bc.transform.lossyScale;
                float lifts = need / Mathf.Max(0.001f, s.y);
                bc.size += new Vector3(0f, lifts, 0f);
                bc.center += new Vector3(0f, lifts / 2f, 0f);
                K.Log.LogInfo($"[Knarr] extended trigger '{bc.name}' up by {need:F2}");
            }

            // Hull water-mask quads: stretch them up to 0.2 under the deck band, keeping their bottom in place.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Matched by material name prefix. Quads under 0.05 tall and ones already reaching
                // the target are skipped.
                if (r.sharedMaterial == null || !r.sharedMaterial.name.ToLowerInvariant().StartsWith("watermask")) continue;
                var b = Bnd.Of(r);
                float bottom = b.min.y, top = b.max.y;
                if (top - bottom < 0.05f) continue;
                float targetTop = bandTop - 0.2f;
                if (targetTop <= top) continue;
                // Example: bottom 0, top 2 and target 3.8 give k 1.9. The pivot height is rescaled
                // from the bottom by the same k, which keeps the bottom edge where it was.
                float k = (targetTop - bottom) / (top - bottom);
                var tr = r.transform;
                Vector3 orig = tr.position;
                tr.localScale = Vector3.Scale(tr.localScale, new Vector3(1f, k, 1f));
                tr.position = new Vector3(orig.x, bottom + (orig.y - bottom) * k, orig.z);
                K.Log.LogInfo($"[Knarr] watermask '{r.name}' stretched x{k:F2} to y={targetTop:F2}");
            }
        }

        /// <summary>
        /// Defaults apply when there is no rigidbody (mass 1000, drag 0, angular drag 0.05, max
        /// angular velocity 7) or no float collider (6 × 1 × 20). The float size is in world units
        /// through the collider's lossy scale.
        /// </summary>
        private static Handling ReadHandling(Ship s, Rigidbody rb) => new Handling
        {
            disable = s.m_disableLevel, force = s.m_force, forceDist = s.m_forceDistance, damping = s.m_damping,
            dampSide = s.m_dampingSideway, dampFwd = s.m_dampingForward, angDamp = s.m_angularDamping,
            sailFactor = s.m_sailForceFactor, sailOffset = s.m_sailForceOffset, rudderSpeed = s.m_rudderSpeed,
            stearOffset = s.m_stearForceOffset, stearForce = s.m_stearForce, stearVel = s.m_stearVelForceFactor,
            backward = s.m_backwardForce, rudderMax = s.m_rudderRotationMax, waterOffset = s.m_waterLevelOffset,
            mass = rb ? rb.mass : 1000f, rbDrag = rb ? rb.linearDamping : 0f, rbAngDrag = rb ? rb.angularDamping : 0.05f,
            rbMaxAng = rb ? rb.maxAngularVelocity : 7f,
            floatSize = s.m_floatCollider ? Vector3.Scale(s.m_floatCollider.size, s.m_floatCollider.transform.lossyScale) : new Vector3(6f, 1f, 20f)
        };
        /// <summary>
        /// s_haveL stays false until a Build reads the Longship, which lets ApplySynced tell an
        /// unset s_L from a real one.
        /// </summary>
        private static Handling s_L; private static bool s_haveL;

        internal struct Handling
        {
            public float disable, force, forceDist, damping, dampSide, dampFwd, angDamp;
            public float sailFactor, sailOffset, rudderSpeed, stearOffset, stearForce, stearVel, backward, rudderMax, waterOffset;
            public float mass, rbDrag, rbAngDrag, rbMaxAng;
            public Vector3 floatSize;
        }

        private static void ApplyHandling(GameObject go, Ship ship, Handling L, Vector3 floatWorld, float waterlineLocal, float holdFloorLocal, float S)
        {
            float k = K.SpeedFactor.Value;
            var D = ReadHandling(ship, go.GetComponent<Rigidbody>());
            K.Log.LogInfo($"[Knarr] Longship handling: force={L.force} forceDist={L.forceDist} damp={L.damping} side={L.dampSide} fwd={L.dampFwd} ang={L.angDamp} sail={L.sailFactor} sailOff={L.sailOffset} rudderSpd={L.rudderSpeed} stearOff={L.stearOffset} stear={L.stearForce} stearVel={L.stearVel} back={L.backward} mass={L.mass} float={L.floatSize}");
            K.Log.LogInfo($"[Knarr] Drakkar handling: force={D.force} forceDist={D.forceDist} damp={D.damping} side={D.dampSide} fwd={D.dampFwd} ang={D.angDamp} sail={D.sailFactor} sailOff={D.sailOffset} rudderSpd={D.rudderSpeed} stearOff={D.stearOffset} stear={D.stearForce} stearVel={D.stearVel} back={D.backward} mass={D.mass} float={D.floatSize} wlo={D.waterOffset}");
            // Force, damping, rudder and steering values are copied unchanged from the Longship;
            // only the speed-related ones below use k.
            ship.m_force = L.force; ship.m_forceDistance = L.forceDist; ship.m_disableLevel = L.disable;
            ship.m_damping = L.damping;
            ship.m_dampingSideway = L.dampSide;
            ship.m_angularDamping = L.angDamp;
            ship.m_dampingForward = L.dampFwd / k;                   // divided by k...
            ship.m_sailForceFactor = L.sailFactor * k;               // ...and sail multiplied, so thrust & speed scale together
            ship.m_backwardForce = L.backward * k;                   // reverse thrust: linear, like forward
            ship.m_rudderSpeed = L.rudderSpeed;
            ship.m_rudderRotationMax = L.rudderMax;
            ship.m_stearForce = L.stearForce;
            ship.m_stearForceOffset = L.stearOffset;
            ship.m_stearVelForceFactor = K.SameTurningCircle.Value ? L.stearVel : L.stearVel / k; // divide by k unless "same turning circle"
            var fc = ship.m_floatCollider;
            BoxCollider box;
            // The float box is reused when it is already one made here. Otherwise a disabled
            // trigger box is made at the old collider's pose under its parent and becomes the
            // ship's float collider, while the old collider stays in place.
            if (fc != null && fc.name == "hf_float") box = fc;
            else
            {
                var nb = new GameObject("hf_float");
                nb.transform.SetParent(fc ? fc.transform.parent : go.transform, false);
                if (fc) { nb.transform.position = fc.transform.position; nb.transform.rotation = fc.transform.rotation; }
                box = nb.AddComponent<BoxCollider>();
                box.isTrigger = true; box.enabled = false;
                ship.m_floatCollider = box;
            }
            box.size = floatWorld;
            Vector3 fb = box.size;
            // Same width-ratio rule as in ApplySynced, using the size just set.
            ship.m_sailForceOffset = L.sailOffset * (fb.x / Mathf.Max(0.1f, L.floatSize.x)) / k;
            // Example: forceDist 1 and force 0.5 give 9.81 / 25 ≈ 0.39.
            float wlimit = L.forceDist * 9.81f / (50f * Mathf.Max(0.01f, L.force));
            var rt = go.AddComponent<KnarrRuntime>();
            rt.waterlineLocal = waterlineLocal; rt.mass = L.mass;
            // box inertia of the Longship's float box, scaled up by the larger float box: length^2 for pitch, beam^3 for roll
            Vector3 dims = L.floatSize;
            // Example: a float box 30 long against the Longship's 20 gives km 1.5, so pitch
            // inertia rises 2.25 times. Both ratios are floored at 1, so a smaller box never
            // lowers inertia.
            float vol = L.mass;
            var inertia = new Vector3(vol / 12f * (dims.y * dims.y + dims.z * dims.z), vol / 12f * (dims.x * dims.x + dims.z * dims.z), vol / 12f * (dims.x * dims.x + dims.y * dims.y));
            float km = Mathf.Max(1f, fb.z / Mathf.Max(0.1f, dims.z)); float kb = Mathf.Max(1f, fb.x / Mathf.Max(0.1f, dims.x));
            rt.inertia = new Vector3(inertia.x * km * km, inertia.y, inertia.z * kb * kb * kb);
            // The water level offset is the larger of wlimit and the negated disable level.
            ship.m_waterLevelOffset = Mathf.Max(wlimit, -L.disable);
            rt.holdFloorLocal = holdFloorLocal;
            K.Log.LogInfo($"[Knarr] handling applied: k={k} sail={ship.m_sailForceFactor:F4} fwdDamp={ship.m_dampingForward:F5} back={ship.m_backwardForce:F2} stearVel={ship.m_stearVelForceFactor:F4} sailOff={ship.m_sailForceOffset:F2} float={fb} wlo={wlimit:F3} inertia={rt.inertia}");
        }

        private static void HideClutter(GameObject go)
        {
            int hidden = 0;
            // Renderers are disabled, not destroyed. Anything under a HoldPart is left alone, so
            // the hold's own props stay visible.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                if (r.sharedMaterial != null && r.GetComponentInParent<HoldPart>() == null)
                {
                    string m = r.sharedMaterial.name.ToLowerInvariant();
                    if (m.StartsWith("braded_box") || m.StartsWith("barrel_iron") || m.StartsWith("shiptent")) { r.enabled = false; hidden++; }
                }
            K.Log.LogInfo($"[Knarr] hid {hidden} cargo/tent renderers from the hold");
        }

        /// <summary>
        /// Clones the Drakkar and fits the custom model onto it: hull, hold fittings, hold info, hold volume and shell,
        /// anchors, piece data and the Longship handling.
        /// Throws on any incompleteness; the caller falls back to the cloned-Drakkar look.
        /// </summary>
        private static GameObject BuildCustom(ZNetScene zns, GameObject drakkar, GameObject longship, HfmModel model)
        {
            // Same setup as the clone path in Build. Any exception in the block below destroys
            // this clone and is rethrown.
            var go = UnityEngine.Object.Instantiate(drakkar, Root, false);
            go.name = K.PrefabName;
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            try
            {
                go.AddComponent<KnarrTag>();
                var ship = go.GetComponent<Ship>();
                var res = KnarrModel.Apply(zns, go, model);
                // The hold needs a floor and a deck underside above it; otherwise this throws and
                // Build falls back to the clone path.
                if (!res.haveFloor || res.deckUnder <= res.floorTop) throw new InvalidDataException("model has no hold floor / deck colliders");
                bool ok = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
                if (K.StaticSail.Value) MakeSailStatic(go);
                if (ok) Looks.ApplySail(go);
                // HoldCustom runs before KnarrHoldInfo is added. The hold volume, draft and shell
                // below are handed that info object.
                HoldCustom(zns, go, model, res);

                var info = go.AddComponent<KnarrHoldInfo>();
                info.FloorTop = res.floorTop;
                info.DeckUnder = res.deckUnder;
                info.Z0 = res.bulkStern;
                info.Z1 = res.bulkBow;
                info.HalfX = 7f;
                if (res.deckTop > res.deckUnder) info.DeckTop = res.deckTop;
                // Planform fields are set only when the model's walkable deck colliders yield
                // extents.
                if (HfmSeal.WalkDeckExtents(model.Colliders, out float deckAft, out float deckFore, out float overhang))
                {
                    info.Planform = true;
                    info.DeckAft = deckAft;
                    info.DeckFore = deckFore;
                }
                K.Log.LogInfo(info.Planform
                    ? string.Format("[Knarr] over-ship planform for mounts: decks z {0:F2}..{1:F2}, outline W7 x {2:F2} (+{3:F1} m); deck vertices reach {4:+0.00;-0.00} m past the outline", deckAft, deckFore, 1.26f, 0.5f, overhang)
                    : "[Knarr] over-ship planform: no walkable deck colliders; mounts use the float box");
                // Hatch bounds come from the model when the named deck colliders are all there.
                // Otherwise KnarrHoldInfo's existing values stay.
                if (HfmSeal.HatchColumn(model.Colliders, out float hx0, out float hx1, out float hz0, out float hz1))
                {
                    info.HatchX0 = hx0;
                    info.HatchX1 = hx1;
                    info.HatchZ0 = hz0;
                    info.HatchZ1 = hz1;
                }
                else
                    K.Log.LogWarning($"[Knarr] hatch column: deck_aft_port/stb/behind_hatch/fore not all in the model; keeping x {info.HatchX0:F2}..{info.HatchX1:F2} z {info.HatchZ0:F2}..{info.HatchZ1:F2}");
                // A NaN mask top means the model gave none; the top then defaults to 1.48 and the
                // queue to -1.
                info.MaskTop = float.IsNaN(res.maskTop) ? 1.48f : res.maskTop;
                info.MaskQueue = float.IsNaN(res.maskTop) ? -1 : res.maskQueue;
                // Effects reach the deck underside when both mask shell and cap exist, else 0.5
                // above the mask top. The hearth in HoldCustom uses the same rule.
                info.FxTop = res.maskShell != null && res.maskCap != null ? res.deckUnder : info.MaskTop + 0.5f;
                // The camera floor is enabled only for a mask that stops more than 1 unit under
                // the deck underside.
                info.CameraFloor = !float.IsNaN(res.maskTop) && res.maskTop < res.deckUnder - 1f;
                K.Log.LogInfo($"[Knarr] hold water: {(res.simpleMask ? "Simple Hold Water Mask" : "Ilsa's mask")}, top {info.MaskTop:F2}, queue {res.maskQueue}; hatch x {info.HatchX0:F2}..{info.HatchX1:F2} z {info.HatchZ0:F2}..{info.HatchZ1:F2}; camera floor "
                    + (info.CameraFloor ? $"on (mask top + near clip, inside the hold z {info.Z0:F2}..{info.Z1:F2})" : $"off: the mask reaches y {info.MaskTop:F2}, near the deck underside {res.deckUnder:F2} (pre-v2 full-height mask)"));

                var hold = KnarrHoldVolume.Build(go, res, go.GetComponent<KnarrHoldInfo>());
                KnarrHoldDraft.Setup(go, go.GetComponent<KnarrHoldInfo>(), model, hold);
                KnarrHoldShell.Setup(go, res, hold, model);
                go.AddComponent<KnarrAnchor>();
                go.AddComponent<KnarrAnchorCable>();
                go.AddComponent<KnarrDeckHost>();
                var anchorVis = go.transform.Find("attach_anchor");
                var chainVis = go.transform.Find("attach_anchor_chain");
                var portalVis = go.transform.Find("attach_portal");
                K.Log.LogInfo($"[Knarr] attach_anchor {anchorVis?.localPosition} (stowed/dropped), attach_anchor_chain {chainVis?.localPosition} (chain), attach_portal {portalVis?.localPosition} (snappoint)" + (model.Node("attach_anchor")?.Generated == true ? "; anchor/portal positions are code defaults until Ilsa's model has them" : ""));

                var piece = go.GetComponent<Piece>();
                piece.m_name = "$hf_knarr";
                piece.m_description = "$hf_knarr_desc";
                var karvePrefab = zns.GetPrefab("Karve");
                var karveP = karvePrefab ? karvePrefab.GetComponent<Piece>() : null;
                if (karveP != null)
                {
                    piece.m_resources = karveP.m_resources.Select(r => new Piece.Requirement
                    {
                        m_resItem = r.m_resItem, m_amount = r.m_amount, m_recover = r.m_recover, m_amountPerLevel = r.m_amountPerLevel
                    }).ToArray();
                    piece.m_craftingStation = karveP.m_craftingStation;
                }
                var wnt = go.GetComponent<WearNTear>();
                // Sets the configured health with no world-level factor; SyncHealth applies that
                // factor on live boats.
                if (wnt) wnt.m_health = K.Health.Value;

                var H = ReadHandling(longship.GetComponent<Ship>(), longship.GetComponent<Rigidbody>());
                s_L = H; s_haveL = true;
                // Model units are taken as final: waterline 0 and scale 1, with the float size and
                // hold floor taken from the model result.
                ApplyHandling(go, ship, H, res.floatSize, 0f, res.floorTop, 1f);
                ship.m_ashlandsReady = K.AshlandsReady.Value;
                // A failure here only warns, so the built prefab is still returned.
                try { K.Log.LogInfo(KnarrModel.HideUntexturedFx(go)); }
                catch (Exception e) { K.Log.LogWarning("[Knarr] fx renderers: " + e.Message); }
                K.Log.LogInfo($"[Knarr] custom hull: hold floor y={res.floorTop:F2}, deck underside {res.deckUnder:F2} -> headroom {res.deckUnder - res.floorTop:F2} m (Ilsa 4.7), deck top {res.deckTop:F2}");
            }
            catch
            {
                UnityEngine.Object.DestroyImmediate(go);
                throw;
            }
            return go;
        }

        /// <summary>
        /// Mounts the hold fittings on the model's anchors: hearth + fire/smoke, lanterns, heat boxes from the model's
        /// side faces, comfort anchors, the boarding ladders and the stair ladders.
        /// </summary>
        private static void HoldCustom(ZNetScene zns, GameObject go, HfmModel m, KnarrModel.Result res)
        {
            Transform modelRoot = res.modelRoot; float floorTop = res.floorTop, deckUnder = res.deckUnder, deckTop = res.deckTop;
            int cLayer = go.layer; Transform parent = go.transform;
            // P returns the model node's position, or the origin when the node is missing, so a
            // missing anchor puts its fitting at the model root.
            Vector3 P(string n) { var nd = m.Node(n); return nd == null ? Vector3.zero : new Vector3(nd.Pos[0], nd.Pos[1], nd.Pos[2]); }
            void On(GameObject ch, bool on) { if (ch) ch.SetActive(on); }

            Fireplace fp;
            // When CloneVisual returns null, the hearth and its smoke are skipped and the rest of
            // the hold is still fitted.
            var hearth = Hold.CloneVisual(zns, "hearth", modelRoot, true, out fp);
            if (hearth != null)
            {
                var sf = hearth.GetComponent<Fireplace>(); var spawner = sf ? sf.m_smokeSpawner : hearth.GetComponentInChildren<SmokeSpawner>(true);
                if (sf)
                {
                    // The fireplace's display objects are forced to the lit, high-detail,
                    // full-fuel state.
                    On(sf.m_enabledObject, true); On(sf.m_enabledObjectHigh, true);
                    On(sf.m_enabledObjectLow, false); On(sf.m_fullObject, true); On(sf.m_halfObject, false); On(sf.m_emptyObject, false);
                    if (sf.m_playerBaseObject) UnityEngine.Object.DestroyImmediate(sf.m_playerBaseObject);
                }
                Hold.StripPublic(hearth, false, true);
                // Non-particle renderers are hidden, so only the fire effects of the cloned hearth
                // show.
                foreach (var r in hearth.GetComponentsInChildren<Renderer>(true)) if (!(r is ParticleSystemRenderer)) r.enabled = false;
                foreach (var ea in hearth.GetComponentsInChildren<EffectArea>(true))
                {
                    // Effect flags are masked down to the listed types. An area left with none is
                    // removed with its GameObject; an area without a collider loses just its
                    // component.
                    ea.m_type &= EffectArea.Type.Heat | EffectArea.Type.Fire | EffectArea.Type.Teleport | EffectArea.Type.NoMonsters | EffectArea.Type.WarmCozyArea | EffectArea.Type.PrivateProperty;
                    if (ea.m_type == 0) { UnityEngine.Object.DestroyImmediate(ea.gameObject); continue; }
                    if (ea.GetComponent<Collider>() == null) UnityEngine.Object.DestroyImmediate(ea);
                }
                hearth.transform.SetParent(modelRoot, false);
                hearth.transform.localPosition = P("attach_fireplace"); hearth.transform.localRotation = Quaternion.identity;
                Hold.SetLayerPublic(hearth, cLayer);
                hearth.AddComponent<HoldPart>();
                FireFx.Tune(hearth, parent, parent.TransformPoint(P("attach_fireplace") + new Vector3(0f, 0.45f, 0.6f)));
                FireFx.QueueBelowMask(hearth, parent, res.maskQueue,
                    float.IsNaN(res.maskTop) ? float.NaN : (res.maskShell != null && res.maskCap != null ? res.deckUnder : res.maskTop + 0.5f), null, "hearth", false);
                // The smoke spawner is moved to the chimney anchor and set not to stop the fire on
                // start.
                if (spawner) { spawner.transform.SetParent(modelRoot, false); spawner.transform.localPosition = P("attach_chimney_smoke"); spawner.m_stopFireOnStart = false; }
            }

            var hold = m.Node("attach_lantern");
            // The hold lantern needs both the attach_lantern node and a graphics device.
            if (hold != null && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
            {
                var ln = new GameObject("hf_lantern_light") { layer = cLayer }; ln.transform.SetParent(modelRoot, false);
                ln.transform.localPosition = P("attach_lantern"); ln.AddComponent<HoldPart>();
                var lh = ln.AddComponent<Light>();
                lh.type = LightType.Point; lh.range = 6f; lh.intensity = 1f; lh.color = new Color(1.00f, 0.72f, 0.42f);
                lh.shadows = LightShadows.None; lh.renderMode = LightRenderMode.ForcePixel;
                lh.cullingMask = KnarrHoldLights.LanternMask();
                var fl = ln.AddComponent<LightFlicker>(); fl.m_flickerIntensity = 0.1f; fl.m_flickerSpeed = 6f; fl.m_movement = 0f; fl.m_ttl = 0f; fl.m_fadeInDuration = 0f; // intensity flicker only, no bounce
                var ll = ln.AddComponent<LightLod>(); ll.m_lightLod = true; ll.m_lightDistance = 40f; ll.m_shadowLod = false;
                // 1.48 matches the default mask top used when the model gives none.
                float abovemask = P("attach_lantern").y - 1.48f; // height of the lantern above the mask top
                K.Log.LogInfo($"[Knarr] hold lantern at {P("attach_lantern")}: point light r6 i1.0 (flicker peak 1.1, ~2 Hz, intensity only), colour (1.00, 0.72, 0.42), no shadows, RenderMode Important, no Water/terrain layers, off beyond 40 m; {(abovemask > 0.5f ? $"{abovemask:F2} m above the mask top: no render-queue clone needed" : "inside the mask volume: see hold fx render queue")}");
            }
            else if (hold == null) K.Log.LogInfo("[Knarr] hold lantern: model has no attach_lantern (no light)");
            // The stair flame is looked up only when the model has the main lantern node.
            var sf4 = hold != null ? HfmLantern.StairFlamePos(m) : null; // first stair light, if the model has one
            if (sf4 != null && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
            {
                var sl = new GameObject("hf_lantern_light_stair"); sl.layer = cLayer; sl.transform.SetParent(modelRoot, false);
                sl.transform.localPosition = new Vector3(sf4[0], sf4[1], sf4[2]);
                sl.AddComponent<HoldPart>();
                var shl = sl.AddComponent<Light>();
                shl.type = LightType.Point; shl.range = 4f; shl.intensity = 0.8f; shl.color = KnarrHoldLights.Warm;
                shl.shadows = LightShadows.None; shl.renderMode = LightRenderMode.ForcePixel;
                shl.cullingMask = KnarrHoldLights.LanternMask();
                var slf = sl.AddComponent<LightFlicker>(); slf.m_flickerIntensity = 0.1f; slf.m_flickerSpeed = 6f; slf.m_movement = 0f; slf.m_ttl = 0f; slf.m_fadeInDuration = 0f;
                var sll = sl.AddComponent<LightLod>(); sll.m_lightLod = true; sll.m_lightDistance = 40f; sll.m_shadowLod = false;
                K.Log.LogInfo($"[Knarr] stair lantern at {shl.transform.localPosition}: point light r{4f:0} i{0.8f:0.0}, warm, no shadows, Important, no Water/terrain, always on (off beyond 40 m)");
            }
            KnarrHoldLights.Build(go, m, modelRoot, cLayer);

            // Steep ramp walls are walls, not headroom limiters: only the other side faces narrow the heat boxes.
            // Bucket them by axial overlap and take the narrowest side of each bucket.
            var sides = res.sideFaces.Where(f => !f.Steep)
                .Select(f => new { z0 = f.Z0, z1 = f.Z1, d = Mathf.Min(Mathf.Abs(f.Ax), Mathf.Abs(f.Bx)) }).ToList();
            float zs = res.bulkStern, zb = res.bulkBow;
            int heat = 0;
            // Slab boundaries are the hold ends plus every side-face end strictly inside them,
            // sorted and deduplicated. Example: hold -8..8, floor half 2 and one face over -3..2
            // at distance 1.5 give half 1.9 for -8..-3 and 2..8, and 1.4 for -3..2.
            var bound = sides.SelectMany(s => new[] { s.z0, s.z1 }).Where(z => z > zs && z < zb).Concat(new[] { zs, zb }).Distinct().OrderBy(z => z).ToList();
            var slabs = new List<Vector3>();
            for (int i = 0; i + 1 < bound.Count; i++)
            {
                float z0 = bound[i], z1 = bound[i + 1];
                // Slabs shorter than 0.3 are dropped, and so are those whose half width falls
                // under 0.5.
                if (z1 - z0 < 0.3f) continue;
                var over = sides.Where(s => s.z1 > z0 + 0.01f && s.z0 < z1 - 0.01f).ToList();
                float half = Mathf.Min(res.floorHalf, over.Count > 0 ? over.Min(s => s.d) : res.floorHalf) - 0.1f;
                if (half < 0.5f) continue;
                var prev = slabs.Count > 0 ? slabs[slabs.Count - 1] : Vector3.zero;
                // A slab starting within 0.31 of the previous end, with a half width within 0.25
                // of it, extends that slab and keeps the narrower width. In the example, 1.9 and
                // 1.4 differ by 0.5, so they stay separate. Each Vector3 stores start, end and
                // half width.
                if (slabs.Count > 0 && z0 - prev.y < 0.31f && Mathf.Abs(half - prev.z) <= 0.25f)
                    slabs[slabs.Count - 1] = new Vector3(prev.x, z1, Mathf.Min(half, prev.z));
                else slabs.Add(new Vector3(z0, z1, half));
            }
            foreach (var s in slabs)
            {
                float z0 = s.x, z1 = s.y, width = s.z * 2f;
                var hb = new GameObject("hf_heat"); hb.transform.SetParent(Hold.HeatBody(modelRoot), false);
                hb.AddComponent<HoldPart>(); hb.layer = LayerMask.NameToLayer("character_trigger");
                // Each heat box fills the height from floor top to deck underside and is 0.02
                // longer than its slab, so neighbours overlap.
                hb.transform.localPosition = new Vector3(0f, (floorTop + deckUnder) / 2f, (z0 + z1) / 2f);
                var bc = hb.AddComponent<BoxCollider>(); bc.isTrigger = true;
                bc.size = new Vector3(width, deckUnder - floorTop, z1 - z0 + 0.02f);
                hb.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
                heat++;
            }

            // Comfort: one anchor per 9 m of hold.
            float comfLen = zb - zs;
            // Example: a 20 m hold gives 3 anchors, centred at one sixth, one half and five sixths
            // of its length. A zero-length hold still gets 1.
            int anchors = Mathf.Max(1, Mathf.CeilToInt(comfLen / 9f));
            for (int i = 0; i < anchors; i++)
            {
                var piece = new GameObject("hf_comfort"); piece.transform.SetParent(modelRoot, false);
                piece.AddComponent<HoldPart>();
                piece.transform.localPosition = new Vector3(0f, floorTop + 1.2f, zs + comfLen * (i + 0.5f) / anchors);
                var pc = piece.AddComponent<Piece>();
                pc.m_name = "$hf_knarr_hearth"; pc.m_comfort = K.HearthComfort.Value;
                pc.m_comfortGroup = (Piece.ComfortGroup)101; pc.m_canBeRemoved = false; // a comfort group of its own, outside the stock ones
            }

            if (K.BoardingLadders.Value)
                foreach (var lname in new[] { "attach_ladder", "attach_ladder_port" }) // starboard + port
                {
                    var node = m.Node(lname);
                    // The ladder side comes from the sign of the node's x: 1 for zero or positive,
                    // else -1.
                    if (node != null) Hold.BoardingInteraction(modelRoot, P(lname), node.Pos[0] >= 0f ? 1 : -1, deckTop, cLayer);
                }

            if (res.haveStair)
            {
                // The stair direction is flattened to the horizontal so the ladder offsets below
                // follow the floor plan.
                var dir = res.stairTop - res.stairBottom; dir.y = 0f; dir.Normalize();
                // Shift the stair ladders to the hatch aperture when the hatch plan is known.
                var hatch = KnarrModel.HatchPlan;
                // With a valid hatch plan, the ladder listeners shift in x to 0.06 inside the
                // hatch edge X1. A climb mount is passed only when a shift happened.
                float hatchShift = hatch != null && hatch.Ok ? hatch.X1 - 0.06f - res.stairBottom.x : 0f;
                var stairListenerShift = new Vector3(hatchShift, 0f, 0f);
                Vector3? stairClimbMount = hatchShift == 0f ? (Vector3?)null : new Vector3(0.1f, 0.6f, 0.6f);
                // The up ladder's listener is 0.3 behind the stair foot and its target 0.9 past
                // the top. The down ladder mirrors this, from 0.4 past the top to 0.9 before the
                // foot.
                Hold.AddLadderPublic(modelRoot, res.stairBottom - dir * 0.3f + Vector3.up * 0.8f + stairListenerShift, res.stairTop + dir * 0.9f + Vector3.up * 0.15f, cLayer, "$hf_knarr_ladder_up", stairClimbMount);
                Hold.AddLadderPublic(modelRoot, res.stairTop + dir * 0.4f + Vector3.up * 0.8f + stairListenerShift, res.stairBottom - dir * 0.9f + Vector3.up * 0.15f, cLayer, "$hf_knarr_ladder_down", stairClimbMount);
            }

            string stairText = res.haveStair ? $"{res.stairBottom} -> {res.stairTop}" : "none";
            K.Log.LogInfo($"[Knarr] custom hold: hearth at {P("attach_fireplace")}, {heat} heat boxes z {zs:F1}..{zb:F1}, {anchors} comfort anchors (+{K.HearthComfort.Value}), chest 8x8 at {P("attach_chest")}, stair {stairText}");
        }
    }
}
