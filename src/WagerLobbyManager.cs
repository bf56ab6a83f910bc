/*
 * Holds the shared static state of a wager lobby: the players, keyed by network ID, with their
 * wager and readiness, the host flags and the local wager. It also does the payout arithmetic.
 * Each pair of players effectively bets the smaller of their two wagers. Reset puts every field
 * back to its initial value.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BombRushMP.Common;
using BombRushMP.Plugin;
using Reptile;
using UnityEngine;

namespace BRCGambling;

public class WagerPlayer
{
    public ushort PlayerId;
    public string DisplayName;
    public int WagerAmount;
    public bool IsReady;
    public bool IsHost;
}

public static class WagerLobbyManager
{
    public static WagerLobbyState State = WagerLobbyState.Idle;
    public static bool IsHost = false;
    public static bool IsPublic = true;
    public static Dictionary<ushort, WagerPlayer> Players = new Dictionary<ushort, WagerPlayer>();
    public static ushort HostId = 0;
    public static int LocalWager = 0;

    /// <summary>
    /// The smallest positive wager in the lobby. Players with a zero wager are ignored, and the
    /// result is 0 when nobody has a positive wager.
    /// </summary>
    public static int MatchedAmount
    {
        get
        {
            if (Players.Count == 0) return 0;

            int lowest = int.MaxValue;
            foreach (var p in Players.Values)
                if (p.WagerAmount > 0 && p.WagerAmount < lowest) lowest = p.WagerAmount;
            return lowest == int.MaxValue ? 0 : lowest;
        }
    }

    /// <summary>
    /// Adds up min(winner, opponent) over every other player. For example, a winner with 100
    /// against opponents with 50 and 300 gains 50 + 100 = 150. An unknown winner gives 0.
    /// </summary>
    public static int GetPairwiseGain(ushort winnerId)
    {
        if (!Players.TryGetValue(winnerId, out WagerPlayer winner)) return 0;

        int totalGain = 0;
        foreach (var kvp in Players)
        {
            if (kvp.Key == winnerId) continue;
            totalGain += Mathf.Min(winner.WagerAmount, kvp.Value.WagerAmount);
        }
        return totalGain;
    }

    /// <summary>
    /// The amount one loser pays one winner; 0 if either player is not in the lobby.
    /// </summary>
    public static int GetPairwiseLoss(ushort winnerId, ushort loserId)
    {
        if (!Players.TryGetValue(winnerId, out WagerPlayer winner)) return 0;
        if (!Players.TryGetValue(loserId, out WagerPlayer loser)) return 0;
        return Mathf.Min(winner.WagerAmount, loser.WagerAmount);
    }

    public static void Reset()
    {
        State = WagerLobbyState.Idle;
        IsHost = false;
        IsPublic = true;
        Players.Clear();
        HostId = 0;
        LocalWager = 0;
    }

    /// <summary>
    /// Returns null when there is no client instance or when the local ID is not in Players.
    /// </summary>
    public static WagerPlayer GetLocalPlayer()
    {
        var net = ClientController.Instance;
        if (net == null) return null;
        Players.TryGetValue(net.LocalID, out WagerPlayer player);
        return player;
    }

    public static bool LocalPlayerInLobby()
    {
        var net = ClientController.Instance;
        if (net == null) return false;
        return Players.ContainsKey(net.LocalID);
    }

    public static bool CanAffordWager(int amount)
    {
        // Only compares against the current rep; nothing is deducted here.
        return GamblingManager.Rep >= amount;
    }
}
