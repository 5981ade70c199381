// Stand-in for the game's Player (game): the local and remote players, stamina, food, building, teleporting and known pieces.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, NoRayHits }

    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static bool m_enableAutoPickup = true;

    public Transform m_eye;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxPlaceDistance = 5f;
    public float m_autoPickupRange = 2f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenTimeMultiplier = 1f;
    public float m_swimStaminaDrainMinSkill = 5f;
    public float m_swimStaminaDrainMaxSkill = 2f;

    private int m_placeRayMask;
    private int m_placeWaterRayMask;
    private int m_removeRayMask;
    private int m_interactMask;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private GameObject m_hovering;
    private Character m_hoveringCreature;
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private List<Food> m_foods = new List<Food>();
    private Transform m_attachPoint;
    private bool m_underRoof;
    private bool m_teleporting;
    private bool m_distantTeleport;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot = Quaternion.identity;

    private ZNetView m_playerView;
    private long m_playerID;
    private string m_playerName = "";
    private float m_baseStamina = 50f;
    private float m_stamina = 50f;
    private float m_maxEitr;
    private float m_eitr;
    private float m_maxCarryWeight = 300f;
    private float m_staminaRegenDelay = 1f;
    private float m_staminaRegenTimer;
    private bool m_noPlacementCost;
    private bool m_crouch;
    private bool m_sleeping;
    private bool m_deathHandled;
    private Vector3 m_moveDir;
    private Vector3 m_velocity;
    private Vector3 m_lastPosition;
    private IDoodadController m_doodadController;
    private bool m_attached;
    private Vector3 m_detachOffset;
    private CraftingStation m_currentStation;
    private StatusEffect m_guardianSE;
    private float m_guardianPowerCooldown;

    protected override void Awake()
    {
        base.Awake();
        m_playerView = GetComponent<ZNetView>();
        if (m_eye == null) m_eye = transform;
        m_lastPosition = transform.position;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost != null) Destroy(m_placementGhost);
    }

    // The host sets m_localPlayer before calling this for the local player; remote players spawn through it too.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { m_teleporting = false; }

    public static List<Player> GetAllPlayers() => s_players;

    // The emote last started (stand-in only: hosts and tests read it back).
    public string Emote { get; private set; }

    public void StartEmote(string emote, bool oneshot = true) { Emote = emote; }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDist = maxRange;
        foreach (Player p in s_players)
        {
            if (p == null) continue;
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDist) { bestDist = d; best = p; }
        }
        return best;
    }

    private bool IsLocalOwner() => m_playerView == null || !m_playerView.IsValid() || m_playerView.IsOwner();

    // ---------------------------------------------------------------- frame

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!IsLocalOwner()) return;
        if (IsDead()) { UpdateDeath(); return; }
        float dt = Time.deltaTime;
        UpdateTeleport(dt);
        UpdateHover();
        if (m_attached && m_attachPoint != null) transform.position = m_attachPoint.position;
        // E uses what the player looks at; with Shift held it is the alternative use.
        if (m_hovering != null && ZInput.GetButtonDown("Use"))
            Interact(m_hovering, false, Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
        if (InPlaceMode()) UpdatePlacementGhost(false);
        else if (m_placementGhost != null) { Destroy(m_placementGhost); m_placementGhost = null; }
        AutoPickup(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public new void FixedUpdate()
    {
        base.FixedUpdate();
        if (!IsLocalOwner()) return;
        float dt = Time.fixedDeltaTime;
        if (dt > 0f) m_velocity = (transform.position - m_lastPosition) / dt;
        m_lastPosition = transform.position;
        GetSEMan()?.Update(dt);
        UpdateStats(dt);
        UpdateCover(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStats(float dt)
    {
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            m_foods[i].m_time -= dt;
            if (m_foods[i].m_time <= 0f) m_foods.RemoveAt(i);
        }
        if (IsSwimming() && !IsOnGround()) UseStamina(m_swimStaminaDrainMinSkill * dt);
        m_staminaRegenTimer -= dt;
        float max = GetMaxStamina();
        if (m_staminaRegenTimer <= 0f && m_stamina < max)
        {
            float rate = m_staminaRegen + (1f - m_stamina / max) * m_staminaRegen * m_staminaRegenTimeMultiplier;
            float mult = 1f;
            GetSEMan()?.ModifyStaminaRegen(ref mult);
            AddStamina(rate * mult * dt * Game.m_staminaRegenRate);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCover(float dt) { m_underRoof = Cover.IsUnderRoof(GetCenterPoint()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHover()
    {
        if (InPlaceMode()) { m_hovering = null; m_hoveringCreature = null; return; }
        FindHoverObject(out m_hovering, out m_hoveringCreature);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        Transform from = GameCamera.instance != null ? GameCamera.instance.transform : m_eye;
        if (from == null || !Physics.Raycast(from.position, from.forward, out RaycastHit hit, 50f, m_interactMask)) return;
        if (hit.collider == null || Vector3.Distance(GetEyePoint(), hit.point) > m_maxPlaceDistance) return;
        hover = hit.collider.gameObject;
        hoverCreature = hit.collider.GetComponentInParent<Character>();
    }

    // Takes the drops marked for auto pickup that lie within m_autoPickupRange and fit in the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt)
    {
        if (!m_enableAutoPickup || IsTeleporting() || GetInventory() == null) return;
        Vector3 center = transform.position + Vector3.up;
        // Drops in range are taken at once here; in the game they are first pulled toward the
        // player and picked up when close.
        foreach (ItemDrop drop in FindObjectsOfType<ItemDrop>())
        {
            if (drop == null || !drop.m_autoPickup || drop.m_itemData == null) continue;
            if (Vector3.Distance(drop.transform.position, center) > m_autoPickupRange) continue;
            if (!GetInventory().CanAddItem(drop.m_itemData) || !GetInventory().AddItem(drop.m_itemData)) continue;
            ZNetView nview = drop.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(drop.gameObject);
            else Destroy(drop.gameObject);
        }
    }

    /// <summary>
    /// Only teleporting and sleeping block input here; the game's version also blocks it while
    /// chat, the console or menus are open.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !IsTeleporting() && !IsSleeping() && !InCutscene();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run)
    {
        m_moveDir = movedir;
        m_crouch = crouch;
        if (m_doodadController is Sadle sadle) { sadle.ApplyControlls(movedir, run, block); return; }
        SetMoveDir(movedir);
        SetRun(run);
        if (jump) Jump();
        if (attack || attackHold) StartAttack(null, false);
        else if (secondaryAttack || secondaryAttackHold) StartAttack(null, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        // mouseLook.y is ignored here, so only the yaw turns; the game's version also pitches the
        // view up and down.
        transform.rotation = transform.rotation * Quaternion.Euler(0f, mouseLook.x, 0f);
    }

    public Vector3 GetMoveDir() => m_moveDir;
    public Vector3 GetVelocity() => m_velocity;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position;
    public long GetOwner() => m_playerView != null && m_playerView.IsValid() ? m_playerView.GetZDO().GetOwner() : 0L;
    public bool IsCrouching() => m_crouch;
    public bool IsSleeping() => m_sleeping;
    public bool InCutscene() => false;
    /// <summary>
    /// InIntro and InInterior are fixed false here; in the game they are true during the arrival
    /// intro and inside dungeon interiors.
    /// </summary>
    public bool InIntro() => false;
    public bool InInterior() => false;
    public bool InWater() => Floating.GetLiquidLevel(transform.position, 1f, LiquidType.All) > transform.position.y;
    public override GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;

    // ---------------------------------------------------------------- identity

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        if (m_playerView != null && m_playerView.IsValid())
        {
            m_playerView.GetZDO().Set(ZDOVars.s_playerID, playerID);
            m_playerView.GetZDO().Set(ZDOVars.s_playerName, m_playerName);
        }
    }

    public long GetPlayerID() =>
        m_playerView != null && m_playerView.IsValid() ? m_playerView.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;

    public string GetPlayerName() =>
        m_playerView != null && m_playerView.IsValid() ? m_playerView.GetZDO().GetString(ZDOVars.s_playerName, m_playerName) : m_playerName;

    // The local player's messages go to the message HUD.
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showInCenter = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // ---------------------------------------------------------------- stamina, eitr, carrying, food

    public float GetStamina() => m_stamina;
    public float GetMaxStamina()
    {
        float max = m_baseStamina;
        foreach (Food f in m_foods) if (f.m_item != null) max += f.m_item.m_shared.m_foodStamina;
        return max;
    }
    public void AddStamina(float v) { m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina()); }
    public void UseStamina(float v)
    {
        if (v <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;

    /// <summary>
    /// Fixed here; in the game status effects, such as the one from a strength belt, raise it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public bool IsEncumbered() => GetInventory() != null && GetInventory().GetTotalWeight() > GetMaxCarryWeight();
    public List<Food> GetFoods() => m_foods;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetEquipmentModifier(int index) => WornModifier(index);

    // No status effect here changes these stats, so it is the worn items' sum too.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetEquipmentModifierPlusSE(int index) => WornModifier(index);

    // Index 0 is movement: the movement modifiers of the worn items, summed.
    private float WornModifier(int index)
    {
        float sum = 0f;
        if (index != 0 || GetInventory() == null) return sum;
        foreach (ItemDrop.ItemData item in GetInventory().GetAllItems())
            if (IsItemEquiped(item)) sum += item.m_shared.m_movementModifier;
        return sum;
    }

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    public void UseHotbarItem(int index)
    {
        // Only equips or unequips here; in the game a hotbar slot holding food or another
        // consumable is used instead.
        ItemDrop.ItemData item = GetInventory()?.GetItemAt(index - 1, 0);
        if (item == null) return;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    // ---------------------------------------------------------------- skills

    public Skills GetSkills() => GetComponent<Skills>();
    public float GetSkillLevel(Skills.SkillType skill) { Skills s = GetSkills(); return s != null ? s.GetSkillLevel(skill) : 0f; }
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) { GetSkills()?.RaiseSkill(skill, value); }

    // ---------------------------------------------------------------- interaction, doodads, ships

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return false;
        Interactable target = go.GetComponentInParent<Interactable>();
        return target != null && target.Interact(this, hold, alt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDoodadControl(IDoodadController shipControl) { m_doodadController = shipControl; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopDoodadControl() { m_doodadController = null; }

    // Seated on a chair or a bench: held at its attach point until AttachStop.
    public override bool IsAttached() => m_attached || base.IsAttached();

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        // The animation, weapon hiding, bed and ship flags and camera point are ignored here; the
        // game's version plays attachAnimation and hides weapons when asked.
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false;
        m_attachPoint = null;
    }

    public IDoodadController GetDoodadController() => m_doodadController;
    public Ship GetControlledShip() => m_doodadController is ShipControlls sc ? sc.m_ship : null;
    public bool IsAttachedToShip() => GetControlledShip() != null;
    public Transform GetAttachCameraPoint() => m_doodadController != null ? m_attachPoint : null;

    public Ship GetStandingOnShip()
    {
        foreach (Ship ship in Ship.s_ships)
            if (ship != null && ship.m_players.Contains(this)) return ship;
        return null;
    }

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }

    // ---------------------------------------------------------------- teleport

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    // The timer counts up: the first 2 s fade out, then the player is moved; a distant trip ends once 8 s have
    // passed and the target area is loaded.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) { m_distantTeleport = false; return; }
        m_teleportTimer += dt;
        if (m_teleportTimer <= 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        bool ready = ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(m_teleportTargetPos);
        if (!m_distantTeleport || (m_teleportTimer > 8f && ready))
        {
            m_teleporting = false;
            m_distantTeleport = false;
            m_lastPosition = transform.position;
        }
    }

    public bool IsTeleporting() => m_teleporting;
    public bool IsTeleportable(bool allowAllItems = false) => GetInventory() == null || GetInventory().IsTeleportable(allowAllItems);

    // ---------------------------------------------------------------- building

    public bool NoCostCheat() => m_noPlacementCost;
    private PieceTable GetBuildTable() => RightItem != null ? RightItem.m_shared.m_buildPieces : null;
    public bool InPlaceMode() => GetBuildTable() != null;
    public bool InRepairMode() { Piece p = GetSelectedPiece(); return p != null && p.m_repairPiece; }
    public bool CanRotatePiece() { Piece p = GetSelectedPiece(); return p != null && !p.m_repairPiece && !p.m_removePiece; }
    public PlacementStatus GetPlacementStatus() => m_placementStatus;
    public Piece GetSelectedPiece() => GetBuildTable()?.GetSelectedPiece();
    public bool IsPieceAvailable(Piece piece) { PieceTable t = GetBuildTable(); return t != null && t.m_availablePieces.Contains(piece); }
    public List<Piece> GetBuildPieces() { PieceTable t = GetBuildTable(); return t != null ? t.InCategory(t.m_selectedCategory) : null; }
    public int GetAvailableBuildPiecesInCategory(Piece.PieceCategory cat) { PieceTable t = GetBuildTable(); return t != null ? t.InCategory(cat).Count : 0; }

    public void SetBuildCategory(Piece.PieceCategory index)
    {
        PieceTable t = GetBuildTable();
        if (t != null) t.m_selectedCategory = index;
    }

    public void SetSelectedPiece(Vector2Int p)
    {
        PieceTable t = GetBuildTable();
        if (t != null) t.m_selectedPiece[t.m_selectedCategory] = p;
    }

    public void GetBuildSelection(out Piece go, out Vector2Int id, out int total, out Piece.PieceCategory category, out PieceTable pieces)
    {
        pieces = GetBuildTable();
        go = pieces?.GetSelectedPiece();
        id = pieces != null ? pieces.GetSelectedIndex() : new Vector2Int(0, 0);
        total = pieces != null ? pieces.InCategory(pieces.m_selectedCategory).Count : 0;
        category = pieces != null ? pieces.m_selectedCategory : Piece.PieceCategory.Misc;
    }

    public void AddKnownPiece(Piece piece)
    {
        if (piece == null || !m_knownRecipes.Add(piece.m_name)) return;
        UpdateAvailablePiecesList();
    }

    internal void UpdateAvailablePiecesList()
    {
        GetBuildTable()?.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = GetSelectedPiece();
        if (selected == null || selected.m_repairPiece || selected.m_removePiece)
        {
            if (m_placementGhost != null) { Destroy(m_placementGhost); m_placementGhost = null; }
            return;
        }
        if (m_placementGhost == null || m_placementGhost.name != selected.gameObject.name)
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            ZNetView.m_forceDisableInit = true;
            try { m_placementGhost = Instantiate(selected.gameObject); }
            finally { ZNetView.m_forceDisableInit = false; }
            m_placementGhost.name = selected.gameObject.name;
        }
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, false))
        {
            m_placementStatus = PlacementStatus.NoRayHits;
            SetPlacementGhostValid(false);
            return;
        }
        m_placementGhost.transform.position = point;
        // Only ward access decides validity here; the game's version also checks rules such as
        // biome, water, ground and overlap before calling a spot valid.
        m_placementStatus = PrivateArea.CheckAccess(point, 0f, flashGuardStone) ? PlacementStatus.Valid : PlacementStatus.Invalid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    private void SetPlacementGhostValid(bool valid)
    {
        // valid is ignored here; the game's version highlights the ghost as invalid when the spot
        // cannot be built on.
        if (m_placementGhost != null) m_placementGhost.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = Vector3.zero;
        normal = Vector3.up;
        piece = null;
        heightmap = null;
        waterSurface = null;
        Transform from = GameCamera.instance != null ? GameCamera.instance.transform : m_eye;
        int mask = water ? m_placeWaterRayMask : m_placeRayMask;
        if (from == null) return false;
        if (!Physics.Raycast(from.position, from.forward, out RaycastHit hit, 50f, mask))
        {
            // No terrain colliders here: a ray looking down meets the ground at the level the player stands on.
            float t = from.forward.y < -0.01f ? (transform.position.y - from.position.y) / from.forward.y : -1f;
            point = from.position + from.forward * t;
            return t >= 0f && t <= 50f && Vector3.Distance(GetEyePoint(), point) <= m_maxPlaceDistance;
        }
        if (hit.collider == null || Vector3.Distance(GetEyePoint(), hit.point) > m_maxPlaceDistance) return false;
        point = hit.point;
        normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponent<Heightmap>();
        if (water) waterSurface = hit.collider;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        if (!NoCostCheat() && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        return PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        // doAttack is ignored and no place effect plays here; the game's version swings the build
        // tool and creates m_placeEffect at the new piece.
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        placed.GetComponent<Piece>()?.SetCreator(GetPlayerID());
        if (!NoCostCheat()) ConsumeResources(piece.m_resources, 0, -1, 1);
        return true;
    }

    // Removes the hovered piece when its station is near and the ward allows it, dropping the recoverable cost.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RemovePiece()
    {
        Piece piece = m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;
        if (piece == null || !piece.m_canBeRemoved) return false;
        if (!PrivateArea.CheckAccess(piece.transform.position)) return false;
        if (!CheckCanRemovePiece(piece) || !piece.CanBeRemoved()) return false;
        piece.DropResources();
        ZNetView nview = piece.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(piece.gameObject);
        else Destroy(piece.gameObject);
        m_hovering = null;
        return true;
    }

    private bool CheckCanRemovePiece(Piece piece)
    {
        if (NoCostCheat() || piece.m_craftingStation == null) return true;
        return CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) != null;
    }

    // ---------------------------------------------------------------- requirements

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (mode == RequirementMode.IsKnown) return m_knownRecipes.Contains(piece.m_name);
        if (NoCostCheat()) return true;
        if (piece.m_craftingStation != null
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null) return false;
        Inventory inv = GetInventory();
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || req.m_resItem == null) continue;
            int have = inv.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanAlmostBuild ? have <= 0 : have < req.m_amount) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        Inventory inv = GetInventory();
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || req.m_resItem == null) continue;
            if (inv.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(qualityLevel) * amount) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        amount = 0;
        extraAmount = 0;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req == null || req.m_resItem == null) continue;
            ItemDrop.ItemData item = inventory.GetItem(req.m_resItem.m_itemData.m_shared.m_name);
            if (item == null) continue;
            amount = req.GetAmount(qualityLevel) * craftMultiplier;
            return item;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        Inventory inv = GetInventory();
        foreach (Piece.Requirement req in requirements)
        {
            if (req == null || req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) inv.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    // ---------------------------------------------------------------- death, save

    // Once per death: the items go to a tombstone and the skills lose their share.
    private void UpdateDeath()
    {
        if (m_deathHandled) return;
        m_deathHandled = true;
        CreateTombStone();
        GetSkills()?.OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateTombStone()
    {
        Inventory inv = GetInventory();
        if (inv == null || inv.NrOfItems() == 0) return;
        // A bare object with a Container takes the items here; the game spawns its tombstone
        // prefab, which also shows the owner's name.
        GameObject stone = new GameObject("Player_tombstone");
        stone.transform.position = transform.position;
        Container container = stone.AddComponent<Container>();
        container.GetInventory().MoveAll(inv);
    }

    public void Save(ZPackage pkg)
    {
        // Only stamina, known pieces, custom data, inventory and skills are written here; the
        // game's player save writes many more fields in another layout.
        pkg.Write(1);
        pkg.Write(m_stamina);
        pkg.Write(m_knownRecipes.Count);
        foreach (string name in m_knownRecipes) pkg.Write(name);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        GetInventory().Save(pkg);
        ZPackage skills = new ZPackage();
        GetSkills()?.Save(skills);
        pkg.Write(skills);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        m_stamina = pkg.ReadSingle();
        m_knownRecipes.Clear();
        for (int n = pkg.ReadInt(), i = 0; i < n; i++) m_knownRecipes.Add(pkg.ReadString());
        m_customData.Clear();
        for (int n = pkg.ReadInt(), i = 0; i < n; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        GetInventory().Load(pkg);
        ZPackage skills = pkg.ReadPackage();
        if (skills.Size() > 0) GetSkills()?.Load(skills);
        // The loaded items must fit the grid: those outside it are dropped.
        DropInvalidItems();
    }
}
