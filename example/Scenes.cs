using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Billiards.Networking;

namespace Example
{
	// The engine's part of loading a scene. The engine scenes are not to be had, so each scene the
	// scripts load gets here the objects its scripts use and look up by name, tag or type, wired as
	// the inspector would: the table of each game, the screens, the intro.
	public static class Scenes
	{
		// Ball centre height on the cloth, as the ball scripts clamp it; and on the ball return under
		// the slate, below y=3, where the games no longer wait for a ball to stop.
		public const float Y = 4.46013f, Return = 2.4f;

		// The scene's toggle groups: each array of controls and the settings' language buttons.
		public static readonly Dictionary<GameObject, GameObject[]> Groups = new Dictionary<GameObject, GameObject[]>();

		public static void Install()
		{
			EngineHost.SceneBuilder = Build;
		}

		public static void Build(string scene, LoadSceneMode mode)
		{
			switch (scene)
			{
				case "Splash": Splash(); break;
				case "Game_9Ball": Table(scene, typeof(Ball_Control_9Ball), typeof(Ball_Spin_9Ball), Rack(10, -7.35f, 6.25f, new[] { 1 }, new[] { 2, 3 }, new[] { 4, 9, 5 }, new[] { 6, 7 }, new[] { 8 })); break;
				// Ball_Spin_8Ball.InitRack swaps 8 and 5 first, so 5 stands at the rack's centre.
				case "Game_8Ball": Table(scene, typeof(Ball_Control_8Ball), typeof(Ball_Spin_8Ball), Rack(16, -7.35f, 6.25f, new[] { 1 }, new[] { 9, 2 }, new[] { 10, 5, 3 }, new[] { 11, 4, 12, 8 }, new[] { 6, 13, 7, 14, 15 })); break;
				case "Game_Straight": Table(scene, typeof(Ball_Control_Straight), typeof(Ball_Spin_Straight), Rack(16, -7.35f, 6.25f, new[] { 1 }, new[] { 2, 3 }, new[] { 4, 5, 6 }, new[] { 7, 8, 9, 10 }, new[] { 11, 12, 13, 14, 15 })); break;
				case "Game_Snooker": Table(scene, typeof(Ball_Control_Snooker), typeof(Ball_Spin_Snooker), Snooker()); break;
				case "Game_3Balls": Table(scene, typeof(Ball_Control_3Balls), typeof(Ball_Spin_3Balls), new[] { new Vector3(-6.25f, Y, -1.5f), new Vector3(-6.25f, Y, 0), new Vector3(6.25f, Y, 0) }); break;
				case "Settings": Menu(typeof(UISettings), typeof(PanelSlider), typeof(GUIQuabetix)); Showroom(); break;
				case "Instructions": Menu(typeof(UIIntructions)); break;
				case "About": Menu(typeof(UIAbout)); break;
			}
		}

		// The intro: PlayIntroSound with its sound and controls, the narrator (kept across scenes) and
		// the dedicated-server switch, off outside the Editor.
		static void Splash()
		{
			GameObject intro = Make("Intro", Vector3.zero, typeof(AudioSource));
			Ui(intro.AddComponent<PlayIntroSound>());
			GameObject narrator = Make("AudioPhrases", Vector3.zero, typeof(AudioSource));
			AudioPhrases phrases = narrator.AddComponent<AudioPhrases>();
			phrases.myPhrases = Phrases();
			phrases.englishAudios = new AudioClip[phrases.myPhrases.Length];
			for (int i = 0; i < phrases.myPhrases.Length; i++)
			{phrases.englishAudios[i] = new AudioClip { name = phrases.myPhrases[i] };}
			// The other languages' blank clips, named "Language: phrase".
			foreach (string lang in LanguageManager.langNames)
			{
				if (lang == "English") {continue;}
				AudioClip[] clips = new AudioClip[phrases.myPhrases.Length];
				for (int i = 0; i < clips.Length; i++) {clips[i] = new AudioClip { name = lang + ": " + phrases.myPhrases[i] };}
				typeof(AudioPhrases).GetField(lang.ToLower() + "Audios").SetValue(phrases, clips);
			}
			Make("ServerBootstrap", Vector3.zero, typeof(BilliardsSplashServerBootstrap));

			// The camera's fly-through about the logo, then its rest facing the game logo while the
			// logo's cubes and the games' pieces (kinematic until then) fall.
			Dictionary<string, object> refs = new Dictionary<string, object>();
			refs["_target"] = Make("Target", Vector3.zero).transform;
			refs["quabetixLogo"] = Make("QuabetixLogo", new Vector3(0, 1.5f, 0)).transform;
			refs["gameLogo"] = Make("GameLogo", new Vector3(0, 0.5f, 0)).transform;
			refs["quabetix"] = Make("Quabetix", new Vector3(0, 1.5f, 0)).transform;
			refs["wall"] = Make("Wall", new Vector3(0, 0, 1)).transform;
			foreach (string n in new[] { "cubes", "games" })
			{
				GameObject group = Make(n, new Vector3(0, n == "cubes" ? 1.5f : 0.5f, 0));
				for (int i = 0; i < 3; i++) {Child(group, n + i, typeof(Rigidbody)).GetComponent<Rigidbody>().isKinematic = true;}
				refs[n] = group.transform;
			}
			GameObject cam = Make("Main Camera", new Vector3(0, 1.48f, -1), typeof(Camera));
			cam.tag = "MainCamera";
			Wire(cam.AddComponent<RandomCamera>(), refs);
		}

		// The showroom behind the settings: the table turning on its stand, restyled by Rotate with the
		// chosen table (5) and cloth (10) materials, its mirrored copy, the turning sign and the light.
		static void Showroom()
		{
			GameObject table = Make("Showroom", Vector3.zero);
			Dictionary<string, object> refs = new Dictionary<string, object>();
			foreach (string n in new[] { "Mesa", "Taco", "Tela" }) {refs[n] = Child(table, n, typeof(MeshRenderer)).transform;}
			Transform[] bandas = new Transform[6];
			for (int i = 0; i < 6; i++) {bandas[i] = Child(table, "Banda" + (i + 1), typeof(MeshRenderer)).transform;}
			Material[] mesas = new Material[5], telas = new Material[10];
			for (int i = 0; i < 10; i++) {telas[i] = new Material { name = "Tela" + i }; if (i < 5) {mesas[i] = new Material { name = "Mesa" + i };}}
			refs["Bandas"] = bandas;
			refs["Mesas"] = mesas;
			refs["Telas"] = telas;
			Wire(table.AddComponent<Rotate>(), refs);
			Make("ShowroomMirror", Vector3.zero).AddComponent<TableMirror>().original = table.transform;
			Make("Sign", new Vector3(0, 10, 0), typeof(Rotatey));
			Make("Light", new Vector3(0, 20, 0)).AddComponent<BounceLight>().smoke = Make("Smoke", new Vector3(0, 15, 0));
		}

		// Every phrase the scripts speak, as AudioPhrases' inspector list.
		static string[] Phrases()
		{
			List<string> p = new List<string> { "Splendid shot!", "Wonderful shot!", "Outstanding shot!", "Very Good shot!", "Excellent shot!", "Beautiful shot!", "Marvelous shot!", "Big shot!", "Huge shot!", "Sweet shot!", "Lovely shot!", "Super shot!", "Cool shot!", "Awesome shot!", "Great shot!", "Fantastic shot!",
				"Fault", "Fault. Relocate the ball", "Relocate the ball", "Player1 is the winner", "Player2 is the winner", "Please select the ball and pocket first", "Please select the pocket first", "Please select the pocket first.", "Tied Score", "Try again" };
			foreach (string pre in new[] { "", "Fault. Relocate the ball. ", "Foul. " })
			{p.Add(pre + "Your turn Player 1"); p.Add(pre + "Your turn Player 2");}
			return p.ToArray();
		}

		// A menu screen: the navigation bar and the screen's own script, each with its controls, on a
		// canvas that refreshes its fonts; the instructions' scroll bar keeps its handle size.
		static void Menu(params Type[] screen)
		{
			GameObject canvas = Make("Canvas", Vector3.zero, typeof(Canvas), typeof(UIFontRefresh));
			Ui(canvas.AddComponent<UINavigation>());
			foreach (Type t in screen) {Ui(canvas.AddComponent(t));}
			UISettings settings = canvas.GetComponent<UISettings>();
			if (settings != null) {Group(Array.ConvertAll(LanguageManager.langNames, n => (GameObject)typeof(UISettings).GetField("button" + n).GetValue(settings)));}
			UIIntructions text = canvas.GetComponent<UIIntructions>();
			if (text != null) {text.scrollBar.AddComponent<FixedScrollbar>();}
		}

		// Rack spots: the cue ball in the kitchen, then rows of balls from the foot spot toward the
		// foot cushion, each row centred, one ball diameter (1) apart.
		static Vector3[] Rack(int count, float cue, float apex, params int[][] rows)
		{
			Vector3[] pos = new Vector3[count];
			pos[0] = new Vector3(cue, Y, 0);
			for (int r = 0; r < rows.Length; r++)
			{
				for (int i = 0; i < rows[r].Length; i++)
				{pos[rows[r][i]] = new Vector3(apex + r * 0.88f, Y, (i - (rows[r].Length - 1) / 2f) * 1.01f);}
			}
			return pos;
		}

		// Reds 1-15 behind the pink; colours 16-21 (yellow..black, worth mynumber-14) on their spots;
		// the baulk line at x=-5.96 with the D of radius 3.5 (Ball_Control_Snooker's kitchen).
		static Vector3[] Snooker()
		{
			Vector3[] pos = Rack(22, -7.5f, 6.55f, new[] { 1 }, new[] { 2, 3 }, new[] { 4, 5, 6 }, new[] { 7, 8, 9, 10 }, new[] { 11, 12, 13, 14, 15 });
			pos[0].z = -1.2f;
			float[,] spots = { { -5.96f, -3.5f }, { -5.96f, 3.5f }, { -5.96f, 0 }, { 0, 0 }, { 5.5f, 0 }, { 11.2f, 0 } };
			for (int i = 0; i < 6; i++) {pos[16 + i] = new Vector3(spots[i, 0], Y, spots[i, 1]);}
			return pos;
		}

		// Pockets 1-6: top-left, top-middle, top-right, bottom-right, bottom-middle, bottom-left,
		// below the cloth (a ball under y=4 counts as pocketed).
		public static readonly Vector3[] Pockets = { new Vector3(-13.1f, 3.9f, 6.6f), new Vector3(0, 3.9f, 7f), new Vector3(13.1f, 3.9f, 6.6f), new Vector3(13.1f, 3.9f, -6.6f), new Vector3(0, 3.9f, -7f), new Vector3(-13.1f, 3.9f, -6.6f) };

		// A game scene: camera, slate, cushions, pockets, balls, cue stick and aim lines, spin balls,
		// trajectories, the game's screens; then the public fields wired by name.
		static void Table(string scene, Type control, Type spin, Vector3[] rack)
		{
			bool carom = control == typeof(Ball_Control_3Balls);
			Dictionary<string, object> refs = new Dictionary<string, object>();
			List<Component> scripts = new List<Component>();

			GameObject cam = Make("Main Camera", new Vector3(0, 30, 0), typeof(Camera), typeof(CameraControl));
			cam.tag = "MainCamera";
			cam.transform.rotation = Quaternion.Euler(90, 0, 0);
			Make("Losa", new Vector3(0, 3.4f, 0), typeof(BoxCollider)).GetComponent<BoxCollider>().size = new Vector3(27, 1, 14);

			// Cushions, their faces just beyond where a ball's centre stops (x=-/+12.5, z=-/+6): the pool
			// tables' six between the pockets (Banda5/Banda2 the ends at x=-/+12.5, Banda1/6 the side
			// z=6, Banda3/4 z=-6); the carom table's four (Banda2/4 the ends at x=-/+12.5, Banda1/3 the
			// sides z=-/+6), as their trajectory code names them.
			Vector3[] cushions = carom
				? new[] { new Vector3(0, 0, -7.05f), new Vector3(-13.55f, 0, 0), new Vector3(0, 0, 7.05f), new Vector3(13.55f, 0, 0) }
				: new[] { new Vector3(-6.5f, 0, 7.05f), new Vector3(13.55f, 0, 0), new Vector3(6.5f, 0, -7.05f), new Vector3(-6.5f, 0, -7.05f), new Vector3(-13.55f, 0, 0), new Vector3(6.5f, 0, 7.05f) };
			for (int i = 0; i < cushions.Length; i++)
			{
				Vector3 c = cushions[i];
				GameObject banda = Make("Banda" + (i + 1), new Vector3(c.x, Y, c.z), typeof(BoxCollider), typeof(AudioSource), typeof(Cushion_hit));
				banda.GetComponent<BoxCollider>().size = c.x == 0 || Math.Abs(c.z) > 1 ? new Vector3(carom ? 27 : 11.6f, 1, 1) : new Vector3(1, 1, carom ? 14 : 11.6f);
			}
			if (!carom)
			{
				for (int i = 1; i <= 6; i++)
				{
					GameObject detector = Make("Detector" + i, Pockets[i - 1], typeof(SphereCollider), typeof(AudioSource));
					detector.GetComponent<SphereCollider>().isTrigger = true;
					// Reaching up to the balls' height, where the computer player's aim rays look for the pocket.
					detector.GetComponent<SphereCollider>().radius = 1f;
					detector.AddComponent<Pocket_Detector>().mynumber = i;
				}
				// The ball return: the ramp below the pockets sends a potted ball along x toward one end
				// (RampDirector), where a rail carries it on along -z to the front (Rail_Pusher).
				for (int i = 0; i < 3; i++)
				{
					GameObject part = Make(i == 0 ? "Ramp" : "Rail" + i, new Vector3(i == 0 ? 0 : i == 1 ? -14.1f : 14.1f, Return, 0), typeof(BoxCollider));
					part.GetComponent<BoxCollider>().isTrigger = true;
					part.GetComponent<BoxCollider>().size = new Vector3(i == 0 ? 27.2f : 1, 1, 15);
					if (i == 0) {part.AddComponent<RampDirector>();} else {part.AddComponent<Rail_Pusher>().pushaxis = "-z";}
				}
			}
			if (spin == typeof(Ball_Spin_8Ball) || spin == typeof(Ball_Spin_Straight))
			{
				for (int i = 1; i <= 6; i++)
				{
					Vector3 p = Pockets[i - 1];
					GameObject selector = Make("Selector" + i, new Vector3(p.x, Y, p.z), typeof(SphereCollider), typeof(MeshRenderer), typeof(AudioSource));
					selector.AddComponent<Pocket_Selector>().mynumber = i;
					refs["Selector" + i] = selector;
				}
			}
			if (spin == typeof(Ball_Spin_Straight))
			{
				GameObject triangle = Make("Triangle", new Vector3(8f, Y, 0), typeof(BoxCollider), typeof(MeshRenderer), typeof(TriangleDetector));
				triangle.GetComponent<BoxCollider>().isTrigger = true;
				triangle.GetComponent<BoxCollider>().size = new Vector3(4.5f, 1, 5.2f);
				refs["triangle"] = triangle;
			}

			for (int n = 0; n < rack.Length; n++)
			{
				GameObject ball = Make("Ball " + n, rack[n], typeof(SphereCollider), typeof(Rigidbody), typeof(AudioSource), typeof(MeshFilter), typeof(MeshRenderer));
				ball.GetComponent<SphereCollider>().radius = 0.5f;
				ball.GetComponent<MeshFilter>().sharedMesh = new Mesh();
				Component script = ball.AddComponent(control);
				control.GetField("mynumber").SetValue(script, n);
				scripts.Add(script);
				refs["Ball" + n] = ball;
			}

			// The cue: "CueStick" turns about the cue ball, the stick and the aim line's two parts in it.
			GameObject cue = Make("CueStick", rack[0], typeof(AudioSource));
			GameObject line = Child(cue, "ShootingLine", typeof(MeshRenderer));
			GameObject lineEnd = Child(cue, "ShootingLineEnd", typeof(MeshRenderer));
			GameObject stick = Child(cue, "Stick", typeof(MeshRenderer));
			line.GetComponent<Renderer>().enabled = lineEnd.GetComponent<Renderer>().enabled = stick.GetComponent<Renderer>().enabled = false;
			scripts.Add(stick.AddComponent<Stick_Control>());
			refs["cuestick"] = cue;
			refs["stick"] = stick;
			refs["shootingline"] = line;
			refs["shootinglineEnd"] = lineEnd;

			// The small spin ball over the table's corner and the big one that opens over the middle.
			GameObject spinBall = Make("SpinBall", new Vector3(-10, 25, -5), typeof(SphereCollider), typeof(MeshRenderer), typeof(AudioSource));
			scripts.Add(spinBall.AddComponent(spin));
			GameObject big = Make("BigSpinBall", new Vector3(0, 25, 0), typeof(SphereCollider), typeof(MeshRenderer));
			GameObject dot = Child(big, "BigSpinDot", typeof(MeshRenderer));
			big.AddComponent<Big_Ball_Spin>().bigSpinDot = dot;
			refs["spinball"] = spinBall;
			refs["bigSpinBall"] = big;
			refs["bigSpinDot"] = dot;
			// The spin ball's own material, tinted for massé.
			refs["BallColor"] = spinBall.GetComponent<Renderer>().material = new Material { name = "BallColor" };
			refs["nonreflective"] = new[] { new Material() };
			if (spin == typeof(Ball_Spin_Snooker))
			{
				// The dot tints its own material (the balls' BallColor is the massé tint).
				GameObject spinDot = Child(spinBall, "SpinDot", typeof(MeshRenderer));
				spinDot.AddComponent<Spin_Dot_Snooker>().BallColor = spinDot.GetComponent<Renderer>().material;
			}

			// Trajectories draws copies of the segment prefab (a line between two ends), kept under the table.
			GameObject segment = Make("Trajectory", new Vector3(0, -100, 0));
			Trajectory t = segment.AddComponent<Trajectory>();
			t.end1 = Child(segment, "End1", typeof(MeshRenderer));
			t.end2 = Child(segment, "End2", typeof(MeshRenderer));
			t.line = Child(segment, "Line", typeof(MeshRenderer));
			Make("Trajectories", Vector3.zero).AddComponent<TrajectoriesControl>().trajPrefab = segment;

			GameObject canvas = Make("Canvas", Vector3.zero, typeof(Canvas), typeof(UIFontRefresh));
			Ui(canvas.AddComponent<UINavigation>());
			Ui(canvas.AddComponent<UIGameHud>());
			Ui(canvas.AddComponent<UIGameDialog>());
			if (control == typeof(Ball_Control_Snooker))
			{
				UIFoulDialog foul = canvas.AddComponent<UIFoulDialog>();
				Ui(foul);
				refs["cueBall"] = ((GameObject)refs["Ball0"]).GetComponent<Ball_Control_Snooker>();
				scripts.Add(foul);
			}

			foreach (Component c in scripts) {Wire(c, refs);}
			big.SetActive(false);
			dot.SetActive(false);
		}

		// Sets each public field whose name is in refs and whose type takes the value, as the
		// inspector would.
		public static void Wire(Component c, Dictionary<string, object> refs)
		{
			foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				object v;
				if (refs.TryGetValue(f.Name, out v) && f.FieldType.IsInstanceOfType(v)) {f.SetValue(c, v);}
			}
		}

		// A screen script's unset controls, made under it as its scene hands them in: a control (with
		// toggle, button, slider and two labels) for a GameObject, five for an array of them; a label,
		// input field, image or panel for such a field. Texts named input* sit in an InputField.
		public static void Ui(Component c)
		{
			foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				Type t = f.FieldType;
				Type e = t.IsArray ? t.GetElementType() : t;
				if (f.GetValue(c) != null || (e != typeof(GameObject) && e != typeof(Text) && e != typeof(InputField) && e != typeof(Image) && e != typeof(RectTransform))) {continue;}
				if (!t.IsArray) {f.SetValue(c, Control(c, f.Name, e)); continue;}
				Array a = Array.CreateInstance(e, e == typeof(GameObject) ? 5 : 1);
				for (int i = 0; i < a.Length; i++) {a.SetValue(Control(c, f.Name + i, e), i);}
				f.SetValue(c, a);
				if (a is GameObject[]) {Group((GameObject[])a);}
			}
		}

		static void Group(GameObject[] toggles)
		{
			foreach (GameObject g in toggles) {Groups[g] = toggles;}
		}

		static object Control(Component owner, string name, Type t)
		{
			GameObject parent = owner.gameObject;
			if (t == typeof(Text) && name.StartsWith("input"))
			{
				Transform field = owner.transform.Find("InputField");
				parent = field != null ? field.gameObject : Child(owner.gameObject, "InputField", typeof(InputField));
			}
			GameObject go = Child(parent, name);
			if (t == typeof(GameObject))
			{
				go.AddComponent<Toggle>();
				go.AddComponent<Button>();
				go.AddComponent<Slider>();
				Child(go, "Label", typeof(Text));
				Child(go, "Label2", typeof(Text));
				if (name == "friendButtonTemplate")
				{
					go.AddComponent<MyIndex>();
					go.SetActive(false);
				}
				return go;
			}
			if (t == typeof(InputField)) {((InputField)go.AddComponent(t)).placeholder = Child(go, "Placeholder", typeof(Text)).GetComponent<Text>();}
			return go.GetComponent(t) ?? go.AddComponent(t);
		}

		static GameObject Make(string name, Vector3 position, params Type[] components)
		{
			GameObject go = new GameObject(name);
			go.transform.position = position;
			foreach (Type t in components) {go.AddComponent(t);}
			return go;
		}

		static GameObject Child(GameObject parent, string name, params Type[] components)
		{
			GameObject go = Make(name, parent.transform.position, components);
			go.transform.SetParent(parent.transform, true);
			return go;
		}
	}
}
