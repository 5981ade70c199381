/*
 * Registers two console commands when the terminal initializes: one lists or hands out item
 * prefabs, the other marks the HF_ recipes as known and gives one of each item. Both give items
 * through GiveOne, which splits a requested count into stacks no larger than the prefab's max
 * stack size and drops whatever the inventory refuses in front of the local player. UnlockAll also
 * sets the public Unlocked flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.PieceKit;
using UnityEngine;

namespace Ixrilio.Core;

[HarmonyPatch]
public static class DevCommands
{
    /// <summary>Set by hf_unlockall for testing.</summary>
    public static bool Unlocked;

    [HarmonyPostfix, HarmonyPatch(typeof(Terminal), "InitTerminal")]
    static void Init()
    {
        // Any exception during registration is caught and logged as a warning rather than
        // propagating out of the postfix.
        try
        {
            // The options fetcher offers the item prefab names as this command's options.
            new Terminal.ConsoleCommand("hf_give",
                "Ixrilio: hf_give lists HF items; hf_give <prefab> [count] gives one",
                a => Give(a), true,
                optionsFetcher: () => PieceKit.Hooks.AllItems()
                    .Where(g => g.GetComponent<ItemDrop>() != null).Select(g => g.name).ToList());

            new Terminal.ConsoleCommand("hf_unlockall",
                "Ixrilio: test-unlock all HF recipes and give one of each HF item",
                a => UnlockAll(a), true);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"hf_ commands not registered: {e.Message}"); }
    }

    private static void Say(Terminal t, string m) { t?.AddString(m); Plugin.Log.LogInfo($"[Dev] {m}"); }

    private static void Give(Terminal.ConsoleEventArgs a)
    {
        var items = PieceKit.Hooks.AllItems().Where(g => g.GetComponent<ItemDrop>() != null).Select(g => g.name)
            .OrderBy(n => n).ToList();
        // ObjectDB items named with the HF_ prefix that are not already listed are appended after
        // the sorted part, in ObjectDB order.
        if (ObjectDB.instance != null)
            items.AddRange(ObjectDB.instance.m_items.Where(g => g != null && g.name.StartsWith("HF_") && !items.Contains(g.name)).Select(g => g.name));
        // a[0] is the command itself, so fewer than two arguments means no prefab was named and
        // the list is shown instead.
        if (a.Length < 2)
        {
            Say(a.Context, "HF items: " + string.Join(", ", items));
            var pending = PieceKit.Hooks.Pending().ToList();
            if (pending.Count > 0) Say(a.Context, "Not built (source missing): " + string.Join(", ", pending));
            return;
        }
        // The count defaults to 1 and an unparseable count also gives 1; a parsed count is clamped
        // to 1..999, so 5000 gives 999 and 0 gives 1.
        int n = a.Length > 2 && int.TryParse(a[2], out var k) ? Mathf.Clamp(k, 1, 999) : 1;
        Say(a.Context, GiveOne(a[1], n));
    }

    private static string GiveOne(string name, int n)
    {
        var p = Player.m_localPlayer;
        if (p == null) return "no player";
        // ObjectDB is searched first, with ZNetScene as the fallback.
        var prefab = ObjectDB.instance?.GetItemPrefab(name) ?? ZNetScene.instance?.GetPrefab(name);
        if (prefab == null || prefab.GetComponent<ItemDrop>() == null) return $"{name}: not an item prefab (run hf_give for the list)";
        // Split to the item's real stack size; the engine may not clamp it for us.
        int max = Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        // With a max stack of 50 and n = 120 the chunks are 50, 50 and 20.
        for (int left = n; left > 0;)
        {
            int chunk = Mathf.Min(max, left);
            left -= chunk;
            // What does not fit in the inventory is dropped in front of the player.
            if (!p.GetInventory().AddItem(prefab, chunk))
            {
                var d = UnityEngine.Object.Instantiate(prefab,
                    p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                d.GetComponent<ItemDrop>().SetStack(chunk);
            }
        }
        // The message reports the requested count even when some of it was dropped on the ground.
        return $"gave {n} x {name}";
    }

    /// <summary>
    /// Test toggle: knows every HF recipe and gives one of each item (learned recipes
    /// persist in the character save).
    /// </summary>
    private static void UnlockAll(Terminal.ConsoleEventArgs a)
    {
        var p = Player.m_localPlayer;
        var db = ObjectDB.instance;
        if (p == null || db == null) { Say(a.Context, "no player"); return; }
        Unlocked = true;
        // HashSet.Add returns false for a name that is already known, so known_n counts only newly
        // learned recipes.
        var known = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes")(p);
        int known_n = 0;
        // every recipe we author, learned once
        foreach (var r in db.m_recipes.Where(x => x != null && x.m_item != null && x.name != null && x.name.Contains("HF_")))
            if (known.Add(r.m_item.m_itemData.m_shared.m_name)) known_n++;
        int gave = 0;
        foreach (var item in PieceKit.Hooks.AllItems().Where(g => g.GetComponent<ItemDrop>() != null))
        {
            // The result string is discarded, so gave counts every prefab passed here whatever the
            // outcome.
            GiveOne(item.name, 1);
            gave++;
        }
        Say(a.Context, $"hf_unlockall: {known_n} recipes learned, {gave} items given");
    }
}
