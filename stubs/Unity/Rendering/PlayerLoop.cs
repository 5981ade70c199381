// Stand-in for UnityEngine.LowLevel.PlayerLoop (engine): keeps the frame loop tree; what is set is what is got back (as copies),
// and the frame loop runs the systems added to its phases.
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

        // The update functions of one phase's systems, in order: part 0 = those before the physics step, 1 = those
        // after it, -1 = all.
        internal static void Run(System.Type phase, int part = -1)
        {
            foreach (PlayerLoopSystem p in loop.subSystemList ?? new PlayerLoopSystem[0])
            {
                if (p.type != phase || p.subSystemList == null) continue;
                bool after = false;
                foreach (PlayerLoopSystem s in p.subSystemList)
                {
                    if (s.type == typeof(FixedUpdate.PhysicsFixedUpdate)) { after = true; continue; }
                    if (part == -1 || (part == 1) == after) s.updateDelegate?.Invoke();
                }
            }
        }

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
