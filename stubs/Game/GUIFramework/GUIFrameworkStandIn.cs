// Stand-in for the game's GUIFramework namespace (game): nothing in it is used; this placeholder lets `using GUIFramework;` compile.
namespace GUIFramework
{
    public static class GUIFrameworkStandIn
    {
    }
}
