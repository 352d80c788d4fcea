/*
 * Patches damage, blocking and input to apply skill-tree defence and warrior combat effects. The
 * CallTakeDamage prefix scales incoming damage and rolls evasion outside the shield window.
 * Through __state it tells the postfix when a sword hit got past the block, and the postfix then
 * applies the warrior slow. GetSlow strengthens the movement slow for slowed players. The Block
 * patches extend IsBlocking by the personal window, spend extra shield charges in TryBlock and
 * make Short-sword warriors dash on a default block.
 */
using HarmonyLib;
using UnityEngine;

namespace Calvario.RoundsRpgMod
{
    [HarmonyPatch(typeof(HealthHandler), "CallTakeDamage")]
    internal static class GeneralDefensePatch
    {
        private static bool Prefix(CharacterData ___data, ref Vector2 __0, out bool __state)
        {
            __state = false;
            Player target = ___data ? ___data.player : null;
            // Hits with a zero damage vector, or with no player behind the data, pass through with
            // no scaling and no evasion roll.
            if (!target || __0.sqrMagnitude <= 0f)
                return true;

            Block block = ___data.block;
            // Базовое окно щита 0.3 с плюс личное продление; внутри него
            // уклонение не проверяется.
            float shieldActionTime = 0.3f + SkillTreeRuntime.GetShieldActionExtension(target.playerID);
            // For example, an extension of 0.2 gives a 0.5 s window. A hit 0.4 s after blocking is
            // scaled and passed on without an evasion roll.
            if (block && block.sinceBlock < shieldActionTime)
            {
                __0 = __0 * SkillTreeRuntime.GetDamageTakenMultiplier(target.playerID);
                return true;
            }

            // On a successful evasion the hit is dropped. __state stays false, so the postfix does
            // nothing.
            if (Random.value < SkillTreeRuntime.GetEvasionChance(target.playerID))
                return false;

            __0 = __0 * SkillTreeRuntime.GetDamageTakenMultiplier(target.playerID);
            // __state is true only for a hit that reached the player while no block was active.
            __state = !block || !block.IsBlocking();
            return true;
        }

        private static void Postfix(CharacterData ___data, GameObject __2, Player __3, bool __state)
        {
            // The third argument must be an object carrying SwordVisual, and the fourth argument
            // is taken as the attacking player.
            if (!__state || !__3 || !__2 || !__2.GetComponent<SwordVisual>())
                return;

            // Замедление воина применяется только к попаданиям мечом мимо блока.
            CombatRuntime.ApplyWarriorSlow(__3, ___data.player);
        }
    }

    [HarmonyPatch(typeof(CharacterStatModifiers), "GetSlow")]
    internal static class WarriorSlowMovementPatch
    {
        private static void Postfix(CharacterData ___data, ref float __result)
        {
            // Only 65% of the remaining speed share (1 - slow) is kept, and the slow is capped at
            // 0.9. For example, a slow of 0 becomes 0.35 and a slow of 0.5 becomes 0.675.
            if (___data && WarriorSlowHook.IsActive(___data.player))
                __result = Mathf.Min(0.9f, 1f - (1f - __result) * 0.65f);
        }
    }

    [HarmonyPatch(typeof(Block), "IsBlocking")]
    internal static class ExtendedShieldActionPatch
    {
        // IsBlocking продлевается на личное окно действия щита.
        private static void Postfix(Block __instance, ref bool __result)
        {
            if (!__instance || __result)
                return;

            Player player = __instance.GetComponentInParent<Player>();
            if (!player)
                return;

            float shieldActionTime = 0.3f + SkillTreeRuntime.GetShieldActionExtension(player.playerID);
            // This uses the same 0.3 s plus extension window as the damage prefix. A negative
            // sinceBlock never counts as blocking.
            if (__instance.sinceBlock >= 0f && __instance.sinceBlock < shieldActionTime)
                __result = true;
        }
    }

    [HarmonyPatch(typeof(Block), "TryBlock")]
    internal static class ExtraShieldChargePatch
    {
        /// <summary>
        /// The return value of TryUseExtraCharge decides whether the original TryBlock runs.
        /// </summary>
        private static bool Prefix(Block __instance) => ExtraShieldChargeHook.TryUseExtraCharge(__instance);
    }

    [HarmonyPatch(typeof(Block), "RPCA_DoBlock")]
    internal static class WarriorBlockDashPatch
    {
        // Рывок даёт только обычный активный блок (BlockTriggerType.Default).
        private static void Postfix(CharacterData ___data, bool __0, BlockTrigger.BlockTriggerType __2, bool __4)
        {
            // The first argument must be true and the fifth false. The dash also needs a Warrior
            // with the Short subclass chosen and warrior_short_dash at level 1 or higher.
            if (!__0 || __4 || __2 != BlockTrigger.BlockTriggerType.Default || !___data || !___data.player)
                return;

            Player player = ___data.player;
            PlayerProgress progress = SkillTreeRuntime.GetProgress(player.playerID);
            if (progress.SelectedClass == PlayerClass.Warrior && progress.WarriorSubclassChosen &&
                progress.SwordStyle == WarriorSwordStyle.Short &&
                progress.GetLevel(UpgradeTree.Class, "warrior_short_dash") > 0)
            {
                WarriorMovement.DashFromShield(player);
            }
        }
    }

    [HarmonyPatch(typeof(GeneralInput), "Update")]
    internal static class WarriorArmRotationPatch
    {
        // После GeneralInput.Update прицел уже обновлён.
        private static void Postfix(CharacterData ___data)
        {
            if (___data && ___data.player)
                CombatRuntime.UpdateWarriorArmAim(___data.player);
        }
    }
}
