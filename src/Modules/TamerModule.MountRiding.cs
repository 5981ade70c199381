/*
 * Makes ridden tame mounts faster and more responsive, and adds mounted attacks, jumps and a spot
 * search for summoning. BindMount registers the options. MountRide runs for a saddle and rewrites
 * the animal's walk, run and swim speeds and turn rates from baselines kept on its TamerState. It
 * also stores the run and swim caps in the shared ridden map. CapVelocity, CapTarget and
 * MountJumpNow read those caps, so a mount is only capped after MountRide has recorded it.
 * MountAttackNow picks one of the animal's own attack items and swings it at the nearest enemy
 * ahead.
 */
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.Modules.Knarr;
using Ixrilio.UI;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Tamer features for ridden mounts: speed and turn scaling, reverse, side-steps,
    /// jumps, mounted attacks with the animal's own attacks and summoning the active mount.
    /// </summary>
    public partial class TamerModule : Module
    {
        static void BindMount()
        {
            // The two options bound here are handed to DefaultMigration.Apply just below, so they
            // must be bound first; each call also gets a second default value and a key.
            MountSpeedMult = Options.Bind<float>("Tamer", "MountSpeedMult", 1.15f, "Multiplier on a ridden mount's walk and sprint speed (1 = vanilla, 1.15 = 15% faster; applies on top of LoxRideSpeedMult). Never past the mount's cap: lox 18 m/s, wolf 17.25, other mounts their vanilla top speed + 15%", true, 0.5f, 2f);
            MountMinRun = Options.Bind<float>("Tamer", "MountMinRunSpeed", 0f, "A ridden mount sprints at least this fast (m/s). 0 = off (default: mounts run their own vanilla speed x MountSpeedMult). On foot you run 7 to 8.75 m/s", true, 0f, 20f);
            DefaultMigration.Apply<float>(MountSpeedMult, 1f, "balance rulings 2026-11-01", "Bal20261101");
            DefaultMigration.Apply<float>(MountMinRun, 12f, "balance rulings 2026-11-01", "Bal20261101");
            MountTurnMult = Options.Bind<float>("Tamer", "MountTurnMult", 2f, "Turn rate multiplier of a ridden mount (it is also never below your own run turn rate of 300 deg/s)", true, 1f, 4f);
            MountBuffs = Options.Bind<bool>("Tamer", "MountInheritBuffs", true, "The rider's own speed buffs (speed status effects) also speed up the mount, up to +15%", true, null, null);
            MountReverse = Options.Bind<bool>("Tamer", "MountReverse", true, "Holding back (S) while riding walks the mount backwards slowly. Plays the walk animation if the animal has no reverse animation (it may slide)", true, null, null);
            MountReverseSpeed = Options.Bind<float>("Tamer", "MountReverseSpeed", 0.6f, "Reverse speed as a fraction of the mount's walk speed", true, 0.2f, 1f);
            MountHold = Options.Bind<bool>("Tamer", "MountHoldToMove", true, "Riding controls: W runs, A/D turn (also standing still), S backs up, Q/E side-step, Space jumps; the mount only moves while a key is held and stands still otherwise (vanilla keeps walking after one tap of W). Off = the game's own latched riding controls", true, null, null);
            MountStrafe = Options.Bind<bool>("Tamer", "MountStrafe", true, "Q and E side-step the mount while riding. E then no longer gets you off the mount (use the dismount key); off = vanilla E", true, null, null);
            MountJump = Options.Bind<bool>("Tamer", "MountJump", true, "Space makes the mount jump (costs 10 of its stamina, at most every 0.7 s); the dismount key replaces Space for getting off", true, null, null);
            StrafeLeftKey = Options.Bind<KeyCode>("Tamer", "MountStrafeLeftKey", KeyCode.Q, "Side-step left while riding (rebind in Key Bindings)", false, null, null);
            StrafeRightKey = Options.Bind<KeyCode>("Tamer", "MountStrafeRightKey", KeyCode.E, "Side-step right while riding (rebind in Key Bindings)", false, null, null);
            WalkKey = Options.Bind<KeyCode>("Tamer", "MountWalkKey", KeyCode.LeftAlt, "Hold while riding forward to walk instead of run", false, null, null);
            DismountKey = Options.Bind<KeyCode>("Tamer", "MountDismountKey", KeyCode.X, "Gets you off the mount (attacking or dodging also does, as in vanilla)", false, null, null);
            MountTurnSens = Options.Bind<float>("Tamer", "MountTurnSensitivity", 0.6f, "How fast A/D turn the mount (your own setting, applies at once). 0.6 = smooth (default), 1.0 = brisk, 0.1 = very slow, 2.0 = twice as brisk. Up to 1.0 a mount never turns faster than you turn when running on foot (300°/s)", false, 0.1f, 2f);
            MountStrafeSpeed = Options.Bind<float>("Tamer", "MountStrafeSpeed", 0.6f, "Q/E side-step speed as a fraction of the mount's walk speed (slower hides the foot slide)", true, 0.2f, 1f);
            MountJumpHeight = Options.Bind<float>("Tamer", "MountJumpHeight", 1.2f, "Height (m) of a mount jump (Space). The jump keeps the mount's current speed (forward carry) and follows the game's normal gravity, so it is a smooth arc. Capped at 3 m", true, 0.4f, 3f);
            MountAnimMatch = Options.Bind<bool>("Tamer", "MountAnimMatch", true, "Ridden mounts: match the walk/run animation to the ground speed and play it backwards for reverse (stops the feet sliding in reverse, side-steps and fast runs). Visual only, client-side; other players with the mod see the same", false, null, null);
            MountAnimScale = Options.Bind<float>("Tamer", "MountAnimRate", 1f, "Tuning multiplier on the matched animation speed (raise it if the feet still look slow, lower it if they look too fast)", false, 0.5f, 2f);
            BindStable();
            BindJumpPose();
            BindHealth();
            MountAttack = Options.Bind<bool>("Tamer", "MountAttack", true, "Riding any saddled mount (lox, wolf, asksvin...): left mouse = the animal's first vanilla attack, right mouse (block) or the secondary-attack key = its second one (its own damage, range, animation and attack interval; never hits allies, tame animals or players unless PvP is on). Off = vanilla (attack gets you off)", true, null, null);
            MountAttackStamina = Options.Bind<float>("Tamer", "MountAttackStamina", 5f, "Saddle stamina one mounted attack costs (0 = free)", true, 0f, 20f);
            SummonOn = Options.Bind<bool>("Tamer", "SummonMount", true, "Summon Mount key: calls your ACTIVE mount (set in the Stable window) to you when it is loaded and close enough", true, null, null);
            SummonKey = Options.Bind<KeyCode>("Tamer", "SummonMountKey", KeyCode.Keypad7, "Key that summons your active mount (rebind in Key Bindings)", false, null, null);
            SummonCooldown = Options.Bind<float>("Tamer", "MountSummonCooldown", 30f, "Seconds between summons (checked by the client and again by the animal's owner)", true, 0f, 600f);
            SummonRange = Options.Bind<float>("Tamer", "MountSummonRange", 200f, "Farthest distance (m) the mount can be summoned from. It must already be loaded: nothing is loaded or spawned for it", true, 20f, 1000f);
        }

        /// <summary>The rider's own speed buffs as a factor on the mount, capped at +15%.</summary>
        static float RiderBuff(Sadle s)
        {
            // Returns 1 unless the local player is riding this very saddle, so another rider's
            // buffs never reach the mount.
            Player p = Player.m_localPlayer;
            if (p == null || (p.GetDoodadController() as Sadle) != s) return 1f;
            float m = 1f;
            // m starts at 1 and the status effects adjust it through the ref. A +30% effect gives
            // 1.3, which is clamped to 1.15; a slowing effect below 1 is clamped up to 1, so
            // debuffs never slow the mount.
            p.GetSEMan().ApplyStatusEffectSpeedMods(ref m, Vector3.forward);
            return Mathf.Clamp(m, 1f, 1.15f);
        }

        static bool IsWolf(GameObject go)
        {
            // Exact prefab name match, so a prefab with any other name does not get the wolf cap.
            return Util.PrefabName(go) == "Wolf";
        }

        /// <summary>
        /// Harmony field refs into the private Character fields for the physics body and the body
        /// last stood on; they are built once and read on every cap call.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, Rigidbody> chBody = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        static readonly AccessTools.FieldRef<Character, Rigidbody> chGround = AccessTools.FieldRefAccess<Character, Rigidbody>("m_lastGroundBody");

        /// <summary>
        /// Maps a ridden character to its caps: x is the run cap and y is the swim cap. MountRide
        /// fills and removes entries, CapVelocity removes riderless ones, and the whole map is
        /// cleared once it passes 64 entries.
        /// </summary>
        static readonly Dictionary<Character, Vector2> ridden = new Dictionary<Character, Vector2>();

        /// <summary>Clamps a ridden mount's horizontal velocity to its cap, measured relative
        /// to the ship deck it stands on.</summary>
        static void CapVelocity(Character c)
        {
            Vector2 caps;
            // Characters MountRide has not recorded are left alone.
            if (!ridden.TryGetValue(c, out caps)) return;
            // The Unity null check also catches a destroyed object. The entry is dropped so a
            // dismounted or destroyed mount stops being capped.
            if (!c || !c.HaveRider()) { ridden.Remove(c); return; }
            Rigidbody b = chBody(c);
            if (!b) return;
            Vector3 v = b.linearVelocity;
            Rigidbody ground = chGround(c);
            // The reference velocity is the ground body's velocity when MountInput.UseGroundRef
            // accepts the swim, ground and over-ship state; otherwise it is zero, so the cap is
            // measured in world space.
            Vector3 o = ground != null && MountInput.UseGroundRef(c.IsSwimming(), c.IsOnGround(), OverShip(ground, c.transform.position))
                ? ground.linearVelocity : Vector3.zero;
            // Only the horizontal part, relative to the reference, is tested. With a deck moving
            // at 5 m/s on x and the mount at 20 m/s, hx is 15 and the deck's own 5 m/s is kept in
            // full.
            float hx = v.x - o.x, hz = v.z - o.z;
            float scale = MountInput.CapScale(hx, hz, c.IsSwimming() ? caps.y : caps.x);
            // Only ever slows the mount; vertical velocity is untouched so falls and jumps keep
            // their speed.
            if (scale < 1f) b.linearVelocity = new Vector3(o.x + hx * scale, v.y, o.z + hz * scale);
        }

        /// <summary>
        /// Scales a desired velocity in place with no ship reference. Unlike CapVelocity it does
        /// not remove stale entries.
        /// </summary>
        static void CapTarget(Character c, ref Vector3 vel, bool swim)
        {
            Vector2 caps;
            if (!ridden.TryGetValue(c, out caps)) return;
            if (!c || !c.HaveRider()) return;
            float scale = MountInput.CapScale(vel.x, vel.z, swim ? caps.y : caps.x);
            if (scale < 1f) { vel.x *= scale; vel.z *= scale; }
        }

        /// <summary>Whether a position lies over the deck of the ship the body belongs to.</summary>
        static bool OverShip(Rigidbody body, Vector3 pos)
        {
            Ship ship = body != null ? body.GetComponentInParent<Ship>() : null;
            KnarrHoldInfo hold = ship != null ? ship.GetComponent<KnarrHoldInfo>() : null;
            // Ships carrying a planform hold test the deck outline between DeckAft and DeckFore in
            // ship-local x/z with a 0.5 margin; other ships fall back to the float collider's box.
            if (hold != null && hold.Planform)
            {
                Vector3 local = ship.transform.InverseTransformPoint(pos);
                return KnarrPlanform.Over(local.x, local.z, hold.DeckAft, hold.DeckFore, 0.5f);
            }
            BoxCollider box = ship != null ? ship.m_floatCollider : null;
            if (box == null) return false;
            // Position relative to the box centre in the box's local space; the footprint size is
            // the box size times the world scale on x and z.
            Vector3 d = box.transform.InverseTransformPoint(pos) - box.center;
            return MountInput.InsideFootprint(d.x, d.z, box.size.x * box.transform.lossyScale.x, box.size.z * box.transform.lossyScale.z, 0.5f);
        }

        /// <summary>Applies the ridden speeds, caps and turn rates to a mount, or restores
        /// them when it is no longer ridden or the module is off.</summary>
        internal static void MountRide(Sadle s)
        {
            Character c = s.GetCharacter();
            if (c == null) return;
            TamerState st = c.GetComponent<TamerState>();
            if (st == null) return;
            // Boosting needs the module instance, its Enabled option, a valid user on the saddle
            // and a tamed animal; otherwise the old values come back.
            bool active = Instance != null && Instance.Enabled.Value && s.HaveValidUser() && c.IsTamed();
            if (!active)
            {
                ridden.Remove(c);
                // Restores only mounts that were boosted before, so untouched animals are not
                // rewritten.
                if (st.speedBoosted) st.RestoreMount();
                return;
            }
            // The lox multiplier stacks on MountSpeedMult: a lox at 1.1 with MountSpeedMult 1.15
            // gets 1.265.
            float loxMult = IsLox(c.gameObject) ? LoxRideSpeed.Value : 1f;
            float mult = loxMult * MountSpeedMult.Value;
            // World speed factor: enemy speed size times (1 + world level × the game's move-speed
            // multiplier). NaN or anything below 1 becomes 1, so this factor never slows a mount.
            float world = Game.m_enemySpeedSize * (1f + Game.m_worldLevel * (Game.instance != null ? Game.instance.m_worldLevelEnemyMoveSpeedMultiplier : 0f));
            if (float.IsNaN(world) || world < 1f) world = 1f;
            // Rider skill, clamped to 0..1, adds up to 25%: skill 0.4 with world factor 1 gives
            // 1.1.
            float skill = (1f + Mathf.Clamp01(s.GetRiderSkill()) * 0.25f) * world;
            float runCap = MountInput.MountTopCap(IsLox(c.gameObject), IsWolf(c.gameObject), st.baseRun, skill);
            float swimCap = MountInput.MountSwimCap(st.baseSwim);
            c.m_runSpeed = MountInput.RideRun(st.baseRun, mult, MountMinRun.Value, MountBuffs.Value ? RiderBuff(s) : 1f, skill, runCap);
            // Walk speed floors at MinWalkMount, takes no rider buff, uses the world factor in
            // place of skill and shares the run cap.
            c.m_walkSpeed = MountInput.RideRun(st.baseWalk, mult, MinWalkMount, 1f, world, runCap);
            // Swim speed uses only the lox multiplier, not MountSpeedMult, and is bounded by the
            // swim cap.
            c.m_swimSpeed = Mathf.Min(st.baseSwim * loxMult, swimCap);
            // A full clear drops the caps of every mount until its next MountRide call records it
            // again.
            if (ridden.Count > 64) ridden.Clear();
            ridden[c] = new Vector2(runCap, swimCap);
            float turn = MountTurnMult.Value;
            // Falls back to 0.6 when the sensitivity option has not been bound.
            float sens = MountTurnSens != null ? MountTurnSens.Value : 0.6f;
            // Run turning uses the player's run turn rate as its floor argument and as its limit.
            // Standing turns use MinTurnMount as the floor, and swimming uses MinSwimTurnMount for
            // both.
            c.m_runTurnSpeed = MountInput.TurnRate(st.baseRunTurn, turn, PlayerRunTurn, sens, PlayerRunTurn);
            c.m_turnSpeed = MountInput.TurnRate(st.baseTurn, turn, MinTurnMount, sens, PlayerRunTurn);
            c.m_swimTurnSpeed = MountInput.TurnRate(st.baseSwimTurn, turn, MinSwimTurnMount, sens, MinSwimTurnMount);
            // Marks the mount so the inactive branch restores it later.
            st.speedBoosted = true;
        }

        static bool HoldOn
        {
            // Hold-to-move only counts when its option is bound and on and the module is enabled.
            get { return MountHold != null && MountHold.Value && Instance != null && Instance.Enabled.Value; }
        }

        static bool HeldKey(ModOption<KeyCode> o)
        {
            // An unbound key and keys pressed while Util.Typing reports true never count as held.
            return o != null && o.Value != KeyCode.None && !Util.Typing() && Widgets.KeyHeld(o.Value);
        }

        static void UseSadleStamina(Sadle s, float v)
        {
            // The delegate to Sadle's non-public UseStamina is built once by reflection. If the
            // method is not found, no stamina is charged and the lookup is retried on the next
            // call.
            if (useStaminaD == null)
            {
                System.Reflection.MethodInfo m = AccessTools.Method(typeof(Sadle), "UseStamina", null, null);
                if (m == null) return;
                useStaminaD = AccessTools.MethodDelegate<Action<Sadle, float>>(m, null, true);
            }
            useStaminaD(s, v);
        }

        /// <summary>A saddled humanoid animal carrying at least one usable attack.</summary>
        internal static bool AttackCapable(Character c)
        {
            // Needs a Humanoid with a Tameable that has a saddle and at least one item passing
            // IsAttackItem.
            Humanoid h = c as Humanoid;
            if (h == null) return false;
            Tameable t = c.GetComponent<Tameable>();
            if (t == null || t.m_saddle == null) return false;
            Inventory inv = h.GetInventory();
            if (inv == null) return false;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (IsAttackItem(it)) return true;
            }
            return false;
        }

        static bool IsAttackItem(ItemDrop.ItemData it)
        {
            return it != null && it.m_shared != null && it.IsWeapon()
                && it.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy && it.HavePrimaryAttack();
        }

        internal static float AttackGap(float aiInterval)
        {
            // Clamps the AI attack interval to 0.6..30 s; 0.2 becomes 0.6, 45 becomes 30, and NaN
            // gives 2.
            if (!float.IsNaN(aiInterval)) return Mathf.Clamp(aiInterval, 0.6f, 30f);
            return 2f;
        }

        /// <summary>
        /// Buffers shared by every call. AttackItems returns attackItems itself, so its contents
        /// are replaced by the next call.
        /// </summary>
        static readonly List<ItemDrop.ItemData> attackItems = new List<ItemDrop.ItemData>();
        static readonly HashSet<string> attackSeen = new HashSet<string>();
        static readonly HashSet<string> noSecondLogged = new HashSet<string>();
        /// <summary>
        /// The animal that last swung and the time its swing guard ends, set when a mounted attack
        /// starts.
        /// </summary>
        static ZDOID swingBy;
        static float swingUntil = -1f;

        /// <summary>The animal's distinct attack items, in the order of its default items.</summary>
        static List<ItemDrop.ItemData> AttackItems(Humanoid h)
        {
            attackItems.Clear();
            Inventory inv = h.GetInventory();
            if (inv == null) return attackItems;
            HashSet<string> seen = attackSeen;
            seen.Clear();
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (!IsAttackItem(it)) continue;
                // Items are made distinct by drop prefab name, or by shared name when there is no
                // prefab.
                string key = it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;
                if (seen.Add(key)) attackItems.Add(it);
            }
            // Sorted only when there is something to order: by each item's index in
            // m_defaultItems, with items not found ranked 999 so they go last.
            if (h.m_defaultItems != null && attackItems.Count > 1)
            {
                List<string> order = new List<string>();
                foreach (GameObject go in h.m_defaultItems)
                {
                    if (go != null) order.Add(go.name);
                }
                attackItems.Sort((a, b) => Rank(order, a).CompareTo(Rank(order, b)));
            }
            return attackItems;
        }

        static int Rank(List<string> order, ItemDrop.ItemData it)
        {
            int i = it.m_dropPrefab != null ? order.IndexOf(it.m_dropPrefab.name) : -1;
            return i >= 0 ? i : 999;
        }

        /// <summary>Makes the ridden animal use its first (left) or second (right) attack on the
        /// nearest enemy in front of it.</summary>
        static void MountAttackNow(Sadle s, Character c, MonsterAI ai, bool second)
        {
            try
            {
                Humanoid h = c as Humanoid;
                if (h == null || !AttackCapable(c) || !MountAttack.Value) return;
                string name = Util.PrefabName(c.gameObject) ?? "?";
                List<ItemDrop.ItemData> items = AttackItems(h);
                // Names and animations run parallel to items for MountInput.PickAttacks; an item
                // with no primary attack object gets an empty animation name.
                List<string> names = new List<string>();
                List<string> anims = new List<string>();
                foreach (ItemDrop.ItemData it in items)
                {
                    names.Add(it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name);
                    anims.Add(it.m_shared.m_attack != null ? it.m_shared.m_attack.m_attackAnimation : "");
                }
                int firstIdx, secondIdx;
                bool secondOfFirst;
                // PickAttacks gives a left index, a right index and whether the right button
                // should use the first item's secondary attack. The flag passed in is true only
                // when the first item has one.
                MountInput.PickAttacks(names, anims, items.Count > 0 && items[0].HaveSecondaryAttack(), out firstIdx, out secondIdx, out secondOfFirst);

                bool useSecondary = false;
                ItemDrop.ItemData item;
                // Left uses firstIdx. Right uses secondIdx, else the first item's secondary, else
                // it logs once per prefab name and does nothing.
                if (!second) item = firstIdx >= 0 ? items[firstIdx] : null;
                else if (secondIdx >= 0) item = items[secondIdx];
                else if (secondOfFirst) { item = items[firstIdx]; useSecondary = true; }
                else
                {
                    if (noSecondLogged.Add(name))
                        Plugin.Log.LogInfo("[Tamer] mounted attack: " + name + " has only one vanilla attack (" + (names.Count > 0 ? names[0] : "none") + ") and no secondary: right click does nothing");
                    return;
                }
                if (item == null)
                {
                    // attackLogs is shared with the success log below; only the first three
                    // failures are logged.
                    if (attackLogs++ < 3) Plugin.Log.LogInfo("[Tamer] mounted attack: " + name + " has no attack item");
                    return;
                }
                // Two gates. The item's own clamped interval must have passed (used 1.5 s ago with
                // a 2 s interval means no swing), and 0.6 s must have passed since any mounted
                // attack.
                if (Time.time - item.m_lastAttackTime < AttackGap(item.m_shared.m_aiAttackInterval) || Time.time - lastAttack < 0.6f) return;
                // The mount must stand on ground, not swim, not be mid-attack and pass the same
                // state checks as a jump.
                if (h.InAttack() || c.IsSwimming() || !c.IsOnGround() || !MountJumpOk(c)) return;

                float cost = MountAttackStamina.Value;
                // Costs at or below 0.01 count as free and skip the stamina check.
                if (cost > 0.01f && s.GetStamina() < cost)
                {
                    Tell("Your mount is too tired to attack");
                    return;
                }
                if (h.GetCurrentWeapon() != item)
                {
                    h.EquipItem(item, false);
                    // If equipping does not take, the attack is abandoned rather than swinging a
                    // different weapon.
                    if (h.GetCurrentWeapon() != item) return;
                }

                Attack attack = useSecondary ? item.m_shared.m_secondaryAttack : item.m_shared.m_attack;
                Character target = null;
                float best = float.MaxValue;
                // Reach is the largest of 1.5, the item's AI range and the attack's range, plus
                // 1.5: AI range 2 and attack range 3 give 4.5 m.
                float reach = Mathf.Max(1.5f, Mathf.Max(item.m_shared.m_aiAttackRange, attack != null ? attack.m_attackRange : 0f)) + 1.5f;
                Vector3 pos = c.transform.position;
                Vector3 fwd = c.transform.forward;
                foreach (Character o in Character.GetAllCharacters())
                {
                    // Skips itself, the dead, tamed animals, all players and anything BaseAI does
                    // not count as an enemy.
                    if (o == null || o == c || o.IsDead() || o.IsTamed() || o.IsPlayer() || !BaseAI.IsEnemy(c, o)) continue;
                    Vector3 to = o.transform.position - pos;
                    to.y = 0f;
                    // Horizontal distance to the target's edge rather than its centre.
                    float dist = to.magnitude - o.GetRadius();
                    if (dist > reach) continue;
                    // Keeps targets within about 72.5° either side of the mount's facing (dot ≥
                    // 0.3); one almost on top of the mount skips the cone test.
                    if (to.sqrMagnitude > 0.01f && Vector3.Dot(to.normalized, fwd) < 0.3f) continue;
                    if (dist < best) { best = dist; target = o; }
                }

                // Target may be null, so the animal swings at nothing. Nothing is recorded or
                // charged unless the attack actually starts.
                if (!h.StartAttack(target, useSecondary)) return;
                swingBy = c.GetZDOID();
                // The swing guard time comes from SwingGuardSeconds; lastAttack feeds the 0.6 s
                // global gap above.
                swingUntil = Time.time + SwingGuardSeconds;
                lastAttack = Time.time;
                if (cost > 0.01f) UseSadleStamina(s, cost);
                if (attackLogs++ < 12)
                {
                    Plugin.Log.LogInfo(string.Format("[Tamer] mounted {0} attack {1}: {2}{3} anim {4}, interval {5:0.0}s, range {6:0.0}, target {7}",
                        second ? "right" : "left", name, useSecondary ? "secondary of " : "", item.m_shared.m_name,
                        attack != null ? attack.m_attackAnimation : null, item.m_shared.m_aiAttackInterval, item.m_shared.m_aiAttackRange,
                        target != null ? Util.PrefabName(target.gameObject) : "none"));
                }
            }
            catch (Exception e)
            {
                // Failures are logged at most once per 30 s; nextDriveLog is a shared throttle.
                if (Time.time > nextDriveLog)
                {
                    nextDriveLog = Time.time + 30f;
                    Plugin.Log.LogWarning("[Tamer] mounted attack: " + e.Message);
                }
            }
        }

        /// <summary>Upward launch speed for a jump of the given height under the given gravity.</summary>
        internal static float JumpSpeed(float height, float gravity)
        {
            // Launch speed is sqrt(2·g·h): height 1.2 under 9.81 gives about 4.85 m/s. A NaN
            // height becomes 1.2 and heights clamp to 0.4..3. Gravity is taken by magnitude, and
            // NaN or under 1 becomes 9.81.
            float h = float.IsNaN(height) ? 1.2f : Mathf.Clamp(height, 0.4f, 3f);
            float g = float.IsNaN(gravity) || Mathf.Abs(gravity) < 1f ? 9.81f : Mathf.Abs(gravity);
            return Mathf.Sqrt(2f * g * h);
        }

        static bool MountJumpOk(Character c)
        {
            try
            {
                // Any exception counts as not allowed, reported through Diag.Quiet.
                return !c.IsDead() && !c.InDodge() && !c.IsStaggering() && !c.IsKnockedBack() && !c.InAttack();
            }
            catch (Exception e)
            {
                Diag.Quiet("TamerMount:305", e);
                return false;
            }
        }

        static void MountJumpNow(Character c)
        {
            Rigidbody body = c.GetComponent<Rigidbody>();
            if (body == null)
            {
                // Without a Rigidbody the game's own Jump is used and no jump log is written.
                c.Jump(false);
                return;
            }
            float up = JumpSpeed(MountJumpHeight.Value, Physics.gravity.y);
            Vector3 v = body.linearVelocity;
            // Only horizontal speed carries over, so existing fall or rise speed is not added to
            // the launch.
            Vector3 carry = new Vector3(v.x, 0f, v.z);
            Vector2 caps;
            // Carry is bounded by the recorded run cap, or HardRunCap for an unrecorded mount. 15
            // m/s against a 12 cap becomes 12 in the same direction.
            float cap = ridden.TryGetValue(c, out caps) ? caps.x : HardRunCap;
            if (carry.magnitude > cap) carry = carry.normalized * cap;
            c.ForceJump(carry + Vector3.up * up, true);
            // jumpLogs limits the diagnostic to the first 12 jumps.
            if (jumpLogs++ < 12) LogJump(c, up, carry.magnitude);
        }

        static void LogJump(Character c, float vy, float carry)
        {
            try
            {
                Animator anim = c.GetComponentInChildren<Animator>();
                string pars = "-";
                string clips = "-";
                if (anim != null)
                {
                    pars = string.Join(" ", AnimInfo(anim).Params);
                    AnimatorClipInfo[] info = anim.GetCurrentAnimatorClipInfo(0);
                    // Each current clip on layer 0 as name@weight.
                    clips = string.Join(", ", Array.ConvertAll(info, x => x.clip.name + "@" + x.weight.ToString("0.0")));
                }
                Plugin.Log.LogInfo(string.Format("[Tamer] mount jump {0}: up {1:0.0} m/s (height {2:0.0} m, gravity {3:0.0}), carry {4:0.0} m/s, animator speed {5:0.00} onGround {6} characterOnGround {7}, has 'jump' trigger {8}, clips now [{9}], params [{10}]",
                    Util.PrefabName(c.gameObject), vy, MountJumpHeight.Value, Physics.gravity.y, carry,
                    anim != null ? anim.speed : 0f,
                    anim != null && AnimInfo(anim).Has(Hash_onGround) ? anim.GetBool(Hash_onGround).ToString() : "n/a (no such animator parameter)",
                    c.IsOnGround(), anim != null && AnimInfo(anim).Has(Hash_jump), clips, pars));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Tamer] jump log: " + e.Message);
            }
        }

        static void Tell(string text)
        {
            Player p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.Center, text, 0, null, false);
        }

        /// <summary>A free, level, dry spot a few metres around the player for a summoned mount.</summary>
        static bool FindSpot(Player p, out Vector3 spot)
        {
            // spot holds the player's position even when false is returned.
            spot = p.transform.position;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return false;
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            // A view straight up or down leaves no horizontal facing, so world forward is used.
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();
            int groundMask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece", "Default_small");
            int blockMask = LayerMask.GetMask("static_solid", "piece", "Default", "Default_small");
            // 21 candidates: distances 4, 5.5 and 3 m, each at 0, ±35, ±70 and ±110° from the
            // facing. The first that passes wins, so 4 m straight ahead is preferred.
            foreach (float dist in new float[] { 4f, 5.5f, 3f })
            {
                foreach (float angle in new float[] { 0f, 35f, -35f, 70f, -70f, 110f, -110f })
                {
                    Vector3 at = p.transform.position + Quaternion.AngleAxis(angle, Vector3.up) * fwd * dist;
                    float height;
                    if (!zs.GetSolidHeight(at, out height, 1000)) continue;
                    // Rejects ground more than 2.5 m above or below the player, then spots under
                    // liquid deeper than 0.05 m.
                    if (Mathf.Abs(height - p.transform.position.y) > 2.5f) continue;
                    if (Floating.GetLiquidLevel(new Vector3(at.x, height, at.z), 1f, LiquidType.All) > height + 0.05f) continue;
                    RaycastHit hit;
                    if (!Physics.Raycast(new Vector3(at.x, height + 3f, at.z), Vector3.down, out hit, 8f, groundMask)) continue;
                    // Rejects slopes steeper than about 45.6° (normal y below 0.7), then spots
                    // where a 0.6 m sphere 1 m up meets blocking geometry.
                    if (hit.normal.y < 0.7f) continue;
                    Vector3 found = hit.point + Vector3.up * 0.1f;
                    if (!Physics.CheckSphere(found + Vector3.up * 1f, 0.6f, blockMask))
                    {
                        spot = found;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
