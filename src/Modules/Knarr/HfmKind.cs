namespace Ixrilio.Modules.Knarr;

/// <summary>The values of <see cref="HfmCollider.Kind"/>.</summary>
public static class HfmKind
{
    public const int Box = 0;
    public const int Mesh = 1;   // a convex triangle mesh
}
