/*
 * Clears match-level skill-tree progress when a game mode starts or resets, and reroutes RWF's
 * post-game choices. The Arms Race and RWF StartGame and ResetMatch patches call
 * SkillTreeRuntime.ResetMatch before the original runs. The RWF patches use Prepare to skip
 * patching when the mode type is absent. RWF's Continue and Rematch choices are sent as an RPC
 * through a NetworkingManager.RPC overload found by reflection. Any other choice, and any failure,
 * falls back to the original handler.
 */
using HarmonyLib;
using System;
using System.Reflection;

namespace Calvario.RoundsRpgMod
{
    // Начало новой игры Arms Race сбрасывает прогресс матча.
    [HarmonyPatch]
    internal static class ArmsRaceStartGamePatch
    {
        private static MethodBase TargetMethod()
        {
            Type type = AccessTools.TypeByName("GM_ArmsRace");
            return type == null ? null : AccessTools.Method(type, "StartGame");
        }

        /// <summary>
        /// As a prefix, this clears progress before StartGame sets up the new game.
        /// </summary>
        private static void Prefix() => SkillTreeRuntime.ResetMatch();
    }

    [HarmonyPatch]
    internal static class ArmsRaceResetMatchPatch
    {
        private static MethodBase TargetMethod()
        {
            Type type = AccessTools.TypeByName("GM_ArmsRace");
            return type == null ? null : AccessTools.Method(type, "ResetMatch");
        }

        private static void Prefix() => SkillTreeRuntime.ResetMatch();
    }

    // StartGame режима RWF сбрасывает прогресс только вне идущей игры.
    [HarmonyPatch]
    internal static class RwfStartGamePatch
    {
        private static bool Prepare() =>
            AccessTools.TypeByName("RWF.GameModes.RWFGameMode") != null;

        private static MethodBase TargetMethod() =>
            AccessTools.Method(AccessTools.TypeByName("RWF.GameModes.RWFGameMode"), "StartGame");

        private static void Prefix()
        {
            // A StartGame call made while a game is already playing leaves progress untouched.
            // With no GameManager instance at all, progress is reset.
            if (!GameManager.instance || !GameManager.instance.isPlaying)
                SkillTreeRuntime.ResetMatch();
        }
    }

    // Выбор «Продолжить» или «Реванш» после игры RWF отправляется через NetworkingManager.RPC.
    [HarmonyPatch]
    internal static class RwfGameOverChoicePatch
    {
        private static bool Prepare() => AccessTools.TypeByName("RWF.RoundEndHandler") != null;
        private static MethodBase TargetMethod() =>
            AccessTools.Method(AccessTools.TypeByName("RWF.RoundEndHandler"), "OnGameOverChoose", new[] { typeof(string) });

        private static bool Prefix(string choice)
        {
            string rpc;
            // Matching is exact and case-sensitive. Any other choice string runs the original
            // method unchanged.
            if (choice == "CONTINUE")
                rpc = "Continue";
            else if (choice == "REMATCH")
                rpc = "Rematch";
            else
                return true;

            try
            {
                Type roundEndHandlerType = AccessTools.TypeByName("RWF.RoundEndHandler");
                Type networkingManagerType = AccessTools.TypeByName("UnboundLib.NetworkingManager");
                if (roundEndHandlerType == null || networkingManagerType == null)
                    throw new MissingMethodException("Не найдены обработчик RWF или Unbound NetworkingManager.");

                MethodInfo rpcMethod = null;
                // Only public static methods are scanned. The first one named RPC with parameters
                // (Type, string, object[]) is used, and every other overload is ignored.
                MethodInfo[] methods = networkingManagerType.GetMethods(BindingFlags.Public | BindingFlags.Static);
                for (int index = 0; index < methods.Length; index++)
                {
                    ParameterInfo[] parameters = methods[index].GetParameters();
                    if (methods[index].Name != "RPC" || parameters.Length != 3)
                        continue;
                    if (parameters[0].ParameterType != typeof(Type) ||
                        parameters[1].ParameterType != typeof(string) ||
                        parameters[2].ParameterType != typeof(object[]))
                    {
                        continue;
                    }
                    rpcMethod = methods[index];
                    break;
                }
                if (rpcMethod == null)
                    throw new MissingMethodException("Не найдена совместимая перегрузка NetworkingManager.RPC.");

                // Аргументы RPC: тип обработчика, имя RPC и пустой список параметров.
                rpcMethod.Invoke(null, new object[] { roundEndHandlerType, rpc, new object[0] });
                // Once the RPC has been invoked, the original handler is skipped.
                return false;
            }
            catch (Exception error)
            {
                // Any lookup or invocation error is logged together with the choice, and the
                // original handler then runs instead.
                MainPlugin.PluginLogger?.LogError(
                    "Не удалось обработать выбор RoundsWithFriends '" + choice + "': " + error);
                return true;
            }
        }
    }

    [HarmonyPatch]
    internal static class RwfResetMatchPatch
    {
        private static bool Prepare() =>
            AccessTools.TypeByName("RWF.GameModes.RWFGameMode") != null;

        private static MethodBase TargetMethod() =>
            AccessTools.Method(AccessTools.TypeByName("RWF.GameModes.RWFGameMode"), "ResetMatch");

        /// <summary>
        /// An instance that is not a Behaviour, or has been destroyed, falls through and resets.
        /// Only a live but inactive or disabled one skips both the reset and the original.
        /// </summary>
        private static bool Prefix(object __instance)
        {
            // Неактивный экземпляр режима не сбрасывает матч и не выполняет ResetMatch.
            if (__instance is UnityEngine.Behaviour behaviour && behaviour && !behaviour.isActiveAndEnabled)
                return false;

            // Progress is cleared before the original ResetMatch runs.
            SkillTreeRuntime.ResetMatch();
            return true;
        }
    }
}
