using System;
using System.Collections.Generic;
using System.IO;
using BombRushMP.Plugin;
using UnityEngine;

namespace BRCGambling
{
    /// <summary>
    /// All state is static and keyed by the sender's player id, so it is shared across the whole
    /// session.
    /// </summary>
    public static class PassiveSync
    {
        // Per-sender placement adjustments received from remote players, applied to the
        // copies of their passives spawned on this client.
        private static readonly Dictionary<ushort, Dictionary<string, Placement>> remoteAdjust =
            new Dictionary<ushort, Dictionary<string, Placement>>();

        // Each player broadcasts their passive equips via a custom packet and
        // receives everyone else's. We render visible copies of those passives
        // on the remote player so others can see what they have equipped.
        private const string PACKET_ID = "com.examplemods.brcgambling.passive";
        /// <summary>
        /// Messages are told apart by StartsWith on these prefixes, so they must stay distinct and
        /// no prefix may begin another.
        /// </summary>
        private const string MSG_HELLO = "PH:";
        private const string MSG_STATE = "PS:";
        private const string MSG_PLACEMENT = "PP:";

        // ushort playerId -> { effectId -> spawned visual GameObject }
        static Dictionary<ushort, Dictionary<string, GameObject>> remotePassives = new();
        // ushort playerId -> the effect ids that player last said it wears
        static Dictionary<ushort, HashSet<string>> remoteWorn = new();

        public static void Init()
        {
            try
            {
                // If registration throws, the event subscriptions below are skipped and the
                // failure is only logged.
                ClientController.RegisterCustomPacketHandler(PACKET_ID, OnPacket);
                ClientController.PlayerDisconnected += OnPlayerDisconnected;
                ClientController.ClientStatesUpdate += OnClientStatesUpdate;
            }
            catch (Exception e)
            {
                Debug.Log("[PassiveSync] Init failed: " + e.Message);
            }
        }

        public static void Shutdown()
        {
            ClientController.UnregisterCustomPacketHandler(PACKET_ID);
            ClientController.PlayerDisconnected -= OnPlayerDisconnected;
            ClientController.ClientStatesUpdate -= OnClientStatesUpdate;
            ClearAllRemotePassives();
        }

        /// <summary>
        /// Sending a hello makes every peer reply to us, so each client state update triggers a
        /// reply from each peer.
        /// </summary>
        static void OnClientStatesUpdate()
        {
            // Re-announce whenever client states update so players that appeared later
            // still receive our passives.
            AnnounceState(isHello: true);
        }

        public static void AnnounceState(bool isHello = false)
        {
            ClientController cc = ClientController.Instance;
            if (cc == null) return;

            string passiveIds = GetLocalPassiveIds();
            string msg = (isHello ? MSG_HELLO : MSG_STATE) + passiveIds;
            cc.BroadcastCustomPacket(Encode(msg), PACKET_ID, BombRushMP.Common.Networking.IMessage.SendModes.Reliable);
            // Placements always ride alongside the passive list.
            cc.BroadcastCustomPacket(Encode(MSG_PLACEMENT + GetLocalPlacements()), PACKET_ID,
                BombRushMP.Common.Networking.IMessage.SendModes.Reliable);
        }

        /// <summary>Rebroadcast placements only (local change) so remotes align the copy.</summary>
        public static void BroadcastPlacement()
        {
            ClientController cc = ClientController.Instance;
            if (cc == null) return;
            // Placement-only refresh (avoids changing passive set semantics).
            cc.BroadcastCustomPacket(Encode(MSG_PLACEMENT + GetLocalPlacements()), PACKET_ID,
                BombRushMP.Common.Networking.IMessage.SendModes.Reliable);
        }

        /// <summary>Format "effectId=...;effectId2=...". Locally equipped passives only.</summary>
        static string GetLocalPlacements()
        {
            if (GamblingSaveData.Instance == null) return "";
            List<string> seg = new List<string>();
            foreach (string id in GamblingSaveData.Instance.EquippedEffectIds)
            {
                EffectDefinition def = EffectRegistry.Get(id);
                if (def == null || !def.IsPassive) continue;
                Placement p = Wearables.GetLocalAdjust(id);
                if (!p.Color.HasValue && !string.IsNullOrEmpty(def.RecolorMaterial))
                    p.Color = GamblingPlugin.GetCrownColor();   // render my crowns exactly like mine
                // Ids are joined with ';' and split at the first '=', so an id must not contain
                // either character.
                seg.Add(id + "=" + Wearables.Format(p));
            }
            return string.Join(";", seg);
        }

        /// <summary>
        /// The sender's whole map is replaced, so an effect missing from the payload falls back to
        /// Placement.Neutral. Unknown ids and segments with no id before '=' are dropped, a
        /// repeated id keeps its last value, and an empty payload clears all adjustments.
        /// </summary>
        static void ReadPlacements(ushort sender, string payload)
        {
            Dictionary<string, Placement> map = new Dictionary<string, Placement>();
            string[] parts = payload.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                int eq = parts[i].IndexOf('=');
                if (eq <= 0) continue;
                string id = parts[i].Substring(0, eq);
                if (EffectRegistry.Get(id) == null) continue;
                map[id] = Wearables.Parse(parts[i].Substring(eq + 1));
            }
            remoteAdjust[sender] = map;
        }

        static Placement RemoteAdjust(ushort playerId, string effectId)
        {
            Dictionary<string, Placement> m;
            Placement p;
            return remoteAdjust.TryGetValue(playerId, out m) && m.TryGetValue(effectId, out p) ? p : Placement.Neutral;
        }

        // Call this after locally equipping / un-equipping a passive so others see the same set.
        public static void BroadcastStateUpdate()
        {
            AnnounceState(isHello: false);
        }

        static string GetLocalPassiveIds()
        {
            if (GamblingSaveData.Instance == null) return "";
            List<string> passive = new List<string>();
            foreach (string id in GamblingSaveData.Instance.EquippedEffectIds)
            {
                EffectDefinition def = EffectRegistry.Get(id);
                if (def != null && def.IsPassive)
                    passive.Add(id);
            }
            // Ids are joined with ',' on this side and split on ',' by the receiver, so an id must
            // not contain ','.
            return string.Join(",", passive);
        }

        static void OnPlayerDisconnected(ushort playerId)
        {
            ClearRemotePassives(playerId);
            remoteAdjust.Remove(playerId);
        }

        static void OnPacket(ushort sender, byte[] data)
        {
            // With no ClientController instance the fallback is 0, so packets from sender 0 are
            // also dropped.
            if (sender == (ClientController.Instance?.LocalID ?? 0)) return;

            string msg = Decode(data);

            if (msg.StartsWith(MSG_HELLO))
            {
                // New peer joined (or local joined while they were already in the lobby) - reply with our state.
                string ids = msg.Substring(MSG_HELLO.Length);
                // An empty list means the sender wears nothing, so every copy for that sender is
                // destroyed.
                string[] arr = string.IsNullOrEmpty(ids) ? new string[0] : ids.Split(',');
                UpdateRemotePassives(sender, arr);

                // Send back our state so the late joiner discovers us.
                ClientController cc = ClientController.Instance;
                if (cc != null)
                {
                    string passiveIds = GetLocalPassiveIds();
                    // The reply is sent only to the sender and as a state message, not a hello, so
                    // it does not trigger another round of replies.
                    cc.SendCustomPacketToPlayer(Encode(MSG_STATE + passiveIds), PACKET_ID, sender,
                        BombRushMP.Common.Networking.IMessage.SendModes.Reliable);
                    cc.SendCustomPacketToPlayer(Encode(MSG_PLACEMENT + GetLocalPlacements()), PACKET_ID, sender,
                        BombRushMP.Common.Networking.IMessage.SendModes.Reliable);
                }
            }
            else if (msg.StartsWith(MSG_STATE))
            {
                string ids = msg.Substring(MSG_STATE.Length);
                string[] arr = string.IsNullOrEmpty(ids) ? new string[0] : ids.Split(',');
                UpdateRemotePassives(sender, arr);
            }
            else if (msg.StartsWith(MSG_PLACEMENT))
            {
                ReadPlacements(sender, msg.Substring(MSG_PLACEMENT.Length));
            }
        }

        static void UpdateRemotePassives(ushort playerId, string[] ids)
        {
            if (!remotePassives.ContainsKey(playerId))
                remotePassives[playerId] = new Dictionary<string, GameObject>();

            Dictionary<string, GameObject> current = remotePassives[playerId];
            HashSet<string> target = new HashSet<string>(ids);
            remoteWorn[playerId] = target;

            // Destroy ones no longer present (or whose object died with its parent)
            List<string> toRemove = new List<string>();
            foreach (KeyValuePair<string, GameObject> kvp in current)
            {
                // A Unity object destroyed with its parent character compares equal to null. Its
                // entry is dropped here so the effect can be spawned again.
                if (kvp.Value == null || !target.Contains(kvp.Key))
                {
                    if (kvp.Value != null) UnityEngine.Object.Destroy(kvp.Value);
                    toRemove.Add(kvp.Key);
                }
            }
            foreach (string key in toRemove)
                current.Remove(key);

            // Spawn new ones
            foreach (string id in ids)
            {
                if (string.IsNullOrEmpty(id)) continue;
                if (current.ContainsKey(id)) continue;
                // Nothing is stored until a copy actually exists, so a pending retry does not
                // block later attempts.
                SpawnRemotePassive(playerId, id);
            }
        }

        // Best-effort visual: attach a copy of the effect prefab at the remote player's
        // transform, following them. Falls back to nothing if we can't find them.
        static void SpawnRemotePassive(ushort playerId, string effectId)
        {
            // Off-switch: hide other players' crowns client-side only.
            if (!GamblingPlugin.ShowOtherPlayerCrowns.Value) return;
            EffectDefinition def = EffectRegistry.Get(effectId);
            if (def == null) return;
            ClientController cc = ClientController.Instance;
            if (cc == null) return;
            // If the player is unknown, no retry is scheduled. Only a later state packet can spawn
            // the copy.
            if (!cc.Players.TryGetValue(playerId, out MPPlayer mp)) return;

            // The character may not be spawned yet when the packet arrives,
            // so mp.Player can be null. Retry for up to 10 seconds.
            if (mp.Player == null)
            {
                // Each state packet that arrives while the character is missing starts another
                // coroutine. The ContainsKey check in the loop stops them from spawning
                // duplicates.
                GamblingPlugin.Instance.StartCoroutine(RetrySpawnRemotePassive(playerId, effectId));
                return;
            }

            SpawnPassiveOnPlayer(playerId, effectId, mp.Player.transform);
        }

        static System.Collections.IEnumerator RetrySpawnRemotePassive(ushort playerId, string effectId)
        {
            // The loop polls up to 20 times (10 s / 0.5 s), first after half a second, then gives
            // up silently.
            float timeout = 10f;
            float elapsed = 0f;
            while (elapsed < timeout)
            {
                yield return new WaitForSeconds(0.5f);
                elapsed += 0.5f;

                // Abort if the player disconnected or already got spawned
                ClientController cc = ClientController.Instance;
                if (cc == null) yield break;
                if (remotePassives.ContainsKey(playerId) && remotePassives[playerId].ContainsKey(effectId))
                    yield break;

                if (!cc.Players.TryGetValue(playerId, out MPPlayer mpPlayer)) yield break;
                // Abort if the player took it off or other players' items were hidden meanwhile
                if (!GamblingPlugin.ShowOtherPlayerCrowns.Value || !remoteWorn[playerId].Contains(effectId)) yield break;
                if (mpPlayer.Player == null) continue;

                SpawnPassiveOnPlayer(playerId, effectId, mpPlayer.Player.transform);
                yield break;
            }
        }

        static void SpawnPassiveOnPlayer(ushort playerId, string effectId, Transform parent)
        {
            EffectDefinition def = EffectRegistry.Get(effectId);
            if (def == null) return;
            // These lambdas read remoteAdjust and the crown colour when invoked, not when the copy
            // is spawned.
            GameObject copy = Wearables.Spawn(def, parent, () => RemoteAdjust(playerId, effectId),
                () => GamblingPlugin.GetCrownColor());
            if (copy == null) return;
            if (!remotePassives.ContainsKey(playerId))
                remotePassives[playerId] = new Dictionary<string, GameObject>();
            remotePassives[playerId][effectId] = copy;
        }

        // Call when the user toggles the "Show other players" setting.
        public static void RefreshRemotePassives()
        {
            if (!GamblingPlugin.ShowOtherPlayerCrowns.Value)
                ClearAllRemotePassives();
            else
                AnnounceState(isHello: true);   // re-spawn from each peer's latest state
        }

        static void ClearRemotePassives(ushort playerId)
        {
            if (!remotePassives.ContainsKey(playerId)) return;
            foreach (KeyValuePair<string, GameObject> kvp in remotePassives[playerId])
            {
                if (kvp.Value != null) UnityEngine.Object.Destroy(kvp.Value);
            }
            remotePassives.Remove(playerId);
        }

        static void ClearAllRemotePassives()
        {
            foreach (KeyValuePair<ushort, Dictionary<string, GameObject>> kvp in remotePassives)
            {
                foreach (KeyValuePair<string, GameObject> inner in kvp.Value)
                {
                    if (inner.Value != null) UnityEngine.Object.Destroy(inner.Value);
                }
            }
            // remoteAdjust is left intact, so placements survive hiding and showing other players.
            remotePassives.Clear();
        }

        static byte[] Encode(string msg)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                // BinaryWriter writes a length prefix followed by UTF-8 bytes. Decode must read it
                // back with ReadString.
                bw.Write(msg);
                return ms.ToArray();
            }
        }

        static string Decode(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader br = new BinaryReader(ms))
            {
                // Truncated or malformed data throws here, and the exception is not caught inside
                // OnPacket.
                return br.ReadString();
            }
        }
    }
}
