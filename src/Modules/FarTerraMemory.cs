using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Ixrilio.Core;
using Splatform;
using UnityEngine;

namespace Ixrilio.Modules;

// Per-world record of edited terrain zones, keyed by the zone position. Heights (and optionally paint) are sampled
// from the live TerrainComp instances, zones received from the server are merged in, and the whole set is kept in a
// gzip file under the config folder.
static class FarTerraMemory
{
	/// <summary>
	/// Samples per side of a zone, so D always holds 17 × 17 = 289 heights, both when sampled and
	/// when loaded.
	/// </summary>
	private const int S = 17;

	internal sealed class Zone {
		public float Cx, Cz, Ext;  // zone centre and tile extent
		public short[] D;
		/// <summary>
		/// FromServerZone stores the stamp it is given, and a rescan keeps the existing stamp.
		/// </summary>
		public uint Stamp;         // 0 = edited here; else the stamp of the server's edit
		public byte[] P;           // paint samples; null if off/absent
	}

	private static string world;
	private static bool dirtyFile;
	private static float nextScan;
	private static float nextSave;
	internal static int Scanned;
	internal static int FromServer;
	internal static int Forgotten;
	internal static int Evicted;

	private static Dictionary<long, Zone> snap = new Dictionary<long, Zone>();
	private static readonly Dictionary<long, int> lastOps = new Dictionary<long, int>();
	private static readonly Dictionary<long, float> bareSince = new Dictionary<long, float>();

	// Every field through reflection, so a changed name degrades to "Available false" rather than to a broken plugin.
	private static AccessTools.FieldRef<TerrainComp, T> Ref<T>(string n)
	{
		try { return AccessTools.FieldRefAccess<TerrainComp, T>(n); }
		catch (Exception e) { Diag.Quiet("FarTerraMemory:35", e); return null; }
	}

	private static List<TerrainComp> GetInstances()
	{
		try { return AccessTools.Field(typeof(TerrainComp), "s_instances")?.GetValue(null) as List<TerrainComp>; }
		catch (Exception e) { Diag.Quiet("FarTerraMemory:36", e); return null; }
	}

	private static readonly List<TerrainComp> instances = GetInstances();
	private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> hmapF = Ref<Heightmap>("m_hmap");
	private static readonly AccessTools.FieldRef<TerrainComp, int> opsF = Ref<int>("m_operations");
	private static readonly AccessTools.FieldRef<TerrainComp, bool[]> modF = Ref<bool[]>("m_modifiedHeight");
	private static readonly AccessTools.FieldRef<TerrainComp, float[]> levelF = Ref<float[]>("m_levelDelta");
	private static readonly AccessTools.FieldRef<TerrainComp, float[]> smoothF = Ref<float[]>("m_smoothDelta");

	internal static bool Available => instances != null && hmapF != null && opsF != null && modF != null
		&& levelF != null && smoothF != null;

	// Paint is a second, optional layer of the same snapshot.
	private static readonly AccessTools.FieldRef<TerrainComp, bool[]> pmodF = Ref<bool[]>("m_modifiedPaint");
	private static readonly AccessTools.FieldRef<TerrainComp, Color[]> pmaskF = Ref<Color[]>("m_paintMask");
	internal static bool PaintAvailable => pmodF != null && pmaskF != null;
	internal static bool PaintOn = true;

	private static float[] rgbaBuf = new float[0];
	private static readonly HashSet<long> withTc = new HashSet<long>();

	internal static int Count => snap.Count;
	internal static long Bytes { get { long b = 0; foreach (var z in snap.Values) b += 626 + (z.P != null ? 340 : 0); return b; } }
	internal static int Painted { get { int n = 0; foreach (var z in snap.Values) if (z.P != null) n++; return n; } }
	internal static string World => world;
	internal static IEnumerable<Zone> Zones => snap.Values;
	internal static bool TryGet(long k, out Zone z) => snap.TryGetValue(k, out z);

	// Identity of the world save: its name plus its UID.
	private static string WorldKey()
	{
		var z = ZNet.instance;
		if (z == null) return null;
		// A missing world name yields null, which Tick treats as no world: nothing is scanned or
		// saved.
		var n = z.GetWorldName(); if (string.IsNullOrEmpty(n)) return null;
		long u = 0; try { u = z.GetWorldUID(); } catch (Exception e) { Diag.Quiet("FarTerraMemory:51", e); }
		// The UID is written in hex, so name "W" with UID 255 gives "W-ff". A failed UID read
		// leaves it at 0.
		return n + "-" + u.ToString("x");
	}

	internal static void Tick(Vector3 player, int cap, List<Vector2> changed)
	{
		try {
			var w = WorldKey();
			if (w != world) {
				// Saving before world is reassigned writes the pending edits of the old world to
				// its own file, synchronously.
				Save(true);
				world = w;
				Load();
				lastOps.Clear();
				bareSince.Clear();
				nextScan = 0f;
				// Every loaded zone is reported as changed, so consumers redraw the new world's
				// set.
				foreach (var z in snap.Values) changed.Add(new Vector2(z.Cx, z.Cz));
			}
			if (world == null) return;
			if (Time.unscaledTime < nextScan) return;
			// Scans run at most every 2 s of unscaled time, so pausing or time scaling does not
			// stop them.
			nextScan = Time.unscaledTime + 2f;

			if (Available) Scan(changed);

			// Bounded at the shown map (cap): the zones farthest from the player are evicted first.
			if (snap.Count > cap) {
				var ds = new List<(long, float, float)>(snap.Count);
				foreach (var kv in snap) ds.Add((kv.Key, kv.Value.Cx, kv.Value.Cz));
				foreach (var k in FarEditRules.Evict(ds, player.x, player.z, cap)) {
					var z = snap[k];
					snap.Remove(k);
					lastOps.Remove(k);
					changed.Add(new Vector2(z.Cx, z.Cz));
					Evicted++;
				}
				dirtyFile = true;
			}

			// Background saves are throttled to one every 30 s while edits keep coming.
			if (dirtyFile && Time.unscaledTime > nextSave) { nextSave = Time.unscaledTime + 30f; Save(false); }
		} catch (Exception e) {
			Plugin.Log.LogWarning("[Net] distant terrain memory: " + e.Message);
			// After any failure the next scan waits 30 s instead of 2 s.
			nextScan = Time.unscaledTime + 30f;
		}
	}

	private static void Scan(List<Vector2> changed)
	{
		withTc.Clear();
		foreach (var t in instances) {
			if (t == null) continue;
			var hm = hmapF(t);
			var m = modF(t);
			var ld = levelF(t);
			var sd = smoothF(t);
			if (hm == null || m == null || ld == null || sd == null) continue;

			var p = t.transform.position;
			var k = FarEditRules.KeyOf(p.x, p.z);
			int ops = opsF(t);
			withTc.Add(k);

			// An untouched zone keeps its ops count, so this is a comparison rather than a 289-float read.
			if (lastOps.TryGetValue(k, out var prev) && prev == ops) continue;
			lastOps[k] = ops;

			var d = new short[S * S];
			var any = FarEditRules.Sample(m, ld, sd, hm.m_width, d);
			byte[] paint = null;
			if (PaintOn && PaintAvailable) {
				var pm = pmodF(t);
				var pcol = pmaskF(t);
				if (pm != null && pcol != null) {
					// The buffer only grows and is reused across zones; it holds four floats per
					// colour.
					if (rgbaBuf.Length < pcol.Length * 4) rgbaBuf = new float[pcol.Length * 4];
					for (int pn = 0; pn < pcol.Length; pn++) { var q = pcol[pn]; rgbaBuf[pn * 4] = q.r; rgbaBuf[pn * 4 + 1] = q.g; rgbaBuf[pn * 4 + 2] = q.b; rgbaBuf[pn * 4 + 3] = q.a; }
					// Both the writer and the loader require exactly 324 paint bytes.
					paint = new byte[324];
					if (!FarEditRules.SamplePaint(pm, rgbaBuf, hm.m_width, paint)) paint = null;
				}
			}
			bool haveEdit = any || paint != null;

			snap.TryGetValue(k, out var zone);
			if (!haveEdit && zone == null) continue;

			// Identical content is not rewritten, so the counters, the dirty flag and the stamp
			// are left alone.
			if (haveEdit && zone != null && !FarEditRules.Differs(zone.D, d) && !FarEditRules.DiffersPaint(zone.P, paint)) continue;

			if (haveEdit)
				snap[k] = new Zone { Cx = p.x, Cz = p.z, Ext = hm.m_width * hm.m_scale, D = d, P = paint, Stamp = zone != null ? zone.Stamp : 0 };
			else
				snap.Remove(k);
			changed.Add(new Vector2(p.x, p.z)); dirtyFile = true; Scanned++;
		}

		if (snap.Count == 0) { bareSince.Clear(); return; }

		// A remembered zone whose heightmap is loaded without a TerrainComp has lost its edits; it is forgotten
		// once it has stayed bare long enough.
		HashSet<long> withHm = new HashSet<long>();
		foreach (var hm in Heightmap.GetAllHeightmaps()) {
			// Distant LOD heightmaps are skipped.
			if (hm == null || hm.IsDistantLod) continue;
			var p = hm.transform.position;
			var k = FarEditRules.KeyOf(p.x, p.z);
			if (!snap.ContainsKey(k) || withTc.Contains(k)) continue;
			withHm.Add(k);
			if (!bareSince.TryGetValue(k, out var since)) {
				// The first bare sighting only starts the timer, so forgetting is decided on a
				// later scan at the earliest.
				bareSince[k] = Time.unscaledTime;
			} else if (FarEditRules.Forget(true, Time.unscaledTime - since)) {
				snap.Remove(k);
				lastOps.Remove(k);
				bareSince.Remove(k);
				changed.Add(new Vector2(p.x, p.z));
				dirtyFile = true;
				Forgotten++;
			}
		}

		if (bareSince.Count > 0) {
			var gone = new List<long>();
			// Zones no longer seen bare lose their timer, so a later sighting starts it over.
			foreach (var k in bareSince.Keys) if (!withHm.Contains(k)) gone.Add(k);
			foreach (var k in gone) bareSince.Remove(k);
		}
	}

	// Stores a zone received from the server (null heights remove it); returns whether the content changed.
	internal static bool FromServerZone(long k, float cx, float cz, float ext, uint stamp, short[] d, byte[] p = null)
	{
		if (world == null) return false;
		snap.TryGetValue(k, out var have);
		if (d == null) {
			if (have == null) return false;
			snap.Remove(k);
			lastOps.Remove(k);
			dirtyFile = true;
			return true;
		}

		if (!PaintOn) p = null;
		// The same stamp and the same content is a no-op that does not even mark the file dirty.
		if (have != null && have.Stamp == stamp && !FarEditRules.Differs(have.D, d) && !FarEditRules.DiffersPaint(have.P, p)) return false;

		// A change of stamp alone is still stored and saved, but reported as no content change.
		bool contentChanged = have == null || FarEditRules.Differs(have.D, d) || FarEditRules.DiffersPaint(have.P, p);
		// A fresh Zone replaces the old object rather than editing it, so a list already handed to
		// a background write keeps the old values.
		snap[k] = new Zone();
		snap[k].Cx = cx;
		snap[k].Cz = cz;
		snap[k].Ext = ext;
		snap[k].D = d;
		snap[k].Stamp = stamp;
		snap[k].P = p;
		dirtyFile = true;
		FromServer++;
		return contentChanged;
	}

	// Stamps of the remembered zones within the radius of the given point.
	// Radius, not the squared one: it is squared here.
	internal static Dictionary<long, uint> Known(float px, float pz, float radius)
	{
		var known = new Dictionary<long, uint>();
		float r2 = radius * radius;
		foreach (var kv in snap) {
			float dx = kv.Value.Cx - px;
			float dz = kv.Value.Cz - pz;
			if (dx * dx + dz * dz <= r2) known[kv.Key] = kv.Value.Stamp;
		}
		return known;
	}

	internal static void Clear() { Save(true); snap = new Dictionary<long, Zone>(); lastOps.Clear(); bareSince.Clear(); world = null; }

	private static string PathFor(string w)
	{
		// Invalid file-name characters become "_", so "a:b-1f" maps to "a_b-1f".
		var safe = string.Join("_", w.Split(System.IO.Path.GetInvalidFileNameChars()));
		return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Ixrilio", "FarTerrainCache", safe + ".hftc");
	}

	// The zone list is copied first; unless now is set, the file is written on a worker thread.
	internal static void Save(bool now) {
		if (!dirtyFile || world == null) return;
		// The flag is cleared before writing, so edits made during a background write mark the
		// file dirty again.
		dirtyFile = false;
		var path = PathFor(world);
		// The worker enumerates this copy, never the live dictionary.
		var list = new List<Zone>(snap.Values);
		if (now) WriteFile(path, list); else ThreadPool.QueueUserWorkItem(o => WriteFile(path, list));
	}

	private static void WriteFile(string path, List<Zone> list) {
		try {
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
			// Writing to .tmp and then moving it over leaves the previous file intact if writing
			// stops partway.
			var tmp = path + ".tmp";
			using (var fs = System.IO.File.Create(tmp))
			using (var gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Compress))
			using (var w = new System.IO.BinaryWriter(gz)) {
				// v3 adds a per-zone paint block; the loader still reads v2 (no paint).
				w.Write(3);
				w.Write(list.Count);
				foreach (var z in list) {
					w.Write(z.Cx); w.Write(z.Cz); w.Write(z.Ext); w.Write(z.Stamp);
					foreach (var v in z.D) w.Write(v);
					bool hp = z.P != null && z.P.Length == 324;
					// A bool precedes each paint block; paint of any length other than 324 is
					// saved as absent.
					w.Write(hp); if (hp) w.Write(z.P);
				}
			}
			if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
			System.IO.File.Move(tmp, path);
		} catch (Exception e) {
			Plugin.Log.LogWarning("[Net] distant terrain cache save: " + e.Message);
		}
	}

	private static void Load()
	{
		var d = new Dictionary<long, Zone>();
		try {
			if (world != null && System.IO.File.Exists(PathFor(world))) {
				using (var fs = System.IO.File.OpenRead(PathFor(world)))
				using (var gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Decompress))
				using (var r = new System.IO.BinaryReader(gz)) {
					int ver = r.ReadInt32();
					// Any version other than 2 or 3 loads as empty without being treated as
					// broken.
					if (ver == 2 || ver == 3) {
						int n = r.ReadInt32();
						// The count is bounded so a corrupt header cannot drive an enormous read
						// loop.
						if (n < 0 || n > 200000) throw new System.IO.InvalidDataException("bad zone count " + n);
						for (int i = 0; i < n; i++) {
							var z = new Zone { Cx = r.ReadSingle(), Cz = r.ReadSingle(), Ext = r.ReadSingle(), Stamp = r.ReadUInt32(), D = new short[S * S] };
							for (int j = 0; j < z.D.Length; j++) z.D[j] = r.ReadInt16();
							if (ver == 3) {
								if (r.ReadBoolean()) { z.P = r.ReadBytes(324); if (z.P.Length != 324) throw new System.IO.InvalidDataException("short paint"); }
							} else if (z.Stamp != 0) z.Stamp = 2;  // v2 can't tell a host edit from a solo one
							// The key is recomputed from the centre; when two zones share a key,
							// the later one wins.
							d[FarEditRules.KeyOf(z.Cx, z.Cz)] = z;
						}
					}
				}
			}
			if (d.Count > 0) Plugin.Log.LogInfo("[Net] distant terrain: " + d.Count + " remembered edited zone(s) for this world");
		} catch (Exception e) {
			Plugin.Log.LogWarning("[Net] distant terrain cache load (starting empty; the file is kept as .broken): " + e.Message);
			// Zones read before the error are discarded, and the bad file replaces any earlier
			// .broken copy.
			d.Clear();
			try { var p = PathFor(world); if (System.IO.File.Exists(p)) { if (System.IO.File.Exists(p + ".broken")) System.IO.File.Delete(p + ".broken"); System.IO.File.Move(p, p + ".broken"); } }
			catch (Exception x) { Diag.Quiet("FarTerraMemory:206", x); }
		}
		snap = d;
		// A freshly loaded set counts as saved until something changes.
		dirtyFile = false;
	}
}
