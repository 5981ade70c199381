// Stand-in for UnityEngine.InputSystem.InputBinding (engine): a control path such as "<Keyboard>/e".
namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        public InputBinding(string path) { this.path = path; }

        public string path { get; set; }
        public string effectivePath => path;
    }
}
