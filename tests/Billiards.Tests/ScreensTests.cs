/*
 * Drives the settings, navigation, HUD, dialog, narrator and text screens with scripted events and
 * frame steps, then reads the statics those screens share. Program.Event sends a named control
 * change or handler click and returns a reply. Change joins a control's event with its handler's
 * click and fails if either reply contains "cannot play". Some tests quit and start again after
 * EngineHost.Reset to show which values persist.
 */
using System.Collections;
using Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Billiards.Tests
{
	// J11-J14: the settings, navigation and in-game screens, the narrator; issue 3: LanguageManager's texts.
	public class ScreensTests : World
	{
		/// <summary>
		/// Runs a coroutine to its end in one call and ignores each yielded value, so a language
		/// load can be checked without frame steps.
		/// </summary>
		static void Run(IEnumerator e) { while (e.MoveNext()) {} }

		static T Find<T>() where T : Object { return Object.FindObjectOfType<T>(); }

		static string Scene() { return SceneManager.GetActiveScene().name; }

		// A control changed as a user changes it, then the handler the scene wires to it.
		static void Change(string control, string handler)
		{
			// Both replies are joined, so one check covers the control and its handler.
			Assert.DoesNotContain("cannot play", Program.Event(control) + Program.Event("click " + handler));
		}

		[Fact]
		public void SettingsChangedAndSavedOnQuitAreReadBackByTheNextStart()
		{
			EngineHost.LoadFirstScene("Settings");
			Program.Step(2);
			UISettings s = Find<UISettings>();
			Change("toggle buttonGame4", "UISettings.OnClickButtonDifficulty");
			Change("toggle buttonMode1", "UISettings.OnClickButtonMode");
			Change("toggle optionComputerOpponent off", "UISettings.OnClickOptionComputerOpponent");
			Program.Event("type inputPlayer2 Bea");
			Change("slide slideSoundsVolume 0.25", "UISettings.OnChangeValueSlideSoundsVolume");
			Program.Event("slide slideNarratorVolume 0.4");
			Program.Event("click UISettings.OnClickButtonTiles");
			Change("toggle buttonGerman", "UISettings.OnClickButtonLanguage");
			// The language is asserted only after four steps, so the switch is not finished by the
			// click alone.
			Program.Step(4);
			Assert.Equal(2, LanguageManager.loadedLang);
			Program.Event("key left");
			// After 30 steps the panel rests at x 1000 and the title shows the style page.
			Program.Step(30);
			Assert.Equal(1000f, Find<PanelSlider>().panelRectTransform.anchoredPosition.x);
			Assert.Equal(LanguageManager.GetText("SettingsStyle"), s.sliderTitle.text);
			// Sessions are set to 4 before Quit and cleared to 0 before Start, yet read back as 5.
			// So the count is saved on Quit and raised by one on Start.
			Analytiks.totalsessions = 4;
			Program.Quit();

			EngineHost.Reset();
			Analytiks.totalsessions = 0;
			Program.Start(0);
			Assert.Equal("Game_Snooker", Scene());
			Assert.Equal(5, Analytiks.totalsessions);
			// Expected in order: mode 1, no computer opponent, the typed name, sounds 0.25,
			// narrator 0.4, table 1, language 2.
			Assert.Equal(new object[] { 1, false, "Bea", 0.25f, 0.4f, 1, 2 },
				new object[] { UISettings.selectionMode, UISettings.computer, UISettings.player2, UISettings.volumeFX, UISettings.volumeNT, UISettings.selectTable, UISettings.defaultLanguage });
		}

		[Fact]
		public void LeavingAGameWaitsForTheSavedPositionsAndTheGameComesBackAsLeft()
		{
			PoolTests.Begin(0, false);
			PoolTests.Shot();
			Assert.NotEqual("RESTART", UINavigation.gamestate);
			// Ball 3 is moved by hand, so the checks show that its saved position is where it
			// stood when the game was left.
			Vector3 moved = new Vector3(2, Scenes.Y, 3);
			GameObject.Find("Ball 3").transform.position = moved;
			Program.Event("click UINavigation.OnClickButtonSettings");
			// Right after the click the game scene is still active: the change to Settings waits
			// until the positions are saved, which is done within four steps.
			Assert.Equal("Game_9Ball", Scene());
			Program.Step(4);
			Assert.Equal("Settings", Scene());
			Assert.Equal(moved, UINavigation.savedposition[3]);

			Program.Event("click UINavigation.OnClickButtonGame");
			Program.Step(2);
			Assert.Equal("Game_9Ball", Scene());
			Assert.Equal(moved, GameObject.Find("Ball 3").transform.position);
		}

		[Fact]
		public void HudShowsTheScoreOfAPottedBall()
		{
			PoolTests.Begin(0, false);
			UIGameHud hud = Find<UIGameHud>();
			Assert.Equal("0", hud.textScore1.text);
			// The scripted shot pots ball 1, which scores one point for player one.
			PoolTests.Shot("hit 0 1", "pot 1 3");
			Assert.Equal(1, UINavigation.score1);
			Assert.Equal("1", hud.textScore1.text);
			Assert.Equal(UISettings.player1, hud.textName1.text);
			Assert.Equal(Color.white, hud.textName1.color);
			Assert.Equal(LanguageManager.GetText("Rounds"), hud.textRoundsTitle2.text);
		}

		[Fact]
		public void WonGameCountsTheRoundAndYesRestartsWithTheLoserBreaking()
		{
			PoolTests.Begin(0, false);
			// Marks player one as the winner directly; one step then opens the dialog.
			UINavigation.winner = UISettings.player1;
			UINavigation.finished = true;
			Program.Step(1);
			UIGameDialog dialog = Find<UIGameDialog>();
			Assert.True(dialog.panelDialog.activeSelf);
			Assert.Equal(UISettings.player1 + " " + LanguageManager.GetText("IsTheWinner") + LanguageManager.GetText("WantToContinue"), dialog.textMessage.text);
			GameObject ball = GameObject.Find("Ball 0");
			Program.Event("click UIGameDialog.OnClickButtonYes");
			Program.Step(2);
			// Unity's overloaded == reports a destroyed object as null, so this shows the old
			// table was unloaded.
			Assert.True(ball == null);
			Assert.Equal("Game_9Ball", Scene());
			// Expected after Yes: one round to player one, none to player two, player 2 breaks,
			// winner cleared, messages off.
			Assert.Equal(new object[] { 1, 0, 2, "", false }, new object[] { UINavigation.rounds1, UINavigation.rounds2, UINavigation.currentplayer, UINavigation.winner, UINavigation.messagenabler });
		}

		[Fact]
		public void NarratorSpeaksThePhraseInTheChosenLanguageAtItsVolume()
		{
			PoolTests.Begin(0, false);
			// Language 1 gives the clip name its "French: " prefix; the volume comes from
			// volumeNT.
			UISettings.defaultLanguage = 1;
			UISettings.volumeNT = 0.3f;
			AudioPhrases.toSpeak = "Great shot!";
			Program.Step(1);
			AudioSource voice = Find<AudioPhrases>().GetComponent<AudioSource>();
			Assert.Equal("French: Great shot!", voice.clip.name);
			Assert.Equal(0.3f, voice.volume);
		}

		[Fact]
		public void DoubleClickInvitesNobodyWhileLoggedOutOrAnInvitationIsPending()
		{
			UISettings.selectionMode = 2;
			EngineHost.LoadFirstScene("Settings");
			Program.Step(2);
			// With login and one available friend, one step builds friendsButtons[0].
			GUIQuabetix.friendslist = new[] { "Bob" };
			GUIQuabetix.statuslist = new[] { "available" };
			GUIQuabetix.loggedin = true;
			Program.Step(1);
			MyIndex bob = UISettings.friendsButtons[0].GetComponent<MyIndex>();
			// First call runs with an invitation pending, the second while logged out; neither may
			// set invited.
			GUIQuabetix.invitedby = "Carol";
			Find<UISettings>().OnDoubleClickOnlinePlayer(bob);
			GUIQuabetix.invitedby = "";
			GUIQuabetix.loggedin = false;
			Find<UISettings>().OnDoubleClickOnlinePlayer(bob);
			Assert.Equal("", GUIQuabetix.invited);
		}

		[Fact]
		public void TextsAreLookedUpFallBackToTheKeyAndFollowTheLanguage()
		{
			Assert.Equal("Connecting, please wait...", LanguageManager.GetText("ConnectingPleaseWait"));
			// An unknown key comes back unchanged.
			Assert.Equal("NoSuchText", LanguageManager.GetText("NoSuchText"));
			EngineHost.LoadFirstScene("Instructions");
			Program.Step(1);
			string text = Find<UIIntructions>().textInstructions.text;
			// The instruction texts are joined with blank lines, from the first through the
			// seventh.
			Assert.StartsWith(LanguageManager.GetText("Instructions1") + "\n\n" + LanguageManager.GetText("Instructions2") + "\n\n", text);
			Assert.EndsWith("\n\n" + LanguageManager.GetText("Instructions7"), text);

			// After loading language 10, this key still returns the same text, and TextControl
			// right-aligns the label.
			Run(LanguageManager.LoadLanguage(10));
			Assert.Equal(10, LanguageManager.loadedLang);
			Assert.Equal("Connecting, please wait...", LanguageManager.GetText("ConnectingPleaseWait"));
			Text label = Find<UIIntructions>().textInstructions;
			HelperUI.TextControl(label, "x");
			Assert.Equal(TextAnchor.MiddleRight, label.alignment);
		}
	}
}
