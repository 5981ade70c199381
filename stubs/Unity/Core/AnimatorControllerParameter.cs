// Stand-in for UnityEngine.AnimatorControllerParameter (engine): one controller parameter.
namespace UnityEngine
{
    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
        public int nameHash => Animator.StringToHash(name);
    }
}
