/*
 * Drives the intro through Program and EngineHost and checks the scene it opens. The saved Game
 * preference picks that scene. PlayerPrefs written before Quit survive EngineHost.Reset, so a
 * second start counts two runs. A stored email and key that do not match keep the trial: About
 * stays locked and a few shots end the game.
 */
using Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Billiards.Tests
{
	// J1 and J2: the intro, from the "Splash" scene, and the trial gate.
	public class IntroTests : World
	{
		[Fact]
		public void IntroLoadsTheSavedGameAndCountsRuns()
		{
			PlayerPrefs.SetInt("Game", 4);
			Program.Start(0);
			Assert.Equal("Game_Snooker", SceneManager.GetActiveScene().name);
			Program.Quit();

			// Reset comes between the two starts, so the second start sees only what the first one
			// saved.
			EngineHost.Reset();
			Program.Start(0);
			Assert.Equal("Game_Snooker", SceneManager.GetActiveScene().name);
			// Each start adds one run, so two starts give 2.
			Assert.Equal(2, PlayerPrefs.GetInt("Runs"));
		}

		[Fact]
		public void WrongKeyKeepsTheTrialAndTheSixthShotGoesToAbout()
		{
			PlayerPrefs.SetInt("Game", 0);
			PlayerPrefs.SetInt("Mode", 0);
			PlayerPrefs.SetString("Email", "player@example.org");
			PlayerPrefs.SetString("KeyCode", "ABCD-EFGH");
			Program.Start(150);
			PlayIntroSound intro = Object.FindObjectOfType<PlayIntroSound>();
			Assert.Equal(LanguageManager.GetText("IntroEmailKeyCode"), intro.textMessage.text);
			Assert.False(UIAbout.unlocked);

			// Steps one frame at a time until the intro leaves Splash. The 2000 cap ends the loop
			// even if the scene never changes.
			for (int i = 0; i < 2000 && SceneManager.GetActiveScene().name == "Splash"; i++) {Program.Step(1);}
			Program.Step(2);
			Assert.Equal("Game_9Ball", SceneManager.GetActiveScene().name);
			// After five shots the trial leaves the game for About in the RESTART state.
			for (int shot = 1; shot <= 5; shot++) {PoolTests.Shot();}
			Assert.Equal("About", SceneManager.GetActiveScene().name);
			Assert.Equal("RESTART", UINavigation.gamestate);
		}
	}
}
