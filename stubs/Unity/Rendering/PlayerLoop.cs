// Stand-in for UnityEngine.LowLevel.PlayerLoop (engine): keeps the frame loop tree; what is set is what is got back (as copies).
using UnityEngine.PlayerLoop;

namespace UnityEngine.LowLevel
{
    public static class PlayerLoop
    {
        private static PlayerLoopSystem loop = new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                new PlayerLoopSystem { type = typeof(EarlyUpdate), subSystemList = new PlayerLoopSystem[0] },
                new PlayerLoopSystem
                {
                    type = typeof(FixedUpdate),
                    subSystemList = new[] { new PlayerLoopSystem { type = typeof(FixedUpdate.PhysicsFixedUpdate) } }
                },
                new PlayerLoopSystem { type = typeof(PostLateUpdate), subSystemList = new PlayerLoopSystem[0] },
            }
        };

        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(loop);
        public static void SetPlayerLoop(PlayerLoopSystem loop) { PlayerLoop.loop = Copy(loop); }

        private static PlayerLoopSystem Copy(PlayerLoopSystem s)
        {
            if (s.subSystemList != null)
            {
                var subs = new PlayerLoopSystem[s.subSystemList.Length];
                for (int i = 0; i < subs.Length; i++) subs[i] = Copy(s.subSystemList[i]);
                s.subSystemList = subs;
            }
            return s;
        }
    }
}
