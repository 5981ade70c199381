// Stand-in for the game's SE_Poison (game): a debuff status effect; only the type is used.

public class SE_Poison : StatusEffect { }
