/*
 * Runs a settings menu that keeps game-wide options in static fields, copies them into the scene's
 * UI controls, and writes user changes back from control callbacks. Start copies the friend
 * template, moves any pending error into the shown one, wires controls that have no working scene
 * listener, and then runs the first UpdateInterface. After that, Update rebuilds the UI when the
 * updateInterface flag is set, when defaultLanguage changes, or when a combined state string
 * (lock, login, invite, message, dialog, mode, game, opponent, username) differs from the previous
 * frame. In online mode it shows exactly one of three panels: login, the logged-in friend list, or
 * a dialog, chosen from GUIQuabetix static state. While UpdateInterface runs, updatingUI is true,
 * so callbacks fired by setting control values in code do nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Mirror;
using System.Collections;
using Billiards.Networking;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>
/// Static fields belong to the type, so their values persist across scene loads and across
/// instances. Instance fields hold scene references assigned in the inspector.
/// </summary>
public class UISettings : MonoBehaviour {
	//	Light
	public Light mainLight;
	//	UI
	public Text sliderTitle;
	//	Controls style
	[Header("Controls Style")]
	public Text textPips;
	public GameObject[] buttonPips;
	public GameObject buttonTiles;
	public GameObject buttonTable;
	//	Controls mode
	[Header("Controls Mode")]
	public Text textMode;
	public GameObject[] buttonMode;
	public GameObject OfflinePanel;
	public Text titleMode;
	public GameObject buttonPlayer0;
	public GameObject buttonPlayer1;
	public GameObject buttonPlayer2;
	public GameObject buttonPlayer3;
	public GameObject buttonDownload;
	public GameObject OnlineLoginPanel;
	public Text titletOnlineLogin;
	public Text inputPlaceholderText;
	public Text inputUsernameText;
	public GameObject buttonLogin;
	public Text[] errorMessageText;
	public GameObject OnlineLoggedPanel;
	public Text titletOnlineLogged;
	public GameObject friendButtonTemplate;
	public GameObject buttonInvite;
	public GameObject buttonLogout;
	/// <summary>
	/// Filled from friendButtonTemplate in Start so the static NewFriendsList can clone it; it
	/// stays null until Start has run.
	/// </summary>
	public static GameObject friendButtonTemplateStatic;
	public GameObject OnlineDialogPanel;
	public Text texttOnlineDialog;
	public GameObject buttonDialogYes;
	public GameObject buttonDialogNo;
	public GameObject buttonDialogCancel;
	public Text textDifficulty;
	public GameObject[] buttonDifficulty;
	//	Controls options
	[Header("Controls Options")]
	public Text textInitialHand;
	public GameObject slideInitialHand;
	public Text textSoundsVolume;
	public GameObject slideSoundsVolume;
	public Text textMusicVolume;
	public GameObject SlideMusicVolume;
	public GameObject optionShowGuide;
	public GameObject optionClockwise;
	public GameObject optionKeepDrawing;
	public GameObject optionFasterRender;
	//	Toggle menu Language
	[Header("Toggle Menu Language")]
	public GameObject horizontalSlider;
	public GameObject menuMain;
	public GameObject menuLanguage;
	public GameObject buttonEnglish;
	public GameObject buttonFrench;
	public GameObject buttonGerman;
	public GameObject buttonItalian;
	public GameObject buttonPortuguese;
	public GameObject buttonSpanish;
	public GameObject buttonRussian;
	public GameObject buttonJapanese;
	public GameObject buttonChinese;
	public GameObject buttonKorean;
	public GameObject buttonArabic;
	public GameObject buttonHindi;
	//	Carrom option
	public static int tileType = 0;
	public static int tableType = 0;
	public static bool keepStealing = false;
	public static Material tileMaterial = null;
	public static bool startNewGame;
	public static bool fullNewGame;
	public static bool showCasesLog = false;
	public static bool lite = false;
	public static int selDifficulty = 0;		
	public static bool showInstructions = false;
	public static bool computer2 = false;
	public static bool computer3 = false;
	public static bool computer4 = false;
	public static bool passAndPlay = false;
	public static bool fasterRender = false;
	public static string gameChain;
	public static string[] pipsNames = { "Sixes", "Nines" };
	public static string[] modeNames = { "Two Players", "Four Players", "Online" };
	public static string[] difficultyNames = { "Beginner", "Intermediate", "Advanced" };
	public bool enableSnapEffect = false;
	public bool alwaysEnableStack = false;
	public bool viewCasesLog = false;
	public RenderTexture rendTexture;

	public static int iSetType = 6;
	public static int iSetSize = 28;
	public static int iRackCount = 5;
	public static int selSetType = 0;
	public static int selPlayerCounts = 0;
	public static bool isOrderClockwise = true;
	public static int iPlayerCount = 2;
	public static bool suppressBotLog = true;
	public static float distBetweenTiles = 1.0f;
	public static float volumeFX = 1.0f;
	public static float volumeBG = 0.5f;
	public static string strTileName = "TileObj";
	public static string strFirstIndName = "First_Indicator";
	public static string strInitialTileIndName = "Initial_Tile_Indicator";
	public static string strLastTileIndName = "Last_Tile_Indicator";
	public static Vector3 tileSize = Vector3.zero;
	public static bool[] players = new bool[] { true, false, false, false };
	public static int defaultLanguage = 0;
	public static string serverDialog = "";
	public static string player1 = "Player 1";
	public static string player2 = "Player 2";
	public static string langsVersions;
	/// <summary>
	/// Language index seen on the previous frame; Update compares defaultLanguage against it to
	/// detect a change.
	/// </summary>
	private int prevLang;
	public static bool isMyTurn = true;
	public static int myturn = 1;
	public static float volumeNT = 1.0f;
	public static float shootline = 0.5f;
	public static string[] Game = new string[] { "9Ball", "8Ball", "3Ball", "Straight", "Snooker" };
	public static string[] GameScene = new string[] { "Game_9Ball", "Game_8Ball", "Game_3Balls", "Game_Straight", "Game_Snooker" };
	public static bool newVersion = false;
	public static bool reflective = true;
	public static bool effects = true;
	public static int caromcount = 10;
	public static int targetcount = 10;
	public static bool computer = true;
	public static bool trajectories = true;
	public static int widthLimit = 1280;
	private string textLabel;
	public static bool disabled = false;
	/// <summary>
	/// Any code can set this flag to ask for a rebuild on the next Update; NewFriendsList sets it
	/// after rebuilding the friend entries.
	/// </summary>
	public static bool updateInterface = false;
	/// <summary>
	/// State string built on the previous frame; when the new string differs, Update rebuilds the
	/// UI.
	/// </summary>
	private string prevState = "";

	/// <summary>
	/// Language keys for the game toggle labels, in the same order as Game and GameScene.
	/// </summary>
	public static string[] gameNames = { "Settings9Ball", "Settings8Ball", "Settings3Ball", "SettingsStraight", "SettingsSnooker" };
	/// <summary>
	/// Language keys for the mode toggles; the index is selectionMode. UpdateInterface treats 0 and
	/// 1 as offline panels and 2 as online.
	/// </summary>
	public static string[] billiardsModeNames = { "SettingsPractice", "SettingsMatch", "SettingsOnline" };
	public static bool onlinemode = false;
	/// <summary>
	/// True while savedPlayer1 and savedPlayer2 hold the local names stashed by StashLocalNames.
	/// </summary>
	public static bool onlineNames = false;
	public static string savedPlayer1;
	public static string savedPlayer2;
	public static int selectionGame;
	public static int selectionMode = 0;
	/// <summary>
	/// Cycled 0..4 by OnClickButtonTiles; selectColor below is cycled 0..9 by OnClickButtonTable.
	/// </summary>
	public static int selectTable = 0;
	public static int selectColor = 0;
	public static Color customColor;
	private bool prevFasterRender;
	private int prevSelDifficulty = 0;
	private int prevSelSetType = 0;
	private int prevSelPlayerCount = 0;
	private int prevRackCount = 0;
	private string prevMsgstring;
	private string[] rackCounts = new string[] { "Three", "Four", "Five", "Six", "Seven" };

	[Header("Billiards (assign scene objects; do not leave empty if used)")]
	public GameObject[] buttonGame;				// use instead of buttonDifficulty if you added one toggle per game
	public InputField inputPlayer1;
	public InputField inputPlayer2;
	public GameObject optionComputerOpponent;	// use instead of buttonPlayer1 if you added a computer toggle

	// -----------------------------------------------------------------
	//	Narrator volume slider and optional layout spacers
	public Text textNarratorVolume;
	public GameObject slideNarratorVolume;
	public GameObject spacerComputerOpponent;
	public GameObject spacerShowGuide;

	/// <summary>
	/// Looked up in Start and may be null, so every slide call checks it first.
	/// </summary>
	private PanelSlider panelSlider;
	/// <summary>
	/// True for the whole run of UpdateInterface. Setting a toggle's isOn, a slider's value or a
	/// field's text in code fires its change event, and every handler returns early while this is
	/// set, so the rebuild does not feed back into the settings or start itself again.
	/// </summary>
	private bool updatingUI;
	/// <summary>
	/// Whether the previous rebuild showed an online dialog, so the panel slides back only when a
	/// dialog first appears.
	/// </summary>
	private bool prevDialogShown;

	/// <summary>
	/// Saves the local names once before online names replace them. A second call while onlineNames
	/// is true returns at once, so the saved copy is never overwritten with online names. On a
	/// dedicated server nothing is stashed.
	/// </summary>
	public static void StashLocalNames() {
		if (onlineNames || BilliardsOnlineMode.IsDedicatedServer) {
			return;
		}
		savedPlayer1 = player1;
		savedPlayer2 = player2;
		onlineNames = true;
	}

	/// <summary>
	/// Puts back the names saved by StashLocalNames; without an earlier stash it does nothing.
	/// </summary>
	public static void RestoreLocalNames() {
		if (!onlineNames) {
			return;
		}
		player1 = savedPlayer1;
		player2 = savedPlayer2;
		onlineNames = false;
	}

	private void Start() {
		friendButtonTemplateStatic = friendButtonTemplate;
		friendsButtons = new GameObject[0];
		panelSlider = GetComponent<PanelSlider>();
		// The shown error is cleared first; a pending error is moved into it and cleared, so it is
		// shown once. Its fade runs on the GUIQuabetix instance, and the beacon starts only when
		// already logged in.
		GUIQuabetix.errorstring = "";
		if (!string.IsNullOrEmpty(GUIQuabetix.pendingerror)) {
			GUIQuabetix.errorstring = GUIQuabetix.pendingerror;
			GUIQuabetix.pendingerror = "";
			if (GUIQuabetix.instance != null) {
				GUIQuabetix.instance.StartCoroutine(GUIQuabetix.instance.FadeMessage());
				if (GUIQuabetix.loggedin) {
					GUIQuabetix.instance.StartCoroutine(GUIQuabetix.instance.Beacon());
				}
			}
		}
		// Matching prevLang to the current language stops Update from reloading the language on
		// the first frame.
		prevLang = defaultLanguage;
		// Wiring must come before the first rebuild: it sets the buttonGame fallback and the
		// target slider's range before UpdateInterface assigns caromcount to that slider.
		WireExistingControls();
		UpdateInterface();
	}

	// Muting the persistent listeners (with SetPersistentListenerState), instead of
	// RemoveAllListeners, keeps the scene wiring reversible.
	private static void MutePersistent(UnityEventBase ev) {
		if (ev == null) { return; }
		for (int i = 0; i < ev.GetPersistentEventCount(); i++) {
			ev.SetPersistentListenerState(i, UnityEventCallState.Off);
		}
	}

	/// <summary>
	/// True when at least one persistent listener has a non-null target and is not switched Off.
	/// Example: a button whose only persistent listener points at a missing object returns false,
	/// so WireExistingControls mutes that entry and adds its own listener.
	/// </summary>
	private static bool HasLiveTarget(UnityEventBase ev) {
		if (ev == null) { return false; }
		for (int i = 0; i < ev.GetPersistentEventCount(); i++) {
			if (ev.GetPersistentTarget(i) != null && ev.GetPersistentEventCount() > 0 && ev.GetPersistentListenerState(i) != UnityEventCallState.Off) {
				return true;
			}
		}
		return false;
	}

	private void WireExistingControls() {
		//	game picker: use a dedicated buttonGame.. array if one was assigned, otherwise fall back to buttonDifficulty
		if (buttonGame == null || buttonGame.Length == 0) {
			if (buttonDifficulty != null && buttonDifficulty.Length > 0) {
				buttonGame = buttonDifficulty;
			}
		}

		//	hook up controls in code only where the scene has no live persistent listener
		if (inputUsernameText != null) {
			// The username Text is expected to be a child of its InputField; the listener goes on
			// that parent.
			InputField f = inputUsernameText.transform.parent.GetComponent<InputField>();
			// Muting before AddListener keeps dead or switched-off scene entries from ever running
			// alongside the code listener.
			if (f != null && !HasLiveTarget(f.onValueChanged)) {
				MutePersistent(f.onValueChanged);
				f.onValueChanged.AddListener(OnChangeValueUsername);
			}
		}
		if (inputPlayer1 != null && !HasLiveTarget(inputPlayer1.onValueChanged)) {
			MutePersistent(inputPlayer1.onValueChanged);
			inputPlayer1.onValueChanged.AddListener(OnChangeValuePlayer1);
		}
		if (inputPlayer2 != null && !HasLiveTarget(inputPlayer2.onValueChanged)) {
			MutePersistent(inputPlayer2.onValueChanged);
			inputPlayer2.onValueChanged.AddListener(OnChangeValuePlayer2);
		}
		if (buttonInvite != null) {
			Button b = buttonInvite.GetComponent<Button>();
			if (b != null && !HasLiveTarget(b.onClick)) {
				MutePersistent(b.onClick);
				b.onClick.AddListener(OnClickButtonInvite);
			}
		}
		if (buttonLogout != null) {
			Button b = buttonLogout.GetComponent<Button>();
			if (b != null && !HasLiveTarget(b.onClick)) {
				MutePersistent(b.onClick);
				b.onClick.AddListener(OnClickButtonLogout);
			}
		}
		if (buttonDownload != null) {
			Button b = buttonDownload.GetComponent<Button>();
			if (b != null && !HasLiveTarget(b.onClick)) {
				MutePersistent(b.onClick);
				b.onClick.AddListener(OnClickButtonDownload);
			}
		}
		if (slideNarratorVolume != null) {
			Slider s = slideNarratorVolume.GetComponent<Slider>();
			if (s != null && !HasLiveTarget(s.onValueChanged)) {
				MutePersistent(s.onValueChanged);
				s.onValueChanged.AddListener(OnChangeValueSlideNarratorVolume);
			}
		}

		//	target score slider range
		if (slideInitialHand != null) {
			Slider s = slideInitialHand.GetComponent<Slider>();
			s.wholeNumbers = true;
			s.minValue = 2.0f;
			s.maxValue = 50.0f;
			s.value = caromcount;
		}
	}

	/// <summary>
	/// Waits three frames before the rebuild, giving LanguageManager.LoadLanguage, which Update
	/// starts in the same frame, time to load. If loading takes longer, labels are refreshed only
	/// by a later rebuild.
	/// </summary>
	public virtual IEnumerator WaitAndUpdate() {
		yield return null;
		yield return null;
		yield return null;
		UpdateInterface();
	}

	/// <summary>
	/// After two frames, strips line breaks from both names. A name equal to the default "Player 1"
	/// or "Player 2" in any of the listed languages is replaced with the current language's text,
	/// while a typed name is kept. Example: "Spieler 1" after switching to French becomes
	/// GetText("Player 1").
	/// </summary>
	public virtual IEnumerator DelayedPlayer() {
		yield return null;
		yield return null;
		if (player1 == null) {
			player1 = "";
		}
		if (player2 == null) {
			player2 = "";
		}
		player1 = player1.Replace("\n", "");
		player1 = player1.Replace("\r", "");
		player2 = player2.Replace("\n", "");
		player2 = player2.Replace("\r", "");
		//	any display name that is not a default one is left untouched
		if (player1 == "Player 1" || player1 == "플레이어 1" || player1 == "िखलाड़ी 1" || player1 == "١ ﺐﻋﻼﻟا" ||
			player1 == "Jugador 1" || player1 == "Spieler 1" || player1 == "Joueur 1" || player1 == "Giocatore 1" ||
			player1 == "Jogador 1" || player1 == "玩家 1" || player1 == "プレイヤ 1" || player1 == "Игрок 1") {
			player1 = LanguageManager.GetText("Player 1");
		}
		if (player2 == "Player 2" || player2 == "플레이어 2" || player2 == "िखलाड़ी 2" || player2 == "٢ ﺐﻋﻼﻟا" ||
			player2 == "Jugador 2" || player2 == "Spieler 2" || player2 == "Joueur 2" || player2 == "Giocatore 2" ||
			player2 == "Jogador 2" || player2 == "玩家 2" || player2 == "プレイヤ 2" || player2 == "Игрок 2") {
			player2 = LanguageManager.GetText("Player 2");
		}
		UpdateInterface();
	}

	//	true whenever any text field has focus, so the arrow keys do not slide the panel while typing
	private bool InputFocused() {
		if (inputPlayer1 != null && inputPlayer1.isFocused) return true;
		if (inputPlayer2 != null && inputPlayer2.isFocused) return true;
		if (inputUsernameText != null && inputUsernameText.transform.parent.GetComponent<InputField>().isFocused) return true;
		return false;
	}

	/// <summary>
	/// Joins names and statuses into one comparable key. Example: friends {a, b} with statuses {on,
	/// off} give "a|b#on|off". The key is empty if either list is null.
	/// </summary>
	private string FriendsKey() {
		if (GUIQuabetix.friendslist == null || GUIQuabetix.statuslist == null) {
			return "";
		}
		return string.Join("|", GUIQuabetix.friendslist) + "#" + string.Join("|", GUIQuabetix.statuslist);
	}

	/// <summary>
	/// Runs in this order each frame: flagged rebuild, language change, arrow-key sliding,
	/// state-change rebuild, then per-frame online refresh.
	/// </summary>
	void Update () {
		if (updateInterface) {
			updateInterface = false;
			UpdateInterface();
		}

		// A language change starts three coroutines: load the language, re-translate default names
		// after two frames, and rebuild after three frames.
		if (defaultLanguage != prevLang) {
			StartCoroutine(LanguageManager.LoadLanguage(defaultLanguage));
			StartCoroutine(DelayedPlayer());
			StartCoroutine(WaitAndUpdate());
		}
		// Updated after the check so each change starts the coroutines only once.
		prevLang = defaultLanguage;
		//	slide
		if (panelSlider != null && !disabled && !InputFocused()) {
			// Page steps run from -1 to 1 (1 style, 0 play mode, -1 options in UpdateInterface).
			// Left works only below 1 and right only above -1.
			if (Input.GetKeyDown(KeyCode.LeftArrow) && PanelSlider.currentTargetStep < 1) {
				panelSlider.SlideLeft();
			}
			if (Input.GetKeyDown(KeyCode.RightArrow) && PanelSlider.currentTargetStep > -1) {
				panelSlider.SlideRight();
			}
		}
		//	detect state
		string tmpState = disabled.ToString() + "|" + GUIQuabetix.loggedin.ToString() + "|" + GUIQuabetix.invited + "|" + GUIQuabetix.invitedby + "|" + GUIQuabetix.msgstring + "|" + serverDialog + "|" + selectionMode.ToString() + "|" + selectionGame.ToString() + "|" + computer.ToString() + "|" + GUIQuabetix.username;
		if (tmpState != prevState) {
			prevState = tmpState;
			UpdateInterface();
		}
		//	login
		if (selectionMode == 2) {
			//	update error message
			if (errorMessageText != null) {
				for (int i = 0; i < errorMessageText.Length; i++) {
					if (errorMessageText[i] != null) {
						errorMessageText[i].text = GUIQuabetix.errorstring;
					}
				}
			}
			//	update login button
			if (buttonLogin != null) {
				buttonLogin.GetComponent<Button>().interactable = disabled == false;
			}
			//	update invite button
			if (GUIQuabetix.loggedin == true && GUIQuabetix.invitedby == "" && GUIQuabetix.invited == "") {
				//	update friends
				string tmpFriends = FriendsKey();
				// Friend entries are destroyed and recreated only when names or statuses change,
				// not every frame.
				if (tmpFriends != prevFriends) {
					prevFriends = tmpFriends;
					NewFriendsList();
				}
				// selectfriend is -1 when nothing is selected; any index outside the list also
				// disables Invite.
				bool hasFriend = GUIQuabetix.friendslist != null && GUIQuabetix.selectfriend > -1 && GUIQuabetix.selectfriend < GUIQuabetix.friendslist.Length;
				if (buttonInvite != null) {
					buttonInvite.GetComponent<Button>().interactable = hasFriend;
				}
			}
		}
	}

	/// <summary>
	/// Sets the first Text under the object, including inactive children, to the localized key and
	/// forces it white; a missing object or Text is skipped.
	/// </summary>
	private static void SetLabel(GameObject go, string key) {
		if (go == null) {
			return;
		}
		Text t = go.GetComponentInChildren<Text>(true);
		if (t != null) {
			t.text = LanguageManager.GetText(key);
			t.color = Color.white;
		}
	}

	// the panel stack is 'VerticalLayoutGroup + ContentSizeFitter': a hidden child is collapsed
	// by the layout rebuild itself, and a 'Spacer' sits as the direct child above each optional
	// option and must be hidden with it (a hidden sibling collapses to 0px while the spacer
	// keeps its height -> one uneven gap between toggles).
	private static void SetActiveWithPrecedingSpacer(GameObject option, GameObject spacer, bool active) {
		// A wired spacer takes priority and ends the method. The fallback touches only a sibling
		// directly above named exactly "Spacer".
		if (option != null) {
			option.SetActive(active);
		}
		if (spacer != null) {
			spacer.SetActive(active);
			return;
		}
		//	no dedicated spacer wired: assume the conventional sibling just above 'option'
		if (option != null) {
			Transform tr = option.transform;
			int idx = tr.GetSiblingIndex();
			if (idx > 0 && tr.parent != null) {
				Transform prev = tr.parent.GetChild(idx - 1);
				if (prev != null && prev.name == "Spacer") {
					prev.gameObject.SetActive(active);
				}
			}
		}
	}

	// The existing scene drives the game picker with 'buttonDifficulty'; keep that as the fallback.
	private GameObject[] GameButtons() {
		// Uses the same fallback as WireExistingControls, so it also works if that wiring has not
		// run yet.
		if (buttonGame != null && buttonGame.Length > 0) {
			return buttonGame;
		}
		return buttonDifficulty;
	}

	/// <summary>
	/// Pushes every static setting into the controls. updatingUI must be reset at the end; an early
	/// return added later would leave every handler muted.
	/// </summary>
	public void UpdateInterface() {
		updatingUI = true;
		// Snapshots of the lock, mode and game, used throughout this rebuild.
		bool lockUI = disabled;
		int mode = selectionMode;
		int gameIndex = selectionGame;


		//	root visibility
		if (horizontalSlider != null) { horizontalSlider.SetActive(lockUI == false); }
		if (menuMain != null) { menuMain.SetActive(lockUI == false); }
		if (menuLanguage != null) { menuLanguage.SetActive(lockUI == false); }

		//	page title
		if (sliderTitle != null) {
			// When the step is outside -1..1, the title keeps its last text.
			if (PanelSlider.currentTargetStep == 1) { sliderTitle.text = LanguageManager.GetText("SettingsStyle"); }
			if (PanelSlider.currentTargetStep == 0) { sliderTitle.text = LanguageManager.GetText("SettingsPlayMode"); }
			if (PanelSlider.currentTargetStep == -1) { sliderTitle.text = LanguageManager.GetText("SettingsOptions"); }
		}

		//	style toggles
		SetLabel(buttonTiles, "SettingsTable");
		SetLabel(buttonTable, "SettingsCloth");

		//	game toggles
		GameObject[] games = GameButtons();
		if (textDifficulty != null) {
			textDifficulty.text = LanguageManager.GetText("Game");
			textDifficulty.color = Color.white;
		}
		if (games != null) {
			for (int i = 0; i < games.Length; i++) {
				if (games[i] == null) {
					continue;
				}
				//	one toggle per game; labels come from gameNames[]
				if (i < gameNames.Length) {
					SetLabel(games[i], gameNames[i]);
				}
				Toggle t = games[i].GetComponent<Toggle>();
				if (t != null) {
					// Game toggles stay interactable even while the UI is locked, unlike the mode
					// toggles below.
					t.interactable = true;
				}
			}
			if (gameIndex >= 0 && gameIndex < games.Length && games[gameIndex] != null) {
				// Turning this toggle on fires OnClickButtonDifficulty, which returns at once
				// because updatingUI is set.
				games[gameIndex].GetComponent<Toggle>().isOn = true;
			}
		}

		//	mode toggles
		if (textMode != null) {
			textMode.text = LanguageManager.GetText("SettingsMode");
			textMode.color = Color.white;
		}
		if (buttonMode != null) {
			// Limited by both lengths, so mode buttons beyond the three keys are neither labelled
			// nor locked.
			for (int i = 0; i < buttonMode.Length && i < billiardsModeNames.Length; i++) {
				if (buttonMode[i] == null) {
					continue;
				}
				SetLabel(buttonMode[i], billiardsModeNames[i]);
				Toggle t = buttonMode[i].GetComponent<Toggle>();
				if (t != null) {
					t.interactable = !lockUI;
				}
			}
			if (mode >= 0 && mode < buttonMode.Length && buttonMode[mode] != null) {
				buttonMode[mode].GetComponent<Toggle>().isOn = true;
			}
		}

		bool showDialog = false;
		// Modes 0 and 1 share the offline panel and hide all three online panels.
		if (mode < 2) {
			//	offline (practice/match)
			if (OfflinePanel != null) { OfflinePanel.SetActive(true); }
			if (OnlineLoginPanel != null) { OnlineLoginPanel.SetActive(false); }
			if (OnlineLoggedPanel != null) { OnlineLoggedPanel.SetActive(false); }
			if (OnlineDialogPanel != null) { OnlineDialogPanel.SetActive(false); }
			//	player names
			if (titleMode != null) { titleMode.text=LanguageManager.GetText("SettingsPlayers");titleMode.color=Color.white; }
			//	with a computer opponent the second name is 'Computer'
			if (computer) { player2 = LanguageManager.GetText("Computer"); }
			else if (player2 == LanguageManager.GetText("Computer")) { player2 = LanguageManager.GetText("Player 2"); }
			if (inputPlayer1 != null) {
				// A focused field is not overwritten, so a rebuild during typing does not replace
				// the user's text.
				if (!inputPlayer1.isFocused) { inputPlayer1.text = player1 != null ? player1 : ""; }
				inputPlayer1.interactable = true;
				if (inputPlayer1.placeholder != null) {
					Text t = inputPlayer1.placeholder.GetComponent<Text>();
					if (t != null) { t.text = LanguageManager.GetText("Player 1"); }
				}
			}
			if (inputPlayer2 != null) {
				if (!inputPlayer2.isFocused) { inputPlayer2.text = player2 != null ? player2 : ""; }
				//	the second name is editable only in a match between two humans
				inputPlayer2.interactable = (mode == 1 && !computer);
				if (inputPlayer2.placeholder != null) {
					Text t = inputPlayer2.placeholder.GetComponent<Text>();
					if (t != null) { t.text = LanguageManager.GetText("Player 2"); }
				}
			}
			if (optionComputerOpponent != null) {
				// The computer opponent option exists only in match mode.
				SetActiveWithPrecedingSpacer(optionComputerOpponent, spacerComputerOpponent, (mode == 1));
				Toggle t = optionComputerOpponent.GetComponent<Toggle>();
				if (t != null) { t.isOn = computer; }
				SetLabel(optionComputerOpponent, "Computer Opponent");
			} else if (buttonPlayer1 != null) {
				//	only for scenes that wired the generic 'Player'/'Computer' toggle instead of a dedicated one
				buttonPlayer1.SetActive(mode == 1);
				SetLabel(buttonPlayer1, computer == true ? "Computer":"Player");
			}
		} else {
			//	online
			if (OfflinePanel != null) { OfflinePanel.SetActive(false); }
			// Priority: a server dialog first, then the login panel when logged out, then the
			// friend list when no invite is pending, otherwise the invite dialog.
			if (!string.IsNullOrEmpty(serverDialog)) {
				showDialog = true;
				if (OnlineLoginPanel != null) { OnlineLoginPanel.SetActive(false); }
				if (OnlineLoggedPanel != null) { OnlineLoggedPanel.SetActive(false); }
				if (OnlineDialogPanel != null) { OnlineDialogPanel.SetActive(true); }
				if (texttOnlineDialog != null) { texttOnlineDialog.text = serverDialog; }
				if (buttonDialogYes != null) { buttonDialogYes.SetActive(false);}
				if (buttonDialogNo != null) { buttonDialogNo.SetActive(false);}
				if (buttonDialogCancel != null) { buttonDialogCancel.SetActive(true);}
				SetLabel(buttonDialogCancel, "Cancel");
			} else if (GUIQuabetix.loggedin == false) {
				if (OnlineLoginPanel != null) { OnlineLoginPanel.SetActive(true); }
				if (OnlineLoggedPanel != null) { OnlineLoggedPanel.SetActive(false); }
				if (OnlineDialogPanel != null) { OnlineDialogPanel.SetActive(false); }
				if (titletOnlineLogin != null) { titletOnlineLogin.text = LanguageManager.GetText("SettingsOnline"); }
				//	fall back to a plain label if the language key is missing
				string usernameLabel = LanguageManager.GetText("SettingsUsername");
				if (string.IsNullOrEmpty(usernameLabel) || usernameLabel == "SettingsUsername") { usernameLabel = "Username"; }
				if (inputPlaceholderText != null) { inputPlaceholderText.text = usernameLabel; }
				SetLabel(buttonLogin, "SettingsLogin");
				if (inputUsernameText != null) {
					InputField f = inputUsernameText.transform.parent.GetComponent<InputField>();
					if (f != null) {
						if (!f.isFocused) {
							// When UIAbout.unlocked is false the field shows the stored username
							// and cannot be edited; when it is true it shows player1 and is
							// editable unless the UI is locked.
							f.text = UIAbout.unlocked == false ? (GUIQuabetix.username != null ? GUIQuabetix.username : "") : (player1 != null ? player1 : "");
						}
						f.interactable = UIAbout.unlocked && lockUI == false;
					}
				}
			} else if (GUIQuabetix.invitedby == "" && GUIQuabetix.invited == "") {
				//	server status
				if (OnlineLoginPanel != null) { OnlineLoginPanel.SetActive(false); }
				if (OnlineLoggedPanel != null) { OnlineLoggedPanel.SetActive(true); }
				if (OnlineDialogPanel != null) { OnlineDialogPanel.SetActive(false); }
				if (titletOnlineLogged != null) { titletOnlineLogged.text = LanguageManager.GetText("SettingsOnlinePlayers"); }
				SetLabel(buttonInvite, "SettingsInvite");
				SetLabel(buttonLogout, "SettingsLogout");
			} else {
				showDialog = true;
				if (OnlineLoginPanel != null) { OnlineLoginPanel.SetActive(false); }
				if (OnlineLoggedPanel != null) { OnlineLoggedPanel.SetActive(false); }
				if (OnlineDialogPanel != null) { OnlineDialogPanel.SetActive(true); }
				if (texttOnlineDialog != null) { texttOnlineDialog.text = GUIQuabetix.msgstring; }
				// invited empty while a dialog is shown means an invite was received, so Yes and
				// No appear. Once invited holds a name, including after OnClickButtonYes sets it,
				// only Cancel appears.
				bool receivedInvite = (GUIQuabetix.invited == "");
				if (buttonDialogYes != null) { buttonDialogYes.SetActive(receivedInvite);}
				if (buttonDialogNo != null) { buttonDialogNo.SetActive(receivedInvite);}
				if (buttonDialogCancel != null) { buttonDialogCancel.SetActive(receivedInvite==false);}
				SetLabel(buttonDialogYes, "Yes");
				SetLabel(buttonDialogNo, "No");
				SetLabel(buttonDialogCancel, "Cancel");
			}
		}
		//	when an online dialog appears, slide back to the play mode page where it is shown
		if (showDialog && prevDialogShown == false && panelSlider != null) {
			// Step 1 slides right and step -1 slides left, both reaching step 0, matching the
			// arrow-key directions in Update. Because this happens only when a dialog first
			// appears, the user can slide away while it stays open.
			if (PanelSlider.currentTargetStep == 1) { panelSlider.SlideRight(); }
			else if (PanelSlider.currentTargetStep == -1) { panelSlider.SlideLeft(); }
		}
		prevDialogShown = showDialog;
		//	option toggles
		SetLabel(optionShowGuide, "SettingsShowTrajectories");
		SetLabel(optionClockwise, "BouncingLight");
		SetLabel(optionFasterRender, "FasterRender");
		if (optionShowGuide != null) {
			Toggle t = optionShowGuide.GetComponent<Toggle>();
			if (t != null) {
				t.isOn = trajectories;
				//	'Show Trajectories' is hidden in a match between two humans
				bool showTrajectoryOption = (mode != 1 || computer);
				SetActiveWithPrecedingSpacer(optionShowGuide, spacerShowGuide, showTrajectoryOption);
				// Interactable in practice or against the computer; in a two-human match the
				// option is hidden anyway.
				t.interactable = (mode == 0 || (mode == 1 && computer));
			}
		}
		if (optionClockwise != null) {
			Toggle t = optionClockwise.GetComponent<Toggle>();
			if (t != null) { t.isOn = effects; }
		}
		if (optionFasterRender != null) {
			Toggle t = optionFasterRender.GetComponent<Toggle>();
			// The FasterRender toggle is the inverse of reflective: on means reflective is false.
			if (t != null) { t.isOn = (reflective == false); }
		}

		//	shared sliders
		bool showHand = (mode > 0 && (gameIndex == 2 || gameIndex == 3));	// target score only for 3 Ball and Straight outside practice
		if (textInitialHand != null) {
			textInitialHand.gameObject.SetActive(showHand);
			// The label shows targetcount while the slider shows caromcount;
			// OnChangeValueSlideHandCount keeps the two equal.
			textInitialHand.text = LanguageManager.GetText("Target Score") + " " + targetcount.ToString();
		}
		if (slideInitialHand != null)  {
			slideInitialHand.SetActive(showHand);
			slideInitialHand.GetComponent<Slider>().value = caromcount;
		}
		if (textSoundsVolume != null) { textSoundsVolume.text = LanguageManager.GetText("Sounds Volume"); }
		if (textMusicVolume != null) { textMusicVolume.text = LanguageManager.GetText("Music Volume"); }
		if (slideSoundsVolume != null) {
			slideSoundsVolume.GetComponent<Slider>().value = volumeFX;
		}
		if (SlideMusicVolume != null) {
			SlideMusicVolume.GetComponent<Slider>().value = volumeBG;
		}
		if (textNarratorVolume != null) { textNarratorVolume.text = LanguageManager.GetText("Narrator Volume"); }
		if (slideNarratorVolume != null) {
			slideNarratorVolume.GetComponent<Slider>().value = volumeNT;
		}
		//	language toggles
		GameObject[] lang = LanguageButtons();
		int idx = defaultLanguage;
		// Out-of-range language indexes fall back to entry 0; LanguageButtons always returns 12
		// entries.
		if (idx < 0 || idx >= lang.Length) { idx = 0; }
		if (lang[idx] != null) {
			lang[idx].GetComponent<Toggle>().isOn = true;
		}
		// The download button appears only when PlayIntroSound.publmayorversion differs from
		// mayorversion, UIAbout.unibill is false and PlayIntroSound.isMobile is false; otherwise
		// it is hidden.
		if (PlayIntroSound.publmayorversion != PlayIntroSound.mayorversion && UIAbout.unibill == false && PlayIntroSound.isMobile == false) {
			SetLabel(buttonDownload, "Download New Version");
			if (buttonDownload != null) { buttonDownload.SetActive(true); }
		} else if (buttonDownload != null) {
			buttonDownload.SetActive(false);
		}
		updatingUI = false;
	}

	/// <summary>
	/// Array position is the language index stored in defaultLanguage, so reordering these entries
	/// changes which language each index selects. Null fields still take a slot.
	/// </summary>
	GameObject[] LanguageButtons() {
		return new GameObject[]{
			buttonEnglish, buttonFrench, buttonGerman, buttonItalian, buttonPortuguese, buttonSpanish,
			buttonRussian, buttonJapanese, buttonChinese, buttonKorean, buttonArabic, buttonHindi
		};
	}

	/// <summary>
	/// Returns the index of the first non-null entry whose Toggle is on, or -1 when the list is
	/// null or none is on. Each non-null entry must have a Toggle.
	/// </summary>
	private static int OnIndex(GameObject[] list) {
		if (list == null) {
			return -1;
		}
		for (int i = 0; i < list.Length; i++) {
			if (list[i] != null && list[i].GetComponent<Toggle>().isOn) {
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Opens a download page on macOS, Windows and Linux players; on any other platform the click
	/// does nothing.
	/// </summary>
	public void OnClickButtonDownload() {
		if (Application.platform == RuntimePlatform.OSXPlayer) {
			Application.OpenURL ("https://www.billiards-downloads.example/Billiards/downloads/MacOSX/Billiards.zip");
		}
		if (Application.platform == RuntimePlatform.WindowsPlayer) {
			Application.OpenURL ("https://www.billiards-downloads.example/Billiards/downloads/Windows/Billiards.zip");
		}
		if (Application.platform == RuntimePlatform.LinuxPlayer) {
			Application.OpenURL ("https://www.billiards-downloads.example/Billiards/downloads/Linux/Billiards.zip");
		}
	}

	public void OnClickButtonPips(int pips) {
		//	unused for billiards
	}

	public void OnClickButtonTiles() {
		// Cycles 0,1,2,3,4,0…
		selectTable++;
		if (selectTable > 4) {
			selectTable = 0;
		}
	}

	public void OnClickButtonTable() {
		// Cycles 0 through 9, then back to 0.
		selectColor++;
		if (selectColor > 9) {
			selectColor = 0;
		}
	}

	/// <summary>
	/// The argument is ignored; the selected mode is read from which toggle is on. Nothing happens
	/// when no toggle is on or the mode is unchanged.
	/// </summary>
	public void OnClickButtonMode(int notUsed) {
		if (updatingUI) {
			return;
		}
		int idx = OnIndex(buttonMode);
		if (idx < 0 || idx == selectionMode) {
			return;
		}
		selectionMode = idx;
		// Switching to an offline mode sets the game state to RESTART; switching to online does
		// not.
		if (idx != 2) {
			UINavigation.gamestate = "RESTART";
		}
		UpdateInterface();
	}

	public void OnClickButtonDifficulty(int notUsed) {
		if (updatingUI) {
			return;
		}
		GameObject[] games = GameButtons();
		int idx = OnIndex(games);
		if (idx < 0 || idx == selectionGame) {
			return;
		}
		selectionGame = idx;
		// Every change of game sets RESTART, in any mode.
		UINavigation.gamestate = "RESTART";
		UpdateInterface();
	}

	public void OnClickButtonPlayer1() {
		// Flips the opponent only in match mode; in other modes the click is ignored.
		if (selectionMode != 1) {
			return;
		}
		computer = !computer;
		UpdateInterface();
	}

	public void OnClickOptionComputerOpponent() {
		if (updatingUI) {
			return;
		}
		if (optionComputerOpponent == null) {
			return;
		}
		Toggle t = optionComputerOpponent.GetComponent<Toggle>();
		if (t == null) {
			return;
		}
		// The toggle's own state is the source of truth here, unlike OnClickButtonPlayer1, which
		// flips the value.
		computer = t.isOn;
		UpdateInterface();
	}

	public void OnClickButtonPlayer2() {
		//	unused for billiards
	}

	public void OnClickButtonPlayer3() {
		//	unused for billiards
	}

	public void OnChangeValuePlayer1(string value) {
		if (updatingUI) {
			return;
		}
		player1 = value;
	}

	public void OnChangeValuePlayer2(string value) {
		if (updatingUI) {
			return;
		}
		// The second name is stored only in a two-human match, so typing cannot replace the
		// "Computer" name.
		if (selectionMode == 1 && computer == false) {
			player2 = value;
		}
	}

	public void OnChangeValueUsername(string value) {
		if (updatingUI) {
			return;
		}
		// When unlocked, player1 and the online username are kept equal; otherwise the edit is
		// ignored.
		if (UIAbout.unlocked) {
			player1 = value;
			GUIQuabetix.username = player1;
		}
	}

	public void OnChangeValueSlideHandCount() {
		if (updatingUI) {
			return;
		}
		if (slideInitialHand == null) {
			return;
		}
		// The slider uses whole numbers, so the cast does not drop a fraction. Only the label is
		// refreshed, not the whole UI.
		caromcount = (int)slideInitialHand.GetComponent<Slider>().value;
		targetcount = caromcount;
		if (textInitialHand != null) {
			textInitialHand.text = LanguageManager.GetText("Target Score") + " " + targetcount.ToString();
		}
	}

	public void OnChangeValueSlideSoundsVolume() {
		if (updatingUI) {
			return;
		}
		if (slideSoundsVolume != null) {
			volumeFX = slideSoundsVolume.GetComponent<Slider>().value;
		}
	}

	public void OnChangeValueSlideMusicVolume() {
		if (updatingUI) {
			return;
		}
		if (SlideMusicVolume != null) {
			volumeBG = SlideMusicVolume.GetComponent<Slider>().value;
		}
	}

	public void OnChangeValueSlideNarratorVolume(float value) {
		if (updatingUI) {
			return;
		}
		// This handler receives the value directly from the listener added in
		// WireExistingControls, unlike the other sliders, which read their component.
		volumeNT = value;
	}

	public void OnClickOptionShowGuide() {
		if (updatingUI) {
			return;
		}
		if (optionShowGuide != null) {
			trajectories = optionShowGuide.GetComponent<Toggle>().isOn;
		}
	}

	public void OnClickOptionClockwiseTurn() {
		if (updatingUI) {
			return;
		}
		if (optionClockwise != null) {
			effects = optionClockwise.GetComponent<Toggle>().isOn;
		}
	}

	public void OnClickOptionKeepDrawing() {
		//	unused for billiards
	}

	public void OnClickOptionFasterRender() {
		if (updatingUI) {
			return;
		}
		if (optionFasterRender != null) {
			// Stored inverted: toggle on means reflective is false.
			reflective = (optionFasterRender.GetComponent<Toggle>().isOn == false);
		}
	}

	public void OnClickButtonLogin() {
		if (UIAbout.unlocked && inputUsernameText != null) {
			// Only when unlocked is the field's text taken as the name; otherwise the stored
			// username is used. The coroutine runs on this component, so it stops if this object
			// is disabled or destroyed.
			player1 = inputUsernameText.transform.parent.GetComponent<InputField>().text;
			GUIQuabetix.username = player1;
		}
		StartCoroutine(GUIQuabetix.instance.Login());
	}

	public void OnClickButtonInvite() {
		// Invites only when a friend within the list is selected.
		if (GUIQuabetix.friendslist == null || GUIQuabetix.selectfriend < 0 || GUIQuabetix.selectfriend >= GUIQuabetix.friendslist.Length) {
			return;
		}
		GUIQuabetix.instance.Invite();
	}

	public void OnClickButtonLogout() {
		StartCoroutine(GUIQuabetix.instance.Logout());
	}

	public void OnClickButtonYes() {
		// Adopts the invitation's game only when tempgame is a valid index into GUIQuabetix.Games;
		// otherwise selectionGame stays as it was.
		if (GUIQuabetix.Games != null) {
			// Takes the game of the invitation only if it is a valid index into GUIQuabetix.Games;
			// otherwise selectionGame stays as it was.
			for (int i = 0; i < GUIQuabetix.Games.Length; i++) {
				if (GUIQuabetix.tempgame == i) {
					selectionGame = i;
				}
			}
		}
		// Setting invited to one's own username makes the next rebuild show the Cancel-only dialog
		// with the connecting message.
		GUIQuabetix.opponent = GUIQuabetix.invitedby;
		GUIQuabetix.msgstring = LanguageManager.GetText("ConnectingPleaseWait");
		GUIQuabetix.invited = GUIQuabetix.username;
		GUIQuabetix.hidesome = true;
		StartCoroutine(GUIQuabetix.instance.AcceptInvitationAndGotoPlay());
		UpdateInterface();
	}

	/// <summary>
	/// Sends the refusal, then clears the message and inviter; with invited already empty, the next
	/// rebuild shows the friend list.
	/// </summary>
	public void OnClickButtonNo() {
		StartCoroutine(GUIQuabetix.instance.SendMsg(GUIQuabetix.protocol + " Invitation denied from " + GUIQuabetix.username + " to " + GUIQuabetix.invitedby));
		GUIQuabetix.msgstring = "";
		GUIQuabetix.invitedby = "";
		UpdateInterface();
	}

	public void OnClickButtonCancel() {
		//	a dialog sent by the server only needs to be closed
		if (!string.IsNullOrEmpty(serverDialog)) {
			serverDialog = "";
			UpdateInterface();
			return;
		}
		StartCoroutine(GUIQuabetix.instance.SendMsg(GUIQuabetix.protocol + " Invitation cancelled from " + GUIQuabetix.username + " to " + GUIQuabetix.invited));
		GUIQuabetix.msgstring = "";
		GUIQuabetix.invited = "";
		GUIQuabetix.invitedby = "";
		UpdateInterface();
	}

	public void OnClickButtonLanguage(int notUsed) {
		if (updatingUI) {
			return;
		}
		// Only sets defaultLanguage; the next Update sees the change and reloads texts. Nothing
		// happens when no language toggle is on.
		int idx = OnIndex(LanguageButtons());
		if (idx >= 0) {
			defaultLanguage = idx;
		}
	}

	// -----------------------------------------------------------------
	public void OnClickOnlinePlayer(Toggle selfToggle) {
		if (selfToggle.isOn) {
			GUIQuabetix.selectfriend = selfToggle.GetComponent<MyIndex>().myIndex;
		} else {
			GUIQuabetix.selectfriend = -1;
		}
		int idx = selfToggle.GetComponent<MyIndex>().myIndex;
		float now = Time.unscaledTime;
		// Two clicks selecting the same entry within 0.4 s of unscaled time count as a double-click,
		// so a paused or slowed game clock does not stretch the window; the group turning the entry
		// off when another is picked is no click on it.
		if (selfToggle.isOn && idx == lastClickedFriend && (now - lastClickedTime) <= 0.4f) {
			lastClickedFriend = -1;														// consume: a third click alone is not another double-click
			Debug.Log("[DblClickInvite] double-click on " + idx);
			OnDoubleClickOnlinePlayer(selfToggle.GetComponent<MyIndex>());
			return;
		}
		lastClickedFriend = idx;
		lastClickedTime = now;
	}

	public void OnDoubleClickOnlinePlayer(MyIndex entry) {
		// The invite goes ahead only when logged in, no invite is pending in either direction, no
		// server dialog is open, the Invite button is visible, the index is valid and the toggle
		// is interactable.
		if (GUIQuabetix.loggedin == false || GUIQuabetix.invitedby != "" || GUIQuabetix.invited != "" || !string.IsNullOrEmpty(serverDialog)) {
			return;
		}
		if (buttonInvite == null || !buttonInvite.activeInHierarchy) {
			return;
		}
		if (GUIQuabetix.friendslist == null || entry.myIndex < 0 || entry.myIndex >= GUIQuabetix.friendslist.Length) {
			return;
		}
		Toggle t = entry.GetComponent<Toggle>();
		if (t != null && t.interactable == false) {
			return;
		}
		//	'on' selects the player toggle as usual (the ToggleGroup would auto-deselect the previously selected one)
		if (t != null) {
			// Setting the toggle without notify avoids running OnClickOnlinePlayer again and
			// restarting the double-click timing.
			t.SetIsOnWithoutNotify(true);
		}
		GUIQuabetix.selectfriend = entry.myIndex;
		// Continues through the same range check as the Invite button.
		OnClickButtonInvite();
	}

	//	Method to adapt the new player list
	public static void NewFriendsList() {
		//	clear the friend list
		if (friendsButtons.Length > 0) {
			for (int i = 0; i < friendsButtons.Length; i++) {
				Destroy(friendsButtons[i]);
			}
		}
		//	instantiate the friend list
		friendsButtons = new GameObject[GUIQuabetix.friendslist.Length];
		for (int i = 0; i < GUIQuabetix.friendslist.Length; i++) {
			//	Instantiate entry
			GameObject tempButton = Instantiate(friendButtonTemplateStatic);
			//	Parent
			tempButton.transform.SetParent(friendButtonTemplateStatic.transform.parent, false);
			tempButton.SetActive(true);
			//	Rename texts
			tempButton.GetComponentsInChildren<Text>()[0].text = GUIQuabetix.friendslist[i];
			tempButton.GetComponentsInChildren<Text>()[1].text = GUIQuabetix.statuslist[i];
			//	save on menu friends buttons array
			friendsButtons[i] = tempButton;
			friendsButtons[i].GetComponent<MyIndex>().myIndex = i;
			// Keeps the current selection visible after the list is rebuilt.
			if (GUIQuabetix.selectfriend == i) {
				friendsButtons[i].GetComponent<Toggle>().isOn = true;
			}
		}
		updateInterface = true;
	}
	public bool enableBotPlayers = true;
	public bool suppressBotPlayerLog = true;
	public float distanceBetweenTiles = 1.0f;

	// -----------------------------------------------------------------
	// Online-panel state
	private string prevFriends = "";
	private static int lastClickedFriend = -1;
	/// <summary>
	/// -10 s puts the first click far outside the 0.4 s double-click window.
	/// </summary>
	private static float lastClickedTime = -10f;
	/// <summary>
	/// Current friend entry clones; NewFriendsList replaces the whole array on each rebuild.
	/// </summary>
	public static GameObject[] friendsButtons = new GameObject[0];
}
