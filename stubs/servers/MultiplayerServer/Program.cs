// Stand-in for the BombRushMP multiplayer server: a loopback relay that speaks a small line
// protocol (UTF-8 text lines ending in "\n", one TCP connection per client):
//   client -> server  HELLO <name>                     server -> client  WELCOME <id>
//   server -> all     PLAYERS <id>=<base64 name>,...   (whenever someone joins or leaves)
//   client -> server  BCAST <packetId> <base64 data>   server -> others  PKT <senderId> <packetId> <base64 data>
//   client -> server  TO <targetId> <packetId> <base64 data>  server -> target  PKT <senderId> <packetId> <base64 data>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MultiplayerServer
{
    public static class Program
    {
        public const int DefaultPort = 27015;

        public static void Main(string[] args)
        {
            int port = DefaultPort;
            string setting = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("BRC_MP_PORT");
            if (!string.IsNullOrEmpty(setting) && !int.TryParse(setting, out port))
            {
                Console.Error.WriteLine("Not a port: " + setting);
                Environment.Exit(1);
            }

            RelayServer server = new RelayServer();
            server.Start(port);
            Console.WriteLine("Multiplayer server stand-in listening on 127.0.0.1:" + server.Port);
            // Runs until killed; stdin is not read, so it may run in the background without one.
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class RelayServer
    {
        private class Client
        {
            public TcpClient Tcp;
            public NetworkStream Stream;
            public ushort Id;
            public string Name;
            public readonly object WriteLock = new object();
        }

        private readonly object clientsLock = new object();
        private readonly SortedDictionary<ushort, Client> clients = new SortedDictionary<ushort, Client>();
        private TcpListener listener;
        private ushort nextId = 1;
        private volatile bool stopped;

        /// <summary>The bound port, once started.</summary>
        public int Port { get; private set; }

        /// <summary>Port 0 binds any free port; Port tells which.</summary>
        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Thread accept = new Thread(AcceptLoop) { IsBackground = true, Name = "MP accept" };
            accept.Start();
        }

        public void Stop()
        {
            stopped = true;
            listener?.Stop();
            lock (clientsLock)
            {
                foreach (Client c in clients.Values)
                    c.Tcp.Close();
                clients.Clear();
            }
        }

        private void AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient tcp;
                try
                {
                    tcp = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Client c = new Client { Tcp = tcp, Stream = tcp.GetStream() };
                Thread t = new Thread(() => ClientLoop(c)) { IsBackground = true, Name = "MP client" };
                t.Start();
            }
        }

        private void ClientLoop(Client c)
        {
            try
            {
                StreamReader reader = new StreamReader(c.Stream, new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null)
                    Handle(c, line);
            }
            catch (Exception)
            {
                // Connection reset or closed by Stop.
            }
            c.Tcp.Close();
            lock (clientsLock)
            {
                if (c.Id != 0 && clients.Remove(c.Id))
                    SendPlayers();
            }
        }

        private void Handle(Client c, string line)
        {
            if (c.Id == 0)
            {
                if (line != "HELLO" && !line.StartsWith("HELLO ")) return;
                lock (clientsLock)
                {
                    if (stopped) return;
                    c.Id = nextId++;
                    c.Name = line.Length > 6 ? line.Substring(6) : "";
                    Send(c, "WELCOME " + c.Id);
                    clients[c.Id] = c;
                    SendPlayers();
                }
                return;
            }

            string[] parts = line.Split(' ');
            if (parts[0] == "BCAST" && parts.Length >= 2)
            {
                string pkt = "PKT " + c.Id + " " + parts[1] + " " + (parts.Length > 2 ? parts[2] : "");
                lock (clientsLock)
                {
                    foreach (Client other in clients.Values)
                        if (other != c) Send(other, pkt);
                }
            }
            else if (parts[0] == "TO" && parts.Length >= 3)
            {
                ushort target;
                if (!ushort.TryParse(parts[1], out target)) return;
                string pkt = "PKT " + c.Id + " " + parts[2] + " " + (parts.Length > 3 ? parts[3] : "");
                lock (clientsLock)
                {
                    Client other;
                    if (clients.TryGetValue(target, out other)) Send(other, pkt);
                }
            }
        }

        // Callers hold clientsLock, so every client sees the lists in the same order.
        private void SendPlayers()
        {
            List<string> entries = new List<string>();
            foreach (Client c in clients.Values)
                entries.Add(c.Id + "=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(c.Name)));
            string line = "PLAYERS " + string.Join(",", entries);
            foreach (Client c in clients.Values)
                Send(c, line);
        }

        private static void Send(Client c, string line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            lock (c.WriteLock)
            {
                try
                {
                    c.Stream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception)
                {
                    // Its own thread sees the closed connection and removes it.
                    c.Tcp.Close();
                }
            }
        }
    }
}
