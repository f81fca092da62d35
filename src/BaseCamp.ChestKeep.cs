using System;
using HarmonyLib;

namespace BaseCamp
{
    /// <summary>The tent's chest kept from the game's far-item rule, so a packed tent set down far
    /// away is still there when you come back for it.</summary>
    internal static class TentChestKeep
    {
        /// <summary>When set, the game's rule applies to the chest as to any item.</summary>
        internal static bool Off;

        internal static string Patch(Harmony h)
        {
            var far = AccessTools.Method(typeof(ShipItem), "FarAway", Type.EmptyTypes);
            if (far == null) throw new Exception("the game's ShipItem.FarAway not found");
            h.Patch(far, prefix: new HarmonyMethod(typeof(TentChestKeep), nameof(BeforeFarAway)));
            return "the tent's chest kept from the game's far-item rule (it stays where it was set down, however far you go)";
        }

        private static bool BeforeFarAway(ShipItem __instance)
        {
            return Off || __instance == null || __instance.GetComponent<TentPackageMark>() == null;
        }
    }
}
