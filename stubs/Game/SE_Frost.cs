// Stand-in for the game's SE_Frost (game): a debuff status effect; only the type is used.

public class SE_Frost : StatusEffect { }
