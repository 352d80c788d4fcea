/*
 * After a player's FullReset, clears the extra shield charge and resets the warrior aim and slow
 * components if the player has them. Finally it calls SkillTreeRuntime.Reapply, so skill-tree
 * effects sit on top of the reset state.
 */
using HarmonyLib;
using UnityEngine;

namespace Calvario.RoundsRpgMod
{
    [HarmonyPatch(typeof(Player), "FullReset")]
    internal static class PlayerFullResetPatch
    {
        private static void Postfix(Player __instance)
        {
            ExtraShieldChargeHook.ResetCharge(__instance);
            // Боевые эффекты сбрасываются, компоненты при этом не уничтожаются.
            WarriorAimTracker aim = __instance.GetComponent<WarriorAimTracker>();
            if (aim) aim.Reset();
            WarriorSlowHook slow = __instance.GetComponent<WarriorSlowHook>();
            if (slow) slow.Reset();
            SkillTreeRuntime.Reapply(__instance);
        }
    }
}
