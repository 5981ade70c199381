/*
 * Adds two developer console commands when the terminal initializes. hf_give lists or hands out
 * items from PieceKit's item list. hf_unlockall learns every recipe whose name contains HF_ and
 * gives one of each item. Both use GiveOne, which splits a count into stacks and drops what the
 * inventory cannot hold, and Say, which echoes each message to the terminal and the log.
 */
namespace Ixrilio.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch]
public static class DevCommands
{
    public static bool Unlocked;

    [HarmonyPostfix, HarmonyPatch(typeof(Terminal), "InitTerminal")]
    private static void Init()
    {
        try
        {
            // The last argument supplies the item prefab names offered as the command's options.
            new Terminal.ConsoleCommand("hf_give", "Ixrilio: hf_give lists HF items; hf_give <prefab> [count] gives one",
                (Terminal.ConsoleEventArgs a) => Give(a), true, false, false, false, false, false,
                () => PieceKit.Hooks.AllItems().Where(g => g.GetComponent<ItemDrop>() != null).Select(g => g.name).ToList());
            new Terminal.ConsoleCommand("hf_unlockall", "Ixrilio: test-unlock all HF recipes and give one of each HF item",
                (Terminal.ConsoleEventArgs a) => UnlockAll(a), true, false, false, false, false, false);
        }
        catch (Exception e) { Plugin.Log.LogWarning("hf_ commands not registered: " + e.Message); }
    }

    private static void Say(Terminal t, string m) { t?.AddString(m); Plugin.Log.LogInfo("[Dev] " + m); }

    private static void Give(Terminal.ConsoleEventArgs a)
    {
        var items = PieceKit.Hooks.AllItems().Where(g => g.GetComponent<ItemDrop>() != null)
            .Select(g => g.name).OrderBy(n => n).ToList();
        if (ObjectDB.instance != null)
        {
            // ObjectDB items whose names start with HF_ but are missing from PieceKit's list are
            // appended after the sorted names.
            items.AddRange(ObjectDB.instance.m_items.Where(g => g != null && g.name.StartsWith("HF_") && !items.Contains(g.name)).Select(g => g.name));
        }
        if (a.Length < 2)
        {
            Say(a.Context, "HF items: " + string.Join(", ", items));
            var missing = PieceKit.Hooks.Pending().ToList();
            if (missing.Count > 0)
            {
                Say(a.Context, "Not built (source missing): " + string.Join(", ", missing));
            }
            return;
        }
        // A missing or unparsable count gives 1, and other counts are clamped to 1..999, so
        // hf_give X 5000 gives 999.
        int n = a.Length > 2 && int.TryParse(a[2], out var c) ? Mathf.Clamp(c, 1, 999) : 1;
        Say(a.Context, GiveOne(a[1], n));
    }

    private static string GiveOne(string name, int n)
    {
        var p = Player.m_localPlayer;
        if (p == null) { return "no player"; }
        // ObjectDB is searched first and ZNetScene second; anything without an ItemDrop is
        // refused.
        var it = ObjectDB.instance?.GetItemPrefab(name) ?? ZNetScene.instance?.GetPrefab(name);
        if (it == null || it.GetComponent<ItemDrop>() == null) { return name + ": not an item prefab (run hf_give for the list)"; }
        int max = Mathf.Max(1, it.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        int left = n;
        // Example: 120 of an item that stacks to 50 is added as 50, 50 and 20. Each stack the
        // inventory refuses is spawned in front of and above the player, so the reply always
        // reports the full count.
        while (left > 0)
        {
            int k = Mathf.Min(max, left);
            left -= k;
            if (!p.GetInventory().AddItem(it, k))
            {
                UnityEngine.Object.Instantiate(it, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity)
                    .GetComponent<ItemDrop>().SetStack(k);
            }
        }
        return $"gave {n} x {name}";
    }

    // Test command: learns every HF recipe and gives one of each HF item.
    private static void UnlockAll(Terminal.ConsoleEventArgs a)
    {
        var p = Player.m_localPlayer;
        var db = ObjectDB.instance;
        if (p == null || db == null) { Say(a.Context, "no player"); return; }
        Unlocked = true;
        // The known-recipe set is private, so it is reached through a field reference and changed
        // in place; learned counts only names that were not already known.
        var known = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes")(p);
        int learned = 0;
        foreach (var r in db.m_recipes.Where(x => x != null && x.m_item != null && x.name != null && x.name.Contains("HF_")))
        {
            if (known.Add(r.m_item.m_itemData.m_shared.m_name))
            {
                learned++;
            }
        }
        int given = 0;
        foreach (var it in PieceKit.Hooks.AllItems().Where(x => x.GetComponent<ItemDrop>() != null))
        {
            GiveOne(it.name, 1);
            // Counted for every item, including ones GiveOne refused.
            given++;
        }
        Say(a.Context, $"hf_unlockall: {learned} recipes learned, {given} items given");
    }
}
