// Stand-in for the game's LiquidType (game): kinds of liquid.
public enum LiquidType
{
    Water,
    All
}
