// Stand-in for BombRushMP's client (ClientController, MPPlayer): connects over
// loopback TCP to the multiplayer server stand-in (stubs/servers/MultiplayerServer) at the port in
// the BRC_MP_PORT setting, keeps the list of other players, each with a character in the world,
// and relays custom packets. Packets reach their handlers on the main thread, in Update.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BombRushMP.Common.Networking;
using Reptile;

namespace BombRushMP.Plugin
{
    public class MPPlayer
    {
        public Player Player;
        public ushort ClientId;
        public string Name;
    }

    public class ClientController : UnityEngine.MonoBehaviour
    {
        public static ClientController Instance;

        public static event Action ClientStatesUpdate;
        public static event Action<ushort> PlayerDisconnected;

        private static readonly Dictionary<string, Action<ushort, byte[]>> handlers = new Dictionary<string, Action<ushort, byte[]>>();

        public ushort LocalID;
        public Dictionary<ushort, MPPlayer> Players = new Dictionary<ushort, MPPlayer>();
        public ClientLobbyManager ClientLobbyManager = new ClientLobbyManager();

        private TcpClient tcp;
        private NetworkStream stream;
        private readonly object writeLock = new object();
        private readonly ConcurrentQueue<string> incoming = new ConcurrentQueue<string>();
        private volatile bool closed;

        public static void RegisterCustomPacketHandler(string packetId, Action<ushort, byte[]> handler)
        {
            handlers[packetId] = handler;
        }

        public static void UnregisterCustomPacketHandler(string packetId)
        {
            handlers.Remove(packetId);
        }

        /// <summary>Connects to the server at BRC_MP_PORT; with no port set, stays offline (Instance null).</summary>
        public static void Connect(UnityEngine.GameObject host)
        {
            string setting = Environment.GetEnvironmentVariable("BRC_MP_PORT");
            if (string.IsNullOrEmpty(setting)) return;

            TcpClient tcp = new TcpClient();
            try
            {
                int port = int.Parse(setting);
                tcp.Connect(IPAddress.Loopback, port);
                NetworkStream stream = tcp.GetStream();
                string name = WorldHandler.instance?.GetCurrentPlayer()?.PlayerName;
                if (string.IsNullOrEmpty(name)) name = "Player";
                Write(stream, "HELLO " + name);

                stream.ReadTimeout = 5000;
                StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null && !line.StartsWith("WELCOME ")) { }
                if (line == null) throw new IOException("connection closed before WELCOME");
                stream.ReadTimeout = Timeout.Infinite;

                ClientController cc = host.AddComponent<ClientController>();
                cc.tcp = tcp;
                cc.stream = stream;
                cc.LocalID = ushort.Parse(line.Substring(8));
                Instance = cc;
                Thread thread = new Thread(() => cc.ReadLoop(reader)) { IsBackground = true, Name = "MP client reader" };
                thread.Start();
            }
            catch (Exception e)
            {
                tcp.Close();
                UnityEngine.Debug.LogWarning("[BombRushMP] Could not connect to the multiplayer server on port " + setting + ": " + e.Message);
            }
        }

        /// <summary>
        /// The send mode is ignored. Every packet, Unreliable ones too, goes over the one TCP
        /// stream, so none is dropped or reordered, as an unreliable send in BombRushMP may be.
        /// </summary>
        public void BroadcastCustomPacket(byte[] data, string packetId, IMessage.SendModes mode)
        {
            SendLine("BCAST " + packetId + " " + Convert.ToBase64String(data ?? new byte[0]));
        }

        public void SendCustomPacketToPlayer(byte[] data, string packetId, ushort playerId, IMessage.SendModes mode)
        {
            SendLine("TO " + playerId + " " + packetId + " " + Convert.ToBase64String(data ?? new byte[0]));
        }

        private void Update()
        {
            string line;
            while (incoming.TryDequeue(out line))
            {
                try
                {
                    if (line.StartsWith("PLAYERS")) ReadPlayers(line.Length > 8 ? line.Substring(8) : "");
                    else if (line.StartsWith("PKT ")) ReadPacket(line);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }

        private void OnDestroy()
        {
            closed = true;
            tcp?.Close();
            if (Instance == this) Instance = null;
        }

        private void ReadPlayers(string list)
        {
            Dictionary<ushort, string> now = new Dictionary<ushort, string>();
            foreach (string entry in list.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = entry.Split('=', 2);
                ushort id = ushort.Parse(kv[0]);
                if (id != LocalID) now[id] = Encoding.UTF8.GetString(Convert.FromBase64String(kv[1]));
            }

            bool changed = false;
            foreach (ushort id in new List<ushort>(Players.Keys))
            {
                if (now.ContainsKey(id)) continue;
                changed = true;
                PlayerDisconnected?.Invoke(id);
                MPPlayer gone = Players[id];
                if (gone.Player != null) UnityEngine.Object.Destroy(gone.Player.gameObject);
                Players.Remove(id);
            }
            foreach (KeyValuePair<ushort, string> kv in now)
            {
                if (Players.ContainsKey(kv.Key)) continue;
                changed = true;
                Player character = WorldHandler.instance != null ? WorldHandler.instance.CreatePlayer(kv.Value) : null;
                Players[kv.Key] = new MPPlayer { Player = character, ClientId = kv.Key, Name = kv.Value };
            }
            if (changed) ClientStatesUpdate?.Invoke();
        }

        private void ReadPacket(string line)
        {
            // PKT <senderId> <packetId> <base64 data>
            string[] parts = line.Split(' ');
            if (parts.Length < 3) return;
            Action<ushort, byte[]> handler;
            if (!handlers.TryGetValue(parts[2], out handler) || handler == null) return;
            byte[] data = Convert.FromBase64String(parts.Length > 3 ? parts[3] : "");
            handler(ushort.Parse(parts[1]), data);
        }

        private void ReadLoop(StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    incoming.Enqueue(line);
            }
            catch (Exception)
            {
            }
            if (!closed) UnityEngine.Debug.LogWarning("[BombRushMP] Lost the connection to the multiplayer server.");
        }

        private void SendLine(string line)
        {
            if (closed) return;
            lock (writeLock)
            {
                try
                {
                    Write(stream, line);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("[BombRushMP] Send failed: " + e.Message);
                }
            }
        }

        private static void Write(NetworkStream stream, string line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
