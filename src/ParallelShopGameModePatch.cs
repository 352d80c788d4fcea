/*
 * Reroutes the card pick in the game modes' start and round-transition coroutines from
 * CardChoice.DoPick to ParallelShop.Run, and hands CardChoice's own pick flow over to the skill
 * tree. TargetMethods yields the MoveNext of each coroutine it can find, and the transpiler
 * rewrites the DoPick call in each one. Awake attaches a NetworkBridge to every CardChoice.
 * StartPick is replaced by a skill-tree pick that grants points on the local picker's machine and
 * broadcasts them. DoPlayerSelect is skipped while such a pick is active.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Calvario.RoundsRpgMod
{
    /// <summary>
    /// Заменяет поочерёдный выбор карт в переходах режимов общим параллельным магазином.
    /// </summary>
    [HarmonyPatch]
    internal static class ParallelShopGameModePatch
    {
        /// <summary>
        /// Resolved once, when the class initialises. The transpiler finds the call site by
        /// comparing each instruction against this method.
        /// </summary>
        private static readonly MethodInfo DoPick =
            AccessTools.Method(typeof(CardChoice), "DoPick");

        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Each mode name is paired with its RoundTransition parameter types because the
            // overload is matched by signature. A mode whose type cannot be found yields nothing.
            foreach (var target in new[]
            {
                (TypeName: "GM_ArmsRace",          RoundTransitionParameters: new[] { typeof(int), typeof(int) }),
                (TypeName: "RWF.GameModes.RWFGameMode", RoundTransitionParameters: new[] { typeof(int[]) }),
            })
            {
                Type type = AccessTools.TypeByName(target.TypeName);
                if (type == null)
                    continue;

                // DoStartGame и RoundTransition — корутины, их IL лежит в MoveNext
                // вложенных классов, поэтому патчим именно MoveNext.
                foreach (MethodInfo outer in new[]
                {
                    AccessTools.DeclaredMethod(type, "DoStartGame", Type.EmptyTypes),
                    AccessTools.DeclaredMethod(type, "RoundTransition", target.RoundTransitionParameters),
                })
                {
                    MethodInfo method = outer == null ? null : AccessTools.EnumeratorMoveNext(outer);
                    if (method != null)
                        yield return method;
                }
            }
        }

        [HarmonyPriority(Priority.Last)]
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = instructions.ToList();
            Type stateMachine = __originalMethod.DeclaringType;
            // The state machine type is nested in the mode class, so its DeclaringType tells which
            // mode the coroutine belongs to.
            bool isRwfMode = stateMachine.DeclaringType.FullName == "RWF.GameModes.RWFGameMode";
            bool isRoundTransition = stateMachine.Name.StartsWith("<RoundTransition>", StringComparison.Ordinal);
            // Arms Race round transitions keep their player list in a state machine field, while
            // RWF round transitions expose winningTeamIDs. DoStartGame needs neither field.
            FieldInfo playersField = !isRwfMode && isRoundTransition
                ? AccessTools.Field(stateMachine, "<players>5__2")
                : null;
            FieldInfo winnersField = isRwfMode && isRoundTransition
                ? AccessTools.Field(stateMachine, "winningTeamIDs")
                : null;
            // Only RWF modes are required to call GetPickOrder. The position of that call marks
            // where the pick order sits on the stack, and the roster capture is inserted right
            // after it.
            int orderIndex = code.FindIndex(instruction =>
                instruction.operand is MethodInfo method && method.Name == "GetPickOrder" &&
                method.DeclaringType.FullName == "RWF.PlayerManagerExtensions");
            int pickIndex = code.FindIndex(instruction => instruction.Calls(DoPick));
            // If any required anchor is missing, the method is returned unchanged and a warning is
            // logged, so that coroutine keeps its normal DoPick behaviour.
            if (pickIndex < 0 ||
                (isRwfMode && (orderIndex < 0 || (isRoundTransition && winnersField == null))) ||
                (!isRwfMode && isRoundTransition && playersField == null))
            {
                MainPlugin.PluginLogger?.LogWarning("Parallel shop could not recognize " + stateMachine.FullName);
                return code;
            }

            // Вызов CardChoice.DoPick заменяется: к уже подготовленным аргументам
            // добавляются state machine и список игроков, затем вызывается ParallelShop.Run.
            List<CodeInstruction> insertion = new List<CodeInstruction>();
            // This chooses the players argument: null for RWF, the state machine's list for Arms
            // Race round transitions, or PlayerManager.instance.players at game start.
            if (isRwfMode)
            {
                insertion.Add(new CodeInstruction(OpCodes.Ldnull));
            }
            else if (isRoundTransition)
            {
                insertion.Add(new CodeInstruction(OpCodes.Ldarg_0));
                insertion.Add(new CodeInstruction(OpCodes.Ldfld, playersField));
            }
            else
            {
                insertion.Add(new CodeInstruction(OpCodes.Ldsfld, AccessTools.Field(typeof(PlayerManager), "instance")));
                insertion.Add(new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(PlayerManager), "players")));
            }
            insertion.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ParallelShop), nameof(ParallelShop.Run))));

            // The DoPick instruction is changed in place to ldarg.0 rather than removed, so any
            // labels on it still hold. DoPick's arguments stay on the stack, followed by the state
            // machine and the players value. Run must therefore accept DoPick's parameters plus
            // these two.
            code[pickIndex].opcode = OpCodes.Ldarg_0;
            code[pickIndex].operand = null;
            code.InsertRange(pickIndex + 1, insertion);

            if (!isRwfMode)
                return code;

            // For RWF, the value returned by GetPickOrder is duplicated. The copy goes to
            // CaptureRoster together with the state machine and either the winning team IDs or
            // null at game start. The original value stays on the stack for the code that follows.
            var capture = new List<CodeInstruction>
            {
                new CodeInstruction(OpCodes.Dup),
                new CodeInstruction(OpCodes.Ldarg_0),
            };
            if (isRoundTransition)
                capture.Add(new CodeInstruction(OpCodes.Ldarg_0));
            capture.Add(isRoundTransition
                ? new CodeInstruction(OpCodes.Ldfld, winnersField)
                : new CodeInstruction(OpCodes.Ldnull));
            capture.Add(new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(ParallelShop), nameof(ParallelShop.CaptureRoster))));
            code.InsertRange(orderIndex + 1, capture);
            return code;
        }
    }

    /// <summary>
    /// Подключает сетевой мост к каждому CardChoice при его создании.
    /// </summary>
    [HarmonyPatch]
    internal static class CardChoiceAwakePatch
    {
        /// <summary>
        /// The bridge is attached as soon as a CardChoice wakes, so it exists before StartPick
        /// runs.
        /// </summary>
        private static MethodBase TargetMethod() => AccessTools.Method(typeof(CardChoice), "Awake");

        private static void Postfix(CardChoice __instance) => NetworkBridge.Ensure(__instance);
    }

    [HarmonyPatch(typeof(CardChoice), "StartPick")]
    internal static class CardChoiceStartPickPatch
    {
        private static bool Prefix(CardChoice __instance, object[] __args)
        {
            // The first two StartPick arguments are unboxed directly as ints: the pick count and
            // the picker id.
            int picks = (int)__args[0];
            int pickerId = (int)__args[1];
            // The original StartPick never runs. BeginPick is called on every machine, but points
            // are added and broadcast only where IsLocalPicker is true for this picker.
            bool applyOnThisMachine = SkillTreeRuntime.IsLocalPicker(pickerId);

            SkillTreeRuntime.BeginPick(__instance, pickerId, picks);
            if (applyOnThisMachine)
            {
                int points = NetworkBridge.EffectivePointsPerShop;
                SkillTreeRuntime.AddPoints(pickerId, points);
                NetworkBridge bridge = NetworkBridge.Ensure(__instance);
                if (bridge)
                {
                    bridge.BroadcastBeginPick(pickerId, picks);
                    bridge.BroadcastPoints(pickerId, points);
                }
                else if (Photon.Pun.PhotonNetwork.InRoom)
                {
                    // Reached only when no bridge could be attached. Outside a Photon room this
                    // case is silent.
                    MainPlugin.PluginLogger.LogError("Не удалось подключить сетевой мост к CardChoice.");
                }
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(CardChoice), "DoPlayerSelect")]
    internal static class CardChoiceDoPlayerSelectPatch
    {
        // Пока активен выбор в древе навыков, стандартный DoPlayerSelect не выполняется.
        private static bool Prefix() => !SkillTreeRuntime.IsPickActive;
    }
}
