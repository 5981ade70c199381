/*
 * Moves saved options to new defaults once without touching values a player chose. Apply, Legacy
 * and AddNew queue checks, and RunPending runs the queued legacy moves first and then the rest.
 * Each check stores a done flag or a noted list, so later runs do not repeat it, and Legacy calls
 * made after the first RunPending are decided at once.
 */
namespace Ixrilio.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// A development default must never rewrite a player's explicit setting. Only the old
/// shipped value is treated as untouched; every other value is left alone.
/// </summary>
public static class MigrationRules
{
    public enum Step
    {
        None,
        Change,
        Keep
    }

    /// <summary>
    /// Example: alreadyNew wins, so a value already at the target gives None even if stillOld also
    /// matches; otherwise an old value gives Change and anything else gives Keep.
    /// </summary>
    public static Step Legacy(bool stillOld, bool alreadyNew)
        => alreadyNew ? Step.None : stillOld ? Step.Change : Step.Keep;
}

/// <summary>
/// Default-change hooks. The comparisons run once through <see cref="RunPending"/>;
/// a value the player changed is kept because it is no longer at the old default.
/// </summary>
public static class DefaultMigration
{
    public const string Tag = "Audit28a";

    private static readonly List<Action> pending = new();
    private static readonly List<Action> legacy = new();
    private static bool ran;

    public static int Pending => pending.Count + legacy.Count;

    public static void RunPending()
    {
        ran = true;
        // Both queues are copied and cleared before any action runs. Actions queued during the run
        // therefore wait for the next RunPending instead of altering the list being looped over,
        // and legacy moves always come first.
        var todo = new List<Action>(legacy);
        legacy.Clear();
        todo.AddRange(pending);
        pending.Clear();
        foreach (var a in todo)
        {
            // A throwing action does not stop the rest, but all failures share one Diag site, so
            // only the first is logged.
            try { a(); }
            catch (Exception e) { Diag.Once("DefaultMigration.RunPending", e); }
        }
    }

    /// <summary>Queues an action for <see cref="RunPending"/>.</summary>
    public static void Later(Action a)
    {
        if (a != null)
        {
            pending.Add(a);
        }
    }

    public static void Apply<T>(ModOption<T> opt, T oldDefault, string why = "b28a audit")
        => Apply(opt, oldDefault, why, Tag);

    /// <summary>Queues a one-time check that moves the option to its new default if it is still at the old one.</summary>
    public static void Apply<T>(ModOption<T> opt, T oldDefault, string why, string tag)
    {
        if (opt == null)
        {
            return;
        }
        // The done flag is its own option, keyed by the option key plus the tag, with an empty tag
        // falling back to Tag; another tag repeats the check.
        var done = Options.Bind(opt.Module, opt.Key + "_" + (string.IsNullOrEmpty(tag) ? Tag : tag), false,
            $"Internal: the {why} default change was checked once for {opt.Key}", false);
        if (done.Value)
        {
            return;
        }
        // Only the check is queued here; the option's value is read when RunPending runs.
        Later(() => Decide(opt, oldDefault, done, why));
    }

    private static void Decide<T>(ModOption<T> opt, T oldDefault, ModOption<bool> done, string why)
    {
        // Checked again because two Apply calls for the same option and tag can both queue before
        // the first one sets done.
        if (done.Value) { return; }
        var fresh = (T)opt.DefaultBoxed;
        // Example with old default 0.8 and new default 0.6: a saved 0.8 becomes 0.6 and is logged,
        // a saved 0.5 is kept and logged, and a saved 0.6 stays silent; if the new default equals
        // the old one, nothing moves.
        if (AuditRules.AtOldDefault(opt.Value, oldDefault) && !AuditRules.AtOldDefault(fresh, oldDefault))
        {
            opt.Value = fresh;
            Plugin.Log.LogInfo($"[{opt.Module}] {opt.Key}: {oldDefault} -> {fresh} (new default, {why}; was still at the old default)");
        }
        else if (!AuditRules.AtOldDefault(opt.Value, fresh))
        {
            Plugin.Log.LogInfo($"[{opt.Module}] {opt.Key}: kept your setting {opt.Value} (new default {fresh}, {why})");
        }
        // set-but-unchanged: nothing to report
        done.Value = true;
    }

    /// <summary>One-time move of old explicit defaults; a player's custom setting is kept.</summary>
    public static void Legacy<T>(ModOption<bool> flag, string why, Func<T, bool> stillOld, T to,
        params ModOption<T>[] opts)
    {
        // Nothing is queued once the flag is set, so each flag moves its options at most once.
        if (flag == null || flag.Value || opts == null)
        {
            return;
        }
        void Move()
        {
            DecideLegacy(flag, why, stillOld, to, opts);
        }

        if (ran)
        {
            Move();
            return;
        }

        legacy.Add(Move);
    }

    /// <summary>Same as <see cref="Legacy{T}"/>, but decided at once.</summary>
    public static void LegacyNow<T>(ModOption<bool> flag, string why, Func<T, bool> stillOld, T to,
        params ModOption<T>[] opts)
    {
        if (flag == null || flag.Value || opts == null)
        {
            return;
        }
        DecideLegacy(flag, why, stillOld, to, opts);
    }

    private static void DecideLegacy<T>(ModOption<bool> flag, string why, Func<T, bool> stillOld, T to,
        ModOption<T>[] opts)
    {
        if (flag.Value) { return; }
        foreach (var o in opts)
        {
            if (o == null)
            {
                continue;
            }
            var cur = o.Value;
            // stillOld decides whether the current value counts as the old shipped value, and
            // equality with the target decides whether it is already there; a None result logs
            // nothing.
            switch (MigrationRules.Legacy(stillOld(cur), AuditRules.AtOldDefault(cur, to)))
            {
                case MigrationRules.Step.Change:
                    o.Value = to;
                    Plugin.Log?.LogInfo($"[{o.Module}] {o.Key}: {cur} -> {to} (new default, {why}; was still at the old default)");
                    break;
                case MigrationRules.Step.Keep:
                    Plugin.Log?.LogInfo($"[{o.Module}] {o.Key}: kept your setting {cur} (new default {to}, {why})");
                    break;
            }
        }
        flag.Value = true;
    }

    /// <summary>Adds only keys that are absent; never resets an existing layout.</summary>
    public static void AddNew(ModOption<string> noted, IEnumerable<IOption> opts, string why)
    {
        if (noted == null || opts == null)
        {
            return;
        }
        var module = noted.Module;
        // The options are copied now, so later changes to the caller's sequence do not affect the
        // queued note.
        var list = new List<IOption>(opts);
        Later(() => Note(module, list, noted, why));
    }

    private static void Note(string module, List<IOption> opts, ModOption<string> noted, string why)
    {
        var csv = noted.Value ?? "";
        int added = 0, existing = 0;
        foreach (var o in opts)
        {
            if (o == null)
            {
                continue;
            }
            // PanelOpacityRules.NoteNewKey chooses the outcome from whether the key is already
            // noted and whether the value equals its default; other outcomes leave the list
            // unchanged.
            switch (PanelOpacityRules.NoteNewKey(PanelOpacityRules.IsNoted(csv, o.Key), Equals(o.Boxed, o.DefaultBoxed)))
            {
                case PanelOpacityRules.NewKeyNote.Added:
                    added++;
                    Plugin.Log.LogInfo($"[{module}] {o.Key}: added new setting = {o.DefaultBoxed} ({why})");
                    csv = PanelOpacityRules.AddNoted(csv, o.Key);
                    break;
                case PanelOpacityRules.NewKeyNote.Kept:
                    existing++;
                    Plugin.Log.LogInfo($"[{module}] {o.Key}: kept your saved {o.Boxed} ({why})");
                    csv = PanelOpacityRules.AddNoted(csv, o.Key);
                    break;
            }
        }
        // The noted option is written only when some key was added or kept, so an empty pass
        // leaves the saved list as it was.
        if (added + existing > 0)
        {
            noted.Value = csv;
            Plugin.Log.LogInfo($"[{module}] {added} new setting(s) added at their defaults, {existing} saved value(s) kept; nothing overwritten ({why})");
        }
    }
}
