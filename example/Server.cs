using System;
using System.Collections.Generic;
using System.Linq;
using Billiards.Networking;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
	// The dedicated server's start: `dotnet run --project example -- --server [--frames N]`. It plays the
	// host's part of a server process: presents itself as the Editor, loads a "Splash" that holds only
	// BilliardsSplashServerBootstrap with its flag set (a server plays no intro), and keeps running frames
	// (N first). Game processes connect to it over the Mirror stand-in's sockets (port 7777); more players are
	// stand-in client connections, driven by lines on standard input; after each the tables are printed:
	//   join MATCHID|- inviter|invitee [GAME]   a client connects and sends its MatchJoinMessage (- = no
	//                                          match id; no GAME = none sent), then asks for its player
	//   leave CONN                              that client leaves
	//   frames N                                N frames
	//   quit                                    the server stops
	public static class Server
	{
		static readonly Dictionary<int, NetworkConnectionToClient> clients = new Dictionary<int, NetworkConnectionToClient>();

		public static int Run(string[] args)
		{
			int frames = 0;
			for (int i = 0; i < args.Length - 1; i++)
			{
				if (args[i] == "--prefs") {PlayerPrefs.FilePath = args[i + 1];}
				if (args[i] == "--frames") {frames = int.Parse(args[i + 1]);}
			}
			if (!Start()) {Console.WriteLine("the server did not start"); return 1;}
			Step(frames);
			Console.WriteLine(State());
			string line;
			while ((line = Program.NextLine(Step)) != null && line.Trim() != "quit")
			{
				if (line.Trim() != "" && !line.StartsWith("#")) {Console.WriteLine(Event(line));}
			}
			NetworkManager.singleton.StopServer();
			Program.Quit();
			return 0;
		}

		// Starts the dedicated server as its host would; true once it listens.
		public static bool Start()
		{
			clients.Clear();
			Application.isEditor = true;
			Scenes.Install();
			EngineHost.SceneBuilder = (scene, mode) =>
			{
				if (scene == "Splash") {new GameObject("ServerBootstrap").AddComponent<BilliardsSplashServerBootstrap>().runAsServerInEditor = true;}
				else {Scenes.Build(scene, mode);}
			};
			EngineHost.LoadFirstScene("Splash");
			Step(1);
			return NetworkServer.active && BilliardsOnlineMode.IsDedicatedServer;
		}

		// A client of another process joins: it connects, sends its MatchJoinMessage as
		// BilliardsNetworkManager's client side does once connected, then gets ready and asks for its
		// player. A null gameScene sends no MatchJoinMessage. A refused client comes back unconnected.
		public static NetworkConnectionToClient Join(string matchId, bool isInviter, string gameScene)
		{
			NetworkConnectionToClient c = NetworkServer.ConnectLocalClient();
			if (c == null || !c.ClientConnected) {return c;}
			clients[c.connectionId] = c;
			if (gameScene != null) {c.ClientSend(new MatchJoinMessage { matchId = matchId ?? "", isInviter = isInviter, gameScene = gameScene });}
			c.ClientAddPlayer();
			return c;
		}

		// The table and seat of a client (-1 and 0 when it has none).
		public static int Table(NetworkConnectionToClient c, out int seat)
		{
			int table;
			BilliardsNetworkManager.TryGetDedicatedMatch(c.connectionId, out table, out seat);
			return table;
		}

		// The scene loaded for a table, or null.
		public static string TableScene(int table)
		{
			Scene s;
			return BilliardsNetworkBootstrap.TryGetDedicatedMatchScene(table, out s) ? s.name : null;
		}

		public static void Step(int n)
		{
			for (int i = 0; i < n; i++) {EngineHost.Frame();}
		}

		static string Event(string line)
		{
			string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			try
			{
				switch (w[0])
				{
					case "join":
						NetworkConnectionToClient c = Join(w[1] == "-" ? "" : w[1], w.Length > 2 && w[2] == "inviter", w.Length > 3 ? w[3] : "");
						if (c != null && !c.ClientConnected) {return "refused\n" + State();}
						break;
					case "leave": clients[int.Parse(w[1])].ClientDisconnect(); break;
					case "frames": Step(int.Parse(w[1])); return State();
					default: throw new ArgumentException("unknown event");
				}
			}
			catch (Exception e) {return "cannot play \"" + line + "\": " + e.Message;}
			Step(1);
			return State();
		}

		// Each table's scene and seats, then each client: its table and seat, and what it received.
		static string State()
		{
			string s = "server=" + (NetworkServer.active ? "listening:" + NetworkServer.listenPort : "stopped");
			for (int t = 0; t < BilliardsNetworkBootstrap.DedicatedMaxMatches; t++) {s += " table" + t + "=" + (TableScene(t) ?? "-");}
			foreach (NetworkConnectionToClient c in clients.Values.Union(NetworkServer.connections.Values))
			{
				int seat;
				int table = Table(c, out seat);
				s += "\n  conn " + c.connectionId + (c.ClientConnected ? "" : " gone") + " table=" + table + " seat=P" + seat + " received=";
				foreach (NetworkMessage m in c.Received) {s += m.GetType().Name + ",";}
			}
			return s;
		}
	}
}
