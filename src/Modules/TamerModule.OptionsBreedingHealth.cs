/*
 * Registers this module's config options, replays the breeding a tamed animal missed while nobody
 * was near, scales the max health of tamed, saddled mounts, and handles mode cycling and hiding
 * the vanilla rename prompt. Replay reads and writes the animal's breeding state (last tick, love
 * points, pregnancy) in its ZDO and spawns offspring itself. Replays that cover a long gap but
 * produce no births are batched through Quiet into one log line written by FlushQuiet.
 * MountHealthSync asks MountHealth.Want and Decide what to apply, and keeps the applied multiplier
 * and max in the ZDO so the boost can be undone. BindOptions calls the other Bind methods, while
 * OnEnable and OnDisable apply or restore taming time and mount speed on every TameBase and
 * TamerState in the scene.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Tamed animals: pen-safe, no stacking, smaller faster loxes, and per-animal behaviour modes.
    /// </summary>
    public partial class TamerModule : Module
    {
        public override string Name { get { return "Tamer"; } }
        public override string DisplayName { get { return "Beastmaster"; } }
        public override string Description { get { return "Tamed animals: pen-safe, no stacking, smaller faster loxes, Follow/Passive/Aggressive modes, breeding limit, loot"; } }

        // --- Catch-up breeding -------------------------------------------------
        // Breeding only ticks while somebody is near. When a tamed animal's owner picks it up
        // again, the ticks it missed since the last recorded one are replayed.
        private static void Replay(Procreation p)
        {
            // Nothing is replayed while CatchUp is off or before the network and scene singletons
            // exist.
            if (p == null || !CatchUp.Value || ZNet.instance == null || ZNetScene.instance == null) return;
            var nv = p.GetComponent<ZNetView>();
            var tame = p.GetComponent<Tameable>();
            var self = p.GetComponent<Character>();
            // Only the owner of the view replays, and only for a tamed animal, because every write
            // below goes to its ZDO.
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || tame == null || !tame.IsTamed()) return;

            var zdo = nv.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            long last = zdo.GetLong(sLast, 0L);
            // The stamp is written before any later return, so the next call measures from now. A
            // first call with no stamp, or a clock that has not moved past the stamp, only records
            // the time.
            zdo.Set(sLast, now);
            if (last <= 0L || last >= now) return;

            float interval = Mathf.Max(1f, p.m_updateInterval);
            // Network time is in 100 ns ticks, so dividing by 1e7 gives seconds and dividing by
            // the interval gives missed updates, capped at MaxReplayTicks. Example: 600 s since
            // the stamp with a 10 s interval gives 60 missed ticks.
            int missed = (int)System.Math.Min(MaxReplayTicks, (now - last) / 10000000L / interval);
            // A gap of one missed tick or none is not replayed.
            if (missed < 2) return;

            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            var offspring = p.m_offspring != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(p.m_offspring)) : null;
            // If either prefab cannot be found, the stamp has already moved forward, so these
            // ticks are never replayed.
            if (prefab == null || offspring == null) return;
            // The partner prefab is the separate partner when one is set, otherwise the animal's
            // own prefab.
            var partner = p.m_seperatePartner != null ? p.m_seperatePartner : prefab;
            bool separate = p.m_seperatePartner != null;

            // The ZDO stores times in ticks while the component durations are in seconds, so each
            // duration is multiplied by 1e7 to match.
            long fedAt = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
            long fedFor = (long)(tame.m_fedDuration * 1e7f);
            int love = zdo.GetInt(ZDOVars.s_lovePoints, 0);
            long pregnantAt = zdo.GetLong(ZDOVars.s_pregnant, 0L);
            long pregnancy = (long)(p.m_pregnancyDuration * 1e7f);
            long step = (long)(interval * 1e7f);
            int born = 0;
            Vector3 pos = p.transform.position;
            // A value of -1 means "not counted yet". Each count is taken at most once and then
            // updated by hand, so the scene is not scanned on every replayed tick.
            int herd = -1;
            int partners = -1;
            bool capped = false;

            for (int i = 1; i <= missed; i++)
            {
                // Each pass simulates one live update at the time it would have run.
                long tick = last + i * step;
                if (pregnantAt != 0L)
                {
                    // The animal stays pregnant until more than the pregnancy duration has passed.
                    // Example: pregnant at T with a 60 s pregnancy and a 10 s step, the birth
                    // happens on the tick at T+70 s.
                    if (tick - pregnantAt <= pregnancy) continue;
                    pregnantAt = 0L;
                    var spawn = offspring;
                    if (p.m_noPartnerOffspring != null)
                    {
                        int near = Partners(p, partner, pos);
                        // && binds tighter than ||, so the no-partner offspring is used when the
                        // animal has fewer than two of its own kind nearby (itself included), or
                        // no separate partner nearby.
                        if (!separate && near < 2 || separate && near < 1) spawn = p.m_noPartnerOffspring;
                    }
                    Vector3 dir = p.m_spawnRandomDirection ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward : p.transform.forward;
                    float offset = p.m_spawnOffsetMax > 0f ? Random.Range(p.m_spawnOffset, p.m_spawnOffsetMax) : p.m_spawnOffset;
                    // The child is placed offset from the parent against the chosen direction and
                    // faces away from the parent's forward.
                    var go = UnityEngine.Object.Instantiate(spawn, pos - dir * offset, Quaternion.LookRotation(-p.transform.forward, Vector3.up));
                    // The child takes the parent's level, but never less than the minimum
                    // offspring level.
                    int level = Mathf.Max(p.m_minOffspringLevel, self != null ? self.GetLevel() : p.m_minOffspringLevel);
                    var child = go.GetComponent<Character>();
                    if (child != null)
                    {
                        child.SetTamed(true);
                        child.SetLevel(level);
                    }
                    else
                    {
                        // A spawn without a Character only gets its item quality set to the level.
                        go.GetComponent<ItemDrop>()?.SetQuality(level);
                    }
                    var childView = go.GetComponent<ZNetView>();
                    // The child's spawn time is stamped with the replayed tick instead of the
                    // current time.
                    if (childView != null && childView.IsValid()) childView.GetZDO().Set(ZDOVars.s_spawnTime, tick);
                    born++;
                    // A counted herd grows with each birth. The partner count is dropped so it is
                    // taken afresh the next time it is needed.
                    if (herd >= 0) herd++;
                    partners = -1;
                }
                else
                {
                    // Unless CatchUpFed is on, the replay stops at the first tick where the animal
                    // was never fed or its feeding had run out. fedAt never changes in the loop,
                    // so every later tick would fail the same way.
                    if (!CatchUpFed.Value && (fedAt == 0L || tick - fedAt > fedFor)) break;
                    // A random value at or below the pregnancy chance skips the tick. With a
                    // chance of 0.5, about half the ticks add no love.
                    if (Random.value <= p.m_pregnancyChance) continue;
                    if (herd < 0)
                        herd = SpawnSystem.GetNrOfInstances(prefab, pos, p.m_totalCheckRange, false, false)
                             + SpawnSystem.GetNrOfInstances(offspring, pos, p.m_totalCheckRange, false, false);
                    // A positive MaxNearby replaces the prefab's own creature limit. Reaching the
                    // limit ends the whole replay and marks it capped for the log.
                    if (herd >= (MaxNearby.Value > 0 ? MaxNearby.Value : p.m_maxCreatures))
                    {
                        capped = true;
                        break;
                    }
                    if (partners < 0) partners = Partners(p, partner, pos);
                    // With a no-partner offspring set, love builds regardless of partners.
                    // Otherwise it needs at least two of the animal's own kind (itself included),
                    // or one separate partner.
                    if (p.m_noPartnerOffspring != null || (separate || partners >= 2) && (!separate || partners >= 1))
                    {
                        // Reaching the required love points resets them and starts a pregnancy at
                        // this tick. The next passes then wait out the pregnancy.
                        if (++love >= p.m_requiredLovePoints)
                        {
                            love = 0;
                            pregnantAt = tick;
                        }
                    }
                }
            }

            // Results are written back once after the loop, so a pregnancy still running carries
            // over into live updates.
            zdo.Set(ZDOVars.s_lovePoints, love, false);
            zdo.Set(ZDOVars.s_pregnant, pregnantAt);
            if (born > 0)
            {
                Plugin.Log.LogInfo(string.Format("[Beastmaster] catch-up breeding for {0}: {1} missed tick(s), {2} born{3}", prefab.name, missed, born, capped ? " (stopped early: herd at the cap)" : ""));
                return;
            }
            // Replays with no births are batched only when they covered more than 100 missed
            // ticks. Shorter empty replays are not logged.
            if (missed > 100) Quiet(prefab.name, capped);
        }

        /// <summary>
        /// quietCount holds pending empty replays per prefab, and quietFlushAt is their log
        /// deadline (-1 when none is pending). hpLogged holds the keys of health log lines already
        /// written.
        /// </summary>
        private static readonly Dictionary<string, int> quietCount = new Dictionary<string, int>();
        private static float quietFlushAt = -1f;
        private static readonly HashSet<string> hpLogged = new HashSet<string>();
        /// <summary>
        /// This reflected field is the character's cached health, which MountHealthSync sets
        /// directly.
        /// </summary>
        private static readonly System.Reflection.FieldInfo lastHealthField = AccessTools.Field(typeof(Character), "m_lastHealth");

        /// <summary>Collects replays that produced nothing into one log line, written 10 s after the last.</summary>
        private static void Quiet(string prefab, bool capped)
        {
            // A pending batch is written only when a new entry arrives after the deadline or
            // FlushQuiet is called. Each entry pushes the deadline 10 s further.
            if (quietFlushAt > 0f && Time.time >= quietFlushAt) FlushQuiet();
            int count;
            // TryGetValue leaves count at 0 for a prefab not seen yet.
            quietCount.TryGetValue(prefab, out count);
            quietCount[prefab] = count + 1;
            if (capped) quietCapped++;
            quietFlushAt = Time.time + 10f;
        }

        internal static void FlushQuiet()
        {
            // With nothing pending, only the deadline is cleared.
            if (quietCount.Count == 0)
            {
                quietFlushAt = -1f;
                return;
            }
            int total = 0;
            var sb = new StringBuilder();
            foreach (var kv in quietCount)
            {
                total += kv.Value;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(kv.Key).Append(" x").Append(kv.Value);
            }
            // The total sums every prefab's count. Example: "Boar x3, Wolf x1" reports 4 animals.
            Plugin.Log.LogInfo(string.Format("[Beastmaster] catch-up breeding: {0} animal(s) replayed, none born ({1} with the herd at its cap): {2}", total, quietCapped, sb));
            quietCount.Clear();
            quietCapped = 0;
            quietFlushAt = -1f;
        }

        /// <summary>
        /// Partners in range. With CatchUpFed the count is taken over tamed characters directly;
        /// the animal itself always counts, others only while not pregnant.
        /// </summary>
        private static int Partners(Procreation self, GameObject partnerPrefab, Vector3 pos)
        {
            // Without CatchUpFed, the spawn system's instance count in the partner range is used
            // as is.
            if (!CatchUpFed.Value) return SpawnSystem.GetNrOfInstances(partnerPrefab, pos, self.m_partnerCheckRange, false, true);
            int count = 0;
            // Comparing squared distances avoids a square root per character.
            float range2 = self.m_partnerCheckRange * self.m_partnerCheckRange;
            string wanted = partnerPrefab.name;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || !c.IsTamed()) continue;
                if ((c.transform.position - pos).sqrMagnitude > range2 || Utils.GetPrefabName(c.gameObject) != wanted) continue;
                var nv = c.GetComponent<ZNetView>();
                // Another animal whose view is missing or invalid, or that has no pregnancy stamp,
                // is counted as well.
                if (c.gameObject == self.gameObject || nv == null || !nv.IsValid() || nv.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) == 0L)
                    count++;
            }
            return count;
        }

        private static void BindGrow()
        {
            // The value ranges from 1 to 10 and defaults to 2.
            GrowSpeed = Options.Bind<float>("Tamer", "GrowUpSpeed", 2f, "How many times faster young animals grow up. 1 = vanilla", true, 1f, 10f);
            DefaultMigration.Apply(GrowSpeed, 3f, "b28a audit");
        }

        private static void BindCommands()
        {
            AllCommandable = Options.Bind<bool>("Tamer", "AllFollowCommand", true, "Every tamed animal (boars, loxes, etc.) takes vanilla's follow/stay command with E, like wolves. Following pets also come through portals", true);
            PassiveToggle = Options.Bind<bool>("Tamer", "PassiveToggle", true, "Shift+E on a tamed animal toggles Passive: it won't attack, aggro or start fights. Saved per animal. While on, Shift+E no longer opens the vanilla rename box: rename with RenameKey or in the Stable window", true);
            RenameKey = Options.Bind<KeyCode>("Tamer", "RenameKey", KeyCode.Keypad5, "Looking at a tamed animal: renames it (also its Stable name). Replaces vanilla's Shift+E rename, which is Passive now (rebind in Key Bindings; None = off)", false);
        }

        // --- Rename without Shift+E -------------------------------------------

        /// <summary>
        /// Drops every line of a hover text that holds vanilla's localized rename prompt.
        /// </summary>
        internal static string StripVanillaRename(string text)
        {
            // A null or empty text is returned unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            string rename = "";
            try { if (Localization.instance != null) rename = Localization.instance.Localize("$hud_rename"); }
            catch (System.Exception e) { Diag.Quiet("TamerCommands:29", e); }
            // When localization is missing, throws, or leaves the key unresolved (still starting
            // with "$"), the text is returned unchanged.
            if (string.IsNullOrEmpty(rename) || rename.StartsWith("$")) return text;

            var kept = new List<string>();
            // The match is an ordinal substring test. Example: "[E] Pet\n[Shift+E] Rename", with a
            // rename prompt of "Rename", keeps only the first line.
            foreach (var l in text.Split('\n'))
                if (l.IndexOf(rename, System.StringComparison.Ordinal) < 0) kept.Add(l);
            return string.Join("\n", kept.ToArray());
        }

        internal static bool IsPassiveFlag(ZNetView nv)
        {
            // The stored flag counts only while the PassiveToggle option exists and is on. A
            // missing or invalid view reads as not passive.
            return PassiveToggle != null && PassiveToggle.Value && nv != null && nv.IsValid() && nv.GetZDO().GetBool(ZPassive, false);
        }

        // --- Mount health ------------------------------------------------------
        // The ZDO holds the applied multiplier and the max health it set, so the boost can be
        // kept while the mount is tamed and saddled and undone once it no longer is.

        private static readonly System.Reflection.FieldInfo charNview = AccessTools.Field(typeof(Character), "m_nview");

        /// <summary>True once the character's own view is set up; without the field, always true.</summary>
        private static bool HpReady(Character c)
        {
            try
            {
                // A failure to read the field counts as not ready, so the caller skips this round.
                if (charNview == null) return true;
                var nv = charNview.GetValue(c) as ZNetView;
                return nv != null && nv.IsValid();
            }
            catch (System.Exception e)
            {
                Diag.Quiet("TamerHealth:22", e);
                return false;
            }
        }

        private static void BindHealth()
        {
            MountHealthMult = Options.Bind<float>("Tamer", "MountHealthMult", 1.5f, "Max health multiplier of a TAMED, SADDLED mount (wolf, lox, asksvin, moose), ridden or not; the health percentage is kept. 1 = vanilla. Applied by the animal's owner within about 3 seconds and undone when the saddle is taken off. Only health: damage, attacks, speed and stamina stay vanilla", true, 1f, 10f);
            DefaultMigration.Apply(MountHealthMult, 4f, "balance rulings 2026-11-01", "Bal20261101");
        }

        /// <summary>
        /// Run by the animal's owner: sets a tamed, saddled mount's max health to the configured
        /// multiple, keeping the health percentage, and restores it when that no longer applies.
        /// </summary>
        internal static void MountHealthSync(Tameable t)
        {
            string stage = "start";
            try
            {
            // Nothing runs before the options are bound.
            if (t == null || MountHealthMult == null) return;
            stage = "view";
            var nv = t.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            var c = t.GetComponent<Character>();
            if (c == null || c.IsPlayer()) return;
            if (!HpReady(c)) return; // the character's own view must be ready first
            var d = nv.GetZDO();
            if (d == null) return;

            // The applied multiplier defaults to 1 when no boost is stored.
            float last = d.GetFloat(ZHpMult, 1f);
            stage = "kind";
            var mountBody = KindOf(t.gameObject) != Mount.None;
            // A body that is not a mount and carries no stored boost is skipped. One that still
            // carries a boost goes on so the boost can be undone.
            if (!mountBody && last <= 1f) return;
            stage = "saddle";
            var tamed = c.IsTamed();
            var saddled = Saddled(t);
            // A dead character is never changed.
            if (c.IsDead()) return;

            stage = "want";
            // Want weighs whether the module is enabled, the mount body, tamed and saddled state,
            // and the configured multiplier.
            float want = MountHealth.Want(Instance != null && Instance.Enabled != null && Instance.Enabled.Value, mountBody, tamed, saddled, false, MountHealthMult.Value);

            stage = "decide";
            float maxH = c.GetMaxHealth();
            float health = c.GetHealth();
            // Decide compares current max and health with the stored multiplier, the stored max
            // this code set, and the wanted multiplier. Nothing is written unless it reports a
            // change.
            var o = MountHealth.Decide(maxH, health, last, d.GetFloat(ZHpSet, 0f), want);
            if (!o.Change) return;

            stage = "write";
            d.Set(ZDOVars.s_maxHealth, o.NewMax);
            // When Decide reports Full, the stored health entry is removed instead of written, and
            // the cached health below is set to the new max.
            if (o.Full) d.RemoveFloat(ZDOVars.s_health); else d.Set(ZDOVars.s_health, o.NewHealth);
            // keep the character's cached health in step with the ZDO
            if (lastHealthField != null) lastHealthField.SetValue(c, o.Full ? o.NewMax : o.NewHealth);
            // A multiplier above 1, with a small tolerance for float error, is stored along with
            // the max it produced. Otherwise both entries are removed, so a non-mount is skipped
            // early on later calls.
            if (o.NewApplied > 1.0001f)
            {
                d.Set(ZHpMult, o.NewApplied);
                d.Set(ZHpSet, o.NewMax);
            }
            else
            {
                d.RemoveFloat(ZHpMult);
                d.RemoveFloat(ZHpSet);
            }
            stage = "log";
            string nm = SafeName(t);
            // one line per animal and multiplier, at most 80 in all
            string key = d.m_uid.ToString() + "|" + o.NewApplied.ToString("0.##");
            // HashSet.Add returns false for a key already logged. Once 80 keys exist, no further
            // lines are written, error lines included.
            if (hpLogged.Count < 80 && hpLogged.Add(key))
                Plugin.Log.LogInfo($"[Tamer] health mult {nm}: saddled={saddled} tamed={tamed} mult={o.NewApplied:0.##} base={o.Base:0.#} new={o.NewMax:0.#} health {health:0.#}/{maxH:0.#} -> {o.NewHealth:0.#}/{o.NewMax:0.#}");
            }
            catch (System.Exception e)
            {
                // stage names the last step reached before the throw, which keys and labels the
                // warning.
                string key = "err|" + stage + "|" + e.GetType().Name + "|" + e.Message;
                if (hpLogged.Count < 80 && hpLogged.Add(key))
                    Plugin.Log.LogWarning($"[Tamer] health mult ({stage}): {e.GetType().Name}: {e.Message} at {(e.StackTrace ?? "").Split('\n')[0].Trim()}");
            }
        }

        /// <summary>Prefab name for the log line; never lets logging throw out of the call.</summary>
        private static string SafeName(Tameable t)
        {
            try { return t != null ? Util.PrefabName(t.gameObject) : "?"; }
            catch (System.Exception e) { Diag.Quiet("TamerHealth:58", e); return "?"; }
        }

        // --- Mount jump pose ---------------------------------------------------
        private static void BindJumpPose()
        {
            MountJumpPoseStrength = Options.Bind<float>("Tamer", "MountJumpPoseStrength", 1f, "How strongly the mount's legs and spine bend in a jump (0 = off, the mount keeps its running pose; 1 = default; 2 = exaggerated). Visual only", false, 0f, 2f);
        }

        /// <summary>
        /// Starts the jump pose through the mount's JumpPoser; when there is none or it does not
        /// take the jump, the pose is applied at once.
        /// </summary>
        private static void MountJumpBegin(Character c)
        {
            var p = c != null ? c.GetComponent<JumpPoser>() : null;
            // Without a JumpPoser, or when Begin declines the jump, the pose is applied at once.
            if (p == null || !p.Begin(c)) MountJumpNow(c);
        }

        // --- Options -----------------------------------------------------------
        protected override void BindOptions()
        {
            PenSafe = Options.Bind<bool>(Name, "PenProtection", true, "Tamed animals deal no damage to player-built pieces (their attacks and splash hits on walls, gates and fences)", true);
            Separate = Options.Bind<bool>(Name, "SoftSeparation", true, "Gently push tamed animals apart when they crowd together, so they don't stack", true);
            SepRadius = Options.Bind<float>(Name, "SeparationRadius", 1f, "Extra spacing (m) kept between tamed animals, on top of their own size", true, 0.2f, 3f);
            SepStrength = Options.Bind<float>(Name, "SeparationStrength", 1.5f, "How firmly crowded animals are nudged apart (m/s)", true, 0.2f, 4f);
            LoxScale = Options.Bind<float>(Name, "TamedLoxScale", 0.5f, "Size of tamed loxes (1 = vanilla). Wild loxes are unchanged", true, 0.3f, 1f);
            LoxRideSpeed = Options.Bind<float>(Name, "LoxRideSpeedMult", 1f, "Riding speed multiplier for a saddled lox (1 = vanilla; every mount also gets MountSpeedMult)", true, 1f, 3f);
            DefaultMigration.Apply(LoxRideSpeed, 2f, "balance rulings 2026-11-01", "Bal20261101");
            ModesOn = Options.Bind<bool>(Name, "BehaviourModes", true, "Per-animal Follow / Passive / Aggressive mode, cycled with ModeKey while hovering a tamed animal", true);
            AggroRange = Options.Bind<float>(Name, "AggressiveRangeMult", 1.5f, "Aggressive mode: multiplier on how far the animal spots enemies", true, 1f, 3f);
            MaxNearby = Options.Bind<int>(Name, "BreedingMaxNearby", 0, "Breeding limit: tamed animals stop breeding when this many of their kind (adults + young) are near each other. 0 = vanilla (4 for most animals)", true, 0f, 20f);
            LootMult = Options.Bind<float>(Name, "TamedLootMult", 1f, "Loot multiplier for animals that were tamed when they died (trophies not multiplied; max 2x to keep it fair)", true, 1f, 2f);
            NoDrops = Options.Bind<string>(Name, "DisabledDrops", "", "Item prefab names tamed animals never drop, comma-separated. Examples: AskHide (Asksvin Hide, keeps AsksvinMeat = Asksvin Tail), LoxPelt, LeatherScraps, TrophyBoar", true);
            NoDropsAll = Options.Bind<bool>(Name, "DisabledDropsAllAnimals", false, "Apply DisabledDrops to every creature, wild ones too (not just tamed)", true);
            TameMult = Options.Bind<float>(Name, "TamingTimeMult", 0.75f, "Taming time multiplier (0.5 = half of vanilla's time; animals still need feeding)", true, 0.25f, 1f);
            DefaultMigration.Apply(TameMult, 0.5f, "b28a audit");
            // Changing TameMult re-applies every TameBase in the scene at once, not only newly
            // spawned ones.
            TameMult.Changed += _ =>
            {
                foreach (var tb in UnityEngine.Object.FindObjectsByType<TameBase>(FindObjectsSortMode.InstanceID))
                    tb.Apply();
            };
            PortalPets = Options.Bind<bool>(Name, "PetsUsePortals", true, "Tamed animals following you (within 15 m) come through portals with you. Summons (skeletons, troll, etc.) are not included", true);
            // The remaining option groups are bound in their own methods.
            BindCatchUp();
            BindCommands();
            BindGrow();
            BindVolume();
            BindBags();
            BindMount();
            ModeKey = Options.Bind<KeyCode>(Name, "ModeKey", KeyCode.T, "Key to cycle a hovered tamed animal's mode (vanilla E to follow/pet is unchanged; Shift+E toggles Passive; RenameKey renames)", false);
        }

        private static bool IsTamedChar(Character c)
        {
            return c != null && c.IsTamed() && !c.IsPlayer();
        }

        private static bool IsLox(GameObject go)
        {
            return Util.PrefabName(go) == "Lox";
        }

        internal static Mode GetMode(ZNetView nv)
        {
            // An invalid view, or a stored value outside 0 to 2, reads as Follow.
            if (nv == null || !nv.IsValid()) return Mode.Follow;
            int value = nv.GetZDO().GetInt(ZMode, 0);
            if (value < 0 || value > 2) return Mode.Follow;
            return (Mode)value;
        }

        /// <summary>Tamed characters with position and radius, refreshed at most every 0.25 s.</summary>
        private static List<(Character, Vector3, float)> TamedNow()
        {
            // Calls within 0.25 s get the same shared list. A refresh clears and refills it in
            // place, so callers must not keep it across a refresh.
            if (Time.time - tamedAt < 0.25f) return tamedCache;
            tamedAt = Time.time;
            tamedCache.Clear();
            foreach (var c in Character.GetAllCharacters())
            {
                if (IsTamedChar(c)) tamedCache.Add((c, c.transform.position, c.GetRadius()));
            }
            return tamedCache;
        }

        protected override void OnEnable()
        {
            // Instance is set so static code such as MountHealthSync can read this module's
            // Enabled option.
            Instance = this;
            foreach (var tb in UnityEngine.Object.FindObjectsByType<TameBase>(FindObjectsSortMode.InstanceID))
                tb.Apply();
        }

        protected override void OnDisable()
        {
            StableWindow.Close();
            foreach (var tb in UnityEngine.Object.FindObjectsByType<TameBase>(FindObjectsSortMode.InstanceID))
            {
                var tame = tb.GetComponent<Tameable>();
                // Taming time is restored only where TameBase recorded a non-negative original.
                if (tame != null && tb.orig >= 0f) tame.m_tamingTime = tb.orig;
            }
            foreach (var st in UnityEngine.Object.FindObjectsByType<TamerState>(FindObjectsSortMode.InstanceID))
            {
                // Mounts still carrying the speed boost are restored.
                if (st.speedBoosted && st.ch != null) st.RestoreMount();
            }
        }

        /// <summary>Moves a tamed animal to its next mode and keeps vanilla's follow state in line with it.</summary>
        private static void CycleMode(Tameable t, Player p)
        {
            var nv = t.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            // Modes wrap modulo 3, so mode 2 moves back to 0.
            var next = (Mode)(((int)GetMode(nv) + 1) % 3);
            // The new mode is sent through the RPC instead of being written to the ZDO here.
            nv.InvokeRPC(RpcMode, (int)next);
            // A non-empty follow value in the ZDO means vanilla currently has the animal following
            // someone.
            bool following = !string.IsNullOrEmpty(nv.GetZDO().GetString(ZDOVars.s_follow, ""));
            // When moving into or out of Follow disagrees with vanilla's follow state, vanilla's
            // own command toggles it, but only for commandable animals.
            if (t.m_commandable && (next == Mode.Follow) != following) t.Command(p, false);
            p.Message(MessageHud.MessageType.Center, string.Format("{0}: {1}", t.GetHoverName(), next), 0, null, false);
        }
    }
}
