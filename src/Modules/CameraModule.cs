/*
 * Raises the game camera's maximum zoom distances on foot and aboard ships, and adds a
 * first-person view, by patching before and after GameCamera.UpdateCamera. Each update the prefix
 * first recomputes and writes the distance caps, then reads the mouse wheel to enter or leave
 * first person. It remembers the game's own caps so RestoreZoom can put them back. While first
 * person is on, the postfix moves the camera to just in front of the player's head, shrinks the
 * head, and applies the configured field of view and a small near clip plane. Static fields carry
 * this state between the patches and the enable/disable hooks, and an exception in either feature
 * sets a flag that keeps only that feature off from then on.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    public class CameraModule : Module
    {
        public override string Name => "Camera";
        public override string DisplayName => "Camera";
        public override string Description => "First-person view and a farther zoom-out (on foot and on ships)";
        public override bool ClientOnly => true;

        static ModOption<bool> FirstPerson, ScrollToFirstPerson, SailZoom;
        static ModOption<float> Fov, SailZoomFactor, SailMaxDist, FootMaxDist;

        /// <summary>
        /// Returns null instead of throwing when the field can't be found, so the readonly refs
        /// below become null rather than failing type initialization; each use of them is guarded.
        /// </summary>
        static AccessTools.FieldRef<GameCamera, float> Ref(string f)
        {
            try { return AccessTools.FieldRefAccess<GameCamera, float>(f); } catch { return null; }
        }
        static AccessTools.FieldRef<GameCamera, Camera> CamRef(string f)
        {
            try { return AccessTools.FieldRefAccess<GameCamera, Camera>(f); } catch { return null; }
        }
        static readonly AccessTools.FieldRef<GameCamera, float> dist = Ref("m_distance");
        static readonly AccessTools.FieldRef<GameCamera, Camera> camRef = CamRef("m_camera");
        static readonly AccessTools.FieldRef<GameCamera, Camera> skyRef = CamRef("m_skyCamera");

        /// <summary>
        /// fpBroken and zoomBroken latch after an exception in their feature; scaledHead and
        /// headScale are the head transform currently shrunk and its original scale.
        /// </summary>
        static bool on, fp, fpBroken, zoomBroken;
        static Transform scaledHead;
        static Vector3 headScale;
        /// <summary>
        /// Time.time until which the player still counts as aboard after the last direct ship
        /// contact.
        /// </summary>
        static float aboardUntil;

        protected override void BindOptions()
        {
            FirstPerson = Options.Bind(Name, "FirstPerson", true, "Allow the first-person view (camera in your head; body and arms stay visible)");
            ScrollToFirstPerson = Options.Bind(Name, "ScrollToFirstPerson", true, "Scrolling in past the closest zoom switches to first person; scrolling out leaves it");
            Fov = Options.Bind(Name, "FirstPersonFov", 75f, "Field of view in first person (vanilla third person is 65)", false, 55f, 100f);
            SailZoom = Options.Bind(Name, "SailingZoom", true, "Zoom the camera further out while you're on a ship");
            SailZoomFactor = Options.Bind(Name, "SailingZoomFactor", 2f, "Maximum camera distance on a ship, as a multiple of normal", false, 1f, 4f);
            SailMaxDist = Options.Bind(Name, "SailingCameraMaxDistance", 12f, "Maximum camera distance (m) while aboard any ship or at the helm (vanilla helm 16, 6 in code). The larger of this and SailingZoomFactor x normal applies, at most 40 m", false, 6f, BoatCeiling);
            FootMaxDist = Options.Bind(Name, "MaxZoomDistance", 16f, "Zoom the camera out further (on foot and on ships): maximum camera distance (m) on foot (vanilla 8)", false, 8f, FootCeiling);
        }

        const float BoatCeiling = 40f, FootCeiling = 30f;
        /// <summary>
        /// NaN means not yet captured: base holds the game's own caps, wrote the values last
        /// written here (used to tell whether the game has changed them since), and effMax the
        /// eased cap.
        /// </summary>
        static float baseMax = float.NaN, baseBoat = float.NaN;
        static float wroteMax = float.NaN, wroteBoat = float.NaN, effMax = float.NaN;
        /// <summary>
        /// Near clip plane as it was before first person forced it to 0.05.
        /// </summary>
        static float baseNear = float.NaN;

        protected override void OnEnable() { on = true; }
        /// <summary>
        /// FOV and near clip are restored before SetFp(false), because that call clears fp, which
        /// gates the restore.
        /// </summary>
        protected override void OnDisable()
        {
            on = false;
            var gc = GameCamera.instance;
            if (fp && gc != null)
            {
                var cam = camRef != null ? camRef.Invoke(gc) : null;
                if (cam != null) { cam.fieldOfView = gc.m_fov; if (!float.IsNaN(baseNear)) cam.nearClipPlane = baseNear; }
                var skyCam = skyRef != null ? skyRef.Invoke(gc) : null;
                if (skyCam != null) skyCam.fieldOfView = gc.m_fov;
            }
            SetFp(false);
            RestoreZoom();
        }
        /// <summary>
        /// True when chat has focus or any overlay that also uses the mouse wheel is open, so
        /// scrolling there doesn't switch views; otherwise falls back to Util.Typing.
        /// </summary>
        static bool Typing()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()
                || global::Hud.IsPieceSelectionVisible() || global::Hud.InRadial()) return true;
            return Util.Typing();
        }
        /// <summary>
        /// Turning first person off also puts back the head's original scale.
        /// </summary>
        static void SetFp(bool v)
        {
            fp = v;
            if (!v && scaledHead != null)
            {
                try { scaledHead.localScale = headScale; } catch { }
                scaledHead = null;
            }
        }
        /// <summary>
        /// Prefers the humanoid Animator's head bone; otherwise uses the helmet attach point's
        /// parent, or the attach point itself, and returns null if neither is found.
        /// </summary>
        static Transform Head(Player p)
        {
            try
            {
                var a = p.GetComponentInChildren<Animator>();
                if (a != null && a.isHuman)
                {
                    var t = a.GetBoneTransform(HumanBodyBones.Head);
                    if (t != null) return t;
                }
            }
            catch { }
            try
            {
                var ve = p.GetComponent<VisEquipment>();
                if (ve != null && ve.m_helmet != null) return ve.m_helmet.parent ?? ve.m_helmet;
            }
            catch { }
            return null;
        }

        static bool logged;
        // Puts the game's own maximum distances back, if they still hold the values written here.
        static void RestoreZoom()
        {
            var c = GameCamera.instance;
            if (c == null) return;
            // Only a cap still equal to the value written here is put back; if the game has set a
            // new value since, that one stays.
            if (!float.IsNaN(baseMax) && c.m_maxDistance == wroteMax) c.m_maxDistance = baseMax;
            if (!float.IsNaN(baseBoat) && c.m_maxDistanceBoat == wroteBoat) c.m_maxDistanceBoat = baseBoat;
            // Clearing everything to NaN makes the next Zoom call capture fresh baselines.
            effMax = wroteBoat = wroteMax = baseBoat = baseMax = float.NaN;
        }

        /// <summary>
        /// True while steering, standing on or attached to a ship, and for 1.5 s after; inside that
        /// window, being in any ship volume extends it. Example: contact ends at t=10, so
        /// aboardUntil is 11.5; still in a ship volume at t=11 moves it to 12.5.
        /// </summary>
        static bool Aboard(Player p)
        {
            bool now = p.GetControlledShip() != null || p.GetStandingOnShip() != null || p.IsAttachedToShip();
            float time = Time.time;
            if (now) { aboardUntil = time + 1.5f; return true; }
            if (time < aboardUntil)
            {
                if (p.InNumShipVolumes > 0) aboardUntil = time + 1.5f;
                return true;
            }
            return false;
        }

        // On foot the cap is m_maxDistance, on a boat m_maxDistanceBoat; both are raised here and eased
        // back down after leaving the ship.
        static void Zoom(GameCamera c, Player p, float dt)
        {
            // A current value that differs from the one last written means the game changed it, so
            // it becomes the new baseline.
            if (float.IsNaN(baseMax) || c.m_maxDistance != wroteMax) baseMax = c.m_maxDistance;
            if (float.IsNaN(baseBoat) || c.m_maxDistanceBoat != wroteBoat) baseBoat = c.m_maxDistanceBoat;
            // Example: baseMax 8, baseBoat 6, MaxZoomDistance 16, SailingCameraMaxDistance 12,
            // factor 2 give foot = 16, boat = max(16, 6) = 16, sail = max(16, min(40, max(12,
            // 32))) = 32.
            float foot = Mathf.Max(baseMax, Mathf.Min(FootMaxDist.Value, FootCeiling));
            float boat = Mathf.Max(foot, baseBoat);
            float sail = Mathf.Max(boat, Mathf.Min(BoatCeiling, Mathf.Max(SailMaxDist.Value, boat * SailZoomFactor.Value)));
            if (!logged)
            {
                logged = true;
                Plugin.Log.LogInfo($"[Camera] game camera max distance {baseMax:0.##} m, on a boat {baseBoat:0.##} m (on foot now {foot:0.##} m, sailing zoom: {sail:0.##} m)");
            }
            bool want = SailZoom.Value && Aboard(p);
            // The eased cap starts at the boat value on the first call.
            if (float.IsNaN(effMax)) effMax = boat;
            // Aboard, the cap jumps straight to the sailing value; otherwise it eases down toward
            // boat at 4 m per second, so 32 to 16 takes 4 s. The dt floor keeps it moving on a
            // zero dt.
            effMax = want ? sail : Mathf.MoveTowards(effMax, boat, 4f * Mathf.Max(dt, 0.001f));
            // While the eased cap is above boat, both caps are raised to it; once within 0.01 m,
            // the foot cap and the game's own boat cap are written instead.
            if (effMax > boat + 0.01f) { wroteMax = c.m_maxDistance = Mathf.Max(foot, effMax); wroteBoat = c.m_maxDistanceBoat = Mathf.Max(baseBoat, effMax); }
            else { wroteMax = c.m_maxDistance = foot; wroteBoat = c.m_maxDistanceBoat = baseBoat; }
        }

        [HarmonyPatch]
        static class Patches
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
            static void Pre(GameCamera __instance, float dt)
            {
                var p = Player.m_localPlayer;
                if (!on || p == null) return;
                if (!zoomBroken)
                {
                    try { Zoom(__instance, p, dt); }
                    catch (Exception ex)
                    {
                        zoomBroken = true;
                        RestoreZoom();
                        Plugin.Log.LogWarning("[Camera] zoom-out off after error: " + ex.Message);
                    }
                }
                // First person depends on the distance field; without it only the zoom part runs.
                if (fpBroken || dist == null) return;
                try
                {
                    // Switching the option off while in first person leaves it.
                    if (!FirstPerson.Value) { if (fp) Leave(__instance); return; }
                    // Mouse wheel = rotate build ghost / repair direction: don't switch views
                    if (Typing() || p.InPlaceMode() && !p.InRepairMode() && p.CanRotatePiece() && p.GetPlacementStatus() != Player.PlacementStatus.NoRayHits) return;
                    float scroll = ZInput.GetMouseScrollWheel();
                    // Scrolling out leaves first person and puts the distance just above the
                    // minimum, so zooming continues from the closest third-person view.
                    if (fp && scroll < 0f)
                    {
                        Leave(__instance);
                        dist.Invoke(__instance) = __instance.m_minDistance + 0.05f;
                    }
                    else if (!fp && ScrollToFirstPerson.Value && scroll > 0f && dist.Invoke(__instance) <= __instance.m_minDistance + 0.01f)
                    {
                        SetFp(true);
                    }
                }
                catch (Exception ex) { Broken(ex); }
            }

            // Leaving first person: put the FOV back
            static void Leave(GameCamera c)
            {
                SetFp(false);
                if (camRef != null)
                {
                    var cam = camRef.Invoke(c);
                    if (cam != null) cam.fieldOfView = c.m_fov;
                }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
            static void Post(GameCamera __instance)
            {
                if (!on || !fp || fpBroken) return;
                try
                {
                    var p = Player.m_localPlayer;
                    // In these states the head is restored but fp stays set, so first person
                    // resumes once they end.
                    if (p == null || p.IsDead() || p.InIntro() || p.InCutscene() || (p.IsAttached() && p.GetAttachCameraPoint() != null))
                    {
                        RestoreHead();
                        return;
                    }
                    var head = Head(p);
                    if (head == null) return;
                    // When the head transform changes, the old one gets its scale back and the new
                    // one's original scale is recorded before it is shrunk.
                    if (scaledHead != head)
                    {
                        RestoreHead();
                        scaledHead = head;
                        headScale = head.localScale;
                    }
                    var rot = __instance.transform.rotation;
                    var look = p.m_eye.transform.forward;
                    look.y = 0f;
                    // Look direction is flattened to the horizontal; looking almost straight up or
                    // down falls back to the body's forward. The eye sits 0.1 m above and 0.12 m
                    // ahead of the head.
                    look = look.sqrMagnitude > 0.001f ? look.normalized : p.transform.forward;
                    var pos = head.position + Vector3.up * 0.1f + look * 0.12f;
                    // Out of the water, the eye is lifted to at least 0.12 m above the liquid
                    // level at that point.
                    if (!SwimTweaksModule.Submerged(p))
                    {
                        float surface = Floating.GetLiquidLevel(pos, 1f, LiquidType.All);
                        if (pos.y < surface + 0.12f) pos.y = surface + 0.12f; // keep the eyes above the surface
                    }
                    __instance.transform.position = pos;
                    __instance.transform.rotation = rot;
                    // Shrink the head almost to nothing rather than to zero
                    head.localScale = headScale * 0.0001f;
                    var c = camRef != null ? camRef.Invoke(__instance) : null;
                    // The near plane is recorded only when it isn't the 0.05 set here, so baseNear
                    // keeps the game's value for OnDisable.
                    if (c != null && c.nearClipPlane != 0.05f) baseNear = c.nearClipPlane;
                    if (c != null) { c.fieldOfView = Fov.Value; c.nearClipPlane = 0.05f; }
                    var sky = skyRef != null ? skyRef.Invoke(__instance) : null;
                    if (sky != null) sky.fieldOfView = Fov.Value;
                    // Keeps the game's zoom distance pinned at its minimum while in first person.
                    dist.Invoke(__instance) = __instance.m_minDistance;
                }
                catch (Exception ex) { Broken(ex); }
            }

            /// <summary>
            /// Same head restore as SetFp(false), but leaves fp set.
            /// </summary>
            static void RestoreHead()
            {
                if (scaledHead != null)
                {
                    try { scaledHead.localScale = headScale; } catch { }
                    scaledHead = null;
                }
            }
            /// <summary>
            /// Latches first person off and restores the head; the zoom part keeps running.
            /// </summary>
            static void Broken(Exception ex)
            {
                fpBroken = true;
                SetFp(false);
                Plugin.Log.LogWarning("[Camera] first person off after error: " + ex.Message);
            }
        }
    }
}
