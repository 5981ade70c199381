// Stand-in for UnityEngine.Rendering.LocalKeywordSpace (engine): the keyword names a shader declares.
namespace UnityEngine.Rendering
{
    public struct LocalKeywordSpace
    {
        private readonly string[] names;

        internal LocalKeywordSpace(string[] names) { this.names = names; }

        public string[] keywordNames => names ?? new string[0];
    }
}
