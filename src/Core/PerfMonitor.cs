using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace Ixrilio.Core
{
  /// <summary>
  /// Measures what the mod costs while the game runs, per module and per method.
  ///
  /// Every Harmony patch that anything applied to a Ixrilio-owned method gets a thin instrumented
  /// prefix/postfix pair around it. Nested Ixrilio patches are each timed on their own (so a module's bar
  /// is everything that is Ixrilio, and the per-method table shows which method is hot), and only the
  /// outermost call on the thread books the bytes (GC.GetAllocatedBytesForCurrentThread, no GC forced).
  ///
  /// Unpatched while off, so it adds nothing. Turn it on with the Overlay or Profiler option,
  /// or hf_perf 30 in the console to sample for 30 seconds. Output goes to the BepInEx log.
  /// </summary>
  public class PerfMonitor : MonoBehaviour
  {
    public static ModOption<bool> Overlay;
    public static ModOption<bool> Profiler;

    private class Bucket
    {
      public string Name;
      public long Ticks;       // this frame
      public long Alloc;
      public int Calls;
      public double AvgMs;     // EMA
      public double MaxMs;     // worst frame
      public double AvgKb;
      public double AvgCalls;
      public long TotalCalls;  // since the last reset (hf_perf, the Profiler report)
      public double TotalMs;
    }
    private static readonly Dictionary<MethodBase, Bucket> byMethod = new Dictionary<MethodBase, Bucket>();
    private static readonly Dictionary<string, Bucket> byModule = new Dictionary<string, Bucket>();
    private static readonly Dictionary<MethodBase, Bucket> methodStats = new Dictionary<MethodBase, Bucket>();

    private static Harmony h;
    private static bool wrapped;
    private static int depth;
    private static int frames;
    private static readonly double tickMs = 1000.0 / Stopwatch.Frequency;

    // Mono and IL2CPP have different preferred ways to read the per-thread allocation counter. Resolve once.
    private static Func<long> allocNow;
    private static long Alloc() => allocNow == null ? 0 : allocNow();
    private static void InitAlloc()
    {
      if (allocNow != null) return;
      // The first call is only a probe. It throws where the per-thread counter isn't supported,
      // and the catch handles that case.
      try { GC.GetAllocatedBytesForCurrentThread(); allocNow = GC.GetAllocatedBytesForCurrentThread; }   // throws where it is not supported (IL2CPP)
      catch { allocNow = () => GC.GetTotalMemory(false); }   // whole-heap fallback: a total, not a rate, but better than 0
    }

    private static float sampleUntil = -1f;   // end of the open hf_perf sample window; -1 when none is open
    private static bool Wanted => (Overlay != null && Overlay.Value) || (Profiler != null && Profiler.Value) || Time.unscaledTime < sampleUntil;

    private static float nextProfile;
    private static int profileFrames;

    private void Update()
    {
      HfCanvas.Tick();   // keep every Ixrilio canvas on the screen Unity is actually drawing to (see HfCanvas)
      // Terminal may not be ready on the first frames. A throw clears cmd so registration is tried
      // again next Update.
      if (!cmd)
      {
        cmd = true;
        try
        {
          new Terminal.ConsoleCommand("hf_perf", "Ixrilio: hf_perf [seconds]  sample per-module cost (default 10 s) and dump it to the log",
            (Terminal.ConsoleEventArgs a) => { float s; Sample(a.Context, a.Args.Length > 1 && float.TryParse(a.Args[1], out s) ? s : 10f); });
        }
        catch { cmd = false; }
      }
      if (Wanted && !wrapped) Wrap();
      else if (!Wanted && wrapped)
      {
        Unwrap();
        // sampleUntil > 0 means an hf_perf window was opened and has now run out. If Overlay or
        // Profiler is still on, Wanted stays true and the dump waits until they are switched off
        // as well.
        if (sampleUntil > 0) { Dump(); sampleUntil = -1f; }   // an hf_perf window just elapsed
      }
    }

    private void LateUpdate()
    {
      if (!wrapped) { if (canvas != null && canvas.activeSelf) canvas.SetActive(false); return; }
      frames++;
      depth = 0;
      foreach (Bucket b in byModule.Values) Roll(b);
      foreach (Bucket b in methodStats.Values) Roll(b);
      if (Overlay != null && Overlay.Value) Draw();
      else if (canvas != null) canvas.SetActive(false);
      if (Profiler != null && Profiler.Value) ProfileTick();
    }

    /// <summary>
    /// The Profiler option writes one summary a minute: the modules' summed average ms/frame plus the worst
    /// individual methods. The method totals are cleared after each report, so every report covers one minute.
    /// </summary>
    private static void ProfileTick()
    {
      profileFrames++;
      // The first tick after wrapping (nextProfile is 0 after Unwrap) only opens the window and
      // clears the totals, so the first report covers a full minute of wrapped frames.
      if (nextProfile <= 0) { nextProfile = Time.unscaledTime + 60; profileFrames = 0; foreach (Bucket b in methodStats.Values) { b.TotalMs = 0; b.TotalCalls = 0; b.MaxMs = 0; } return; }
      if (Time.unscaledTime < nextProfile) return;
      nextProfile = Time.unscaledTime + 60;

      // The frame count is floored at 1 so an empty window can't divide by zero.
      int n = Math.Max(1, profileFrames);
      profileFrames = 0;
      double sum = 0;
      foreach (Bucket b in byModule.Values) sum += b.AvgMs;

      var sb = new StringBuilder();
      sb.Append("[Profiler] last minute, ").Append(n).Append(" frames, Ixrilio ≈ ").Append(sum.ToString("0.000")).Append(" ms/frame. Top methods (avg ms/frame · calls/frame · worst ms):\n");
      foreach (Bucket b in methodStats.Values.OrderByDescending(x => x.TotalMs).Take(10))
        sb.Append("  ").Append(b.Name).Append("  ").Append((b.TotalMs / n).ToString("0.0000")).Append(" · ").Append(((double)b.TotalCalls / n).ToString("0.0")).Append(" · ").Append(b.MaxMs.ToString("0.00")).Append('\n');
      Plugin.Log.LogInfo(sb.ToString().TrimEnd());
      foreach (Bucket b in methodStats.Values) { b.TotalMs = 0; b.TotalCalls = 0; b.MaxMs = 0; }   // a fresh window each minute
    }

    private static float nextText;
    private static bool cmd;

    private static void Roll(Bucket b)
    {
      double ms = b.Ticks * tickMs, kb = b.Alloc / 1024.0;
      // EMA with alpha 0.05, which settles over roughly 20 frames. For example, avg 1.0 ms
      // followed by a 3.0 ms frame gives 1.0*0.95 + 3.0*0.05 = 1.1 ms.
      b.AvgMs = b.AvgMs * 0.95 + ms * 0.05;
      b.AvgKb = b.AvgKb * 0.95 + kb * 0.05;
      b.AvgCalls = b.AvgCalls * 0.95 + b.Calls * 0.05;
      // MaxMs is never lowered here. It goes back to 0 only in ProfileTick and Sample, so "max"
      // means the worst frame since the last reset.
      if (ms > b.MaxMs) b.MaxMs = ms;
      b.TotalMs += ms; b.TotalCalls += b.Calls;
      // Per-frame counters start from zero for the next frame. The per-frame values are read only
      // through the averages and totals rolled above.
      b.Ticks = 0; b.Alloc = 0; b.Calls = 0;
    }

    // ---- Wrap --------------------------------------------------------------

    /// <summary>Which module a Ixrilio type belongs to: its module class's friendly name.</summary>
    private static string ModuleOf(Type t)
    {
      for (Type x = t; x != null; x = x.DeclaringType)
        if (typeof(Module).IsAssignableFrom(x)) return Plugin.Instance?.Modules?.List.FirstOrDefault(mm => mm.GetType() == x)?.DisplayName ?? x.Name;
      string ns = t.Namespace ?? "";
      return ns.EndsWith(".UI") ? "UI (core)" : ns.EndsWith(".Core") ? "Core" : t.Name;
    }

    private static void Wrap()
    {
      InitAlloc();
      wrapped = true;
      h = h ?? new Harmony("modder.ixrilio.perf");
      // The prefix runs first and the postfix last among the patches on a method, so the time covers the
      // original code and the other patches on it.
      var pre = new HarmonyMethod(typeof(PerfMonitor).GetMethod(nameof(Pre), BindingFlags.Static | BindingFlags.NonPublic)) { priority = 800 };
      var post = new HarmonyMethod(typeof(PerfMonitor).GetMethod(nameof(Post), BindingFlags.Static | BindingFlags.NonPublic)) { priority = 0 };
      var hf = new HashSet<MethodBase>();
      var self = typeof(PerfMonitor).Assembly;
      // Every prefix, postfix and finalizer from our assembly on any patched method, the timer's own excepted.
      foreach (var m in HarmonyLib.Harmony.GetAllPatchedMethods().ToList())
      {
        Patches info = HarmonyLib.Harmony.GetPatchInfo(m);
        if (info == null) continue;
        foreach (Patch p in info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
        {
          // Patches owned by our own Harmony id are skipped so the timer's own Pre/Post are never
          // wrapped. That would recurse.
          if (p.PatchMethod.DeclaringType?.Assembly == self && p.owner != h.Id) hf.Add(p.PatchMethod);
        }
      }
      // Plus every Update/LateUpdate/FixedUpdate/OnGUI our own types define, so the plain cost shows even with no patch on it.
      foreach (Type t in SafeTypes(self))
      {
        // Abstract and open generic types are skipped because Harmony can't patch an open generic
        // method. A type's Update defined in a base class is picked up on the base type only,
        // through DeclaredOnly.
        if (!typeof(MonoBehaviour).IsAssignableFrom(t) || t == typeof(PerfMonitor) || t.IsAbstract || t.ContainsGenericParameters) continue;
        foreach (string name in new[] { "Update", "LateUpdate", "FixedUpdate", "OnGUI" })
        {
          MethodInfo mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
          // Methods with no IL body (extern or abstract) can't be patched.
          if (mi != null && mi.GetMethodBody() != null) hf.Add(mi);
        }
      }
      int n = 0;
      foreach (MethodBase m in hf)
      {
        try
        {
          string mod = ModuleOf(m.DeclaringType);
          // Several methods of the same module share one bucket, so the module row sums them all.
          if (!byModule.TryGetValue(mod, out Bucket b)) byModule[mod] = b = new Bucket { Name = mod };
          byMethod[m] = b;
          methodStats[m] = new Bucket { Name = mod + " · " + m.DeclaringType.Name + "." + m.Name };
          h.Patch(m, prefix: pre, postfix: post);
          n++;
        }
        catch (Exception e) { Plugin.Log.LogDebug($"[Perf] can't time {m.DeclaringType?.Name}.{m.Name}: {e.Message}"); }
      }
      Plugin.Log.LogInfo($"[Perf] timing {n} Ixrilio method(s) across {byModule.Count} module(s)");
    }

    private static IEnumerable<Type> SafeTypes(Assembly a)
    {
      try { return a.GetTypes(); }
      catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
    }

    private static void Unwrap()
    {
      wrapped = false;
      nextProfile = 0;
      try { h?.UnpatchSelf(); } catch (Exception e) { Plugin.Log.LogWarning("[Perf] unpatch: " + e.Message); }
      // The module and method buckets are kept so a later Wrap resumes their averages. Clearing
      // byMethod is enough, because Post ignores methods that aren't in it.
      byMethod.Clear();
      Plugin.Log.LogInfo("[Perf] timing off (no wrappers left)");
    }

    // ---- The hooks (hot path: two dictionary lookups, no allocation) -------

    private struct State { public long T, A; public bool Top; }

    private static void Pre(out State __state)
    {
      // Nesting depth is a single static counter shared by every timed method, so only the
      // outermost timed call reads the allocation counter. Nested calls reuse the outer reading
      // and never count the same bytes twice.
      __state.Top = depth++ == 0;
      __state.A = __state.Top ? Alloc() : 0;
      __state.T = Stopwatch.GetTimestamp();
    }

    private static void Post(State __state, MethodBase __originalMethod)
    {
      long dt = Stopwatch.GetTimestamp() - __state.T;
      // Clamped at zero because a prefix can run without its postfix (an exception that skips the
      // postfix), and LateUpdate also resets depth to 0 every frame so one lost postfix can't keep
      // Top false for good.
      depth = Math.Max(0, depth - 1);
      if (__originalMethod == null || !byMethod.TryGetValue(__originalMethod, out Bucket b)) return;
      // The indexer throws on a missing key. It can't miss here, because Wrap always fills
      // methodStats and byMethod for the same method together, and Unwrap clears only byMethod.
      Bucket perMethod = methodStats[__originalMethod];
      perMethod.Calls++;
      perMethod.Ticks += dt;
      b.Calls++;
      // The module bucket only takes time from the outermost call. A Ixrilio patch nested
      // inside another would otherwise add its time to the module twice. Per-method buckets take
      // every call, so their times can add up to more than the module total.
      if (!__state.Top) return;
      // Clamped at zero because the whole-heap fallback can go down when a GC runs between Pre and
      // Post.
      long a = Math.Max(0, Alloc() - __state.A);
      b.Ticks += dt;
      b.Alloc += a;
      perMethod.Alloc += a;
    }

    // ---- Display -----------------------------------------------------------

    private static GameObject canvas;
    private static TextMeshProUGUI label;

    private static void Draw()
    {
      if (canvas == null)
      {
        canvas = new GameObject("HF_PerfOverlay", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
        UnityEngine.Object.DontDestroyOnLoad(canvas);
        // Screen-space overlay with a high sorting order, so it draws above the game's own UI.
        var c = canvas.GetComponent<Canvas>(); c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = 32000;
        var cs = canvas.GetComponent<CanvasScaler>(); cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; cs.referenceResolution = new Vector2(1920, 1080); cs.matchWidthOrHeight = 0.5f;
        HfCanvas.Register(cs);

        var panel = Theme.Rect("Panel", canvas.transform);
        Theme.Place(panel, new Vector2(0, 1), new Vector2(0, 1), new Vector2(12, -12), new Vector2(470, 330));
        panel.pivot = new Vector2(0, 1);
        var img = panel.gameObject.AddComponent<Image>(); img.color = new Color(0.08f, 0.07f, 0.06f, 0.82f); img.raycastTarget = false;
        label = Theme.Label(panel, "", 14, Theme.Text, TextAlignmentOptions.TopLeft);
        label.rectTransform.offsetMin = new Vector2(10, 8); label.rectTransform.offsetMax = new Vector2(-10, -8);
        label.raycastTarget = false;
      }
      if (!canvas.activeSelf) canvas.SetActive(true);
      // The text is rebuilt only twice a second. The table doesn't flicker, and string building
      // stays out of most frames.
      if (Time.unscaledTime < nextText) return;
      nextText = Time.unscaledTime + 0.5f;

      var rows = byModule.Values.OrderByDescending(b => b.AvgMs).Take(14).ToList();
      double total = byModule.Values.Sum(b => b.AvgMs), kb = byModule.Values.Sum(b => b.AvgKb);
      var sb = new StringBuilder();
      sb.Append("<color=#F5CC73>Ixrilio perf</color>  ").Append(total.ToString("0.000")).Append(" ms/frame · ").Append(kb.ToString("0.0")).Append(" KB/frame\n");
      sb.Append("<color=#999180>module                         ms     max    calls  KB</color>\n");
      foreach (Bucket b in rows)
      {
        // Names are cut or padded to 26 characters so the columns line up under the monospace tag.
        string name = b.Name.Length > 26 ? b.Name.Substring(0, 26) : b.Name.PadRight(26);
        sb.Append(name).Append(' ').Append(b.AvgMs.ToString("0.000").PadLeft(6)).Append(' ').Append(b.MaxMs.ToString("0.0").PadLeft(6)).Append(' ').Append(b.AvgCalls.ToString("0").PadLeft(6)).Append(' ').Append(b.AvgKb.ToString("0.0").PadLeft(5)).Append('\n');
      }
      label.text = "<mspace=0.55em>" + sb + "</mspace>";
    }

    private static void Sample(Terminal t, float secs)
    {
      foreach (Bucket b in byModule.Values.Concat(methodStats.Values)) { b.TotalMs = 0; b.TotalCalls = 0; b.MaxMs = 0; }
      frames = 0;
      // The window length is clamped to 1 to 120 seconds, so "hf_perf 0" samples for 1 second.
      sampleUntil = Time.unscaledTime + Mathf.Clamp(secs, 1f, 120f);
      // When the overlay is already on, wrapping is already active and Wanted would never turn
      // false at the window's end. Because of that, the stats since the last reset are dumped at
      // once.
      if (Overlay != null && Overlay.Value) { Dump(); sampleUntil = -1f; }   // already on: nothing will close the window for us
      // The message shows the seconds requested, not the clamped value.
      t?.AddString(sampleUntil > 0 ? $"Ixrilio: sampling for {secs:0} s, results go to the BepInEx log" : "Ixrilio: perf stats written to the BepInEx log");
    }

    private static void Dump()
    {
      int n = frames;
      var sb = new StringBuilder($"[Perf] hf_perf over {Math.Max(1, n)} frame(s) (allocation {(allocNow == null ? "n/a" : "per thread")}):\n");
      sb.Append("module | avg ms/frame | max ms in a frame | calls/frame | KB/frame (EMA)\n");
      // Totals are divided by the frames counted since Sample reset them, giving per-frame
      // averages. KB stays the EMA because allocation has no running total.
      int div = Math.Max(1, n);
      foreach (Bucket b in byModule.Values.OrderByDescending(x => x.TotalMs))
        sb.Append($"  {b.Name,-28} {b.TotalMs / div,8:0.0000} {b.MaxMs,8:0.00} {(double)b.TotalCalls / div,8:0.0} {b.AvgKb,7:0.00}\n");
      sb.Append("top methods:\n");
      foreach (Bucket b in methodStats.Values.OrderByDescending(x => x.TotalMs).Take(25))
        sb.Append($"  {b.Name,-60} {b.TotalMs / div,8:0.0000} ms/frame  {(double)b.TotalCalls / div,8:0.0} calls/frame  max {b.MaxMs:0.00} ms\n");
      sb.Append("disabled modules (no patches applied): " + string.Join(", ", Plugin.Instance.Modules.List.Where(m => !m.Active).Select(m => m.DisplayName)));
      Plugin.Log.LogInfo(sb.ToString());
    }
  }
}
