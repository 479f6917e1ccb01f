using System;
using UnityEngine;
using Xunit;

namespace Billiards.Tests
{
	// J10 table furniture, J19 menu scenery, J20 the shell helper.
	public class FurnitureTests : World
	{
		// The table of a game, as the program loads it; the host stands for the physics engine and
		// sends the trigger messages a ball's move would.
		static Collider Ball(string scene, int n)
		{
			EngineHost.LoadFirstScene(scene);
			EngineHost.Frame();
			return GameObject.Find("Ball " + n).GetComponent<Collider>();
		}

		static GameObject Trigger(string name, Type script)
		{
			GameObject go = new GameObject(name, typeof(BoxCollider), typeof(AudioSource), script);
			go.GetComponent<BoxCollider>().isTrigger = true;
			return go;
		}

		[Fact]
		public void PocketHoldsTheEightAndRecordsItsPocket()
		{
			Collider ball = Ball("Game_8Ball", 8);
			Ball_Spin_8Ball.pocketedpocket = 0;
			ball.attachedRigidbody.linearVelocity = new Vector3(5, 0, 3);
			GameObject pocket = GameObject.Find("Detector3");
			pocket.SendMessage("OnTriggerEnter", ball);
			Assert.Equal(pocket.transform.position, ball.transform.position);
			Assert.Equal(Vector3.zero, ball.attachedRigidbody.linearVelocity);
			Assert.Equal(3, Ball_Spin_8Ball.pocketedpocket);
			pocket.SendMessage("OnTriggerStay", ball);
			Assert.Equal(-10f, ball.attachedRigidbody.linearVelocity.y);
		}

		[Theory]
		[InlineData(1, -8f)]
		[InlineData(2, 8f)]
		public void ReturnedBallIsPushedTowardTheCurrentPlayer(int player, float vx)
		{
			Collider ball = Ball("Game_9Ball", 4);
			UINavigation.currentplayer = player;
			Trigger("Ramp", typeof(RampDirector)).SendMessage("OnTriggerEnter", ball);
			Assert.Equal(vx, ball.attachedRigidbody.linearVelocity.x);
			GameObject rail = Trigger("Rail", typeof(Rail_Pusher));
			rail.GetComponent<Rail_Pusher>().pushaxis = "-z";
			rail.SendMessage("OnTriggerStay", ball);
			Assert.Equal(new Vector3(vx, 0, -12f), ball.attachedRigidbody.linearVelocity);
		}

		[Fact]
		public void CameraFliesToThePathsEndThenRests()
		{
			Transform logo = new GameObject("QuabetixLogo").transform;
			logo.position = new Vector3(0, 1.5f, 0);
			Transform gameLogo = new GameObject("GameLogo").transform;
			gameLogo.position = new Vector3(0, 0.5f, 0);
			Transform cubes = new GameObject("Cubes").transform;
			Rigidbody cube = new GameObject("Cube", typeof(Rigidbody)).GetComponent<Rigidbody>();
			cube.isKinematic = true;
			cube.transform.SetParent(cubes);
			RandomCamera cam = new GameObject("Main Camera", typeof(Camera)).AddComponent<RandomCamera>();
			cam._target = new GameObject("Target").transform;
			cam.quabetixLogo = logo;
			cam.gameLogo = gameLogo;
			cam.cubes = cubes;
			cam.games = new GameObject("Games").transform;

			EngineHost.RunFrames(199);
			Assert.True(Vector3.Distance(cam.transform.position, new Vector3(0, 0, -1)) < 0.05f, cam.transform.position.ToString());
			Assert.True(cube.isKinematic);
			EngineHost.RunFrames(600);
			Assert.False(cube.isKinematic);
			Assert.True(Vector3.Distance(cam.transform.position, new Vector3(0, 0.48f, -1.5f)) < 0.001f);
			Assert.True(Vector3.Distance(cam._target.position, gameLogo.position) < 0.001f);
		}

		[Fact]
		public void ShellReturnsWhatTheCommandPrints()
		{
			Assert.Equal("hello world\n", Shell.shell("echo", "hello world"));
		}
	}
}
