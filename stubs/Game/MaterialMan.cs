// Stand-in for the game's MaterialMan (game): per-object material property blocks (plain).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;
    private Dictionary<int, PropertyContainer> m_blocks = new Dictionary<int, PropertyContainer>();

    private class PropertyContainer
    {
        public List<Renderer> m_assignedRenderers = new List<Renderer>();
        public Dictionary<int, object> m_shaderProperties = new Dictionary<int, object>();

        /// <summary>
        /// Empty here; the game's version writes the stored properties to the renderers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBlock() { }
    }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
