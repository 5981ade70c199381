// Stand-in for the game's SE_Smoke (game): a debuff status effect; only the type is used.

public class SE_Smoke : StatusEffect { }
