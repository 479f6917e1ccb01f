using Example;
using UnityEngine;
using Xunit;

namespace Billiards.Tests
{
	// J3 8-ball and J4 9-ball rules, J8 aim, spin and the stroke, J9 the computer opponent, played through the example's input lines.
	public class PoolTests : World
	{
		// The saved game and mode, as a fresh program start has its tallies; Game 0 is 9-ball, 1 is 8-ball.
		internal static void Begin(int game, bool computer)
		{
			PlayerPrefs.SetInt("Game", game);
			PlayerPrefs.SetInt("Mode", 1);
			PlayerPrefs.SetInt("ComputerPlayer", computer ? 1 : 0);
			Program.Start(0);
		}

		// The player on turn shoots: the cue ball put down when in hand, pressed, drawn back, released;
		// after the stroke what the table does (hits and pots), then the table at rest.
		internal static string Shot(params string[] table)
		{
			if (CameraControl.whitegrabbed) {Program.Event("down 0");}
			Program.Event("down 0");
			Program.Event("drag 5");
			Program.Event("up");
			Program.Event("frames 10");
			foreach (string e in table) {Program.Event(e);}
			Program.Event("rest");
			return Program.Event("frames 40");
		}

		static Transform Ball(int n) { return GameObject.Find("Ball " + n).transform; }

		[Fact]
		public void EightBallPotTakesGroupAndKeepsTurnMissPassesFoulGivesBallInHand()
		{
			Begin(1, false);
			Assert.Contains("player=1 score=5-0", Shot("hit 0 1", "pot 1 3"));
			Assert.Equal("Solid", Ball_Spin_8Ball.groupballs1);
			Assert.True(Object.FindObjectOfType<UIGameHud>().underlineName2.gameObject.activeSelf);
			Assert.Contains("player=2 score=5-0 turns=1-0 rounds=0-0 shots=3 state=STARTED phrase=\"Your turn Player 2\"", Shot("hit 0 2"));
			Assert.False(CameraControl.whitegrabbed);
			// Player 2 has the stripes: a solid first is a foul.
			Assert.Contains("player=1 score=5-0 turns=1-1", Shot("hit 0 3", "pot 3 1"));
			Assert.Contains("phrase=\"Fault. Relocate the ball. Your turn Player 1\"", Program.State());
			Assert.True(CameraControl.whitegrabbed);
		}

		[Theory]
		[InlineData(2, "Player1 is the winner", "Player 1")]
		[InlineData(5, "Player2 is the winner", "Player 2")]
		public void EightBallWinsInTheCalledPocketOnly(int pocket, string phrase, string winner)
		{
			Begin(1, false);
			Shot("hit 0 1", "pot 1 1");
			Shot("hit 0 2", "pot 2 1", "pot 3 2", "pot 4 3", "pot 5 4", "pot 6 5", "pot 7 6");
			Assert.Contains("phrase=\"Please select the pocket first\"", Program.Event("down 0"));
			Program.Event("down Selector2");
			Program.Event("up");
			Program.Event("frames 60");
			Assert.Equal(2, Ball_Spin_8Ball.selectedpocket);
			string end = Shot("hit 0 8", "pot 8 " + pocket);
			Assert.Contains("phrase=\"" + phrase + "\" winner=\"" + winner + "\"", end);
			Assert.Contains("state=RESTART", end);
		}

		[Fact]
		public void NineBallLowestPotKeepsTurnMissPassesFoulRespotsTheNine()
		{
			Begin(0, false);
			Assert.Contains("player=1 score=1-0", Shot("hit 0 1", "pot 1 3"));
			Assert.Contains("player=2 score=1-0 turns=1-0", Shot("hit 0 2"));
			// The 2 is the lowest: the 3 first is a foul, and the 9 it sinks comes back.
			Assert.Contains("player=1 score=1-0 turns=1-1", Shot("hit 0 3", "pot 9 4"));
			Assert.Contains("phrase=\"Fault. Relocate the ball. Your turn Player 1\"", Program.State());
			Assert.True(CameraControl.whitegrabbed);
			Assert.False(Ball_Control_9Ball.pocketed[9]);
			// Back on its rack spot, or stepped toward the centre line until clear of the rack's jittered balls.
			Vector3 spot = UINavigation.initposition[9], at = Ball(9).position;
			Assert.True(at.y == spot.y && Mathf.Abs(at.z - spot.z) < 0.1f && at.x <= spot.x && at.x > spot.x - 3f, spot + " " + at);
		}

		[Fact]
		public void NineBallOnALegalShotWinsAndTheLoserBreaks()
		{
			Begin(0, false);
			Assert.Contains("player=2 score=10-0 turns=0-0 rounds=1-0 shots=2 state=RESTART phrase=\"Player1 is the winner\" winner=\"Player 1\"", Shot("hit 0 1", "pot 1 2", "pot 9 3"));
		}

		// J8: spin set on the spin ball, the cue aimed and drawn back from the cue ball with its aim line and
		// trajectories, the stroke against the drag with that power and spin; "n" held shows the numbers.
		[Fact]
		public void AimSpinAndPowerMakeTheStrokeAndNShowsTheNumbers()
		{
			Begin(0, true);
			Program.Event("down 0");
			Program.Event("keydown n");
			Assert.True(Quaternion.Angle(BallNumberRevealVisual.RevealRotation, Ball(1).Find("BallVisualReveal").rotation) < 0.01f);
			Program.Event("keyup n");
			Assert.True(Ball(1).Find("BallVisualReveal") == null);

			Transform spin = GameObject.Find("SpinBall").transform, cue = GameObject.Find("CueStick").transform;
			Vector3 at = Camera.main.WorldToScreenPoint(spin.position);
			Program.Event("down SpinBall");
			Program.Event("drag " + (at.x + 30) + " " + (at.y - 20));
			Program.Event("up");
			Assert.Equal(new Vector3(340, 330, 0), spin.localEulerAngles, new Approx());

			at = Camera.main.WorldToScreenPoint(Ball(0).position + new Vector3(-3, 0, 4));
			Program.Event("down 0");
			Program.Event("drag " + at.x + " " + at.y);
			Ball(0).gameObject.SendMessage("OnMouseDrag");
			Assert.Equal(new Vector3(233.13f, 2, 10), new Vector3(cue.eulerAngles.y, cue.Find("Stick").localPosition.x, cue.Find("ShootingLine").localScale.x), new Approx());
			Assert.True(cue.Find("ShootingLine").GetComponent<Renderer>().enabled);
			Assert.NotEqual(0, GameObject.Find("Trajectories").transform.childCount);
			Program.Event("up");
			Program.Event("frames 10");
			Rigidbody rb = Ball(0).GetComponent<Rigidbody>();
			Assert.Equal(new Vector3(60, 0, -80) * (100 - Mathf.Sqrt(20 * 20 + 30 * 30)) / 270, rb.linearVelocity, new Approx());
			Assert.Equal(new Vector3(16, -30, 12), rb.angularVelocity, new Approx());
		}

		// A mouse click on the spin ball opens the big spin ball; a second one turns massé on.
		[Fact]
		public void ClickOnTheSpinBallOpensTheBigOneAndASecondTurnsMasseOn()
		{
			Begin(1, false);
			Program.Event("down 0");
			Program.Event("up");
			Program.Event("down SpinBall");
			Program.Event("up");
			Assert.True(Object.FindObjectOfType<Ball_Spin_8Ball>().bigSpinBall.activeSelf);
			Program.Event("down SpinBall");
			Program.Event("up");
			Assert.True(Ball_Spin_8Ball.Masse);
		}

		class Approx : System.Collections.Generic.IEqualityComparer<Vector3>
		{
			public bool Equals(Vector3 a, Vector3 b) { return Vector3.Distance(a, b) < 0.01f; }
			public int GetHashCode(Vector3 v) { return 0; }
		}

		// A game against the computer with only the 1 and the game ball `keep` left on the table, the rest sunk.
		static void BeginWithTwoBalls(int game, int keep)
		{
			Begin(game, true);
			for (int i = 2; i < 16 && GameObject.Find("Ball " + i) != null; i++)
			{Ball(i).position = i == keep ? new Vector3(10, Scenes.Y, -5) : new Vector3(i - 12, Scenes.Return, -7.4f);}
			Program.Step(2);
		}

		// Player 1 leaves the cue ball and the lowest ball in line with the side pocket, the rest
		// sunk but the game ball; the computer plans its pot and strikes along that line.
		[Theory]
		[InlineData(1, 8)]
		[InlineData(0, 9)]
		public void ComputerPlansItsPotAndStrikes(int game, int keep)
		{
			BeginWithTwoBalls(game, keep);
			foreach (string e in new[] { "down 0", "down 0", "drag 5", "up", "frames 10", "hit 0 1" }) {Program.Event(e);}
			Ball(0).position = new Vector3(0, Scenes.Y, -5.5f);
			Ball(1).position = new Vector3(0, Scenes.Y, 3);
			Program.Event("rest");
			for (int i = 0; i < 400 && UINavigation.shotcount < 3; i++) {Program.Step(1);}
			Assert.Equal(3, UINavigation.shotcount);
			Assert.Equal(2, UINavigation.currentplayer);
			Vector3 v = Ball(0).GetComponent<Rigidbody>().linearVelocity;
			Assert.True(Vector3.Angle(v, Vector3.forward) < 2f, v.ToString());
		}

		// After player 1 sinks the cue ball the computer takes it in hand and sets it 2 units
		// behind the ball it plays, on that ball's line to a pocket.
		[Theory]
		[InlineData(1, 8)]
		[InlineData(0, 9)]
		public void ComputerPutsTheBallInHandBehindItsTarget(int game, int keep)
		{
			BeginWithTwoBalls(game, keep);
			Assert.Contains("player=2", Shot("hit 0 1", "pot 0 3"));
			Assert.False(CameraControl.whitegrabbed);
			float near = Mathf.Min(Vector3.Distance(Ball(0).position, Ball(1).position), Vector3.Distance(Ball(0).position, Ball(keep).position));
			Assert.True(Mathf.Abs(near - 2) < 0.05f, Ball(0).position.ToString());
		}
	}
}
