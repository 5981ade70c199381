/*
 * Adds an idol-upgrade forge as a buildable piece, built at runtime by cloning the game's upgrade
 * station and keeping it locked until configured world keys are set. Make builds the prefab once
 * PieceKit asks for it; Unlocked is the single gate shared by every patch. Harmony patches hide
 * the piece from build lists while locked, refresh the local list when a gate key changes, refuse
 * placement in two places, and on the server remove loaded copies that appear while the keys are
 * still missing.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules;

/// <summary>Placeable, buildable Forge of Potential (idol upgrades), unlocked only once the last boss has been defeated.
///
/// Built by cloning the game's own idol-upgrade station with its map discovery and location markers stripped.
/// Placing it is refused, and placed copies are removed on the server, while the unlock key is not set.</summary>
public class ForgeOfPotentialModule : Module
{
    public override string Name => "ForgeOfPotential";
    public override string DisplayName => "Placeable Forge of Potential";
    public override string Description => "Build the Forge of Potential at your base once the last boss has fallen (no map pin)";

    /// <summary>
    /// Options are static so the static Harmony patches can read them; they are assigned only in
    /// BindOptions, so patches null-check them.
    /// </summary>
    static ModOption<string> UnlockKey = null!;
    static ModOption<string> Cost = null!;
    static ModOption<bool> RequireBoss = null!;

    protected override void BindOptions()
    {
        UnlockKey  = Options.Bind(Name, "UnlockKey", "defeated_frozenking_p3", "Server: world key that unlocks placing the forge. Default is the key Valheim 1.0 sets when Kall Fimbulbringer's last phase dies (defeated_frozenking_p3). Several keys may be listed with commas (all needed)");
        RequireBoss = Options.Bind(Name, "RequireBoss", true,  "Server: placing needs the key above. Off = anyone can place it");
        Cost   = Options.Bind(Name, "Cost",   "BlackMarble:20,FlametalNew:20,Coins:2000", "Server: cost to place the forge (item:amount, comma separated; unknown items are skipped)");
    }

    /// <summary>
    /// False until OnEnable stores the instance, so patches running earlier treat the module as
    /// off.
    /// </summary>
    static bool On => inst != null && inst.Enabled.Value;
    const string Prefab = "HF_UpgradeStation";
    static ForgeOfPotentialModule? inst;
    /// <summary>
    /// Private per-category lists of PieceTable, read through a field reference so the locked forge
    /// can be pulled from every category too.
    /// </summary>
    static readonly AccessTools.FieldRef<PieceTable, List<List<Piece>>> byCategory =
        AccessTools.FieldRefAccess<PieceTable, List<List<Piece>>>("m_availablePiecesByCategory");
    static readonly System.Reflection.MethodInfo? updateList =
        AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

    protected override void OnEnable()
    {
        inst = this;
        // The cost is handed over as the raw option string; the piece's own resource array stays
        // empty in Make.
        PieceKit.Add(new PieceKit.Def
        {
            Prefab = Prefab,
            Build = Make,
            Cost = () => Cost.Value,
            Station = "forge",
            IconItem = "BlackMarble",
            Enabled = () => Enabled.Value
        });
    }

    /// <summary>
    /// Returns null when no scene exists yet or no source station is found, leaving the piece
    /// unregistered.
    /// </summary>
    static GameObject? Make()
    {
        var zns = ZNetScene.instance;
        if (zns == null)
        {
            return null;
        }
        var proto = zns.GetPrefab("UpgradeStation");
        if (proto is null)
        {
            // Fallback when the exact name is absent: the first prefab whose lowercased name
            // contains "upgradestation" and that holds a CraftingStation, inactive children
            // included.
            proto = zns.m_prefabs.FirstOrDefault(g => g != null && g.name.ToLowerInvariant().Contains("upgradestation") && g.GetComponentInChildren<CraftingStation>(true) != null);
        }
        if (proto == null)
        {
            Plugin.Log.LogWarning("[ForgeOfPotential] the game has no 'UpgradeStation' prefab (not Valheim 1.0?): the placeable forge is unavailable");
            return null;
        }
        // Parented under the shared prefab root and not world-positioned, so the clone acts as a
        // template rather than a live object.
        var clone = Object.Instantiate(proto, Util.PrefabRoot, false);
        clone.name = Prefab;
        var stripped = 0;
        // Map and location behaviour is removed so placed copies add no pins or location data;
        // only these three kinds are counted in the log.
        foreach (var vegvisir in clone.GetComponentsInChildren<Vegvisir>(true))
        {
            Object.DestroyImmediate(vegvisir);
            stripped++;
        }
        foreach (var location in clone.GetComponentsInChildren<Location>(true))
        {
            Object.DestroyImmediate(location);
            stripped++;
        }
        foreach (var proxy in clone.GetComponentsInChildren<LocationProxy>(true))
        {
            Object.DestroyImmediate(proxy);
            stripped++;
        }
        foreach (var spawner in clone.GetComponentsInChildren<RandomSpawn>(true))
        {
            Object.DestroyImmediate(spawner);
        }
        // Replaced with an empty drop table so a placed copy does not start filled with the
        // template's items.
        foreach (var container in clone.GetComponentsInChildren<Container>(true))
        {
            container.m_defaultItems = new DropTable();
        }
        (clone.GetComponent<ZNetView>() ?? clone.AddComponent<ZNetView>()).m_persistent = true;
        var station = clone.GetComponentInChildren<CraftingStation>(true);
        var piece = clone.GetComponent<Piece>() ?? clone.AddComponent<Piece>();
        piece.m_name = "Forge of Potential";
        piece.m_description = "Upgrades gear past its normal limit with idols, exactly like the one in the Mountains. Unlocks once the last Forsaken has fallen.";
        piece.m_category = Piece.PieceCategory.Crafting;
        piece.m_canBeRemoved = true;
        piece.m_groundPiece = false;
        piece.m_allowedInDungeons = false;
        // Left empty here; the Def's Cost delegate carries the option string.
        piece.m_resources = System.Array.Empty<Piece.Requirement>();
        // Only added when the source has none, so an existing WearNTear keeps its own values.
        if (clone.GetComponent<WearNTear>() == null)
        {
            var wear = clone.AddComponent<WearNTear>();
            wear.m_health = 2000f;
            wear.m_noRoofWear = true;
            wear.m_noSupportWear = true;
            wear.m_materialType = WearNTear.MaterialType.Marble;
        }

        PieceTags.EnsureUsage(clone);
        Plugin.Log.LogInfo($"[ForgeOfPotential] built from '{proto.name}' (crafting station: {(station != null ? station.m_name + ", upgrader=" + station.m_upgrader : "NONE")}); removed {stripped} map/location component(s)");
        return clone;
    }

    /// <summary>
    /// Returns true at once when RequireBoss is off; otherwise locked until a zone system and the
    /// key option both exist, for example before a world is loaded, and then ForgeRules.Open
    /// decides from the key list and the world's global keys.
    /// </summary>
    internal static bool Unlocked()
    {
        if (RequireBoss != null && !RequireBoss.Value)
        {
            return true;
        }
        var zs = ZoneSystem.instance;
        if (zs == null || UnlockKey == null)
        {
            return false;
        }
        return ForgeRules.Open(true, UnlockKey.Value, k => zs.GetGlobalKey(k));
    }

    static Piece? PrefabPiece()
    {
        var go = PieceKit.Get(Prefab);
        return go != null ? go.GetComponent<Piece>() : null;
    }

    /// <summary>
    /// Calls Player.UpdateAvailablePiecesList by reflection so the build menu reflects a key
    /// change; failures are logged and otherwise ignored.
    /// </summary>
    static void RefreshList()
    {
        try
        {
            var player = Player.m_localPlayer;
            if (player != null && updateList != null)
            {
                updateList.Invoke(player, null);
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[ForgeOfPotential] refresh failed: {e.Message}");
        }
    }

    static bool IsUnlockKey(string keyStr) => UnlockKey != null && ForgeRules.IsGateKey(UnlockKey.Value, keyStr);

    [HarmonyPatch]
    static class Patches
    {
        /// <summary>
        /// Runs before the game rebuilds available pieces: disables the forge unless unlocked and
        /// on, and, if the first argument is a string set, removes its name when locked or adds it
        /// when unlocked with the module on.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
        static void ListBefore(object[] __args)
        {
            try
            {
                var piece = PrefabPiece();
                if (piece == null)
                {
                    return;
                }
                var unlocked = Unlocked();
                piece.m_enabled = unlocked && On;
                var set = __args != null && __args.Length > 0 ? __args[0] as HashSet<string> : null;
                if (set != null)
                {
                    if (!unlocked)
                    {
                        set.Remove(piece.m_name);
                    }
                    else if (On)
                    {
                        set.Add(piece.m_name);
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[ForgeOfPotential] list prefix: {e.Message}");
            }
        }

        /// <summary>
        /// Runs after the rebuild and, while locked, removes the forge from the available, enabled
        /// and per-category lists, whatever the original added.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
        static void ListAfter(PieceTable __instance)
        {
            try
            {
                var piece = PrefabPiece();
                if (piece == null || Unlocked())
                {
                    return;
                }
                __instance.m_availablePieces.Remove(piece);
                __instance.m_enabledPieces.Remove(piece);
                // Null-safe on both the outer list and each category list.
                var byCat = byCategory(__instance);
                if (byCat != null)
                {
                    foreach (var list in byCat)
                    {
                        list?.Remove(piece);
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[ForgeOfPotential] list postfix: {e.Message}");
            }
        }

        /// <summary>
        /// Refreshes only when the added or removed key is one of the configured gate keys.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GlobalKeyAdd))]
        static void KeyAdded(string keyStr)
        {
            if (IsUnlockKey(keyStr))
            {
                RefreshList();
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GlobalKeyRemove))]
        static void KeyRemoved(string keyStr)
        {
            if (IsUnlockKey(keyStr))
            {
                RefreshList();
            }
        }

        /// <summary>
        /// Clearing all keys can relock the forge, so the list is always refreshed.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.ClearGlobalKeys))]
        static void KeysCleared() => RefreshList();

        /// <summary>
        /// Returning false skips the game's placement; the result is forced to false so the caller
        /// sees a failed placement.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        static bool Gate(Player __instance, Piece piece, ref bool __result)
        {
            if (piece == null || piece.name != Prefab || Unlocked())
            {
                return true;
            }
            __instance.Message(MessageHud.MessageType.Center, "The Forge of Potential answers only after the last Forsaken has fallen");
            __result = false;
            return false;
        }

        /// <summary>
        /// Second check on the actual placement, so a call reaching PlacePiece without
        /// TryPlacePiece is still refused while locked.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        static bool GatePlace(Piece piece)
            => piece == null || piece.name != Prefab || Unlocked();

        /// <summary>
        /// Server-only: any piece whose name starts with the prefab name, such as a spawned
        /// instance with a suffix, is queued for removal while locked.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Piece), "Awake")]
        static void Server(Piece __instance)
        {
            try
            {
                if (__instance == null || __instance.name.Length < Prefab.Length || !__instance.name.StartsWith(Prefab) || ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return;
                }
                var nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || Unlocked())
                {
                    return;
                }
                Plugin.Instance.StartCoroutine(RemoveLater(__instance.gameObject, nv));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[ForgeOfPotential] server check failed: {e.Message}");
            }
        }

        static IEnumerator RemoveLater(GameObject go, ZNetView nv)
        {
            // The one-second wait lets the object settle before the state is checked again; if it
            // is gone, invalid or now unlocked, nothing happens.
            yield return new WaitForSeconds(1f);
            if (go == null || nv == null || !nv.IsValid() || Unlocked() || ZNetScene.instance == null)
            {
                yield break;
            }
            Plugin.Log.LogWarning($"[ForgeOfPotential] removed a forge at {go.transform.position}: the unlock key '{UnlockKey.Value}' is not set");
            // Ownership is claimed before the scene destroys the networked object.
            nv.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
        }
    }
}
