// Stand-in for the game's SE_Puke (game): a debuff status effect; only the type is used.

public class SE_Puke : StatusEffect { }
