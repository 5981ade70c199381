// Stand-in for the game's ZNetScene (game): the prefab registry by name hash and the live instances of ZDOs around the reference position.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    // The content a world registers (the game ships none here): prefabs with a ZNetView, looked up by name hash.
    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    private readonly List<ZNetView> m_tempRemoved = new List<ZNetView>();
    private float m_createDestroyTimer;

    internal static int ActiveArea
        => ZoneSystem.instance != null ? Mathf.Max(0, ZoneSystem.instance.m_simulationDistance.NearSimulationDistance) : 2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        if (ZDOMan.instance != null) ZDOMan.instance.m_onZDODestroyed += OnZDODestroyed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (ZDOMan.instance != null) ZDOMan.instance.m_onZDODestroyed -= OnZDODestroyed;
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
            if (view != null)
            {
                view.ResetZDO();
                Object.Destroy(view.gameObject);
            }
        m_instances.Clear();
        enabled = false;
    }

    // --- prefabs -------------------------------------------------------------------------------

    public GameObject GetPrefab(int hash)
        => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public int GetPrefabHash(GameObject go) => go.name.GetStableHashCode();

    // --- instances -----------------------------------------------------------------------------

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView known) && known == view) m_instances.Remove(zdo);
    }

    public ZNetView FindInstance(ZDO zdo)
        => m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = zdo != null ? FindInstance(zdo) : null;
        return view != null ? view.gameObject : null;
    }

    public int NrOfInstances() => m_instances.Count;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view == null) return;
        view.ResetZDO();
        Object.Destroy(view.gameObject);
    }

    // --- areas ---------------------------------------------------------------------------------

    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone)
    {
        int area = ActiveArea;
        return Mathf.Abs(zone.x - refCenterZone.x) <= area && Mathf.Abs(zone.y - refCenterZone.y) <= area;
    }

    public static bool InActiveArea(Vector2s zone, Vector3 refPoint) => InActiveArea(zone, ZoneSystem.GetZone(refPoint));

    public static bool InActiveArea(Vector3 point, Vector2s refCenterZone) => InActiveArea(ZoneSystem.GetZone(point), refCenterZone);

    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
        => InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refPoint));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAreaReady(Vector3 point)
    {
        if (ZoneSystem.instance != null && !ZoneSystem.instance.IsActiveAreaLoaded()) return false;
        Vector2s zone = ZoneSystem.GetZone(point);
        var near = new List<ZDO>();
        ZDOMan.instance?.FindSectorObjects(zone, new SimulationDistance(ActiveArea, 0, true), near, null);
        foreach (ZDO zdo in near)
            if (zdo.Type != ZDO.ObjectType.Default && !zdo.Created && GetPrefab(zdo.GetPrefab()) != null) return false;
        return true;
    }

    // --- creating and removing instances --------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_createDestroyTimer += Time.deltaTime;
        if (m_createDestroyTimer >= 1f / 30f)
        {
            m_createDestroyTimer = 0f;
            CreateDestroyObjects();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDestroyObjects()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        SimulationDistance sim = ZoneSystem.instance != null ? ZoneSystem.instance.m_simulationDistance : new SimulationDistance(2, 0, true);
        ZDOMan.instance.FindSectorObjects(zone, sim, m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        int created = 0;
        CreateObjectsSorted(currentNearObjects, 10, ref created);
        CreateDistantObjects(currentDistantObjects, 10, ref created);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        Vector3 refPos = ZNet.instance.GetReferencePosition();
        var pending = new List<ZDO>();
        foreach (ZDO zdo in currentNearObjects)
            if (!zdo.Created)
            {
                zdo.m_tempSortValue = Utils.DistanceSqr(refPos, zdo.GetPosition());
                pending.Add(zdo);
            }
        pending.Sort((x, y) => x.Type != y.Type ? ((int)y.Type).CompareTo((int)x.Type) : Utils.CompareFloats(x.m_tempSortValue, y.m_tempSortValue));
        foreach (ZDO zdo in pending)
        {
            if (created >= maxCreatedPerFrame) break;
            if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneReadyForType(zdo.GetSector(), zdo.Type)) continue;
            if (CreateObject(zdo) != null) created++;
            else if (ZNet.instance.IsServer())
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZLog.Log("Destroyed invalid prefab ZDO:" + zdo.m_uid);
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDistantObjects(List<ZDO> objects, int maxCreatedPerFrame, ref int created)
    {
        foreach (ZDO zdo in objects)
        {
            if (created >= maxCreatedPerFrame) break;
            if (zdo.Created) continue;
            if (CreateObject(zdo) != null) created++;
            else if (ZNet.instance.IsServer())
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZLog.Log("Destroyed invalid predab ZDO:" + zdo.m_uid + "  prefab hash:" + zdo.GetPrefab());
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.StartInit(zdo);
        GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.StartInit(null);
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        byte mark = (byte)(Time.frameCount & 255);
        foreach (ZDO zdo in currentNearObjects) zdo.TempRemoveEarmark = mark;
        foreach (ZDO zdo in currentDistantObjects) zdo.TempRemoveEarmark = mark;
        m_tempRemoved.Clear();
        foreach (ZNetView view in m_instances.Values)
            if (view != null && view.GetZDO() != null && view.GetZDO().TempRemoveEarmark != mark) m_tempRemoved.Add(view);
        foreach (ZNetView view in m_tempRemoved)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            Object.Destroy(view.gameObject);
            if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
            m_instances.Remove(zdo);
        }
    }
}
