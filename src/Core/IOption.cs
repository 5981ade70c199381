/*
 * Describes one config option by module and key, with boxed current and default values, an
 * optional range, server sync and Reset; Mount lists mount choices.
 */
using System;
using BepInEx.Configuration;

namespace Ixrilio.Core
{
    public interface IOption
    {
        string Module { get; }
        string Key { get; }
        string Description { get; }
        Type Type { get; }
        object Boxed { get; set; }
        object DefaultBoxed { get; }
        bool ServerSynced { get; }
        ConfigEntryBase Entry { get; }
        float Min { get; }
        float Max { get; }
        bool HasRange { get; }
        void Reset();
    }
    public enum Mount { None, Wolf, Askvin, Moose, Lox }
}
