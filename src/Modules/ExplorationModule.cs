using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules;

/// <summary>
/// Map exploration reveal radius factors. A prefix on <c>Minimap.Explore(Vector3, float)</c> scales the radius
/// by one factor while the local player is on a ship and by another on foot. <c>UpdateExplore</c> is patched
/// as a prefix/finalizer pair only to flag the current call, so other callers of <c>Explore</c> are not affected.
/// </summary>
public class ExplorationModule : Module
{
	public override string Name => "Exploration";
	public override string DisplayName => "Wayfinder";
	public override string Description => "Bigger map reveal radius at sea";

	private static ModOption<float> ShipMult = null!, FootMult = null!;
	protected override void BindOptions()
	{
		ShipMult = Options.Bind(Name, "ShipRevealMult", 1.5f, "Map reveal radius multiplier while on a ship",
			false, 1f, 3f);
		FootMult = Options.Bind(Name, "FootRevealMult", 1f, "Map reveal radius multiplier on foot",
			false, 1f, 2f);
	}

	[HarmonyPatch]
	private static class Patches
	{
		private static bool inUpdate;

		[HarmonyPrefix, HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateExplore))]
		private static void Enter() => inUpdate = true;

		/// <summary>
		/// A finalizer rather than a postfix, so the flag is cleared even when UpdateExplore
		/// throws; otherwise it would stay set and every later Explore call would be widened.
		/// </summary>
		[HarmonyFinalizer, HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateExplore))]
		private static void Exit() => inUpdate = false;

		[HarmonyPrefix, HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore),
			new[] { typeof(Vector3), typeof(float) })]
		private static void Radius(ref float radius)
		{
			var p = Player.m_localPlayer;
			// Outside UpdateExplore, or with no local player, the radius is left exactly as given.
			if (!inUpdate || p == null) return;
			// For example, a radius of 100 with ShipMult at 1.5 becomes 150; FootMult at its
			// default of 1 leaves it unchanged.
			radius *= Ship.GetLocalShip() != null ? ShipMult.Value : FootMult.Value;
		}
	}
}
