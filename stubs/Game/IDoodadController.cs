// Stand-in for the game's IDoodadController (game): marks what a player can control while attached (type only).
public interface IDoodadController
{
}
