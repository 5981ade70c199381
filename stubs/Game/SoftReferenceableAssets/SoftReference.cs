// Stand-in for the game's SoftReferenceableAssets.SoftReference<T> (game): a reference to an asset that is loaded on demand.
namespace SoftReferenceableAssets
{
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        private readonly T m_asset;
        private bool m_loaded;
        private int m_holds;

        public SoftReference(T asset)
        {
            m_asset = asset;
            m_loaded = false;
            m_holds = 0;
        }

        public bool IsValid => m_asset != null;
        public bool IsLoaded => m_loaded;
        public T Asset => m_loaded ? m_asset : null;

        public void Load() => m_loaded = m_asset != null;
        public void HoldReference() => m_holds++;
    }
}
