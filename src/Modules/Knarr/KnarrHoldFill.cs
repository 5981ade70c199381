/*
 * Eases a global warm ambient lift in and out while the camera sits inside a live hold volume, and
 * restores the game's ambient afterwards. Tick picks the volume and moves the weight; AfterEnv
 * then reads the ambient the game just wrote, stores it, writes a warmer mix and marks it applied.
 * Reset, Watch and the scene-unload hook put the stored ambient back, but only if the written
 * colour is still in place. GameAmbient and FixLightLevel let other code see or use the game's own
 * values while the lift is applied.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Ixrilio.Modules.Knarr
{
    // Warmer ambient while the local camera is inside the hold. One global ambient tweak, no lights or shadows, faded out once the
    // camera leaves (stealth unaffected).
    // The target luminance is the game ambient's x1.25, at least 0.16 and at most 0.12 above the game's, along the lantern hue.
    internal static class KnarrHoldFill
    {
        const float FloorLum = 0.16f;
        const float Lift = 1.25f;
        const float MaxLift = 0.12f;
        const float FadePerSecond = 2f;
        /// <summary>
        /// The fill counts as unticked once more than this many frames pass without Tick: a tick at
        /// frame 100 makes frame 103 stale.
        /// </summary>
        const int StaleFrames = 2;

        static readonly Color Warm = new Color(1f, 0.72f, 0.42f);
        /// <summary>
        /// Luminance is linear in the colour, so scaling Warm by targetLum / warmLum gives a colour
        /// of exactly targetLum.
        /// </summary>
        static readonly float warmLum = Lum(Warm);
        static readonly int sAmbient = Shader.PropertyToID("_AmbientColor");

        static KnarrHoldVolume cur;
        static float w;
        static bool logged, hooked, applied;
        static Color gameAmb;       // the ambient the game set before our write
        static Color written;       // what we wrote
        /// <summary>
        /// Starting far back makes Stale true from the first frame until Tick first runs.
        /// </summary>
        static int tickFrame = -100;

        static float Lum(Color c) { return 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b; }

        internal static float Weight { get { return w; } }

        // The game's own ambient, even while the fill is applied.
        internal static Color GameAmbient
        {
            get
            {
                // If the ambient no longer matches what was written, the game has overwritten it
                // since, so the live value is the game's own.
                if (!applied || RenderSettings.ambientLight != written) return RenderSettings.ambientLight;
                return gameAmb;
            }
        }

        static bool Stale { get { return Time.frameCount - tickFrame > StaleFrames; } }

        internal static void Tick(Camera cam)
        {
            // Stamped before any early exit, so even a tick that finds nothing keeps the fill from
            // counting as stale.
            tickFrame = Time.frameCount;
            bool inside = false;
            if ((K.HoldWarmth != null ? K.HoldWarmth.Value : 0f) > 0f && cam != null && KnarrHoldVolume.LiveCount > 0)
            {
                Vector3 cp = cam.transform.position;
                GameCamera gc = GameCamera.instance;
                float nearClip = gc != null ? gc.m_nearClipPlaneMax : 0.5f;
                // The current volume is tested with the other flag value than new candidates, so
                // the camera is not dropped at a boundary it just crossed.
                if (cur != null && cur.isActiveAndEnabled && cur.CameraInside(cp, true, nearClip))
                    inside = true;                                  // hysteresis on the current volume
                else
                {
                    cur = null;
                    List<KnarrHoldVolume> live = KnarrHoldVolume.Live;
                    for (int i = 0; i < live.Count; i++)
                    {
                        KnarrHoldVolume v = live[i];
                        if (v != null && v.CameraInside(cp, false, nearClip)) { cur = v; inside = true; break; }
                    }
                }
            }
            else cur = null;
            float target = inside ? 1f : 0f;
            // With FadePerSecond 2 a full fade in or out takes half a second of unscaled time, so
            // it is not slowed by the game's time scale.
            if (w != target) w = Mathf.MoveTowards(w, target, Time.unscaledDeltaTime * FadePerSecond);
        }

        // Without ticks the fill is dropped.
        internal static void Watch()
        {
            if (applied || w > 0f)
            {
                // Reset with null restores the ambient without writing a log line.
                if (Stale) Reset(null);
            }
        }

        internal static void Reset(string why)
        {
            // The stored ambient is put back only while our colour is still in place, so a newer
            // write by the game is left alone.
            if (applied && RenderSettings.ambientLight == written)
            {
                RenderSettings.ambientLight = gameAmb;
                Shader.SetGlobalColor(sAmbient, gameAmb);
            }
            if (why != null && (applied || w > 0f))
                K.Log.LogInfo("[Knarr] hold warm fill: game ambient restored (" + why + ")");
            applied = false;
            w = 0f;
            cur = null;
        }

        internal static void Hook()
        {
            if (hooked) return;
            hooked = true;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        internal static void Unhook(string why)
        {
            if (hooked)
            {
                hooked = false;
                SceneManager.sceneUnloaded -= OnSceneUnloaded;
            }
            Reset(why);
        }

        static void OnSceneUnloaded(Scene s)
        {
            try { Reset("scene unloaded"); }
            catch (Exception e) { Ixrilio.Core.Diag.Quiet("KnarrHoldFill.SceneUnloaded", e); }
        }

        // After the game's environment wrote the ambient: lift it toward the warm target by the fill weight.
        internal static void AfterEnv()
        {
            // Cleared first, so a frame that skips the write leaves no stale claim for GameAmbient
            // or FixLightLevel.
            applied = false;
            if (w > 0f && Stale) { w = 0f; cur = null; }
            if (w <= 0f || K.HoldWarmth == null) return;
            float k = Mathf.Clamp01(K.HoldWarmth.Value) * w;
            if (k <= 0f) return;
            Color amb = RenderSettings.ambientLight;
            float lum = Lum(amb);
            // Examples: luminance 0.1 gives max(0.125, 0.16) = 0.16, under the cap 0.22; 0.6 gives
            // 0.75, capped to 0.72.
            float targetLum = Mathf.Min(Mathf.Max(lum * Lift, FloorLum), lum + MaxLift);
            Color target = Warm * (targetLum / warmLum);
            Color c = Color.Lerp(amb, target, k);
            // Only the colour is blended; the game's alpha is kept.
            c.a = amb.a;
            RenderSettings.ambientLight = c;
            Shader.SetGlobalColor(sAmbient, c);
            // Stored on every write, so Reset and GameAmbient use the game's value from this
            // frame.
            gameAmb = amb;
            written = c;
            applied = true;
            if (!logged && w >= 1f)
            {
                logged = true;
                K.Log.LogInfo(string.Format("[Knarr] hold warm fill: ambient ({0:0.000}, {1:0.000}, {2:0.000}) -> ({3:0.000}, {4:0.000}, {5:0.000}) ",
                        amb.r, amb.g, amb.b, c.r, c.g, c.b) +
                    string.Format("(HoldWarmth {0:0.##}; target luminance {1:0.000}, lantern hue); only while the camera is in a hold, no light/shadow cost, stealth unaffected",
                        K.HoldWarmth.Value, targetLum));
            }
        }

        // Keeps the light level the game computes from the ambient unchanged by the fill.
        internal static void FixLightLevel(ref float level)
        {
            if (!applied || RenderSettings.ambientLight != written) return;
            // Takes away the ambient intensity times the grayscale rise between the written and
            // the game's colour.
            level -= RenderSettings.ambientIntensity * (written.grayscale - gameAmb.grayscale);
        }
    }
}
