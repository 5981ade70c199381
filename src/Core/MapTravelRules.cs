using System;

namespace Ixrilio.Core;

/// <summary>Server decision for a map-travel request. The host's map switch is authoritative:
/// with the switch off the answer is Off, before the next allowed time it is Cooldown, and a
/// granted answer is what arms the next cooldown.</summary>
public static class MapTravelRules
{
    public enum Answer { Ok, Off, Cooldown }
    public const float AnswerTimeoutSeconds = 3f;
    public const int MaxRemembered = 512;

    public static Answer Decide(bool serverSwitchOn, long nowUnix, long nextAllowedUnix, float cooldownMinutes, out long newNext)
    {
        // newNext stays unchanged unless the request is granted.
        newNext = nextAllowedUnix;
        if (!serverSwitchOn) return Answer.Off;
        if (nowUnix < nextAllowedUnix) return Answer.Cooldown;
        // A negative cooldown counts as zero. For example, now 1000 with 1.5 minutes gives newNext
        // 1090.
        newNext = nowUnix + (long)(Math.Max(0f, cooldownMinutes) * 60f);
        return Answer.Ok;
    }
}
