using System;
using BepInEx.Configuration;

namespace Ixrilio.Core;

// A configurable mod option.
public interface IOption
{
    string Module { get; }          // the config section
    string Key { get; }             // the name in the config file and the UI
    string Description { get; }
    Type Type { get; }
    /// <summary>
    /// The current value as object; its runtime type is expected to match Type.
    /// </summary>
    object Boxed { get; set; }
    object DefaultBoxed { get; }
    bool ServerSynced { get; }
    ConfigEntryBase Entry { get; }  // the underlying ConfigEntry
    /// <summary>
    /// Min and Max mean nothing unless HasRange is true.
    /// </summary>
    float Min { get; }              // valid only when HasRange
    float Max { get; }
    bool HasRange { get; }
    void Reset();
}
