/*
 * Shares the local player's equipped passive effects with other multiplayer clients and shows
 * matching objects on their characters. Each message is one length-prefixed string: a hello or
 * state prefix followed by comma-joined effect ids. A hello is answered with a state sent only to
 * its sender, while a state just updates what is shown. For each remote player, remoteWorn holds
 * the ids last announced and remotePassives holds the objects spawned for them;
 * UpdateRemotePassives diffs the two. Init must run before packets can arrive, and Shutdown undoes
 * it and destroys every spawned object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BombRushMP.Common.Networking;
using BombRushMP.Plugin;
using UnityEngine;

namespace BRCGambling
{
    public static class PassiveSync
    {
        private const string PACKET_ID = "com.modder.brcgambling.passive";
        /// <summary>
        /// A hello asks each receiver to reply with its own list; a state only informs, so replies
        /// are never answered again.
        /// </summary>
        private const string MSG_HELLO = "PH:";
        private const string MSG_STATE = "PS:";

        /// <summary>
        /// If registration throws, the exception is only logged and not rethrown, so plugin startup
        /// carries on without sync.
        /// </summary>
        public static void Init()
        {
            try
            {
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
        /// Every client-state change resends a hello, so players exchange lists again whenever the
        /// set of clients changes.
        /// </summary>
        private static void OnClientStatesUpdate()
        {
            AnnounceState(true);
        }

        /// <summary>
        /// Does nothing without a client instance. An empty list is still sent as a bare prefix,
        /// which makes receivers remove all of this player's objects. Example: equipped passives a
        /// and b with isHello false send "PS:a,b".
        /// </summary>
        public static void AnnounceState(bool isHello = false)
        {
            var cc = ClientController.Instance;
            if (cc == null) return;
            string ids = GetLocalPassiveIds();
            string prefix = isHello ? MSG_HELLO : MSG_STATE;
            cc.BroadcastCustomPacket(Encode(prefix + ids), PACKET_ID, IMessage.SendModes.Reliable);
        }

        public static void BroadcastStateUpdate()
        {
            AnnounceState(false);
        }

        /// <summary>
        /// Keeps only equipped ids whose registered definition is passive. Unknown ids are skipped,
        /// and the result is "" when there is no save data.
        /// </summary>
        private static string GetLocalPassiveIds()
        {
            if (GamblingSaveData.Instance == null) return "";
            var ids = new List<string>();
            foreach (string id in GamblingSaveData.Instance.EquippedEffectIds)
            {
                var def = EffectRegistry.Get(id);
                if (def != null && def.IsPassive)
                    ids.Add(id);
            }
            return string.Join(",", ids);
        }

        private static void OnPlayerDisconnected(ushort playerId)
        {
            ClearRemotePassives(playerId);
        }

        private static void OnPacket(ushort sender, byte[] data)
        {
            // Own packets are dropped. When there is no client instance, the sender is compared
            // against 0.
            if (sender == (ClientController.Instance?.LocalID ?? 0)) return;
            string msg = Decode(data);

            if (msg.StartsWith(MSG_HELLO))
            {
                string ids = msg.Substring(MSG_HELLO.Length);
                // An empty payload becomes an empty array rather than one empty id.
                string[] idList = string.IsNullOrEmpty(ids) ? new string[0] : ids.Split(',');
                UpdateRemotePassives(sender, idList);

                var cc = ClientController.Instance;
                if (cc != null)
                {
                    string myIds = GetLocalPassiveIds();
                    // The reply goes only to the sender and uses the state prefix, so it does not
                    // trigger another reply.
                    cc.SendCustomPacketToPlayer(Encode(MSG_STATE + myIds), PACKET_ID, sender, IMessage.SendModes.Reliable);
                }
            }
            else if (msg.StartsWith(MSG_STATE))
            {
                string ids = msg.Substring(MSG_STATE.Length);
                string[] idList = string.IsNullOrEmpty(ids) ? new string[0] : ids.Split(',');
                UpdateRemotePassives(sender, idList);
            }
        }

        /// <summary>
        /// Example: with objects for a and b, a message "b,c" destroys a, keeps b and spawns c. The
        /// worn set is stored before any spawn so a pending retry sees the new list.
        /// </summary>
        private static void UpdateRemotePassives(ushort playerId, string[] ids)
        {
            if (!remotePassives.ContainsKey(playerId))
                remotePassives[playerId] = new Dictionary<string, GameObject>();

            var passives = remotePassives[playerId];
            var newSet = new HashSet<string>(ids);
            remoteWorn[playerId] = newSet;

            // Keys are gathered first because the dictionary cannot be changed while it is being
            // enumerated.
            var toRemove = new List<string>();
            foreach (var kvp in passives)
            {
                if (!newSet.Contains(kvp.Key))
                {
                    if (kvp.Value != null) GameObject.Destroy(kvp.Value);
                    toRemove.Add(kvp.Key);
                }
            }
            foreach (string id in toRemove)
                passives.Remove(id);

            foreach (string id in ids)
            {
                // Skips blank entries such as the middle one in "a,,b", and ids that already have
                // an object.
                if (!string.IsNullOrEmpty(id) && !passives.ContainsKey(id))
                    SpawnRemotePassive(playerId, id);
            }
        }

        /// <summary>
        /// Gives up silently when the option is off, the id is unknown, there is no client, or the
        /// player is not listed. If the player's character does not exist yet, the plugin instance
        /// runs a retry coroutine instead.
        /// </summary>
        private static void SpawnRemotePassive(ushort playerId, string effectId)
        {
            if (!GamblingPlugin.ShowOtherPlayerCrowns.Value) return;

            var def = EffectRegistry.Get(effectId);
            if (def == null) return;

            var cc = ClientController.Instance;
            if (cc == null) return;

            if (!cc.Players.TryGetValue(playerId, out var mpPlayer)) return;
            
            if (mpPlayer.Player == null)
            {
                GamblingPlugin.Instance.StartCoroutine(RetrySpawnRemotePassive(playerId, effectId));
                return;
            }

            SpawnPassiveOnPlayer(playerId, effectId, mpPlayer.Player.transform);
        }

        /// <summary>
        /// Polls every 0.5 s for up to 10 s, so at most 20 tries, and stops early if the client is
        /// gone, the item already exists, the player left or took it off, or the option is off.
        /// </summary>
        private static IEnumerator RetrySpawnRemotePassive(ushort playerId, string effectId)
        {
            float timeout = 10f;
            float elapsed = 0f;

            while (elapsed < timeout)
            {
                yield return new WaitForSeconds(0.5f);
                elapsed += 0.5f;

                var cc = ClientController.Instance;
                if (cc == null) yield break;

                if (remotePassives.ContainsKey(playerId) && remotePassives[playerId].ContainsKey(effectId))
                    yield break;

                if (!cc.Players.TryGetValue(playerId, out var mpPlayer))
                    yield break;

                // A player who took the item off, or the option turned off, stops the retry.
                if (!GamblingPlugin.ShowOtherPlayerCrowns.Value || !remoteWorn[playerId].Contains(effectId))
                    yield break;
                    
                // The character is still missing, so the loop waits another half second.
                if (mpPlayer.Player == null)
                    continue;

                SpawnPassiveOnPlayer(playerId, effectId, mpPlayer.Player.transform);
                yield break;
            }
        }

        /// <summary>
        /// Nothing is spawned or recorded when the prefab is not in the cache, so a later update
        /// can try again. The object is parented to the character and placed using the configured
        /// height and X/Y rotation, with Z rotation at zero.
        /// </summary>
        private static void SpawnPassiveOnPlayer(ushort playerId, string effectId, Transform parent)
        {
            var def = EffectRegistry.Get(effectId);
            if (def == null) return;

            GameObject prefab;
            if (!GamblingPlugin.CachedPrefabs.TryGetValue(def.PrefabName, out prefab)) return;

            var obj = GameObject.Instantiate(prefab, parent);
            obj.transform.localPosition = new Vector3(0, GamblingPlugin.CrownHeightOffset.Value, 0);
            obj.transform.localRotation = Quaternion.Euler(GamblingPlugin.CrownRotationX.Value, GamblingPlugin.CrownRotationY.Value, 0);
            ApplyPassiveColor(effectId, obj);

            if (!remotePassives.ContainsKey(playerId))
                remotePassives[playerId] = new Dictionary<string, GameObject>();
            // Overwrites any earlier entry for the same id.
            remotePassives[playerId][effectId] = obj;
        }

        /// <summary>
        /// Maps a few effect ids to a material name and tints the matching materials with the crown
        /// colour. The badge and any unlisted id are left as they are.
        /// </summary>
        public static void ApplyPassiveColor(string effectId, GameObject obj)
        {
            if (effectId == "special_badge") return;
            var color = GamblingPlugin.GetCrownColor();
            string matName;
            switch (effectId)
            {
                case "mythic_crown":  matName = "CrownMat"; break;
                case "special_bday_hat": matName = "BDAY_Mat"; break;
                case "special_glasses": matName = "Glass"; break;
                case "mythic_pumpkin": matName = "Pumpkin emission"; break;
                case "mythic_skull":  matName = "Skull_Mat"; break;
                default: return;
            }
            var rends = obj.GetComponentsInChildren<Renderer>();
            foreach (var r in rends)
            {
                // Reading Renderer.materials gives per-renderer material instances, so the tint
                // does not change the prefab's shared materials.
                foreach (var m in r.materials)
                {
                    // A substring match is used because instanced material names get an "
                    // (Instance)" suffix.
                    if (m.name.Contains(matName)) m.color = color;
                }
            }
        }

        /// <summary>
        /// Turning the option off destroys all remote objects. Turning it on sends a hello so other
        /// players resend their lists, which spawns the objects again.
        /// </summary>
        public static void RefreshRemotePassives()
        {
            if (!GamblingPlugin.ShowOtherPlayerCrowns.Value)
                ClearAllRemotePassives();
            else
                AnnounceState(true);
        }

        private static void ClearRemotePassives(ushort playerId)
        {
            if (!remotePassives.ContainsKey(playerId)) return;
            foreach (var obj in remotePassives[playerId].Values)
                if (obj != null) GameObject.Destroy(obj);
            remotePassives.Remove(playerId);
        }

        private static void ClearAllRemotePassives()
        {
            foreach (var dict in remotePassives.Values)
                foreach (var obj in dict.Values)
                    if (obj != null) GameObject.Destroy(obj);
            // remoteWorn is not cleared here, so the last announced lists stay in place.
            remotePassives.Clear();
        }

        private static byte[] Encode(string msg)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // Writes a length prefix and then the UTF-8 bytes; Decode reads back exactly this
                // layout.
                w.Write(msg);
                return ms.ToArray();
            }
        }

        private static string Decode(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var r = new BinaryReader(ms))
                return r.ReadString();
        }

        /// <summary>
        /// Maps player id to effect id to spawned object. Entries can refer to objects Unity has
        /// already destroyed, which is why callers check for null before Destroy.
        /// </summary>
        private static Dictionary<ushort, Dictionary<string, GameObject>> remotePassives
            = new Dictionary<ushort, Dictionary<string, GameObject>>();

        // The ids each player last said it wears.
        private static Dictionary<ushort, HashSet<string>> remoteWorn
            = new Dictionary<ushort, HashSet<string>>();
    }
}
