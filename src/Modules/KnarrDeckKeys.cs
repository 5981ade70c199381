/*
 * Two integer keys, each hashed once from a fixed string with the game's stable hash so every
 * process computes the same value.
 */
using System.IO.MemoryMappedFiles;
using System.Reflection.Emit;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
        internal static class KnarrDeckKeys
        {
            internal static readonly int Piece = StringExtensionMethods.GetStableHashCode("hf_kdeck_ship");
            internal static readonly int Host = StringExtensionMethods.GetStableHashCode("hf_kdeck_uid");
        }
}
