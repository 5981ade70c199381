using System.Collections.Generic;
using UnityEngine;

namespace Ixrilio.Modules.Knarr
{
    // Two warm point lights at the model's lantern attach points, plus a soft bounce fill over the hold floor, turned on only while
    // the LOCAL camera is inside this prop's hold volume. No shadows, Important render mode, and a cullingMask without water and
    // terrain; a gentle intensity-only flicker on the lanterns.
    public class KnarrHoldLights : MonoBehaviour
    {
        public const float ExtraIntensity = 0.7f;
        public const float Range = 6f;
        public static readonly Color Warm = new Color(1f, 0.72f, 0.42f);
        // The hold's own bounce: one dim pool fore and aft over the floor.
        public static readonly Color Bounce = new Color(0.95f, 0.82f, 0.66f);
        public const float BounceIntensity = 0.35f;
        public const float BounceRange = 11f;

        static readonly string[] Points = { "attach_lantern_aft", "attach_lantern_fwd" };

        public GameObject[] extras;
        KnarrHoldVolume vol;          // this prop's own volume
        bool started, on;

        static readonly List<KnarrHoldLights> s_live = new List<KnarrHoldLights>();
        static readonly List<KnarrHoldLights> s_pending = new List<KnarrHoldLights>();    // enabled between ticks, to be switched off
        static KnarrHoldLights s_on;
        static bool s_waitLogged;

        void Start() { started = true; Register(); }
        /// <summary>
        /// AddComponent in Build fires OnEnable before extras is assigned, so the first
        /// registration waits for Start.
        /// </summary>
        void OnEnable() { if (started) Register(); }

        void Register()
        {
            vol = GetComponent<KnarrHoldVolume>();
            ZNetView nv = GetComponent<ZNetView>();
            // A prop missing its net view, ZDO, volume or extras never registers.
            if (nv == null || nv.GetZDO() == null || vol == null || extras == null || extras.Length == 0) return;
            // Marking it on makes the next tick's Set(false) actually deactivate the extras
            // instead of returning early.
            on = true;
            if (!s_pending.Contains(this)) s_pending.Add(this);
            if (!s_live.Contains(this)) s_live.Add(this);
        }

        void OnDisable()
        {
            // Unity takes the lights down with the object: drop the entry.
            s_live.Remove(this);
            s_pending.Remove(this);
            // Clearing the holder makes the next Tick pick one again.
            if (s_on == this) s_on = null;
        }

        void Set(bool v)
        {
            if (v == on) return;
            on = v;
            for (int i = 0; i < extras.Length; i++)
                if (extras[i] != null && extras[i].activeSelf != v) extras[i].SetActive(v);
        }

        // Manager tick: the holder is the prop whose volume holds the camera. Pending entries are switched off first, even when
        // nothing is live.
        internal static void Tick(Camera cam)
        {
            if (s_pending.Count > 0)
            {
                for (int i = 0; i < s_pending.Count; i++)
                {
                    KnarrHoldLights l = s_pending[i];
                    // The current holder is skipped so its lights stay on.
                    if (l != null && l != s_on) l.Set(false);
                }
                s_pending.Clear();
            }
            // With no live props or no camera, the current lights go off.
            if (s_live.Count == 0 || cam == null) { if (s_on != null) { s_on.Set(false); s_on = null; } return; }
            Vector3 cp = cam.transform.position;
            GameCamera gc = GameCamera.instance;
            float nearClip = gc != null ? gc.m_nearClipPlaneMax : 0.5f;
            KnarrHoldLights holder = null;
            // The holder gets the lenient test (true); the others must pass the strict one.
            if (s_on != null && s_on.vol != null && s_on.vol.CameraInside(cp, true, nearClip))
                holder = s_on;                                    // hysteresis: don't flip between two props' lights at a boundary
            else for (int i = 0; i < s_live.Count; i++)
            {
                KnarrHoldLights l = s_live[i];
                if (l != null && l.vol != null && l.vol.CameraInside(cp, false, nearClip)) { holder = l; break; }
            }
            // Same holder: nothing to toggle.
            if (holder == s_on) return;
            if (s_on != null) s_on.Set(false);
            s_on = holder;
            if (holder != null) holder.Set(true);
        }

        // Every layer except water and terrain.
        internal static int LanternMask()
        {
            // -1 sets every layer bit; a name not found (NameToLayer returns -1) is skipped.
            int m = -1;
            foreach (string n in new[] { "Water", "WaterVolume", "terrain" })
            {
                int lay = LayerMask.NameToLayer(n);
                if (lay >= 0) m &= ~(1 << lay);
            }
            return m;
        }

        internal static void Build(GameObject go, HfmModel m, Transform root, int layer)
        {
            // No graphics device means no lights are built.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            if (m.Node("attach_lantern") == null)
            { K.Log.LogInfo("[Knarr] hold lanterns: no attach_lantern in the model, no extra lanterns either"); return; }
            // Both points are required. The wait is logged once per session, since the flag is
            // static.
            if (m.Node(Points[0]) == null || m.Node(Points[1]) == null)
            {
                if (!s_waitLogged)
                {
                    s_waitLogged = true;
                    K.Log.LogInfo("[Knarr] hold lanterns: extra lanterns waiting for lantern points (pack has attach_lantern_aft " +
                        (m.Node(Points[0]) != null ? "yes" : "no") + ", attach_lantern_fwd " + (m.Node(Points[1]) != null ? "yes" : "no") +
                        "): none created, main lantern only");
                }
                return;
            }
            int mask = LanternMask();
            List<GameObject> list = new List<GameObject>(2);
            List<string> where = new List<string>(2);
            foreach (string name in Points)
            {
                HfmNode n = m.Node(name);
                Vector3 p = new Vector3(n.Pos[0], n.Pos[1], n.Pos[2]);
                // Named by suffix: aft or fwd.
                GameObject l = new GameObject("hf_lantern_light_" + name.Substring("attach_lantern_".Length));
                l.layer = layer;
                l.transform.SetParent(root, false);
                l.transform.localPosition = p;
                l.AddComponent<HoldPart>();
                Light lt = l.AddComponent<Light>();
                lt.type = LightType.Point;
                lt.range = Range;
                lt.intensity = ExtraIntensity;
                lt.color = Warm;
                lt.shadows = LightShadows.None;
                // ForcePixel is the mode shown as Important.
                lt.renderMode = LightRenderMode.ForcePixel;
                lt.cullingMask = mask;
                LightFlicker fl = l.AddComponent<LightFlicker>();
                fl.m_flickerIntensity = 0.1f;
                fl.m_flickerSpeed = 6f;
                fl.m_movement = 0f;
                fl.m_ttl = 0f;
                fl.m_fadeInDuration = 0f;
                // Lights are created off; Tick switches them on.
                l.SetActive(false);
                list.Add(l);
                where.Add(name + " " + p);
            }
            // Hold bounce pool: fore and aft along the floor, 0.7 of the way up from the floor top to the deck underside.
            // Holds without a floor or with a low deck get none.
            HfmSeal.Frame fr = HfmSeal.HoldFrame(m.Colliders);
            // Example: FloorTop 0 and DeckUnder 2 put the pool at y 1.4; a deck 1 m or less above
            // the floor gets none.
            if (fr.HaveFloor && fr.DeckUnder > fr.FloorTop + 1f)
            {
                // The pools sit at 0.45 of each floor end. Example: FloorZ0 -4 and FloorZ1 4 give
                // z -1.8 and 1.8.
                foreach (float z in new[] { fr.FloorZ0 * 0.45f, fr.FloorZ1 * 0.45f })
                {
                    Vector3 p = new Vector3(0f, fr.FloorTop + (fr.DeckUnder - fr.FloorTop) * 0.7f, z);
                    GameObject b = new GameObject("hf_hold_bounce");
                    b.layer = layer;
                    b.transform.SetParent(root, false);
                    b.transform.localPosition = p;
                    b.AddComponent<HoldPart>();
                    Light bl = b.AddComponent<Light>();
                    bl.type = LightType.Point;
                    bl.range = BounceRange;
                    bl.intensity = BounceIntensity;
                    bl.color = Bounce;
                    bl.shadows = LightShadows.None;
                    bl.renderMode = LightRenderMode.ForcePixel;
                    bl.cullingMask = mask;
                    b.SetActive(false);
                    list.Add(b);
                    where.Add("bounce " + p);
                }
            }
            // extras holds the 2 lanterns plus 0 or 2 bounce lights.
            go.AddComponent<KnarrHoldLights>().extras = list.ToArray();
            K.Log.LogInfo("[Knarr] hold lanterns: +" + list.Count + " extra point lights (2 lanterns + hold bounce fill i" +
                BounceIntensity.ToString("0.00") + " r" + BounceRange.ToString("0") + ") at " + string.Join(", ", where) +
                ": r" + Range.ToString("0") + " i" + ExtraIntensity.ToString("0.0") + " (main 1.0), colour (1.00, 0.72, 0.42), " +
                "no shadows, RenderMode Important, cullingMask 0x" + mask.ToString("X8") +
                " (no Water/WaterVolume/terrain), LightFlicker speed 6 (1-2 Hz) intensity only; " +
                "on only while the local camera is inside this hold (event-driven), else off");
        }
    }
}
