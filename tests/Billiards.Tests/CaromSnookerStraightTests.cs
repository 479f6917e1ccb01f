using System;
using UnityEngine;
using Xunit;
using Example;

// J5 snooker, J6 straight pool, J7 3-balls carom, with J8 aim and strike and J9 the computer
// opponent on these tables, played through the example's input lines.
namespace Billiards.Tests.CaromSnookerStraight
{
	// A two-player table (mode 1) of the saved game, started as the program starts it.
	public abstract class Table : World
	{
		protected Table(int game, bool computer, int player = 1)
		{
			PlayerPrefs.SetInt("Game", game);
			PlayerPrefs.SetInt("Mode", 1);
			PlayerPrefs.SetInt("ComputerPlayer", computer ? 1 : 0);
			UINavigation.currentplayer = player;
			Program.Start(0);
		}

		// Plays the input lines and returns the last state line.
		protected static string Play(params string[] lines)
		{
			string state = "";
			foreach (string line in lines)
			{
				state = Program.Event(line);
				Assert.DoesNotContain("cannot play", state);
			}
			return state;
		}

		// One shot with the cue ball `cue`: aimed, struck, then the contacts and pots the physics
		// would report, the table at rest and the wait before the next shot.
		protected static string Shot(int cue, params string[] contacts)
		{
			Play("down " + cue, "drag 0 0", "up", "frames 10");
			Play(contacts);
			return Play("rest", "frames 40");
		}

		// A ball taken off the table before the test's shots, as if potted earlier: on the return.
		protected static void Off(int n)
		{
			GameObject.Find("Ball " + n).transform.position = new Vector3(0, Scenes.Return, -7.45f);
		}

		protected static Vector3 At(int n)
		{
			return GameObject.Find("Ball " + n).transform.position;
		}
	}

	public class SnookerTests : Table
	{
		public SnookerTests() : base(4, false)
		{
			Play("down 0");
		}

		[Fact]
		public void RedThenColourScoresAndTheColourIsRespotted()
		{
			Material dot = GameObject.Find("SpinDot").GetComponent<Renderer>().material;
			Assert.Contains("score=1-0", Shot(0, "hit 0 1", "pot 1 4"));
			Assert.False(Ball_Spin_Snooker.redballs);
			Assert.Equal(new Color(0.1f, 0.1f, 0.7f, 1f), dot.color);
			string state = Shot(0, "hit 0 21", "pot 21 3");
			Assert.Contains("player=1 score=8-0", state);
			Assert.False(Ball_Control_Snooker.pocketed[21]);
			Assert.Equal(UINavigation.initposition[21], At(21));
			Assert.True(Ball_Spin_Snooker.redballs);
			Assert.Equal(new Color(0.7f, 0.1f, 0.1f, 1f), dot.color);
		}

		[Fact]
		public void FoulIsAnsweredWithPlayOrPass()
		{
			Shot(0, "hit 0 1", "pot 1 4");
			// On the black a red and the white follow it in: the black's 7 goes back once.
			string state = Shot(0, "hit 0 21", "pot 21 3", "pot 5 2", "pot 0 6");
			Assert.Contains("player=1 score=1-0", state);
			Assert.Contains("phrase=\"Fault. Relocate the ball\"", state);
			Assert.True(UnityEngine.Object.FindObjectOfType<UIFoulDialog>().panelFoul.activeSelf);
			Assert.Contains("player=2 score=1-4", Play("click UIFoulDialog.OnClickButtonPlay"));
			Assert.True(CameraControl.whitegrabbed);
			Assert.True(Ball_Spin_Snooker.redballs);
			// Player 2 strikes a colour first while on the reds; Pass makes them play again.
			Play("down 0");
			Assert.Contains("phrase=\"Fault\"", Shot(0, "hit 0 16"));
			Assert.Contains("player=2 score=5-4", Play("click UIFoulDialog.OnClickButtonPass"));
			Assert.False(Ball_Control_Snooker.faultquestion);
		}

		[Fact]
		public void TiedFrameIsDecidedOnTheRespottedBlack()
		{
			// Every ball but the black went down in earlier shots.
			for (int n = 1; n < 21; n++)
			{
				Off(n);
				GameObject.Find("Ball " + n).GetComponent<Ball_Control_Snooker>().amIpocketed = true;
			}
			Play("frames 1");
			Ball_Spin_Snooker.redballs = Ball_Spin_Snooker.lastred = false;
			UINavigation.score2 = 7;
			string state = Play("down 0", "drag 0 0", "up", "frames 10", "hit 0 21", "pot 21 3", "rest", "frames 2");
			Assert.Contains("score=7-7", state);
			Assert.Contains("phrase=\"Tied Score\"", state);
			Assert.False(Ball_Control_Snooker.pocketed[21]);
			Assert.Equal(UINavigation.initposition[21], At(21));
			state = Play("frames 40");
			Assert.Contains("player=1 score=7-7", state);
			Assert.Contains("winner=\"\"", state);
			state = Shot(0, "hit 0 21", "pot 21 3");
			Assert.Contains("score=14-7", state);
			Assert.Contains("winner=\"" + UISettings.player1 + "\"", state);
			Assert.Contains("rounds=1-0", state);
		}
	}

	public class SnookerComputerTests : Table
	{
		public SnookerComputerTests() : base(4, true) {}

		// After player 1 sinks the white the computer takes it in hand and sets it 2 units behind
		// the red it plays, on that red's line to a pocket.
		[Fact]
		public void ComputerPutsTheWhiteInHandBehindItsTarget()
		{
			for (int n = 2; n < 16; n++) {Off(n);}
			Play("down 0");
			Assert.Contains("player=2", Shot(0, "hit 0 1", "pot 0 3"));
			Assert.False(CameraControl.whitegrabbed);
			Assert.True(Mathf.Abs(Vector3.Distance(At(0), At(1)) - 2) < 0.05f, At(0).ToString());
		}
	}

	public class StraightPoolTests : Table
	{
		public StraightPoolTests() : base(3, false)
		{
			Play("down 0");
		}

		// Calls a ball and a pocket as the player clicks them.
		internal static void Call(int ball, int pocket)
		{
			Play("down " + ball, "up", "frames 35", "down Selector" + pocket, "up", "frames 60");
			Assert.Equal(ball, Ball_Spin_Straight.selectedball);
			Assert.Equal(pocket, Ball_Spin_Straight.selectedpocket);
		}

		[Fact]
		public void CalledBallScoresInTheCalledPocketOnly()
		{
			Call(5, 3);
			Assert.Contains("player=1 score=1-0 turns=0-0 rounds=1-0", Shot(0, "hit 0 5", "pot 5 3"));
			Call(6, 1);
			Assert.Contains("player=2 score=1-0 turns=1-0", Shot(0, "hit 0 6", "pot 6 4"));
		}

		[Fact]
		public void LastBallDownReracksTheTable()
		{
			for (int n = 1; n < 15; n++) {Off(n);}
			Call(15, 2);
			// The cue ball stands in the rack area, where the new rack's triangle takes it in.
			GameObject.Find("Ball 0").transform.position = new Vector3(8, Scenes.Y, 0);
			Assert.Contains("player=1 score=1-0", Shot(0, "hit 0 15", "pot 15 2"));
			Assert.False(UnityEngine.Object.FindObjectOfType<Ball_Spin_Straight>().triangle.activeSelf);
			for (int n = 0; n < 16; n++)
			{
				Assert.False(Ball_Control_Straight.pocketed[n]);
				Assert.Equal(Ball_Spin_Straight.temppos[n], At(n));
			}
		}

		[Fact]
		public void TargetScoreWins()
		{
			UINavigation.score1 = 9;
			Call(1, 6);
			Assert.Contains("winner=\"" + UISettings.player1 + "\"", Shot(0, "hit 0 1", "pot 1 6"));
			Assert.Equal(20, UISettings.targetcount);
		}
	}

	public class StraightPoolComputerTests : Table
	{
		public StraightPoolComputerTests() : base(3, true, 2) {}

		[Fact]
		public void ComputerCallsAndShootsTheLastBallLeft()
		{
			for (int n = 1; n < 15; n++) {Off(n);}
			Assert.Contains("shots=2", Play("frames 300"));
			Assert.Equal(15, Ball_Spin_Straight.selectedball);
		}
	}

	public class StraightPoolBallInHandTests : Table
	{
		public StraightPoolBallInHandTests() : base(3, true) {}

		// After player 1 sinks the cue ball the computer takes it in hand and sets it 2 units
		// behind the ball it plays.
		[Fact]
		public void ComputerPutsTheBallInHandBehindItsTarget()
		{
			for (int n = 2; n < 16; n++) {Off(n);}
			Play("down 0");
			StraightPoolTests.Call(1, 3);
			Assert.Contains("player=2", Shot(0, "hit 0 1", "pot 0 3"));
			Assert.False(CameraControl.whitegrabbed);
			Assert.True(Mathf.Abs(Vector3.Distance(At(0), At(1)) - 2) < 0.05f, At(0).ToString());
		}
	}

	public class ThreeBallsTests : Table
	{
		public ThreeBallsTests() : base(2, false) {}

		[Fact]
		public void CaromScoresAndTheRunGoesOn()
		{
			Assert.Contains("player=1 score=1-0 turns=0-0 rounds=1-0", Shot(0, "hit 0 1", "hit 0 2"));
			Assert.Contains("player=1 score=2-0 turns=0-0 rounds=2-0", Shot(0, "hit 0 2", "hit 0 1"));
		}

		[Fact]
		public void MissPassesTheTurnAndEndsTheRun()
		{
			Assert.Contains("player=2 score=0-0 turns=1-0", Shot(0, "hit 0 1", "hit 0 1"));
			Assert.Equal(0, UINavigation.sequence);
			Assert.Contains("player=2 score=0-1 turns=1-0 rounds=0-1", Shot(1, "hit 1 0", "hit 1 2"));
		}

		[Fact]
		public void TargetScoreWins()
		{
			UINavigation.score1 = 9;
			Assert.Contains("winner=\"" + UISettings.player1 + "\"", Shot(0, "hit 0 1", "hit 0 2"));
			Assert.Equal(20, UISettings.targetcount);
		}
	}

	public class ThreeBallsComputerTests : Table
	{
		public ThreeBallsComputerTests() : base(2, true, 2) {}

		[Fact]
		public void ComputerAimsOnceAndShootsOnce()
		{
			// One planner a turn: its cue is drawn for 50 frames, then 0.2 s, before the strike.
			Assert.Contains("shots=1", Play("frames 55"));
			Assert.Contains("shots=2", Play("frames 20"));
			Assert.Contains("player=1 score=0-0 turns=0-1 rounds=0-0 shots=2", Play("rest", "frames 150"));
		}
	}
}
