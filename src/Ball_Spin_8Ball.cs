/*
 * Drives the cue-ball spin control for an 8-ball table and several table-wide flags that other
 * scripts read and set. Update polls those static flags each frame as one-shot requests (rack,
 * group distribution, pocket selectors), checks whether all sixteen balls have settled, and turns
 * mouse drags, arrow keys with Control or Command, and clicks into rotations of this object that
 * stand for the cue tip's offset. For online play, Start may launch Beacon, which repeatedly
 * awaits Beam. Beam posts to the room server, tracks whether the opponent is still listed, and
 * applies the opponent's relayed commands: ball placements, game stop, pocket choice and chat.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using Billiards.Networking;

[System.Serializable]
public class Ball_Spin_8Ball : MonoBehaviour {

	/// <summary>
	/// Static and shared, so other scripts read the latest result of AllStopped; it is true until
	/// the first check runs.
	/// </summary>
	public static bool allstopped=true;
	/// <summary>
	/// When true, the shared BallColor material is tinted yellow; it is toggled by the M key or by
	/// a click on the ball while the large spin ball is already shown.
	/// </summary>
	public static bool Masse;
	public Material BallColor;
	/// <summary>
	/// Filled in Start, so index n holds BallN and a relayed ball number can be used directly as
	/// the index.
	/// </summary>
	public GameObject[] Balls;
	public GameObject Ball0,Ball1, Ball2, Ball3, Ball4, Ball5, Ball6, Ball7, Ball8, Ball9, Ball10, Ball11, Ball12, Ball13, Ball14, Ball15;

	/// <summary>
	/// While active, its local rotation is copied onto this object every frame, so it acts as the
	/// enlarged editor for the spin.
	/// </summary>
	public GameObject bigSpinBall;
	public GameObject bigSpinDot;
	/// <summary>
	/// Rotation from the previous frame, used to notice when this object's rotation has just become
	/// zero.
	/// </summary>
	public Vector3 prevRotation;
	/// <summary>
	/// Counts consecutive Beam replies that did not list the opponent; any reply that does list the
	/// opponent resets it.
	/// </summary>
	private int disconncounter=0;
	private float touchdist;

	public GameObject Selector1,Selector2,Selector3,Selector4,Selector5,Selector6;
	public static bool allin1=false;
	public static bool allin2=false;
	/// <summary>
	/// One-shot request: Update moves the listed balls once and then clears it.
	/// </summary>
	public static bool distributeflag=false;
	/// <summary>
	/// Read as "Solid" or "Stripe" when balls are distributed; any other value moves no ball.
	/// </summary>
	public static string groupballs1="None";
	/// <summary>
	/// "Hide" hides the pocket selectors but leaves them active; "Kill" deactivates them. Update
	/// clears it after either.
	/// </summary>
	public static string hidepockets="";
	public static bool nineback=false;
	/// <summary>
	/// One-shot request; Update runs InitRack and clears the flag in the same frame.
	/// </summary>
	public static bool playinitrack=false;
	public static int pocketedpocket=0;
	public static bool pocketson=false;
	public static int selectedpocket=0;
	/// <summary>
	/// One-shot request; Update activates all six selectors, clears this flag and sets pocketson.
	/// </summary>
	public static bool showpockets=false;
	/// <summary>
	/// The ball's position in viewport coordinates (0 to 1 on each axis), written on each drag.
	/// </summary>
	public static Vector3 spinballposition;

	private bool friendconnected;
	private string[] friendslist;
	private int i;
	private int j;
	private int n;
	private float tempxAngles;

	/// <summary>
	/// A ball counts as settled if its y is below 3 or its ballmotion entry is below 0.5; the flag
	/// becomes true only when all sixteen pass. For example, one ball at y 5 with motion 0.8 makes
	/// the flag false, even if every other ball is still.
	/// </summary>
	public void AllStopped ()
	{
		if (Ball0.transform.position.y < 3f || Ball_Control_8Ball.ballmotion [0] < .5f ) {
			if (Ball1.transform.position.y < 3f || Ball_Control_8Ball.ballmotion [1] < .5f) {
				if (Ball2.transform.position.y < 3f || Ball_Control_8Ball.ballmotion [2] < .5f) {
					if (Ball3.transform.position.y < 3f || Ball_Control_8Ball.ballmotion [3] < .5f) {
						if (Ball4.transform.position.y < 3f || Ball_Control_8Ball.ballmotion [4] < .5f) {
							if (Ball5.transform.position.y < 3f || Ball_Control_8Ball.ballmotion [5] < .5f) {
								if (Ball6.transform.position.y < 3f || Ball_Control_8Ball.ballmotion [6] < .5f) {
									if (Ball7.transform.position.y < 3f || Ball_Control_8Ball.ballmotion [7] < .5f) {
										if (Ball8.transform.position.y < 3f || Ball_Control_8Ball.ballmotion [8] < .5f) {
											if (Ball9.transform.position.y < 3f || Ball_Control_8Ball.ballmotion [9] < .5f) {
												if (Ball10.transform.position.y < 3f || Ball_Control_8Ball.ballmotion [10] < .5f) {
													if (Ball11.transform.position.y < 3f || Ball_Control_8Ball.ballmotion [11] < .5f) {
														if (Ball12.transform.position.y < 3f || Ball_Control_8Ball.ballmotion [12] < .5f) {
															if (Ball13.transform.position.y < 3f || Ball_Control_8Ball.ballmotion [13] < .5f) {
																if (Ball14.transform.position.y < 3f || Ball_Control_8Ball.ballmotion [14] < .5f) {
																	if (Ball15.transform.position.y < 3f || Ball_Control_8Ball.ballmotion [15] < .5f) {
																		allstopped = true;
																		return;
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}
		allstopped = false;
	}

	/// <summary>
	/// Resets the group, pocket and distribution flags, then shuffles balls 1 to 15 (without 8)
	/// over the rack positions they now hold. Ball 8 first swaps places with ball 5 and then keeps
	/// that spot.
	/// </summary>
	public void InitRack() {
		groupballs1 = "None";
		distributeflag=false;
		allin1=false;
		allin2=false;
		showpockets=false;
		selectedpocket=0;
		pocketedpocket=0;

		Vector3 ballswitch = Ball8.transform.position;
		Ball8.transform.position = Ball5.transform.position;
		Ball5.transform.position = ballswitch;

		int[] NewOrder = new int[16];
		Vector3[] NewBalls = new Vector3[16];
		// Slot 8 maps to itself, so the retry check below also rejects 8 for every other ball.
		NewOrder [8] = 8;

		for (int j = 1; j <= 15; j++) {
			// Skips index 8 so its fixed mapping is not overwritten; the loop then goes on from
			// 10.
			if (j == 8) {
				j = j + 1;
			}
			NewOrder [j] = Random.Range (1, 16);
			bool makeTryAgain = true;
			// Draws from 1 to 15 until the value is neither 8 nor already taken by a lower index,
			// so NewOrder becomes a permutation of 1 to 15 with 8 fixed.
			while (makeTryAgain) {
				makeTryAgain = false;
				NewOrder [j] = Random.Range (1, 16);
				if (NewOrder [j] == 8) {
					makeTryAgain = true;
				}
				if (j > 1) {
					for (int i = 1; i <= (j - 1); i += 1) {
						if (NewOrder [j] == NewOrder [i] && i != j) {
							makeTryAgain = true;
						}
					}
				}
			}

		}
		// Every old position is stored under its new index before any ball is moved, so no
		// position is read after it has been overwritten.
		NewBalls [NewOrder [1]] = Ball1.transform.position;
		NewBalls [NewOrder [2]] = Ball2.transform.position;
		NewBalls [NewOrder [3]] = Ball3.transform.position;
		NewBalls [NewOrder [4]] = Ball4.transform.position;
		NewBalls [NewOrder [5]] = Ball5.transform.position;
		NewBalls [NewOrder [6]] = Ball6.transform.position;
		NewBalls [NewOrder [7]] = Ball7.transform.position;
		NewBalls [NewOrder [8]] = Ball8.transform.position;
		NewBalls [NewOrder [9]] = Ball9.transform.position;
		NewBalls [NewOrder [10]] = Ball10.transform.position;
		NewBalls [NewOrder [11]] = Ball11.transform.position;
		NewBalls [NewOrder [12]] = Ball12.transform.position;
		NewBalls [NewOrder [13]] = Ball13.transform.position;
		NewBalls [NewOrder [14]] = Ball14.transform.position;
		NewBalls [NewOrder [15]] = Ball15.transform.position;
		Ball1.transform.position = NewBalls [1];
		Ball2.transform.position = NewBalls [2];
		Ball3.transform.position = NewBalls [3];
		Ball4.transform.position = NewBalls [4];
		Ball5.transform.position = NewBalls [5];
		Ball6.transform.position = NewBalls [6];
		Ball7.transform.position = NewBalls [7];
		Ball8.transform.position = NewBalls [8];
		Ball9.transform.position = NewBalls [9];
		Ball10.transform.position = NewBalls [10];
		Ball11.transform.position = NewBalls [11];
		Ball12.transform.position = NewBalls [12];
		Ball13.transform.position = NewBalls [13];
		Ball14.transform.position = NewBalls [14];
		Ball15.transform.position = NewBalls [15];
	}

	/// <summary>
	/// The mouse offset from the ball's screen point becomes the rotation: the horizontal offset
	/// sets the Y angle with its sign flipped, and the vertical offset sets the X angle. It works
	/// only while every ball is settled.
	/// </summary>
	public void OnMouseDrag() {

		float spinX=0;
		float spinY=0;

		if (allstopped) {
			spinballposition = Camera.main.WorldToViewportPoint(transform.position);
			spinX = (Input.mousePosition.x - (Screen.width * spinballposition.x));
			spinY = (Input.mousePosition.y - (Screen.height * spinballposition.y));

			Vector2 inputXY = new Vector2 (spinX, spinY);

			// Limits the offset to a 60-pixel radius and keeps its direction. For example, a drag
			// of (80, 60) has length 100 and scales to (48, 36), giving Y angle -48 and X angle
			// 36.
			if (inputXY.magnitude > 60f) { 
				inputXY = new Vector2 (spinX, spinY);
				inputXY = inputXY.normalized * 60f;
				spinX = inputXY.x;
				spinY = inputXY.y;
			}

			float tmpYRot = -spinX;
			transform.localEulerAngles = new Vector3 (transform.localEulerAngles.x, tmpYRot, transform.localEulerAngles.z);

			float tmpXRot = spinY;
			transform.localEulerAngles = new Vector3 (tmpXRot, transform.localEulerAngles.y, transform.localEulerAngles.z);
		}
	}
	
	public void Start ()
	{
		// The order must match the ball numbers, because Beam indexes this array with the number
		// received.
		Balls = new GameObject[] {Ball0, Ball1, Ball2, Ball3, Ball4, Ball5, Ball6, Ball7, Ball8, Ball9, Ball10, Ball11, Ball12, Ball13, Ball14, Ball15};
		Masse = false;
		groupballs1 = "None";
		allin1 = false;
		allin2 = false;
		distributeflag = false;
		showpockets = false;

		// Server polling starts only when restarting in online mode (selectionMode 2) while logged
		// in, and never in a dedicated-server process.
		if (UINavigation.gamestate == "RESTART" && UISettings.selectionMode == 2 && GUIQuabetix.loggedin && !Billiards.Networking.BilliardsNetworkBootstrap.RunningAsDedicatedServer && !Billiards.Networking.BilliardsNetworkBootstrap.DedicatedServerPending) {
			StartCoroutine (Beacon());
		}

		allstopped = true;

		nineback = false;
		distributeflag = false;
		hidepockets = "";
		pocketedpocket = 0;
		pocketson = false;
		selectedpocket = 0;
		Selector1.SetActive(false);
		Selector2.SetActive(false);
		Selector3.SetActive(false);
		Selector4.SetActive(false);
		Selector5.SetActive(false);
		Selector6.SetActive(false);
		showpockets = false;
	}

	public void Update ()
	{

			
		if (playinitrack == true) { 
			InitRack ();  
			playinitrack = false; 
			// The counter in Ball_Control_8Ball is reset only online, and only on the player whose
			// turn it is.
			if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin && UISettings.myturn == UINavigation.currentplayer) {
				Ball_Control_8Ball.initrackcounter = 0;
			}
		}


		// Runs before the input handling below, so this frame's drag and spin ball see the new
		// settled state.
		AllStopped (); 




		if (Input.GetKey (KeyCode.LeftControl) || Input.GetKey (KeyCode.RightControl) || Input.GetKey (KeyCode.LeftCommand) || Input.GetKey (KeyCode.RightCommand)) {
			if (Input.GetKey ("down")) {
				// Euler angles come back in the range 0 to 360, so values above 180 are shifted to
				// -180 to 180 before stepping. For example, 350 becomes -10, the new angle is -11
				// (stored as 349), and stepping stops at -60.
				float tempxAngles = transform.localEulerAngles.x;
				if (tempxAngles > 180)
					tempxAngles = tempxAngles - 360;
				transform.localEulerAngles = new Vector3 (tempxAngles - 1, transform.localEulerAngles.y, transform.localEulerAngles.z);
				if (tempxAngles - 1 < -60) {
					transform.localEulerAngles = new Vector3 (-60, transform.localEulerAngles.y, transform.localEulerAngles.z);
				}
			}
		}

		if (Input.GetKey (KeyCode.LeftControl) || Input.GetKey (KeyCode.RightControl) || Input.GetKey (KeyCode.LeftCommand) || Input.GetKey (KeyCode.RightCommand)) {
			if (Input.GetKey ("up")) {
				// Same conversion as the down key, but steps by +1 per frame up to a limit of +60.
				float tempxAngles = transform.localEulerAngles.x;
				if (tempxAngles > 180)
					tempxAngles = tempxAngles - 360;
				transform.localEulerAngles = new Vector3 (tempxAngles + 1, transform.localEulerAngles.y, transform.localEulerAngles.z);
				if (tempxAngles + 1 > 60) {
					transform.localEulerAngles = new Vector3 (60, transform.localEulerAngles.y, transform.localEulerAngles.z);
				}
			}
		}

		if (Input.GetKey (KeyCode.LeftControl) || Input.GetKey (KeyCode.RightControl) || Input.GetKey (KeyCode.LeftCommand) || Input.GetKey (KeyCode.RightCommand)) {
			if (Input.GetKey ("right")) {
				// Right arrow lowers the Y angle by one degree per frame, down to -60, after the
				// same range conversion.
				float tempxAngles = transform.localEulerAngles.y;
				if (tempxAngles > 180)
					tempxAngles = tempxAngles - 360;
				transform.localEulerAngles = new Vector3 (transform.localEulerAngles.x, tempxAngles - 1, transform.localEulerAngles.z);
				if (tempxAngles - 1 < -60) {
					transform.localEulerAngles = new Vector3 (transform.localEulerAngles.x, -60, transform.localEulerAngles.z);
				}
			}
		} 

		if (Input.GetKey (KeyCode.LeftControl) || Input.GetKey (KeyCode.RightControl) || Input.GetKey (KeyCode.LeftCommand) || Input.GetKey (KeyCode.RightCommand)) {
			if (Input.GetKey ("left")) {
				// Left arrow raises the Y angle by one degree per frame, up to +60.
				float tempxAngles = transform.localEulerAngles.y;
				if (tempxAngles > 180)
					tempxAngles = tempxAngles - 360;
				transform.localEulerAngles = new Vector3 (transform.localEulerAngles.x, tempxAngles + 1, transform.localEulerAngles.z);
				if (tempxAngles + 1 > 60) {
					transform.localEulerAngles = new Vector3 (transform.localEulerAngles.x, 60, transform.localEulerAngles.z);
				}
			}
		}


		//masse ball
		if (Input.GetMouseButtonDown (0) && Input.touchCount < 2 && touchDistance(Input.mousePosition, transform.position) < .2f) {

			// Offline modes always react; online mode reacts only on the local player's turn.
			if (UISettings.selectionMode < 2 || ( UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)) {
				// The first click on the ball opens the large spin ball and locks camera rotation.
				// A click while it is already shown, or while the white ball is grabbed, toggles
				// massé instead.
				if (!bigSpinBall.activeSelf && !CameraControl.whitegrabbed) {
					bigSpinBall.SetActive (true);
					bigSpinDot.SetActive (true);
					CameraControl.cameraRotable = false;
				} else {
					Masse = !Masse;
				}
			}
		}

		// The large spin ball is closed as soon as any ball is moving, so the spin cannot be
		// changed during a shot.
		if (!allstopped) {
			bigSpinBall.SetActive (false);
		}

		if (bigSpinBall.activeSelf) {
			// Runs after the keyboard steps, so while the spin ball is open its rotation overrides
			// this frame's arrow-key changes.
			transform.localEulerAngles = bigSpinBall.transform.localEulerAngles;
		} 


		if (prevRotation != new Vector3 (0, 0, 0) && transform.localEulerAngles == new Vector3 (0, 0, 0)) {  // when the user double clicks on the ball the position resets to 0
			bigSpinBall.transform.localEulerAngles = new Vector3 (0, 0, 0);
		}

		// Stored after the zero check, so the check always compares against the previous frame.
		prevRotation = transform.localEulerAngles;



		// Ignored while chat is open, so typing an m in a message does not toggle massé.
		if (Input.GetKeyDown ("m") && UINavigation.showchat == false) {
			Masse = !Masse;
		}

		if (Masse) {
			BallColor.SetColor ("_Color", new Color (.7f, .7f, .1f, 1f));
		} else {
			BallColor.SetColor ("_Color", new Color (1f, 1f, 1f, 1f));
		}

		if (distributeflag == true) {  // distrubute the group balls inthe right place
			if (groupballs1 == "Solid") {
				// Each flip reflects x about 2 (x becomes 4 - x) for balls with y below 0. For
				// example, x 3 becomes 1. Solids 1 to 7 are flipped from the x > 1 side and
				// stripes 9 to 15 from the x < -1 side.
				if (Ball1.transform.position.y < 0 && Ball1.transform.position.x > 1.0f) {
					Ball1.transform.position = new Vector3 (-Ball1.transform.position.x + (4.0f), Ball1.transform.position.y, Ball1.transform.position.z);
				}
				if (Ball2.transform.position.y < 0 && Ball2.transform.position.x > 1.0f) {
					Ball2.transform.position = new Vector3 (-Ball2.transform.position.x + (4.0f), Ball2.transform.position.y, Ball2.transform.position.z);
				}
				if (Ball3.transform.position.y < 0 && Ball3.transform.position.x > 1.0f) {
					Ball3.transform.position = new Vector3 (-Ball3.transform.position.x + (4.0f), Ball3.transform.position.y, Ball3.transform.position.z);
				}
				if (Ball4.transform.position.y < 0 && Ball4.transform.position.x > 1.0f) {
					Ball4.transform.position = new Vector3 (-Ball4.transform.position.x + (4.0f), Ball4.transform.position.y, Ball4.transform.position.z);
				}
				if (Ball5.transform.position.y < 0 && Ball5.transform.position.x > 1.0f) {
					Ball5.transform.position = new Vector3 (-Ball5.transform.position.x + (4.0f), Ball5.transform.position.y, Ball5.transform.position.z);
				}
				if (Ball6.transform.position.y < 0 && Ball6.transform.position.x > 1.0f) {
					Ball6.transform.position = new Vector3 (-Ball6.transform.position.x + (4.0f), Ball6.transform.position.y, Ball6.transform.position.z);
				}
				if (Ball7.transform.position.y < 0 && Ball7.transform.position.x > 1.0f) {
					Ball7.transform.position = new Vector3 (-Ball7.transform.position.x + (4.0f), Ball7.transform.position.y, Ball7.transform.position.z);
				}
				// Reflects x about -2 (x becomes -x - 4). For example, x -3 becomes -1.
				if (Ball9.transform.position.y < 0 && Ball9.transform.position.x < -1.0f) {
					Ball9.transform.position = new Vector3 (-Ball9.transform.position.x - (4.0f), Ball9.transform.position.y, Ball9.transform.position.z);
				}
				if (Ball10.transform.position.y < 0 && Ball10.transform.position.x < -1.0f) {
					Ball10.transform.position = new Vector3 (-Ball10.transform.position.x - (4.0f), Ball10.transform.position.y, Ball10.transform.position.z);
				}
				if (Ball11.transform.position.y < 0 && Ball11.transform.position.x < -1.0f) {
					Ball11.transform.position = new Vector3 (-Ball11.transform.position.x - (4.0f), Ball11.transform.position.y, Ball11.transform.position.z);
				}
				if (Ball12.transform.position.y < 0 && Ball12.transform.position.x < -1.0f) {
					Ball12.transform.position = new Vector3 (-Ball12.transform.position.x - (4.0f), Ball12.transform.position.y, Ball12.transform.position.z);
				}
				if (Ball13.transform.position.y < 0 && Ball13.transform.position.x < -1.0f) {
					Ball13.transform.position = new Vector3 (-Ball13.transform.position.x - (4.0f), Ball13.transform.position.y, Ball13.transform.position.z);
				}
				if (Ball14.transform.position.y < 0 && Ball14.transform.position.x < -1.0f) {
					Ball14.transform.position = new Vector3 (-Ball14.transform.position.x - (4.0f), Ball14.transform.position.y, Ball14.transform.position.z);
				}
				if (Ball15.transform.position.y < 0 && Ball15.transform.position.x < -1.0f) {
					Ball15.transform.position = new Vector3 (-Ball15.transform.position.x - (4.0f), Ball15.transform.position.y, Ball15.transform.position.z);
				}
			} 

			if (groupballs1 == "Stripe") {
				// The sides are the reverse of the Solid case: solids are flipped from the x < -1
				// side and stripes from the x > 1 side. Ball 8 is not moved in either case.
				if (Ball1.transform.position.y < 0 && Ball1.transform.position.x < -1.0f) {
					Ball1.transform.position = new Vector3 (-Ball1.transform.position.x - (4.0f), Ball1.transform.position.y, Ball1.transform.position.z);
				}
				if (Ball2.transform.position.y < 0 && Ball2.transform.position.x < -1.0f) {
					Ball2.transform.position = new Vector3 (-Ball2.transform.position.x - (4.0f), Ball2.transform.position.y, Ball2.transform.position.z);
				}
				if (Ball3.transform.position.y < 0 && Ball3.transform.position.x < -1.0f) {
					Ball3.transform.position = new Vector3 (-Ball3.transform.position.x - (4.0f), Ball3.transform.position.y, Ball3.transform.position.z);
				}
				if (Ball4.transform.position.y < 0 && Ball4.transform.position.x < -1.0f) {
					Ball4.transform.position = new Vector3 (-Ball4.transform.position.x - (4.0f), Ball4.transform.position.y, Ball4.transform.position.z);
				}
				if (Ball5.transform.position.y < 0 && Ball5.transform.position.x < -1.0f) {
					Ball5.transform.position = new Vector3 (-Ball5.transform.position.x - (4.0f), Ball5.transform.position.y, Ball5.transform.position.z);
				}
				if (Ball6.transform.position.y < 0 && Ball6.transform.position.x < -1.0f) {
					Ball6.transform.position = new Vector3 (-Ball6.transform.position.x - (4.0f), Ball6.transform.position.y, Ball6.transform.position.z);
				}
				if (Ball7.transform.position.y < 0 && Ball7.transform.position.x < -1.0f) {
					Ball7.transform.position = new Vector3 (-Ball7.transform.position.x - (4.0f), Ball7.transform.position.y, Ball7.transform.position.z);
				}
				if (Ball9.transform.position.y < 0 && Ball9.transform.position.x > 1.0f) {
					Ball9.transform.position = new Vector3 (-Ball9.transform.position.x + (4.0f), Ball9.transform.position.y, Ball9.transform.position.z);
				}
				if (Ball10.transform.position.y < 0 && Ball10.transform.position.x > 1.0f) {
					Ball10.transform.position = new Vector3 (-Ball10.transform.position.x + (4.0f), Ball10.transform.position.y, Ball10.transform.position.z);
				}
				if (Ball11.transform.position.y < 0 && Ball11.transform.position.x > 1.0f) {
					Ball11.transform.position = new Vector3 (-Ball11.transform.position.x + (4.0f), Ball11.transform.position.y, Ball11.transform.position.z);
				}
				if (Ball12.transform.position.y < 0 && Ball12.transform.position.x > 1.0f) {
					Ball12.transform.position = new Vector3 (-Ball12.transform.position.x + (4.0f), Ball12.transform.position.y, Ball12.transform.position.z);
				}
				if (Ball13.transform.position.y < 0 && Ball13.transform.position.x > 1.0f) {
					Ball13.transform.position = new Vector3 (-Ball13.transform.position.x + (4.0f), Ball13.transform.position.y, Ball13.transform.position.z);
				}
				if (Ball14.transform.position.y < 0 && Ball14.transform.position.x > 1.0f) {
					Ball14.transform.position = new Vector3 (-Ball14.transform.position.x + (4.0f), Ball14.transform.position.y, Ball14.transform.position.z);
				}
				if (Ball15.transform.position.y < 0 && Ball15.transform.position.x > 1.0f) {
					Ball15.transform.position = new Vector3 (-Ball15.transform.position.x + (4.0f), Ball15.transform.position.y, Ball15.transform.position.z);
				}
			} 
			// Cleared even when groupballs1 is neither value, so a request is never retried.
			distributeflag = false;
		}


		if (showpockets == true) {
			Selector1.SetActive(true);
			Selector2.SetActive(true);
			Selector3.SetActive(true);
			Selector4.SetActive(true);
			Selector5.SetActive(true);
			Selector6.SetActive(true);
			showpockets = false;
			pocketson = true;
		}

		if (hidepockets == "Hide") {
			// Only the renderers are turned off; the selectors stay active, and pocketson stays as
			// it was.
			Selector1.GetComponent<Renderer>().enabled = false;
			Selector2.GetComponent<Renderer>().enabled = false;
			Selector3.GetComponent<Renderer>().enabled = false;
			Selector4.GetComponent<Renderer>().enabled = false;
			Selector5.GetComponent<Renderer>().enabled = false;
			Selector6.GetComponent<Renderer>().enabled = false;
			hidepockets = "";

		}
		if (hidepockets == "Kill") {
			Selector1.SetActive(false);
			Selector2.SetActive(false);
			Selector3.SetActive(false);
			Selector4.SetActive(false);
			Selector5.SetActive(false);
			Selector6.SetActive(false);
			// The renderers are turned back on while the selectors are inactive, so the next
			// showpockets request makes them visible again.
			Selector1.GetComponent<Renderer>().enabled = true;
			Selector2.GetComponent<Renderer>().enabled = true;
			Selector3.GetComponent<Renderer>().enabled = true;
			Selector4.GetComponent<Renderer>().enabled = true;
			Selector5.GetComponent<Renderer>().enabled = true;
			Selector6.GetComponent<Renderer>().enabled = true;
			hidepockets = "";
			pocketson = false;
		}
	} 

	/// <summary>
	/// Casts the screen point onto a plane through objectPos. The plane's normal is the direction
	/// from the world origin to the camera. If the ray misses the plane, Vector3.zero is returned.
	/// </summary>
	public Vector3 touchPosition(Vector3 touchPos, Vector3 objectPos){
		Ray camray=Camera.main.ScreenPointToRay(touchPos);
		Plane plane = new Plane(Camera.main.gameObject.transform.position / Camera.main.gameObject.transform.position.magnitude, objectPos);
		float distance=0;
		Vector3 temppos = Vector3.zero;
		if (plane.Raycast (camray, out distance)) {
			temppos=camray.GetPoint(distance);
		}
		return temppos;
	}
	
	public float touchDistance(Vector3 touchPos, Vector3 objectPos){
		Vector3 temppos = touchPosition(touchPos,objectPos);
		// On a miss this equals the length of objectPos, so the ball only counts as clicked when
		// the ray hits within 0.2 units of its centre.
		return (objectPos - temppos).magnitude;
	}

	/// <summary>
	/// Runs a Beam, then waits 2 seconds, for as long as the user stays logged in and the process is
	/// not a dedicated server. Each Beam is awaited, so the next one sends the last id it read.
	/// </summary>
	public IEnumerator Beacon() {
		// Checked once before the loop, so a dedicated-server process never sends a request.
		if (Billiards.Networking.BilliardsNetworkBootstrap.RunningAsDedicatedServer || Billiards.Networking.BilliardsNetworkBootstrap.DedicatedServerPending) {
			yield break;
		}
		// Logout sets loggedin to false, so a logout started from Beam ends this loop at its next
		// check.
		while (GUIQuabetix.loggedin && !Billiards.Networking.BilliardsNetworkBootstrap.RunningAsDedicatedServer && !Billiards.Networking.BilliardsNetworkBootstrap.DedicatedServerPending) {
		yield return StartCoroutine (Beam()); 
			yield return new WaitForSeconds (2.0f);
		}
	}

	/// <summary>
	/// Posts the same user, name and last-id fields that SendMsg sends, without a message line. The
	/// reply is read as lastID^commands^users. The last id is saved first, so the next poll sends
	/// it back.
	/// </summary>
	public IEnumerator Beam() {
		WWWForm form = new WWWForm ();
		form.AddField ("ajx_user", GUIQuabetix.userid);
		form.AddField ("ajx_name", GUIQuabetix.status + GUIQuabetix.username);
		form.AddField ("ajx_last", GUIQuabetix.lastID);  // LastID
		form.AddField ("ajx_zone", 0);
		form.AddField ("rnd", 36843314);
		WWW hs_get = new WWW (GUIQuabetix.servername + "aroom.php", form);
		yield return hs_get;

		if (!string.IsNullOrEmpty(hs_get.error)) {
			print("Error: " + hs_get.error);
			UINavigation.chatLog=UINavigation.chatLog + "\nGame Room Error: " + hs_get.error;
			UINavigation.chatLog=UINavigation.chatLog + "\nYou may experience problems";
			// After an error the wait adds to Beacon's own 2 seconds, so the next poll comes about
			// 4 seconds later.
			yield return new WaitForSeconds (2.0f);
		}
		else{
			string readdata = hs_get.text;
			if (!string.IsNullOrEmpty(readdata) && readdata.IndexOf("^") >= 0) {
				GUIQuabetix.lastID = readdata.Substring(0,readdata.IndexOf("^"));  // Save the LastID
				readdata = readdata.Substring (readdata.IndexOf ("^") + 1);
				// A "|" is appended to both lists so the last entry ends with a separator like the
				// others. Each loop stops once only that separator, or nothing, is left.
				string commandList =	readdata.Substring (0, readdata.IndexOf ("^")) + "|"; 
				readdata = readdata.Substring (readdata.IndexOf ("^") + 1) + "|";
			
				List<string> remoteusers = new List<string>();
				while (readdata.Length > 1) {
					// Each user entry is read up to its "*" and then skipped to the next "|".
					// Entries whose lowercased text contains the filtered word are left out.
					string remoteuser = readdata.Substring (0, readdata.IndexOf ("*"));
					if(remoteuser.ToLower().IndexOf("quabetix") < 0){
						remoteusers.Add (remoteuser);
					}
					readdata = readdata.Substring (readdata.IndexOf ("|") + 1);
				}

				bool remoteplayerpresent = false;
				if(remoteusers.Count > 0){
					string[] remotenames = new string[remoteusers.Count];
					string[] remotestatuses = new string[remoteusers.Count];
					for(int i = 0; i < remoteusers.Count; i++){
						string remoteuser = remoteusers[i];
						// The part before "#" is the status and the part after it the user
						// name that is compared against the opponent.
						remotestatuses[i] = remoteuser.Substring(0, remoteuser.IndexOf("#"));
						remotenames[i] = remoteuser.Substring(remoteuser.IndexOf("#") + 1);
						if(GUIQuabetix.opponent == remotenames[i]){
							remoteplayerpresent = true;
						}
					}
				}
				// Eleven consecutive replies without the opponent (counter above 10) trigger a
				// disconnect; at one poll per roughly 2 seconds that takes over 20 seconds. The
				// counter is reset first, so a new game starts counting from zero.
				if(!remoteplayerpresent){
					disconncounter += 1;
					if(disconncounter > 10){
						disconncounter = 0;
						UINavigation.chatLog=UINavigation.chatLog + "\n" + GUIQuabetix.opponent + " is not online. Disconnecting...";
						UINavigation.showchat = true;
						yield return new WaitForSeconds (2.0f);

						// Logout is started but not awaited. The mode is reset at once, and the
						// Mirror host or client is stopped, but only in a player process with a
						// network session running.
						StartCoroutine (Logout ());
						UINavigation.showchat = false;
						UISettings.selectionMode = 0;
						if(NetworkManager.singleton != null && (NetworkServer.active || NetworkClient.active) && !Billiards.Networking.BilliardsNetworkBootstrap.RunningAsDedicatedServer && !Billiards.Networking.BilliardsNetworkBootstrap.DedicatedServerPending){
							if(NetworkServer.active){ NetworkManager.singleton.StopHost(); }
							else{ NetworkManager.singleton.StopClient(); }
						}
					}	
				}
				else{
					disconncounter = 0;
				}

				while (commandList.Length > 1) {  //process commands
					// Each command entry is read as sender*...#via*text|. The part between "#" and
					// the second "*" must equal the opponent's name for any command to apply.
					string useroflog = commandList.Substring(0, commandList.IndexOf("*"));
					commandList = commandList.Substring (commandList.IndexOf ("*") + 1);
					string uservia = commandList.Substring(commandList.IndexOf("#") + 1, commandList.IndexOf("*") - commandList.IndexOf("#") - 1);
					commandList = commandList.Substring (commandList.IndexOf ("*") + 1);
					string command = commandList.Substring(0, commandList.IndexOf("|"));
					commandList = commandList.Substring (commandList.IndexOf ("|") + 1);
					// The text is split on single spaces, and fixed token positions are used. Ball
					// position uses token 7 as the ball number, 9 to 11 as the position and 13 to
					// 16 as the rotation quaternion.
					string[] commandarray = command.Split(" "[0]);
					if(uservia == GUIQuabetix.opponent && (command.IndexOf("Ball position from " + GUIQuabetix.opponent + " to " + GUIQuabetix.username) > -1)){
						int ballnumber;
						float px, py, pz, rx, ry, rz, rw;
						// The update is applied only if there are at least 17 tokens, the ball
						// number is a valid Balls index, and all seven floats parse as finite.
						// Otherwise the command is skipped.
						if(commandarray.Length > 16 && int.TryParse(commandarray[7], out ballnumber) && ballnumber >= 0 && ballnumber < Balls.Length
							&& TryParseFinite(commandarray[9], out px) && TryParseFinite(commandarray[10], out py) && TryParseFinite(commandarray[11], out pz)
							&& TryParseFinite(commandarray[13], out rx) && TryParseFinite(commandarray[14], out ry) && TryParseFinite(commandarray[15], out rz) && TryParseFinite(commandarray[16], out rw)){
							Balls[ballnumber].transform.position = new Vector3(px,py,pz);
							Balls[ballnumber].transform.rotation = new Quaternion(rx,ry,rz,rw);
						}
					}
					if(uservia == GUIQuabetix.opponent && (command.IndexOf("Stop Game from " + GUIQuabetix.opponent + " to " + GUIQuabetix.username) > -1)){
						UINavigation.chatLog=UINavigation.chatLog + "\nGame terminated by " + GUIQuabetix.opponent + "\nDisconnecting...";
						UINavigation.messagenabler = false;
						UINavigation.showchat = true;
						// This wait pauses the rest of the command list and, because Beacon awaits
						// Beam, delays the next poll as well.
						yield return new WaitForSeconds (2.0f);

						StartCoroutine (Logout ());
						UINavigation.showchat = false;
						UISettings.selectionMode = 0;
						if(NetworkManager.singleton != null && (NetworkServer.active || NetworkClient.active) && !Billiards.Networking.BilliardsNetworkBootstrap.RunningAsDedicatedServer && !Billiards.Networking.BilliardsNetworkBootstrap.DedicatedServerPending){
							if(NetworkServer.active){ NetworkManager.singleton.StopHost(); }
							else{ NetworkManager.singleton.StopClient(); }
						}
					}
					if(uservia == GUIQuabetix.opponent && (command.IndexOf("Pocket selection from " + GUIQuabetix.opponent + " to " + GUIQuabetix.username) > -1)){
						int remotepocket;
						// Token 7 is handed to Pocket_Selector as the opponent's pocket choice.
						// Non-numeric values are skipped.
						if(commandarray.Length > 7 && int.TryParse(commandarray[7], out remotepocket)){
							Pocket_Selector.remoteselection = remotepocket;
						}
					}
					if(uservia == GUIQuabetix.opponent && (command.IndexOf("Send Message from " + GUIQuabetix.opponent + " to " + GUIQuabetix.username) > -1)){
						// The opponent name is padded and cut to 8 characters to form a column,
						// and the message is the text after the first colon. For example, "Al"
						// becomes "Al" followed by six spaces.
						UINavigation.chatLog=UINavigation.chatLog + "\n" + (GUIQuabetix.opponent + "        ").Substring(0,8) + ": " + command.Substring(command.IndexOf(":") + 1);
					}
				}
			}
		}
		yield break;

	}


	/// <summary>
	/// Uses the invariant culture, so "1.5" parses the same under every system locale. NaN and
	/// infinity are rejected so they never reach a transform.
	/// </summary>
	private static bool TryParseFinite(string text, out float value) {
		return float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value);
	}

	public IEnumerator Logout ()
	{

		// Sends the username as a query parameter on a GET request. The reply text is not read.
		WWW hs_out = new WWW (GUIQuabetix.servername + "login.php?blab_name=" + GUIQuabetix.username);
		yield return hs_out;
		
		if (!string.IsNullOrEmpty(hs_out.error)) {
			print("Error: " + hs_out.error);
		}
		
		// Runs whether the request failed or not, so the local session always ends as logged out.
		UISettings.disabled = false;
		GUIQuabetix.loggedin = false;
				
	}
	

	
	/// <summary>
	/// Sends the same fields as Beam plus the message line and two further fixed fields. The reply
	/// is not parsed and lastID is not updated, so Beam's next poll still fetches anything new.
	/// Only errors are written to the chat log.
	/// </summary>
	public IEnumerator SendMsg(string msg) {
		
		WWWForm form = new WWWForm ();
		form.AddField ("ajx_user", GUIQuabetix.userid);
		form.AddField ("ajx_name", GUIQuabetix.status + GUIQuabetix.username);
		form.AddField ("ajx_last", GUIQuabetix.lastID);  // LastID
		form.AddField ("ajx_zone", 0);
		form.AddField ("rnd", 36843314);
		form.AddField ("ajx_line", msg); //message
		form.AddField ("ajx_lbiu", "000");
		form.AddField ("ajx_lclr", 0);
		WWW hs_send = new WWW (GUIQuabetix.servername + "aroom.php", form);
		
		yield return hs_send;
			
		if (!string.IsNullOrEmpty(hs_send.error)) {
			UINavigation.chatLog=UINavigation.chatLog + "\nMessage Error: " + hs_send.error;
		}
	}

}
