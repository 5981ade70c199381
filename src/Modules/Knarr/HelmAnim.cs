using UnityEngine;

namespace Ixrilio.Modules.Knarr
{
    // Spins the deck helm wheel and swings the stern rudder from the ship's
    // rudder value. LateUpdate so it lands after vanilla updates.
    public class HelmAnim : MonoBehaviour
    {
        /// <summary>
        /// A rudder value of 1 turns the wheel 450°, i.e. 1.25 turns.
        /// </summary>
        public const float WheelTurnsDeg = 450f;

        Ship m_ship;
        Transform m_wheel, m_rudder;
        Vector3 m_wAxis, m_rAxis;
        Quaternion m_w0, m_r0;
        float m_v;          // smoothed rudder value
        bool m_ok;

        public void Init(Ship ship, Transform wheel, Vector3 wheelAxisLocal, Transform rudder,
                         Vector3 rudderAxisLocal)
        {
            m_ship = ship; m_wheel = wheel; m_rudder = rudder;
            m_wAxis = wheelAxisLocal; m_rAxis = rudderAxisLocal;
            // Rest rotations are captured here, so the animation is applied relative to the pose
            // at Init.
            if (m_wheel) m_w0 = m_wheel.localRotation;
            if (m_rudder) m_r0 = m_rudder.localRotation;
            // Wheel and rudder are optional. Without a ship, the component stays idle.
            m_ok = m_ship != null;
        }

        void LateUpdate()
        {
            if (!m_ok || m_ship == null) return;
            // Frame-rate independent smoothing of the rudder value.
            float rv = m_ship.GetRudderValue();
            // Exponential smoothing with rate 12/s. At 60 fps about 18% of the gap closes per
            // frame, and about 95% after 0.25 s.
            m_v = Mathf.Lerp(m_v, rv, 1f - Mathf.Exp(-12f * Time.deltaTime));
            // The rudder uses the opposite sign to the wheel, scaled by the ship's own maximum
            // angle.
            if (m_rudder)
                m_rudder.localRotation = m_r0 * Quaternion.AngleAxis(
                    m_ship.m_rudderRotationMax * -m_v, m_rAxis);
            if (m_wheel)
                m_wheel.localRotation = m_w0 * Quaternion.AngleAxis(WheelTurnsDeg * m_v, m_wAxis);
        }
    }
}
