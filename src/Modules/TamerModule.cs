/*
 * Sets up the taming module's options and implements saddle bags, mount-kind lookup, a
 * carry-weight sprint slowdown and rideable tamed wolves. BindBags registers the bag and wolf
 * options that the other methods read as static fields. KindOf turns an object into a mount kind,
 * SlotsFor turns that kind into a bag size, and EnsureBag attaches a Container child of that size
 * to a tamed animal; DropBag later scatters its contents from the owning client. MakeRideable
 * builds a wolf saddle by copying the lox prefab's Sadle settings, and ApplyWeight scales a ridden
 * mount's run speed by its bag load, keeping the pre-slowdown value in TamerState so that repeated
 * calls do not stack.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Ixrilio.Core;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Ixrilio.Modules
{

    public partial class TamerModule : Ixrilio.Core.Module
    {
        // options, kind detection, bag slots, carry-weight slowdown, and the
        // wolf saddle: making a tamed wolf rideable and giving it a bag
        private static ModOption<bool> BagsOn;
        private static ModOption<bool> SlowOn;
        private static ModOption<bool> WolfRide;
        private static ModOption<int> BagWolf, BagAskvin, BagMoose, BagLox;
        private static ModOption<float> BagPerSlot, SlowMin, WolfClimb, WolfSaddleHeight, WolfSeatRaise;
        private static ModOption<string> WolfSaddle, WolfPose;
        private static ModOption<KeyCode> BagKey;
        /// <summary>
        /// Cached result of MountModPresent: null until the first wolf reaches the check in
        /// MakeRideable, then fixed for the rest of the session.
        /// </summary>
        private static bool? mountMod;

        /// <summary>
        /// The lox prefab's Tameable and its Sadle, filled lazily by Donor and used as the template
        /// for every wolf saddle.
        /// </summary>
        private static Tameable loxDonor;
        private static Sadle donorSaddle;
        /// <summary>
        /// Counts wolves made rideable. The renderer dump is written only for the first one and the
        /// summary line only for the first three.
        /// </summary>
        private static int madeLogs;

        // catch-up breeding
        private static ModOption<bool> CatchUp;
        private static ModOption<bool> CatchUpFed;
        private const int MaxReplayTicks = 20000;
        private static int quietCapped;
        private static ModOption<float> GrowSpeed;
        private static ModOption<bool> AllCommandable;
        private static ModOption<bool> PassiveToggle;
        private static ModOption<KeyCode> RenameKey;
        private const string ZPassive = "HF_TamerPassive";
        private const string RpcPassive = "HF_TamerSetPassive";
        private static ModOption<float> MountHealthMult;
        private const string ZHpMult = "HF_HpMult";
        private const string ZHpSet = "HF_HpSet";
        private static ModOption<float> MountJumpPoseStrength;
        internal const string ZJumpAt = "HF_JumpAt";
        internal const string ZJumpAir = "HF_JumpAir";
        private static ModOption<bool> PenSafe;
        private static ModOption<bool> Separate, ModesOn;
        private static ModOption<float> LoxScale, LoxRideSpeed, SepRadius, SepStrength, AggroRange;
        private static ModOption<KeyCode> ModeKey;
        private static ModOption<int> MaxNearby;
        private static ModOption<float> LootMult;
        private static ModOption<string> NoDrops;
        private static ModOption<bool> NoDropsAll;
        internal const string ZScale = "HF_TamerScale", ZMode = "HF_TamerMode";
        internal const string RpcMode = "HF_TamerSetMode";
        private static ModOption<float> TameMult;
        /// <summary>
        /// MakeRideable and ApplyWeight return early while this is null or the module's Enabled
        /// option is off.
        /// </summary>
        private static TamerModule Instance;

        // mounts
        private static ModOption<float> MountSpeedMult, MountMinRun, MountTurnMult, MountReverseSpeed;
        private static ModOption<float> SummonCooldown, SummonRange;
        private static ModOption<float> MountTurnSens, MountStrafeSpeed, MountJumpHeight, MountAnimScale, MountAttackStamina;
        private static ModOption<bool> MountReverse, MountHold, MountStrafe, MountJump, MountBuffs, SummonOn, MountAnimMatch, MountAttack;
        private static ModOption<KeyCode> SummonKey, StrafeLeftKey, StrafeRightKey, WalkKey, DismountKey;
        private const float HardRunCap = 22f;
        private const float MinWalkMount = 4.5f;// minimum walk speed while not holding run
        private const float PlayerRunTurn = 300f;
        private const float MinTurnMount = 240f, MinSwimTurnMount = 100f;
        internal const string ActiveMountKey = "HF_ActiveMount";
        internal const string RpcSummon = "HF_Summon", RpcSummonReply = "HF_SummonReply";
        private static Sadle intentSadle;
        private static float intentTime;
        private static float lastJump;
        private static MountInput.Cmd intent;
        private static bool jumpReq, dismounting;
        private static int attackReq;
        private static float jumpReqTime, attackReqTime;
        private static float lastAttack;
        private static Action<Sadle, float> useStaminaD;
        private static float nextDriveLog;
        private static int attackLogs, jumpLogs;
        private static float nextSummon;
        private const float SwingGuardSeconds = 3f;
        private static float nextAnimLog;
        private const bool animAirFixed = true;

        // pets through portals
        private static ModOption<bool> PortalPets;
        private const float PetRange = 15f;
        private static bool inPortal, portalAllowAll;
        private static Player traveller;
        private static Vector3 fromPos, toPos;

        // the universal saddle
        private static ModOption<bool> UniSaddle;
        internal const string SaddleZdo = "HF_SaddleDye", SaddleRpc = "HF_SaddleDye";
        private const string SaddleTitle = "Saddle", SaddleDesc = "One saddle for every tamed mount: wolf, lox, asksvin, moose. It adapts to the animal it is put on. Dye it at the Armoire wardrobe.";
        private static ItemDrop saddleDrop;
        /// <summary>
        /// WolfBackY is the default of the WolfSaddleHeight option and the fallback when that
        /// option is unbound. WolfBackZ sets the saddle 0.1 m behind the wolf's root.
        /// </summary>
        private const float WolfBackY = 1.129f, WolfBackZ = -0.1f;
        /// <summary>
        /// SeatBelowAttach is the base height of the rider attach point above the wolf saddle,
        /// before WolfSeatRaise is added.
        /// </summary>
        private const float SeatTop = 0.055f, SeatBelowAttach = 0.06f;
        private static Texture2D hfAtlas, hfMetal, hfNormal;
        private static Material hfMat;
        private static bool hfMatTried, warmStarted;
        private static ModOption<string> FitWolf, FitLox, FitAsk, FitMoose;
        private static int fitLogs;
        private static bool buildBroken;
        private static int shownLogs;
        private static string spawnDye;

        // the stable
        private static ModOption<KeyCode> StableKey, CycleMountKey, RecallMountKey;
        private static ModOption<int> StableSlots;
        private static ModOption<bool> StableAutoRegister;
        internal const string StableData = "HF_Stable";
        internal const string StableActiveData = "HF_StableActive";
        internal const string ZStableOwner = "HF_StableOwner";
        internal const string ZStableUid = "HF_StableUid";
        internal const string ZStableName = "HF_StableName";
        internal const string RpcStableReg = "HF_StableReg";
        internal const string RpcStableRel = "HF_StableRel";
        internal const string RpcStableNm = "HF_StableName";
        internal const string RpcStableReply = "HF_StableReply";
        internal const string RpcStableGone = "HF_StableGone";
        internal const string ZStabled = "HF_Stabled";
        internal const string ZStableLast = "HF_StableLast";
        internal const string RpcStableRecall = "HF_StableRecall";
        internal const string RpcStableParked = "HF_StableParked";
        internal const string RpcStableUnpark = "HF_StableUnpark";
        internal const string RpcStableUnparkReply = "HF_StableUnparkReply";
        internal const string RpcStableAsk = "HF_StableAsk";
        internal const string RpcStableInfo = "HF_StableInfo";
        private static string stableRaw;
        private static float nextFullNote;
        private static float restampTime, restampAt, nextMaint;
        private static Action restampThen;
        private static string recallPending;
        private static float recallAt;
        private static float nextRecall;
        private static StableRules.Entry unparkWait;
        private static Vector3 unparkSpot;
        private static FieldInfo instField;
        private static FieldInfo aiTargetField;
        private static ModOption<float> TameVolume;
        private static Character speaking;

        private void BindBags()
        {
            BagsOn = Options.Bind<bool>(Name, "SaddleBags", true,
                "Saddle bags: a tamed, saddled wolf, asksvin, moose or lox carries a bag you open from the mount (items stay with the animal and drop if it dies or loses its saddle)",
                true);
            // A value of 0 disables the bag, because SlotsFor returns it unchanged and EnsureBag
            // gives up on any count at or below zero.
            BagWolf = Options.Bind<int>(Name, "BagSlotsWolf", 2,
                "Saddle bag slots: wolf (0 = no bag). Changes apply to animals loaded after the change",
                true, 0f, 24f);
            BagAskvin = Options.Bind<int>(Name, "BagSlotsAsksvin", 8,
                "Saddle bag slots: asksvin (0 = no bag)", true, 0f, 24f);
            BagMoose = Options.Bind<int>(Name, "BagSlotsMoose", 12,
                "Saddle bag slots: moose (0 = no bag)", true, 0f, 24f);
            BagLox = Options.Bind<int>(Name, "BagSlotsLox", 16,
                "Saddle bag slots: lox (0 = no bag)", true, 0f, 24f);
            BagPerSlot = Options.Bind<float>(Name, "BagWeightPerSlot", 25f,
                "Carry capacity per bag slot (a lox with 16 slots carries 400). Used for the speed slowdown", true, 5f, 100f);
            SlowOn = Options.Bind<bool>(Name, "BagWeightSlowdown", true,
                "A loaded saddle bag slows the mount's sprint (no extra stamina drain): speed = lerp(1, BagMinSpeed, carried weight / capacity)", true);
            SlowMin = Options.Bind<float>(Name, "BagMinSpeed", 0.6f,
                "Sprint speed multiplier of a mount carrying a full bag (1 = no slowdown)", true, 0.1f, 1f);
            WolfRide = Options.Bind<bool>(Name, "RideableWolves", true,
                "Tamed wolves can be saddled and ridden (skipped when a mount mod such as MountUpRestored is installed). Needs the saddle item below", true);
            WolfSaddle = Options.Bind<string>(Name, "WolfSaddleItem", "SaddleLox",
                "Item prefab used as the universal Saddle for every tamed mount, wolf included (default SaddleLox = the lox saddle, shown as 'Saddle')", true);
            // The default equals WolfBackY, so a bound option and the unbound fallback in
            // MakeRideable give the same height.
            WolfSaddleHeight = Options.Bind<float>(Name, "WolfSaddleHeight", WolfBackY,
                "Height of the top of a wolf's back above its feet (metres) where the saddle sits. Applies to wolves loaded after the change (visual and seat only)", false, 0.6f, 1.8f);
            WolfSeatRaise = Options.Bind<float>(Name, "WolfSeatRaise", 0f,
                "Extra height of the rider's seat above the wolf saddle (metres, negative = lower). For fitting the rider by eye; applies to wolves loaded after the change", false, -0.4f, 0.6f);
            WolfPose = Options.Bind<string>(Name, "WolfRiderPose", "",
                "Rider pose on a wolf: an animation name such as attach_asksvin, attach_moose or attach_lox. Empty = the asksvin's own pose (read from the game)", false);
            // Registers the universal saddle options as part of the same binding pass as the bag
            // options.
            BindUniversalSaddle();
            WolfClimb = Options.Bind<float>(Name, "WolfClimbAngle", 60f,
                "Steepest slope (degrees) a ridden wolf can climb. Vanilla riders: 45", true, 45f, 75f);
            BagKey = Options.Bind<KeyCode>(Name, "BagKey", KeyCode.V,
                "Key to open the saddle bag of the mount you ride or hover over (rebind in Key Bindings)", false);
        }

        /// <summary>
        /// Results are cached by the instance name of the object, and the lookup itself goes
        /// through the prefab name. A null object yields Mount.None without touching the cache.
        /// </summary>
        internal static Mount KindOf(GameObject go)
        {
            if (go == null) return Mount.None;
            string key = go.name;
            Mount m;
            if (!kindCache.TryGetValue(key, out m))
            {
                m = SaddleRules.KindOf(Util.PrefabName(go));
                // Once the cache holds 65 entries it is emptied before the new one is added, so it
                // never grows past 65 and later lookups simply recompute.
                if (kindCache.Count > 64) kindCache.Clear();
                kindCache[key] = m;
            }
            return m;
        }

        /// <summary>
        /// Returns 0 when the bags option has not been bound yet or is off, and for every kind
        /// other than the four mounts.
        /// </summary>
        internal static int SlotsFor(Mount m)
        {
            if (BagsOn == null || !BagsOn.Value) return 0;
            switch (m)
            {
                case Mount.Wolf: return BagWolf.Value;
                case Mount.Askvin: return BagAskvin.Value;
                case Mount.Moose: return BagMoose.Value;
                case Mount.Lox: return BagLox.Value;
                default: return 0;
            }
        }

        private static readonly Dictionary<string, Mount> kindCache = new Dictionary<string, Mount>();
        /// <summary>
        /// Built once when the class is initialised. It stays null if Tameable has no HaveSaddle
        /// method, and Saddled then always returns false.
        /// </summary>
        private static readonly Func<Tameable, bool> haveSaddle = MakeHaveSaddle();
        /// <summary>
        /// Reflection handle on Tameable's non-public net view field, read by Saddled before it
        /// calls HaveSaddle.
        /// </summary>
        private static readonly FieldInfo tameNview = AccessTools.Field(typeof(Tameable), "m_nview");
        /// <summary>
        /// Container's non-public DropAllItems, invoked by DropBag.
        /// </summary>
        private static readonly MethodInfo dropAll = AccessTools.Method(typeof(Container), "DropAllItems");

        /// <summary>
        /// Prefers a direct delegate for speed. If delegate creation throws, it logs quietly and
        /// falls back to a reflection Invoke on every call.
        /// </summary>
        private static Func<Tameable, bool> MakeHaveSaddle()
        {
            MethodInfo mi = AccessTools.Method(typeof(Tameable), "HaveSaddle");
            if (mi == null) return null;
            try { return AccessTools.MethodDelegate<Func<Tameable, bool>>(mi); }
            catch (Exception ex) { Diag.Quiet("TamerBags:62", ex); return t => (bool)mi.Invoke(t, null); }
        }

        /// <summary>
        /// Returns false for a null tameable, a tameable with no saddle point, a missing
        /// HaveSaddle, an invalid view or any exception. It only asks the game once the view is
        /// known to be valid.
        /// </summary>
        internal static bool Saddled(Tameable t)
        {
            if (t == null || t.m_saddle == null || haveSaddle == null) return false;
            try
            {
                if (tameNview != null)
                {
                    ZNetView v = tameNview.GetValue(t) as ZNetView;
                    if (v == null || !v.IsValid())
                        return false; // the game's HaveSaddle asserts on an invalid view
                }
                return haveSaddle(t);
            }
            catch (Exception ex) { Diag.Quiet("TamerBags:70", ex); return false; }
        }

        /// <summary>
        /// Idempotent: an existing marker is found among the children, including inactive ones, and
        /// returned as is. The slot count is therefore fixed when the bag is created, and a later
        /// change to the option reaches only animals loaded afterwards.
        /// </summary>
        internal static BagMarker EnsureBag(Tameable t)
        {
            try
            {
                if (t == null) return null;
                BagMarker have = t.GetComponentInChildren<BagMarker>(true);
                if (have != null) return have;
                int slots = SlotsFor(KindOf(t.gameObject));
                if (slots <= 0) return null;
                ZNetView nv = t.GetComponent<ZNetView>();
                Character ch = t.GetComponent<Character>();
                // Only a tamed character with a net view and a live ZDO gets a bag. Otherwise the
                // method returns null and may be called again later.
                if (nv == null || nv.GetZDO() == null || ch == null || !ch.IsTamed()) return null;
                SaddleRules.Grid(slots, out int w, out int h);
                GameObject go = new GameObject("HF_SaddleBag");
                go.SetActive(false); // Awake (which needs the owner) runs after the owner is assigned
                go.transform.SetParent(t.transform, false);
                Container box = go.AddComponent<Container>();
                box.m_name = "Saddle bags";
                box.m_width = w;
                box.m_height = h;
                // The container uses the animal's ZNetView instead of one of its own, so its
                // contents belong to the animal's network object.
                box.m_rootObjectOverride = nv;
                box.m_checkGuardStone = true;
                box.m_privacy = Container.PrivacySetting.Public;
                BagMarker m = go.AddComponent<BagMarker>();
                m.box = box;
                m.tame = t;
                m.ch = ch;
                m.nv = nv;
                m.slots = slots;
                // Activating only after every field and the marker links are set lets the
                // component start up with its owner already in place.
                go.SetActive(true);
                return m;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Tamer] saddle bag: " + ex.Message); return null; }
        }

        /// <summary>
        /// Does nothing unless this client owns the animal's valid view and the bag holds at least
        /// one item. The reason text is used only in the log line.
        /// </summary>
        internal static void DropBag(Tameable t, string why)
        {
            try
            {
                BagMarker m = t != null ? t.GetComponentInChildren<BagMarker>(true) : null;
                if (m == null || m.nv == null || !m.nv.IsValid() || !m.nv.IsOwner() || dropAll == null) return;
                Inventory inv = m.box.GetInventory();
                if (inv == null || inv.NrOfItems() == 0) return;
                dropAll.Invoke(m.box, null); // scatters the bag's own items
                Plugin.Log.LogInfo("[Tamer] saddle bag emptied (" + why + ")");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Tamer] saddle bag drop: " + ex.Message); }
        }

        /// <summary>
        /// Scans the loaded BepInEx plugins and lowercases each GUID and display name. Any of them
        /// containing mountup, ridablewolf or rideablewolf counts as a mount mod; for example, a
        /// GUID with mountup in it returns true.
        /// </summary>
        private static bool MountModPresent()
        {
            foreach (KeyValuePair<string, PluginInfo> it in Chainloader.PluginInfos)
            {
                string id = (it.Key ?? "").ToLowerInvariant();
                string nm = (it.Value?.Metadata?.Name ?? "").ToLowerInvariant();
                if (id.Contains("mountup") || nm.Contains("mountup") || id.Contains("ridablewolf")
                    || nm.Contains("ridablewolf") || id.Contains("rideablewolf") || nm.Contains("rideablewolf"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the cached pair once both are set. If the scene or lox prefab is not ready yet,
        /// the fields stay null and the next call tries again.
        /// </summary>
        private static bool Donor()
        {
            if (loxDonor != null && donorSaddle != null) return true;
            GameObject lox = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Lox") : null;
            loxDonor = lox != null ? lox.GetComponent<Tameable>() : null;
            donorSaddle = loxDonor != null ? loxDonor.m_saddle : null;
            return loxDonor != null && donorSaddle != null;
        }

        /// <summary>
        /// Give a tamed wolf a saddle point (the lox's saddle settings and a seat on the
        /// wolf's back) so the vanilla mount code, rider pose and dismount all work. The saddle
        /// is hidden until the wolf carries one, like any other mount.
        /// </summary>
        internal static void MakeRideable(Tameable t)
        {
            try
            {
                // A wolf that already has a saddle point is left alone, so repeated calls on the
                // same wolf do nothing.
                if (t == null || t.m_saddle != null || WolfRide == null || !WolfRide.Value
                    || Instance == null || !Instance.Enabled.Value) return;
                if (KindOf(t.gameObject) != Mount.Wolf) return;
                // The plugin scan runs once, on the first wolf that passes the checks above, and
                // is logged if it finds a mount mod.
                if (!mountMod.HasValue)
                {
                    mountMod = MountModPresent();
                    if (mountMod.Value) Plugin.Log.LogInfo("[Tamer] a mount mod is installed: rideable wolves left to it");
                }
                if (mountMod.Value || !Donor()) return;
                float backY = WolfSaddleHeight != null ? WolfSaddleHeight.Value : WolfBackY;
                float backZ = WolfBackZ;
                // Spine1 is tried before Spine. When neither is found, the saddle stays on the
                // root.
                Transform back = FindBone(t.transform, "Spine1") ?? FindBone(t.transform, "Spine");
                GameObject saddle = new GameObject("HF_WolfSaddle");
                saddle.layer = donorSaddle.gameObject.layer;
                saddle.transform.SetParent(t.transform, false);
                // The position is first set in the root's local space. Reparenting below with
                // worldPositionStays true keeps that world spot while the saddle follows the bone.
                saddle.transform.localPosition = new Vector3(0f, backY, backZ);
                saddle.transform.localRotation = Quaternion.identity;
                saddle.transform.localScale = Vector3.one;
                // follow the back bone when the rig has one, otherwise stay on the root
                if (back != null) saddle.transform.SetParent(back, true);
                // With WolfSeatRaise at 0 the seat sits 0.06 m above the saddle. With the default
                // back height of 1.129 m, the log reports a rider hip about 1.19 m up.
                float seatUp = SeatBelowAttach + (WolfSeatRaise != null ? WolfSeatRaise.Value : 0f);
                Transform attach = new GameObject("HF_WolfAttach").transform;
                attach.SetParent(saddle.transform, false);
                attach.localPosition = new Vector3(0f, seatUp, 0f);
                attach.localRotation = Quaternion.identity;
                // Gives the saddle object a trigger sphere, 0.62 m in radius and centred 0.12 m
                // above the saddle, so it does not collide physically.
                SphereCollider sc = saddle.AddComponent<SphereCollider>();
                sc.isTrigger = true;
                sc.center = new Vector3(0f, 0.12f, 0f);
                sc.radius = 0.62f;
                Sadle ws = saddle.AddComponent<Sadle>();
                // Copies every public instance field of the lox saddle except the attach point,
                // then overrides the attach point, hover text and offsets that must differ for a
                // wolf.
                foreach (FieldInfo f in typeof(Sadle).GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (f.Name == "m_attachPoint") continue;
                    f.SetValue(ws, f.GetValue(donorSaddle));
                }
                ws.m_attachPoint = attach;
                ws.m_hoverText = SaddleTitle; // what the Use prompt names
                ws.m_hoverOffset = 0f;
                ws.m_detachOffset = new Vector3(1.15f, 0.2f, 0f);
                // rider pose: the asksvin's own pose (the live prefab) when none is set
                string pose = WolfPose != null ? WolfPose.Value : "";
                string poseSource = "setting";
                // An empty or whitespace pose setting falls back to the asksvin prefab's attach
                // animation, or to attach_asksvin when that prefab, its saddle or its animation
                // name is missing.
                if (string.IsNullOrWhiteSpace(pose))
                {
                    GameObject akPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Asksvin") : null;
                    Tameable ak = akPrefab != null ? akPrefab.GetComponent<Tameable>() : null;
                    pose = ak != null && ak.m_saddle != null && !string.IsNullOrEmpty(ak.m_saddle.m_attachAnimation)
                        ? ak.m_saddle.m_attachAnimation : "attach_asksvin";
                    poseSource = ak != null && ak.m_saddle != null ? "the asksvin's saddle" : "default";
                }
                ws.m_attachAnimation = pose;
                // The new saddle is registered on the tameable and then deactivated, so nothing
                // shows until the wolf is actually saddled.
                t.m_saddle = ws;
                saddle.SetActive(false);
                if (madeLogs < 1)
                {
                    // renderers other than the new saddle: who draws the wolf tint
                    try
                    {
                        var seen = new List<string>();
                        foreach (Renderer rr in t.GetComponentsInChildren<Renderer>(true))
                        {
                            // Skips renderers under the new saddle and records at most four
                            // entries.
                            if (rr.transform.IsChildOf(saddle.transform) || seen.Count >= 4) continue;
                            Material rm = rr.sharedMaterial;
                            seen.Add(rr.name + ":" + (rm != null ? rm.shader.name
                                + (rm.HasProperty("_Color") ? " _Color " + rm.GetColor("_Color") : "") : "no material"));
                        }
                        Plugin.Log.LogInfo("[Tamer] wolf renderers (not touched by Ixrilio): " + string.Join("; ", seen));
                    }
                    catch (Exception re) { Diag.Quiet("TamerBags:177", re); }
                }
                // The counter rises on every wolf made rideable, so this summary appears for the
                // first three only.
                if (madeLogs++ < 3) Plugin.Log.LogInfo(string.Format(
                    "[Tamer] wolf '{0}' made rideable: back height {1:0.000} m, {2:0.00} m behind the root, on bone {3}; seat {4:0.000} m above the back (rider hip about {5:0.00} m up), pose '{6}' (from {7}), step-off {8}; one saddle model, hidden until saddled; root scale {9:0.00}",
                    t.name, backY, backZ,
                    back != null ? back.name : "none (fixed to the root)",
                    seatUp, backY + seatUp, pose, poseSource, ws.m_detachOffset, t.transform.lossyScale.y));

                // saddle item carried when a saddled wolf dies (universal Saddle; the lox's own
                // drop offset)
                GameObject wolfSaddleItem = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(WolfSaddle.Value) : null;
                t.m_saddleItem = wolfSaddleItem != null && wolfSaddleItem.GetComponent<ItemDrop>() != null
                    ? wolfSaddleItem.GetComponent<ItemDrop>() : loxDonor.m_saddleItem;
                t.m_dropSaddleOnDeath = true;
                t.m_dropSaddleOffset = loxDonor.m_dropSaddleOffset;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Tamer] rideable wolf: " + ex.Message); }
        }

        /// <summary>
        /// Acts only while the option and module are on, the character has a TamerState, the saddle
        /// has a valid user and the bag has slots. The multiplier comes from SaddleRules.SpeedMult,
        /// given the bag's weight, its capacity and the BagMinSpeed floor.
        /// </summary>
        internal static void ApplyWeight(Sadle s)
        {
            Character ch = s.GetCharacter();
            if (ch == null || SlowOn == null || !SlowOn.Value || Instance == null || !Instance.Enabled.Value) return;
            TamerState ts = ch.GetComponent<TamerState>();
            if (ts == null || !s.HaveValidUser()) return;
            Tameable t = s.GetTameable();
            BagMarker m = t != null ? t.GetComponentInChildren<BagMarker>(true) : null;
            if (m == null || m.slots <= 0) return;
            float mult = SaddleRules.SpeedMult(m.Weight(), m.Capacity, SlowMin.Value);
            float baseRun = ch.m_runSpeed;
            // Without this the slowdown would compound. For example, with a base of 8 and a
            // multiplier of 0.8, the first call sets 6.4; the next call sees 6.4 matching wSet and
            // works from 8 again. If something else has changed the run speed in between, that new
            // value becomes the base.
            if (ts.wApplied && Mathf.Approximately(baseRun, ts.wSet)) baseRun = ts.wPre; // re-apply: take the pre value, not our own
            float want = baseRun * mult;
            ts.wPre = baseRun;
            ts.wSet = want;
            // A multiplier at or above 0.9999 counts as no slowdown, and the base run speed is
            // written back. So an emptied bag restores 8 in the example above and clears the
            // applied flag.
            ts.wApplied = mult < 0.9999f;
            ch.m_runSpeed = ts.wApplied ? want : baseRun;
        }

        /// <summary>
        /// Both options are bound under the literal section "Tamer" rather than under Name.
        /// </summary>
        private static void BindCatchUp()
        {
            CatchUpFed = Options.Bind<bool>("Tamer", "CatchUpAlwaysFed", true,
                "Catch-up breeding treats tames as fed for the whole time nobody was near (live breeding still needs food as in vanilla). Off = the replay stops once they would be hungry", true);
            CatchUp = Options.Bind<bool>("Tamer", "CatchUpBreeding", true,
                "Tamed animals keep breeding while nobody is near: when their area loads again, the time they missed is replayed with vanilla breeding rules (feeding, partner, nearby limit, pregnancy time). Young grow up by the time that passed", true);
        }
    }
}
