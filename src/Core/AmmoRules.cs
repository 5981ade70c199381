using System;

namespace Ixrilio.Core
{
  /// <summary>
  /// Which ammo is active, which one the next shot uses and where a placed
  /// ammo goes. Indices 0..2 are the three ammo slots.
  /// </summary>
  public static class AmmoRules
  {
    public const int Slots = 3;

    /// <summary>A saved choice that isn't one of our three slots is 0.</summary>
    public static int Clamp(string saved)
    {
      // "5", "-1" and text that isn't a number all give 0.
      if (!int.TryParse(saved, out var i) || i < 0 || i >= Slots) return 0;
      return i;
    }

    /// <summary>
    /// Which ammo the next shot should use. active is the saved choice,
    /// has[i] whether ammo i is carried at all and fits[i] whether it also
    /// fits. The chosen type is tried first, then the rest in order; one that
    /// fits wins over one that doesn't.
    /// 0-based, active 0..2. Returns -1 when nothing usable is carried.
    /// </summary>
    public static int Pick(int active, bool[] has, bool[] fits)
    {
      // Active is clamped to 0..2. has and fits must have at least three entries.
      active = Math.Max(0, Math.Min(2, active));
      for (int n = 0; n < Slots; n++)
      {
        int i = (active + n) % Slots; // the chosen type first, then the rest in order
        if (has[i] && fits[i]) return i;
      }
      // A second pass: nothing carried fits, so any carried type will do. With active 1, has
      // {T,F,T} and fits {T,F,F}, the first pass returns 0.
      for (int n = 0; n < Slots; n++)
      {
        int i = (active + n) % Slots;
        if (has[i]) return i;
      }
      return -1;
    }

    /// <summary>
    /// The next ammo: the following type that's carried, skipping ones that
    /// aren't. Stays put when there's nothing to move to.
    /// </summary>
    public static int Next(int active, bool[] has)
    {
      active = Math.Max(0, Math.Min(2, active));
      // n starts at 1, so the current type is tried last, or not at all. From 2 this tries 0, then
      // 1.
      for (int n = 1; n < Slots; n++)
      {
        int i = (active + n) % Slots;
        if (has[i]) return i;
      }
      // Active is returned even if it isn't carried.
      return active;
    }

    /// <summary>
    /// The slot a placed ammo should go into: the slot it already sits in if
    /// that is a valid one, otherwise the first free slot, otherwise the
    /// active one.
    /// </summary>
    public static int PlaceTarget(int active, bool[] has, int alreadyIn)
    {
      if (alreadyIn >= 0 && alreadyIn < Slots) return alreadyIn;
      // This returns the first slot with no ammo in it.
      for (int i = 0; i < Slots; i++) if (!has[i]) return i;
      return Math.Max(0, Math.Min(2, active));
    }
  }
}
