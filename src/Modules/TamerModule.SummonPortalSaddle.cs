/*
 * Handles calling a saddled mount to the player, pets following the player through a portal, the
 * single universal saddle item, and the saddle's textures, material and fit. A summon is checked
 * on the client in TrySummon and sent as RpcSummon through the pet's ZNetView; OwnerSummon then
 * checks it again on the side that owns the pet, moves the pet there and replies with text. Portal
 * travel is two steps: Gather records follower ZDO ids in travelling before the jump, and Place
 * puts them around the player afterwards. The saddle look is lazy: textures warm on a worker, then
 * HfSaddleMaterial clones a donor material once and caches it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Ixrilio.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules {
  public partial class TamerModule : Module {
    static void TrySummon(Player p) {
      // Cheap local checks come first. Only the disabled, dead and teleporting cases leave without
      // telling the player why.
      if (!SummonOn.Value) return;
      if (Instance == null || !Instance.Enabled.Value) return;
      if (p.IsDead() || p.IsTeleporting()) return;
      if (p.GetDoodadController() != null || p.IsAttached()) { Tell("You are already mounted"); return; }
      if (p.InInterior()) { Tell("Your mount cannot be called in here"); return; }
      // lastHurt and nextSummon are Time.time stamps. If nextSummon is 10.2 s ahead, CeilToInt
      // shows "11 s".
      if (Time.time - lastHurt < CombatSeconds) { Tell("Not while you are in combat"); return; }
      if (Time.time < nextSummon) { Tell($"Your mount is catching its breath ({Mathf.CeilToInt(nextSummon - Time.time)} s)"); return; }

      var stable = StableList(p);
      // An empty id means no active mount could be resolved, which the length check below relies
      // on.
      string activeId = StableRules.ResolveActive(stable, StableActiveId(p), false);
      if (activeId.Length == 0) {
        Tell("No active mount: open the Stable (" + StableKeyName + ")");
        return;
      }
      var a = stable[StableRules.IndexOf(stable, activeId)];
      string name = string.IsNullOrEmpty(a.Name) ? a.Species : a.Name;

      // An id that does not parse into a ZDOID ends the summon silently.
      if (!TryId(activeId, out ZDOID zdoid)) return;
      // A stabled mount is not in the world, so it is brought out at a free spot in front of the
      // player through SummonFromStable, and none of the loaded-pet checks below apply.
      if (a.Stabled) {
        if (!FindSpot(p, out Vector3 pos)) { Tell("No clear ground in front of you"); return; }
        SummonFromStable(p, a, pos);
        return;
      }
      // Only a pet whose ZDO is known and whose instance is loaded in the scene can be reached; if
      // either lookup fails it is reported as too far away.
      ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(zdoid) : null;
      GameObject go = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo)?.gameObject : null;
      if (go == null) {
        // Seen > 0 means a last place was recorded, so the message adds the rounded metres from
        // the player to the stored X, Y, Z and how long ago it was seen.
        Tell(a.Seen > 0
          ? $"{name} is too far away (last seen {Mathf.RoundToInt(Vector3.Distance(p.transform.position, new Vector3(a.X, a.Y, a.Z)))} m away, {StableRules.Ago(a.Seen, NowUnix)}: open the Stable)"
          : name + " is too far away");
        return;
      }

      var ch = go.GetComponent<Character>();
      var t = go.GetComponent<Tameable>();
      var znv = go.GetComponent<ZNetView>();

      // A pet that is loaded here can still be someone else's: the cache
      // only knows who owns it after its ZDO came back. Ask again.
      if (t != null && znv != null && znv.IsValid() && !StampGate(p, activeId, name, t, znv, () => TrySummon(p)))
        return;

      // A missing component, a dead or untamed pet, or a lost saddle are all reported the same
      // way.
      if (ch == null || t == null || znv == null || !znv.IsValid() || ch.IsDead() || !ch.IsTamed() || !Saddled(t)) {
        Tell(name + " is not saddled any more");
        return;
      }
      // Range is measured against the live position here, not the cached one used in the message
      // above.
      if (Vector3.Distance(go.transform.position, p.transform.position) > SummonRange.Value) { Tell(name + " is too far away"); return; }
      if (t.m_saddle != null && t.m_saddle.HaveValidUser()) { Tell(name + " is being ridden"); return; }
      if (!FindSpot(p, out Vector3 spot)) { Tell("No clear ground in front of you"); return; }

      // The cooldown is stamped before the request is sent, so a request the owner refuses still
      // costs the local cooldown.
      nextSummon = Time.time + SummonCooldown.Value;
      // The pet is not moved here; the owner side moves it and answers through RpcSummonReply.
      znv.InvokeRPC(RpcSummon, spot);
    }

    /// <summary>A hit on a player-placed piece by the rider's swing that is still in flight.</summary>
    internal static bool MountedSwingHitsPiece(ZDOID attacker, bool placedByPlayer, float now) {
      // True only when all hold: the piece is player-placed, the attacker is a real id equal to
      // swingBy, and now has not passed swingUntil (the end itself still counts).
      return placedByPlayer && !attacker.IsNone() && attacker == swingBy && now <= swingUntil;
    }

    /// <summary>
    /// Owner-side cooldown per sender, keyed by the sender value the RPC passes in, holding the
    /// Time.time when that sender may summon again.
    /// </summary>
    static readonly Dictionary<long, float> ownerCooldown = new Dictionary<long, float>();

    /// <summary>
    /// Owner side of the summon: the caller and the distances are checked,
    /// then the pet and its ZDO are moved to the spot, its velocity zeroed,
    /// and it is turned to face the player.
    /// </summary>
    static void OwnerSummon(Tameable t, ZNetView nv, long sender, Vector3 pos) {
      // Replies go only to the sender. A throwing RPC is logged quietly so the summon does not
      // abort mid-way.
      void Reply(string s) { try { nv.InvokeRPC(sender, RpcSummonReply, s); } catch (Exception e) { Diag.Quiet("TamerMount:369", e); } }
      // Only the current owner of the pet's ZDO acts; every other peer ignores the request.
      if (!nv.IsValid() || !nv.IsOwner()) return;
      if (SummonOn == null || !SummonOn.Value || Instance == null || !Instance.Enabled.Value) return;
      var ch = t.GetComponent<Character>();
      string name = Localization.instance.Localize(t.GetHoverName());
      if (ch == null || ch.IsDead() || !ch.IsTamed() || !Saddled(t)) { Reply(name + " is not saddled any more"); return; }
      if (t.m_saddle != null && t.m_saddle.HaveValidUser()) { Reply(name + " is being ridden"); return; }

      // Find the sender's player character.
      int playerHash = StringExtensionMethods.GetStableHashCode("Player");
      Vector3? playerPos = null;
      long pid = 0;
      if (ZNet.instance != null)
        foreach (var cz in ZNet.instance.GetAllCharacterZDOS())
          if (cz.m_uid.UserID == sender && cz.GetPrefab() == playerHash) {
            playerPos = cz.GetPosition();
            pid = cz.GetLong(ZDOVars.s_playerID, 0L);
            break;
          }
      // No reply is sent when the sender's player ZDO is not found.
      if (playerPos == null) return; // not found: stay silent
      // The stored owner is compared with the sender's player id; any result other than Mine is
      // refused with that result's text.
      var owner = StableRules.StampOf(nv.GetZDO().GetLong(ZStableOwner, 0L), pid);
      if (owner != StableRules.Stamp.Mine) { Reply(StableRules.StampText(owner, name)); return; }
      // Two bounds apply: the target spot must lie within 12 m of the sender, and the pet within
      // SummonRange + 10 m of the sender. With SummonRange 40, a pet up to 50 m away is accepted,
      // which gives 10 m of slack over the client check.
      if (Vector3.Distance(playerPos.Value, pos) > 12f || Vector3.Distance(nv.transform.position, playerPos.Value) > SummonRange.Value + 10f) { Reply(name + " is too far away"); return; }

      if (ownerCooldown.TryGetValue(sender, out float cd) && Time.time < cd) { Reply("Your mount is catching its breath"); return; }
      // The owner cooldown is 0.8 of the client's. With a 30 s cooldown, the owner refuses for
      // only 24 s, so a client whose own cooldown has ended is not turned away here.
      ownerCooldown[sender] = Time.time + SummonCooldown.Value * 0.8f;
      // Past 64 senders the whole table is dropped, which bounds its size but also forgets every
      // pending cooldown at once.
      if (ownerCooldown.Count > 64) ownerCooldown.Clear();

      var rb = ch.GetComponent<Rigidbody>();
      // Both the transform and the rigidbody are moved and the velocity is zeroed, so physics does
      // not carry the pet on with its old motion.
      ch.transform.position = pos;
      if (rb != null) { rb.position = pos; rb.linearVelocity = Vector3.zero; }
      // The facing is flattened to the horizontal. A direction shorter than 0.1 m (sqrMagnitude
      // 0.01) leaves the rotation unchanged.
      Vector3 dir = playerPos.Value - pos; dir.y = 0;
      if (dir.sqrMagnitude > 0.01f) {
        var rot = Quaternion.LookRotation(dir);
        ch.transform.rotation = rot;
        if (rb != null) rb.rotation = rot;
      }
      // The ZDO gets the new place too, so a reload keeps it there.
      nv.GetZDO().SetPosition(pos);
      Reply(name + " answers your call");
    }

    // ---- animation matching for the saddled mount ----

    static readonly Dictionary<int, AnimData> animData = new Dictionary<int, AnimData>();

    /// <summary>The animation table of the rider's controller, cached per controller.</summary>
    internal static AnimData AnimInfo(Animator an) {
      // The key is the controller's instance id, so animators sharing one controller share one
      // table; an animator with no controller is keyed by its own id. Entries are never removed.
      var rac = an.runtimeAnimatorController;
      int key = rac != null ? rac.GetInstanceID() : an.GetInstanceID();
      if (!animData.TryGetValue(key, out var d)) { d = new AnimData(an); animData[key] = d; }
      return d;
    }
    /// <summary>
    /// True only when both the anim-match and hold options are on and the module is enabled.
    /// </summary>
    static bool AnimOn => MountAnimMatch != null && MountAnimMatch.Value && MountHold != null && MountHold.Value && Instance != null && Instance.Enabled.Value;
    /// <summary>
    /// Null when nothing was saved for that id.
    /// </summary>
    internal static Saved SavedFor(int id) { return animSaved.TryGetValue(id, out var s) ? s : null; }
    internal static bool IsSummon(Tameable t, ZNetView nv) {
      // Any one of these markers is enough: it starts tamed, it has an unsummon distance or a
      // logout timer, or its ZDO sets a positive max-instance count.
      return t.m_startsTamed || t.m_unsummonDistance > 0f || t.m_unsummonOnOwnerLogoutSeconds > 0f
        || (nv != null && nv.IsValid() && nv.GetZDO().GetInt(ZDOVars.s_maxInstances, 0) > 0);
    }

    static void Gather(Player p) {
      // The list is rebuilt from scratch on each call, so only pets that pass every check right
      // now travel.
      travelling.Clear();
      int skipped = 0;
      foreach (var c in Character.GetAllCharacters()) {
        // Only living, tamed non-players that follow this player, are within PetRange and are not
        // summons qualify.
        if (c == null || c.IsPlayer() || !c.IsTamed() || c.IsDead()) continue;
        var t = c.GetComponent<Tameable>(); var mon = c.GetComponent<MonsterAI>(); var nv = c.GetComponent<ZNetView>();
        if (t == null || mon == null || nv == null || !nv.IsValid()) continue;
        if (IsSummon(t, nv)) continue;                       // summons go home
        if (mon.GetFollowTarget() != p.gameObject) continue; // not our follower
        if (Vector3.Distance(c.transform.position, p.transform.position) > PetRange) continue; // too far away
        // The saddle bag rides through the portal with its mount. A bag
        // holding an item that may not be teleported keeps its mount
        // behind instead.
        if (!BagTeleportable(c, portalAllowAll)) {
          // Refused pets are counted for one log line, and each one gets its own on-screen
          // message.
          skipped++;
          Util.Msg(c.GetHoverName() + " stays behind: its saddle bag holds items that can't go through portals", true);
          continue;
        }
        // ZDO ids are stored rather than objects, because the objects can be unloaded once the
        // player has jumped.
        travelling.Add(nv.GetZDO().m_uid);
      }
      if (skipped > 0) Plugin.Log.LogInfo($"[Beastmaster] {skipped} pet(s) stay behind: saddle bag not teleportable");
      if (travelling.Count > 0) {
        // arrivedAt = -1 marks the trip as not yet arrived; fromPos is the entrance point later
        // passed to Arrived.
        traveller = p; fromPos = p.transform.position; arrivedAt = -1f;
        Plugin.Log.LogInfo($"[Beastmaster] {travelling.Count} pet(s) will follow you through the portal");
      }
    }
    static void Place(Player p) {
      // Place puts the pets on a circle of radius 1.5 m, centred 2.5 m behind where the player
      // faces.
      int n = travelling.Count; int placed = 0;
      for (int i = 0; i < n; i++) {
        var zdo = ZDOMan.instance.GetZDO(travelling[i]);
        if (zdo == null) continue;
        // The angles are offset by half a step so no pet sits on the axis: with n = 4 they are
        // 45°, 135°, 225° and 315°.
        float a = (i + 0.5f) * Mathf.PI * 2f / Mathf.Max(1, n);
        Vector3 spot = p.transform.position - p.transform.forward * 2.5f + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.5f;
        spot.y = p.transform.position.y + 0.3f;
        // The floor is searched from 2 m above the spot and only accepted within 4 m of the
        // player's height; otherwise the pet stays 0.3 m above the player's feet.
        if (ZoneSystem.instance != null && ZoneSystem.instance.FindFloor(spot + Vector3.up * 2f, out float fl) && Mathf.Abs(fl - p.transform.position.y) < 4f)
          spot.y = fl + 0.2f;
        // This client takes ownership so its writes to the ZDO's position and follow target are
        // its own.
        if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
        zdo.SetPosition(spot);
        // The follow target is written into the ZDO by player name and also set on the loaded
        // MonsterAI, so unloaded pets pick it up when they load.
        zdo.Set(ZDOVars.s_follow, p.GetPlayerName());
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (go != null) {
          go.transform.position = spot;
          var rb = go.GetComponent<Rigidbody>();
          if (rb != null) { rb.position = spot; rb.linearVelocity = Vector3.zero; }
          var mon = go.GetComponent<MonsterAI>();
          if (mon != null) mon.SetFollowTarget(p.gameObject);
        }
        placed++;
      }
      if (placed > 0) Plugin.Log.LogInfo($"[Beastmaster] {placed} pet(s) came through the portal");
      // The list is used once; after a placement the trip is over.
      travelling.Clear(); traveller = null;
    }

    internal static bool BagTeleportable(Character c, bool allowAllItems) {
      // A null character counts as teleportable.
      if (c == null) return true;
      // Live containers are checked first, including inactive children; any non-empty bag that
      // cannot teleport fails the check.
      foreach (var cont in c.GetComponentsInChildren<Container>(true)) {
        var inv = cont != null ? cont.GetInventory() : null;
        if (inv != null && inv.NrOfItems() > 0 && !inv.IsTeleportable(allowAllItems)) return false;
      }
      // A bag that is only saved in the mount's ZDO is read from there.
      var nv = c.GetComponent<ZNetView>();
      // A bag kept only as a ZDO string is loaded into a throwaway 24x24 inventory to run the same
      // test.
      string items = nv != null && nv.IsValid() ? nv.GetZDO().GetString(ZDOVars.s_items, "") : "";
      if (String.IsNullOrEmpty(items)) return true;
      var inv2 = new Inventory("HF_bagcheck", null, 24, 24);
      inv2.Load(new ZPackage(items));
      return inv2.NrOfItems() == 0 || inv2.IsTeleportable(allowAllItems);
    }

    /// <summary>Arrived once closer to the exit than to the entrance.</summary>
    public static bool Arrived(Vector3 now, Vector3 from, Vector3 to) {
      // With from (0,0,0) and to (100,0,0), now = (60,0,0) is arrived and (40,0,0) is not. The
      // second test also needs the player to be more than 0.1 m from the entrance.
      return (now - to).sqrMagnitude < (now - from).sqrMagnitude && (now - from).sqrMagnitude > 0.01f;
    }

    // ---- the universal saddle ---------------------------------------------

    void BindUniversalSaddle() {
      // The fit options are bound here as well, before the saddle switch.
      BindSaddleFit();
      UniSaddle = Options.Bind<bool>(Name, "UniversalSaddle", true,
        "One universal 'Saddle' (the renamed Lox Saddle) fits every tamed mount; any older saddle item still works on any mount. Off = vanilla one-saddle-per-animal",
        true, null, null);
    }
    static bool UniOn => UniSaddle != null && UniSaddle.Value && Instance != null && Instance.Enabled.Value;

    /// <summary>The universal item: the configured saddle prefab, else SaddleLox. Cached.</summary>
    internal static ItemDrop SaddleItem() {
      // The result is cached in saddleDrop; RenameSaddle clears it so the next call looks it up
      // again.
      if (saddleDrop != null) return saddleDrop;
      var db = ObjectDB.instance;
      if (db == null || WolfSaddle == null) return null;
      var prefab = db.GetItemPrefab(WolfSaddle.Value);
      // An unknown configured prefab falls back to SaddleLox.
      if (prefab == null) prefab = db.GetItemPrefab("SaddleLox");
      return saddleDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
    }

    /// <summary>The universal item gets its own name and description.</summary>
    static void RenameSaddle(ObjectDB db) {
      try {
        // The cache is cleared first so a new ObjectDB is looked up fresh.
        saddleDrop = null;
        if (!UniOn || db == null) return;
        var drop = SaddleItem();
        if (drop == null) return;
        // This changes the prefab's shared item data, so every instance of that item shows the new
        // name and description.
        drop.m_itemData.m_shared.m_name = SaddleTitle;
        drop.m_itemData.m_shared.m_description = SaddleDesc;
      } catch (Exception e) { Plugin.Log.LogWarning("[Tamer] saddle rename: " + e.Message); }
    }

    /// <summary>A saddled mount hands the one universal item back.</summary>
    internal static void UseUniversal(Tameable t) {
      try {
        if (t == null || t.m_saddle == null || !UniOn) return;
        var drop = SaddleItem();
        // The mount's saddle item is replaced with the universal item, so anything that reads
        // m_saddleItem on this mount gets that item.
        if (drop != null) t.m_saddleItem = drop;
      } catch (Exception e) { Plugin.Log.LogWarning("[Tamer] universal saddle: " + e.Message); }
    }

    // ---- its look ---------------------------------------------------------------

    internal static Texture2D HfAtlas() {
      // Like HfMetal and HfNormal: cached, taken from an art asset when one exists, otherwise
      // generated as a 256x256 texture with mipmaps from SaddleGeo pixels. Only the atlas is sRGB;
      // metal and normal are linear.
      if (hfAtlas != null) return hfAtlas;
      var art = ArtAsset.Texture("hf_saddle_albedo", false);
      if (art != null) return hfAtlas = art;
      var t = new Texture2D(256, 256, TextureFormat.RGBA32, true, false) { name = "HF_SaddleAtlas" };
      t.filterMode = FilterMode.Bilinear;
      t.wrapModeU = TextureWrapMode.Clamp;
      t.wrapModeV = TextureWrapMode.Repeat;
      t.anisoLevel = 2;
      t.SetPixels(SaddleGeo.AtlasPixels()); t.Apply(true, false);
      return hfAtlas = t;
    }

    internal static Texture2D HfMetal() {
      if (hfMetal != null) return hfMetal;
      var art = ArtAsset.Texture("hf_saddle_metal", true);
      if (art != null) return hfMetal = art;
      var t = new Texture2D(256, 256, TextureFormat.RGBA32, true, true) { name = "HF_SaddleMetal" };
      t.filterMode = FilterMode.Bilinear;
      t.wrapModeU = TextureWrapMode.Clamp; t.wrapModeV = TextureWrapMode.Repeat;
      t.SetPixels(SaddleGeo.MetalPixels()); t.Apply(true, false);
      return hfMetal = t;
    }

    internal static Texture2D HfNormal() {
      if (hfNormal != null) return hfNormal;
      var art = ArtAsset.Texture("hf_saddle_normal", true);
      if (art != null) return hfNormal = art;
      var t = new Texture2D(256, 256, TextureFormat.RGBA32, true, true) { name = "HF_SaddleNormal" };
      t.filterMode = FilterMode.Bilinear;
      t.wrapModeU = TextureWrapMode.Clamp; t.wrapModeV = TextureWrapMode.Repeat;
      t.anisoLevel = 2;
      t.SetPixels(SaddleGeo.NormalPixels()); t.Apply(true, false);
      return hfNormal = t;
    }

    /// <summary>The saddle pixels are built once on a worker; true when they are ready.</summary>
    static bool TexturesWarm() {
      // warmStarted keeps this to a single worker task; until the pixels are ready, callers get
      // false and try again on a later call.
      if (SaddleGeo.TexturesReady) return true;
      if (!warmStarted) {
        warmStarted = true;
        System.Threading.Tasks.Task.Run(() => { try { SaddleGeo.WarmUp(); } catch (Exception e) { Plugin.Log.LogWarning("[Tamer] saddle textures: " + e.Message); } });
      }
      return false;
    }

    /// <summary>A usable shader: not missing, not the Hidden/InternalErrorShader magenta.</summary>
    static bool ShaderOk(Material m) {
      try {
        return m != null && m.shader != null && m.shader.isSupported
          && !(m.shader.name ?? "").Contains("InternalError") && !(m.shader.name ?? "").Contains("Hidden/InternalErrorShader");
      } catch (Exception e) { Diag.Quiet("TamerSaddle:110", e); }
      return false;
    }

    /// <summary>The saddle's material (the SaddleLox item's, then the lox saddle model's, then plain Standard), with the atlas and PBR textures swapped in.</summary>
    static Material HfSaddleMaterial() {
      // hfMatTried stops further attempts after every candidate has failed. Returning null while
      // the textures are still warming does not set it.
      if (hfMat != null) return hfMat;
      if (hfMatTried) return null;
      if (!TexturesWarm()) return null;
      try {
        var mats = new List<Material>(); var names = new List<string>();
        var itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("SaddleLox") : null;
        var itemMr = itemPrefab != null ? itemPrefab.GetComponentInChildren<MeshRenderer>(true) : null;
        if (itemMr != null && itemMr.sharedMaterial != null) { mats.Add(itemMr.sharedMaterial); names.Add("SaddleLox item"); }
        // Only the first donor renderer that has a material is taken.
        if (Donor()) { foreach (var r in donorSaddle.GetComponentsInChildren<Renderer>(true)) if (r.sharedMaterial != null) { mats.Add(r.sharedMaterial); names.Add("lox saddle " + r.name); break; } }
        // With no candidates and no ObjectDB yet, it returns without marking the attempt as tried,
        // so a later call tries again.
        if (mats.Count == 0 && ObjectDB.instance == null) return null;
        var std = Shader.Find("Standard");
        if (std != null) { mats.Add(new Material(std)); names.Add("Standard"); }
        for (int i = 0; i < mats.Count; i++) {
          var mm = mats[i];
          string why = null;
          if (!ShaderOk(mm)) why = "shader '" + (mm.shader != null ? mm.shader.name : "none") + "' unsupported";
          // shownLogs limits this diagnostic line to the first six candidates in total.
          if (shownLogs++ < 6) Plugin.Log.LogInfo($"[Tamer] saddle material candidate '{names[i]}': material '{mm.name}' shader '{(mm.shader != null ? mm.shader.name : "none")}' supported {(mm.shader != null && mm.shader.isSupported)} keywords [{string.Join(" ", mm.shaderKeywords)}] textures [{string.Join(" ", mm.GetTexturePropertyNames())}]{(why != null ? " REJECTED: " + why : "")}");
          if (why != null) continue;
          // The candidate is cloned, so the donor's shared material keeps its own textures.
          var m = new Material(mm) { name = "HF_Saddle" };
          if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", HfAtlas());
          if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
          if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", HfNormal());
          if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", HfMetal());
          // Emission is switched off so the donor's glow does not show on the new atlas.
          if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);
          if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
          if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
          if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.12f);
          if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 1f);
          // Standard reads the normal and metal maps only when these keywords are on.
          if (m.shader != null && m.shader.name == "Standard") { m.EnableKeyword("_NORMALMAP"); m.EnableKeyword("_METALLICGLOSSMAP"); }
          // The first clone whose shader still passes is cached and returned.
          if (ShaderOk(m)) { hfMat = m; Plugin.Log.LogInfo($"[Tamer] saddle material: cloned from '{names[i]}' ('{mm.name}', shader '{m.shader.name}'); textures swapped, keywords untouched"); return m; }
        }
        hfMatTried = true;
        Plugin.Log.LogWarning("[Tamer] saddle material: no usable shader; the vanilla saddle models stay visible");
      } catch (Exception e) { Plugin.Log.LogWarning("[Tamer] saddle material: " + e.Message); }
      return null;
    }

    // ---- how it sits -------------------------------------------------------------

    void BindSaddleFit() {
      // Each option is a four-number string, read by FitCfg.
      FitWolf = Options.Bind<string>(Name, "SaddleFitWolf", "0 0 1 1", "Saddle model fit, wolf (client-only, looks only). Four numbers: height offset m, forward offset m, width multiplier, length multiplier. Example: 0 0 1 1", false, null, null);
      FitLox = Options.Bind<string>(Name, "SaddleFitLox", "0 0 1 1", "Saddle model fit, lox (client-only, looks only). Four numbers: height offset m, forward offset m, width multiplier, length multiplier. Example: 0 0 1 1", false, null, null);
      FitAsk = Options.Bind<string>(Name, "SaddleFitAsksvin", "0 0 1 1", "Saddle model fit, asksvin (client-only, looks only). Four numbers: height offset m, forward offset m, width multiplier, length multiplier. Example: 0 0 1 1", false, null, null);
      FitMoose = Options.Bind<string>(Name, "SaddleFitMoose", "0 0 1 1", "Saddle model fit, moose (client-only, looks only). Four numbers: height offset m, forward offset m, width multiplier, length multiplier. Example: 0 0 1 1", false, null, null);
    }

    // Four numbers, clamped so a typo stays within sane bounds.
    static float[] FitCfg(Mount m) {
      // Any kind other than Lox, Wolf or Askvin uses the moose fit.
      var opt = m == Mount.Lox ? FitLox : m == Mount.Wolf ? FitWolf : m == Mount.Askvin ? FitAsk : FitMoose;
      var v = new float[] { 0f, 0f, 1f, 1f };
      try {
        // Space, comma and semicolon all separate values. Missing or unparsable entries keep their
        // defaults: "0.1,x;2" gives 0.1, 0, 2, 1 before clamping.
        var parts = (opt != null ? opt.Value : "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < 4 && i < parts.Length; i++)
          if (float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float f) && !float.IsNaN(f)) v[i] = f;
      } catch (Exception e) { Diag.Quiet("TamerSaddle:173", e); }
      // Offsets are clamped to ±0.5 m and multipliers to 0.5 to 1.8, so "2" becomes 1.8.
      v[0] = Mathf.Clamp(v[0], -0.5f, 0.5f); v[1] = Mathf.Clamp(v[1], -0.5f, 0.5f);
      v[2] = Mathf.Clamp(v[2], 0.5f, 1.8f); v[3] = Mathf.Clamp(v[3], 0.5f, 1.8f);
      return v;
    }

    /// <summary>Each mount's back: where the saddle sits and how far it reaches along and across.</summary>
    static void Ratios(Mount k, out float a, out float l, out float dd, out float wide, out float hDefault) {
      // Wolf and any kind not listed share the default numbers, whose height comes from WolfBackY.
      switch (k) {
        case Mount.Lox: a = 0.30f; l = 0.52f; dd = 0.50f; wide = 1.0f; hDefault = 1.5f; return;
        case Mount.Askvin: a = 0.24f; l = 0.62f; dd = 0.50f; wide = 0.30f; hDefault = 1.35f; return;
        case Mount.Moose: a = 0.20f; l = 0.48f; dd = 0.42f; wide = 0.20f; hDefault = 1.85f; return;
        default: a = 0.217f; l = 0.51f; dd = 0.465f; wide = 0f; hDefault = WolfBackY; return; // wolf, and the universal default
      }
    }

    /// <summary>
    /// Wolf and any unlisted kind map to 0, Lox to 1, Askvin to 2 and Moose to 3.
    /// </summary>
    static int KindIndex(Mount m) {
      switch (m) {
        case Mount.Lox: return 1;
        case Mount.Askvin: return 2;
        case Mount.Moose: return 3;
        default: return 0;
      }
    }
  }
}
