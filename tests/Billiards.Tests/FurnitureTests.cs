using Example;
using UnityEngine;
using Xunit;

namespace Billiards.Tests
{
	// J10 table furniture, J19 menu scenery, J20 the shell helper.
	public class FurnitureTests : World
	{
		// The table of a game, as the program loads it; the engine's step sends a ball put into a
		// trigger its messages.
		static Collider Ball(string scene, int n)
		{
			EngineHost.LoadFirstScene(scene);
			EngineHost.Frame();
			return GameObject.Find("Ball " + n).GetComponent<Collider>();
		}

		[Fact]
		public void PocketHoldsTheEightAndRecordsItsPocket()
		{
			Collider ball = Ball("Game_8Ball", 8);
			ball.attachedRigidbody.linearVelocity = new Vector3(5, 0, 3);
			Vector3 pocket = GameObject.Find("Detector3").transform.position;
			ball.transform.position = pocket + new Vector3(-0.3f, 0.5f, 0);
			EngineHost.Frame();
			Assert.Equal(pocket, ball.transform.position);
			Assert.Equal(Vector3.zero, ball.attachedRigidbody.linearVelocity);
			Assert.Equal(3, Ball_Spin_8Ball.pocketedpocket);
			EngineHost.Frame();
			Assert.Equal(-10f, ball.attachedRigidbody.linearVelocity.y);
		}

		// Down the return: the ramp below the pocket, then the rail at the player's end.
		[Theory]
		[InlineData(1, -8f)]
		[InlineData(2, 8f)]
		public void ReturnedBallIsPushedTowardTheCurrentPlayer(int player, float vx)
		{
			Collider ball = Ball("Game_9Ball", 4);
			UINavigation.currentplayer = player;
			Program.Event("pot 4 2");
			Assert.Equal(new Vector3(vx, 0, 0), ball.attachedRigidbody.linearVelocity);
			ball.transform.position = GameObject.Find("Rail" + player).transform.position;
			EngineHost.Frame();
			Assert.Equal(new Vector3(vx, 0, -12f), ball.attachedRigidbody.linearVelocity);
		}

		// The intro's camera, as the "Splash" scene has it; the intro hands over to the game at 7 s.
		[Fact]
		public void CameraFliesToThePathsEndThenRests()
		{
			EngineHost.LoadFirstScene("Splash");
			RandomCamera cam = UnityEngine.Object.FindObjectOfType<RandomCamera>();
			Rigidbody cube = cam.cubes.GetChild(0).GetComponent<Rigidbody>();

			EngineHost.RunFrames(199);
			Assert.True(Vector3.Distance(cam.transform.position, new Vector3(0, 0, -1)) < 0.05f, cam.transform.position.ToString());
			Assert.True(cube.isKinematic);
			EngineHost.RunFrames(125);
			Assert.False(cube.isKinematic);
			Assert.True(Vector3.Distance(cam.transform.position, new Vector3(0, 0.48f, -1.5f)) < 0.01f);
			Assert.True(Vector3.Distance(cam._target.position, cam.gameLogo.position) < 0.01f);
		}

		[Fact]
		public void ShowroomTakesTheTableAndClothChosenInSettings()
		{
			EngineHost.LoadFirstScene("Settings");
			EngineHost.Frame();
			Rotate table = UnityEngine.Object.FindObjectOfType<Rotate>();
			int t = UISettings.selectTable, c = UISettings.selectColor;
			Program.Event("click UISettings.OnClickButtonTiles");
			Program.Event("click UISettings.OnClickButtonTable");
			Assert.Same(table.Mesas[(t + 1) % 5], table.Taco.GetComponent<Renderer>().sharedMaterials[0]);
			Assert.Same(table.Telas[(c + 1) % 10], table.Bandas[5].GetComponent<Renderer>().sharedMaterials[0]);
		}

		[Fact]
		public void ShellReturnsWhatTheCommandPrints()
		{
			Assert.Equal("hello world\n", Shell.shell("echo", "hello world"));
			// a command that also writes much to its error stream
			var run = System.Threading.Tasks.Task.Run(() => Shell.shell("sh", "-c \"seq 100000 >&2; echo done\""));
			Assert.True(run.Wait(10000), "the command did not come back");
			Assert.Equal("done\n", run.Result);
		}
	}
}
