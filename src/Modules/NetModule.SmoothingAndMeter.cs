/*
 * Smooths how remote characters are drawn, finds where a routed effect call lands, and keeps
 * network and frame-time counters for a text report. Sample records each nearby remote character's
 * pose in iStates, relative to its sync-transform parent when it has one, and stamps it with a
 * pass counter. Apply blends each character's previous and current samples and moves the
 * character's child transforms to the blended pose, keeping each child's original local pose in
 * iApplied. Characters without a parent are drawn first, so a rider can use its host's smoothed
 * pose from iRender. The meter adds to tot and the per-peer tables; MeterReset starts a new
 * window, and LocalReport turns the counters into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using SoftReferenceableAssets;
using Ixrilio.Core;

namespace Ixrilio.Modules {
  public partial class NetModule : Core.Module {

    // --- hf_netsmooth ----------------------------------------------------

    static void Sample() {
      Vector3 cam;
      // With smoothing off, no scene or no camera position, all tracked state is dropped, so
      // samples left from before are never blended once smoothing comes back.
      if (!InterpOn || ZNetScene.instance == null || !CamPos(out cam)) {
        if (iStates.Count > 0) iStates.Clear();
        return;
      }
      float r = SmoothRange.Value;
      // iStamp counts passes; a state whose Stamp is not exactly iStamp - 1 missed a pass and is
      // restarted below, so a blend never spans a gap.
      iStamp++;
      var all = Character.GetAllCharacters();
      for (int ci = 0; ci < all.Count; ci++) {
        var c = all[ci];
        ZNetView zn;
        // Eligible is given the squared range so it can compare against squared distance; a range
        // of 50 becomes 2500.
        if (!Eligible(c, cam, r * r, out zn)) continue;
        var zdo = zn.GetZDO();
        if (zdo == null) continue;
        // A character on a synced parent is stored in the parent's local space, so the parent's
        // own motion is not blended as the character's motion.
        var want = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform);
        Transform pt = null;
        // If the parent is not loaded here, want becomes None and the character is sampled as
        // unparented.
        if (!want.IsNone()) {
          var go = ZNetScene.instance.FindInstance(want);
          if (go != null) pt = go.transform;
          else want = ZDOID.None;
        }
        var t = c.transform;
        var pp = pt != null ? pt.InverseTransformPoint(t.position) : t.position;
        var pr = pt != null ? Quaternion.Inverse(pt.rotation) * t.rotation : t.rotation;
        IState s;
        if (!iStates.TryGetValue(c, out s)) iStates[c] = s = new IState();
        // A state restarts on its first sample, on a parent change (its stored space changed) or
        // after a missed pass; both samples then match and Samples is 1, so Apply skips it until
        // the next pass.
        if (s.Samples == 0 || s.Parent != want || s.Stamp != iStamp - 1) {
          s.PrevP = s.CurP = pp; s.PrevR = s.CurR = pr; s.Samples = 1;
        } else {
          // The old current sample becomes the previous one, so the blend always runs from the
          // sample before to the latest.
          s.PrevP = s.CurP; s.PrevR = s.CurR;
          s.CurP = pp; s.CurR = pr; s.Samples++;
        }
        s.Parent = want; s.Stamp = iStamp;
      }
      // Entries whose character was destroyed or which this pass did not update are pruned. This
      // runs when the table outgrows the character count plus MaxPending, and on every 256th pass
      // (iStamp 256, 512 and so on).
      if (iStates.Count > all.Count + MaxPending || (iStamp & 255) == 0) {
        // Keys are gathered in iTmp first because removing from a Dictionary while enumerating it
        // throws.
        iTmp.Clear();
        foreach (var kv in iStates)
          if (kv.Key == null || kv.Value.Stamp != iStamp) iTmp.Add(kv.Key);
        foreach (var k in iTmp) iStates.Remove(k);
      }
    }

    static void Apply() {
      // Unapply runs before the early return, so child offsets from the last draw do not stay once
      // smoothing stops.
      Unapply();
      if (!InterpOn || iStates.Count == 0 || ZNetScene.instance == null) return;
      // The blend fraction comes from render time, fixed time and the fixed step, and Pose uses it
      // for both position and rotation.
      var now = NetChurnRules.Alpha(UnityEngine.Time.time, Time.fixedTime, Time.fixedDeltaTime);
      IFrames++;
      iRender.Clear();
      iWithParent.Clear();
      foreach (var kv in iStates) {
        var c = kv.Key;
        var s = kv.Value;
        // Only states updated in the latest pass and holding two samples can be blended.
        if (c == null || s.Stamp != iStamp || s.Samples < 2) continue;
        ZNetView zn = fCharView(c);
        // Characters this client owns are simulated here and are left as they are.
        if (zn == null || !zn.IsValid() || zn.IsOwner()) continue;
        // Riders are held back until every unparented character is drawn, so their host's smoothed
        // pose is already in iRender.
        if (!s.Parent.IsNone()) iWithParent.Add(new ValueTuple<Character, IState>(c, s));
        else { Vector3 p; Quaternion r; if (Pose(s, now, out p, out r)) Draw(c, p, r); }
      }
      foreach (var wp in iWithParent) {
        var c = wp.Item1;
        var s = wp.Item2;
        GameObject host = ZNetScene.instance.FindInstance(s.Parent);
        if (host == null) continue;
        Vector3 p; Quaternion r;
        if (!Pose(s, now, out p, out r)) continue;
        Vector3 hp; Quaternion hr; ValueTuple<Vector3, Quaternion> st;
        // A host drawn this frame supplies its smoothed pose; otherwise its real transform is
        // used.
        if (iRender.TryGetValue(host, out st)) { hp = st.Item1; hr = st.Item2; }
        else { hp = host.transform.position; hr = host.transform.rotation; }
        // The local pose is turned into world space. A host at (10,0,0) turned 90° about y with a
        // local offset of (1,0,0) gives (10,0,-1).
        Draw(c, hp + hr * p, hr * r);
      }
    }

    /// <summary>
    /// Blends the two samples at alpha. When Interp refuses the step, with 6 as its limit, the step
    /// counts as a teleport and false is returned, so Apply draws nothing and the character shows
    /// its real transform.
    /// </summary>
    static bool Pose(IState s, float alpha, out Vector3 p, out Quaternion r) {
      float ox, oy, oz;
      if (!NetChurnRules.Interp(s.PrevP.x, s.PrevP.y, s.PrevP.z,
                                s.CurP.x, s.CurP.y, s.CurP.z, alpha, 6f,
                                out ox, out oy, out oz)) {
        ISkippedTeleport++;
        p = s.CurP; r = s.CurR;
        return false;
      }
      p = new Vector3(ox, oy, oz);
      r = Quaternion.Slerp(s.PrevR, s.CurR, alpha);
      return true;
    }

    /// <summary>
    /// Moves only the direct children, so the root transform the game simulates keeps its true
    /// pose. Each child is turned by qd about the root's real position and then moved to p, which
    /// shifts the whole visual rigidly.
    /// </summary>
    static void Draw(Character c, Vector3 p, Quaternion r) {
      Transform tr = c.transform;
      // A character without a visual is neither drawn nor added to iRender.
      if (fVisual(c) == null) return;
      // The pose is recorded before the early return, so riders on this host follow the smoothed
      // pose even when nothing moves.
      iRender[c.gameObject] = new ValueTuple<Vector3, Quaternion>(p, r);
      Vector3 opos = tr.position;
      Quaternion orot = tr.rotation;
      // Moves under 1 mm (1e-6 is 0.001 squared) and turns under 0.05° are skipped.
      if ((opos - p).sqrMagnitude < 1e-6f && Quaternion.Angle(orot, r) < 0.05f) return;
      Quaternion qd = r * Quaternion.Inverse(orot);
      for (int i = 0; i < tr.childCount; i++) {
        Transform v = tr.GetChild(i);
        if (v == null) continue;
        // The child's local pose is saved before it is moved.
        iApplied.Add(new Applied { Vis = v, LocalP = v.localPosition, LocalR = v.localRotation });
        v.SetPositionAndRotation(p + qd * (v.position - opos), qd * v.rotation);
      }
      IDrawn++;
    }

    internal static string InterpLine() {
      // Causes are checked in order: the setting, another mod, changed game code, the loop not yet
      // installed, and only then on.
      string state = SmoothRemote == null || !SmoothRemote.Value ? "off"
        : InterpForeign ? "stood down (" + Foreign.Find(InterpMods) + ")"
        : iBroken ? "off: game code changed"
        : !iLoopInstalled ? "waiting"
        : "on";
      return "smooth remote movement (" + state + "): " + iStates.Count + " characters tracked, "
        + IDrawn + " smoothed draws in " + IFrames + " frames, "
        + ISkippedTeleport + " teleport steps drawn as they are"
        + " · extrapolation cap " + (interpCapPatched ? ExtrapCapNow().ToString("0.##") + " s" : "not patched");
    }

    // --- local effects ---------------------------------------------------

    static bool FxPos(ZRoutedRpc.RoutedRPCData d, out Vector3 pos, out float range) {
      // Effects use FxRange by default, and damage text uses FxTextRange.
      pos = default(Vector3);
      range = FxRange.Value;
      // Damage text takes its position from its payload, a nested package holding an int and then
      // the Vector3; other calls use the target ZDO's position.
      if (d.m_methodHash == dmgTextHash) {
        range = FxTextRange.Value;
        ZPackage pkg = d.m_parameters;
        if (pkg == null) return false;
        // The read position is saved and put back in finally, so later readers of the package see
        // it as it was, even if reading throws.
        int at = pkg.GetPos();
        try {
          pkg.SetPos(0);
          ZPackage inner = pkg.ReadPackage();
          inner.ReadInt();
          pos = inner.ReadVector3();
          return true;
        } catch (Exception e) {
          // A payload that can't be read is logged quietly and the call counts as having no
          // position.
          Diag.Quiet("NetLocalFx:32", e);
          return false;
        } finally {
          pkg.SetPos(at);
        }
      }
      // A call with no target object, or no ZDO manager, has no position.
      if (d.m_targetZDO.IsNone() || ZDOMan.instance == null) return false;
      ZDO zdo = ZDOMan.instance.GetZDO(d.m_targetZDO);
      if (zdo == null) return false;
      pos = zdo.GetPosition();
      return true;
    }

    // ---- meter ----

    static T Try<T>(Func<T> f, string what) where T : class {
      // Null or an exception both log a warning and give null, so the caller can switch that
      // counter off.
      try {
        T v = f();
        if (v == null)
          Plugin.Log.LogWarning("[Net] " + what + " not found: that counter is off (game update?)");
        return v;
      } catch (Exception e) {
        Plugin.Log.LogWarning("[Net] " + what + " not found (" + e.GetType().Name + "): that counter is off (game update?)");
        return null;
      }
    }

    static bool Metering { get { return on && Meter != null && Meter.Value; } }

    /// <summary>
    /// Stopwatch ticks become milliseconds: at a Frequency of 10,000,000, 25,000 ticks add 2.5 ms.
    /// Zero or negative values are ignored.
    /// </summary>
    internal static void AddPacedCreate(long stopwatchTicks) {
      if (Metering && stopwatchTicks > 0)
        tot.CreateMs += stopwatchTicks * 1000.0 / Stopwatch.Frequency;
    }

    internal static void AddPacedWear(long stopwatchTicks) {
      if (Metering && stopwatchTicks > 0)
        tot.WearMs += stopwatchTicks * 1000.0 / Stopwatch.Frequency;
    }

    static bool Detail {
      // Detail stays on while the window from WantDetail is open or while logging runs.
      get { return Metering && (Time.realtimeSinceStartup < detailUntil || logUntil > 0f); }
    }

    static void WantDetail() {
      // Each call extends detail to 120 s from now; LocalReport calls it, so each report turns on
      // two minutes of detail.
      detailUntil = Time.realtimeSinceStartup + 120f;
    }

    static void MeterReset() {
      // Clears per-peer, per-call and per-object tables, zeroes the totals, starts the window now
      // and also resets SmoothModule.Stats.
      peers.Clear();
      rpcBytes.Clear();
      chattyPrefab.Clear();
      chattyZdo.Clear();
      tot = new Totals();
      since = Time.realtimeSinceStartup;
      SmoothModule.Stats.Reset();
    }

    static string NameOf(int hash) {
      // The table is built on first use, keyed by each name's GetStableHashCode; a hash no name
      // maps to is shown as "#" and the number.
      if (names.Count == 0) {
        const string known = "AddSaddle,AdminList,Alert,Backward,Ban,CharacterID,ChatMessage,ClientHandshake,Command,Controls,DestroyZDO,Disconnect,Error,FlashShield,Forward,GlobalKeys,HF_AC_Copy,HF_AC_Paste,HF_AC_Reply,HF_ActiveMount,HF_AmmoSlot,HF_AnchorChip,HF_AnimalPen,HF_BackpackExplorer,HF_BackpackLeather,HF_BackpackTroll,HF_Black,HF_BlueprintGhost,HF_BlueprintHud,HF_BlueprintWindow,HF_BossStone_,HF_BtnGlow,HF_Caustics,HF_CaveData,HF_ChestLabel,HF_CloudShadow,HF_CoinSlot,HF_Confirm,HF_CraftFilter,HF_CraftGrip,HF_DEBUG_WORLDPOS,HF_DelverPick_BlackMetal,HF_DelverPick_Bloodgold,HF_DelverPick_Eitr,HF_DelverPick_Flametal,HF_DelverPick_Iron,HF_DelverPick_Silver,HF_Dolphins,HF_Dv_,HF_Dye,HF_DyePanel,HF_DyeW_L,HF_DyeW_R,HF_Dye_,HF_EditCap,HF_EditCapAck,HF_EquipBloom,HF_EquipGlow,HF_EquipmentPanel,HF_EventSystem,HF_FB,HF_FD,HF_FH,HF_FQ,HF_FarChunk,HF_FarClearedMask,HF_FarDetail,HF_FarForest,HF_FarForests,HF_FarHorizonA,HF_FarHorizonB,HF_FarNormals,HF_FarOcean,HF_FarOceanNative,HF_FarOceanVista,HF_FarTerrain,HF_FarTerrainNative,HF_FarTerrainVista,HF_FermAdd,HF_FermCollect,HF_FermHoney,HF_FermenterPanel,HF_FishFarm,HF_FishSchool,HF_FogStaging,HF_Glow,HF_GlowParticle,HF_GraveCross_Old,HF_GraveCross_Stone,HF_GraveCross_Wood,HF_GraveMarker,HF_HS_Admin,HF_HS_List,HF_HS_Lock,HF_HS_Pack,HF_HS_Reply,HF_HS_Unpack,HF_HarborCanvas,HF_Hearthstone,HF_HearthstoneSlot,HF_Hover,HF_HpMult,HF_HpSet,HF_IconCam,HF_IconLight,HF_Imbue,HF_ItemPicker_,HF_Jormungandr,HF_JumpAir,HF_JumpAt,HF_Kelp,HF_KelpBed,HF_KeyBindings,HF_KilnConfirm,HF_Knarr,HF_KnarrAnchorFx,HF_KnarrCount,HF_KnarrDriver,HF_KnarrSetAnchor,HF_KnarrSigil,HF_KnarrSub,HF_Knarr_Prefabs,HF_Kraken,HF_KrakenLure,HF_KrakenTentacle,HF_LH_Admin,HF_LH_Buy,HF_LH_Msg,HF_LH_Paid,HF_LH_Pay,HF_LH_Placed,HF_LH_Record,HF_Lock,HF_MapCoords,HF_MapFrame,HF_MetTrader_,HF_MiniScale,HF_Mist,HF_Mist_,HF_MjolnirsEcho,HF_Moving,HF_MovingArea,HF_MovingAreaPreview,HF_MovingCrate,HF_MovingDriver,HF_MovingGhostPreview,HF_MovingHud,HF_MovingUnpack,HF_NotoSansRunic,HF_PackCanvas,HF_PackKeyPrompt,HF_PackLeather,HF_PackSummary,HF_PackVisible,HF_Pearl,HF_PerfOverlay,HF_PerfStats,HF_PerfStatsOverlay,HF_Plant_,HF_PondWater,HF_PortalCapture,HF_PortalGlow,HF_PortalLink,HF_PortalLook,HF_PortalSky,HF_PortalSlice,HF_PortalStage,HF_PortalStageCam,HF_PortalUnitQuad,HF_PortalView,HF_PortalWindow,HF_PortalWindowRT,HF_Pulses,HF_QM_NoPull,HF_QuickStack,HF_RZ_Ask,HF_RZ_Spots,HF_ResetConfirm,HF_ResetHud,HF_ResetRing,HF_ResetTool,HF_ResetZoneHud,HF_Ring,HF_RuneforgeCanvas,HF_Saddle,HF_SaddleAtlas,HF_SaddleBag,HF_SaddleDye,HF_SaddleMetal,HF_SaddleNormal,HF_SaddleVisual,HF_Saddle_,HF_SailPicker,HF_SalvageCrate,HF_SeedPreview,HF_SeedPreviewBtn,HF_SerpentHorn,HF_ShaderVariants,HF_ShadowCull,HF_ShipBallista,HF_ShipHull,HF_ShipImg,HF_ShipRev,HF_ShipSail,HF_ShipSalvage,HF_ShipShield,HF_ShipStyle,HF_ShipTrim,HF_SignEditor,HF_SmoothMotion,HF_SocialWindow,HF_Social_Cmd,HF_Social_Guild,HF_Social_Hp,HF_Social_Lvl,HF_Social_Msg,HF_Social_State,HF_Social_View,HF_Stable,HF_StableActive,HF_StableGone,HF_StableLast,HF_StableName,HF_StableOwner,HF_StableParked,HF_StableRecall,HF_StableReg,HF_StableRel,HF_StableReply,HF_StableUid,HF_StableUnpark,HF_StableUnparkReply,HF_StableWindow,HF_Stabled,HF_StaffAsk,HF_StaffDo,HF_StaffMsg,HF_StaffState,HF_Stall_BogWitch,HF_Stall_Haldor,HF_Stall_Hildir,HF_StarDome,HF_StarPoint,HF_Stars,HF_Storekeeper,HF_StormPerf,HF_Streaming,HF_Strip,HF_Summon,HF_SummonReply,HF_Tab,HF_TamerMode,HF_TamerPassive,HF_TamerScale,HF_TamerSetMode,HF_TamerSetPassive,HF_TargetRing,HF_TerrainRing,HF_TextEdit,HF_ThorAltar,HF_ThorsBlessing,HF_TradeInvite,HF_TradeWindow,HF_Trade_Cmd,HF_Trade_Evt,HF_TrailDo,HF_TrailMsg,HF_TrailReq,HF_TreePerf,HF_TrophyJormungandr,HF_TrophyKraken,HF_Tx_in_,HF_Tx_out_,HF_UiTween,HF_UnpackWindow,HF_Up,HF_UpgradeStation,HF_Visual,HF_WanderersPack,HF_WardGuard,HF_WardOrganize,HF_WaterGrid,HF_WaterReadout,HF_WaterStreaks,HF_Water_,HF_WeaponGlow,HF_WellFed,HF_Whale,HF_White,HF_WispColumn,HF_WolfAttach,HF_WolfSaddle,HF_Wreckage,HF_YggdrasilRootMini_pending,HF_YggdrasilRoot_pending,HF_bt,HF_copperPopped,HF_crate_cat,HF_crate_dlv,HF_crate_ship,HF_keepout,HF_keepoutR,HF_label,HF_opCredUtc,HF_orgLock,HF_procLast,HF_purse,HF_slotLocks,Hide,HistoricalPlayerList,Hit,Kick,Kicked,LocationIcons,MapData,Message,NetTime,OnDeath,OnNearProjectileHit,OnTargeted,PeerInfo,Pick,Pickup,PlayerID,PlayerList,PrintBanned,RPC_AddAdrenaline,RPC_AddAmmo,RPC_AddFuel,RPC_AddFuelAmount,RPC_AddItem,RPC_AddNoise,RPC_AddOre,RPC_AddStatusEffect,RPC_AnimateLever,RPC_AnimateLeverReturn,RPC_ApplyOperation,RPC_Attach,RPC_Attack,RPC_BossSpawnInitiated,RPC_ClearCachedSupport,RPC_CreateFragments,RPC_Damage,RPC_DamageText,RPC_DestroyAttachment,RPC_DiscoverClosestLocation,RPC_DiscoverLocationResponse,RPC_Discovered,RPC_Drain,RPC_DropArrows,RPC_DropItem,RPC_DropItemByName,RPC_EatConfirmation,RPC_EmptyProcessed,RPC_Extract,RPC_FreezeFrame,RPC_Grow,RPC_Heal,RPC_HealthChanged,RPC_HitNow,RPC_HitWhileDodging,RPC_IncinerateRespons,RPC_Left,RPC_MakePiece,RPC_Nibble,RPC_OnEat,RPC_OnHit,RPC_OnLegUse,RPC_OnStateChanged,RPC_OpenResponse,RPC_PeerRealtimeMultiplaying,RPC_Pick,RPC_Ping,RPC_PlayMusic,RPC_Pong,RPC_ProjectileHit,RPC_RegisterKill,RPC_RemoteCommand,RPC_Remove,RPC_RemoveBossSpawnInventoryItems,RPC_RemoveDoneItem,RPC_Repair,RPC_RequestDenied,RPC_RequestIncinerate,RPC_RequestOpen,RPC_RequestOwn,RPC_RequestStack,RPC_RequestStateChange,RPC_RequestTakeAll,RPC_RequestValidSimulationDistance,RPC_ResetCloth,RPC_SetAreaHealth,RPC_SetConnected,RPC_SetConnection,RPC_SetDreamCinematic,RPC_SetFuel,RPC_SetFuelAmount,RPC_SetLoadedVisual,RPC_SetPicked,RPC_SetPose,RPC_SetSlotVisual,RPC_SetSnow,RPC_SetStayTTL,RPC_SetTag,RPC_SetTamed,RPC_SetTarget,RPC_SetVisualItem,RPC_Shake,RPC_Shoot,RPC_Sleep,RPC_SpawnBoss,RPC_StackResponse,RPC_Stagger,RPC_StateChanged,RPC_TakeAllResponse,RPC_Tap,RPC_TeleportPlayer,RPC_TeleportTo,RPC_ToggleOn,RPC_TryEat,RPC_UnSummon,RPC_UpdateEffects,RPC_UpdateMaterial,RPC_UpdateVisual,RPC_ValidatedSimulationDistance,RPC_Wakeup,ReleaseControl,RemotePrint,RemoveGlobalKey,RemoveSaddle,RequestControl,RequestPickup,RequestRespons,RequestZDO,RoutedRPC,Rudder,Save,SavePlayerProfile,Say,ServerHandshake,ServerSyncedPlayerData,SetAggravated,SetBuilt,SetEvent,SetGlobalKey,SetName,SetOwner,SetPlayed,SetSaddle,SetTrigger,SetVisualItem,ShowMessage,SleepStart,SleepStop,SpawnObject,Step,Stop,ToggleEnabled,TogglePermitted,Trigger,Unban,UseDoor,UseEitr,UseStamina,ZDOData,discovered,list,resetrandomevent,startrandomevent,sys,view,whisper_out,";
        foreach (string n in known.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
          names[StringExtensionMethods.GetStableHashCode(n)] = n;
      }
      string name;
      return names.TryGetValue(hash, out name) ? name : "#" + hash;
    }

    static PeerNet PeerOf(ZRpc rpc) {
      PeerNet p;
      // Each ZRpc is looked up once; later calls reuse the cached entry and its name.
      if (peers.TryGetValue(rpc, out p)) return p;
      p = new PeerNet();
      ZNet net = ZNet.instance;
      if (net != null) {
        foreach (ZNetPeer peer in net.GetPeers()) {
          if (peer.m_rpc == rpc) {
            p.Name = string.IsNullOrEmpty(peer.m_playerName)
              ? (net.IsServer() ? "joining" : "server")
              : peer.m_playerName;
            p.Uid = peer.m_uid;
            break;
          }
        }
      }
      // On a client every entry is renamed, so its lines read as uploads to the server.
      if (net != null && !net.IsServer()) p.Name = "server (my upload)";
      // Past MaxPending entries the whole table is cleared and its counts are lost, before the new
      // entry goes in.
      if (peers.Count > MaxPending) peers.Clear();
      peers[rpc] = p;
      return p;
    }

    static void MeterFrame() {
      if (!Metering) return;
      float dt = Time.unscaledDeltaTime;
      tot.Frames++;
      tot.DtSum += dt;
      if (dt > tot.LogMax) tot.LogMax = dt;
      float real = Time.realtimeSinceStartup;
      Player pl = Player.m_localPlayer;
      // The first check sees only the current state, with no time since loading (float.MaxValue);
      // a dedicated server is never loading.
      bool loading = !SmoothRules.InPlayFrame(
        pl != null,
        pl != null && pl.IsTeleporting(),
        ZNet.instance != null && (ZNet.instance.IsDedicated() || ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected),
        EnvMan.instance != null && EnvMan.instance.IsTimeSkipping(),
        float.MaxValue, 0.5f);
      if (ZNet.instance != null && ZNet.instance.IsDedicated()) loading = false;
      if (loading) lastLoadingAt = real;
      // The second check passes the time since loading last ended, so frames just after loading
      // can still count as loading. Those frames go to LoadFrames and LoadMax, and only the others
      // can set the worst in-game frame.
      if (loading || !SmoothRules.InPlayFrame(true, false, true, false, real - lastLoadingAt, 0.5f)) {
        tot.LoadFrames++;
        if (dt > tot.LoadMax) tot.LoadMax = dt;
      } else if (dt > tot.DtMax) {
        tot.DtMax = dt;
        tot.DtMaxAt = DateTime.Now;
      }
      Log_Tick();
    }

    /// <summary>
    /// The window is at least 0.5 s, so rates right after a reset are not divided by almost
    /// nothing.
    /// </summary>
    static double Secs { get { return Math.Max(0.5, Time.realtimeSinceStartup - since); } }

    /// <summary>
    /// Bytes per second over the window: 61,440 bytes over 60 s gives "1.0 KB/s".
    /// </summary>
    static string Kb(double bytes) { return (bytes / 1024.0 / Secs).ToString("0.0") + " KB/s"; }

    static string PrefabName(int h) {
      GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(h) : null;
      return go != null ? go.name : "#" + h;
    }

    /// <summary>
    /// Appends to sb and returns all of its text so far; LocalReport uses only the appending.
    /// </summary>
    static string Common(StringBuilder sb) {
      double secs = Secs;
      // FPS is frames over the summed frame time, with 0.001 s as a floor when no time has passed.
      double fps = tot.Frames / Math.Max(0.001, tot.DtSum);
      sb.AppendLine(string.Format("window {0:0} s (hf_net reset starts a new one) · fps {1:0} · worst frame {2:0} ms (in game; loading left out)",
        secs, fps, tot.DtMax * 1000.0));
      sb.AppendLine(string.Format("worst in-game frame: {0:0} ms", tot.DtMax * 1000.0)
        + (tot.DtMax > 0.0 ? string.Format(" at {0:HH:mm:ss}", tot.DtMaxAt) : "")
        + string.Format(" · left out: {0} frames of loading screens, teleports, world load and sleep (longest {1:0} ms)",
          tot.LoadFrames, tot.LoadMax * 1000.0));
      sb.AppendLine(string.Format("quiet stations: {0:0.0} writes/s saved, {1:0.0} still written ({2})",
          tot.QuietSkip / secs, tot.QuietWrite / secs, Quiet.Value ? "on" : "off")
        + string.Format(" · local effects: {0:0.0} of {1:0.0} sends/s skipped, {2} saved ({3})",
          tot.FxCut / secs, (tot.FxSent + tot.FxCut) / secs, Kb(tot.FxSaved),
          LocalFx.Value ? (Foreign.Network != null ? "stood down: " + Foreign.Network : "on") : "off"));
      return sb.ToString();
    }

    static string TerrainLine() {
      // Terrain causes are checked in order: the setting, changed game code, another mod, then on.
      string state = TerrainDelta == null || !TerrainDelta.Value ? "off"
        : !TerrainReady ? "off: game code changed"
        : TdForeign != null ? "stood down: " + TdForeign
        : "on";
      return string.Format("terrain delta ({0}): {1} stroke saves batched, {2} full saves, {3} deltas sent, {4} shown early ({5} re-applied, {6} skipped for a gap), {7} adopted, hand-over {8} sent / {9} lost",
        state, tot.TdBatched, tot.TdSaves, tot.TdSent, tot.TdPreview, tot.TdReapplied, tot.TdGap,
        tot.TdAdopted, tot.TdLostSent, tot.TdLost);
    }

    static string LocalReport() {
      // Asking for a report also opens a two-minute detail window.
      WantDetail();
      var sb = new StringBuilder();
      ZNet net = ZNet.instance;
      double secs = Secs;
      sb.AppendLine("== hf_net (this PC" + (net != null && net.IsServer() ? ", host" : "") + ") ==");
      Common(sb);
      int loaded = 0;
      try {
        // The loaded count is read by reflection; a missing field or a value that is not a
        // dictionary gives 0, and exceptions are logged quietly.
        loaded = (fInstances?.GetValue(ZNetScene.instance) as System.Collections.IDictionary)?.Count ?? 0;
      } catch (Exception e) {
        Diag.Quiet("NetMeter:264", e);
      }
      // Per-frame costs divide by at least one frame, so a fresh window shows 0 instead of
      // dividing by zero.
      sb.AppendLine(string.Format("objects loaded {0} · created {1:0.0}/s · CreateDestroyObjects {2:0.00} ms/frame · WearNTear {3:0.00} ms/frame · support checks {4:0}/s",
        loaded, tot.Created / secs, tot.CreateMs / Math.Max(1L, tot.Frames),
        tot.WearMs / Math.Max(1L, tot.Frames), tot.Support / secs));
      // Upload lines appear only on a client, each with its six largest causes by bytes.
      if (net != null && !net.IsServer()) {
        foreach (PeerNet p in peers.Values) {
          sb.AppendLine("upload to " + p.Name + ": " + Kb(p.Bytes) + " · "
            + string.Join(", ", p.Cause.OrderByDescending(x => x.Value).Take(6).Select(x => x.Key + " " + Kb(x.Value))));
        }
        sb.AppendLine(string.Format("my ZDO uploads: {0:0.0} new, {1:0.0} changed per s (things I own)",
          tot.New / secs, tot.Data / secs));
      }
      sb.AppendLine(TerrainLine());
      sb.AppendLine(FarLine());
      sb.AppendLine(SettledLine());
      sb.AppendLine(BestLine());
      sb.AppendLine(SendLine());
      sb.AppendLine(BlocksLine());
      sb.AppendLine(CleanLine());
      sb.AppendLine(SmoothModule.Stats.Report(secs));
      // TrimEnd drops the newline after the last line.
      return sb.ToString().TrimEnd();
    }
  }
}
