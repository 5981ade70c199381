// Stand-in for the game's VisSlot (game): the equipment slots a character shows.
public enum VisSlot
{
    HandLeft,
    HandRight,
    BackLeft,
    BackRight,
    Chest,
    Legs,
    Helmet,
    Shoulder,
    Utility
}
