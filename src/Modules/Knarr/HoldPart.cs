/*
 * Declares an empty MonoBehaviour with no fields or methods.
 */
using UnityEngine;
using Ixrilio.Core;

namespace Ixrilio.Modules.Knarr
{
    public class HoldPart : MonoBehaviour { }
}
