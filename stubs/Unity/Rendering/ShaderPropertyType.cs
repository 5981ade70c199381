// Stand-in for UnityEngine.Rendering.ShaderPropertyType (engine): kinds of shader property.
namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4 }
}
