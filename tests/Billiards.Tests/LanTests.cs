using System;
using System.Linq;
using System.Reflection;
using Billiards.Networking;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Billiards.Tests
{
	// J17: LAN play as the lobby's Gotoplay leaves it (BilliardsLanMatch), for each game. This process is the host with
	// a stand-in client connection as the other player, or a pure client of a remote host (RemoteServer).
	public class LanTests : World
	{
		// game scene, its replication, its pose sync, the sync's log tag
		public static readonly object[][] Games =
		{
			new object[] { "Game_9Ball", typeof(Billiards9BallReplication), typeof(Billiards9BallPoseSync), "BilliardsNet9" },
			new object[] { "Game_8Ball", typeof(Billiards8BallReplication), typeof(Billiards8BallPoseSync), "BilliardsNet8" },
			new object[] { "Game_Snooker", typeof(BilliardsSnookerReplication), typeof(BilliardsSnookerPoseSync), "BilliardsNetSnooker" },
			new object[] { "Game_Straight", typeof(BilliardsStraightReplication), typeof(BilliardsStraightPoseSync), "BilliardsNetStraight" },
			new object[] { "Game_3Balls", typeof(Billiards3BallsReplication), typeof(Billiards3BallsPoseSync), "BilliardsNet3" },
		};

		public LanTests()
		{
			UISettings.selectionMode = 2;
		}

		public override void Dispose()
		{
			if (NetworkManager.singleton != null) {NetworkManager.singleton.StopHost();}
			RemoteServer.Stop();
			base.Dispose();
		}

		// From the settings screen, as the lobby's Gotoplay loads the table; the remote host listens.
		static void Play(string scene)
		{
			EngineHost.LoadFirstScene("Settings");
			RemoteServer.Listen(BilliardsNetworkBootstrap.LanPort);
			SceneManager.LoadScene(scene);
			EngineHost.RunFrames(2);
		}

		static object Call(Component sync, string method, params object[] args)
		{
			MethodInfo m = sync.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).First(x => x.Name == method && x.GetParameters().Length == args.Length);
			return m.Invoke(sync, args);
		}

		static object Static(Type sync, string member, params object[] args)
		{
			if (args.Length == 0 && sync.GetProperty(member) != null) {return sync.GetProperty(member).GetValue(null);}
			return sync.GetMethod(member, BindingFlags.Static | BindingFlags.Public).Invoke(null, args);
		}

		static int SyncedTurn(Component sync)
		{
			return (int)sync.GetType().GetField("_syncedCurrentPlayer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(sync);
		}

		[Theory]
		[MemberData(nameof(Games))]
		public void HostPlaysTheJoinedClient(string scene, Type replication, Type syncType, string tag)
		{
			BilliardsLanMatch.SetHostPending("Ann", "Bob");
			Play(scene);
			Assert.True(NetworkServer.active && NetworkClient.active);
			Assert.NotNull(NetworkManager.singleton.GetComponent(replication));
			var sync = (Component)Static(syncType, "Instance");
			Assert.NotNull(sync);
			Assert.Equal(1, UISettings.myturn);
			Assert.Equal("Ann", UISettings.player1);

			// the other player joins
			NetworkConnectionToClient bob = NetworkServer.ConnectLocalClient();
			bob.ClientAddPlayer();
			Assert.NotNull(bob.identity);

			// the host's shot ends: the cue ball's control passes the turn to the client (the SyncVar the client gets)
			Component cue = GameObject.Find("Ball 0").GetComponents<Component>().First(c => c.GetType().Name.StartsWith("Ball_Control_"));
			cue.GetType().GetMethod("changeplayer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase).Invoke(cue, new object[] { "" });
			Assert.Equal(2, UINavigation.currentplayer);
			Assert.Equal(2, SyncedTurn(sync));

			// client's shot, as its Commands reach the host
			Call(sync, "CmdRemoteScore", 1, 2, 3, 5, 0, 0, bob);
			Assert.Equal(5, UINavigation.score2);
			Assert.Equal(2, UINavigation.turns2);
			Call(sync, "CmdRequestTurnChange", 1, bob);
			Assert.Equal(1, UINavigation.currentplayer);
			Assert.Equal(1, SyncedTurn(sync));

			if (scene == "Game_Snooker")
			{
				// the client potted the pink and was asked whether the opponent plays on after its foul
				Ball_Control_Snooker.pocketed[20] = Ball_Control_Snooker.faultquestion = false;
				Call(sync, "CmdRemotePocketed", 20, bob);
				Call(sync, "CmdRemoteFaultQuestion", 1, bob);
				Assert.True(Ball_Control_Snooker.pocketed[20] && Ball_Control_Snooker.faultquestion);
				// the client's turn handoff asks for no recolour of the spin dot
				Call(sync, "CmdChangeRemotePlayer", "", 1, 1, 2, true, false, bob);
				Assert.False(Spin_Dot_Snooker.changecolor);
				// the client's frame ended tied: the black is back in play here too
				Ball_Control_Snooker.pocketed[21] = true;
				Call(sync, "CmdRemoteTie", bob);
				Assert.False(Ball_Control_Snooker.pocketed[21]);
			}

			// the game dialog's close box and stop reach this game's sync; the client's reach the host
			BilliardsNet.SendCloseBox();
			BilliardsNet.SendStopGame();
			Assert.Contains("[" + tag + "] SendCloseBox", EngineHost.Log);
			Assert.Contains("[" + tag + "] SendStopGame", EngineHost.Log);
			UINavigation.messagenabler = UINavigation.finished = true;
			Call(sync, "CmdCloseBox", bob);
			Assert.False(UINavigation.messagenabler || UINavigation.finished);
			Call(sync, "CmdStopGame", bob);
			Assert.Equal(0, UISettings.selectionMode);

			// restart: the table reloads for both players with a new sync (3-balls has no restart)
			UISettings.selectionMode = 2;
			BilliardsNet.SendRestartGame();
			EngineHost.RunFrames(2);
			if (scene == "Game_3Balls")
			{
				Assert.DoesNotContain(bob.Received, m => m is SceneMessage);
				Assert.Same(sync, Static(syncType, "Instance"));
			}
			else
			{
				Assert.Contains(bob.Received, m => m is SceneMessage s && s.sceneName == scene);
				Assert.Equal("RESTART", UINavigation.gamestate);
				Component again = (Component)Static(syncType, "Instance");
				Assert.True(again != null && again != sync);
				Assert.True(NetworkServer.active);
			}

			// leaving the game scene tears the manager down
			SceneManager.LoadScene("Settings");
			EngineHost.RunFrames(2);
			Assert.True(NetworkManager.singleton == null);
			Assert.False(NetworkServer.active || NetworkClient.active);
			Assert.False(bob.ClientConnected);
		}

		[Theory]
		[MemberData(nameof(Games))]
		public void ClientPlaysTheRemoteHost(string scene, Type replication, Type syncType, string tag)
		{
			BilliardsLanMatch.SetClientPending("localhost", "Ann", "Bob");
			Play(scene);
			Assert.True(RemoteServer.clientConnected);
			Assert.NotNull(NetworkManager.singleton.GetComponent(replication));
			Assert.Contains(RemoteServer.Received, m => m is AddPlayerMessage);
			GameObject go = RemoteServer.Spawn(syncType.Name);
			Component sync = go.GetComponent(syncType);
			Assert.Same(sync, Static(syncType, "Instance"));
			Assert.Equal(2, UISettings.myturn);
			Assert.Equal("Bob", UISettings.player2);

			// the host's shot reaches this client: its score Rpc, then the turn SyncVar
			Call(sync, "RpcRemoteScore", 1, 0, 4, 0, 0, 0);
			Assert.Equal(4, UINavigation.score1);
			RemoteServer.SetSyncVar(go, "_syncedCurrentPlayer", 2);
			Assert.True(UINavigation.currentplayer == 2, tag + ": the turn hook did not run");

			if (scene == "Game_Snooker")
			{
				Ball_Control_Snooker.pocketed[21] = Ball_Control_Snooker.faultquestion = false;
				Call(sync, "RpcRemotePocketed", 21);
				Call(sync, "RpcRemoteFaultQuestion", 1);
				Assert.True(Ball_Control_Snooker.pocketed[21] && Ball_Control_Snooker.faultquestion);
			}

			// the host's close box and stop
			UINavigation.messagenabler = UINavigation.finished = true;
			Call(sync, "RpcCloseBox");
			Assert.False(UINavigation.messagenabler || UINavigation.finished);
			Call(sync, "RpcStopGame");
			Assert.Equal(0, UISettings.selectionMode);

			// the host leaves: the client is dropped, then leaving the table tears down its manager
			RemoteServer.DisconnectClient();
			Assert.False(NetworkClient.active);
			SceneManager.LoadScene("Settings");
			EngineHost.RunFrames(2);
			Assert.True(NetworkManager.singleton == null);
		}
	}
}
