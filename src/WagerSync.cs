/*
 * Keeps a wager lobby in step between multiplayer clients over one custom packet channel, using
 * prefixed text messages written with BinaryWriter. The host holds the lobby in WagerLobbyManager
 * and rebroadcasts the full state after each change. Clients send their requests to the host and
 * apply the host's updates. Init must run first to register the packet handler and the disconnect
 * hook, and Shutdown undoes both. To settle a wager, the host calls ResolveWager, applies its own
 * REP change and broadcasts the result. Each member then works out its own gain or loss from the
 * WagerLobbyManager pairwise helpers and resets its lobby.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BombRushMP.Plugin;
using BombRushMP.Common.Networking;
using Reptile;
using UnityEngine;
using HarmonyLib;

namespace BRCGambling
{
    public static class WagerSync
    {
        /// <summary>
        /// Used both to register the handler and on every send, so all clients must use the same
        /// channel name.
        /// </summary>
        private const string PACKET_ID = "com.example.brcgambling.wager";

        // Message types (client <-> client)
        private const string MSG_CREATE = "WC:";       // Create lobby: WC:public(1/0):hostId
        private const string MSG_JOIN_REQ = "WJR:";    // Join request: WJR:displayName
        private const string MSG_JOIN_OK = "WJO:";     // Join accepted: WJO:hostId
        private const string MSG_JOIN_DENY = "WJD:";   // Join denied
        /// <summary>
        /// The payload after the prefix is the text built by SerializeLobby.
        /// </summary>
        private const string MSG_LOBBY_UPDATE = "WLU:"; // Full lobby state sync
        private const string MSG_WAGER_SET = "WWS:";   // Client sets wager: WWS:amount
        private const string MSG_READY = "WRD:";       // Client ready: WRD:1/0
        private const string MSG_KICK = "WKK:";        // Host kicks client
        private const string MSG_CLOSE = "WCL:";       // Host closes lobby
        private const string MSG_RESOLVE = "WRV:";     // Host resolves wager
        private const string MSG_LOCK = "WLK:";        // Lobby locked
        private const string MSG_LEAVE = "WLV:";       // Client leaves lobby

        /// <summary>
        /// Raised after most changes to the lobby state so listeners can re-read WagerLobbyManager.
        /// RequestJoin and LeaveLobby don't raise it.
        /// </summary>
        public static Action OnLobbyUpdated;
        public static Action OnKicked;
        /// <summary>
        /// The int passed is the local player's own change: positive for the winner, negative for
        /// each loser.
        /// </summary>
        public static Action<ushort, int, string> OnResolve; // winnerId, repChange, displayName

        public static void Init()
        {
            try
            {
                // Any exception is logged and swallowed, so a failed Init leaves the channel
                // unregistered without throwing.
                ClientController.RegisterCustomPacketHandler(PACKET_ID, OnPacket);
                ClientController.PlayerDisconnected += OnPlayerDisconnected;
            }
            catch (Exception ex)
            {
                Debug.Log($"[WagerSync] Init failed: {ex.Message}");
            }
        }

        public static void Shutdown()
        {
            ClientController.UnregisterCustomPacketHandler(PACKET_ID);
            ClientController.PlayerDisconnected -= OnPlayerDisconnected;
        }

        // ==================== HOST ACTIONS ====================

        public static void CreateLobby(bool isPublic)
        {
            ClientController cc = ClientController.Instance;
            if (cc == null) return;

            // Reset clears any earlier lobby before this client becomes host and adds itself as
            // the first player.
            WagerLobbyManager.Reset();
            WagerLobbyManager.IsHost = true;
            WagerLobbyManager.IsPublic = isPublic;
            WagerLobbyManager.HostId = cc.LocalID;
            WagerLobbyManager.State = WagerLobbyState.Open;

            WagerPlayer host = new WagerPlayer
            {
                PlayerId = cc.LocalID,
                DisplayName = GetLocalDisplayName(),
                WagerAmount = 0,
                IsReady = false,
                IsHost = true
            };
            WagerLobbyManager.Players[cc.LocalID] = host;

            // Broadcast lobby creation (public or private, so friends know)
            cc.BroadcastCustomPacket(Encode(MSG_CREATE + (isPublic ? "1" : "0") + ":" + cc.LocalID), PACKET_ID, IMessage.SendModes.Reliable);
            BroadcastLobbyUpdate();
            OnLobbyUpdated?.Invoke();
        }

        public static void SetWager(int amount)
        {
            ClientController cc = ClientController.Instance;
            if (cc == null) return;

            // LocalWager is kept apart from the player entry so ParseLobbyUpdate can restore it
            // when the host's copy comes back as 0.
            WagerLobbyManager.LocalWager = amount;

            WagerPlayer self;
            if (WagerLobbyManager.Players.TryGetValue(cc.LocalID, out self))
                self.WagerAmount = amount;

            // The host rebroadcasts the whole lobby itself. A client sends only its amount to the
            // host, which stores it and rebroadcasts. The amount isn't checked here.
            if (WagerLobbyManager.IsHost)
                BroadcastLobbyUpdate();
            else
                cc.SendCustomPacketToPlayer(Encode(MSG_WAGER_SET + amount), PACKET_ID, WagerLobbyManager.HostId, IMessage.SendModes.Reliable);

            OnLobbyUpdated?.Invoke();
        }

        public static void SetReady(bool ready)
        {
            ClientController cc = ClientController.Instance;
            if (cc == null) return;

            WagerPlayer self;
            if (WagerLobbyManager.Players.TryGetValue(cc.LocalID, out self))
                self.IsReady = ready;

            // Same route as SetWager: the host broadcasts, and a client reports to the host, which
            // echoes the change to everyone.
            if (WagerLobbyManager.IsHost)
                BroadcastLobbyUpdate();
            else
                cc.SendCustomPacketToPlayer(Encode(MSG_READY + (ready ? "1" : "0")), PACKET_ID, WagerLobbyManager.HostId, IMessage.SendModes.Reliable);

            OnLobbyUpdated?.Invoke();
        }

        public static void KickPlayer(ushort playerId)
        {
            if (!WagerLobbyManager.IsHost) return;
            ClientController cc = ClientController.Instance;
            if (cc == null) return;

            // Removing the player first keeps the kicked player out of the following update. The
            // kicked client resets only if the kick comes from its recorded host.
            WagerLobbyManager.Players.Remove(playerId);
            cc.SendCustomPacketToPlayer(Encode(MSG_KICK), PACKET_ID, playerId, IMessage.SendModes.Reliable);
            BroadcastLobbyUpdate();
            OnLobbyUpdated?.Invoke();
        }

        public static void CloseLobby()
        {
            if (!WagerLobbyManager.IsHost) return;
            ClientController cc = ClientController.Instance;
            if (cc == null) return;

            // Members act on the close only if the sender matches their HostId. The host then
            // clears its own state.
            cc.BroadcastCustomPacket(Encode(MSG_CLOSE), PACKET_ID, IMessage.SendModes.Reliable);
            WagerLobbyManager.Reset();
            OnLobbyUpdated?.Invoke();
        }

        public static void LockLobby()
        {
            if (!WagerLobbyManager.IsHost) return;
            ClientController cc = ClientController.Instance;
            if (cc == null) return;

            // Once the state is not Open, the host ignores join requests. Clients take the lock
            // only from their host and only while they are in the lobby.
            WagerLobbyManager.State = WagerLobbyState.Locked;
            cc.BroadcastCustomPacket(Encode(MSG_LOCK), PACKET_ID, IMessage.SendModes.Reliable);
            BroadcastLobbyUpdate();

            ChatUI chat = ChatUI.Instance;
            if (chat != null && GamblingPlugin.ShowChatMessages.Value)
            {
                List<string> entries = new List<string>();

                // Lists every player with the wager held at the moment of locking.
                foreach (var p in WagerLobbyManager.Players.Values)
                    entries.Add($"{p.DisplayName} ({p.WagerAmount} REP)");

                chat.AddMessage($"<color=#FF8800>Wager race locked! {string.Join(", ", entries)} — no one can lose more than their own wager. Start a grace through the multiplayer menu!</color>");
            }

            OnLobbyUpdated?.Invoke();
        }

        public static void TogglePublic()
        {
            if (!WagerLobbyManager.IsHost) return;
            // No ClientController check here, because BroadcastLobbyUpdate returns by itself when
            // there is none.
            WagerLobbyManager.IsPublic = !WagerLobbyManager.IsPublic;
            BroadcastLobbyUpdate();
            OnLobbyUpdated?.Invoke();
        }

        // ==================== CLIENT ACTIONS ====================

        public static void RequestJoin()
        {
            ClientController cc = ClientController.Instance;
            if (cc == null) return;

            // HostId comes from an earlier create or lobby-update message. Nothing changes locally
            // until the host's join-accept reply arrives, and a host whose lobby isn't Open sends
            // no reply.
            cc.SendCustomPacketToPlayer(Encode(MSG_JOIN_REQ + GetLocalDisplayName()), PACKET_ID, WagerLobbyManager.HostId, IMessage.SendModes.Reliable);
        }

        public static void LeaveLobby()
        {
            ClientController cc = ClientController.Instance;
            if (cc == null) return;

            // The host removes the sender on this message and rebroadcasts. Locally, the lobby is
            // cleared right away.
            cc.SendCustomPacketToPlayer(Encode(MSG_LEAVE), PACKET_ID, WagerLobbyManager.HostId, IMessage.SendModes.Reliable);
            WagerLobbyManager.Reset();
        }

        public static void ResolveWager(ushort winnerId)
        {
            if (!WagerLobbyManager.IsHost) return;
            ClientController cc = ClientController.Instance;
            if (cc == null) return;

            WagerPlayer winner;
            // Does nothing if the winner isn't in the lobby.
            if (!WagerLobbyManager.Players.TryGetValue(winnerId, out winner)) return;

            int wager = winner.WagerAmount;
            string displayName = winner.DisplayName;

            int repChange = WagerLobbyManager.GetPairwiseGain(winnerId);
            int personalRepChange;

            // The host applies its own change: the pairwise gain if it won, otherwise the negative
            // pairwise loss against the winner. Members compute theirs when the resolve message
            // arrives.
            if (cc.LocalID == winnerId)
            {
                personalRepChange = repChange;
                GamblingManager.Rep += personalRepChange;
                GamblingSaveData.Instance.WagerWins++;
                // BiggestWagerWon keeps the largest single gain seen so far.
                if (repChange > GamblingSaveData.Instance.BiggestWagerWon)
                    GamblingSaveData.Instance.BiggestWagerWon = repChange;
            }
            else
            {
                personalRepChange = -WagerLobbyManager.GetPairwiseLoss(winnerId, cc.LocalID);
                GamblingManager.Rep += personalRepChange;
                GamblingSaveData.Instance.WagerLosses++;
            }

            ChatUI chat = ChatUI.Instance;
            if (chat != null && GamblingPlugin.ShowChatMessages.Value)
            {
                // The chat shows the winner's gain, while OnResolve below receives the host's
                // personal change.
                chat.AddMessage($"<color=#FF8800>Wager resolved! {displayName} wins {repChange} REP!</color>");
            }

            // The display name goes last, so members split the payload into at most three parts
            // and any colons in the name stay intact. The winner's wager is sent so members use
            // the same amount the host used.
            cc.BroadcastCustomPacket(Encode(MSG_RESOLVE + winnerId + ":" + wager + ":" + displayName), PACKET_ID, IMessage.SendModes.Reliable);
            WagerLobbyManager.Reset();
            OnLobbyUpdated?.Invoke();
            OnResolve?.Invoke(winnerId, personalRepChange, displayName);
        }

        // ==================== PACKET HANDLING ====================

        private static void OnPacket(ushort sender, byte[] data)
        {
            ClientController cc = ClientController.Instance;
            if (cc == null) return;

            ushort localID = cc.LocalID;
            // Every prefix ends in ':', so none is the start of another and the order of the
            // checks below doesn't change which branch matches.
            string msg = Decode(data);

            if (msg.StartsWith(MSG_CREATE))
            {
                // The payload "1:5" splits into ["1","5"]. Only the public flag is used, and the
                // host is taken from the sender.
                string[] parts = msg.Substring(MSG_CREATE.Length).Split(':');
                // A host or member keeps its own lobby when another one opens.
                if (parts.Length >= 2 && !WagerLobbyManager.LocalPlayerInLobby())
                {
                    bool isPublic = parts[0] == "1";
                    WagerLobbyManager.HostId = sender;
                    WagerLobbyManager.IsPublic = isPublic;
                    OnLobbyUpdated?.Invoke();
                }
            }
            else if (msg.StartsWith(MSG_JOIN_REQ))
            {
                // Only an Open lobby's host accepts joins. A repeat request from the same sender
                // replaces its entry, setting the wager back to 0 and ready to false.
                if (!WagerLobbyManager.IsHost) return;
                if (WagerLobbyManager.State != WagerLobbyState.Open) return;
                string displayName = msg.Substring(MSG_JOIN_REQ.Length);

                WagerLobbyManager.Players[sender] = new WagerPlayer
                {
                    PlayerId = sender,
                    DisplayName = displayName,
                    WagerAmount = 0,
                    IsReady = false,
                    IsHost = false
                };

                cc.SendCustomPacketToPlayer(Encode(MSG_JOIN_OK + cc.LocalID), PACKET_ID, sender, IMessage.SendModes.Reliable);
                BroadcastLobbyUpdate();
                OnLobbyUpdated?.Invoke();
            }
            else if (msg.StartsWith(MSG_JOIN_OK))
            {
                ushort hostId;
                // If the host ID doesn't parse, the previous HostId stays, but the state still
                // becomes Open.
                if (ushort.TryParse(msg.Substring(MSG_JOIN_OK.Length), out hostId))
                    WagerLobbyManager.HostId = hostId;
                WagerLobbyManager.State = WagerLobbyState.Open;

                // Add self to local player list immediately (makes UI responsive
                // before full lobby update arrives from host)
                WagerLobbyManager.Players[localID] = new WagerPlayer
                {
                    PlayerId = localID,
                    DisplayName = GetLocalDisplayName(),
                    WagerAmount = 0,
                    IsReady = false,
                    IsHost = false
                };
                OnLobbyUpdated?.Invoke();
            }
            else if (msg.StartsWith(MSG_JOIN_DENY))
            {
                WagerLobbyManager.Reset();
                OnLobbyUpdated?.Invoke();
            }
            else if (msg.StartsWith(MSG_LOBBY_UPDATE))
            {
                // The host ignores updates. A member accepts them only from its own host, while a
                // non-member accepts them from any sender. ParseLobbyUpdate then applies only the
                // host and public flag for a non-member.
                if (WagerLobbyManager.IsHost) return;
                if (WagerLobbyManager.LocalPlayerInLobby() && sender != WagerLobbyManager.HostId) return;
                ParseLobbyUpdate(msg.Substring(MSG_LOBBY_UPDATE.Length));
                OnLobbyUpdated?.Invoke();
            }
            else if (msg.StartsWith(MSG_WAGER_SET))
            {
                if (!WagerLobbyManager.IsHost) return;
                int wager;
                // A non-numeric amount is dropped. For a sender not in the lobby, nothing is
                // stored but the state is still rebroadcast.
                if (!int.TryParse(msg.Substring(MSG_WAGER_SET.Length), out wager)) return;

                WagerPlayer player;
                if (WagerLobbyManager.Players.TryGetValue(sender, out player))
                    player.WagerAmount = wager;

                BroadcastLobbyUpdate();
                OnLobbyUpdated?.Invoke();
            }
            else if (msg.StartsWith(MSG_READY))
            {
                if (!WagerLobbyManager.IsHost) return;
                // Any value other than "1" counts as not ready.
                bool ready = msg.Substring(MSG_READY.Length) == "1";

                WagerPlayer player;
                if (WagerLobbyManager.Players.TryGetValue(sender, out player))
                    player.IsReady = ready;

                BroadcastLobbyUpdate();
                OnLobbyUpdated?.Invoke();
            }
            else if (msg.StartsWith(MSG_LEAVE))
            {
                // The host rebroadcasts only if the sender was actually in the lobby.
                if (!WagerLobbyManager.IsHost || !WagerLobbyManager.Players.Remove(sender)) return;
                BroadcastLobbyUpdate();
                OnLobbyUpdated?.Invoke();
            }
            else if (msg.StartsWith(MSG_KICK))
            {
                // Kick and close are accepted only from the current HostId.
                if (sender != WagerLobbyManager.HostId) return;
                WagerLobbyManager.Reset();
                OnLobbyUpdated?.Invoke();
                OnKicked?.Invoke();
            }
            else if (msg.StartsWith(MSG_CLOSE))
            {
                if (sender != WagerLobbyManager.HostId) return;
                WagerLobbyManager.Reset();
                OnLobbyUpdated?.Invoke();
            }
            else if (msg.StartsWith(MSG_LOCK))
            {
                // Lock and resolve both require the host as sender and the local player as a
                // member.
                if (sender != WagerLobbyManager.HostId || !WagerLobbyManager.LocalPlayerInLobby()) return;
                WagerLobbyManager.State = WagerLobbyState.Locked;
                OnLobbyUpdated?.Invoke();
            }
            else if (msg.StartsWith(MSG_RESOLVE))
            {
                if (sender != WagerLobbyManager.HostId || !WagerLobbyManager.LocalPlayerInLobby()) return;
                // With a limit of 3, "12:50:a:b" gives ["12","50","a:b"].
                string[] parts = msg.Substring(MSG_RESOLVE.Length).Split(new[] { ':' }, 3);
                if (parts.Length >= 3)
                {
                    ushort winnerId;
                    int wager;
                    if (ushort.TryParse(parts[0], out winnerId) && int.TryParse(parts[1], out wager))
                    {
                        string displayName = parts[2];
                        WagerPlayer winner;
                        // Overwrites the winner's local wager with the host's value before the
                        // pairwise results are computed.
                        if (WagerLobbyManager.Players.TryGetValue(winnerId, out winner))
                            winner.WagerAmount = wager;

                        int personalRepChange;
                        // The winner gains the pairwise total, and every other member loses its
                        // pairwise amount against the winner. A payload whose IDs don't parse
                        // changes nothing and leaves the lobby as it was.
                        if (localID == winnerId)
                        {
                            personalRepChange = WagerLobbyManager.GetPairwiseGain(winnerId);
                            GamblingManager.Rep += personalRepChange;
                            GamblingSaveData.Instance.WagerWins++;
                            if (personalRepChange > GamblingSaveData.Instance.BiggestWagerWon)
                                GamblingSaveData.Instance.BiggestWagerWon = personalRepChange;
                        }
                        else
                        {
                            personalRepChange = -WagerLobbyManager.GetPairwiseLoss(winnerId, localID);
                            GamblingManager.Rep += personalRepChange;
                            GamblingSaveData.Instance.WagerLosses++;
                        }

                        WagerLobbyManager.Reset();
                        OnLobbyUpdated?.Invoke();
                        OnResolve?.Invoke(winnerId, personalRepChange, displayName);
                    }
                }
            }
        }

        // ==================== DISCONNECT HANDLING ====================

        private static void OnPlayerDisconnected(ushort playerId)
        {
            // Disconnects of players not in the local lobby list are ignored.
            if (!WagerLobbyManager.Players.ContainsKey(playerId)) return;

            // When the host drops, any client holding the host's entry clears its lobby. A
            // non-host member ignores other members leaving, because the host's next update covers
            // it.
            if (playerId == WagerLobbyManager.HostId)
            {
                WagerLobbyManager.Reset();
                ChatUI chat = ChatUI.Instance;
                if (chat != null && GamblingPlugin.ShowChatMessages.Value)
                    chat.AddMessage("<color=#FF4444>Wager lobby host disconnected. Lobby closed.</color>");
                OnLobbyUpdated?.Invoke();
            }
            else if (WagerLobbyManager.IsHost)
            {
                string name;
                WagerPlayer wp;
                if (WagerLobbyManager.Players.TryGetValue(playerId, out wp))
                    name = wp.DisplayName;
                else
                    name = "A player";
                WagerLobbyManager.Players.Remove(playerId);
                ChatUI chat = ChatUI.Instance;
                if (chat != null && GamblingPlugin.ShowChatMessages.Value)
                    chat.AddMessage($"<color=#FF8800>{name} disconnected from the wager lobby.</color>");
                // The host removes the player and pushes the smaller list to everyone.
                BroadcastLobbyUpdate();
                OnLobbyUpdated?.Invoke();
            }
        }

        // ==================== SERIALIZATION ====================

        private static void BroadcastLobbyUpdate()
        {
            ClientController cc = ClientController.Instance;
            if (cc == null) return;

            // Always sends the full lobby, so a client that missed an earlier update catches up on
            // the next one.
            string data = SerializeLobby();
            cc.BroadcastCustomPacket(Encode(MSG_LOBBY_UPDATE + data), PACKET_ID, IMessage.SendModes.Reliable);
        }

        private static string SerializeLobby()
        {
            StringBuilder sb = new StringBuilder();

            // Format: public|state|hostId|players, with the state written as its enum number and
            // players joined by ';'.
            sb.Append(WagerLobbyManager.IsPublic ? "1" : "0");
            sb.Append("|");
            sb.Append((int)WagerLobbyManager.State);
            sb.Append("|");
            sb.Append(WagerLobbyManager.HostId);
            sb.Append("|");

            // Players: id,name,wager,ready,host;id,name,wager,ready,host (the name escaped, so its
            // commas, semicolons and pipes don't split the fields)
            var pList = new List<string>();
            foreach (var kvp in WagerLobbyManager.Players)
            {
                var p = kvp.Value;
                // EscapeDataString turns a name like "A;B" into "A%3BB", so ParseLobbyUpdate's
                // splits on '|', ';' and ',' never cut it.
                pList.Add($"{kvp.Key},{Uri.EscapeDataString(p.DisplayName)},{p.WagerAmount},{(p.IsReady ? 1 : 0)},{(p.IsHost ? 1 : 0)}");
            }
            sb.Append(string.Join(";", pList));

            return sb.ToString();
        }

        private static void ParseLobbyUpdate(string data)
        {
            string[] parts = data.Split('|');
            // Fewer than four '|' sections means the message is ignored.
            if (parts.Length < 4) return;

            // The public flag and host ID are applied before the membership check, so non-members
            // also learn who hosts.
            WagerLobbyManager.IsPublic = parts[0] == "1";
            ushort hostId;
            if (ushort.TryParse(parts[2], out hostId))
                WagerLobbyManager.HostId = hostId;

            // Preserve local player's wager — host sends back empty/stale values
            // so the local player would lose their wager display in the UI
            ClientController cc = ClientController.Instance;
            ushort localPlayerId = cc != null ? cc.LocalID : (ushort)0;

            Dictionary<ushort, WagerPlayer> players = new Dictionary<ushort, WagerPlayer>();
            if (!string.IsNullOrEmpty(parts[3]))
            {
                string[] playerParts = parts[3].Split(';');
                foreach (string playerData in playerParts)
                {
                    // Entries with fewer than five fields are skipped. ushort.Parse and int.Parse
                    // throw on a malformed number, leaving the state and player list unchanged.
                    string[] fields = playerData.Split(',');
                    if (fields.Length >= 5)
                    {
                        ushort id = ushort.Parse(fields[0]);
                        players[id] = new WagerPlayer
                        {
                            PlayerId = id,
                            DisplayName = Uri.UnescapeDataString(fields[1]),
                            WagerAmount = int.Parse(fields[2]),
                            IsReady = fields[3] == "1",
                            IsHost = fields[4] == "1"
                        };
                    }
                }
            }

            // A player outside the lobby takes only the host and the public flag.
            if (!players.ContainsKey(localPlayerId)) return;
            // Only members take the state and the new player list, which replaces the old one as a
            // whole.
            WagerLobbyManager.State = (WagerLobbyState)int.Parse(parts[1]);
            WagerLobbyManager.Players = players;

            // If the host's copy of our wager is 0 but we have a local wager, restore it
            WagerPlayer localPlayer;
            // If LocalWager is 50 and the host's copy reads 0, the local entry shows 50 again.
            // This changes only the local copy and sends nothing.
            if (players.TryGetValue(localPlayerId, out localPlayer) && localPlayer.WagerAmount == 0 && WagerLobbyManager.LocalWager > 0)
            {
                localPlayer.WagerAmount = WagerLobbyManager.LocalWager;
            }
        }

        // ==================== HELPERS ====================

        private static string GetLocalDisplayName()
        {
            Player player = WorldHandler.instance?.GetCurrentPlayer();
            if (player != null)
            {
                // Use Traverse to get private playerName field
                try
                {
                    // Reads the private playerName field through Traverse. A null name, a missing
                    // current player or a reflection failure each fall back to "Player".
                    string name = Traverse.Create(player).Field("playerName").GetValue<string>();
                    return name ?? "Player";
                }
                catch { }
            }
            return "Player";
        }

        private static byte[] Encode(string msg)
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                // BinaryWriter.Write(string) writes a length prefix followed by UTF-8 bytes, which
                // Decode reads back with ReadString.
                writer.Write(msg);
                return ms.ToArray();
            }
        }

        private static string Decode(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                // ReadString throws if the data ends before the length prefix says it should.
                return reader.ReadString();
            }
        }
    }
}
