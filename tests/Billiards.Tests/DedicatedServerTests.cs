/*
 * Tests a dedicated server that seats joining clients at one table per match. Each match id gets a
 * table scene loaded alongside Splash, with the inviter in seat 1 and the invitee in seat 2. At
 * most four tables are loaded, a fifth match is refused with ServerFullMessage, and a table is
 * unloaded once both of its players have left. Each test starts with the server already listening
 * and stops it on dispose.
 */
using System;
using System.Linq;
using Billiards.Networking;
using Example;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Billiards.Tests
{
	// J18: the dedicated server started from Splash as the example's `--server` start does; players of
	// other processes are stand-in client connections sending their MatchJoinMessage.
	public class DedicatedServerTests : World
	{
		public DedicatedServerTests()
		{
			Assert.True(Server.Start(), "dedicated server listening");
		}

		public override void Dispose()
		{
			if (NetworkManager.singleton != null) {NetworkManager.singleton.StopServer();}
			base.Dispose();
		}

		static int Seat(NetworkConnectionToClient c)
		{
			int seat;
			// Server.Table returns the table index and puts the seat in its out value. The tests
			// expect -1 from it for a client that has no table.
			Server.Table(c, out seat);
			return seat;
		}

		static int LoadedTables()
		{
			int n = 0;
			// Counts the loaded scenes whose name starts with Game_, which are the table scenes,
			// so Splash and Settings are left out.
			for (int i = 0; i < SceneManager.sceneCount; i++) {if (SceneManager.GetSceneAt(i).name.StartsWith("Game_")) {n++;}}
			return n;
		}

		[Fact]
		public void TwoPlayersOfAMatchAreSeatedAtOneTable()
		{
			// The invitee joins first, yet must still end up in seat 2, with the inviter in seat
			// 1.
			var invitee = Server.Join("m1", false, "Game_8Ball");
			var inviter = Server.Join("m1", true, "Game_8Ball");
			Until(() => Seat(invitee) == 2 && Seat(inviter) == 1, "both seated");

			int seat;
			int table = Server.Table(inviter, out seat);
			Assert.Equal(table, Server.Table(invitee, out seat));
			Assert.Equal("Game_8Ball", Server.TableScene(table));
			Assert.NotNull(Billiards8BallPoseSync.ForMatch(table));
			Assert.Equal(1, LoadedTables());
			Assert.Equal("Splash", SceneManager.GetSceneAt(0).name);
		}

		[Fact]
		public void AFifthMatchIsRefusedAndItsClientReturnsToSettings()
		{
			for (int m = 1; m <= 4; m++) {Server.Join("m" + m, true, "Game_9Ball");}
			Until(() => LoadedTables() == 4, "four tables");
			var fifth = Server.Join("m5", true, "Game_9Ball");
			Until(() => !fifth.ClientConnected, "the fifth client dropped");
			// NotReadyMessage is skipped so that the last message of any other kind must be the
			// refusal.
			Assert.IsType<ServerFullMessage>(fifth.Received.Last(m => !(m is NotReadyMessage)));
			Assert.Equal(-1, Server.Table(fifth, out _));
			Assert.Equal(4, LoadedTables());

			// The refused player's own process: its client joins the server and gets that message.
			NetworkManager.singleton.StopServer();
			// Setting the property through reflection and clearing the seat lock lets the next
			// start run as a client process instead of the dedicated server.
			typeof(BilliardsNetworkBootstrap).GetProperty("RunningAsDedicatedServer").SetValue(null, false);
			BilliardsOnlineMode.ClearDedicatedSeatLock();
			EngineHost.Reset();
			Scenes.Install();
			BilliardsLanMatch.DedicatedServerHost = "127.0.0.1";
			BilliardsLanMatch.SetClientPending(BilliardsLanMatch.DedicatedServerHost, "Ann", "Bob");
			BilliardsLanMatch.PendingMatchId = "m5";
			BilliardsLanMatch.PendingIsInviter = true;
			UISettings.serverDialog = "";
			EngineHost.LoadFirstScene("Settings");
			RemoteServer.Listen(BilliardsLanMatch.DedicatedServerPort);
			SceneManager.LoadScene("Game_9Ball");
			EngineHost.RunFrames(2);
			Assert.Contains(RemoteServer.Received, m => m is MatchJoinMessage j && j.matchId == "m5" && j.gameScene == "Game_9Ball");
			// The refusal captured on the server side is replayed to this client. The client must
			// then return to Settings, show a dialog mentioning the limit, and stop.
			RemoteServer.Send(fifth.Received.OfType<ServerFullMessage>().First());
			EngineHost.RunFrames(2);
			RemoteServer.Stop();
			Assert.Equal("Settings", SceneManager.GetActiveScene().name);
			Assert.Contains("limit", UISettings.serverDialog);
			Assert.False(NetworkClient.active);
		}

		// A LAN table was open when the server was started: that manager serves all the server's matches, each
		// unseen by the others.
		[Fact]
		public void AServerStartedOverALanTableSeatsTwoMatchesApart()
		{
			NetworkManager.singleton.StopServer();
			typeof(BilliardsNetworkBootstrap).GetProperty("RunningAsDedicatedServer").SetValue(null, false);
			BilliardsOnlineMode.ClearDedicatedSeatLock();
			// Passing through Settings and a game scene before Splash means a LAN table is already
			// open when Splash starts the server.
			foreach (string scene in new[] { "Settings", "Game_9Ball", "Splash" }) {SceneManager.LoadScene(scene); Server.Step(2);}
			Assert.True(NetworkServer.active && BilliardsOnlineMode.IsDedicatedServer);
			var inviter = Server.Join("m1", true, "Game_9Ball");
			var invitee = Server.Join("m1", false, "Game_9Ball");
			var other = Server.Join("m2", true, "Game_8Ball");
			Until(() => Seat(inviter) == 1 && Seat(invitee) == 2 && Seat(other) == 1, "two matches seated");
			uint pose = Billiards8BallPoseSync.ForMatch(Server.Table(other, out _)).GetComponent<NetworkIdentity>().netId;
			// The m1 inviter must never receive the spawn of the m2 table's pose object.
			Assert.DoesNotContain(inviter.Received, m => m is SpawnMessage s && s.netId == pose);
		}

		[Fact]
		public void ATableIsUnloadedWhenBothPlayersLeave()
		{
			var inviter = Server.Join("m1", true, "Game_Snooker");
			var invitee = Server.Join("m1", false, "Game_Snooker");
			// A join with an empty match id and an empty scene is expected to take seat 1 at a
			// Game_9Ball table, as checked below.
			var other = Server.Join("", false, "");
			Until(() => Seat(inviter) == 1 && Seat(invitee) == 2 && Seat(other) == 1, "three seated");
			int table = Server.Table(inviter, out _);
			Assert.Equal("Game_9Ball", Server.TableScene(Server.Table(other, out _)));

			inviter.ClientDisconnect();
			// With only the inviter gone, the table still holds Game_Snooker.
			Server.Step(5);
			Assert.Equal("Game_Snooker", Server.TableScene(table));
			invitee.ClientDisconnect();
			Until(() => Server.TableScene(table) == null, "the table unloaded");
			Assert.Equal(1, LoadedTables());
			Assert.Null(BilliardsSnookerPoseSync.ForMatch(table));
		}

		[Fact]
		public void AClientLeavingWhileItsTableLoadsIsNotSeated()
		{
			var inviter = Server.Join("m1", true, "Game_Straight");
			var invitee = Server.Join("m1", false, "Game_Straight");
			inviter.ClientDisconnect();
			Until(() => Seat(invitee) == 2, "the invitee seated");
			// The extra steps give any seating queued for the departed inviter a chance to run
			// before the test checks that it got no table and no identity.
			Server.Step(2);
			Assert.Equal(-1, Server.Table(inviter, out _));
			Assert.Null(inviter.identity);

			invitee.ClientDisconnect();
			Until(() => LoadedTables() == 0 && Server.TableScene(0) == null, "the table unloaded");
		}
	}
}
