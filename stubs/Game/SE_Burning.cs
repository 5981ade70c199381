// Stand-in for the game's SE_Burning (game): a debuff status effect; only the type is used.

public class SE_Burning : StatusEffect { }
