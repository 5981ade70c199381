// Stand-in for the game's ZoneSystem (game): 64 m zones loaded around the reference position, global keys, location records, ground heights.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost
    }

    public struct SectorIndex
    {
        public uint Sector;
    }

    public class ZoneLocation
    {
        public string m_name = "";
        public string m_prefabName;
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public bool m_clearArea = true;
        public float m_exteriorRadius = 10f;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    private class ClearArea
    {
        public Vector3 m_center;
        public float m_radius;

        public ClearArea(Vector3 p, float r)
        {
            m_center = p;
            m_radius = r;
        }
    }

    public static ZoneSystem instance;

    public float m_zoneSize = 64f;
    public float m_waterLevel = 30f;
    // The content a world registers: the zone root prefab (may stay null) and the location kinds.
    public GameObject m_zonePrefab;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public bool LocationsGenerated = true;

    internal SimulationDistance m_simulationDistance = new SimulationDistance(2, 2, true);
    private readonly List<object> m_locationPrefabs = new List<object>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();
    private readonly Dictionary<Vector2s, GameObject> m_zones = new Dictionary<Vector2s, GameObject>();
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZNet.instance == null) return;
        Vector3 refPoint = ZNet.instance.GetReferencePosition();
        for (int i = 0; i < 64 && CreateLocalZones(refPoint); i++) { }
    }

    // --- zones -------------------------------------------------------------------------------------

    public static Vector2s GetZone(Vector3 point)
        => new Vector2s(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * 64f, 0f, id.y * 64f);

    public static SectorIndex SectorToIndex(Vector2s sector)
        => new SectorIndex { Sector = ((uint)(ushort)sector.x << 16) | (ushort)sector.y };

    public static SectorIndex GetSectorIndex(Vector3 point) => SectorToIndex(GetZone(point));

    public bool ZonesWithinRadius(Vector2s center, Vector2s zone, int radius, bool ghost = false)
    {
        int dx = zone.x - center.x, dy = zone.y - center.y;
        return m_simulationDistance.IsClassic ? Mathf.Abs(dx) <= radius && Mathf.Abs(dy) <= radius : dx * dx + dy * dy <= radius * radius;
    }

    private bool CreateLocalZones(Vector3 refPoint)
    {
        Vector2s center = GetZone(refPoint);
        if (PokeLocalZone(center)) return true;
        int area = ZNetScene.ActiveArea;
        for (int r = 1; r <= area; r++)
            for (int y = center.y - r; y <= center.y + r; y++)
                for (int x = center.x - r; x <= center.x + r; x++)
                    if ((Mathf.Abs(x - center.x) == r || Mathf.Abs(y - center.y) == r) && PokeLocalZone(new Vector2s(x, y)))
                        return true;
        return false;
    }

    /// <summary>
    /// Only the optional root prefab is placed, and the zone counts as generated at once; the
    /// game's class also builds the zone's terrain, locations and vegetation.
    /// </summary>
    private bool PokeLocalZone(Vector2s zoneID)
    {
        if (m_zones.ContainsKey(zoneID)) return false;
        GameObject root = m_zonePrefab != null ? Instantiate(m_zonePrefab, GetZonePos(zoneID), Quaternion.identity) : null;
        m_zones[zoneID] = root;
        m_generatedZones.Add(zoneID);
        return true;
    }

    private bool IsZoneGenerated(Vector2s zoneID) => m_generatedZones.Contains(zoneID);

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    public bool IsZoneLoaded(Vector2s zoneID) => m_zones.ContainsKey(zoneID);

    public bool IsZoneReadyForType(Vector2s zoneID, ZDO.ObjectType type) => IsZoneLoaded(zoneID);

    public bool IsActiveAreaLoaded()
    {
        if (ZNet.instance == null) return false;
        Vector2s center = GetZone(ZNet.instance.GetReferencePosition());
        int area = ZNetScene.ActiveArea;
        for (int y = center.y - area; y <= center.y + area; y++)
            for (int x = center.x - area; x <= center.x + area; x++)
                if (!m_zones.ContainsKey(new Vector2s(x, y))) return false;
        return true;
    }

    // --- locations ---------------------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetLocationPrefabLifetime() => 5;

    private bool PokeCanSpawnLocation(ZoneLocation location, bool isFirstSpawn) => location != null;

    private void PlaceLocations(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        if (!m_locationInstances.TryGetValue(zoneID, out LocationInstance li) || li.m_placed) return;
        GameObject prefab = li.m_location != null && li.m_location.m_prefabName != null && ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab(li.m_location.m_prefabName) : null;
        if (prefab != null) spawnedObjects.Add(Instantiate(prefab, li.m_position, Quaternion.identity, parent));
        li.m_placed = true;
        m_locationInstances[zoneID] = li;
    }

    /// <summary>
    /// Spawns nothing, unlike the game's class, which places the zone's vegetation.
    /// </summary>
    private void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
    }

    // --- ground --------------------------------------------------------------------------------------

    public float GetGroundHeight(Vector3 p)
        => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;

    /// <summary>
    /// Heights come from the world generator, or 0 without one, rather than from a ray cast against
    /// terrain as in the game's class; true means the zone is loaded or a generator exists.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return IsZoneLoaded(p) || WorldGenerator.instance != null;
    }

    /// <summary>
    /// heightMargin is ignored and solid height is the ground height here, while the game's class
    /// also hits solid objects above the terrain.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) => GetGroundHeight(p, out height);

    public bool FindFloor(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return height <= p.y && (IsZoneLoaded(p) || WorldGenerator.instance != null);
    }

    // --- global keys -------------------------------------------------------------------------------

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());

    /// <summary>
    /// Changes only this instance's key set and ignores canSaveToServerOptionKeys; the game's class
    /// sends the change to the server by a routed call.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GlobalKeyAdd(string keyStr, bool canSaveToServerOptionKeys = true)
    {
        m_globalKeys.Add(keyStr.ToLowerInvariant());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GlobalKeyRemove(string keyStr, bool canSaveToServerOptionKeys = true)
    {
        m_globalKeys.Remove(keyStr.ToLowerInvariant());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearGlobalKeys()
    {
        m_globalKeys.Clear();
    }
}
