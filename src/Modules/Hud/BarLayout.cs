/*
 * The three ways a bar can be arranged, numbered 0 to 2.
 */
namespace Ixrilio.Modules.Hud;

public enum BarLayout
{
    Horizontal = 0,
    Vertical = 1,
    TwoRows = 2,
}
