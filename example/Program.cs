using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Example
{
	// The start: `dotnet run --project example -- [--prefs FILE] [--frames N] [--server-url URL]`. It plays the engine's
	// part around the game's scripts: loads "Splash" and runs frames until the intro loads the game
	// (or N frames), then reads engine events from standard input, one a line, and after each prints
	// the game's state:
	//   down BALL|NAME|X Y   pointer pressed on a ball / an object / at a screen point (OnMouseDown)
	//   drag BALL|NAME|X Y   pointer moved there (OnMouseDrag on the pressed object each frame it is held)
	//   up                   pointer released (OnMouseUp on the pressed object)
	//   key K | keydown K | keyup K   a key pressed and released / held / released (KeyCode name, or "l", "escape", "up"...)
	//   hit A B [SPEED]      balls A and B collide (OnCollisionEnter on both)
	//   pot BALL N           the ball falls into pocket N: into DetectorN for a frame, then onto the ramp below it
	//   rest                 the table comes to rest (every Rigidbody stopped)
	//   toggle NAME [off]    the named toggle turned on (the others of its group off) or off, as a user does
	//   slide NAME VALUE     the named slider moved to VALUE
	//   type NAME TEXT       TEXT typed into the named input field (or the one holding the named text)
	//                        (these three run the control's own listeners; its inspector-wired handler is a click)
	//   click Type.Method [ARG]  a control of the scene changed or clicked: its handler on the scene's Type (an ARG
	//                        for a control names it, or the text it shows)
	//   touch down|drag|up ...   as the pointer, with one finger on the screen (Input.touchCount 1) while it is down
	//   show [NAME]          prints each active text of the screen (object: text), or the named object's
	//                        position, rotation, scale, active, renderer enabled, material, velocity
	//   frames N             N frames
	//   quit                 the application quits (OnApplicationQuit)
	// Each event but "frames" is followed by one frame. While no line is waiting, frames run in real time, so what
	// another game process sends (a connection, its calls, a scene change) is handled; the Mirror stand-in uses real
	// sockets in these starts (Mirror.Transport.sockets).
	public static class Program
	{
		static GameObject pressed;
		static string phrase = "";
		static AudioClip heard;
		static int logShown;

		public static void Main(string[] args)
		{
			Mirror.Transport.sockets = true;
			if (args.Length > 0 && args[0] == "--server") {Environment.Exit(Server.Run(args));}
			int frames = 0;
			for (int i = 0; i < args.Length - 1; i++)
			{
				if (args[i] == "--prefs") {PlayerPrefs.FilePath = args[i + 1];}
				if (args[i] == "--frames") {frames = int.Parse(args[i + 1]);}
				if (args[i] == "--server-url") {GUIQuabetix.servername = args[i + 1];}
			}
			Start(frames);
			Console.WriteLine(State());
			string line;
			while ((line = NextLine(Step)) != null)
			{
				if (line.Trim() != "" && !line.StartsWith("#")) {Console.WriteLine(Event(line));}
				if (line.Trim() == "quit") {return;}
			}
			Quit();
		}

		static Queue<string> lines;

		// The next line of standard input (null at its end); until it comes, frames run in real time.
		public static string NextLine(Action<int> step)
		{
			if (lines == null)
			{
				lines = new Queue<string>();
				Thread reader = new Thread(() =>
				{
					string l;
					while ((l = Console.ReadLine()) != null) {lock (lines) {lines.Enqueue(l);}}
					lock (lines) {lines.Enqueue(null);}
				});
				reader.IsBackground = true;
				reader.Start();
			}
			while (true)
			{
				lock (lines) {if (lines.Count > 0) {return lines.Dequeue();}}
				step(1);
				Thread.Sleep((int)(EngineHost.FrameStep * 1000));
			}
		}

		// Installs the scenes and loads "Splash"; runs `frames` frames, or with 0 until the intro has
		// loaded another scene and that scene has started.
		public static void Start(int frames)
		{
			pressed = null;
			phrase = "";
			heard = null;
			Scenes.Install();
			Input.mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
			EngineHost.LoadFirstScene("Splash");
			if (frames > 0) {Step(frames); return;}
			for (int i = 0; i < 2000 && SceneManager.GetActiveScene().name == "Splash"; i++) {Step(1);}
			Step(2);
		}

		public static string Event(string line)
		{
			string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			try {Play(w);}
			catch (Exception e) {return "cannot play \"" + line + "\": " + e.Message;}
			return State();
		}

		static void Play(string[] w)
		{
			switch (w[0])
			{
				case "frames": Step(int.Parse(w[1])); return;
				case "down":
					Input.mousePosition = Point(w, out pressed);
					Input.SetMouseButton(0, true);
					if (pressed != null) {pressed.SendMessage("OnMouseDown", SendMessageOptions.DontRequireReceiver);}
					break;
				case "drag":
					GameObject over;
					Input.mousePosition = Point(w, out over);
					break;
				case "up":
					Input.SetMouseButton(0, false);
					if (pressed != null) {pressed.SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);}
					pressed = null;
					break;
				case "key": Input.SetKey(Key(w[1]), true); Step(1); Input.SetKey(Key(w[1]), false); break;
				case "keydown": Input.SetKey(Key(w[1]), true); break;
				case "keyup": Input.SetKey(Key(w[1]), false); break;
				case "hit":
					GameObject a = Find(w[1]), b = Find(w[2]);
					float speed = w.Length > 3 ? float.Parse(w[3]) : 10f;
					a.SendMessage("OnCollisionEnter", new Collision(b.GetComponent<Collider>(), (a.transform.position - b.transform.position).normalized * speed));
					b.SendMessage("OnCollisionEnter", new Collision(a.GetComponent<Collider>(), (b.transform.position - a.transform.position).normalized * speed));
					break;
				case "pot":
					// Into the pocket's Detector for a frame, then, unless the game has taken it out, on down
					// onto the return's ramp below it; the engine's trigger pass tells each of them.
					GameObject ball = Find(w[1]);
					Vector3 pocket = GameObject.Find("Detector" + w[2]).transform.position;
					ball.transform.position = pocket;
					Step(1);
					if (ball.transform.position == pocket) {ball.transform.position = new Vector3(pocket.x, Scenes.Return, pocket.z);}
					break;
				case "rest":
					foreach (Rigidbody r in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
					{
						r.linearVelocity = Vector3.zero;
						r.angularVelocity = Vector3.zero;
					}
					break;
				case "toggle":
					Toggle toggle = Control<Toggle>(w[1]);
					if (w.Length > 2 && w[2] == "off") {toggle.isOn = false; break;}
					GameObject[] group;
					if (Scenes.Groups.TryGetValue(toggle.gameObject, out group))
					{
						foreach (GameObject g in group) {if (g != toggle.gameObject) {g.GetComponent<Toggle>().isOn = false;}}
					}
					toggle.isOn = true;
					break;
				case "slide": Control<Slider>(w[1]).value = float.Parse(w[2], System.Globalization.CultureInfo.InvariantCulture); break;
				case "type": Control<InputField>(w[1]).text = string.Join(" ", w.Skip(2)); break;
				case "click": Click(w[1], w.Skip(2).ToArray()); break;
				case "touch":
					Input.touches = new[] { new Touch { tapCount = 1 } };
					Play(w.Skip(1).ToArray());
					if (w[1] == "up") {Input.touches = new Touch[0];}
					return;
				case "show": Console.WriteLine(Show(w)); return;
				case "quit": Quit(); break;
				default: throw new ArgumentException("unknown event");
			}
			Step(1);
		}

		// A ball's number, else an object's name, else the text an object shows (a list entry's label).
		static GameObject Find(string name)
		{
			int n;
			GameObject go = GameObject.Find(int.TryParse(name, out n) ? "Ball " + n : name);
			return go ?? UnityEngine.Object.FindObjectsOfType<Text>().Where(x => x.text == name).Select(x => x.gameObject).FirstOrDefault();
		}

		// The screen point of "X Y", or of the named object (returned in target).
		static Vector3 Point(string[] w, out GameObject target)
		{
			float x, y;
			if (w.Length > 2 && float.TryParse(w[1], out x) && float.TryParse(w[2], out y))
			{
				target = null;
				RaycastHit hit;
				if (Camera.main != null && Physics.Raycast(Camera.main.ScreenPointToRay(new Vector3(x, y, 0)), out hit)) {target = hit.transform.gameObject;}
				return new Vector3(x, y, 0);
			}
			target = Find(w[1]);
			return Camera.main.WorldToScreenPoint(target.transform.position);
		}

		// The named control, if a user can reach it: shown and not locked.
		static T Control<T>(string name) where T : Selectable
		{
			T c = Find(name)?.GetComponentInParent<T>();
			if (c == null || !c.interactable) {throw new ArgumentException(name + " is not shown or is locked");}
			return c;
		}

		// What the screen shows: each active text that is not empty (input fields' too) with its object's
		// name (and its parent's); or the named object, shown or hidden.
		static string Show(string[] w)
		{
			if (w.Length < 2)
			{
				return string.Join("\n", UnityEngine.Object.FindObjectsOfType<Text>().Select(t => new { c = (Component)t, t.text })
					.Concat(UnityEngine.Object.FindObjectsOfType<InputField>().Select(f => new { c = (Component)f, f.text })).Where(x => x.text != "")
					.Select(x => "  " + x.c.transform.parent.name + "/" + x.c.name + ": " + x.text));
			}
			GameObject go = Find(w[1]) ?? SceneManager.GetActiveScene().GetRootGameObjects().SelectMany(g => g.GetComponentsInChildren<Transform>(true)).First(t => t.name == w[1]).gameObject;
			Renderer r = go.GetComponent<Renderer>();
			Rigidbody b = go.GetComponent<Rigidbody>();
			Material m = r != null ? r.sharedMaterials.FirstOrDefault() : null;
			return "  " + go.name + ": position=" + go.transform.position + " rotation=" + go.transform.eulerAngles + " scale=" + go.transform.localScale + " active=" + go.activeInHierarchy
				+ (r != null ? " renderer=" + r.enabled + " material=" + (m != null ? m.name + " " + m.color : "") : "") + (b != null ? " velocity=" + b.linearVelocity : "");
		}

		static KeyCode Key(string k)
		{
			switch (k)
			{
				case "up": return KeyCode.UpArrow;
				case "down": return KeyCode.DownArrow;
				case "left": return KeyCode.LeftArrow;
				case "right": return KeyCode.RightArrow;
			}
			return (KeyCode)Enum.Parse(typeof(KeyCode), k, true);
		}

		// Calls Type.Method on the scene's component of that type, as a control's wired event would;
		// a bool parameter with no argument is true (a toggle turned on).
		static void Click(string handler, string[] args)
		{
			int dot = handler.LastIndexOf('.');
			Type type = AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetType(handler.Substring(0, dot))).First(x => x != null);
			MonoBehaviour target = (MonoBehaviour)UnityEngine.Object.FindObjectOfType(type);
			MethodInfo m = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
				.First(x => x.Name == handler.Substring(dot + 1) && x.GetParameters().Length == (args.Length > 0 ? args.Length : x.GetParameters().Length));
			ParameterInfo[] p = m.GetParameters();
			object[] values = new object[p.Length];
			for (int i = 0; i < p.Length; i++)
			{values[i] = i < args.Length ? Arg(args[i], p[i].ParameterType) : (p[i].ParameterType == typeof(bool) ? (object)true : null);}
			object result = m.Invoke(target, values);
			if (result is IEnumerator) {target.StartCoroutine((IEnumerator)result);}
		}

		// A handler's argument: a value, or for a control the named control (or the one holding the named text).
		static object Arg(string arg, Type type)
		{
			if (!typeof(Component).IsAssignableFrom(type)) {return Convert.ChangeType(arg, type, System.Globalization.CultureInfo.InvariantCulture);}
			for (Transform t = Find(arg).transform; t != null; t = t.parent) {if (t.gameObject.GetComponent(type) != null) {return t.gameObject.GetComponent(type);}}
			return null;
		}

		// The engine quitting: OnApplicationQuit on every object, then the prefs written.
		public static void Quit()
		{
			Application.Quit();
			PlayerPrefs.Save();
		}

		// Frames, noting the phrase the scripts ask the narrator for and the clip it plays.
		public static void Step(int n)
		{
			for (int i = 0; i < n; i++)
			{
				Hear();
				if (pressed != null && Input.GetMouseButton(0)) {pressed.SendMessage("OnMouseDrag", SendMessageOptions.DontRequireReceiver);}
				if (Input.touchCount > 0) {Input.touches[0].position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);}
				EngineHost.Frame();
				Hear();
			}
		}

		static void Hear()
		{
			if (!string.IsNullOrEmpty(AudioPhrases.toSpeak)) {phrase = AudioPhrases.toSpeak;}
			AudioPhrases narrator = UnityEngine.Object.FindObjectOfType<AudioPhrases>();
			AudioClip clip = narrator != null ? narrator.GetComponent<AudioSource>().clip : null;
			if (clip != null && clip != heard) {heard = clip; phrase = clip.name;}
		}

		public static string State()
		{
			string s = "scene=" + SceneManager.GetActiveScene().name + " player=" + UINavigation.currentplayer
				+ " score=" + UINavigation.score1 + "-" + UINavigation.score2 + " turns=" + UINavigation.turns1 + "-" + UINavigation.turns2
				+ " rounds=" + UINavigation.rounds1 + "-" + UINavigation.rounds2 + " shots=" + UINavigation.shotcount
				+ " state=" + UINavigation.gamestate + " phrase=\"" + phrase + "\" winner=\"" + UINavigation.winner + "\"";
			if (!string.IsNullOrEmpty(UISettings.serverDialog)) {s += " dialog=\"" + UISettings.serverDialog + "\"";}
			if (logShown > EngineHost.Log.Count) {logShown = 0;}
			for (; logShown < EngineHost.Log.Count; logShown++) {s += "\n  log: " + EngineHost.Log[logShown];}
			return s;
		}
	}
}
