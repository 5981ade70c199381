// Stand-in for the game's SE_Harpooned (game): a debuff status effect; only the type is used.

public class SE_Harpooned : StatusEffect { }
