// Stand-in for UnityEngine.Logger (engine): the engine's log writer (named by the plug-in, no member used).
namespace UnityEngine
{
    public class Logger
    {
    }
}
