using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Billiards.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Billiards.Tests
{
	// J15/J16: the game's GUIQuabetix (player A, the trial account) against the lobby server stand-in; the second
	// player, Bob, is another game's lobby client, driven as the posts that game sends.
	public class LobbyTests : World
	{
		readonly LobbyServer.Server server = new LobbyServer.Server();
		readonly string room;
		bool serverUp;
		static readonly HttpClient http = new HttpClient();
		string bobLast = "0";
		readonly List<string> bobSeen = new List<string>();

		public LobbyTests()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			server.Start(port);
			serverUp = true;
			room = "http://127.0.0.1:" + port + "/BilliardsRoom/";
			GUIQuabetix.servername = room;
			UISettings.selectionMode = 2;
			EngineHost.LoadFirstScene("Settings");
			EngineHost.RunFrames(2);
		}

		public override void Dispose()
		{
			base.Dispose();
			if (serverUp) {server.Stop();}
		}

		static UISettings Screen() { return UnityEngine.Object.FindObjectOfType<UISettings>(); }

		// Bob's game: one poll of the room (with a chat line when given), as GUIQuabetix.Beam/SendMsg post it.
		// Returns the users present; the lines addressed to him are kept in bobSeen.
		string Bob(string line = null)
		{
			var form = new Dictionary<string, string> { { "ajx_user", "00099" }, { "ajx_name", "available#Bob" }, { "ajx_last", bobLast }, { "ajx_zone", "0" }, { "rnd", "36843314" } };
			if (line != null) {form["ajx_line"] = line; form["ajx_lbiu"] = "000"; form["ajx_lclr"] = "0";}
			string reply = http.PostAsync(room + "aroom.php", new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
			string[] parts = reply.Split('^');
			bobLast = parts[0];
			foreach (string m in parts[1].Split('|'))
			{
				if (m.IndexOf(" to Bob") > -1) {bobSeen.Add(m.Substring(m.LastIndexOf('*') + 1));}
			}
			return parts[2];
		}

		void LogIn()
		{
			Screen().OnClickButtonLogin();
			Until(() => GUIQuabetix.loggedin && GUIQuabetix.friendslist.Length > 0, "login");
		}

		void BobJoins()
		{
			Bob();
			Until(() => Array.IndexOf(GUIQuabetix.friendslist, "Bob") > -1, "Bob in the friends list");
		}

		string BobGets(string text)
		{
			string found = null;
			Until(() => { Bob(); found = bobSeen.Find(m => m.IndexOf(text) > -1); return found != null; }, text);
			return found;
		}

		[Fact]
		public void TrialPlayerLogsInSeesTheRoomAndLogsOut()
		{
			LogIn();
			string me = GUIQuabetix.username;
			Assert.StartsWith("Trial", me);
			Assert.Equal("me", GUIQuabetix.statuslist[Array.IndexOf(GUIQuabetix.friendslist, me)]);
			Assert.Equal("127.0.0.1", BilliardsLanMatch.DedicatedServerHost);
			BobJoins();
			Assert.Equal("available", GUIQuabetix.statuslist[Array.IndexOf(GUIQuabetix.friendslist, "Bob")]);
			Assert.Contains("#" + me + "*", Bob());

			Screen().OnClickButtonLogout();
			Until(() => !GUIQuabetix.loggedin, "logout");
			Assert.DoesNotContain("#" + me + "*", Bob());
		}

		// A player whose name holds the name drawn for A is in the room: that name is still free.
		[Fact]
		public void ANameInsideAnotherPlayersNameIsStillFree()
		{
			UnityEngine.Random.InitState(2);
			string drawn = "Trial" + UnityEngine.Random.Range(100, 1000);
			UnityEngine.Random.InitState(2);
			var form = new Dictionary<string, string> { { "ajx_user", "00098" }, { "ajx_name", "available#" + drawn + "0" }, { "ajx_last", "0" }, { "ajx_zone", "0" } };
			http.PostAsync(room + "aroom.php", new FormUrlEncodedContent(form)).Result.Dispose();
			LogIn();
			Assert.Equal(drawn, GUIQuabetix.username);
		}

		// Bob invites A to Straight; A accepts, Bob's game answers "Server ready", A's game scene loads as its client.
		[Fact]
		public void AcceptedInvitationLoadsTheMatchAsClientOfTheInviter()
		{
			LogIn();
			BobJoins();
			string me = GUIQuabetix.username;
			Bob("004 3 5 invitation to " + me + " withpublicip 198.51.100.7 andlocalip 10.1.1.2 andsubnet 255.255.255.0 natstatus N");
			Until(() => GUIQuabetix.invitedby == "Bob", "the invitation");
			Assert.Contains("Bob", GUIQuabetix.msgstring);
			Screen().OnClickButtonYes();
			Assert.EndsWith(" matchid Bob" + me, BobGets("004 Invitation accepted from " + me + " to Bob withpublicip 127.0.0.1 andlocalip "));
			Bob("127.0.0.1 Server ready from Bob to " + me + " matchid Bob" + me);
			Until(() => SceneManager.GetActiveScene().name == "Game_Straight", "the game scene");
			Assert.Equal(2, UISettings.myturn);
			Assert.Equal(5, UISettings.targetcount);
			Assert.Contains("[BilliardsNet] Auto LAN StartClient → 127.0.0.1", EngineHost.Log);
		}

		// A logged in, in a match of the game against Bob, with no Mirror session (the relay's own case); A's name.
		string InAMatchWithBob(int game, string scene)
		{
			LogIn();
			BobJoins();
			GUIQuabetix.opponent = "Bob";
			GUIQuabetix.status = "playing#";
			UISettings.selectionGame = game;
			UISettings.myturn = 2;
			SceneManager.LoadScene(scene);
			Until(() => SceneManager.GetActiveScene().name == scene, "the game scene");
			return GUIQuabetix.username;
		}

		// J16: in a match against Bob, Bob's game relays his selections, a chat line and the end of the game
		// through the room.
		[Fact]
		public void GameRoomRelaysSelectionsChatAndStopGame()
		{
			string me = InAMatchWithBob(3, "Game_Straight");
			Bob("Ball selection from Bob to " + me + " Number 5");
			Until(() => Ball_Spin_Straight.selectedball == 5, "the ball selection");
			Bob("Pocket selection from Bob to " + me + " Number 2");
			Until(() => Ball_Spin_Straight.selectedpocket == 2, "the pocket selection");
			Bob("Send Message from Bob to " + me + " :good luck");
			Until(() => UINavigation.chatLog.Contains("\nBob     : good luck"), "the chat line");
			Bob("Stop Game from Bob to " + me);
			Until(() => !GUIQuabetix.loggedin, "the end of the match");
			Assert.Contains("Game terminated by Bob", UINavigation.chatLog);
			Assert.Equal(0, UISettings.selectionMode);
			Assert.DoesNotContain("#" + me + "*", Bob());
		}

		// J16: Bob's game relays where a ball lies, its numbers written with a dot, to a player whose
		// language writes decimals with a comma.
		[Theory]
		[InlineData(0, "Game_9Ball")]
		[InlineData(2, "Game_3Balls")]
		public void GameRoomRelaysBallPositionsWhateverTheDecimalSeparator(int game, string scene)
		{
			string me = InAMatchWithBob(game, scene);
			var culture = System.Globalization.CultureInfo.CurrentCulture;
			System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
			try
			{
				Bob("Ball position from Bob to " + me + " Number 1 at 1.5 4.46 -2.25 rot 0 0 0 1");
				Until(() => GameObject.Find("Ball 1").transform.position == new Vector3(1.5f, 4.46f, -2.25f), "the ball moved");
			}
			finally {System.Globalization.CultureInfo.CurrentCulture = culture;}
		}

		// J16: in the match the next poll of the room waits for the last, so Bob's chat line is shown once.
		[Fact]
		public void GameRoomShowsALineOnceWhenTheRoomIsSlow()
		{
			string me = InAMatchWithBob(3, "Game_Straight");
			BobSendsWhileTheRoomIsSlow("Send Message from Bob to " + me + " :good luck");
			Until(() => UINavigation.chatLog.Contains("good luck"), "the chat line");
			Thread.Sleep(300);
			EngineHost.RunFrames(5);
			Assert.Equal(UINavigation.chatLog.IndexOf("good luck"), UINavigation.chatLog.LastIndexOf("good luck"));
		}

		[Fact]
		public void DeniedInvitationIsReportedToTheInviter()
		{
			LogIn();
			BobJoins();
			string me = GUIQuabetix.username;
			UISettings.selectionGame = 1;
			GUIQuabetix.selectfriend = Array.IndexOf(GUIQuabetix.friendslist, "Bob");
			Screen().OnClickButtonInvite();
			Assert.Equal("Bob", GUIQuabetix.invited);
			BobGets("004 1 ");
			Bob("004 Invitation denied from Bob to " + me);
			Until(() => GUIQuabetix.invited == "", "the refusal");
			Assert.Equal("Bob " + LanguageManager.GetText("DidNotAccept"), GUIQuabetix.errorstring);
		}

		// Bob's entry picked, then at once another: the group turning Bob's off is no double-click on him.
		[Fact]
		public void PickingAnotherPlayerSoonAfterInvitesNobody()
		{
			LogIn();
			BobJoins();
			Until(() => UISettings.friendsButtons.Length == GUIQuabetix.friendslist.Length, "the list shown");
			Toggle bob = UISettings.friendsButtons[Array.IndexOf(GUIQuabetix.friendslist, "Bob")].GetComponent<Toggle>();
			Toggle me = UISettings.friendsButtons[Array.IndexOf(GUIQuabetix.friendslist, GUIQuabetix.username)].GetComponent<Toggle>();
			foreach (Toggle t in new[] { bob, bob, me }) {t.isOn = !t.isOn; Screen().OnClickOnlinePlayer(t);}
			Assert.Equal("", GUIQuabetix.invited);
		}

		// Both invite each other to the same game at once: A is told so, and does not refuse it as another game.
		[Fact]
		public void CrossedInvitationsForTheSameGameAreNotRefused()
		{
			LogIn();
			BobJoins();
			string me = GUIQuabetix.username;
			UISettings.selectionGame = 4;
			GUIQuabetix.selectfriend = Array.IndexOf(GUIQuabetix.friendslist, "Bob");
			Screen().OnClickButtonInvite();
			Bob("004 4 0 invitation to " + me + " withpublicip 198.51.100.7 andlocalip 10.1.1.2 andsubnet 255.255.255.0 natstatus N");
			Until(() => GUIQuabetix.errorstring == LanguageManager.GetText("SimultaneousInvitations"), "the crossed invitations");
			Assert.Equal("Bob", GUIQuabetix.invited);
		}

		[Fact]
		public void InvitationCancelledByTheInviterClosesTheDialog()
		{
			LogIn();
			BobJoins();
			string me = GUIQuabetix.username;
			Bob("004 0 0 invitation to " + me + " withpublicip 198.51.100.7 andlocalip 10.1.1.2 andsubnet 255.255.255.0 natstatus N");
			Until(() => GUIQuabetix.invitedby == "Bob", "the invitation");
			Bob("004 Invitation cancelled from Bob to " + me);
			Until(() => GUIQuabetix.invitedby == "", "the cancellation");
			Assert.Equal(LanguageManager.GetText("InvitationCancelled") + " Bob", GUIQuabetix.errorstring);
		}

		[Fact]
		public void InvitationFromAnotherVersionIsAnsweredAndShown()
		{
			LogIn();
			BobJoins();
			string me = GUIQuabetix.username;
			Bob("003 0 0 invitation to " + me + " withpublicip 198.51.100.7 andlocalip 10.1.1.2 andsubnet 255.255.255.0 natstatus N");
			BobGets("004 Different protocols from " + me + " to Bob");
			Assert.Equal("Bob " + LanguageManager.GetText("SentInvitationDiffVersion"), GUIQuabetix.errorstring);
			Assert.Equal("", GUIQuabetix.invitedby);
		}

		// Bob's game sends the line while the room answers slowly (a poll of Bob's on a slow link holds it) and 6 s
		// of A's frames pass.
		void BobSendsWhileTheRoomIsSlow(string line)
		{
			byte[] body = System.Text.Encoding.ASCII.GetBytes("ajx_user=00099&ajx_name=available%23Bob&ajx_last=" + bobLast + "&ajx_zone=0");
			byte[] head = System.Text.Encoding.ASCII.GetBytes("POST /BilliardsRoom/aroom.php HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + body.Length + "\r\n\r\n");
			using (var slow = new TcpClient("127.0.0.1", new Uri(room).Port))
			{
				slow.GetStream().Write(head, 0, head.Length);
				slow.GetStream().Write(body, 0, body.Length - 1);
				Thread.Sleep(100);
				var form = new Dictionary<string, string> { { "ajx_user", "00099" }, { "ajx_name", "available#Bob" }, { "ajx_last", bobLast }, { "ajx_zone", "0" }, { "ajx_line", line } };
				var sent = http.PostAsync(room + "aroom.php", new FormUrlEncodedContent(form));
				Thread.Sleep(100);
				EngineHost.RunFrames(300);
				slow.GetStream().Write(body, body.Length - 1, 1);
				sent.Result.Dispose();
			}
		}

		// A's next poll waits for its last, so Bob's invitation from another version is read and answered once.
		[Fact]
		public void SlowPollsDoNotReadAMessageTwice()
		{
			LogIn();
			BobJoins();
			string me = GUIQuabetix.username;
			BobSendsWhileTheRoomIsSlow("003 0 0 invitation to " + me + " withpublicip 198.51.100.7 andlocalip 10.1.1.2 andsubnet 255.255.255.0 natstatus N");
			BobGets("004 Different protocols from " + me + " to Bob");
			Thread.Sleep(300);
			EngineHost.RunFrames(5);
			Thread.Sleep(300);
			Bob();
			Assert.Single(bobSeen, m => m.IndexOf("Different protocols") > -1);
		}

		[Fact]
		public void StoppedServerShowsTheErrorAndLogsOut()
		{
			LogIn();
			server.Stop();
			serverUp = false;
			Until(() => !GUIQuabetix.loggedin, "the lost server");
			Assert.StartsWith(LanguageManager.GetText("Error") + ": ", GUIQuabetix.errorstring);
			EngineHost.Frame();
			Assert.Equal(GUIQuabetix.errorstring, Screen().errorMessageText[0].text);
		}
	}
}
