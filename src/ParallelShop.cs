/*
 * Replaces the native card pick with a shop phase that all players use at the same time.
 * CaptureRoster records, for each pick iterator, the players whose team did not win. Run reuses
 * that record, sets up CardChoice and, on its first call for the iterator, assigns a new id.
 * Offline it opens the shop directly; online it waits until the host's RPC reaches Open. It then
 * waits while the pick lasts and clears ActiveId at the end. Reset bumps a generation counter,
 * which makes coroutines from an earlier match exit.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Calvario.RoundsRpgMod
{
    internal static class ParallelShop
    {
        /// <summary>
        /// State for one pick iterator: the captured roster, and whether Run has already started a
        /// shop for it.
        /// </summary>
        private sealed class PickPhase
        {
            internal List<Player> Roster;
            internal bool Started;
        }

        /// <summary>
        /// Keyed weakly by the iterator, so a second Run on the same iterator finds the same
        /// record.
        /// </summary>
        private static readonly ConditionalWeakTable<object, PickPhase> Phases = new ConditionalWeakTable<object, PickPhase>();
        private static readonly FieldInfo PickerTypeField = AccessTools.Field(typeof(CardChoice), "pickerType");
        /// <summary>
        /// _nextId issues shop ids, _lastOpenedId is the highest id opened so far, and
        /// _matchGeneration grows with every Reset.
        /// </summary>
        private static int _nextId, _lastOpenedId, _matchGeneration;
        internal static int ActiveId { get; private set; }

        internal static void CaptureRoster(List<Player> roster, object iterator, int[] winners)
        {
            // With null winners every non-null player is kept. Otherwise players whose teamID
            // appears in winners are dropped.
            Phases.GetValue(iterator, _ => new PickPhase()).Roster = roster.Where(player =>
                player && (winners == null || !winners.Contains(player.teamID))).ToList();
        }

        internal static IEnumerator Run(CardChoice card, int picks, int picker,
            PickerType pickerType, object iterator, IEnumerable<Player> roster)
        {
            PickPhase phase = Phases.GetValue(iterator, _ => new PickPhase());
            card.pickrID = picker;
            card.picks = picks;
            PickerTypeField?.SetValue(card, pickerType);
            HideNativePicker();
            // Later calls for an iterator whose shop has started only prepare the card and hide
            // the picker.
            if (phase.Started) yield break;
            roster = roster ?? phase.Roster;
            // With no roster passed in or captured, the native DoPick runs instead.
            if (roster == null) { yield return card.DoPick(picks, picker, pickerType); yield break; }
            phase.Started = true;
            int id = ++_nextId;
            int generation = _matchGeneration;
            int[] rewardIds = roster.Where(player => player).Select(player => player.playerID).Distinct().ToArray();
            List<Player> liveRoster = PlayerManager.instance ? PlayerManager.instance.players : null;
            // Reward ids come from the roster. Shop participants are all live players when
            // PlayerManager exists, and otherwise the reward list.
            int[] playerIds = liveRoster == null ? rewardIds
                : liveRoster.Where(player => player).Select(player => player.playerID).Distinct().ToArray();
            NetworkBridge bridge = NetworkBridge.Ensure(card);
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) Open(id, playerIds, rewardIds, NetworkBridge.EffectivePointsPerShop);
            else
            {
                bool requested = false;
                // Waits until this id or a later one has been opened, and stops early if the
                // client leaves the room or Reset runs. Only the master client broadcasts, and
                // only once.
                while (_lastOpenedId < id && PhotonNetwork.InRoom && generation == _matchGeneration)
                {
                    if (!requested && PhotonNetwork.IsMasterClient && bridge) { requested = true; bridge.BroadcastParallelShop(id, playerIds, rewardIds); }
                    yield return null;
                }
            }
            // Absent pickers are pruned every frame until the pick ends or another shop replaces
            // this one.
            while (generation == _matchGeneration && ActiveId == id && SkillTreeRuntime.IsPickActive)
            {
                SkillTreeRuntime.RemoveAbsentPickers(); yield return null;
            }
            // After a Reset the coroutine exits without touching ActiveId.
            if (generation != _matchGeneration) yield break;
            if (ActiveId == id) ActiveId = 0;
            HideNativePicker();
        }

        internal static void Open(int id, int[] playerIds, int[] rewardIds, int reward)
        {
            // Ids that are not above the last opened id are ignored, which drops duplicate or
            // stale opens.
            if (id <= _lastOpenedId || !CardChoice.instance) return;
            _lastOpenedId = id; ActiveId = id;
            SkillTreeRuntime.OpenShop(CardChoice.instance, playerIds, rewardIds, reward);
        }

        internal static void Reset()
        {
            ActiveId = 0; _nextId = 0; _lastOpenedId = 0; _matchGeneration++;
        }

        private static void HideNativePicker()
        {
            if (UIHandler.instance) UIHandler.instance.StopShowPicker();
            if (CardChoiceVisuals.instance) CardChoiceVisuals.instance.Hide();
        }
    }
}
