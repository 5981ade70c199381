// Stand-in for the game's GlobalKeys (game): the world modifier keys.
public enum GlobalKeys { NoBuildCost, NoCraftCost, NoMap }
