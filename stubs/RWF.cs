// Stand-in for the RWF game-mode plug-in (RWF.*): its game mode, its pick order and the game-over menu's
// handler with the Continue and Rematch RPC targets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RWF
{
    public static class PlayerManagerExtensions
    {
        /// <summary>The players of the teams that did not win, in player order.</summary>
        public static List<Player> GetPickOrder(this PlayerManager playerManager, int[] winningTeamIDs)
        {
            return playerManager.players.Where(player => winningTeamIDs == null || !winningTeamIDs.Contains(player.teamID))
                .OrderBy(player => player.playerID).ToList();
        }
    }

    public static class RoundEndHandler
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnGameOverChoose(string choice) => Console.WriteLine("[RWF] game-over choice " + choice + " handled by RWF's own menu code");

        private static void Continue() => Console.WriteLine("[RWF] Continue: the match goes on");

        private static void Rematch()
        {
            Console.WriteLine("[RWF] Rematch");
            if (GameModes.RWFGameMode.instance) GameModes.RWFGameMode.instance.ResetMatch();
        }
    }
}

namespace RWF.GameModes
{
    /// <summary>RWF's game mode: the pick order picks at the start and after each round, then all reset.</summary>
    public class RWFGameMode : MonoBehaviour
    {
        public static RWFGameMode instance;
        public int round;

        private void Awake() => instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartGame()
        {
            if (GameManager.instance.isPlaying) return;
            StopAllCoroutines();
            StartCoroutine(DoStartGame());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetMatch()
        {
            round = 0;
            GameManager.instance.isPlaying = false;
            Console.WriteLine("[RWF] match reset");
        }

        public void RoundOver(int[] winningTeamIDs) => StartCoroutine(RoundTransition(winningTeamIDs));

        private IEnumerator DoStartGame()
        {
            List<Player> order = PlayerManager.instance.GetPickOrder(null);
            foreach (Player player in PlayerManager.instance.players) player.FullReset();
            PlayerManager.instance.SetPlayersPlaying(false);
            foreach (Player player in order)
                yield return CardChoice.instance.DoPick(1, player.playerID, PickerType.Player);
            round = 1;
            GameManager.instance.isPlaying = true;
            PlayerManager.instance.SetPlayersPlaying(true);
            Console.WriteLine("[RWF] the game plays: round 1");
        }

        private IEnumerator RoundTransition(int[] winningTeamIDs)
        {
            List<Player> order = PlayerManager.instance.GetPickOrder(winningTeamIDs);
            PlayerManager.instance.SetPlayersPlaying(false);
            foreach (Player player in order)
                yield return CardChoice.instance.DoPick(1, player.playerID, PickerType.Player);
            foreach (Player player in PlayerManager.instance.players) player.FullReset();
            PlayerManager.instance.SetPlayersPlaying(true);
            round++;
            Console.WriteLine("[RWF] round " + round + " starts");
        }
    }
}
