/*
 * Runs the navigation bar shared by the menu scenes and the "Game_" scenes, and in game scenes
 * also keeps the per-match state held in this class's public static fields. Start sorts the active
 * scene by its name, takes a snapshot of the UISettings setup, sets the button labels and, on
 * macOS, starts a loop that lowers the frame rate. Each frame, Update refreshes labels in
 * Settings, shows or hides the menu and logout buttons according to ball motion and online state,
 * and handles the checklicense and finished flags, clearing each one once handled. Leaving a game
 * scene first sets savepositions and waits until savingcount reaches 22 before loading. The first
 * quit request is cancelled so preferences can be saved, then it is issued again.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using Mirror;
using UnityEngine.Rendering;
using System.Collections.Generic;

using UnityEngine.EventSystems;
using UnityEngine.UI;
using Billiards.Networking;

public class UINavigation : MonoBehaviour
{
	public GameObject buttonGame;
	public GameObject buttonSetting;
	public GameObject buttonInstructions;
	public GameObject buttonAbout;
	public GameObject panelMenu;
	public GameObject buttonLogout;
    public AudioSource coinSound;

    /// <summary>
    /// Starts empty, so the first comparison in EndOfFrameUpdate sees a length mismatch and keeps
    /// the full frame rate.
    /// </summary>
    private Color[] prevPixels = new Color[0];
	private float sizeScroll = 0.3f;

	/// <summary>
	/// "RESTART" is the only value this class sets or tests; while it holds, StartGameLogic resets
	/// the shot counters and the Game button zeroes the scores.
	/// </summary>
	public static string gamestate = "RESTART";
	public static bool showNavigation = false;
	public static bool importantChange = false;
	public static bool showchat = false;
	public static bool disconnect = false;
	public static string chatLog = "";
	public static int score1 = 0;
	public static int score2 = 0;
	public static int rounds1 = 0;
	public static int rounds2 = 0;
	public static int currentplayer = 1;
	public static int sequence = 0; 
	public static int turns1 = 0;
	public static int turns2 = 0;
	public static int tempscore = 0;
	public static bool messagenabler = false;
	public static bool finished = false;
	public static string winner = "";
	public static bool checklicense = false;
	public static bool savepositions = false;
	/// <summary>
	/// Sized 22, the same count that LoadNonGameLevel waits for in savingcount.
	/// </summary>
	public static Vector3[] savedposition = new Vector3[22];
	public static Quaternion[] savedrotation = new Quaternion[22];
	public static Vector3[] initposition = new Vector3[22];
	public static int savingcount = 0;
	public static int shotcount = 1;
	public static int maxshots = 1;
	public static bool isreplaying = false;
	public static bool directcamera = false;


	public static bool swapcam = false;
	public static int hits = 0;
	public static bool allowswap = false;
	public static bool isplaybackonline = false;

	public static bool shotstarted = false;
	public static bool validshot = false;
	public static bool ballpocketed = false;

	/// <summary>
	/// Snapshot of the UISettings setup taken in Start; OnClickButtonGame compares these to the
	/// live values to spot a changed setup.
	/// </summary>
	private int prevSetType = 0;
	private int prevNumOfPlayers = 0;
	private int prevRackCount = 0;
	private bool prevOrientation = false;
	private bool prevKeepStealing = false;
	private bool prevPlayer1 = false;
	private bool prevPlayer2 = false;
	private bool prevPlayer3 = false;
	private bool prevPlayer4 = false;
	private bool isMobile = false;
	private int currentLanguage = 0;
	private string sceneName;
	private bool inGame = false;
	private bool gameLogicHere = false;

	/// <summary>
	/// Set on the call that sees LanguageManager.loadedLang change, so the next SetLanguageButtons
	/// call relabels the buttons in the Settings scene.
	/// </summary>
	private bool changeLanguage;
	private bool loadedScene;
	private bool quitSaved;


	// Use this for initialization
	void Start()
	{
		prevSetType = UISettings.iSetType;
		prevNumOfPlayers = UISettings.iPlayerCount;
		prevRackCount = UISettings.iRackCount;
		prevOrientation = UISettings.isOrderClockwise;
		prevKeepStealing = UISettings.keepStealing;
		prevPlayer1 = UISettings.players[0];
		prevPlayer2 = UISettings.players[1];
		prevPlayer3 = UISettings.players[2];
		prevPlayer4 = UISettings.players[3];

		sceneName = SceneManager.GetActiveScene().name;
		// Only scenes named with the "Game_" prefix count as in-game; the plain "Game" scene is a
		// menu.
		inGame = !string.IsNullOrEmpty(sceneName) && sceneName.StartsWith("Game_");
		gameLogicHere = inGame;

		if (gameLogicHere)
		{
			StartGameLogic();
		}

		if (!inGame)
		{
			Cursor.visible = true;
		}
		if (!inGame) StartCoroutine(Analytiks.LogEvent("Load Scene"));

		// Counts a session only for the "Game" menu scene; game scenes count theirs in
		// StartGameLogic.
		if (sceneName == "Game"){
			Analytiks.session++;
			Analytiks.totalsessions++;
		}

		if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
		{
			isMobile = true;
		}

		SetLanguageButtons();
		InitializeInterface();
		loadedScene = true;
		// The 60 fps cap applies only outside game scenes.
		if (!inGame) Application.targetFrameRate = 60;

		// On macOS player and editor only, starts a loop that throttles rendering when the screen
		// stops changing.
		if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
        {
			StopCoroutine(EndOfFrameUpdate());
			StartCoroutine(EndOfFrameUpdate());
        }
	}

	IEnumerator EndOfFrameUpdate()
	{
		// sceneName is set once in Start, so outside the "Game" scene this loop ends at once, and
		// inside it the loop runs for the component's lifetime.
		while (sceneName == "Game")
		{
			yield return new WaitForEndOfFrame();
			// A held mouse button or any touch renders every frame and skips the costly screen
			// capture.
			if (Input.GetMouseButton(0) || Input.touchCount > 0)
			{
				OnDemandRendering.renderFrameInterval = 1; // Maximum FPS
			}
			else if (sceneName == "Game")
			{
				// Waiting for end of frame lets ReadPixels copy the finished frame; the texture is
				// destroyed at once so that no texture is left behind each frame.
				Texture2D screen = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
				screen.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
				screen.Apply();
				Color[] currentPixels = screen.GetPixels(0);
				Destroy(screen);
				bool isstopped = true;
				// A different pixel count, such as after a resize, counts as a change and keeps
				// full speed.
				if (currentPixels.Length == prevPixels.Length)
				{
					// Compare the current pixels with the previous pixels
					for (int i = 0; i < currentPixels.Length; i++)
					{
						if (currentPixels[i] != prevPixels[i])
						{
							isstopped = false;
							break;
						}
					}
				}
				else
				{
					isstopped = false;
				}
				if (isstopped)
				{
					// An interval of 10 renders only every tenth frame, while Update still runs
					// every frame.
					OnDemandRendering.renderFrameInterval = 10; // slow down FPS
				}
				else
				{
					OnDemandRendering.renderFrameInterval = 1; // restore max FPS
				}
				prevPixels = currentPixels; // store for next frame comparison
			}
			else
			{
				OnDemandRendering.renderFrameInterval = 10; // slow down FPS
			}
		}
	}

	// Update is called once per frame
	void Update()
	{
		// Polls every frame in Settings so a language switch relabels the buttons right away.
		if (sceneName == "Settings")
		{
			SetLanguageButtons();
		}

		if (inGame){
			UpdateGameNavigation();
		}

		if (gameLogicHere)
		{
			UpdateGameLogic();
		}
	}

	void StartGameLogic()
	{
		// Any other gamestate keeps shotcount and maxshots across the scene load.
		if (gamestate == "RESTART")
		{
			shotcount = 1;
			maxshots = 1;
		}
		ballpocketed = false;
		validshot = false;
		chatLog = "";
		shotstarted = false;
		isplaybackonline = false;
		hits = 0;
		allowswap = false;
		isreplaying = false;
		messagenabler = false;
		finished = false;
		winner = "";
		// Cleared so the license check can charge a coin once for this scene load.
		UIAbout.coincharged = false;
		checklicense = false;
		savepositions = false;
		savingcount = 0;

		StartCoroutine(Analytiks.LogEvent("Load Scene"));
		Analytiks.session++;
		Analytiks.totalsessions++;
	}

	void UpdateGameLogic()
	{
		// Local names are restored unless the mode is 2 and a user is logged in.
		if (UISettings.selectionMode != 2 || !GUIQuabetix.loggedin)
		{
			UISettings.RestoreLocalNames();
		}

		// One-shot check: either unlocked or a positive koins balance lets play go on, and a coin
		// is charged only while coincharged is still false; otherwise the game restarts in the
		// About scene.
		if (checklicense)
		{
			if (UIAbout.unlocked || UIAbout.koins > 0)
			{
				if (!UIAbout.coincharged && UIAbout.koins > 0) StartCoroutine(checkPPPRegister());
			}
			else
			{
				gamestate = "RESTART";
				Application.LoadLevel("About");
			}
			checklicense = false;
		}

		if (finished)
		{
			finished = false;
			messagenabler = true;

			// Games 2 and 3 (3Balls and Straight in the scene mapping) add caromcount to
			// targetcount and leave gamestate alone. The others award a round, and the next turn
			// goes to the other player: if winner equals player1, rounds1 goes up by 1 and
			// currentplayer becomes 2. Any other winner, even an empty one, counts for player 2.
			if (UISettings.selectionGame == 2 || UISettings.selectionGame == 3)
			{
				UISettings.targetcount += UISettings.caromcount;
			}
			else
			{
				if (winner == UISettings.player1)
				{
					UINavigation.rounds1 += 1;
					UINavigation.currentplayer = 2;
				}
				else
				{
					UINavigation.rounds2 += 1;
					UINavigation.currentplayer = 1;
				}
				gamestate = "RESTART";
			}
		}
	}

	/// <summary>
	/// Posts the key and reads the reply. After "&lt;br" is removed, the text is split on '&gt;',
	/// part 1 is taken as an identifier and part 2 is parsed as the coin count.
	/// </summary>
	IEnumerator checkPPPRegister()
	{
		string resuls = null;
		WWWForm postids = new WWWForm();
		postids.AddField("id", "null");
		postids.AddField("Key", PlayIntroSound.thecode);
		WWW hsidser = new WWW(UIAbout.thepaddress, postids);

		yield return hsidser;
		int getinfo = 0;
		if (!string.IsNullOrEmpty(hsidser.error))
		{
			resuls = "Error";
		}
		else
		{
			resuls = hsidser.text;
			if (resuls != null && resuls != "")
			{
				resuls = resuls.Replace("<br","");
				var temp = resuls.Split(">"[0]);
				resuls = temp[1];
				getinfo = int.Parse(temp[2]);
			}
		}

		// A retry after two seconds happens only when the reply text was null; an empty reply is
		// not retried.
		if (resuls == null)
		{
			yield return new WaitForSeconds(2f);
			hsidser = new WWW(UIAbout.thepaddress, postids);
			yield return hsidser;
			if (!string.IsNullOrEmpty(hsidser.error))
			{
				resuls = "Error";
			}
			else
			{
				resuls = hsidser.text;
				if (resuls != null && resuls != "")
				{
					resuls = resuls.Replace("<br","");
					var temp = resuls.Split(">"[0]);
					resuls = temp[1];
					getinfo = int.Parse(temp[2]);
				}
			}
		}

		if (resuls == "Error")
		{
			UIAbout.koins = 0;
		}

		// On mobile the array holds one null entry, so only the deviceUniqueIdentifier comparison
		// can match.
		string[] device = null;
		if (PlayIntroSound.isMobile)
		{ device = new string[1]; }
		else
		{ device = MacFinder.GetMacAddress(); }

		// With a match and getinfo of 5, a successful second post sets koins to 4 and marks the
		// coin as charged; with getinfo below 1, koins becomes 0 and nothing is posted.
		if (Containss(device, resuls.ToUpper()) || resuls == SystemInfo.deviceUniqueIdentifier)
		{
			if (getinfo < 1)
			{
				UIAbout.koins = 0;
			}
			else
			{
				postids = new WWWForm();
				postids.AddField("id", "null");
				postids.AddField("Key", PlayIntroSound.thecode);
				hsidser = new WWW(UIAbout.theppaddress, postids);
				yield return hsidser;
				if (string.IsNullOrEmpty(hsidser.error))
				{
					UIAbout.koins = getinfo - 1;
					UIAbout.coincharged = true;
					if (coinSound != null)
					{
						coinSound.volume = UISettings.volumeFX;
						coinSound.Play();
					}
				}
			}
		}
	}

	/// <summary>
	/// Scans the whole array with ordinal string equality and returns true if any entry matches.
	/// </summary>
	bool Containss(string[] arreglo, string palabra)
	{
		bool flag = false;
		for (int i = 0; i < arreglo.Length; i++)
		{
			if (arreglo[i] == palabra)
			{
				flag = true;
			}
		}
		return flag;
	}

	/// <summary>
	/// Returns early when either object is unassigned.
	/// </summary>
	void UpdateGameNavigation()
	{
		if (panelMenu == null || buttonLogout == null) return;

		bool showPanel = true;
		if (directcamera)
		{
			showPanel = false;
		}

		// Once an online game has started (mode 2 with disabled set), ball motion no longer hides
		// the panel; replay or direct camera still hide it.
		bool startedGame = (UISettings.selectionMode == 2 && UISettings.disabled);
		if (isreplaying || (!startedGame && !BallsStopped()))
		{
			showPanel = false;
		}

		// disabled decides the layout: when set only the logout button shows, otherwise only the
		// menu shows. SetActive is called only on a change.
		bool showLogout = showPanel && UISettings.disabled;
		bool showMenu   = showPanel && !UISettings.disabled;

		if (buttonLogout.activeSelf != showLogout) buttonLogout.SetActive(showLogout);
		if (panelMenu.activeSelf != showMenu)       panelMenu.SetActive(showMenu);

		// Update interactability only when the menu panel is visible
		if (showMenu)
		{
			// In online mode 2 the menu buttons stay visible but cannot be pressed.
			bool canInteract = !(UISettings.selectionMode == 2);
			SetInteractable(buttonGame, canInteract);
			SetInteractable(buttonSetting, canInteract);
			SetInteractable(buttonInstructions, canInteract);
			SetInteractable(buttonAbout, canInteract);
		}
	}

	void SetInteractable(GameObject buttonObject, bool interactable)
	{
		if (buttonObject == null) return;
		Button button = buttonObject.GetComponent<Button>();
		if (button != null && button.interactable != interactable)
		{
			button.interactable = interactable;
		}
	}

	/// <summary>
	/// An unknown scene returns false, so the panel stays hidden there unless an online game has
	/// started.
	/// </summary>
	bool BallsStopped()
	{
		if (sceneName == "Game_9Ball")
		{
			return Ball_Spin_9Ball.allstopped;
		}
		if (sceneName == "Game_8Ball")
		{
			return Ball_Spin_8Ball.allstopped;
		}
		if (sceneName == "Game_3Balls")
		{
			return Ball_Spin_3Balls.allstopped;
		}
		if (sceneName == "Game_Straight")
		{
			return Ball_Spin_Straight.allstopped;
		}
		if (sceneName == "Game_Snooker")
		{
			return Ball_Spin_Snooker.allstopped;
		}
		return false;
	}

	/// <summary>
	/// Sets savepositions and then checks once per frame; if savingcount never reaches 22, the
	/// scene is never loaded.
	/// </summary>
	IEnumerator LoadNonGameLevel(string LevelName)
	{
		savingcount = 0;
		savepositions = true;
		while (savingcount < 22)
		{
			yield return null;
		}
		savepositions = false;
		Analytiks.session++;
		Analytiks.totalsessions++;
		SceneManager.LoadScene(LevelName);
	}

	void InitializeInterface()
	{
		if (!inGame)
		{
			// Sets each toggle to match the scene it opens, so the current scene's tab shows as
			// on.
			buttonSetting.GetComponent<Toggle>().isOn = (sceneName == "Settings");
			buttonInstructions.GetComponent<Toggle>().isOn = (sceneName == "Instructions");
			buttonAbout.GetComponent<Toggle>().isOn = (sceneName == "About");
			buttonGame.GetComponentInChildren<Text>().color = sceneName == "Game" ? Color.white : Color.white;
			buttonSetting.GetComponentInChildren<Text>().color = sceneName == "Settings" ? Color.white : Color.white;
			buttonInstructions.GetComponentInChildren<Text>().color = sceneName == "Instructions" ? Color.white : Color.white;
			buttonAbout.GetComponentInChildren<Text>().color = sceneName == "About" ? Color.white : Color.white;
		}
		if (inGame)
		{
			UpdateGameNavigation();
		}
	}

	/// <summary>
	/// In menu scenes the game is stopped and the Settings scene is loaded.
	/// </summary>
	public void OnClickButtonLogout()
	{
		StopGame();
		if (!inGame) Application.LoadLevel("Settings");
	}

	/// <summary>
	/// The stop message and the logout run as separate coroutines, so their order on the server is
	/// not fixed.
	/// </summary>
	public virtual void StopGame()
	{
		StartCoroutine(SendMsg("Stop Game from " + GUIQuabetix.username + " to " + GUIQuabetix.opponent));
		StartCoroutine(Logout());
		showchat = false;
		UISettings.selectionMode = 0;

		// Mirror is shut down only when networking is active and no dedicated server is running or
		// pending; an active server means this instance is the host.
		if (NetworkManager.singleton != null &&
			(NetworkServer.active || NetworkClient.active) &&
			!BilliardsNetworkBootstrap.RunningAsDedicatedServer &&
			!BilliardsNetworkBootstrap.DedicatedServerPending)
		{
			if (NetworkServer.active)
			{
				NetworkManager.singleton.StopHost();
			}
			else
			{
				NetworkManager.singleton.StopClient();
			}
		}
	}


	/// <summary>
	/// disabled and loggedin are cleared even when the request fails; the error is only printed.
	/// </summary>
	public virtual IEnumerator Logout()
	{
		WWW hs_out = new WWW(GUIQuabetix.servername + "logout.php?name=" + GUIQuabetix.userid);
		yield return hs_out;

		if (!string.IsNullOrEmpty(hs_out.error))
		{
			print(LanguageManager.GetText("Error") + ": " + hs_out.error);
		}

		UISettings.disabled = false;
		GUIQuabetix.loggedin = false;
	}


	/// <summary>
	/// Posts one chat line to the room script; a failure is only printed.
	/// </summary>
	public virtual IEnumerator SendMsg(string msg)
	{
		WWWForm form = new WWWForm();
		form.AddField("ajx_user", GUIQuabetix.userid);
		form.AddField("ajx_name", GUIQuabetix.status + GUIQuabetix.username);
		form.AddField("ajx_last", GUIQuabetix.lastID);
		form.AddField("ajx_zone", 0);
		form.AddField("rnd", 36843314);
		form.AddField("ajx_line", msg);
		form.AddField("ajx_lbiu", "000");
		form.AddField("ajx_lclr", 0);
		WWW hs_send = new WWW(GUIQuabetix.servername + "aroom.php", form);
		yield return hs_send;

		if (!string.IsNullOrEmpty(hs_send.error))
		{
			print("Error: " + hs_send.error);
		}
	}

	void SetLanguageButtons()
	{
		// Outside Settings the labels are written on every call. In Settings they are written only
		// on the call after a language change: a switch from 0 to 1 sets changeLanguage on one
		// call, and the next call relabels and clears it.
		if (changeLanguage || sceneName != "Settings")
		{
			buttonGame.GetComponentsInChildren<Text>()[0].text = inGame ? LanguageManager.GetText("New Game") : LanguageManager.GetText("Game");
			if (inGame && buttonLogout != null) buttonLogout.GetComponentsInChildren<Text>(true)[0].text = LanguageManager.GetText("Logout");
			buttonSetting.GetComponentsInChildren<Text>()[0].text = LanguageManager.GetText("Settings");
			buttonInstructions.GetComponentsInChildren<Text>()[0].text = LanguageManager.GetText("Instructions");
			buttonAbout.GetComponentsInChildren<Text>()[0].text = LanguageManager.GetText("About");

			// The "Game" scene's buttons carry a second Text child, which gets the same labels.
			if (sceneName == "Game")
			{
				buttonGame.GetComponentsInChildren<Text>()[1].text = sceneName == "Game" ? LanguageManager.GetText("New Game") : LanguageManager.GetText("Game");
				buttonSetting.GetComponentsInChildren<Text>()[1].text = LanguageManager.GetText("Settings");
				buttonInstructions.GetComponentsInChildren<Text>()[1].text = LanguageManager.GetText("Instructions");
				buttonAbout.GetComponentsInChildren<Text>()[1].text = LanguageManager.GetText("About");
			}
			changeLanguage = false;
		}
		if (currentLanguage != LanguageManager.loadedLang)
		{
			currentLanguage = LanguageManager.loadedLang;
			changeLanguage = true;
		}
	}

	/// <summary>
	/// Acts only in menu scenes other than "Game", and only when the toggle turns on.
	/// </summary>
	public void OnClickButtonGame(bool isOn)
	{
		if (!string.IsNullOrEmpty(sceneName) && sceneName != "Game" && !inGame && isOn)
		{
			// Any change to the snapshot taken in Start clears gameChain and asks for a full new
			// game.
			if (prevSetType != UISettings.iSetType || 
				prevNumOfPlayers != UISettings.iPlayerCount || 
				prevRackCount != UISettings.iRackCount || 
				prevOrientation != UISettings.isOrderClockwise ||
				prevKeepStealing != UISettings.keepStealing ||
				prevPlayer1 != UISettings.players[0] ||
				prevPlayer2 != UISettings.players[1] ||
				prevPlayer3 != UISettings.players[2] ||
				prevPlayer4 != UISettings.players[3])
			{
				UISettings.gameChain = "";
				UISettings.startNewGame = true;
				UISettings.fullNewGame = true;
			}
			if (loadedScene && isOn)
			{
				if (gamestate == "RESTART")
				{
					UINavigation.currentplayer = 1;
					UINavigation.score1 = 0;
					UINavigation.score2 = 0;
					UINavigation.rounds1 = 0;
					UINavigation.rounds2 = 0;
					UINavigation.turns1 = 0;
					UINavigation.turns2 = 0;
					gamestate = "RESTART";
				}
				// Saves settings without quitting, then loads the scene for selectionGame 0 to 4;
				// any other value loads nothing.
				SavePrefs(false);
				if (UISettings.selectionGame == 0) SceneManager.LoadScene("Game_9Ball");
				if (UISettings.selectionGame == 1) SceneManager.LoadScene("Game_8Ball");
				if (UISettings.selectionGame == 2) SceneManager.LoadScene("Game_3Balls");
				if (UISettings.selectionGame == 3) SceneManager.LoadScene("Game_Straight");
				if (UISettings.selectionGame == 4) SceneManager.LoadScene("Game_Snooker");
			}
		}
	}

	/// <summary>
	/// Always zeroes scores and sets RESTART, so the reloaded scene's StartGameLogic also resets
	/// the shot counters.
	/// </summary>
	public void OnClickButtonNewGame()
	{
		if (inGame && loadedScene)
		{
			UINavigation.currentplayer = 1;
			UINavigation.score1 = 0;
			UINavigation.score2 = 0;
			UINavigation.rounds1 = 0;
			UINavigation.rounds2 = 0;
			UINavigation.turns1 = 0;
			UINavigation.turns2 = 0;
			gamestate = "RESTART";

			if (UISettings.selectionGame == 0) SceneManager.LoadScene("Game_9Ball");
			if (UISettings.selectionGame == 1) SceneManager.LoadScene("Game_8Ball");
			if (UISettings.selectionGame == 2) SceneManager.LoadScene("Game_3Balls");
			if (UISettings.selectionGame == 3) SceneManager.LoadScene("Game_Straight");
			if (UISettings.selectionGame == 4) SceneManager.LoadScene("Game_Snooker");
		}
	}

	/// <summary>
	/// From a game scene, the move goes through LoadNonGameLevel so ball positions are saved first;
	/// from a menu it loads directly unless Settings is already open.
	/// </summary>
	public void OnClickButtonSettings(bool isOn)
	{
		if (inGame)
		{
			if (isOn)
			{
				StartCoroutine(LoadNonGameLevel("Settings"));
			}
		}
		else
		{
			if (!string.IsNullOrEmpty(sceneName) && sceneName != "Settings" && isOn)
			{
				SceneManager.LoadScene("Settings");
			}
		}
	}

	public void OnClickButtonInstructions(bool isOn)
	{
		if (inGame)
		{
			if (isOn)
			{
				StartCoroutine(LoadNonGameLevel("Instructions"));
			}
		}
		else
		{
			if (!string.IsNullOrEmpty(sceneName) && sceneName != "Instructions" && isOn)
			{
				SceneManager.LoadScene("Instructions");
			}
		}
	}

	public void OnClickButtonAbout(bool isOn)
	{
		if (inGame)
		{
			if (isOn)
			{
				StartCoroutine(LoadNonGameLevel("About"));
			}
		}
		else
		{
			if (!string.IsNullOrEmpty(sceneName) && sceneName != "About" && isOn)
			{
				SceneManager.LoadScene("About");
			}
		}
	}

	/// <summary>
	/// The first quit is cancelled, logged, and reissued by SavePrefs(true); quitSaved makes that
	/// second quit pass straight through.
	/// </summary>
	void OnApplicationQuit()
	{
		if (inGame && !gameLogicHere) return;
		// The quit that SavePrefs asks for goes through.
		if (quitSaved) return;
		quitSaved = true;
		Application.CancelQuit();
		StartCoroutine(Analytiks.LogEvent("Quit Game"));
		SavePrefs(true);
	}

	/// <summary>
	/// Writes the settings to PlayerPrefs and flushes them with Save before an optional quit.
	/// </summary>
	void SavePrefs(bool quitting)
	{
		Debug.Log("SavePrefs");

		PlayerPrefs.SetFloat("VolumeFX", UISettings.volumeFX);
		PlayerPrefs.SetFloat("VolumeBG", UISettings.volumeBG);
		PlayerPrefs.SetFloat("VolumeNT", UISettings.volumeNT);
		PlayerPrefs.SetInt("Game", UISettings.selectionGame);
		PlayerPrefs.SetInt("Mode", UISettings.selectionMode);
		PlayerPrefs.SetInt("Table", UISettings.selectTable);
		PlayerPrefs.SetInt("Color", UISettings.selectColor);
		// When onlineNames is true, the saved local names are stored instead of the current player
		// names.
		PlayerPrefs.SetString("Player1", UISettings.onlineNames ? UISettings.savedPlayer1 : UISettings.player1);
		PlayerPrefs.SetString("Player2", UISettings.onlineNames ? UISettings.savedPlayer2 : UISettings.player2);
		PlayerPrefs.SetFloat("ShootLine", UISettings.shootline);
		// Booleans are stored as 1 or 0.
		PlayerPrefs.SetInt("Reflections", UISettings.reflective ? 1 : 0);
		PlayerPrefs.SetInt("Effects", UISettings.effects ? 1 : 0);
		PlayerPrefs.SetInt("ComputerPlayer", UISettings.computer ? 1 : 0);
		PlayerPrefs.SetInt("Trajectories", UISettings.trajectories ? 1 : 0);
		PlayerPrefs.SetFloat("CustomColorR", UISettings.customColor.r);
		PlayerPrefs.SetFloat("CustomColorG", UISettings.customColor.g);
		PlayerPrefs.SetFloat("CustomColorB", UISettings.customColor.b);
		PlayerPrefs.SetInt("Language", UISettings.defaultLanguage);
		PlayerPrefs.SetString("LangVersions", UISettings.langsVersions);
		PlayerPrefs.SetInt("TotalSessions", Analytiks.totalsessions);
		PlayerPrefs.Save();
		if (quitting) Application.Quit();
	}
}
