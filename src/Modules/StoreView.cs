using System.Collections.Generic;
using System.Linq;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// A store's kind and its contents view: what the store holds, shown on its shelves. The fill
    /// level picks how many of the store's anchors show an item, those anchors are shared among the
    /// stacks by their totals, and each shows a copy of its item's model in the style the anchor
    /// and the item call for. Hidden with ShowContents off, past ContentsDistance, or while the
    /// module is off.
    /// </summary>
    public class StoreView : MonoBehaviour
    {
        /// <summary>Stores in the world now (the prefab itself never enables).</summary>
        internal static readonly List<StoreView> Live = new List<StoreView>();

        /// <summary>Set on the prefab when it is built; copies carry it along.</summary>
        public StoreRules.Kind Kind;
        private Container c;
        private Transform shown;
        private string shownSig;
        private float next;

        /// <summary>The kind, also when the field did not come along with a copy: then the prefab name says it.</summary>
        internal StoreRules.Kind KindNow => Kind != StoreRules.Kind.None ? Kind : StoreRules.KindOfPrefab(Util.PrefabName(gameObject));

        internal Container C => c != null ? c : (c = GetComponent<Container>());

        /// <summary>Every store re-reads what it shows on its next look.</summary>
        internal static void DirtyAll()
        {
            foreach (StoreView v in Live) if (v != null) { v.shownSig = null; v.next = 0f; }
        }

        private void OnEnable() { if (!Live.Contains(this)) Live.Add(this); shownSig = null; }

        private void OnDisable() => Live.Remove(this);

        private void Update()
        {
            // Twice a second is enough for a shelf.
            if (Time.time < next) return;
            next = Time.time + 0.5f;
            try
            {
                Inventory inv = C != null ? C.GetInventory() : null;
                Camera cam = Camera.main;
                bool show = StorehouseModule.On && StorehouseModule.ShowContents.Value && inv != null && cam != null
                    && Vector3.Distance(cam.transform.position, transform.position) <= StorehouseModule.ContentsDistance.Value;
                string sig = show ? string.Join(",", inv.GetAllItems().Select(i => StoreRules.Of(i).Prefab + "x" + i.m_stack)) + "|" + inv.GetWidth() * inv.GetHeight() : "";
                if (sig == shownSig) return;
                shownSig = sig;
                if (shown != null) Destroy(shown.gameObject);
                shown = null;
                if (show) Fill(inv);
            }
            catch (System.Exception e) { Diag.Quiet("Storehouse:view", e); }
        }

        private void Fill(Inventory inv)
        {
            StoreArt.Look look = StoreArt.Get(KindNow);
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            int level = StoreRules.FillLevel(items.Count, inv.GetWidth() * inv.GetHeight());
            int count = StoreRules.Shown(level, look.Anchors.Count);
            if (count == 0 || ObjectDB.instance == null) return;
            // One total per item, largest share of the anchors first.
            var kinds = items.GroupBy(i => StoreRules.Of(i).Prefab).ToList();
            List<int> plan = StoreRules.Plan(kinds.Select(g => (long)g.Sum(i => i.m_stack)).ToList(), count);
            shown = new GameObject("hf_contents").transform;
            shown.SetParent(transform, false);
            for (int k = 0; k < plan.Count && k < look.Anchors.Count; k++)
            {
                ItemDrop.ItemData it = kinds[plan[k]].First();
                GameObject prefab = ObjectDB.instance.GetItemPrefab(StoreRules.Of(it).Prefab);
                MeshFilter mf = prefab != null ? prefab.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.sharedMesh != null) : null;
                MeshRenderer mr = mf != null ? mf.GetComponent<MeshRenderer>() : null;
                if (mr == null) continue;
                StoreArt.Anchor a = look.Anchors[k];
                Place(mf.sharedMesh, mr.sharedMaterials, a, StoreArt.StyleFor(a, StoreRules.Of(it)), k);
            }
        }

        // One item model on one anchor: turned for its style, scaled to fit the anchor's cell, resting on it.
        private void Place(Mesh mesh, Material[] mats, StoreArt.Anchor a, StoreArt.Style st, int k)
        {
            var go = new GameObject("hf_item_" + k) { layer = gameObject.layer };
            go.transform.SetParent(shown, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            Quaternion r = Quaternion.Euler(0f, a.Yaw, 0f) * (st switch
            {
                StoreArt.Style.Lay => Quaternion.Euler(0f, 0f, 90f),         // on its side
                StoreArt.Style.Hang => Quaternion.Euler(180f, 0f, 0f),       // head down from the rail
                StoreArt.Style.Natural => Quaternion.Euler(0f, k * 47f, 0f), // as it falls, turned a little per slot
                _ => Quaternion.identity,                                    // standing, or mounted facing out
            });
            Vector3 size = r * mesh.bounds.size;
            size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            float fit = Mathf.Min(a.Cell.x / Mathf.Max(size.x, 1e-3f), a.Cell.y / Mathf.Max(size.y, 1e-3f), a.Cell.z / Mathf.Max(size.z, 1e-3f));
            go.transform.localRotation = r;
            go.transform.localScale = Vector3.one * fit;
            // The model's centre goes over the anchor and its lowest point onto it (a hanging one
            // hangs from it).
            Vector3 centre = r * mesh.bounds.center * fit;
            float drop = st == StoreArt.Style.Hang ? -size.y * fit / 2f : size.y * fit / 2f;
            go.transform.localPosition = a.Pos - centre + new Vector3(0f, drop, 0f);
        }
    }
}
