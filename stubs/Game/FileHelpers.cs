// Stand-in for the game's FileHelpers (game): where save files live.
public static class FileHelpers
{
    public enum FileSource { Local }
}
