using BepInEx.Configuration;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.UI;

// How a feature's choices offer themselves to the user: as plain values (IChoices) or with a label for each
// (IChoiceLabels).
public interface IChoices
{
    /// <summary>
    /// Each element is also a value that can be passed to ChoiceLabel.
    /// </summary>
    object[] Choices { get; }
}

public interface IChoiceLabels
{
    // The label a choice runs under.
    string ChoiceLabel(object v);
}
