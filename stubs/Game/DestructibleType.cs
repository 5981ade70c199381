// Stand-in for the game's DestructibleType (game): what kind of thing a hit lands on, as flags.
[System.Flags]
public enum DestructibleType { Default = 1, Tree = 2 }
