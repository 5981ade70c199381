// Stand-in for UnityEngine.LowLevel.PlayerLoopSystem (engine): one node of the frame loop tree.
using System;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }
}
