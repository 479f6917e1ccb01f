/*
 * Runs one instance per billiard ball, with mynumber picking that ball's slot in the shared static
 * arrays and several blocks running only on the white ball, mynumber 0. Mouse or touch input on
 * the white ball sets the aim vector (deltax, deltay). CueStickControl turns that vector into the
 * cue pose, the aim line and a trajectory preview from GameTrajectories. When the shot is
 * released, pushstick starts a short stroke animation in Update, and the velocity and spin are
 * applied once the stick reaches the ball. LateUpdate finds pocketed balls, scores them and, on
 * the frame all balls come to rest, settles fouls, wins and turn changes, mirroring the results
 * through BilliardsStraightPoseSync. In computer play, Update starts RelocateBall or ComputerShot,
 * which trace candidate shots with DrawTrajectories, call a ball and pocket through the
 * remoteselection statics, then drive the cue through the same CueStickControl and pushstick path.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Networking;
using Billiards.Networking;

/// <summary>
/// Every ball runs its own copy, so the statics below hold one slot per ball, 16 in all. Each
/// instance's Start replaces them with fresh arrays.
/// </summary>
[Serializable]
public class Ball_Control_Straight : MonoBehaviour
{
	/// <summary>
	/// Per-ball value returned by BallNumberRevealVisual.SampleMotion. LateUpdate brings a ball
	/// above height 4.3 to rest when its value is under 1, and online playback forces it to 10.
	/// </summary>
	public static float[] ballmotion;
	public bool ballGrabbed;
    /// <summary>
    /// Indexed by ball number 0 to 15. An entry becomes true when the ball drops below height 4
    /// during a scored shot, and index 0 marks a white-ball scratch.
    /// </summary>
    public static bool[] pocketed = new bool[16];
    /// <summary>
    /// Set on release of a shot. While it is set and all balls are still, Update slides the stick
    /// toward the ball and fires the shot when it arrives.
    /// </summary>
    public bool pushstick;
    /// <summary>
    /// Stroke speed. It grows by 0.2 each frame while pushstick is set and returns to 0 when the
    /// shot fires.
    /// </summary>
    public float stickvel;
    public float ballx;
    public float bally;
    /// <summary>
    /// Aim vector in x: 20 times the world offset from the ball to the pointer, clamped with deltay
    /// to length 210 in CueStickControl. The ball is shot the opposite way, with velocity -deltax *
    /// velmult.
    /// </summary>
    public float deltax;
    public float deltay;
    /// <summary>
    /// Read when aiming starts and multiplied by the screen size to get ballx and bally. Start
    /// allocates it but never fills it.
    /// </summary>
    public static Vector3[] ballposition;
    /// <summary>
    /// Each ball's world position, refreshed every Update. Touch selection and the computer-shot
    /// code read the other balls' positions from here.
    /// </summary>
    public static Vector3[] worldposition;
    /// <summary>
    /// Rack spot recorded on restart. rerack scatters around it, and Respotwhite returns the white
    /// ball to it.
    /// </summary>
    public Vector3 initpos;
    public GameObject cuestick;
    public GameObject shootingline;
    public GameObject shootinglineEnd;
    private float angvelmult;
    public Material []nonreflective;
    private float velmult;
    /// <summary>
    /// Ball number 0 to 15, used as the index into all shared arrays and as the white-ball test
    /// when it is 0.
    /// </summary>
    public int mynumber;
    public GameObject stick;
    /// <summary>
    /// Cue yaw in degrees as read back from the transform after CueStickControl sets it.
    /// </summary>
    public float currentcueangle;
    /// <summary>
    /// Spin selector object. Its local x and y Euler angles are read as top or back spin and side
    /// spin when the shot fires, then reset to zero.
    /// </summary>
    public GameObject spinball;
    private float tempanglex;
    private float tempangley;
    private float tempanglez;
    private float tempanglexy;
    /// <summary>
    /// In the computer search, the number of the ball that DrawTrajectories traced into a pocket.
    /// GameTrajectories increments it per contact.
    /// </summary>
    private int hitCount;
    /// <summary>
    /// First numbered ball a DrawTrajectories trace touches. The computer search compares it with
    /// targetball.
    /// </summary>
    private int firstHit;
    /// <summary>
    /// True from the moment ComputerShot commits to a shot until LateUpdate closes that shot. While
    /// it is true, Update does not start another computer shot.
    /// </summary>
    public static bool computershot;
    public string[] phrases;
    private int i;
    private int n;
    private int m;
    /// <summary>
    /// Exit flag for the overlap-resolving loop in Update's drag code.
    /// </summary>
    private bool incenter;    
    /// <summary>
    /// World point under the pointer while aiming, pinned to height 4.46013. Its viewport depth
    /// sets the projection depth for the next drag.
    /// </summary>
    private Vector3 shootpointer;
    /// <summary>
    /// Distance from this ball to the touch point on a plane through the ball. It is compared with
    /// 2.5 for the white ball and 0.5 for ball selection.
    /// </summary>
    private float touchdist;
    /// <summary>
    /// When set, DrawTrajectories stops at the first ball contact, because the direction scan in
    /// ComputerShot only needs firstHit.
    /// </summary>
    private bool scanmode;
    /// <summary>
    /// Count of ball contacts plus cushion bounces in the latest trace. ComputerShot keeps the
    /// candidate with the fewest.
    /// </summary>
    private int allHits;
    /// <summary>
    /// Cushion bounces in the latest trace. During the direction scan it becomes the cost of
    /// reaching the target ball.
    /// </summary>
    private int cushionsHit;
    private TrajectoriesControl traj;
    private GameObject trajectories;
    /// <summary>
    /// Recursion budget shared by one DrawTrajectories trace. Callers reset it to 0, and calls past
    /// 50 return at once.
    /// </summary>
    public static int drawcalls;
    private Vector3 p;
    private Vector3 ballPos;
    private Collider[] colls;
    /// <summary>
    /// Update increments it only while it is below 15, and only on balls other than 0 during the
    /// local player's online turn.
    /// </summary>
    public static int initrackcounter = 30;
    private object[] lastDeltas;
    /// <summary>
    /// Value of Ball_Spin_Straight.allstopped from the previous frame, written by ball 0. The
    /// end-of-shot block needs it false, so that block runs only on the frame motion stops. Start
    /// sets it true.
    /// </summary>
    public static bool prevmotion;
    /// <summary>
    /// Ball number that should run SelectMe once everything is still. It is set by ComputerShot,
    /// and LateUpdate clears it after use.
    /// </summary>
    public static int remoteselection;
    /// <summary>
    /// While true, dragging the white ball in hand keeps x at or below -7, and RelocateBall uses a
    /// fixed spot. Start sets it on a local restart, and a shot or a foul clears it.
    /// </summary>
    public bool kitchenstart;
    private Quaternion temprotation;
    private bool paused;
    /// <summary>
    /// Pose restored by the b key in free play. Update refreshes it while the aim line is visible
    /// and when a shot fires.
    /// </summary>
    public Vector3 lastposition;
    public Quaternion lastrotation;
    /// <summary>
    /// True when balls 1 to 15 are all pocketed. It stops Update from starting a computer shot.
    /// </summary>
    private bool allin;
    /// <summary>
    /// Count of pocketed object balls at the end of a shot. More than 14 means all 15 are down,
    /// which triggers a new rack.
    /// </summary>
    private int ballcounter;
    /// <summary>
    /// Marks that the table was just reracked. ComputerShot then plays the fixed opening shot at
    /// ball 8, and the next stroke clears it.
    /// </summary>
    private bool reracked;
    /// <summary>
    /// Guard so that only one ComputerShot coroutine runs at a time.
    /// </summary>
    private bool computingshot;
    /// <summary>
    /// Guard so that only one RelocateBall coroutine runs at a time.
    /// </summary>
    private bool relocating;
    /// <summary>
    /// Ball the computer will call. It is taken from the best trace's hitCount and checked before
    /// use.
    /// </summary>
    private int balltopocket;
    /// <summary>
    /// Ball the current search or relocation aims at. DrawTrajectories credits a pocket only when
    /// firstHit equals it.
    /// </summary>
    private int targetball;
    /// <summary>
    /// Pocket number parsed from the Detector or Selector object that a trace reached.
    /// </summary>
    private int targetpocket;
    /// <summary>
    /// New shootline value chosen by the l key. It keeps its old value if no size matched.
    /// </summary>
    private float templine;
    private Ball_Spin_Straight spinScript;
    /// <summary>
    /// State owned by BallNumberRevealVisual.Tick and passed by ref every frame, so it survives
    /// between calls.
    /// </summary>
    Transform numberVisual;
    Quaternion numberVisualSavedLocalRot;
    bool numberRevealing;
    /// <summary>
    /// Sampling state passed by ref to BallNumberRevealVisual.SampleMotion so that each call can
    /// use the previous frame's pose.
    /// </summary>
    Vector3 motionSamplePrevPos;
    Quaternion motionSamplePrevRot;
    bool motionSampleHasPrev;
    float motionSampleHoldUntil;

	/// <summary>
	/// Cancels any aim in progress for everyone: hides the Stick_Control renderers and the white
	/// ball's stick and lines, and drops a pending pushstick so no shot fires.
	/// </summary>
	public static void ClearLocalCueAim()
	{
		// Sets the Stick_Control flags so its hide path runs at once.
		Stick_Control.showme = false;
		Stick_Control.hideme = false;
		Stick_Control.hidemenow = true;
		// Either lookup may find nothing, so each use below is null-checked.
		Stick_Control sc = UnityEngine.Object.FindObjectOfType<Stick_Control>();
		if (sc != null)
		{
			if (sc.shootingline != null)
				sc.shootingline.gameObject.GetComponent<Renderer>().enabled = false;
			if (sc.shootinglineEnd != null)
				sc.shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;
			sc.gameObject.GetComponent<Renderer>().enabled = false;
		}
		// Searches every ball for mynumber 0, because this method is static and may be called from
		// any ball.
		Ball_Control_Straight whiteBall = null;
		Ball_Control_Straight[] all = UnityEngine.Object.FindObjectsOfType<Ball_Control_Straight>();
		int i = 0;
		for (; i < all.Length; i++)
		{
			Ball_Control_Straight b = all[i];
			if (b != null && b.mynumber == 0)
			{
				whiteBall = b;
				break;
			}
		}
		if (whiteBall != null)
		{
			whiteBall.pushstick = false;
			whiteBall.stickvel = 0;
			if (whiteBall.shootingline != null)
				whiteBall.shootingline.gameObject.GetComponent<Renderer>().enabled = false;
			if (whiteBall.shootinglineEnd != null)
				whiteBall.shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;
			if (whiteBall.stick != null)
				whiteBall.stick.GetComponent<Renderer>().enabled = false;
		}
	}

	/// <summary>
	/// True once a ball and a pocket have been called.
	/// </summary>
	public static bool StraightCallReadyForShot()
	{
		// A number of 0 or below means nothing is called. Even with both ball and pocket called,
		// the result is false while pocketson is set.
		if (Ball_Spin_Straight.selectedball <= 0)
			return false;
		if (Ball_Spin_Straight.selectedpocket <= 0)
			return false;
		return !Ball_Spin_Straight.pocketson;
	}

	/// <summary>
	/// Returns the last recorded collision text and clears it, so each collision is reported once.
	/// OnRecord adds the ball number in front.
	/// </summary>
	public virtual string CollisionInfo()
	{
		string q = collisioninfo;
		collisioninfo = "";
		return q;
	}
	private string collisioninfo = "";
	/// <summary>
	/// Sets up the cue, aim line and end marker from deltax and deltay, colours the line by power,
	/// and sends the colour online or starts the local trajectory preview. The user drag, touch
	/// drag and computer shot all call it.
	/// </summary>
	public virtual void CueStickControl()
	{
		float len;
		Vector2 line;
		line = new Vector2(deltax, deltay);
		// Clamps the aim to length 210 while keeping its direction. For example, (300, 400) has
		// length 500, factor 2.38, and becomes (126, 168).
		if (line.magnitude > 210)
		{
			line = new Vector2(deltax, deltay);
			float resizefactor;
			resizefactor = (line.magnitude / 210);
			deltax = (deltax / resizefactor);
			deltay = (deltay / resizefactor);
		}
		float angle;
		// Converts the aim to a yaw in degrees. An aim of (0, 1) gives 0 - 90 = -90, and (1, 0)
		// gives 90 - 90 = 0.
		angle = (((Mathf.Atan2(deltax, deltay)) * 180) / Mathf.PI) - 90;
		Vector3 euleruler;
		euleruler = cuestick.transform.eulerAngles;
		euleruler.y = angle;
		cuestick.transform.eulerAngles = euleruler;
		currentcueangle = (cuestick.transform.eulerAngles.y);
		line = new Vector2(deltax, deltay);
		len = line.magnitude;
		Vector3 localposition;
		localposition = stick.transform.localPosition;
		// Pulls the stick back in proportion to power: length 210 puts it at local x 4.2, and the
		// stroke in Update slides it from there back to 0.
		localposition.x = len / 50;
		stick.transform.localPosition = localposition;
		Vector3 localscale;
		localscale = shootingline.transform.localScale;
		// Line length grows with power (21 at full power), and the end marker is moved to the
		// line's far end.
		localscale.x = len / 10;
		shootingline.transform.localScale = localscale;
		Vector3 localE;
		localE = shootinglineEnd.transform.localPosition;
		localE.x = -shootingline.transform.localScale.x;
		shootinglineEnd.transform.localPosition = localE;
		MeshRenderer meshrenderer;
		meshrenderer = (MeshRenderer)(shootingline.GetComponent("MeshRenderer"));
		Color color;
		// Power colour goes from green to red: length 105 gives (0.5, 0.5, 0.1) and 210 gives (1,
		// 0, 0.1), always at alpha 0.3.
		color = new Color(len / 210, 1 - (len / 210), 0.1f, 0.3f);
		meshrenderer.material.color = color;
		((MeshRenderer)(shootinglineEnd.GetComponent("MeshRenderer"))).material.color = color;
		// Only the player whose turn it is sends the colour, so the opponent's view can copy it.
		if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin && UISettings.myturn == UINavigation.currentplayer)
			BilliardsStraightPoseSync.SendRemoteColor(color.r, color.g, color.b, color.a);
		// The preview runs in free play and in two-player or computer modes, only for player 1,
		// and not in mode 1 without the computer. It traces opposite to the aim, to length
		// len*0.5.
		if (UISettings.selectionMode <= 1 && UISettings.trajectories && (UINavigation.currentplayer == 1))
		{
			if (UISettings.selectionMode == 1 && !UISettings.computer)
			{
				return;
			}
			GameTrajectories(base.transform.position, new Vector3(-deltax, 0, -deltay).normalized, len * 0.5f);
		}
	}
	/// <summary>
	/// Pins the ball to height 4.46013 whenever physics pushes it above 4.460135. Update applies
	/// the same limit each frame.
	/// </summary>
	public virtual void FixedUpdate()
	{
		if (base.transform.position.y > 4.460135f)
		{
			Vector3 temptrans;
			temptrans = base.transform.position;
			temptrans.y = 4.46013f;
			base.transform.position = temptrans;
		}
	}
	/// <summary>
	/// A dedicated server takes no local input. Update returns at once there, and
	/// OnlineBlocksCueInput reports the cue as blocked.
	/// </summary>
	static bool DedicatedServerBlocksLocalInput()
	{
		return BilliardsOnlineMode.IsDedicatedServer;
	}
	/// <summary>
	/// Decides whether cue input must be ignored. Offline play (mode other than 2, or not logged
	/// in) is blocked only on a dedicated server. Online play is blocked without local control or
	/// on the opponent's turn.
	/// </summary>
	static bool OnlineBlocksCueInput()
	{
		if (DedicatedServerBlocksLocalInput())
			return true;
		if (UISettings.selectionMode != 2 || !GUIQuabetix.loggedin)
			return false;
		if (!BilliardsOnlineMode.HasLocalHumanControl)
			return true;
		if (UISettings.myturn != UINavigation.currentplayer)
			return true;
		// Once the white ball is in hand, input is allowed before the client checks below, so it
		// can be placed.
		if (CameraControl.whitegrabbed)
			return false;
		// Applies only to a pure Mirror client, not a host. The client may aim only when the sync
		// object exists, a dedicated server has locked its seat, and the sync object allows
		// control.
		if (Mirror.NetworkClient.active && !Mirror.NetworkServer.active)
		{
			BilliardsStraightPoseSync sync = BilliardsStraightPoseSync.Instance;
			if (sync == null)
				return true;
			if (sync.ServerIsDedicated && !BilliardsOnlineMode.IsDedicatedSeatLocked)
				return true;
			if (!sync.LocalPlayerMayControl())
				return true;
		}
		return false;
	}
	/// <summary>
	/// Desktop aiming: while the cue is shown, the drag moves shootpointer and rebuilds the cue
	/// from it. It is skipped on mobile, in direct camera and on the computer's turn.
	/// </summary>
	public virtual void OnMouseDrag()
	{
		if (OnlineBlocksCueInput())
			return;
		if (!PlayIntroSound.isMobile && !UINavigation.directcamera && stick.GetComponent<Renderer>().enabled &&
		    (UISettings.selectionMode <= 1 || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)))
		{
			if (UISettings.selectionMode == 1 && UISettings.computer && UINavigation.currentplayer == 2)
			{
				return;
			}
			Vector3 p;
			// Uses the viewport depth of the current pointer so that the mouse projects onto a
			// plane at that distance from the camera. The height is then forced to the ball level.
			p = Camera.main.WorldToViewportPoint(shootpointer);
			Vector3 sp;
			sp = Camera.main.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, p.z));
			shootpointer.x = sp.x;
			shootpointer.y = 4.46013f;
			shootpointer.z = sp.z;
			// Scales the world offset by 20. For example, a pointer 3 units in +x of the ball
			// gives deltax 60, and CueStickControl then clamps the length to 210.
			deltax = (shootpointer.x - base.transform.position.x) * 20;
			deltay = (shootpointer.z - base.transform.position.z) * 20;
			CueStickControl();
		}
	}
	/// <summary>
	/// Desktop release fires the shot if the cue is visible and a ball and pocket are called,
	/// otherwise it clears the aim. On mobile this handler only drops a white ball held in hand.
	/// </summary>
	public virtual void OnMouseUp()
	{
        
		if (OnlineBlocksCueInput())
			return;
		if (!PlayIntroSound.isMobile)
		{
			if (stick.GetComponent<Renderer>().enabled)
			{
				if (UISettings.selectionMode == 1 && UISettings.computer && UINavigation.currentplayer == 2)
				{
					return;
				}
				// Releasing without a full call cancels the aim. The spoken hint only plays on
				// ball 0 for the player whose turn it is.
				if (!StraightCallReadyForShot())
				{
					ClearLocalCueAim();
					if (mynumber == 0 && (UISettings.selectionMode <= 1 || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)))
						SpeakString("Please select the ball and pocket first");
					return;
				}
				// In direct camera mode it requests a camera swap back, and it locks further swaps
				// until the next aim.
				if (UINavigation.directcamera)
					UINavigation.swapcam = true;
				UINavigation.allowswap = false;
				// Stroke sound volume scales with power: volumeFX times length/50.
				cuestick.GetComponent<AudioSource>().volume = UISettings.volumeFX * (new Vector2(deltax, deltay).magnitude / 50);
				cuestick.GetComponent<AudioSource>().Play();
				shootingline.gameObject.GetComponent<Renderer>().enabled = false;
				shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;
				// Hands the stroke to Update, which animates the stick and applies velocity once
				// it reaches the ball.
				pushstick = true;
			}
		}
		else
		{
			// Lifting the touch drops a white ball held in hand and stops it.
			if (CameraControl.whitegrabbed && mynumber == 0)
			{
				((Rigidbody)base.transform.GetComponent("Rigidbody")).linearVelocity = new Vector3(0, 0, 0);
				((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity = new Vector3(0, 0, 0);
				CameraControl.whitegrabbed = false;
			}
		}
		// Reached after every path that does not return early, and gives back camera rotation and
		// zoom.
		CameraControl.cameraRotable = true;
		CameraControl.cameraZoom = true;
	}
	/// <summary>
	/// Returns the pending collision text with the ball number and an asterisk in front. For
	/// example, ball 0 with "Ball 3#4.2" gives "0*Ball 3#4.2". Returns an empty string when nothing
	/// was recorded.
	/// </summary>
	public virtual string OnRecord()
	{
		string msg;
		msg = CollisionInfo();
		if (msg != "")
		{
			return mynumber + "*" + msg;
		}
		else
		{
			return msg;
		}
	}
	/// <summary>
	/// Posts a chat line as a form to aroom.php on GUIQuabetix.servername using the legacy WWW API.
	/// After the response it only logs an error, if any.
	/// </summary>
	public virtual IEnumerator SendMsg(string msg)
	{
		WWWForm form;
		form = new WWWForm();
		form.AddField("ajx_user", GUIQuabetix.userid);
		form.AddField("ajx_name", GUIQuabetix.status + GUIQuabetix.username);
		form.AddField("ajx_last", GUIQuabetix.lastID);
		form.AddField("ajx_zone", 0);
		form.AddField("rnd", 36843314);
		form.AddField("ajx_line", msg);
		form.AddField("ajx_lbiu", "000");
		form.AddField("ajx_lclr", 0);
		WWW hs_send;
		hs_send = new WWW(GUIQuabetix.servername + "aroom.php", form);
		yield return hs_send;
		if (!string.IsNullOrEmpty(hs_send.error))
		{
			print("SendMsg Error: " + hs_send.error);
		}
	}
	public virtual void SpeakString(string s)
	{
		AudioPhrases.toSpeak = s;
	}
	/// <summary>
	/// Ends the current turn: increments the finishing player's turn counter, switches
	/// currentplayer, speaks the optional prefix with the new player's prompt, and resets the run
	/// counter.
	/// </summary>
	public virtual void changeplayer(object initphrase)
	{
        // A null prefix stays null, and string concatenation treats null as empty, so the prompt
        // is spoken alone.
        string initphr = null; if (initphrase != null) { initphr = initphrase.ToString(); }
        if (UINavigation.currentplayer == 1)
        {
			UINavigation.turns1++;
            UINavigation.currentplayer = 2;
            SpeakString(initphr + "Your turn Player 2");
        }
        else
        {
			UINavigation.turns2++;
            UINavigation.currentplayer = 1;
            SpeakString(initphr + "Your turn Player 1");
        }
		UINavigation.sequence = 0;
		// While any Mirror connection is active, the turn change is also sent out.
		if (Mirror.NetworkServer.active || Mirror.NetworkClient.active)
			BilliardsStraightPoseSync.NotifyTurnChangedFromLocal();
	}
	/// <summary>
	/// Sends the fault turn change to the other side after one second.
	/// </summary>
	public virtual IEnumerator DelayedChangeRemote()
	{
		yield return new WaitForSeconds(1f);
		BilliardsStraightPoseSync.SendChangeRemotePlayer("Fault. Relocate the ball. ");
	}
	/// <summary>
	/// Used when the white ball is potted on the shot that clears the rack online. It waits up to 2
	/// seconds, polling each frame, for newrack to clear, then 0.35 seconds more, then passes the
	/// turn with a fault and sends score and turn.
	/// </summary>
	public virtual IEnumerator ScratchAfterRerack()
	{
		float waited = 0f;
		while (Ball_Spin_Straight.newrack && waited < 2f)
		{
			waited += Time.deltaTime;
			yield return null;
		}
		yield return new WaitForSeconds(0.35f);
		changeplayer("Fault. Relocate the ball. ");
		BilliardsStraightPoseSync.SendRemoteScore(UINavigation.turns1, UINavigation.turns2, UINavigation.score1, UINavigation.score2, UINavigation.rounds1, UINavigation.rounds2);
		BilliardsStraightPoseSync.SendChangeRemotePlayer("Fault. Relocate the ball. ");
	}
	/// <summary>
	/// Runs after physics each frame. It handles position recording, fall recovery and rest
	/// detection, then pocket scoring. On the frame all balls come to rest it also settles the
	/// shot: fouls, wins, reracks and turn changes.
	/// </summary>
	public virtual void LateUpdate()
	{
		if (!UINavigation.isreplaying && !UINavigation.isplaybackonline)
		{
			// While recording, every ball writes its pose each frame into the shared saved arrays.
			// savingcount counts all those writes.
			if (UINavigation.savepositions)
			{
				UINavigation.savingcount++;
				UINavigation.savedposition[mynumber] = base.transform.position;
				UINavigation.savedrotation[mynumber] = base.transform.rotation;
			}
            // A ball dragged with the right button has a trigger collider. It becomes solid again
            // once it drops below height 4.
            if (base.transform.position.y < 4f)
            {
                if (ballGrabbed)
                {
                    ballGrabbed = false;
                    ((Collider)base.transform.GetComponent("Collider")).isTrigger = false;
                }
            }
            // A ball that falls off the table goes back to its start spot, or to the holding spot
            // (0, 3.5, -7.45) if it was already pocketed, and is stopped.
            if (base.transform.position.y < -3)
            {
                if (!pocketed[mynumber])
                {
                    base.transform.position = UINavigation.initposition[mynumber];
                }
                else
                {
                    base.transform.position = new Vector3(0, 3.5f, -7.45f);
                }
                ((Rigidbody)base.transform.GetComponent("Rigidbody")).linearVelocity = new Vector3(0, 0, 0);
                ((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity = new Vector3(0, 0, 0);
            }
			// SampleMotion keeps its state between frames through the ref fields, and its result
			// becomes this ball's motion value.
			ballmotion[mynumber] = BallNumberRevealVisual.SampleMotion(base.transform.GetComponent<Rigidbody>(), base.transform,
				ref motionSamplePrevPos, ref motionSamplePrevRot, ref motionSampleHasPrev, ref motionSampleHoldUntil);
			// A ball still on the table with motion under 1 is fully stopped, so it does not keep
			// creeping.
			if (base.transform.position.y > 4.3f && ballmotion[mynumber] < 1f)
			{
				((Rigidbody)base.transform.GetComponent("Rigidbody")).linearVelocity = new Vector3(0, 0, 0);
				((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity = new Vector3(0, 0, 0);
            }
		}
		// During online playback the motion value is pinned at 10, so the rest test above never
		// applies.
		if (UINavigation.isplaybackonline)
		{
			ballmotion[mynumber] = 10;
		}
		if (!UINavigation.isreplaying)
		{
			// Scoring runs on every local machine, but online only on the shooter's machine after
			// the shot has started, so each pot is counted once.
			if (UISettings.selectionMode < 2 || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer && UINavigation.shotstarted))
			{
				// Detects a new pot. A ball counts when it is below height 4, not held and not yet
				// marked. The called ball also needs pocketedpocket set, so its pocket is known
				// before it is scored.
				if (base.transform.position.y < 4f && !ballGrabbed && !pocketed[mynumber] && ((Ball_Spin_Straight.pocketedpocket > 0 && Ball_Spin_Straight.selectedball == mynumber) || mynumber != Ball_Spin_Straight.selectedball))
				{
					pocketed[mynumber] = true;
					if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
						BilliardsStraightPoseSync.SendRemotePocketed(mynumber);
					// Pots score only after a valid shot, where the white ball first struck a
					// numbered ball. tempscore keeps this shot's points in case they are taken
					// back at the end.
					if (UINavigation.validshot)
					{
						if (mynumber > 0)
						{
							if (UINavigation.currentplayer == 1)
							{
								UINavigation.score1++;
								UINavigation.sequence++;
								UINavigation.tempscore++;
								// rounds1 and rounds2 keep each player's best run. For example, a
								// run of 2 with a best of 2 becomes a run of 3 and a best of 3 on
								// the next pot.
								if (UINavigation.sequence > UINavigation.rounds1)
								{
									UINavigation.rounds1 = UINavigation.sequence;
								}
							}
							else
							{
								UINavigation.score2++;
								UINavigation.sequence++;
								UINavigation.tempscore++;
								if (UINavigation.sequence > UINavigation.rounds2)
								{
									UINavigation.rounds2 = UINavigation.sequence;
								}
							}
							// Called ball in the called pocket: speaks a praise phrase and sets
							// selectedin, which decides later whether the turn continues.
							if (Ball_Spin_Straight.selectedball == mynumber && Ball_Spin_Straight.selectedpocket == Ball_Spin_Straight.pocketedpocket)
							{
								// Integer Random.Range(1, 16) returns 1 to 15, so the phrase index
								// stays within the 16-entry array.
								SpeakString(phrases[Mathf.RoundToInt(UnityEngine.Random.Range(1, 16))]);
								Ball_Spin_Straight.selectedin = true;
								if (UISettings.selectionMode == 2)
								{
									BilliardsStraightPoseSync.SendRemotePhrase();
									BilliardsStraightPoseSync.SendRemoteScore(UINavigation.turns1, UINavigation.turns2, UINavigation.score1, UINavigation.score2, UINavigation.rounds1, UINavigation.rounds2);
								}
							}
						}
					}
					// Marks any object-ball pot for this shot, valid or not.
					if (mynumber > 0) { UINavigation.ballpocketed = true; }
				}
				// Shot settlement, run once by ball 0 on the frame allstopped turns true after a
				// moving frame, while a shot is in progress.
				if (mynumber == 0 && UINavigation.shotstarted && Ball_Spin_Straight.allstopped && !prevmotion)
				{
					computershot = false;
					UINavigation.shotstarted = false;
					// In free play turns are counted here. Other modes count them in changeplayer.
					if (UISettings.selectionMode == 0)
					{
						UINavigation.turns1++;
					}
					// Sets the checklicense flag once more than five shots have been played.
					if (UINavigation.shotcount > 5)
					{
						UINavigation.checklicense = true;
					}
					// Scratch: gives the ball in hand anywhere on the table, then respots the
					// white ball. pocketed[0] stays true until Respotwhite clears it on a later
					// frame, so the checks below still see the scratch.
					if (pocketed[0])
					{
						kitchenstart = false;
						CameraControl.whitegrabbed = true;
						// Online, the local hand is released again and the other side is told to
						// grab.
						if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
						{
							CameraControl.whitegrabbed = false;
							BilliardsStraightPoseSync.SendRemoteWhiteGrab();
						}
						// Free play clears the scratch flag at once, since it never passes the
						// turn.
						if (UISettings.selectionMode == 0)
						{
							pocketed[0] = false;
							SpeakString("Fault. Relocate the ball");
						}
						StartCoroutine(Respotwhite());
						if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
						{
							BilliardsStraightPoseSync.SendRemoteRespotwhite();
						}
					}
					// After a valid shot, this shot's points are taken back if the white ball was
					// potted or held, or the called ball missed. For example, potting balls 3 and
					// 7 without the called ball removes 2 points.
					if (UINavigation.validshot)
					{
						if (CameraControl.whitegrabbed || pocketed[0] || !Ball_Spin_Straight.selectedin)
						{
							if (UINavigation.currentplayer == 1)
							{
								UINavigation.score1 -= UINavigation.tempscore;
							}
							else
							{
								UINavigation.score2 -= UINavigation.tempscore;
							}
							if (UISettings.selectionMode == 2)
							{
								BilliardsStraightPoseSync.SendRemoteScore(UINavigation.turns1, UINavigation.turns2, UINavigation.score1, UINavigation.score2, UINavigation.rounds1, UINavigation.rounds2);
							}
						}
					}
					// A missed call ends the player's run.
					if (!Ball_Spin_Straight.selectedin)
					{
						UINavigation.sequence = 0;
					}
					// Counts pocketed object balls 1 to 15. When all 15 are down, a new rack is
					// requested.
					ballcounter = 0;
					i = 1;
					while (i < 16)
					{
						if (pocketed[i])
						{
							ballcounter++;
						}
						i++;
					}
					if (ballcounter > 14)
					{
						Ball_Spin_Straight.newrack = true;
						reracked = true;
					}

					// Wins and turn changes apply only in computer and online modes. Free play
					// never passes the turn.
					if (UISettings.selectionMode >= 1)
					{
						bool whiteballpocketed;
						whiteballpocketed = pocketed[0];
						// A win needs a valid shot without a scratch, with either player at or
						// above targetcount. The player at the table is declared the winner.
						if (UINavigation.validshot && !whiteballpocketed && (UINavigation.score1 >= UISettings.targetcount || UINavigation.score2 >= UISettings.targetcount))
						{
							Ball_Spin_Straight.newrack = false;
							reracked = false;
							// Clears any pending rerack, since the game is over.
							if (UINavigation.currentplayer == 1)
							{
								UINavigation.winner = UISettings.player1;
							}
							else
							{
								UINavigation.winner = UISettings.player2;
							}
							if (UINavigation.winner == UISettings.player1)
							{
								SpeakString("Player1 is the winner");
							}
							else
							{
								SpeakString("Player2 is the winner");
							}
							UINavigation.finished = true;
							if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
							{
								BilliardsStraightPoseSync.SendRemoteScore(UINavigation.turns1, UINavigation.turns2, UINavigation.score1, UINavigation.score2, UINavigation.rounds1, UINavigation.rounds2);
								BilliardsStraightPoseSync.SendRemoteFinishGame(UINavigation.winner);
							}
						}
						else
						{
							// Foul without a scratch (the white ball hit no numbered ball first):
							// ball in hand for the opponent, with a spoken fault.
							if (!UINavigation.validshot && !pocketed[0])
							{
								kitchenstart = false;
								CameraControl.whitegrabbed = true;
								if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
								{
									CameraControl.whitegrabbed = false;
									BilliardsStraightPoseSync.SendRemoteWhiteGrab();
								}
								changeplayer("Fault. Relocate the ball. ");
								if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
								{
									BilliardsStraightPoseSync.SendRemoteScore(UINavigation.turns1, UINavigation.turns2, UINavigation.score1, UINavigation.score2, UINavigation.rounds1, UINavigation.rounds2);
									BilliardsStraightPoseSync.SendChangeRemotePlayer("Fault. Relocate the ball. ");
								}
							}
							// Legal shot that missed its call: the turn passes without a fault.
							if (UINavigation.validshot && !pocketed[0] && !Ball_Spin_Straight.selectedin)
							{
								changeplayer("");
								if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
								{
									BilliardsStraightPoseSync.SendRemoteScore(UINavigation.turns1, UINavigation.turns2, UINavigation.score1, UINavigation.score2, UINavigation.rounds1, UINavigation.rounds2);
									BilliardsStraightPoseSync.SendChangeRemotePlayer("");
								}
							}
							// Scratch outside free play: clears the flag and passes the turn with
							// a fault. Online, if the rack is being renewed, the change waits for
							// ScratchAfterRerack.
							if (pocketed[0])
							{
								pocketed[0] = false;
								if (Ball_Spin_Straight.newrack && UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
								{
									StartCoroutine(ScratchAfterRerack());
								}
								else
								{
									changeplayer("Fault. Relocate the ball. ");
									if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
									{
										BilliardsStraightPoseSync.SendRemoteScore(UINavigation.turns1, UINavigation.turns2, UINavigation.score1, UINavigation.score2, UINavigation.rounds1, UINavigation.rounds2);
										BilliardsStraightPoseSync.SendChangeRemotePlayer("Fault. Relocate the ball. ");
									}
								}
							}
						}
					}

					// Clears the call for the next shot. selectedpocket is left as it is.
					Ball_Spin_Straight.selectedball = 0;
					Ball_Spin_Straight.selectedin = false;
					Ball_Spin_Straight.pocketedpocket = 0;
					UINavigation.tempscore = 0;
					// Online, unless the game just ended, the other side is told that a new shot
					// may be set up.
					if (UISettings.selectionMode == 2 && !UINavigation.finished)
					{
						BilliardsStraightPoseSync.SendRemoteInitShot();
					}
				}
				// Ball 0 records the rest state every frame in this branch, which makes the
				// transition test above possible.
				if (mynumber == 0)
				{
					prevmotion = Ball_Spin_Straight.allstopped;
				}
			}
		}
		// A ball whose number matches remoteselection plays the selection effect once everything
		// is still, then clears the request. This runs online and in computer games, where
		// ComputerShot sets the number.
		if (Ball_Spin_Straight.allstopped && UISettings.selectionMode == 2 && GUIQuabetix.loggedin && remoteselection > 0 && remoteselection == mynumber)
		{
			StartCoroutine(SelectMe());
			remoteselection = 0;
		}
		if (Ball_Spin_Straight.allstopped && UISettings.selectionMode == 1 && UISettings.computer && remoteselection > 0 && remoteselection == mynumber)
		{
			StartCoroutine(SelectMe());
			remoteselection = 0;
		}

	}
	/// <summary>
	/// Records ball-to-ball impacts for replay, plays and shares the click sound, counts white-ball
	/// contacts, and marks the shot valid when the first contact is a numbered ball. Cushion
	/// contact releases a dragged ball.
	/// </summary>
	public virtual void OnCollisionEnter(Collision collision)
	{
		// Only objects whose names contain "Ball" count, and only in live play.
		if (collision.gameObject.name.IndexOf("Ball") > -1 && !UINavigation.isreplaying && !UINavigation.isplaybackonline)
		{  // Play rolling noise - heard by other players
			// Impacts slower than 1 are not recorded.
			if (collision.relativeVelocity.magnitude > 1)
			{
				collisioninfo = collision.gameObject.name + "#" + collision.relativeVelocity.magnitude;
			}
			if (!pocketed[mynumber])
			{
				float volume;
				// Volume scales with impact speed: a relative speed of 10 gives 0.2 times
				// volumeFX.
				volume = (collision.relativeVelocity.magnitude / 50);
				GetComponent<AudioSource>().volume = UISettings.volumeFX * volume;
				GetComponent<AudioSource>().Play();
				// Collision
				if (UISettings.selectionMode == 2)
				{
					BilliardsStraightPoseSync.SendPlayHit(volume);
				}
			}
			// hits counts every contact of the white ball, and Update resets it to 0 when a shot
			// fires.
			if (mynumber == 0)
			{
				UINavigation.hits++;
			}
			// Ball names are read as "Ball N": Substring(5) skips "Ball " and parses N. A first
			// contact with any ball above 0 validates the shot.
			if (mynumber == 0 && UINavigation.hits == 1 && int.Parse(collision.gameObject.name.Substring(5)) > 0)
			{
				UINavigation.validshot = true;
			}
		}
		// Cushion contact turns a dragged ball's trigger collider solid again.
		if (collision.gameObject.name.IndexOf("Banda") > -1)
		{
			ballGrabbed = false;
			((Collider)base.transform.GetComponent("Collider")).isTrigger = false;
		}
	}
	/// <summary>
	/// Desktop click: drops a white ball held in hand, or on the white ball gives call hints and
	/// starts aiming. On an object ball with nothing called, it selects that ball and shares the
	/// selection online.
	/// </summary>
	public virtual void OnMouseDown()
	{
		if (OnlineBlocksCueInput())
			return;
		if (!PlayIntroSound.isMobile)
		{
			// A click while holding the white ball places it where it is and stops it.
			if (CameraControl.whitegrabbed && mynumber == 0)
			{
				((Rigidbody)base.transform.GetComponent("Rigidbody")).linearVelocity = new Vector3(0, 0, 0);
				((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity = new Vector3(0, 0, 0);
				CameraControl.whitegrabbed = false;
			}
			else
			{
				// Input is ignored on the computer's turn.
				if (UISettings.selectionMode == 1 && UISettings.computer && UINavigation.currentplayer == 2)
				{
					return;
				}
				// These hints only speak, and aiming below still needs StraightCallReadyForShot.
				if (Ball_Spin_Straight.pocketson && mynumber == 0 && (UISettings.selectionMode <= 1 || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)))
				{
					SpeakString("Please select the pocket first");
				}
				if (mynumber == 0 && Ball_Spin_Straight.selectedball == 0 && (UISettings.selectionMode <= 1 || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)))
				{
					SpeakString("Please select the ball and pocket first");
				}
				if (mynumber == 0 && Ball_Spin_Straight.selectedball > 0 && Ball_Spin_Straight.selectedpocket <= 0 && (UISettings.selectionMode <= 1 || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)))
				{
					SpeakString("Please select the pocket first");
				}
				// Aiming starts only with all balls still, no message open, a full call, and the
				// local player's turn.
				if (Ball_Spin_Straight.allstopped && mynumber == 0 && !UINavigation.messagenabler && StraightCallReadyForShot() && (UISettings.selectionMode <= 1 || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)))
				{
					Stick_Control.showme = true;
					cuestick.transform.position = base.transform.position;
					// ballposition holds viewport fractions, so multiplying by the screen size
					// gives pixel coordinates.
					ballx = Screen.width * ballposition[mynumber].x;
					bally = Screen.height * ballposition[mynumber].y;
					shootingline.gameObject.GetComponent<Renderer>().enabled = true;
					shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = true;
					UINavigation.allowswap = true;
					shootpointer = base.transform.position;
				}
			}
			// A numbered ball can be selected only while nothing is called and everything is
			// still.
			if (mynumber != 0 && Ball_Spin_Straight.selectedball == 0 && Ball_Spin_Straight.allstopped)
			{
				if (UISettings.selectionMode <= 1 || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer))
				{
					StartCoroutine(SelectMe());
					// Multiplayer - Send ball selection
					if (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)
					{
						// Online selection goes through the Mirror sync if a connection is active,
						// otherwise through the web chat message.
						if (Mirror.NetworkServer.active || Mirror.NetworkClient.active)
							BilliardsStraightPoseSync.SendRemoteBallSelection(mynumber);
						else
							StartCoroutine(SendMsg("Ball selection from " + GUIQuabetix.username + " to " + GUIQuabetix.opponent + " Number " + mynumber.ToString()));
					}
				}
			}
		}

	} // end onmousedown
	/// <summary>
	/// Free play only: right-clicking any ball at rest grabs it and makes its collider a trigger,
	/// so Update can drag it through other balls.
	/// </summary>
	public virtual void OnMouseOver()
	{
		if (!PlayIntroSound.isMobile && Input.GetMouseButtonDown(1) && Ball_Spin_Straight.allstopped && UISettings.selectionMode == 0)
		{
			ballGrabbed = true;
			((Collider)base.transform.GetComponent("Collider")).isTrigger = true;
		}
	}
	/// <summary>
	/// Puts the ball back on its rack spot with a small random offset and a random rotation, and
	/// stops it.
	/// </summary>
	public virtual void rerack()
	{
		Vector3 offset;
		// The offset is up to ±0.02 in x and z, so racked balls do not sit in exactly the same
		// place each game.
		offset = new Vector3(UnityEngine.Random.Range(-0.02f, 0.02f), 0, UnityEngine.Random.Range(-0.02f, 0.02f));
		base.transform.position = initpos + offset;
		base.transform.rotation = UnityEngine.Random.rotation;
		((Rigidbody)base.transform.GetComponent("Rigidbody")).linearVelocity = new Vector3(0, 0, 0);
		((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity = new Vector3(0, 0, 0);
	}
	/// <summary>
	/// Returns a potted white ball to initpos one frame after it is called, then nudges it until
	/// nothing else overlaps it.
	/// </summary>
	public virtual IEnumerator Respotwhite()
	{
		// Waits one frame, so the settlement code in LateUpdate still sees pocketed[0] as true.
		yield return null;
		pocketed[0] = false;
		transform.position = initpos;
		Collider[] colls;
		// The loop runs inside one frame. It ends when the 0.5-radius sphere finds nothing, or
		// only this ball, or once the ball reaches the centre square.
		colls = Physics.OverlapSphere(transform.position, 0.5f);
		bool placed;
		placed = false;
		// Each pass steps 0.01 toward the band |x| <= 0.5, then toward |z| <= 0.5. Inside that
		// square it jumps 2 units to -x and stops. For example, from x 3.2 it walks about 270
		// steps before z is corrected.
		while (!placed && (colls.Length > 1 || (colls.Length == 1 && colls[0].name != transform.name)))
		{
			if (transform.position.x > 0.5f)
			{
				Vector3 newpos;
				newpos = transform.position; newpos.x = transform.position.x - 0.01f; transform.position = newpos;
			}
			if (transform.position.x < -0.5f)
			{
				Vector3 newpos;
				newpos = transform.position; newpos.x = transform.position.x + 0.01f; transform.position = newpos;
			}
			if (transform.position.x <= 0.5f && transform.position.x >= -0.5f)
            {
				if (transform.position.z > 0.5f)
				{
					Vector3 newpos;
					newpos = transform.position; newpos.z = transform.position.z - 0.01f; transform.position = newpos;
				}
				if (transform.position.z < -0.5f)
				{
					Vector3 newpos;
					newpos = transform.position; newpos.z = transform.position.z + 0.01f; transform.position = newpos;
				}
				if (transform.position.z <= 0.5f && transform.position.z >= -0.5f)
				{
					Vector3 newpos;
					newpos = transform.position; newpos.x = transform.position.x - 2f; transform.position = newpos;
					placed = true;
				}
			}
			colls = Physics.OverlapSphere(transform.position, 0.5f);
		}
		// Stops the body after placement.
		transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0, 0, 0);
		transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0, 0, 0);
	}
	/// <summary>
	/// Calls this ball, blinks its renderer twice at 0.2-second intervals, then sets showpockets
	/// after about 0.6 seconds.
	/// </summary>
	public virtual IEnumerator SelectMe()
	{
		Ball_Spin_Straight.selectedball = mynumber;
		Ball_Spin_Straight.playsound = true;
		((GameObject)gameObject).GetComponent<Renderer>().enabled = false;
		yield return new WaitForSeconds(0.2F);
		((GameObject)gameObject).GetComponent<Renderer>().enabled = true;
		yield return new WaitForSeconds(0.2F);
		((GameObject)gameObject).GetComponent<Renderer>().enabled = false;
		yield return new WaitForSeconds(0.2F);
		((GameObject)gameObject).GetComponent<Renderer>().enabled = true;
		Ball_Spin_Straight.showpockets = true;
	}
	/// <summary>
	/// Caches components, sets shared arrays and aim defaults. On a restart it racks the ball and
	/// may give the white ball in hand. Otherwise it restores the saved pose.
	/// </summary>
	public virtual void Start()
	{
		// spinball must carry a Ball_Spin_Straight, and a Trajectories object with a
		// TrajectoriesControl must exist, since both are used without null checks.
		spinScript = (Ball_Spin_Straight)spinball.GetComponent("Ball_Spin_Straight");
		if (!UISettings.reflective)
		{
			GetComponent<Renderer>().materials = nonreflective;
		}
		reracked = false;
		targetball = 1;
		computingshot = false;
		relocating = false;
		computershot = false;
		// The object is looked up by the name "Trajectories".
		trajectories = GameObject.Find("Trajectories");
		traj = (TrajectoriesControl)(trajectories.GetComponent("TrajectoriesControl"));
        phrases = new string[]{"Splendid shot!", "Wonderful shot!", "Outstanding shot!", "Very Good shot!",
			"Excellent shot!", "Beautiful shot!", "Marvelous shot!", "Big shot!", "Huge shot!", "Sweet shot!",
			"Lovely shot!", "Super shot!", "Cool shot!", "Awesome shot!", "Great shot!", "Fantastic shot!"};
		// Each ball's Start allocates new 16-slot shared arrays.
		ballposition = new Vector3[16];
		worldposition = new Vector3[16];
		ballmotion = new float[16];
		currentcueangle = 180f;
		pushstick = false;
		stickvel = 0f;
		// Starts true, so settlement cannot fire until a frame with motion has been seen.
		prevmotion = true;
		paused = false;
		Vector3 linescale;
		// The line and end marker start at the user's size setting, in all three axes.
		linescale = shootingline.transform.localScale;
		linescale.x = UISettings.shootline;
		linescale.y = UISettings.shootline;
		linescale.z = UISettings.shootline;
		shootingline.transform.localScale = linescale;
		Vector3 endscale;
		endscale = shootinglineEnd.transform.localScale;
		endscale.x = UISettings.shootline;
		endscale.y = UISettings.shootline;
		endscale.z = UISettings.shootline;
		shootinglineEnd.transform.localScale = endscale;
		UINavigation.sequence = 0;
        // Restart: racks this ball. The local player, or the online player whose turn it is, gets
        // the white ball in hand behind the -7 line.
        if (UINavigation.gamestate == "RESTART")
        {
            kitchenstart = true;
            ballGrabbed = false;
			CameraControl.whitegrabbed = true;
			// Online, the player who is not on turn does not hold the white ball.
			if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin && UISettings.myturn != UINavigation.currentplayer)
			{
				CameraControl.whitegrabbed = false;
				kitchenstart = false;
			}
			pocketed[mynumber] = false;
			// Records the rack spot both here and in the shared initposition, used for fall
			// recovery.
			initpos = base.transform.position;
			UINavigation.initposition[mynumber] = base.transform.position;
			rerack();
			Ball_Spin_Straight.playinitrack = true;
			// Only ball 0 announces the turn, and not while an online client is still waiting for
			// a seat.
			if (mynumber == 0 && UISettings.selectionMode > 0 && !BilliardsOnlineMode.IsOnlineClientAwaitingSeat)
			{
				if (UINavigation.currentplayer == 1)
				{
				SpeakString("Your turn Player 1");
				}
				else
				{
				SpeakString("Your turn Player 2");
				}
			}
        }
        else
        {
            // Resume: restores the saved pose and stops the ball. The white ball adopts it as its
            // respot point.
            base.transform.position = UINavigation.savedposition[mynumber];
            base.transform.rotation = UINavigation.savedrotation[mynumber];
            ((Rigidbody)base.transform.GetComponent("Rigidbody")).linearVelocity = new Vector3(0, 0, 0);
            ((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity = new Vector3(0, 0, 0);
            // Only the white ball moves its respot point to the restored position.
            if (mynumber == 0) { initpos = base.transform.position; }
            Ball_Spin_Straight.playinitrack = false;
        }
	}
	/// <summary>
	/// Per-frame logic: the stroke animation and shot launch, ball dragging, keyboard shortcuts,
	/// the computer turn, the shared position update, and on mobile the touch aim, fire and
	/// selection.
	/// </summary>
	public virtual void Update()
	{
		// A dedicated server runs none of this, so it also never updates worldposition.
		if (DedicatedServerBlocksLocalInput())
			return;
        ((Rigidbody)base.transform.GetComponent("Rigidbody")).maxAngularVelocity = 1000f;
		// Raises Unity's low default angular speed cap so that applied spin is not clipped.
		if (base.transform.position.y > 4.460135f)
		{
			Vector3 temptrans;
			temptrans = base.transform.position;
			temptrans.y = 4.46013f;
			base.transform.position = temptrans;
		}
		// The stroke advances only while all balls are still.
		if (pushstick && Ball_Spin_Straight.allstopped)
		{
			kitchenstart = false;
			reracked = false;
			// The stick accelerates by 0.2 per frame. From full pullback at 4.2 it reaches 0 after
			// 6 frames (0.2 + 0.4 + … + 1.2), and the shot fires on the next frame.
			stickvel += 0.2f;
			Vector3 localposition;
			localposition = stick.transform.localPosition;
			localposition.x = stick.transform.localPosition.x - stickvel;
			stick.transform.localPosition = localposition;
			// Arrival: snaps the stick to 0, then converts aim and spin into the ball's initial
			// velocity.
			if (stick.transform.localPosition.x < 0)
			{
				Vector3 tlocalposition;
				tlocalposition = stick.transform.localPosition;
				tlocalposition.x = 0;
				stick.transform.localPosition = tlocalposition;
				pushstick = false;
				stickvel = 0;
				// Spin scale is aim length/100, which is 2.1 at full power.
				angvelmult = new Vector2(deltax, deltay).magnitude / 100;
				// Normal stroke: the spinball's y angle becomes side spin about the vertical, and
				// its x angle becomes top or back spin about the horizontal axis across the shot.
				if (!Ball_Spin_Straight.Masse)
				{
					// Euler angles read back as 0 to 360, so values above 180 are moved to -180 to
					// 180. For example, 350 becomes -10.
					tempanglez = spinball.transform.localEulerAngles.y;
					if (tempanglez > 180)
					{
						tempanglez = tempanglez - 360;
					}
					Vector3 angvely;
					angvely = ((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity; angvely.y = tempanglez * angvelmult; ((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity = angvely;
					// Any side spin sets Cushion_hit.spinspeed to 0.6, and none sets it to 0.
					if (tempanglez != 0)
					{
						Cushion_hit.spinspeed = 0.6f;
					}
					else
					{
						Cushion_hit.spinspeed = 0;
					}
					tempanglexy = spinball.transform.localEulerAngles.x;
					if (tempanglexy > 180)
					{
						tempanglexy = tempanglexy - 360;
					}
					// Rotates the top or back spin into world x and z using the shot heading
					// atan2(deltax, deltay).
					tempanglex = -tempanglexy * (Mathf.Cos(Mathf.Atan2(deltax, deltay)));
					tempangley = (tempanglexy) * Mathf.Sin(Mathf.Atan2(deltax, deltay));
					Vector3 angvelx;
					angvelx = ((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity; angvelx.x = tempanglex * angvelmult; ((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity = angvelx;
					Vector3 angvelz;
					angvelz = ((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity; angvelz.z = tempangley * angvelmult; ((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity = angvelz;
					// More spin means less speed. With no spin, velmult is 100/270 ≈ 0.37, so a
					// full 210 stroke moves about 78 units per second.
					velmult = ((100 - new Vector2(tempanglexy, tempanglez).magnitude) / 270);
				}
				else
				{
					// Massé stroke: both angles tilt the spin axis and no vertical spin is set.
					tempanglez = spinball.transform.localEulerAngles.y;
					if (tempanglez > 180)
					{
						tempanglez = tempanglez - 360;
					}
					tempanglexy = spinball.transform.localEulerAngles.x;
					if (tempanglexy > 180)
					{
						tempanglexy = tempanglexy - 360;
					}
					tempanglex = -tempanglexy * (Mathf.Cos(Mathf.Atan2(deltax, deltay))) - tempanglez * (Mathf.Cos(Mathf.Atan2(deltay, deltax)));
					tempangley = tempanglexy * Mathf.Sin(Mathf.Atan2(deltax, deltay)) - tempanglez * Mathf.Sin(Mathf.Atan2(deltay, deltax));
					Vector3 angvelx;
					angvelx = ((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity; angvelx.x = tempanglex * angvelmult; ((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity = angvelx;
					Vector3 angvelz;
					angvelz = ((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity; angvelz.z = tempangley * angvelmult; ((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity = angvelz;
					// Massé speed is about 2.7 times lower than a normal stroke. With no spin, 210
					// gives about 21.
					velmult = ((100 - new Vector2(tempanglexy, tempanglez).magnitude) / 1000);
				}
				Vector3 linvelx;
				// The ball moves opposite to the aim vector, away from the pointer.
				linvelx = ((Rigidbody)base.transform.GetComponent("Rigidbody")).linearVelocity; linvelx.x = -deltax * velmult; ((Rigidbody)base.transform.GetComponent("Rigidbody")).linearVelocity = linvelx;
				Vector3 linvelz;
				linvelz = ((Rigidbody)base.transform.GetComponent("Rigidbody")).linearVelocity; linvelz.z = -deltay * velmult; ((Rigidbody)base.transform.GetComponent("Rigidbody")).linearVelocity = linvelz;
				// Resets per-shot state before motion begins, and sets shotstarted so LateUpdate
				// settles this shot once all balls stop.
				Stick_Control.hideme = true;
				UINavigation.validshot = false;
				Ball_Spin_Straight.selectedin = false;
				UINavigation.ballpocketed = false;
				UINavigation.tempscore = 0;
				UINavigation.hits = 0;
				UINavigation.shotstarted = true;
				if (mynumber == 0)
				{
					UINavigation.gamestate = "STARTED";
				}
				// Clears the spin selector and massé for the next stroke.
				spinball.transform.localEulerAngles = new Vector3(0, 0, 0);
				Ball_Spin_Straight.Masse = false;
				paused = false;
				// Saves the pre-shot pose of the shooting ball for the b key.
				lastposition = base.transform.position;
				lastrotation = base.transform.rotation;
				UINavigation.shotcount++;
				UINavigation.maxshots = UINavigation.shotcount;
			}
		}
		// Drag: either the right button holds a grabbed ball, or ball 0 is in hand. The ball
		// follows the pointer at its own depth.
		if ((Input.GetMouseButton(1) && ballGrabbed) || (CameraControl.whitegrabbed && mynumber == 0))
		{
			CameraControl.cameraRotable = false;
			ballPos = Camera.main.WorldToViewportPoint(base.transform.position);
			// Projects the pointer at the ball's viewport depth, then pins the height to 4.46013.
			p = Camera.main.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, ballPos.z));
			Vector3 grabposx;
			grabposx = base.transform.position; grabposx.x = p.x; base.transform.position = grabposx;
			Vector3 grabposy;
			grabposy = base.transform.position; grabposy.y = 4.46013f; base.transform.position = grabposy;
			Vector3 grabposz;
			grabposz = base.transform.position; grabposz.z = p.z; base.transform.position = grabposz;
			// Limits for the dragged ball: x no more than -7 with the white ball in hand behind
			// the line, z from -5.98 to 6, and x from -12.5 to 12.5.
			if (CameraControl.whitegrabbed && mynumber == 0 && kitchenstart && base.transform.position.x > -7)
			{
				Vector3 limited;
				limited = base.transform.position; limited.x = -7; base.transform.position = limited;
			}
			if (base.transform.position.z > 6f)
			{
				Vector3 limited;
				limited = base.transform.position; limited.z = 6f; base.transform.position = limited;
			}
			if (base.transform.position.z < -5.98f)
			{
				Vector3 limited;
				limited = base.transform.position; limited.z = -5.98f; base.transform.position = limited;
			}
			if (base.transform.position.x > 12.5f)
			{
				Vector3 limited;
				limited = base.transform.position; limited.x = 12.5f; base.transform.position = limited;
			}
			if (base.transform.position.x < -12.5f)
			{
				Vector3 limited;
				limited = base.transform.position; limited.x = -12.5f; base.transform.position = limited;
			}
			// Past |x| = 11, the ball is kept within radius 8 of (±6, 4.47, 0). For example,
			// (-12.5, 5.9) is 8.78 away and is pulled in to 8.
			if (base.transform.position.x < -11)
			{
				if ((base.transform.position - new Vector3(-6, 4.47f, 0)).magnitude > 8)
				{
					base.transform.position = ((base.transform.position - new Vector3(-6, 4.47f, 0)).normalized * 8) + new Vector3(-6, 4.47f, 0);
				}
			}
			if (base.transform.position.x > 11)
			{
				if ((base.transform.position - new Vector3(6, 4.47f, 0)).magnitude > 8)
				{
					base.transform.position = ((base.transform.position - new Vector3(6, 4.47f, 0)).normalized * 8) + new Vector3(6, 4.47f, 0);
				}
			}
			// Same one-frame overlap resolution as Respotwhite, moving the ball toward the centre
			// until it is clear.
			colls = Physics.OverlapSphere(base.transform.position, 0.5f);
			incenter = false;
			while (!incenter && (colls.Length > 1 || (colls.Length == 1 && colls[0].name != base.transform.name)))
			{
				if (base.transform.position.x > 0.5f)
				{
					Vector3 newpos;
					newpos = base.transform.position; newpos.x = base.transform.position.x - 0.01f; base.transform.position = newpos;
				}
				if (base.transform.position.x < -0.5f)
				{
					Vector3 newpos;
					newpos = base.transform.position; newpos.x = base.transform.position.x + 0.01f; base.transform.position = newpos;
				}
				if (base.transform.position.x <= 0.5f && base.transform.position.x >= -0.5f)
				{
					if (base.transform.position.z > 0.5f)
					{
						Vector3 newpos;
						newpos = base.transform.position; newpos.z = base.transform.position.z - 0.01f; base.transform.position = newpos;
					}
					if (base.transform.position.z < -0.5f)
					{
						Vector3 newpos;
						newpos = base.transform.position; newpos.z = base.transform.position.z + 0.01f; base.transform.position = newpos;
					}
					if (base.transform.position.z <= 0.5f && base.transform.position.z >= -0.5f)
					{
						Vector3 newpos;
						newpos = base.transform.position; newpos.x = base.transform.position.x - 2f; base.transform.position = newpos;
						incenter = true;
					}
				}
				colls = Physics.OverlapSphere(base.transform.position, 0.5f);
			}
		}
		// Releasing the right button drops a grabbed ball and makes its collider solid again.
		if (!Input.GetMouseButton(1) && ballGrabbed)
		{
			ballGrabbed = false;
			((Collider)base.transform.GetComponent("Collider")).isTrigger = false;
		}
            // While aiming, the b-key pose follows the ball.
            if (shootingline.gameObject.GetComponent<Renderer>().enabled) {
                lastposition = base.transform.position;
                lastrotation = base.transform.rotation;
            }

		BallNumberRevealVisual.Tick(base.transform, mynumber, Ball_Spin_Straight.allstopped,
			ref numberVisual, ref numberVisualSavedLocalRot, ref numberRevealing);
        // The l key cycles the line size 0.1 → 0.5 → 1 → 0.1. The three tests read the old
        // setting, which is written only at the end, so at most one branch runs.
        if (Input.GetKeyDown("l") && mynumber == 0 && !UINavigation.showchat)
        {
			if (UISettings.shootline == 0.1f)
			{
				Vector3 linescale;
				linescale = shootingline.transform.localScale;
				linescale.x = 0.5f;
				linescale.y = 0.5f;
				linescale.z = 0.5f;
				shootingline.transform.localScale = linescale;
				Vector3 endscale;
				endscale = shootinglineEnd.transform.localScale;
				endscale.x = 0.5f;
				endscale.y = 0.5f;
				endscale.z = 0.5f;
				shootinglineEnd.transform.localScale = endscale;
				templine = 0.5f;
			}
			if (UISettings.shootline == 0.5f)
			{
				Vector3 linescale;
				linescale = shootingline.transform.localScale;
				linescale.x = 1f;
				linescale.y = 1f;
				linescale.z = 1f;
				shootingline.transform.localScale = linescale;
				Vector3 endscale;
				endscale = shootinglineEnd.transform.localScale;
				endscale.x = 1f;
				endscale.y = 1f;
				endscale.z = 1f;
				shootinglineEnd.transform.localScale = endscale;
				templine = 1f;
			}
			if (UISettings.shootline == 1f)
			{
				Vector3 linescale;
				linescale = shootingline.transform.localScale;
				linescale.x = 0.1f;
				linescale.y = 0.1f;
				linescale.z = 0.1f;
				shootingline.transform.localScale = linescale;
				Vector3 endscale;
				endscale = shootinglineEnd.transform.localScale;
				endscale.x = 0.1f;
				endscale.y = 0.1f;
				endscale.z = 0.1f;
				shootinglineEnd.transform.localScale = endscale;
				templine = 0.1f;
			}
			// If the setting held none of the three sizes, templine keeps its previous value,
			// which is 0 before the first change.
			UISettings.shootline = templine;
		}
        // Free play: space stops any ball still on the table.
        if (Input.GetKeyDown("space") && base.transform.position.y > 4.3f && UISettings.selectionMode == 0)
        {
            ((Rigidbody)base.transform.GetComponent("Rigidbody")).linearVelocity = new Vector3(0, 0, 0);
            ((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity = new Vector3(0, 0, 0);
        }

		// Escape cancels aiming on the white ball without firing, and returns a swapped camera.
		if (Input.GetKeyDown("escape") && mynumber == 0 && stick.GetComponent<Renderer>().enabled)
		{
			Stick_Control.hidemenow = true;
			shootingline.gameObject.GetComponent<Renderer>().enabled = false;
			shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;
			if (UINavigation.directcamera)
				UINavigation.swapcam = true;
			UINavigation.allowswap = false;
		}
		// Free play after the second shot: b puts every ball back to its last saved pose, which
		// undoes the last shot.
		if (Input.GetKeyDown("b") && UISettings.selectionMode == 0 && UINavigation.shotcount > 1)
		{
			base.transform.position = lastposition;
			base.transform.rotation = lastrotation;
			((Rigidbody)base.transform.GetComponent("Rigidbody")).linearVelocity = new Vector3(0, 0, 0);
			((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity = new Vector3(0, 0, 0);
		}
		// Counter for non-white balls during the local player's online turn. It stops growing at
		// 15.
		if (initrackcounter < 15 && mynumber > 0 && UISettings.selectionMode == 2 && GUIQuabetix.loggedin && UISettings.myturn == UINavigation.currentplayer)
		{
			initrackcounter++;
		}
		// Computer turn with the white ball in hand: place it first. RelocateBall clears
		// whitegrabbed when done, which opens the branch below.
		if (UISettings.selectionMode == 1 && UISettings.computer && UINavigation.currentplayer == 2 && !computershot && mynumber == 0 && CameraControl.whitegrabbed && !UINavigation.messagenabler && !relocating)
		{
			StartCoroutine(RelocateBall());
		}
		// Computer turn: shoot, unless a shot is already being computed or every object ball is
		// down.
		if (UISettings.selectionMode == 1 && UISettings.computer && UINavigation.currentplayer == 2 && !computershot && mynumber == 0 && !CameraControl.whitegrabbed && !UINavigation.messagenabler)
		{
			CameraControl.cameraRotable = true;
			allin = true;
			n = 1;
			while (n < 16)
			{
				if (!pocketed[n])
				{
					allin = false;
				}
				n += 1;
			}  // end while
			if (!computingshot && !allin) { StartCoroutine(ComputerShot()); }
		}
		// Publishes this ball's position for touch selection and the computer search.
		worldposition[mynumber] = base.transform.position;

        // Touch path: mouse button 0 events stand in for the first touch, and the touch itself is
        // read with Input.GetTouch(0).
        if (PlayIntroSound.isMobile)
        { // Mobile devices we use a "drone" to drag cue

		// Lifting the touch while all balls are still, on a turn this device controls, places a
		// held white ball and fires any aimed shot.
		if (Input.GetMouseButtonUp(0) && Ball_Spin_Straight.allstopped &&
				(UISettings.selectionMode == 0 ||
					(UISettings.selectionMode == 1 && ! UISettings.computer) ||
					(UISettings.selectionMode == 1 && UISettings.computer && UISettings.myturn == UINavigation.currentplayer) ||
					(UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer))
			)
			{
				// Places a held white ball and gives back camera control.
				if (CameraControl.whitegrabbed && mynumber == 0)
				{
					((Rigidbody)base.transform.GetComponent("Rigidbody")).linearVelocity = new Vector3(0, 0, 0);
					((Rigidbody)base.transform.GetComponent("Rigidbody")).angularVelocity = new Vector3(0, 0, 0);
					CameraControl.whitegrabbed = false;
					CameraControl.cameraRotable = true;
					CameraControl.cameraZoom = true;
				}
				// Fires only with a full call and when cue input is not blocked online. Otherwise
				// the aim is cleared with a hint.
				if (shootingline.gameObject.GetComponent<Renderer>().enabled && mynumber == 0)
				{
					if (!StraightCallReadyForShot())
					{
						ClearLocalCueAim();
						SpeakString("Please select the ball and pocket first");
						return;
					}
					else
					{
						if (UISettings.selectionMode == 1 && UISettings.computer && UINavigation.currentplayer == 2)
						{
							return;
						}
						if (OnlineBlocksCueInput())
							return;
						cuestick.GetComponent<AudioSource>().volume = UISettings.volumeFX * (new Vector2(deltax, deltay).magnitude / 50);
						cuestick.GetComponent<AudioSource>().Play();
						shootingline.gameObject.GetComponent<Renderer>().enabled = false;
						shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;
						pushstick = true;
						CameraControl.cameraRotable = true;
						CameraControl.cameraZoom = true;
					}
				}
			}
			// Touch start while the camera is free: measures the distance from this ball to the
			// touch.
			if (Input.GetMouseButtonDown(0) && CameraControl.cameraRotable)
			{
				// touchDistance projects the touch onto a plane through this ball, so the distance
				// is measured at the ball's depth.
				touchdist = touchDistance(Input.GetTouch(0).position, base.transform.position);
				if (Ball_Spin_Straight.allstopped && Ball_Spin_Straight.pocketson && mynumber == 0 && !CameraControl.whitegrabbed && !UINavigation.finished && touchdist < 2.5f && (UISettings.selectionMode <= 1 || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)))
				{
					SpeakString("Please select the pocket first");
				}
				if (Ball_Spin_Straight.allstopped && mynumber == 0 && !CameraControl.whitegrabbed && !UINavigation.finished && touchdist < 2.5f && Ball_Spin_Straight.selectedball == 0 && (UISettings.selectionMode <= 1 || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)))
				{
					SpeakString("Please select the ball and pocket first");
				}
				// Aiming starts within 2.5 of the white ball with a single touch, the big spin
				// ball hidden, no message open and a full call.
				if (Input.touchCount == 1 && Ball_Spin_Straight.allstopped && !spinScript.bigSpinBall.activeSelf && mynumber == 0 && !CameraControl.whitegrabbed && !UINavigation.finished && touchdist < 2.5f && !UINavigation.messagenabler && StraightCallReadyForShot() && (UISettings.selectionMode <= 1 || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)))
				{
					CameraControl.cameraRotable = false;
					Stick_Control.showme = true;
					cuestick.transform.position = base.transform.position;
					shootingline.gameObject.GetComponent<Renderer>().enabled = true;
					shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = true;
					UINavigation.allowswap = true;
					shootpointer = base.transform.position;
				}
				// Object-ball selection needs a touch within 0.5 of this ball, and no other
				// unpocketed ball nearer to the touch.
				if (mynumber != 0 && !pocketed[mynumber] && Ball_Spin_Straight.selectedball == 0 && !CameraControl.whitegrabbed && !UINavigation.finished && touchdist < 0.5f && Ball_Spin_Straight.allstopped && (UISettings.selectionMode <= 1 || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)))
				{
					float tdist;
					tdist = touchdist;
					// Finds the smallest distance from the touch to any unpocketed numbered ball.
					// If that is still this ball's own distance, this ball wins; on an exact tie,
					// each tied ball passes.
					n = 1;
					while (n < 16)
					{
						if (!pocketed[n])
						{
							float dsplit;
							dsplit = touchDistance(Input.GetTouch(0).position, worldposition[n]);
							if (dsplit < tdist) { tdist = dsplit; }
						}
						n++;
					}
					// Touch selection also sets pocketson, so the next step is choosing a pocket.
					if (tdist == touchdist)
					{
						Ball_Spin_Straight.pocketson = true;
						StartCoroutine(SelectMe());
						if (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)
						{
							if (Mirror.NetworkServer.active || Mirror.NetworkClient.active)
								BilliardsStraightPoseSync.SendRemoteBallSelection(mynumber);
							else
								StartCoroutine(SendMsg("Ball selection from " + GUIQuabetix.username + " to " + GUIQuabetix.opponent + " Number " + mynumber.ToString()));
						}
					}
				}
			}
			// While the aim line is shown, the first touch drags the pointer just like
			// OnMouseDrag, with the same ×20 scale.
			if (Input.touchCount > 0 && shootingline.gameObject.GetComponent<Renderer>().enabled && mynumber == 0 && (UISettings.selectionMode == 0
				                                                               || (UISettings.selectionMode == 1 && ! UISettings.computer) || (UISettings.selectionMode == 1 && UISettings.computer && UISettings.myturn == UINavigation.currentplayer) || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)))
			{
				ballPos = Camera.main.WorldToViewportPoint(shootpointer);
				p = Camera.main.ScreenToWorldPoint(new Vector3(Input.GetTouch(0).position.x, Input.GetTouch(0).position.y, ballPos.z));
				shootpointer.x = p.x;
				shootpointer.y = 4.46013f;
				shootpointer.z = p.z;
				deltax = (shootpointer.x - base.transform.position.x) * 20;
				deltay = (shootpointer.z - base.transform.position.z) * 20;
				CueStickControl();
			}
		}
	}
	/// <summary>
	/// Sets lastDeltas to an empty array.
	/// </summary>
	public Ball_Control_Straight()
	{
		lastDeltas = new object[0];
	}
	/// <summary>
	/// Casts the screen point onto a plane through objectPos whose normal points from the world
	/// origin toward the camera. Returns Vector3.zero when the ray misses the plane.
	/// </summary>
	public virtual Vector3 touchPosition(Vector3 touchPos, Vector3 objectPos)
	{
		Ray mouseRay;
		mouseRay = Camera.main.ScreenPointToRay(touchPos);
		// Normalises the camera position to get the plane normal.
		Plane playerPlane = new Plane(Camera.main.gameObject.transform.position / Camera.main.gameObject.transform.position.magnitude, objectPos);
		float hitdist;
		hitdist = 0;
		Vector3 targetPoint;
		targetPoint = Vector3.zero;
		if (playerPlane.Raycast(mouseRay, out hitdist))
		{
			targetPoint = mouseRay.GetPoint(hitdist);
		}
		return targetPoint;
	}
	/// <summary>
	/// Distance from objectPos to the touch's plane hit. On a miss, this is its distance from the
	/// world origin.
	/// </summary>
	public virtual float touchDistance(Vector3 touchPos, Vector3 objectPos)
	{
		Vector3 tp;
		tp = touchPosition(touchPos, objectPos);
		return (objectPos - tp).magnitude;
	}
	/// <summary>
	/// Plans and plays the computer's shot: scans aim directions for each object ball, tests fans
	/// of power and angle for one that pockets a ball, keeps the plan with the fewest contacts,
	/// calls the ball and pocket, animates the cue and fires.
	/// </summary>
	public virtual IEnumerator ComputerShot()
	{
		int lowerpocket = 0;
		int lowerball = 0;
		int selpos = 0;
		float dx = 0;
		float dy = 0;
		int i = 0;
		computingshot = true;
		Vector3 grabpoint;
		Vector3 grabpoint1;
		Vector3 grabpoint2;
		grabpoint = Vector3.zero;
		grabpoint1 = Vector3.zero;
		grabpoint2 = Vector3.zero;
		// Waits two frames before planning.
		yield return null;
		yield return null;
		computershot = true;
		// Opening shot after a restart or rerack: aims at ball 8 with power 200. Delta points from
		// ball 8 to the white ball, and the shot goes the other way, into ball 8.
		if (kitchenstart || reracked)
		{
			Vector3 vv;
			vv = (transform.position - worldposition[8]).normalized * 200;
			deltax = vv.x;
			deltay = vv.z;
		}
		else
		{
			int lowerbounce;
			float lowerdeltax;
			float lowerdeltay;
			// lowerbounce holds the fewest contacts seen. Any candidate with up to 100 contacts
			// can replace the start value.
			lowerbounce = 100;
			lowerdeltax = 0;
			lowerdeltay = 0;
			int pocket;
			pocket = 0;
			// Tries every unpocketed ball as target, waiting a frame per target.
			m = 1;
			while (m < 16)
			{
				if (!pocketed[m])
				{
					yield return null;
					targetball = m;
					int maxrays;
					// Scan: 2000 unit directions, about 0.18° apart, each traced with force 150 in
					// scan mode.
					maxrays = 2000;
					float[] distances;
					distances = new float[maxrays];
					float[] xs;
					xs = new float[maxrays];
					float[] ys;
					ys = new float[maxrays];
					scanmode = true;
					n = 0;
					while (n < maxrays)
					{
						float xyan;
						// Each entry costs its cushion count when the trace's first ball is the
						// target, otherwise 100.
						xyan = n * 2 * Mathf.PI / maxrays;
						deltax = Mathf.Cos(xyan);
						deltay = Mathf.Sin(xyan);
						firstHit = 0;
						allHits = 0;
						cushionsHit = 0;
						drawcalls = 0;
						DrawTrajectories(transform.position, new Vector3(deltax, 0, deltay), 150, 0);
						// Unlike the shot traces later, this scan traces along +delta, not -delta.
						if (firstHit == targetball)
						{
							distances[n] = cushionsHit;
						}
						else
						{
							distances[n] = 100;
						}
						xs[n] = deltax;
						ys[n] = deltay;
						n++;
					}
					int ms;
					// ms becomes the lowest cost found, starting from 200.
					ms = 200;
					n = 0;
					while (n < maxrays)
					{
						if (distances[n] < ms)
						{
							ms = (int)distances[n];
						}
						n++;
					}
					int[] dc;
					dc = new int[maxrays];
					n = 0;
					while (n < maxrays)
					{
						// dc counts runs of consecutive directions at the lowest cost, when that
						// cost is under 20. Each entry is the current run length.
						if (distances[n] == ms && distances[n] < 20)
						{
							if (n == 0)
							{
								dc[n] = 1;
							}
							else
							{
								dc[n] = dc[n - 1] + 1;
							}
						}
						n++;
					}
					int maxdc;
					maxdc = 0;
					n = 0;
					while (n < maxrays)
					{
						if (dc[n] > maxdc)
						{
							maxdc = dc[n];
						}
						n++;
					}
					// Aims at the middle of the longest run. Integer maxdc/2 is used, so a 7-long
					// run ending at 120 gives 120 - 3 = 117.
					if (maxdc > 0)
					{
						n = 0;
						while (n < maxrays)
						{
							if (dc[n] == maxdc)
							{
								selpos = (int)(n - Mathf.Round(maxdc / 2));
							}
							n++;
						}
						// Negated because shots travel opposite to delta.
						deltax = -xs[selpos];
						deltay = -ys[selpos];
					}
					Vector3 trgball;
					trgball = worldposition[targetball];
					// Cost 0 means a direct hit is possible, so it aims centre to centre from the
					// white ball to the target. Otherwise it keeps the chosen scan direction. If
					// no run was found, deltax and deltay still hold the last scanned direction.
					if (ms == 0)
					{
						dx = transform.position.x - trgball.x;
						dy = transform.position.z - trgball.z;
					}
					else
					{
						dx = deltax;
						dy = deltay;
					}
					scanmode = false;
					// Power levels 25, 50, … 200. The first level that finds a pot ends the loop.
					for (i = 25; i < 210; i += 25)
					{
						deltax = dx;
						deltay = dy;
						grabpoint = new Vector3(deltax, 0, deltay);
						Vector3 grabnormal;
						// grabpoint1 and grabpoint2 lie 45° each side of the base aim at length i.
						// The fan of 100 samples slerps between them.
						grabnormal = Vector3.Cross(grabpoint, new Vector3(0, 1, 0)).normalized;
						grabpoint1 = (grabpoint + grabnormal).normalized * i;
						grabpoint2 = (grabpoint - grabnormal).normalized * i;
						float[] nxs;
						nxs = new float[100];
						float[] nys;
						nys = new float[100];
						int[] candb;
						candb = new int[100];
						int[] candp;
						candp = new int[100];
						// The first sample traces the unscaled base aim. After each trace, the
						// next sample is interpolated at n*0.01.
						n = 0;
						while (n < 100)
						{
							deltax = grabpoint.x;
							deltay = grabpoint.z;
							hitCount = 0;
							firstHit = 0;
							drawcalls = 0;
							// hitCount stays 0 unless a ball that was reached through the target
							// enters a pocket detector.
							DrawTrajectories(transform.position, new Vector3(-deltax, 0, -deltay).normalized, new Vector2(deltax, deltay).magnitude * 0.4f, 0);
							// candb stores the number of the potted ball and candp stores its
							// pocket. A zero means a miss.
							if (hitCount > 0)
							{
								nxs[n] = deltax;
								nys[n] = deltay;
								candb[n] = hitCount;
								candp[n] = targetpocket;
							}
							else
							{
								candb[n] = 0;
							}
							grabpoint = Vector3.Slerp(grabpoint1, grabpoint2, n * 0.01f);
							n++;
						}
						// maxdc is the highest potted ball number in the fan. Only samples that
						// pot that ball form the runs below.
						maxdc = 0;
						n = 0;
						while (n < 100)
						{
							if (candb[n] > maxdc)
							{
								maxdc = candb[n];
							}
							n++;
						}
						int[] hits;
						hits = new int[100];
						n = 0;
						while (n < 100)
						{
							hits[n] = 0;
							if (candb[n] == maxdc && candb[n] > 0)
							{
								if (n == 0)
								{
									hits[n] = 1;
								}
								else
								{
									hits[n] = hits[n - 1] + 1;
								}
							}
							n++;
						}
						int maxh;
						maxh = 0;
						n = 0;
						while (n < 100)
						{
							if (hits[n] > maxh)
							{
								maxh = hits[n];
							}
							n++;
						}
						// The random default is only used when no run exists, and in that case it
						// is not applied.
						selpos = UnityEngine.Random.Range(25, 75);
						if (maxh > 0)
						{
							n = 0;
							while (n < 100)
							{
								if (hits[n] == maxh)
								{
									// Middle of the longest run, using integer division as above.
									selpos = (int)(n - Mathf.Round(maxh / 2));
								}
								n++;
							}
							deltax = nxs[selpos];
							deltay = nys[selpos];
							pocket = candp[selpos];
							// Setting i to 2000 stops the power loop, and the later test i >= 2000
							// tells that a plan was found.
							i = 2000;
						}

					} // end for loop
					// Re-traces the chosen shot to count its ball and cushion contacts. With <=, a
					// later target replaces an earlier one on a tie.
					if (i >= 2000)
					{
						allHits = 0;
						hitCount = 0;
						drawcalls = 0;
						DrawTrajectories(transform.position, new Vector3(-deltax, 0, -deltay).normalized, new Vector2(deltax, deltay).magnitude * 0.4f, 0);
						// Keeps the plan with the fewest contacts, together with its pocket,
						// potted ball and target.
						if (allHits <= lowerbounce)
						{
							lowerbounce = allHits;
							lowerdeltax = deltax;
							lowerdeltay = deltay;
							lowerpocket = pocket;
                            balltopocket = hitCount;
                            lowerball = targetball;
						}
					}
				}
				m++;
			}  // end for targetball
			// No plan at all: shoots whatever delta is left at a quarter of its strength.
			if (lowerdeltax == 0.0f && lowerdeltay == 0.0f)
			{
				deltax *= 0.25f;
				deltay *= 0.25f;
			}
			else
			{

				deltax = lowerdeltax;
				deltay = lowerdeltay;
			}
		}
		// The called ball must be 1 to 15 and still on the table. Otherwise the best target is
		// used, or failing that a random unpocketed ball.
		if (balltopocket < 1 || balltopocket > 15 || pocketed[balltopocket])
		{
			if (lowerball > 0 && !pocketed[lowerball])
			{
				balltopocket = lowerball;
			}
			else
			{
				// Integer Range(1, 16) returns 1 to 15. It waits a frame per retry until it lands
				// on an unpocketed ball.
				balltopocket = UnityEngine.Random.Range(1, 16);
				while (pocketed[balltopocket])
				{
					balltopocket = UnityEngine.Random.Range(1, 16);
					yield return null;
				}
			}
		}
		// Pockets are numbered 1 to 6. Range(1, 7) picks one when the plan gave no valid pocket.
		if (lowerpocket < 1 || lowerpocket > 6)
		{
			lowerpocket = UnityEngine.Random.Range(1, 7);
		}
		// LateUpdate on the matching ball plays the selection. One second later the pocket is
		// called through Pocket_Selector.
		remoteselection = balltopocket;
		yield return new WaitForSeconds(1);

		Pocket_Selector.remoteselection = lowerpocket;
		yield return new WaitForSeconds(1);
		float dxor;
		float dyor;
		// Keeps the planned vector while the cue animation overwrites deltax and deltay.
		dxor = deltax;
		dyor = deltay;
		Stick_Control.showme = true;
		cuestick.transform.position = transform.position;
		ballx = Screen.width * ballposition[mynumber].x;
		bally = Screen.height * ballposition[mynumber].y;
		shootingline.gameObject.GetComponent<Renderer>().enabled = true;
		shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = true;
		UINavigation.allowswap = true;
		shootpointer = transform.position;
		// Animates the cue from 1% to the planned vector over 50 frames; the shot fires with the
		// last value drawn, the planned one. CueStickControl still clamps it to 210.
		deltax = dxor * 0.01f;
		deltay = dyor * 0.01f;
		grabpoint1 = new Vector3(deltax, 0, deltay);
		grabpoint = grabpoint1;
		grabpoint2 = new Vector3(dxor, 0, dyor);
		for (n = 0; n < 50; n++)
		{
			deltax = grabpoint.x;
			deltay = grabpoint.z;
			CueStickControl();
			// Slerp grows both angle and length. t reaches 1 at n = 48 and is clamped after that,
			// so the final frames draw the full vector.
			grabpoint = Vector3.Slerp(grabpoint1, grabpoint2, (n + 1) * (1f / 49));
			yield return null;
		}
		// After a short pause it fires exactly as a user release does.
		yield return new WaitForSeconds(0.2f);
		if (UINavigation.directcamera)
			UINavigation.swapcam = true;
		UINavigation.allowswap = false;
		cuestick.GetComponent<AudioSource>().volume = UISettings.volumeFX * (new Vector2(deltax, deltay).magnitude / 50);
		cuestick.GetComponent<AudioSource>().Play();
		shootingline.gameObject.GetComponent<Renderer>().enabled = false;
		shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;
		pushstick = true;
		computingshot = false;
	}
	/// <summary>
	/// Predicts a shot without drawing it. Traces the ball's path recursively through ball contacts
	/// and cushion bounces, spending force as distance, and records results in firstHit, allHits,
	/// cushionsHit, hitCount and targetpocket. ballNumber is the ball being traced, and 0 means the
	/// white ball.
	/// </summary>
	public virtual void DrawTrajectories(Vector3 ball1pos, Vector3 dir1, float force1, int ballNumber)
	{
		float m;
		m = 0;
		RaycastHit hit;
		hit = default(RaycastHit);
		RaycastHit hit1;
		hit1 = default(RaycastHit);
		RaycastHit hit2;
		hit2 = default(RaycastHit);
		Vector3 vec;
		vec = default(Vector3);
		Vector3 rdir;
		rdir = default(Vector3);
		// One budget per trace: callers reset drawcalls, and calls past 50 stop.
		drawcalls++;
		if (drawcalls > 50)
		{
			return;
		}
		Vector3 tdir;
		// tdir is half a unit to the side of the direction. Two side rays at ±tdir and a centre
		// ray 0.5 longer stand in for the ball's width.
		tdir = Vector3.Cross(dir1, new Vector3(0, 1, 0)).normalized * 0.50f;
		bool hash;
		bool hash1;
		bool hash2;
		hash = false;
		hash1 = false;
		hash2 = false;
		if (force1 > 0)
		{
			// Central line
			hash = Physics.Raycast(ball1pos, dir1, out hit, force1 + (500 * 0.001f));
			// Left line
			hash1 = Physics.Raycast(ball1pos + tdir, dir1, out hit1, force1);
			// Right line
			hash2 = Physics.Raycast(ball1pos - tdir, dir1, out hit2, force1);
		}
		if (hash | hash1 | hash2)
		{
			string name;
			name = "";
			// The centre hit counts only when neither side ray hits. A single side hit wins, and
			// with both sides hitting the nearer one wins.
			if (hash && !hash1 && !hash2)
			{
				vec = hit.transform.position;
				name = hit.transform.name;
			};
			if (hash1 && !hash2)
			{
				vec = hit1.transform.position;
				name = hit1.transform.name;
			};
			if (!hash1 & hash2)
			{
				vec = hit2.transform.position;
				name = hit2.transform.name;
			};
			// Uses & and | as plain boolean tests here.
			if (hash1 & hash2)
			{
				if (hit1.distance < hit2.distance)
				{
					vec = hit1.transform.position;
					name = hit1.transform.name;
				}
				else
				{
					vec = hit2.transform.position;
					name = hit2.transform.name;
				};
			};
			// Contact with a numbered ball. A ray hitting "Ball 0" falls to the else branch,
			// matches no cushion or pocket name, and ends the trace.
			if (name.Contains("Ball") && name != "Ball 0")
			{
				allHits++;
				// vec is the point of collision - here we can use score
				int hitball;
				// Parses N from the name "Ball N".
				hitball = int.Parse(name.Replace("Ball ", ""));
				if (firstHit == 0)
				{
					firstHit = hitball;
				}
				// Scan mode only needs the first ball, so the trace stops here.
				if (scanmode)
				{
					return;
				}
				// x and z are the hit ball's centre relative to the start. m is the path slope
				// z/x, nudged to avoid dividing by zero.
				float x;
				x = vec.x - ball1pos.x;
				float z;
				z = vec.z - ball1pos.z;
				if (dir1.x == 0)
				{
					dir1.x = 0.00000000001f;
				}
				m = dir1.z / dir1.x;
				float tx;
				// Finds the points on the line z = m·x at distance 1 from the hit centre: (1+m²)t²
				// - (2x+2zm)t + (x²+z²-1) = 0, solved with the quadratic formula for the two roots
				// tx and ty.
				tx = (2 * x + 2 * z * m + Mathf.Sqrt(((2 * x + 2 * z * m) * (2 * x + 2 * z * m)) - (4 * (1 + m * m) * ((x * x) + (z * z) - 1)))) / (2 + 2 * m * m);
				float ty;
				ty = (2 * x + 2 * z * m - Mathf.Sqrt(((2 * x + 2 * z * m) * (2 * x + 2 * z * m)) - (4 * (1 + m * m) * ((x * x) + (z * z) - 1)))) / (2 + 2 * m * m);
				// Real roots exist only when the path passes within 1 of the hit centre. Otherwise
				// nothing further is traced for this branch.
				if (((2 * x + 2 * z * m) * (2 * x + 2 * z * m)) > 4 * (1 + m * m) * ((x * x) + (z * z) - 1))
				{
					float ftz;
					ftz = m * tx;
					float fty;
					fty = m * ty;
					// Takes the root nearer the start, with 0.1 added to the second root's
					// components before comparing, as the contact point of the traced ball's
					// centre.
					if (new Vector3(tx, 0, ftz).magnitude < new Vector3(ty + 0.1f, 0, fty + 0.1f).magnitude)
					{
						// the shortest
						rdir = new Vector3(tx, 0, ftz);
					}
					else
					{
						rdir = new Vector3(ty + 0.1f, 0, fty + 0.1f);
					}
					// Cut angle required (Vector3)diff angle from ball1pos to rdir
					Vector3 centerball;
					Vector3 contactballangle;
					// centerball is the traced ball at contact. The hit ball moves along the line
					// from there through its centre.
					centerball = ball1pos + rdir;
					contactballangle = vec - centerball;
					float centangle;
					float contactang;
					float diffangle;
					// diffangle is the cut angle between the path and that line. For a full hit it
					// is 0, so the hit ball gets the whole remaining force and the traced ball
					// gets none.
					centangle = Mathf.Atan2(dir1.x, dir1.z);
					contactang = Mathf.Atan2(contactballangle.x, contactballangle.z);
					diffangle = centangle - contactang;
					// General formula --> To the centerball
					float newforce;
					// Remaining force is what is left after travelling to contact.
					newforce = force1 - (rdir.magnitude);
					// The hit ball continues with |cos| of the force and is tagged with its own
					// number, so a later pocket hit credits that ball.
					DrawTrajectories(vec, contactballangle.normalized, Mathf.Abs(newforce * Mathf.Cos(diffangle)), hitball);
					// To the normal of centerball
					Vector3 normalvector;
					// The traced ball goes along the tangent with |sin| of the force and keeps its
					// number.
					normalvector = Vector3.Cross(contactballangle, new Vector3(0, 1, 0)).normalized;
					DrawTrajectories(centerball, (normalvector * -Mathf.Sin(diffangle)).normalized, Mathf.Abs(newforce * Mathf.Sin(diffangle)), ballNumber);
					return;
				}
			} // end of ball collision
			else
			{
				// Banda5 and Banda2 are the cushions at x = -12.5 and x = 12.5. The path meets x
				// there, z follows from the slope, and x is reflected.
				if (name == "Banda5" || name == "Banda2")
				{
					cushionsHit++;
					allHits++;
					if (name == "Banda5") { vec.x = -12.5f; } else { vec.x = 12.5f; };
					vec.y = ball1pos.y;
					if (dir1.x == 0) { dir1.x = 0.00000000001f; };
					m = dir1.z / dir1.x;
					// z at the cushion comes from the slope. For example, a start at (10, 0)
					// heading along (1, 1) meets x = 12.5 at z = 2.5.
					vec.z = ball1pos.z + (vec.x - ball1pos.x) * m;
					Vector3 dirrev;
					dirrev = new Vector3(-dir1.x, 0, dir1.z);
					float newforce;
					newforce = force1 - Vector3.Distance(vec, ball1pos);
					DrawTrajectories(vec, dirrev, newforce, ballNumber);
				}
				// Banda1, Banda6, Banda3 and Banda4 are the cushions at z = 6 and z = -6. z is
				// reflected, and force drops by the distance travelled.
				if (name == "Banda1" || name == "Banda3" || name == "Banda4" || name == "Banda6")
				{
					cushionsHit++;
					allHits++;
					if (name == "Banda3" || name == "Banda4") { vec.z = -6.0f; } else { vec.z = 6.0f; };
					vec.y = ball1pos.y;
					if (dir1.z == 0) { dir1.z = 0.00000000001f; };
					m = dir1.x / dir1.z;
					vec.x = ball1pos.x + (vec.z - ball1pos.z) * m;
					Vector3 dirrev;
					dirrev = new Vector3(dir1.x, 0, -dir1.z);
					float newforce;
					newforce = force1 - Vector3.Distance(vec, ball1pos);
					DrawTrajectories(vec, dirrev, newforce, ballNumber);
				}
				// A pocket hit counts only for a numbered ball reached through the target. The
				// pocket number is the name's suffix, so "Detector3" gives 3.
				if (name.Contains("Detector") && ballNumber != 0 && firstHit == targetball)
				{
					hitCount = ballNumber;
					targetpocket = int.Parse(name.Replace("Detector", ""));
				}
				if (name.Contains("Selector") && ballNumber != 0 && firstHit == targetball)
				{
					hitCount = ballNumber;
					targetpocket = int.Parse(name.Replace("Selector", ""));
				}
				// ************* END cushion strike**************
			} // end pocket/ball
		} // end of any colission raycast
	}
	/// <summary>
	/// Places the white ball in hand for the computer: a fixed spot in the kitchen, otherwise 2
	/// units behind the ball nearest a clear pocket, on the line from pocket to ball. It then frees
	/// the hand so ComputerShot can start.
	/// </summary>
	public virtual IEnumerator RelocateBall()
	{
		RaycastHit hit;
		hit = default(RaycastHit);
		relocating = true;
		yield return null;
		yield return null;
		// In the kitchen the white ball goes to the fixed spot (-7.35, 4.47, 0).
		if (kitchenstart)
		{
			transform.position = new Vector3(-7.35f, 4.47f, 0f);
		}
		else
		{
			Vector3[] detectors;
			detectors = new Vector3[6];
			// The six pockets are found by the names Detector1 to Detector6.
			detectors[0] = GameObject.Find("Detector1").transform.position;
			detectors[1] = GameObject.Find("Detector2").transform.position;
			detectors[2] = GameObject.Find("Detector3").transform.position;
			detectors[3] = GameObject.Find("Detector4").transform.position;
			detectors[4] = GameObject.Find("Detector5").transform.position;
			detectors[5] = GameObject.Find("Detector6").transform.position;
			float dballs;
			dballs = 100;
			targetball = 16;
			Vector3 detarget;
			detarget = detectors[0];
			// Target Ball
			m = 1;
			Vector3 shdir;
			shdir = Vector3.zero;
			// For each unpocketed ball, picks a pocket: a detector no farther than the current
			// choice, with a raycast from the ball whose first hit is a Detector, is adopted.
			while (m < 16)
			{
				if (!pocketed[m])
				{
					// Target Detector
					Vector3 shdet;
					shdet = detectors[0];
					n = 0;
					while (n < 6)
					{
						if (Vector3.Distance(worldposition[m], detectors[n]) <= Vector3.Distance(worldposition[m], shdet))
						{
							shdir = detectors[n] - worldposition[m];
							if (Physics.Raycast(worldposition[m], shdir, out hit, 200))
							{
								if (hit.transform.name.Contains("Detector"))
								{
									shdet = detectors[n];
								}
								else
								{
									// If the ray to detector 0 is blocked, detector 1 becomes the
									// choice without a check.
									if (n == 0)
									{
										shdet = detectors[1];
									}
								}
							}
						}
						n++;
					}
					// The ball with the shortest distance to its pocket becomes the target,
					// provided that distance is under 100.
					if (Vector3.Distance(worldposition[m], shdet) < dballs)
					{
						dballs = Vector3.Distance(worldposition[m], shdet);
						targetball = m;
						detarget = shdet;
					}
				}
				m++;
			}
			// No target found: the highest-numbered unpocketed ball becomes the target, and its
			// pocket is chosen the same way.
			if (targetball == 16)
			{
				m = 1;
				while (m < 16)
				{
					if (!pocketed[m])
					{
						targetball = m;
					}
					m++;
				}
				n = 0;
				while (n < 6)
				{
					if (Vector3.Distance(worldposition[targetball], detectors[n]) <= Vector3.Distance(worldposition[targetball], detarget))
					{
						shdir = detectors[n] - worldposition[targetball];
						if (Physics.Raycast(worldposition[targetball], shdir, out hit, 200))
						{
							if (hit.transform.name.Contains("Detector"))
							{
								detarget = detectors[n];
							}
							else
							{
								if (n == 0)
								{
									detarget = detectors[1];
								}
							}
						}
					}
					n++;
				}
			}
			// The white ball goes 2 units behind the target, opposite the pocket. For example, a
			// ball at (4, 0) with a pocket at (12, 6) puts it at (2.4, -1.2).
			shdir = detarget - worldposition[targetball];
			// The limits that follow match the drag limits, except that z stops at 5.9 here.
			transform.position = worldposition[targetball] - shdir.normalized * 2;
			// Walls
			if (transform.position.z > 5.9f)
			{
				Vector3 limited;
				limited = transform.position; limited.z = 5.9f; transform.position = limited;
			}
			if (transform.position.z < -5.98f)
			{
				Vector3 limited;
				limited = transform.position; limited.z = -5.98f; transform.position = limited;
			}
			if (transform.position.x > 12.5f)
			{
				Vector3 limited;
				limited = transform.position; limited.x = 12.5f; transform.position = limited;
			}
			if (transform.position.x < -12.5f)
			{
				Vector3 limited;
				limited = transform.position; limited.x = -12.5f; transform.position = limited;
			}
			if (transform.position.x < -11)
			{
				if ((transform.position - new Vector3(-6, 4.47f, 0)).magnitude > 8)
				{
					transform.position = ((transform.position - new Vector3(-6, 4.47f, 0)).normalized * 8) + new Vector3(-6, 4.47f, 0);
				}
			}
			if (transform.position.x > 11)
			{
				if ((transform.position - new Vector3(6, 4.47f, 0)).magnitude > 8)
				{
					transform.position = ((transform.position - new Vector3(6, 4.47f, 0)).normalized * 8) + new Vector3(6, 4.47f, 0);
				}
			}
			// Same overlap walk as in Update and Respotwhite, finished within this frame.
			Collider[] ncolls;
			bool ninc;
			ncolls = Physics.OverlapSphere(transform.position, 0.5f);
			ninc = false;
			while (!ninc && (ncolls.Length > 1 || (ncolls.Length == 1 && ncolls[0].name != transform.name)))
			{
				if (transform.position.x > 0.5f)
				{
					Vector3 newpos;
					newpos = transform.position; newpos.x = transform.position.x - 0.01f; transform.position = newpos;
				}
				if (transform.position.x < -0.5f)
				{
					Vector3 newpos;
					newpos = transform.position; newpos.x = transform.position.x + 0.01f; transform.position = newpos;
				}
				if (transform.position.x <= 0.5f && transform.position.x >= -0.5f)
				{
					if (transform.position.z > 0.5f)
					{
						Vector3 newpos;
						newpos = transform.position; newpos.z = transform.position.z - 0.01f; transform.position = newpos;
					}
					if (transform.position.z < -0.5f)
					{
						Vector3 newpos;
						newpos = transform.position; newpos.z = transform.position.z + 0.01f; transform.position = newpos;
					}
					if (transform.position.z <= 0.5f && transform.position.z >= -0.5f)
					{
						Vector3 newpos;
						newpos = transform.position; newpos.x = transform.position.x - 2f; transform.position = newpos;
						ninc = true;
					}
				}
				ncolls = Physics.OverlapSphere(transform.position, 0.5f);
			}

		} // end of ELSE isn't kitchen

		// Publishes the new spot and stops the ball.
		worldposition[mynumber] = transform.position;
		transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0, 0, 0);
		transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0, 0, 0);
		// Releasing the hand lets Update start ComputerShot on the next frame.
		CameraControl.whitegrabbed = false;
		relocating = false;
	}
	/// <summary>
	/// Draws the aim preview: sphere-casts the path, then passes segments and colours to
	/// traj.DrawTsRay, following ball contacts one step and cushion bounces recursively until the
	/// force runs out. It shares hitCount with the computer search.
	/// </summary>
	public virtual void GameTrajectories(Vector3 ball1pos, Vector3 dir1, float force1)
	{
		float m;
		m = 0;
		Vector3 vec;
		vec = default(Vector3);
		Vector3 detarc;
		detarc = default(Vector3);
		// Draws nothing while any ball is moving or when the force is spent, which ends the
		// recursion.
		if (force1 > 0 && Ball_Spin_Straight.allstopped)
		{
			RaycastHit[] hits = null;
			// Casts a 0.5-radius sphere, half a unit beyond the force length, and collects every
			// hit along the path.
			hits = Physics.SphereCastAll(ball1pos, 0.5f, dir1, force1 + 0.5f);
			if (hits.Length != 0)
			{
				string name;
				name = "";
				float mdist;
				mdist = 1000;
				n = 0;
				while (n < hits.Length)
				{
					//if the vec is lower than previous, position of the collider is lower
					//and the collided object is not the white ball and not the Losa.
					if (hits[n].distance < mdist && hits[n].transform.name != "Ball 0" && hits[n].transform.name != "Losa")
					{
						// Keeps the nearest hit, ignoring the white ball and the object named
						// "Losa".
						vec = hits[n].transform.position;
						name = hits[n].transform.name;
						// detarc mirrors the hit object's centre through the contact point. For
						// two balls of equal size, that is the moving ball's centre at contact.
						detarc = vec - ((vec - hits[n].point) * 2);
						mdist = hits[n].distance;
					}
					n++;
				}
				// No usable hit, or a pocket detector, draws the full path in green.
				if (mdist == 1000 || name.Contains("Detector"))
				{
					traj.DrawTsRay(ball1pos, dir1 * force1, Color.green);
				}
				// Ball hit: draws the object-ball path and the cue-ball tangent in white, and the
				// approach in red, then stops.
				if (name.Contains("Ball") && name != "Ball 0")
				{
					// vec is the point of collision - here we can use score
					hitCount++;
					// Collision
					Vector3 nvec;
					// nvec runs from the contact centre to the hit ball's centre. Its length is
					// twice the contact offset, not a unit length.
					nvec = vec - detarc;
					float centangle;
					float contactang;
					float diffangle;
					centangle = Mathf.Atan2(dir1.x, dir1.z);
					contactang = Mathf.Atan2(nvec.x, nvec.z);
					diffangle = centangle - contactang;
					float newforce;
					// Remaining force is what is left after travelling to the contact point.
					newforce = force1 - (detarc - ball1pos).magnitude;
					traj.DrawTsRay(vec, nvec * newforce * Mathf.Cos(diffangle), Color.white);
					Vector3 normalvector;
					normalvector = Vector3.Cross(nvec, new Vector3(0, 1, 0)).normalized;
					traj.DrawTsRay(detarc, normalvector * newforce * -Mathf.Sin(diffangle), Color.white);
					traj.DrawTsRay(ball1pos, detarc - ball1pos, Color.red);
					return;
				}
				else
				{
					// Cushions at x = ∓12.5: draws the red segment to the bounce point, then
					// continues from there with x reflected.
					if (name == "Banda5" || name == "Banda2")
					{
						hitCount++;
						if (name == "Banda5")
						{
							vec.x = -12.5f;
						}
						else
						{
							vec.x = 12.5f;
						}
						vec.y = ball1pos.y;
						if (dir1.x == 0)
						{
							dir1.x = 0.00000000001f;
						}
						m = dir1.z / dir1.x;
						vec.z = ball1pos.z + (vec.x - ball1pos.x) * m;
						Vector3 dirrev;
						dirrev = new Vector3(-dir1.x, 0, dir1.z);
						float newforce;
						newforce = force1 - Vector3.Distance(vec, ball1pos);
						traj.DrawTsRay(ball1pos, vec - ball1pos, Color.red);
						GameTrajectories(vec, dirrev, newforce);
					}
					// Cushions at z = ∓5.99: the same bounce, with z reflected.
					if (name == "Banda1" || name == "Banda3" || name == "Banda4" || name == "Banda6")
					{
						hitCount++;
						if (name == "Banda3" || name == "Banda4")
						{
							vec.z = -5.990000f;
						}
						else { vec.z = 5.990000f; };
						vec.y = ball1pos.y;
						if (dir1.z == 0) { dir1.z = 0.00000000001f; };
						m = dir1.x / dir1.z;
						vec.x = ball1pos.x + (vec.z - ball1pos.z) * m;
						Vector3 dirrev;
						dirrev = new Vector3(dir1.x, 0, -dir1.z);
						float newforce;
						newforce = force1 - Vector3.Distance(vec, ball1pos);
						traj.DrawTsRay(ball1pos, vec - ball1pos, Color.red);
						GameTrajectories(vec, dirrev, newforce);
						return;
					}
				} // end pocket/ball

			}
			else
			{
				// The cast hit nothing, so the full path is drawn in green.
				traj.DrawTsRay(ball1pos, dir1 * force1, Color.green);
			}
		}
	}
}
