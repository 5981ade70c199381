// Stand-in for UnityEngine.YieldInstruction (engine): base of the engine's wait objects.
namespace UnityEngine
{
    public class YieldInstruction
    {
    }
}
