/*
 * Harmony patches on Gun that attach a combat hook when a gun starts and turn a Warrior's attacks
 * into sword swings. Each patch reads the player's class from SkillTreeRuntime progress by
 * playerID. For a Warrior, the DoAttack postfix calls CombatRuntime.Swing, and the BulletInit
 * postfix destroys the spawned projectile. For every other class, the BulletInit postfix applies
 * shooter spread to each bullet.
 */
using HarmonyLib;
using UnityEngine;

namespace Calvario.RoundsRpgMod
{
    [HarmonyPatch(typeof(Gun), "Start")]
    internal static class GunCombatHookPatch
    {
        private static void Postfix(Gun __instance) => GunCombatHook.Attach(__instance);
    }

    [HarmonyPatch(typeof(Gun), "DoAttack")]
    internal static class WarriorAttackActionPatch
    {
        // Атака воина превращается во взмах меча с уроном оружия, умноженным на 15.
        private static void Postfix(Gun __instance, float __2)
        {
            if (!__instance || !__instance.player)
                return;

            if (SkillTreeRuntime.GetProgress(__instance.player.playerID).SelectedClass != PlayerClass.Warrior)
                return;

            // The weapon damage is scaled by 15 and by the call's third argument. For example,
            // damage 0.5 with an argument of 1 gives 7.5. Mathf.Max turns a negative product into
            // 0.
            float damage = Mathf.Max(0f, __instance.damage * 15f * __2);
            CombatRuntime.Swing(__instance, damage);
        }
    }

    [HarmonyPatch(typeof(Gun), "BulletInit")]
    internal static class WarriorProjectileToSlashPatch
    {
        private static void Prefix(Gun __instance, object[] __args, out bool __state)
        {
            __state = __instance && __instance.player &&
                SkillTreeRuntime.GetProgress(__instance.player.playerID).SelectedClass == PlayerClass.Warrior;

            // Для воина пятый аргумент BulletInit сбрасывается в false.
            if (__state && __args != null && __args.Length > 4)
                __args[4] = false;
        }

        private static void Postfix(Gun __instance, GameObject __0, int __1, bool __state)
        {
            if (!__instance || !__instance.player || !__0)
                return;

            // __state comes from the prefix, so the class check runs once, before BulletInit. The
            // postfix then follows that result.
            if (!__state)
            {
                GunCombatHook.ApplyShooterSpread(__instance, __0, __1);
                return;
            }

            // Снаряд воина не нужен и сразу уничтожается.
            if (__0) UnityEngine.Object.Destroy(__0);
        }
    }
}
