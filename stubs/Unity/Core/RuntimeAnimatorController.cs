// Stand-in for UnityEngine.RuntimeAnimatorController (engine): the clips and parameters an Animator plays with.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimatorControllerParameter> m_Parameters = new List<AnimatorControllerParameter>();
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }
}
