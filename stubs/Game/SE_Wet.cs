// Stand-in for the game's SE_Wet (game): a debuff status effect; only the type is used.

public class SE_Wet : StatusEffect { }
