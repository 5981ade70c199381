// Stand-in for the game's Hoverable (game): what the crosshair shows for an object.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
