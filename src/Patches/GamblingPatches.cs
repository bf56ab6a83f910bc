/*
 * Harmony postfixes hook game and multiplayer-mode methods so that EffectTriggerManager plays
 * one-shot or looping effects, and so that graffiti-race results are settled.
 * GraffitiRaceDataPatch adds up the tag spots a race announces in
 * GamblingManager.MaxPossibleScore. GraffitiRaceWinPatch reads that total when the race ends to
 * decide win or loss, then updates REP, the saved win and loss counts and the consecutive-loss
 * streak. As host of a locked wager, it may also call WagerSync.ResolveWager. It then zeroes the
 * total, so the next race counts from zero. The Player patches act only for the current local
 * player, while the ability patches fire for any instance.
 */
using HarmonyLib;
using Reptile;
using UnityEngine;
using BombRushMP.Plugin.Gamemodes;
using BombRushMP.Common.Packets;
using WallPlant;

namespace BRCGambling.Patches
{
    // Trigger effects on death via DieAbility
    [HarmonyPatch(typeof(DieAbility), "OnStartAbility")]
    class DeathTriggerPatch
    {
        /// <summary>
        /// Runs after DieAbility.OnStartAbility. Unlike the Player patches further down, it doesn't
        /// compare the instance with the current player.
        /// </summary>
        static void Postfix(DieAbility __instance)
        {
            EffectTriggerManager.PlayOneShot(EffectTrigger.OnDeath);
        }
    }

    // Trigger effects on gamemode start
    [HarmonyPatch(typeof(BombRushMP.Plugin.Gamemodes.Gamemode), "OnStart")]
    class GamemodeStartTriggerPatch
    {
        static void Postfix(BombRushMP.Plugin.Gamemodes.Gamemode __instance)
        {
            EffectTriggerManager.PlayOneShot(EffectTrigger.OnGraceStart);
            // Pairs with GamemodeEndTriggerPatch, which stops this same looping trigger when the
            // mode's OnEnd runs.
            EffectTriggerManager.StartConditionalLooping(EffectTrigger.OnGraceStartLooping);
        }
    }

    // Stop conditional looping effects on gamemode end
    [HarmonyPatch(typeof(BombRushMP.Plugin.Gamemodes.Gamemode), "OnEnd")]
    class GamemodeEndTriggerPatch
    {
        static void Postfix(BombRushMP.Plugin.Gamemodes.Gamemode __instance, bool cancelled)
        {
            EffectTriggerManager.StopConditionalLooping(EffectTrigger.OnGraceStartLooping);
        }
    }

    // Track max possible score for GraffitiRace
    [HarmonyPatch(typeof(GraffitiRace), "OnReceive_GraffitiRaceData")]
    class GraffitiRaceDataPatch
    {
        /// <summary>
        /// Uses += rather than assignment, so spot lists that arrive in several packets add up:
        /// packets of 3 and 4 spots give 7. Only the end of GraffitiRaceWinPatch sets the total
        /// back to 0.
        /// </summary>
        static void Postfix(GraffitiRace __instance, ClientGraffitiRaceGSpots packet)
        {
            // Track how many tags are in this race
            GamblingManager.MaxPossibleScore += packet.GraffitiSpots.Count;
        }
    }

    // Award rep on GraffitiRace end if player won
    [HarmonyPatch(typeof(GraffitiRace), "OnEnd")]
    class GraffitiRaceWinPatch
    {
        [HarmonyPostfix]
        static void Postfix(GraffitiRace __instance)
        {
            var cc = BombRushMP.Plugin.ClientController.Instance;
            // Returning here, or at the two checks below, also skips the reset of MaxPossibleScore
            // at the end of this method.
            if (cc == null) return;

            var lobby = cc.ClientLobbyManager?.CurrentLobby;
            if (lobby == null) return;

            ushort localID = cc.LocalID;
            int maxScore = GamblingManager.MaxPossibleScore;

            // Check if local player got max possible score
            if (maxScore <= 0) return;

            float playerScore = 0;
            bool won = false;

            // In team races the win is decided by the team total, while playerScore still holds
            // the local player's own tags for the pity rule. With a maximum of 10, a local score
            // of 4 and a teammate's 6 give a team score of 10, which counts as a win.
            if (__instance.TeamBased)
            {
                if (lobby.LobbyState.Players.ContainsKey(localID))
                {
                    byte playerTeam = lobby.LobbyState.Players[localID].Team;
                    playerScore = lobby.LobbyState.Players[localID].Score;
                    float teamScore = lobby.LobbyState.GetScoreForTeam(playerTeam);
                    // The > 0 check stops a zero score from counting as a win.
                    won = teamScore >= maxScore && teamScore > 0;
                }
            }
            else
            {
                // If the local player has no entry in the lobby, won stays false and playerScore
                // stays 0, so the race counts as a loss with 0 tags.
                if (lobby.LobbyState.Players.ContainsKey(localID))
                {
                    playerScore = lobby.LobbyState.Players[localID].Score;
                    // With a maximum of 8, a score of 8 wins and a score of 7 loses.
                    won = playerScore >= maxScore && playerScore > 0;
                }
            }

            // Get chat UI for messages
            var chat = BombRushMP.Plugin.ChatUI.Instance;

            if (won)
            {
                GamblingSaveData.Instance.GraceWins++;
                GamblingManager.ConsecutiveLosses = 0;

                // Calculate REP based on lobby size
                int playerCount = lobby.LobbyState.Players.Count;
                int baseRep = 25; // 1v1 = 25
                int bonusRep = 0;
                // A race with fewer than 5 tag spots in total pays only 5 REP, whatever the lobby
                // size.
                bool isBossUp = maxScore < 5;

                if (isBossUp)
                {
                    // Easy grace - minimal rep, no bonus
                    baseRep = 5;
                }
                else
                {
                    // Normal grace scaling
                    if (playerCount == 2) bonusRep = 25; // 1v1 bonus = 50 total
                    else if (playerCount == 3) bonusRep = 50; // 2v1 bonus = 75 total
                    else if (playerCount >= 4) bonusRep = 75; // 3v1+ bonus = 100 total
                }

                if (__instance.TeamBased)
                {
                    // In a team race with 3 or more players where every player sits on the same
                    // team, REP drops to 5 with no bonus. Since isBossUp is false there, the green
                    // "+5 REP" message is shown.
                    bool teamGrace = playerCount >= 3;
                    if (teamGrace)
                    {
                        byte? currentTeam = null;
                        bool allSameTeam = true;
                        // Takes the first player's team as the reference and stops at the first
                        // player whose team differs.
                        foreach (var p in lobby.LobbyState.Players.Values)
                        {
                            if (currentTeam == null)
                                currentTeam = p.Team;
                            else if (p.Team != currentTeam)
                            {
                                allSameTeam = false;
                                break;
                            }
                        }
                        if (allSameTeam)
                        {
                            baseRep = 5;
                            bonusRep = 0;
                        }
                    }
                }

                GamblingManager.Rep += (baseRep + bonusRep);

                if (chat != null && GamblingPlugin.ShowChatMessages.Value)
                {
                    // The message follows the branch that set the REP: the boss-up case first,
                    // then any bonus, else the base amount.
                    if (isBossUp)
                        chat.AddMessage($"<color=yellow>+{baseRep} REP, Really? {maxScore} tag(s)? Boss up! Total REP: {GamblingManager.Rep}</color>");
                    else if (bonusRep > 0)
                        chat.AddMessage($"<color=blue>+{baseRep + bonusRep} REP for gracing with {playerCount} players! Total REP: {GamblingManager.Rep}</color>");
                    else
                        chat.AddMessage($"<color=green>+{baseRep} REP for winning a GRACE! Total REP: {GamblingManager.Rep}</color>");
                }

                // If wager race is locked, resolve for the actual grace winner
                // (may differ from local player if host is a spectator)
                if (WagerLobbyManager.State == WagerLobbyState.Locked && WagerLobbyManager.IsHost)
                {
                    // An ID of 0 means no winner was chosen, so no resolve happens.
                    ushort graceWinnerID = 0;
                    // Starts at -1 so a wager player with 0 tags can still become the leader. The
                    // strict > keeps the first player in iteration order on ties.
                    float highestScore = -1f;
                    foreach (var kvp in WagerLobbyManager.Players)
                    {
                        ushort pid = kvp.Key;
                        if (lobby.LobbyState.Players.TryGetValue(pid, out var lobbyPlayer))
                        {
                            if (lobbyPlayer.Score > highestScore)
                            {
                                highestScore = lobbyPlayer.Score;
                                graceWinnerID = pid;
                            }
                        }
                        else
                        {
                            // A wager player missing from the grace leaves it to the check below.
                            graceWinnerID = 0;
                            break;
                        }
                    }
                    // Resolves only if the top wager player reached the full tag count. Example:
                    // with a maximum of 10, a top score of 9 resolves nothing.
                    if (graceWinnerID != 0 && highestScore >= maxScore)
                        WagerSync.ResolveWager(graceWinnerID);
                }
            }
            else
            {
                GamblingSaveData.Instance.GraceLosses++;
                GamblingManager.ConsecutiveLosses++;

                // Pity: after 7 or more consecutive losses, award REP based on tags scored
                if (GamblingManager.ConsecutiveLosses >= 7)
                {
                    // The cast truncates the float score, so 7.9 becomes 7 tags.
                    int tags = (int)playerScore;
                    int pityRep = 0;
                    // On the 7th or later loss in a row: under 6 tags pays 15, 6 to 7 tags pay 25,
                    // and 8 or more pay 40. The streak isn't reset here, so each further loss pays
                    // pity again until a win sets it to 0.
                    if (tags < 6) pityRep = 15;
                    else if (tags >= 6 && tags < 8) pityRep = 25;
                    else if (tags >= 8) pityRep = 40;

                    GamblingManager.Rep += pityRep;

                    if (chat != null && GamblingPlugin.ShowChatMessages.Value)
                        chat.AddMessage($"<color=orange>[Pity] +{pityRep} REP for {tags} tags after {GamblingManager.ConsecutiveLosses} losses! Total REP: {GamblingManager.Rep}</color>");
                }
            }

            // If wager race is locked, resolve for the winner (only if all wager players were present)
            if (WagerLobbyManager.State == WagerLobbyState.Locked && WagerLobbyManager.IsHost)
            {
                // This block runs after both the win and the loss paths. It first requires every
                // wager player to be in the race's lobby, and otherwise logs the missing name and
                // posts a chat notice.
                bool allPlayersInGrace = true;
                foreach (var kvp in WagerLobbyManager.Players)
                {
                    if (!lobby.LobbyState.Players.ContainsKey(kvp.Key))
                    {
                        allPlayersInGrace = false;
                        Debug.Log($"[BRCGambling] Wager player {kvp.Value.DisplayName} not in grace lobby — skipping resolve.");
                        break;
                    }
                }

                if (allPlayersInGrace)
                {
                    // Resolve wager with actual grace winner
                    ushort graceWinnerID = 0;
                    float highestScore = -1f;
                    // Picks the wager player with the highest lobby score, with ties going to the
                    // first in iteration order. Resolves only if that score reaches the maximum.
                    foreach (var kvp in WagerLobbyManager.Players)
                    {
                        ushort pid = kvp.Key;
                        if (lobby.LobbyState.Players.TryGetValue(pid, out var lobbyPlayer))
                        {
                            if (lobbyPlayer.Score > highestScore)
                            {
                                highestScore = lobbyPlayer.Score;
                                graceWinnerID = pid;
                            }
                        }
                    }
                    if (graceWinnerID != 0 && highestScore >= maxScore)
                        WagerSync.ResolveWager(graceWinnerID);
                }
                else if (chat != null && GamblingPlugin.ShowChatMessages.Value)
                    chat.AddMessage("<color=#FF4444>Wager not resolved — not all wager players were in the grace.</color>");
            }

            // Clears the tally so the next race's spot packets start from 0.
            GamblingManager.MaxPossibleScore = 0;

            // Trigger effects on grace end
            EffectTriggerManager.PlayOneShot(EffectTrigger.OnGraceEnd);
        }
    }

    // Trigger effects on player tricks
    [HarmonyPatch(typeof(Player), "DoTrick")]
    class PlayerTrickTriggerPatch
    {
        static void Postfix(Player __instance, Player.TrickType type, string trickName, int trickNum)
        {
            // If WorldHandler.instance is null, the comparison is against null and the postfix
            // returns, as it does for any remote player.
            if (__instance != WorldHandler.instance?.GetCurrentPlayer()) return;

            switch (type)
            {
                case Player.TrickType.WallRide:
                case Player.TrickType.Grab:
                case Player.TrickType.Rail:
                    EffectTriggerManager.PlayOneShot(EffectTrigger.OnBoostTrick);
                    break;
                case Player.TrickType.Slide:
                    // Reads the private field through Traverse. A slide made while the equipped
                    // movestyle is in use counts as a manual, and otherwise as a slide.
                    var usingMovestyle = Traverse.Create(__instance).Field("usingEquippedMovestyle").GetValue<bool>();
                    if (usingMovestyle)
                        EffectTriggerManager.PlayOneShot(EffectTrigger.OnManual);
                    else
                        EffectTriggerManager.PlayOneShot(EffectTrigger.OnSlide);
                    break;
                case Player.TrickType.Grind:
                    EffectTriggerManager.PlayOneShot(EffectTrigger.OnGrind);
                    break;
                // All four spray trick types share one trigger. Trick types not listed in this
                // switch fire nothing.
                case Player.TrickType.SprayTag:
                case Player.TrickType.SprayPaint:
                case Player.TrickType.SprayToy:
                case Player.TrickType.SprayCrew:
                    EffectTriggerManager.PlayOneShot(EffectTrigger.OnSpray);
                    break;
            }
        }
    }

    // Trigger effects on player jump
    [HarmonyPatch(typeof(Player), "Jump")]
    class PlayerJumpTriggerPatch
    {
        static void Postfix(Player __instance)
        {
            if (__instance != WorldHandler.instance?.GetCurrentPlayer()) return;
            EffectTriggerManager.PlayOneShot(EffectTrigger.OnJump);
        }
    }

    // Trigger effects on player land
    [HarmonyPatch(typeof(Player), "OnLanded")]
    class PlayerLandTriggerPatch
    {
        static void Postfix(Player __instance)
        {
            if (__instance != WorldHandler.instance?.GetCurrentPlayer()) return;
            EffectTriggerManager.PlayOneShot(EffectTrigger.OnLand);
        }
    }

    // Trigger effects on emote
    [HarmonyPatch(typeof(DanceAbility), "OnStartAbility")]
    class EmoteTriggerPatch
    {
        /// <summary>
        /// Fires for any DanceAbility start, without a local-player check.
        /// </summary>
        static void Postfix(DanceAbility __instance)
        {
            EffectTriggerManager.PlayOneShot(EffectTrigger.OnEmote);
        }
    }

    // Trigger effects on wall plant
    [HarmonyPatch(typeof(WallPlantAbility), "OnStartAbility")]
    class WallPlantTriggerPatch
    {
        /// <summary>
        /// Fires for any WallPlantAbility start, without a local-player check.
        /// </summary>
        static void Postfix(WallPlantAbility __instance)
        {
            EffectTriggerManager.PlayOneShot(EffectTrigger.OnWallPlant);
        }
    }
}
