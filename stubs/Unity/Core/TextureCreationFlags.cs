// Stand-in for UnityEngine.Experimental.Rendering.TextureCreationFlags (engine).
using System;

namespace UnityEngine.Experimental.Rendering
{
    [Flags]
    public enum TextureCreationFlags
    {
        None = 0,
        MipChain = 1
    }
}
