// Stand-in for UnityEngine.Animator (engine): parameter values by name hash; no animation is played.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();
        internal readonly Dictionary<HumanBodyBones, Transform> m_Bones = new Dictionary<HumanBodyBones, Transform>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool isHuman => m_Bones.Count > 0;
        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController != null ? runtimeAnimatorController.m_Parameters.ToArray() : new AnimatorControllerParameter[0];

        // CRC-32 of the name, as the engine hashes state and parameter names.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (char ch in name ?? "")
            {
                crc ^= (byte)ch;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => m_Bones.TryGetValue(humanBoneId, out var t) ? t : null;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];

        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_Values.TryGetValue(id, out var v) && v is bool b && b;
        public void SetBool(string name, bool value) => m_Values[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_Values[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_Values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetFloat(string name, float value) => m_Values[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_Values[id] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, value);
        public int GetInteger(string name) => m_Values.TryGetValue(StringToHash(name), out var v) && v is int i ? i : 0;
        public void SetInteger(string name, int value) => m_Values[StringToHash(name)] = value;
        public void SetTrigger(string name) => m_Values[StringToHash(name)] = true;
    }
}
