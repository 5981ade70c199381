namespace Ixrilio.Modules.Knarr
{
    // Which renderers get a render-queue clone over the hold shell's masks.
    public static class HoldFxRules
    {
        // Clone only what is not a clone already, draws at or past the mask's queue, and is carried or at/below the top.
        public static bool NeedsClone(bool carried, float yLocal, float top, int srcQueue, int maskQueue, bool isClone)
        {
            // A mask queue of 0 or less disables cloning. The top is inclusive.
            return !isClone && maskQueue > 0 && srcQueue >= maskQueue && (carried || yLocal <= top);
        }
        public static bool CarriedUsesClones(bool carrierInHold) { return carrierInHold; }

        // Inside the shell a positive queue is used, else the fallback.
        public static int CloneQueue(bool insideShell, int w, int fallback)
        {
            // A queue of 0 or less inside the shell falls back as well.
            if (!insideShell || w <= 0) return fallback;
            return w;
        }
    }
}
