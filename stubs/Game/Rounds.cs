// Stand-in for the game's pick and game-mode classes (global namespace): CardChoice with the game's own card
// pick, CardChoiceVisuals, UIHandler, GameManager and the Arms Race game mode GM_ArmsRace.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum PickerType { Player }

public class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    public int pickrID = -1;
    public int picks;
    public bool IsPicking;
    private PickerType pickerType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    private void Update()
    {
        if (IsPicking) DoPlayerSelect();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartPick(int picksToSet, int pickerIDToSet)
    {
        Console.WriteLine("[Game] the game's card pick ran: StartPick for player " + pickerIDToSet);
        picks = picksToSet;
        pickrID = pickerIDToSet;
        IsPicking = true;
    }

    /// <summary>The game's own card pick: the picker takes a card, and the pick ends with the last one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoPlayerSelect()
    {
        Console.WriteLine("[Game] the game's card pick ran: DoPlayerSelect for player " + pickrID);
        if (--picks <= 0) IsPicking = false;
    }

    /// <summary>The game's pick as a coroutine: StartPick for the picker, then wait while picking.</summary>
    public IEnumerator DoPick(int picksToSet, int picker, PickerType pickerType)
    {
        this.pickerType = pickerType;
        StartPick(picksToSet, picker);
        while (IsPicking) yield return null;
    }
}

public class CardChoiceVisuals : MonoBehaviour
{
    public static CardChoiceVisuals instance;
    private void Awake() => instance = this;
    public void Hide() { }
}

public class UIHandler : MonoBehaviour
{
    public static UIHandler instance;
    private void Awake() => instance = this;
    public void StopShowPicker() { }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public bool isPlaying;
    private void Awake() => instance = this;
}

/// <summary>Arms Race: every player picks at the start; after a round the losers pick, then all reset.</summary>
public class GM_ArmsRace : MonoBehaviour
{
    public int round;

    /// <summary>A new game replaces a start that is still running.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        StopAllCoroutines();
        StartCoroutine(DoStartGame());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetMatch()
    {
        round = 0;
        GameManager.instance.isPlaying = false;
        Console.WriteLine("[Arms Race] match reset");
    }

    public void RoundOver(int winningTeamID, int losingTeamID) => StartCoroutine(RoundTransition(winningTeamID, losingTeamID));

    private IEnumerator DoStartGame()
    {
        GameManager.instance.isPlaying = false;
        foreach (Player player in PlayerManager.instance.players) player.FullReset();
        PlayerManager.instance.SetPlayersPlaying(false);
        foreach (Player player in PlayerManager.instance.players)
            yield return CardChoice.instance.DoPick(1, player.playerID, PickerType.Player);
        round = 1;
        GameManager.instance.isPlaying = true;
        PlayerManager.instance.SetPlayersPlaying(true);
        Console.WriteLine("[Arms Race] the game plays: round 1");
    }

    private IEnumerator RoundTransition(int winningTeamID, int losingTeamID)
    {
        List<Player> players = PlayerManager.instance.players.Where(player => player.teamID != winningTeamID).ToList();
        PlayerManager.instance.SetPlayersPlaying(false);
        foreach (Player player in players)
            yield return CardChoice.instance.DoPick(1, player.playerID, PickerType.Player);
        foreach (Player player in PlayerManager.instance.players) player.FullReset();
        PlayerManager.instance.SetPlayersPlaying(true);
        round++;
        Console.WriteLine("[Arms Race] round " + round + " starts");
    }
}
