// Stand-in for UnityEngine.Behaviour (engine): the enabled flag with OnEnable/OnDisable.
using System;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        [NonSerialized] internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy || !m_Awoken) return;
                if (value) OnBecameActive();
                else if (m_EnableCalled)
                {
                    m_EnableCalled = false;
                    if (this is MonoBehaviour) EngineLoop.SendMessage(this, "OnDisable");
                }
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
        internal override bool IsEnabledForCalls => m_Enabled;
    }
}
