/*
 * Runs every ball of an 8-ball table: each instance, told apart by mynumber 0–15, watches its own
 * motion, pocketing and collisions. The cue ball (mynumber 0) also handles aiming, the cue strike,
 * ball-in-hand placement, the computer opponent and the rules check at the end of each shot.
 * Instances share state through static arrays indexed by ball number (pocketed, ballmotion,
 * worldposition) and through static flags on UINavigation, UISettings, CameraControl and
 * Ball_Spin_8Ball. A shot goes from pointer-down (aim line shown), through drag (deltax/deltay and
 * CueStickControl) and release (BeginCueShotIfPowerfulEnough sets pushstick), to Update (stick
 * animation and velocity). OnCollisionEnter then records the first contact, and LateUpdate scores
 * pockets and settles the turn once every ball has stopped. In online mode (selectionMode 2) each
 * outcome is also sent through Billiards8BallPoseSync, and OnlineBlocksCueInput decides whether
 * local gestures count.
 */
using UnityEngine;
using System.Collections;
using Mirror;
using Billiards.Networking;

/// <summary>
/// One instance sits on each ball, and mynumber picks its slot in the shared static arrays. Slot 0
/// is the cue ball, 8 the eight-ball, 1–7 the solids and 9–15 the stripes, as RecomputeAllInFlags
/// reads them.
/// </summary>
[System.Serializable]
public class Ball_Control_8Ball : MonoBehaviour
{
	/// <summary>
	/// Motion measure per ball number, written each LateUpdate by
	/// BallNumberRevealVisual.SampleMotion. During online playback it is forced to 10. A ball on
	/// the surface whose value drops below 1 has its velocities zeroed.
	/// </summary>
	public static float[] ballmotion;
	/// <summary>
	/// Rest position recorded in Start on a restart. rerack jitters around it, and Respotwhite puts
	/// the cue ball back here after a scratch.
	/// </summary>
	public Vector3 initpos;
	/// <summary>
	/// Set by a right-click in practice mode, which also turns the collider into a trigger so the
	/// ball can be dragged through others. It is cleared on button release, on dropping below y 4,
	/// or on touching a cushion.
	/// </summary>
	public bool ballGrabbed;
	public GameObject cuestick;
	public GameObject spinball;
	/// <summary>
	/// Aim vector on the table's x/z plane: the pointer's offset from the ball times 20.
	/// CueStickControl caps its length at 210, and the strike sends the ball along its negation.
	/// </summary>
	public float deltax;
	/// <summary>
	/// Z half of the aim vector; see deltax.
	/// </summary>
	public float deltay;
	/// <summary>
	/// Cue yaw in degrees, derived from deltax/deltay in CueStickControl.
	/// </summary>
	public float currentcueangle;
	public float currentxpos;
	/// <summary>
	/// Sixteen praise lines filled in Start; a pocketed ball that scores speaks one of them.
	/// </summary>
	public string[] phrases;
	public GameObject shootingline;
	public GameObject shootinglineEnd;
	/// <summary>
	/// Read as viewport fractions and multiplied by the screen size into ballx/bally when aiming
	/// begins; allocated with 16 slots in Start.
	/// </summary>
	public static Vector3[] ballposition;
	/// <summary>
	/// World position of each ball, written by that ball in every Update. The computer player reads
	/// it to pick targets and place the cue ball.
	/// </summary>
	public static Vector3[] worldposition;
	public GameObject stick;
	/// <summary>
	/// Speed of the cue-stick push animation: it grows by 0.2 per frame until the stick reaches the
	/// ball.
	/// </summary>
	public float stickvel;
	public float ballx;
	public float bally;
	/// <summary>
	/// Distance between a touch's point on the aiming plane and the cue ball; touches within 2.5
	/// start aiming.
	/// </summary>
	private float touchdist;
	/// <summary>
	/// Set when a shot is released and read by Update. Update animates the stick and only applies
	/// the strike on the cue ball, once all balls have stopped.
	/// </summary>
	public bool pushstick;
	/// <summary>
	/// Recursion budget for DrawTrajectories, reset before each top-level call; once it passes 50,
	/// further calls return at once.
	/// </summary>
	public static int drawcalls;
	/// <summary>
	/// Makes sure only one praise phrase is spoken per shot; it is reset when the cue strikes.
	/// </summary>
	public static bool goodShotSpoken;

	private Vector3 ballPos;
	private Vector3 p;
	private Quaternion temprotation;
	public int mynumber;
	/// <summary>
	/// Pocket flags indexed by ball number. LateUpdate sets a flag when a ball drops below y 4; it
	/// is cleared on a restart and, for the cue ball, on a respot.
	/// </summary>
	public static bool[] pocketed = new bool[16];
	private float velmult;
	private float tempanglex;
	private float tempangley;
	private float tempanglez;
	private float tempanglexy;
	private float angvelmult;
	private bool paused;
	/// <summary>
	/// Cue-ball snapshot taken while the aim line is visible and at the strike; the 'b' key in
	/// practice mode restores it.
	/// </summary>
	public Vector3 lastposition;
	public Quaternion lastrotation;
	/// <summary>
	/// Static counter starting at 30.
	/// </summary>
	public static int initrackcounter = 30;
	/// <summary>
	/// Cushions met by a simulated path in DrawTrajectories; the computer's direction scan wants
	/// this as low as possible.
	/// </summary>
	private int cushionsHit;
	/// <summary>
	/// Count of all balls and cushions met by a simulated path; ComputerShot keeps the candidate
	/// whose final path has the fewest.
	/// </summary>
	private int allHits;
	private float templine;
	/// <summary>
	/// First aim guess for the computer player: either the straight line to the target ball or the
	/// middle of the best scanned direction run.
	/// </summary>
	private float firstDeltax;
	private float firstDeltay;
	/// <summary>
	/// Trajectory drawer found by name in Start; GameTrajectories draws its preview rays through
	/// it.
	/// </summary>
	private TrajectoriesControl traj;
	/// <summary>
	/// When true, DrawTrajectories stops at the first ball it meets, so the direction scan only
	/// learns which ball comes first.
	/// </summary>
	private bool scanmode;
	/// <summary>
	/// Ball number the computer player is aiming at; RelocateBall uses 16 to mean no target has
	/// been found yet.
	/// </summary>
	private int targetball;
	/// <summary>
	/// First object ball a simulated path meets, or 0 if none. DrawTrajectories sets it to 16 when
	/// the simulated cue ball drops into a pocket, which stops any later credit.
	/// </summary>
	private int firstHit;
	private float tangle;
	/// <summary>
	/// Index picked from a scan or sweep array as the middle of the longest qualifying run.
	/// </summary>
	private int selpos;
	/// <summary>
	/// Loop counters kept on the instance and reused by several methods and coroutines.
	/// </summary>
	private int n;
	private int m;
	private int i;
	/// <summary>
	/// Empty object array created with the instance.
	/// </summary>
	private object[] lastDeltas = new object[0];
	/// <summary>
	/// Last ball-to-ball impact this ball took, as "name#speed"; CollisionInfo reads and clears it.
	/// </summary>
	private string collisioninfo = "";
	/// <summary>
	/// The allstopped value the cue ball saw on its previous LateUpdate. The end-of-shot logic runs
	/// only on the frame allstopped turns true while this is still false.
	/// </summary>
	public static bool prevmotion;
	/// <summary>
	/// True from the moment the computer starts planning a shot until the end-of-shot logic clears
	/// it; it keeps Update from starting another ComputerShot.
	/// </summary>
	public static bool computershot;
	/// <summary>
	/// Guards ComputerShot so only one planning coroutine runs at a time.
	/// </summary>
	private bool computingshot;
	public Material[] nonreflective;
	/// <summary>
	/// Holds the sum of the ball numbers a simulated path sends into pockets. Balls the computer
	/// may not pot are taken back out of the sum, and the cue ball dropping in zeroes it.
	/// </summary>
	private int hitCount;	// Used by the computer player
	/// <summary>
	/// Pocket number parsed from the last Detector or Selector name a counted ball reached.
	/// </summary>
	private int targetpocket;	// Used by the computer player
	/// <summary>
	/// True when ball in hand is limited to the break area, x ≤ -7. It is set on a restart and
	/// cleared by the strike or by a foul's ball in hand.
	/// </summary>
	public bool kitchenstart;
	/// <summary>
	/// World point under the pointer, pinned to the table height 4.46013; aiming measures
	/// deltax/deltay from it.
	/// </summary>
	private Vector3 shootpointer;
	/// <summary>
	/// Guards RelocateBall so only one placement coroutine runs at a time.
	/// </summary>
	private bool relocating;
	private Ball_Spin_8Ball spinScript;
	/// <summary>
	/// Number of the first ball the cue ball touched on this shot, reset to 0 at the strike. A
	/// value of 8 before the shooter's group is cleared makes the shot a foul.
	/// </summary>
	public static int firstHitBallNumber;
	/// <summary>
	/// These three fields belong to BallNumberRevealVisual.Tick, which receives and updates them by
	/// reference every frame.
	/// </summary>
	private Transform numberVisual;
	private Quaternion numberVisualSavedLocalRot;
	private bool numberRevealing;
	/// <summary>
	/// These four fields carry motion-sampling state between frames for
	/// BallNumberRevealVisual.SampleMotion, passed by reference.
	/// </summary>
	private Vector3 motionSamplePrevPos;
	private Quaternion motionSamplePrevRot;
	private bool motionSampleHasPrev;
	private float motionSampleHoldUntil;

	/// <summary>Dedicated server has no local cue seat (skip local input).</summary>
	private static bool DedicatedServerBlocksLocalInput()
	{
		// On a dedicated server no local player sits at the table, so Update and every input check
		// stop here.
		return BilliardsOnlineMode.IsDedicatedServer;
	}

	/// <summary>Online watchers, non-local players, or unseated joiners (dedicated) must not use local cue gestures.</summary>
	private static bool OnlineBlocksCueInput()
	{
		// The checks run in order and the first match decides. Dedicated server blocks; offline or
		// logged-out play never blocks; then seat and turn checks apply.
		if (DedicatedServerBlocksLocalInput())
		{
			return true;
		}

		// Practice, local and computer modes, and online play while not logged in, accept input
		// without further checks.
		if (UISettings.selectionMode != 2 || !GUIQuabetix.loggedin)
		{
			return false;
		}

		// An online session with no local human player at the table blocks input.
		if (!BilliardsOnlineMode.HasLocalHumanControl)
		{
			return true;
		}

		// A player who is not on turn may not aim.
		if (UISettings.myturn != UINavigation.currentplayer)
		{
			return true;
		}

		// While the cue ball is in hand, input passes here before the Mirror seat checks, so
		// placement can finish.
		if (CameraControl.whitegrabbed)
		{
			return false;
		}

		// Mirror clients only (not listen-host — that client is the authority and skipping seat gates
		// here can drop shots / motion-watch off cue-release RPCs while CmdReleaseCue is in flight).
		if (NetworkClient.active && !NetworkServer.active)
		{
			// With no pose-sync object yet, a pure client cannot prove it holds the seat, so input
			// is blocked.
			Billiards8BallPoseSync poseSync = Billiards8BallPoseSync.Instance;
			if (poseSync == null)
			{
				return true;
			}

			// On a dedicated server, a client's input stays blocked until its seat is locked.
			if (poseSync.ServerIsDedicated && !BilliardsOnlineMode.IsDedicatedSeatLocked)
			{
				return true;
			}

			// The final say on a pure client comes from the pose-sync object's own control check.
			if (!poseSync.LocalPlayerMayControl())
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Read-and-clear: returns the last recorded impact and empties the buffer, so a second call
	/// returns "" until the next collision.
	/// </summary>
	public virtual string CollisionInfo()
	{
		string ret = collisioninfo;
		collisioninfo = "";
		return ret;
	}

	/// <summary>
	/// Turns the aim vector into visuals: it caps power, rotates and pulls back the cue, stretches
	/// and colours the aim line, and in some modes draws the preview path. It is called on every
	/// drag or touch move and 50 times while the computer animates its aim.
	/// </summary>
	public virtual void  CueStickControl (){
		// Zoom stays off while the player aims; OnMouseUp turns it back on.
		CameraControl.cameraZoom =false;
        float modu;
        Color penewcolor;
        Vector2 entrada = new Vector2(deltax, deltay);
        float cociente;

        // Caps power at 210 by scaling both parts alike. For example, deltax 300, deltay 0 has
        // length 300, so cociente is about 1.43 and deltax becomes 210, keeping the direction.
        if(entrada.magnitude > 210){
            entrada = new Vector2(deltax, deltay);
            cociente = entrada.magnitude/210.0f;
            deltax = deltax/cociente;
            deltay = deltay/cociente;
        }

		// Atan2 takes x first, so the angle is measured from the +z axis; subtracting 90 lines the
		// cue model up. An aim of (210, 0) gives 90 − 90 = 0 degrees.
		currentcueangle = Mathf.Atan2(deltax,deltay) * Mathf.Rad2Deg - 90;
		cuestick.transform.eulerAngles = new Vector3(0,currentcueangle,0);

		
		entrada = new Vector2(deltax, deltay);
        modu = entrada.magnitude;

        // The stick pulls back in proportion to power: full power 210 puts it 4.2 units back, and
        // Update pushes it forward from there.
        stick.transform.localPosition = new Vector3(modu/50, 0, 0);
        // The aim line's length is power / 10, so 21 units at full power.
        shootingline.transform.localScale = new Vector3(modu / 10, shootingline.transform.localScale.y, shootingline.transform.localScale.z);
        // The end marker sits at the far end of the scaled line.
        shootinglineEnd.transform.localPosition = new Vector3(-shootingline.transform.localScale.x, shootinglineEnd.transform.localPosition.y, shootinglineEnd.transform.localPosition.z);

        ((MeshRenderer)shootingline.GetComponent("MeshRenderer")).material.color = penewcolor = new Color(modu / 210f, 1f - modu / 210f, .1f, .3f);
        ((MeshRenderer)shootinglineEnd.GetComponent("MeshRenderer")).material.color = penewcolor;
        // On the online shooter's client the line colour is sent on, so the other side shows the
        // same power colour. It runs from green at 0 to red at 210.
        if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin && UISettings.myturn == UINavigation.currentplayer)
        {
            Billiards8BallPoseSync.SendRemoteColor(penewcolor.r, penewcolor.g, penewcolor.b, penewcolor.a);
        }

		// The path preview shows only in practice or computer mode, with trajectories on, on
		// player 1's turn.
		if((UISettings.selectionMode <= 1) && (UISettings.trajectories == true) && (UINavigation.currentplayer ==1)){
		    // In two-player local mode with no computer, the preview is turned off.
		    if(UISettings.selectionMode == 1 && !UISettings.computer){ return; }
			// The ball travels opposite to the pull, hence the negated direction; the preview
			// length is half the power, at most 105.
			GameTrajectories(transform.position, new Vector3(-deltax,0,-deltay).normalized,modu*0.5f);  
		}
	}

    /// <summary>
    /// Keeps a ball from climbing above the table surface height each physics step; Update applies
    /// the same cap each frame.
    /// </summary>
    public virtual void FixedUpdate()
    {
        if (transform.position.y > 4.460135f) 
        {
            transform.position = new Vector3(transform.position.x, 4.46013f, transform.position.z);
        }
    }

    /// <summary>
    /// Desktop aiming: while the aim line is up, this turns the pointer's table position into
    /// deltax/deltay.
    /// </summary>
    public virtual void OnMouseDrag()
    {
        Vector3 pos1;
        Vector3 pos2;

        if (OnlineBlocksCueInput())
        {
            return;
        }

        // The stick must already be visible, so OnMouseDown has to have started aiming first.
        if (!PlayIntroSound.isMobile && !UINavigation.directcamera && stick.GetComponent<Renderer>().enabled)
        { 
            if((UISettings.selectionMode <= 1) || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer))
            { 
                // On the computer's turn a human drag is ignored.
                if(UISettings.selectionMode==1 && UISettings.computer && UINavigation.currentplayer ==2){ return; }

                // The viewport depth of the current pointer is reused, so ScreenToWorldPoint lands
                // at the same camera distance as the table point.
                pos1 = Camera.main.WorldToViewportPoint(shootpointer);
                pos2 = Camera.main.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, pos1.z));
                shootpointer.x = pos2.x;
                // The pointer is pinned to table height so the aim stays flat.
                shootpointer.y = 4.46013f;
                shootpointer.z = pos2.z;

                // The offset is scaled by 20: a pointer 5 units to the right gives deltax 100,
                // about half of the 210 cap.
                deltax = (shootpointer.x - transform.position.x) * 20;
                deltay = (shootpointer.z - transform.position.z) * 20;

                CueStickControl();
            }
        }
    }

    /// <summary>
    /// Static helper that hides every aim visual: it sets the Stick_Control flags, disables the
    /// stick's renderers, and stops any pending push on the cue ball. changeplayer calls it, and so
    /// does a release that is too weak.
    /// </summary>
    public static void ClearLocalCueAim()
    {
        // hidemenow asks for an immediate hide, while showme and hideme are cleared so no pending
        // show or animated hide overrides it.
        Stick_Control.showme = false;
        Stick_Control.hideme = false;
        Stick_Control.hidemenow = true;

        Stick_Control sc = Object.FindObjectOfType<Stick_Control>();
        if (sc != null)
        {
            if (sc.shootingline != null)
            {
                sc.shootingline.gameObject.GetComponent<Renderer>().enabled = false;
            }
            if (sc.shootinglineEnd != null)
            {
                sc.shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;
            }
            sc.gameObject.GetComponent<Renderer>().enabled = false;
        }

        // The cue ball is found by mynumber 0 among all ball instances, because this method is
        // static and may run on any ball.
        Ball_Control_8Ball[] balls = Object.FindObjectsOfType<Ball_Control_8Ball>();
        Ball_Control_8Ball bcb = null;
        for (int i = 0; i < balls.Length; i++)
        {
            if (balls[i] != null && balls[i].mynumber == 0)
            {
                bcb = balls[i];
                break;
            }
        }
        if (bcb != null)
        {
            bcb.pushstick = false;
            bcb.stickvel = 0;
            if (bcb.shootingline != null)
            {
                bcb.shootingline.gameObject.GetComponent<Renderer>().enabled = false;
            }
            if (bcb.shootinglineEnd != null)
            {
                bcb.shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;
            }
            if (bcb.stick != null)
            {
                bcb.stick.GetComponent<Renderer>().enabled = false;
            }
        }
    }

    /// <summary>Cue aim below this power is ignored.</summary>
    private const float MinCueShotPower = 2f;

    /// <summary>
    /// Runs the same cue-release path as mouse-up when power ≥ <see cref="MinCueShotPower"/>; otherwise clears push/aim UI.
    /// </summary>
    private bool BeginCueShotIfPowerfulEnough()
    {
        // A blocked seat gives no feedback and leaves the aim as it is.
        if (OnlineBlocksCueInput())
        {
            return false;
        }

        // Power is the aim length; an aim of (1, 1) has magnitude about 1.41, below 2, so it
        // counts as a cancel and clears everything.
        float mag = new Vector2(deltax, deltay).magnitude;
        if (mag < MinCueShotPower)
        {
            pushstick = false;
            stickvel = 0;
            if (shootingline != null)
            {
                shootingline.gameObject.GetComponent<Renderer>().enabled = false;
            }
            if (shootinglineEnd != null)
            {
                shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;
            }
            ClearLocalCueAim();
            return false;
        }

        // The strike sound grows with power: magnitude 50 plays at the full effects volume, and 25
        // at half.
        cuestick.GetComponent<AudioSource>().volume = UISettings.volumeFX * (mag / 50f);
        cuestick.GetComponent<AudioSource>().Play();

        if (shootingline != null)
        {
            shootingline.gameObject.GetComponent<Renderer>().enabled = false;
        }
        if (shootinglineEnd != null)
        {
            shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;
        }
        // The strike itself waits for Update on the cue ball, which needs allstopped before it
        // applies velocity.
        pushstick = true;
        return true;
    }

	/// <summary>
	/// Desktop release fires the shot. On mobile this handler only drops a cue ball that was being
	/// placed, because touch release is handled in Update.
	/// </summary>
	public virtual void OnMouseUp()
	{
		if (OnlineBlocksCueInput())
		{
			return;
		}

        if (!PlayIntroSound.isMobile)
        {
            if (stick.GetComponent<Renderer>().enabled == true)
            {
                // The computer's turn ignores human releases.
                if(UISettings.selectionMode==1 && UISettings.computer && UINavigation.currentplayer ==2){ return; }

                // When aiming used the direct camera, a swap back is requested and further swaps
                // are barred until the next aim.
                if (UINavigation.directcamera)
                {
                    UINavigation.swapcam = true;
                }
                UINavigation.allowswap = false;
                BeginCueShotIfPowerfulEnough();
            }
        }
        else
        {
            // Releasing over the cue ball while it is in hand fixes it where it is, at rest.
            if (CameraControl.whitegrabbed && this.mynumber == 0)
            {
                transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0, 0, 0);
                transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0, 0, 0);
                CameraControl.whitegrabbed = false;
            }
        }
        // The camera can rotate and zoom again on any release, even when the shot was blocked or
        // cancelled.
        CameraControl.cameraRotable = true;
        CameraControl.cameraZoom = true;
	}

	/// <summary>
	/// Wraps CollisionInfo with this ball's number. Ball 3 having hit "Ball 5" at speed 2.5 gives
	/// "3*Ball 5#2.5"; with no impact it returns "" and the buffer stays empty.
	/// </summary>
	public virtual string OnRecord()
	{	
		string localinfo = CollisionInfo();
		if (localinfo != "")
		{		
			return mynumber.ToString() + "*" + localinfo; 
		}
		else
		{
			return localinfo;
		}
	}

	/// <summary>
	/// Posts a chat line with the logged-in user's fields as a form to a script under the
	/// configured server name. It yields until the request ends, logs any error, and disposes the
	/// request; the response body is not read.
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

		yield return hs_send; // Wait until the download is done

		if (hs_send.error != null && hs_send.error != "")
		{
			print("SendMsg Error: " + hs_send.error);
		}
		hs_send.Dispose();
	}


    /// <summary>
    /// Only stores the text in AudioPhrases.toSpeak; nothing here plays sound.
    /// </summary>
    public virtual void  SpeakString(string s){

        AudioPhrases.toSpeak = s;
	}

	/// <summary>
	/// Ends the current player's turn: it counts the turn for the outgoing player, switches
	/// currentplayer, and announces the incoming player with initphrase in front. It then clears
	/// any aim and, online, tells the pose sync that the turn changed.
	/// </summary>
	public virtual void changeplayer(string initphrase)
	{
		if(UINavigation.currentplayer == 1){
			UINavigation.turns1++;
			UINavigation.currentplayer = 2;
			SpeakString(initphrase + "Your turn Player 2");
			
			// An incoming player whose group is cleared must call a pocket for the 8, so the
			// pocket selector is shown and mirrored online.
			if(Ball_Spin_8Ball.allin2 == true){
				Ball_Spin_8Ball.showpockets = true;
                if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
                {
                    Billiards8BallPoseSync.SendRemoteShowPockets();
                }
            }
			
		}
		else{
			UINavigation.turns2++;
			UINavigation.currentplayer = 1;
			SpeakString(initphrase + "Your turn Player 1");
			if(Ball_Spin_8Ball.allin1 == true){
				Ball_Spin_8Ball.showpockets = true;
                if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
                {
                    Billiards8BallPoseSync.SendRemoteShowPockets();
                }
            }
		}
		ClearLocalCueAim();

        if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
        {
            Billiards8BallPoseSync.NotifyTurnChangedFromLocal();
        }
	}

	/// <summary>
	/// Runs after physics each frame. Each ball keeps itself on the table, samples its motion and
	/// detects its own pocketing; the cue ball then runs the end-of-shot rules once all balls stop.
	/// </summary>
	public virtual void LateUpdate()
	{
		// Only track positions when not replaying
		if (!UINavigation.isreplaying && !UINavigation.isplaybackonline)
		{
			// While saving is on, every ball writes its pose into the shared snapshot that Start
			// restores when the game state is not RESTART.
			if (UINavigation.savepositions)
			{
				UINavigation.savingcount++;
				UINavigation.savedposition[mynumber] = transform.position;
				UINavigation.savedrotation[mynumber] = transform.rotation;
			}

			// A dragged ball that drops below surface height is released, and its collider is
			// solid again.
			if(transform.position.y < 4 && ballGrabbed){
				ballGrabbed = false;
				transform.GetComponent<Collider>().isTrigger = false;
			}
			
			// A ball that fell off the world goes back to its rack spot if still in play. A
			// pocketed ball is parked at (0, 3.5, -7.45) below the surface instead, so it cannot
			// fall again.
			if(transform.position.y < -3){
				if(!pocketed[mynumber]){
					transform.position = UINavigation.initposition[mynumber];  
				}
				else{
					transform.position = new Vector3(0,3.5f,-7.45f);
                }

                transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0, 0, 0);
                transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0, 0, 0);
			}
            // The sample feeds ballmotion, which the settle step below uses.
            ballmotion[mynumber] = BallNumberRevealVisual.SampleMotion(
                transform.GetComponent<Rigidbody>(),
                transform,
                ref motionSamplePrevPos,
                ref motionSamplePrevRot,
                ref motionSampleHasPrev,
                ref motionSampleHoldUntil);

            // A ball on the surface (above y 4.3) that has nearly stopped is set fully still, so
            // it does not creep.
            if (transform.position.y > 4.3f && ballmotion[mynumber] < 1f)
            {
                transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0, 0, 0);
                transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0, 0, 0);
            }	
		}
		if (UINavigation.isplaybackonline)
		{
			// During online playback every ball reports constant motion.
			ballmotion[mynumber] = 10;
		}

		if (!UINavigation.isreplaying)
		{
			// In online play only the shooter's client scores and judges the shot; the other side
			// receives the results through the Send calls.
			if(UISettings.selectionMode < 2 || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer && UINavigation.shotstarted))
			{
				// Dropping below y 4 without being held means the ball went into a pocket, and the
				// flag makes this run once per ball.
				if(transform.position.y < 4 && !ballGrabbed && !pocketed[mynumber])
				{
					pocketed[mynumber] = true;
                    if (mynumber == 8)
                    {
                        // For the 8 the pocket is taken from the nearest detector, in case it was
                        // not recorded yet; the win check compares it with the called pocket.
                        RecordEightBallPocketFromPosition(transform.position);
                    }

                    if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
                    {
                        Billiards8BallPoseSync.SendRemotePocketed(mynumber);
                    }

                    // The cleared-group flags are updated at once, so a later ball in the same
                    // shot sees them.
                    RecomputeAllInFlags();

                    // Score count
                    if (UINavigation.validshot == true && mynumber > 0)
                    {
                        // groupballs1 names player 1's group, and player 2 has the other. For
                        // example, with "Stripe", player 2 scores by pocketing ball 3. While
                        // groups are "None" any object ball scores, and the 8 scores only then.
                        if ((Ball_Spin_8Ball.groupballs1 == "Solid" && UINavigation.currentplayer == 1 && mynumber < 8) || 
                            (Ball_Spin_8Ball.groupballs1 == "Stripe" && UINavigation.currentplayer == 1 && mynumber > 8) ||
                            (Ball_Spin_8Ball.groupballs1 == "Stripe" && UINavigation.currentplayer == 2 && mynumber < 8) ||
                            (Ball_Spin_8Ball.groupballs1 == "Solid" && UINavigation.currentplayer == 2 && mynumber > 8) ||
                            Ball_Spin_8Ball.groupballs1 == "None")
                        {
                            if (UINavigation.currentplayer == 1)
                            {
                                // Five points each. tempscore keeps this shot's total so a scratch
                                // can take it back.
                                UINavigation.score1 = UINavigation.score1 + 5;
                                UINavigation.tempscore = UINavigation.tempscore + 5;
                            }
                            else
                            {
                                UINavigation.score2 = UINavigation.score2 + 5;
                                UINavigation.tempscore = UINavigation.tempscore + 5;
                            }

                            // The first scoring ball of a shot speaks praise and sets the flag;
                            // later balls in the same shot stay silent.
                            bool speakGoodShot = !goodShotSpoken;
                            if (speakGoodShot)
                            {
                                goodShotSpoken = true;
                                // Random.Range with int bounds leaves out the upper bound, so this
                                // picks index 1 through 15.
                                int randomIndex = Mathf.RoundToInt(UnityEngine.Random.Range(1, 16));
                                SpeakString(this.phrases[randomIndex]);
                            }
                            // A scoring pocket lets the shooter keep the turn in the checks below.
                            UINavigation.ballpocketed = true;

                            if (UISettings.selectionMode == 2)
                            {
                                if (speakGoodShot)
                                {
                                    Billiards8BallPoseSync.SendRemotePhrase();
                                }
                                // The score is mirrored after each scoring pocket, so the remote
                                // scoreboard follows ball by ball.
                                Billiards8BallPoseSync.SendRemoteScore(UINavigation.turns1, UINavigation.turns2, UINavigation.score1, UINavigation.score2, UINavigation.rounds1, UINavigation.rounds2);
                            }
                        }
                    }
                }

				// End of shot: only the cue ball acts, only while a shot is running, and only on
				// the first stopped frame after motion. allstopped is true while prevmotion still
				// holds the moving frame's false.
				if(mynumber == 0 && UINavigation.shotstarted && Ball_Spin_8Ball.allstopped && !prevmotion)
				{
					computershot = false;	// The computer player has finished its shot (or is not playing)
					UINavigation.shotstarted = false;
					if (UISettings.selectionMode ==0){ UINavigation.turns1++; }

                    // After more than five shots the license check flag is raised.
                    if (UINavigation.shotcount > 5) {UINavigation.checklicense = true;}

					// A scratch gives ball in hand anywhere (kitchenstart off). In practice, or
					// when the 8 is still up, the cue ball is respotted.
					if(pocketed[0]){
						if (UISettings.selectionMode ==0 || (UISettings.selectionMode>=1 && pocketed[8] == false)){
							kitchenstart = false;
                            CameraControl.whitegrabbed = true;
                            // Online, the local placement flag is turned off again and the pose
                            // sync is told to hand the cue ball to the right side.
                            if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
                            {
                                CameraControl.whitegrabbed = false;
                                Billiards8BallPoseSync.SendRemoteWhiteGrab();
                            }

                            // Only practice clears the cue-ball flag here. In the rules modes it
                            // stays true for the foul checks below, and Respotwhite clears it one
                            // frame later.
                            if (UISettings.selectionMode ==0){
								pocketed[0] = false;
								SpeakString("Fault. Relocate the ball");
							}
							StartCoroutine(Respotwhite());
                            if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
                            {
                                Billiards8BallPoseSync.SendRemoteRespotwhite();
                            }
						}
					}
					

					// Local, computer and online modes apply the 8-ball rules; practice mode stops
					// after the respot.
					if(UISettings.selectionMode >= 1){
						// Keep 8-ball shot validity aligned with pocketed flags (online / after remote motion replay).
						RecomputeAllInFlags();

						// Touching the 8 first before the group is cleared is a foul.
						if (firstHitBallNumber == 8 &&
							Ball_Spin_8Ball.groupballs1 != null &&
							Ball_Spin_8Ball.groupballs1 != "None" &&
							!CurrentPlayerMayHitEight())
						{
							UINavigation.validshot = false;
						}

						// Foul without a scratch or an 8 pocketed: the opponent gets ball in hand
						// anywhere, and the turn passes with a spoken fault.
						if(UINavigation.validshot == false && !pocketed[0] && !pocketed[8])
						{
							kitchenstart = false;
                            CameraControl.whitegrabbed = true;
                            if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
                            {
                                CameraControl.whitegrabbed = false;
                                Billiards8BallPoseSync.SendRemoteWhiteGrab();
                            }
                            changeplayer("Fault. Relocate the ball. ");
                            if (UISettings.selectionMode == 2)
                            {
                                Billiards8BallPoseSync.SendRemoteScore(UINavigation.turns1, UINavigation.turns2, UINavigation.score1, UINavigation.score2, UINavigation.rounds1, UINavigation.rounds2);
                                Billiards8BallPoseSync.SendChangeRemotePlayer("Fault. Relocate the ball. ");
                            }
						}

						// A legal shot that pocketed nothing passes the turn without a penalty.
						if(UINavigation.validshot == true && !UINavigation.ballpocketed && !pocketed[0] && !pocketed[8])
						{
							changeplayer("");
                            if (UISettings.selectionMode == 2)
                            {
                                Billiards8BallPoseSync.SendRemoteScore(UINavigation.turns1, UINavigation.turns2, UINavigation.score1, UINavigation.score2, UINavigation.rounds1, UINavigation.rounds2);
                                Billiards8BallPoseSync.SendChangeRemotePlayer("");
                            }
						}

						//pocket: Fault or Black (WIN or LOST)
						if(pocketed[0])
						{
							// Scratch with the 8 still up: the shot is a foul, the points earned
							// this shot come off, and the turn passes. For example, two own balls
							// (+10 in tempscore) and a scratch bring the score back to where it
							// was.
							if(!pocketed[8]) 
							{
							pocketed[0] = false;
							UINavigation.validshot = false;
							if(UINavigation.currentplayer == 1){
								UINavigation.score1 = UINavigation.score1 - UINavigation.tempscore;
							}
							else{
								UINavigation.score2 = UINavigation.score2- UINavigation.tempscore;
							}

							changeplayer("Fault. Relocate the ball. ");
                            if (UISettings.selectionMode == 2)
                            {
                                Billiards8BallPoseSync.SendRemoteScore(UINavigation.turns1, UINavigation.turns2, UINavigation.score1, UINavigation.score2, UINavigation.rounds1, UINavigation.rounds2);
                                Billiards8BallPoseSync.SendChangeRemotePlayer("Fault. Relocate the ball. ");
                            }
							}
							else{	// WHITE BALL and BLACK BALL have fallen: the opponent wins
								// Scratching while the 8 also drops loses the game, and the shot's
								// points are taken back first.
								UINavigation.validshot = false;
								if(UINavigation.currentplayer == 1){
									UINavigation.score1 = UINavigation.score1 - UINavigation.tempscore;
									UINavigation.winner = UISettings.player2;
								}
								else{
									UINavigation.score2 = UINavigation.score2 - UINavigation.tempscore;
									UINavigation.winner = UISettings.player1;
								}
								if(UINavigation.winner == UISettings.player1)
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
                                    Billiards8BallPoseSync.SendRemoteScore(UINavigation.turns1, UINavigation.turns2, UINavigation.score1, UINavigation.score2, UINavigation.rounds1, UINavigation.rounds2);
                                    Billiards8BallPoseSync.SendRemoteFinishGame(UINavigation.winner);
                                }
							}
						}


						// A legal shot that pocketed a ball and kept the cue ball up keeps the
						// turn; if groups are still open, they are assigned here.
						if(UINavigation.validshot == true && UINavigation.ballpocketed && !pocketed[0]){
							if(Ball_Spin_8Ball.groupballs1 == "None")
							{	
								// Counts all pocketed solids (s1) and stripes (s2) on the table,
								// not only those of this shot.
								int s1 = 0;
								int s2 = 0;
								for(i=1;i<=7;i++)
								{
									if(pocketed[i]) s1++;
								}
								for(i=9;i<=15;i++)
								{
									if(pocketed[i]) s2++;
								}
								// The shooter takes the group with more pocketed balls, written
								// from player 1's side. If player 1 has 3 solids and 1 stripe
								// down, groupballs1 becomes "Solid"; if player 2 leads with
								// stripes, player 1 gets "Solid" too. A tie leaves the table open.
								if(UINavigation.currentplayer == 1 && s1 > s2 || (UINavigation.currentplayer == 2 && s1 < s2))
								{
									Ball_Spin_8Ball.groupballs1 = "Solid";
									// distributeflag is raised together with each group
									// assignment.
									Ball_Spin_8Ball.distributeflag = true;
                                    if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
                                    {
                                        Billiards8BallPoseSync.SendRemoteAssignGroup("Solid");
                                    }
								}
								if(UINavigation.currentplayer == 1 && s1 < s2 || (UINavigation.currentplayer == 2 && s1 > s2))
								{
									Ball_Spin_8Ball.groupballs1 = "Stripe";
									Ball_Spin_8Ball.distributeflag = true;
                                    if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
                                    {
                                        Billiards8BallPoseSync.SendRemoteAssignGroup("Stripe");
                                    }
								}
							}

							//Victoria
							if(UINavigation.validshot == true && UINavigation.ballpocketed && !pocketed[0] && !pocketed[8])
                            {
                                // A shooter who has just cleared their group keeps the turn and
                                // must now call a pocket for the 8.
                                if ((UINavigation.currentplayer == 2 && Ball_Spin_8Ball.allin2) || (UINavigation.currentplayer == 1 && Ball_Spin_8Ball.allin1))
                                {
                                    Ball_Spin_8Ball.showpockets = true;
                                    if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
                                    {
                                        Billiards8BallPoseSync.SendRemoteShowPockets();
                                    }
                                }
                            }
						}
                            

						// Only the shot that brought shotcount to 2 counts, since every strike
						// adds one. Pocketing the 8 then without scratching wins at once for the
						// shooter.
						if(UINavigation.shotcount == 2 && pocketed[8] && !pocketed[0])    // Bad start
						{
							if(UINavigation.currentplayer == 1){
								UINavigation.winner = UISettings.player1;
							} else{
								UINavigation.winner = UISettings.player2;
							}
							if(UINavigation.winner == UISettings.player1)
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
                                Billiards8BallPoseSync.SendRemoteFinishGame(UINavigation.winner);
                            }
                        }

						if(UINavigation.shotcount > 2 && pocketed[8]) // Start - loses		
                        {
							// On later shots the 8 loses the game when the shooter's group is not
							// yet cleared, or when it was cleared but the shot was a foul.
							if ( 
                                    (!Ball_Spin_8Ball.allin1 && UINavigation.currentplayer == 1) || 
                                    (!Ball_Spin_8Ball.allin2 && UINavigation.currentplayer == 2) ||
                                    (Ball_Spin_8Ball.allin1 == true && UINavigation.currentplayer == 1 && UINavigation.validshot == false) ||
                                    (Ball_Spin_8Ball.allin2 == true && UINavigation.currentplayer == 2 && UINavigation.validshot == false)
                               )
							{
								if(UINavigation.currentplayer == 2){
									UINavigation.winner = UISettings.player1;
								} else{
									UINavigation.winner = UISettings.player2;
								}
								if(UINavigation.winner == UISettings.player1)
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
                                    Billiards8BallPoseSync.SendRemoteFinishGame(UINavigation.winner);
                                }
                            }
						}
						
						// A legal 8 after clearing the group is judged against the called pocket.
						if(UINavigation.validshot == true && pocketed[8]) // Start - wins, or loses by mistaking the pocket
				 		{
							if((Ball_Spin_8Ball.allin1 == true && UINavigation.currentplayer ==1) || (Ball_Spin_8Ball.allin2 == true && UINavigation.currentplayer ==2)){
								Debug.Log($"[8Ball] Win check selectedpocket={Ball_Spin_8Ball.selectedpocket} pocketedpocket={Ball_Spin_8Ball.pocketedpocket} allin1={Ball_Spin_8Ball.allin1} allin2={Ball_Spin_8Ball.allin2} player={UINavigation.currentplayer}");
								// A pocket must have been called (value above 0) and must match
								// the detector that caught the 8; anything else hands the game to
								// the opponent.
								if(Ball_Spin_8Ball.selectedpocket > 0 && Ball_Spin_8Ball.selectedpocket == Ball_Spin_8Ball.pocketedpocket){
									if(UINavigation.currentplayer == 1){
										UINavigation.winner = UISettings.player1;
									} else{
										UINavigation.winner = UISettings.player2;
									}
									if(UINavigation.winner == UISettings.player1)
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
                                        Billiards8BallPoseSync.SendRemoteFinishGame(UINavigation.winner);
                                    }
                                } else {	// Wrong pocket: the opponent wins
									if(UINavigation.currentplayer == 2){
										UINavigation.winner = UISettings.player1;
									} else{
										UINavigation.winner = UISettings.player2;
									}
									if(UINavigation.winner == UISettings.player1)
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
                                        Billiards8BallPoseSync.SendRemoteFinishGame(UINavigation.winner);
                                    }
                                }
							}
				 		}
					}
				}
				// The cue ball stores this frame's allstopped, so the end-of-shot block runs once
				// per rising edge.
				if(mynumber == 0){
					prevmotion = Ball_Spin_8Ball.allstopped;
				}
			}
		}
	}

	/// <summary>
	/// Handles contacts: ball-to-ball hits record impact info, play a click scaled by speed, and on
	/// the cue ball's first contact decide whether the shot is legal. Cushion contact releases a
	/// dragged ball.
	/// </summary>
	public virtual void OnCollisionEnter(Collision collision)
	{
		int hitBallNo;
        // Hits are ignored during replay or online playback, so replayed motion cannot change the
        // shot's validity.
        if (collision.gameObject.name.IndexOf("Ball") > -1 && !UINavigation.isreplaying && !UINavigation.isplaybackonline)
        {
            // Only impacts faster than 1 are recorded for the replay log.
            if (collision.relativeVelocity.magnitude > 1)
            {
                this.collisioninfo = collision.gameObject.name + "#" + collision.relativeVelocity.magnitude.ToString();
            }

            if (!pocketed[mynumber])
            {
                // Click volume is the impact speed over 50, so an impact at 25 plays at half the
                // effects volume; online the same level is sent on.
                float hit = collision.relativeVelocity.magnitude / 50f;
                base.GetComponent<AudioSource>().volume = UISettings.volumeFX * hit;
                base.GetComponent<AudioSource>().Play();

                if (UISettings.selectionMode == 2)
                {
                    Billiards8BallPoseSync.SendPlayHit(hit);
                }
            }
            // Every contact the cue ball makes with another ball is counted. The strike resets the
            // count, so hits equals 1 only on the first contact.
            if (mynumber == 0)
            {
                UINavigation.hits++;
            }
            if (mynumber == 0 && UINavigation.hits == 1)
            {
                hitBallNo = ResolveHitBallNumber(collision.gameObject);
                firstHitBallNumber = hitBallNo;
                // Validity is only ever set true here. The strike resets it to false, so a first
                // contact with a wrong ball, or no contact at all, leaves the shot a foul.
                if (IsLegalFirstObjectBall(hitBallNo))
                {
                    UINavigation.validshot = true;
                }
            }
        }
        // Object names containing "Banda" are the cushions.
        if (collision.gameObject.name.IndexOf("Banda") > -1)
        {
            ballGrabbed = false;
            transform.GetComponent<Collider>().isTrigger = false;
        }
	}

	/// <summary>
	/// Desktop press on a ball: when the cue ball is in hand, the press drops it in place.
	/// Otherwise, on the cue ball with all balls stopped, it opens the aim line.
	/// </summary>
	public virtual void OnMouseDown()
	{
		if (OnlineBlocksCueInput())
		{
			return;
		}

		if(!PlayIntroSound.isMobile)
		{	
			if(CameraControl.whitegrabbed && mynumber == 0){
				transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0,0,0);
				transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0,0,0);
				CameraControl.whitegrabbed = false;
            }
            else {
				if(UISettings.selectionMode==1 && UISettings.computer && UINavigation.currentplayer ==2){ return; }
				// While a pocket call is pending, the player is told to call it; the aim check
				// below then refuses to open.
				if (Ball_Spin_8Ball.pocketson && mynumber == 0){
					if ((UISettings.selectionMode <= 1) || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer))
					{	SpeakString("Please select the pocket first");
					}
				}
				// Aiming also needs no message on screen and no pending pocket call.
				if(Ball_Spin_8Ball.allstopped && mynumber == 0 && !UINavigation.messagenabler && !Ball_Spin_8Ball.pocketson){
					if((UISettings.selectionMode <= 1) || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)){ 
						Stick_Control.showme = true;
						cuestick.transform.position = transform.position;
						// Cue-ball screen coordinates come from its viewport fraction times the
						// screen size.
						ballx = Screen.width * ballposition[mynumber].x;
						bally = Screen.height * ballposition[mynumber].y;
						shootingline.gameObject.GetComponent<Renderer>().enabled = true;
						shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = true;
                        UINavigation.allowswap = true;
						// The pointer starts on the ball, so the first drag frame measures from
						// zero.
						shootpointer = transform.position;
					}
				}
			}
		}
	}

	/// <summary>
	/// Practice mode only: a right-click on any resting ball grabs it, and Update then follows the
	/// pointer while the button is held.
	/// </summary>
	public virtual void OnMouseOver()
	{
        if (!PlayIntroSound.isMobile)
        {
            if (Input.GetMouseButtonDown(1) && Ball_Spin_8Ball.allstopped && UISettings.selectionMode == 0)
            {
                ballGrabbed = true;
                CameraControl.cameraRotable = false;
                CameraControl.cameraZoom = false;
                // As a trigger, the ball can pass through others while being dragged.
                transform.GetComponent<Collider>().isTrigger = true;
            }	
		}
	}

	/// <summary>
	/// Places the ball at its rack spot with up to 0.02 of random offset on x and z and a random
	/// rotation, at rest. The offset keeps the rack from being perfectly regular, so a break
	/// spreads differently each game.
	/// </summary>
	public virtual void rerack()
	{
		Vector3 initpos2;
		initpos2 = new Vector3(UnityEngine.Random.Range(-0.020f,0.020f),0,UnityEngine.Random.Range(-0.020f,0.020f));
		
		transform.position = initpos + initpos2;
		transform.rotation = UnityEngine.Random.rotation;
		transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0,0,0);
		transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0,0,0);
	}

	/// <summary>
	/// Sets up per-ball state. On a RESTART game state it racks a new game; otherwise it restores
	/// the pose saved by LateUpdate.
	/// </summary>
	public virtual void Start(){
        spinScript = (Ball_Spin_8Ball)spinball.GetComponent("Ball_Spin_8Ball");
		
        if(UISettings.reflective == false)
        {
            GetComponent<Renderer>().materials = nonreflective;
        }
        // The shared arrays are sized 16, one slot per ball number.
        ballmotion = new float[16];
		ballposition = new Vector3[16];
		CameraControl.cameraRotable = false;
        CameraControl.cameraZoom = false;
		computershot = false;
		computingshot = false;

		currentcueangle = 180;
		currentxpos = Screen.width / 2;
		paused = false;

		// Sixteen entries, matching the index range the praise pick draws from.
		phrases = new string[] { "Splendid shot!", "Wonderful shot!", "Outstanding shot!", "Very Good shot!", "Excellent shot!", "Beautiful shot!", "Marvelous shot!", 
									"Big shot!","Huge shot!", "Sweet shot!", "Lovely shot!", "Super shot!", "Cool shot!", "Awesome shot!", "Great shot!", "Fantastic shot!" };								
		// Starting true keeps the end-of-shot edge from firing until a shot has made the balls
		// move.
		prevmotion = true;
		pushstick = false;
		relocating = false;
		stickvel = 0;
		targetball = 1;

		// A scene object named "Trajectories" carrying TrajectoriesControl must exist.
		GameObject obj_Trajectories = GameObject.Find("Trajectories");
		traj = (TrajectoriesControl)obj_Trajectories.GetComponent("TrajectoriesControl");

        worldposition = new Vector3[16];

        // The aim line and its end marker get the saved width on all three axes.
        templine = UISettings.shootline;
        shootingline.transform.localScale = new Vector3(templine, shootingline.transform.localScale.y, shootingline.transform.localScale.z);
        templine = UISettings.shootline;
        shootingline.transform.localScale = new Vector3(shootingline.transform.localScale.x, templine, shootingline.transform.localScale.z);
        templine = UISettings.shootline;
        shootingline.transform.localScale = new Vector3(shootingline.transform.localScale.x, shootingline.transform.localScale.y, templine);

        templine = UISettings.shootline;
        shootinglineEnd.transform.localScale = new Vector3(templine, shootinglineEnd.transform.localScale.y, shootinglineEnd.transform.localScale.z);
        templine = UISettings.shootline;
        shootinglineEnd.transform.localScale = new Vector3(shootinglineEnd.transform.localScale.x, templine, shootinglineEnd.transform.localScale.z);
        templine = UISettings.shootline;
        shootinglineEnd.transform.localScale = new Vector3(shootinglineEnd.transform.localScale.x, shootinglineEnd.transform.localScale.y, templine);

        if (UINavigation.gamestate == "RESTART")
		{
	    	ballGrabbed = false;
    		CameraControl.whitegrabbed = true;
            kitchenstart = true;
            // Online, only the player whose turn it is gets ball in hand on the break.
            if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin && UISettings.myturn != UINavigation.currentplayer)
            {
                CameraControl.whitegrabbed = false;
                kitchenstart = false;
            }
            pocketed[mynumber]= false;
			// The scene position becomes both the rack spot and the spot used when a ball falls
			// off the table.
			initpos = transform.position;
			UINavigation.initposition[mynumber] = transform.position;
			rerack();
			Ball_Spin_8Ball.playinitrack = true;
			// The cue ball announces the first turn, except on an online client still waiting for
			// a seat.
			if (mynumber == 0 && UISettings.selectionMode > 0 &&
				!BilliardsOnlineMode.IsOnlineClientAwaitingSeat)
			{
            	if (UINavigation.currentplayer == 1) { SpeakString("Your turn Player 1"); } 
                else { SpeakString("Your turn Player 2"); }
			}
		}
		else
		{
			// Resumes from the snapshot, at rest; only the cue ball takes the restored spot as its
			// new respot point.
			transform.position = UINavigation.savedposition[mynumber];
			transform.rotation  = UINavigation.savedrotation[mynumber];
            transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0, 0, 0);
            transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0, 0, 0);
            if (mynumber==0){initpos = transform.position;}
			Ball_Spin_8Ball.playinitrack = false;
		}
	}

	/// <summary>
	/// Per-frame control. It runs the stick push and the strike, ball-in-hand dragging with its
	/// placement limits, keyboard shortcuts, the computer player's turn, and mobile touch aiming.
	/// </summary>
	public virtual void Update(){
		if (DedicatedServerBlocksLocalInput())
		{
			return; // Dedicated host never drives the table locally
		}

		// Raised to 1000 so the spin applied at the strike is not capped by the physics default.
		GetComponent<Rigidbody>().maxAngularVelocity = 1000.0f;
		if(transform.position.y > 4.460135f) 
		{
			transform.position = new Vector3(transform.position.x, 4.46013f, transform.position.z);
		}

		if(mynumber == 0 && pushstick && Ball_Spin_8Ball.allstopped){	// Set when the cue is released (SHOOT)
			kitchenstart = false;
			// The stick speeds up each frame: after k frames it has moved 0.1·k·(k+1). From the
			// full-power start of 4.2 it reaches 0 after 6 frames and crosses it on the 7th.
			stickvel += 0.2f;
			stick.transform.localPosition = new Vector3(stick.transform.localPosition.x - stickvel, stick.transform.localPosition.y, stick.transform.localPosition.z);
			// Contact: the stick stops at the ball, and the spin and velocity below are applied
			// once.
			if(stick.transform.localPosition.x <  0){
				stick.transform.localPosition = new Vector3(0, stick.transform.localPosition.y, stick.transform.localPosition.z);
				pushstick = false;
				stickvel = 0;
				// Spin scales with power: full power 210 gives a factor of 2.1.
				angvelmult = (new Vector2(deltax, deltay)).magnitude / 100;

				if (Ball_Spin_8Ball.Masse == false){
					// Based on spin
					tempanglez = spinball.transform.localEulerAngles.y;
					// Euler angles run from 0 to 360, so values above 180 fold to negative; 350
					// becomes -10.
					if (tempanglez  > 180){ tempanglez  -= 360; }
					// The spin ball's yaw becomes side spin about the vertical axis.
					GetComponent<Rigidbody>().angularVelocity = new Vector3(GetComponent<Rigidbody>().angularVelocity.x,tempanglez * angvelmult,GetComponent<Rigidbody>().angularVelocity.z);

					// Any side spin makes Cushion_hit use a spin speed of 0.6; none sets it to 0.
					if (tempanglez  != 0){ Cushion_hit.spinspeed = 0.6f;} else{ Cushion_hit.spinspeed = -0;}

					tempanglexy = spinball.transform.localEulerAngles.x;
					if (tempanglexy  > 180){ tempanglexy  -= 360; }

					// Top and back spin (the spin ball's pitch) are split by the shot angle into x
					// and z angular parts, so the roll axis stays perpendicular to the shot
					// direction.
					tempanglex = -tempanglexy * Mathf.Cos(Mathf.Atan2(deltax, deltay));
					tempangley = tempanglexy * Mathf.Sin(Mathf.Atan2(deltax, deltay));

			        GetComponent<Rigidbody>().angularVelocity = new Vector3(tempanglex * angvelmult,GetComponent<Rigidbody>().angularVelocity.y, GetComponent<Rigidbody>().angularVelocity.z);
			        GetComponent<Rigidbody>().angularVelocity = new Vector3(GetComponent<Rigidbody>().angularVelocity.x,GetComponent<Rigidbody>().angularVelocity.y, tempangley * angvelmult);
					
					// Speed per unit of power; spin takes some away. With no spin it is 100/270 ≈
					// 0.37, so full power gives about 78; a spin length of 30 lowers it to 70/270.
					velmult = (100 - (new Vector2(tempanglexy, tempanglez)).magnitude)/270;
				}
				else{
					// Masse shot (added spin)
					tempanglez = spinball.transform.localEulerAngles.y;
					if (tempanglez  > 180){ tempanglez  -= 360; }

					tempanglexy = spinball.transform.localEulerAngles.x;
					if (tempanglexy  > 180){ tempanglexy  -= 360; }
					// Massé adds the side spin as a second component, turned by the swapped Atan2,
					// to the top/back split.
					tempanglex = -tempanglexy * Mathf.Cos(Mathf.Atan2(deltax, deltay)) - tempanglez * Mathf.Cos(Mathf.Atan2(deltay, deltax));
					tempangley = tempanglexy * Mathf.Sin(Mathf.Atan2(deltax, deltay)) - tempanglez * Mathf.Sin(Mathf.Atan2(deltay, deltax));

			        GetComponent<Rigidbody>().angularVelocity = new Vector3(tempanglex * angvelmult,GetComponent<Rigidbody>().angularVelocity.y, GetComponent<Rigidbody>().angularVelocity.z);
			        GetComponent<Rigidbody>().angularVelocity = new Vector3(GetComponent<Rigidbody>().angularVelocity.x,GetComponent<Rigidbody>().angularVelocity.y, tempangley * angvelmult);

					// Massé divides by 1000, so a no-spin massé at full power gives 21, far slower
					// than a normal stroke.
					velmult = (100 - (new Vector2(tempanglexy, tempanglez)).magnitude)/1000;
				}
				
				// Velocity is opposite to the pull, matching the preview direction.
				GetComponent<Rigidbody>().linearVelocity = new Vector3(-deltax * velmult,GetComponent<Rigidbody>().linearVelocity.y, GetComponent<Rigidbody>().linearVelocity.z);
		        GetComponent<Rigidbody>().linearVelocity = new Vector3(GetComponent<Rigidbody>().linearVelocity.x,GetComponent<Rigidbody>().linearVelocity.y, -deltay*velmult);

				Stick_Control.hideme = true;
				// Per-shot state is reset here, before any collision this shot can set it.
				UINavigation.validshot = false;
				UINavigation.ballpocketed = false;
				UINavigation.tempscore = 0;
				UINavigation.hits = 0;
                firstHitBallNumber = 0;
                // shotstarted makes LateUpdate judge this shot once the table stops.
                UINavigation.shotstarted = true;
                goodShotSpoken = false;
				
				if (mynumber == 0) { UINavigation.gamestate = "STARTED";}
				// Spin and massé settings only last for one shot.
				spinball.transform.localEulerAngles = new Vector3(0, 0, 0);
				Ball_Spin_8Ball.Masse = false;
				paused = false;
				lastposition = transform.position;
				lastrotation = transform.rotation;

				// maxshots follows shotcount.
				UINavigation.shotcount ++;
				UINavigation.maxshots = UINavigation.shotcount;

			}
		}
		
		// Grabbing the WHITE BALL
        if ((Input.GetMouseButton(1) && ballGrabbed) || (CameraControl.whitegrabbed == true && mynumber == 0 && (UISettings.selectionMode != 2 || UISettings.myturn == UINavigation.currentplayer)))
        {
            // The dragged ball follows the pointer at its current camera depth, pinned to table
            // height.
            CameraControl.cameraRotable = false;
			ballPos = Camera.main.WorldToViewportPoint(transform.position);

            Vector3 pos2 = Camera.main.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, ballPos.z));

            transform.position = transform.position = new Vector3(pos2.x, transform.position.y, transform.position.z);
            transform.position = transform.position = new Vector3(transform.position.x, 4.46013f, transform.position.z);
            transform.position = transform.position = new Vector3(transform.position.x, transform.position.y, pos2.z);

            // BALL-IN-HAND (both sides)
            if (CameraControl.whitegrabbed == true && this.kitchenstart == true && mynumber == 0)
            {
                // Ball in hand on the break keeps the cue ball behind x = -7, for the player on
                // turn only.
                if(UISettings.selectionMode != 2 || UISettings.myturn == UINavigation.currentplayer)
                { 
                    if (transform.position.x > -7f)
                    {
                        transform.position = new Vector3(-7f, transform.position.y, transform.position.z);
                    }
                }
            }
            // Keeps the ball inside the playing area: z in [-5.98, 6], x in [-12.5, 12.5].
            if (transform.position.z > 6f)
            {
                transform.position = new Vector3(transform.position.x, transform.position.y, 6f);
            }
            if (transform.position.z < -5.98f)
            {
                transform.position = new Vector3(transform.position.x, transform.position.y, -5.98f);
            }
            if (transform.position.x > 12.5f){
				transform.position = new Vector3(12.5f,transform.position.y,transform.position.z);
			}
			if (transform.position.x < -12.5f){
				transform.position = new Vector3(-12.5f,transform.position.y,transform.position.z);
			}

			// AVOIDING WHITE BALL TO BE INTO THE CIRCLE OF PALETON ZONE
			if(transform.position.x < -11.00f){ 	
				Vector3 centroD = new Vector3(-6.0f,4.47f,0);
				if((transform.position - centroD).magnitude > 8.0f){
					transform.position = (transform.position - centroD).normalized * 8.0f + centroD;
				}
			}
			if(transform.position.x > 11.00f){ 	
				Vector3 centroD = new Vector3(6.0f,4.47f,0);
				if((transform.position - centroD).magnitude > 8.0f){
					transform.position = (transform.position - centroD).normalized * 8.0f + centroD;
				}
			}
			       
			// Overlap fix: while the sphere of radius 0.5 finds anything but this ball, the ball
			// steps 0.01 toward x = 0, then toward z = 0. Once inside the central square it jumps
			// 2 to the left and stops checking.
			Collider[] colliders = Physics.OverlapSphere(transform.position, 0.5f);
			bool foundPosition = false;
			while(!foundPosition && (colliders.Length > 1 || (colliders.Length == 1 && colliders[0].name != transform.name))) {
				if(transform.position.x > 0.5f){
					transform.position = new Vector3(transform.position.x - 0.01f, transform.position.y, transform.position.z);
				}
				if(transform.position.x < -0.5f){
					transform.position = new Vector3(transform.position.x + 0.01f, transform.position.y, transform.position.z);
				}
				if(transform.position.x <= 0.5f && transform.position.x >= -0.5f){
					if(transform.position.z > 0.5f){
						transform.position = new Vector3(transform.position.x, transform.position.y, transform.position.z - 0.01f);
					}
					if(transform.position.z < -0.5f){
						transform.position = new Vector3(transform.position.x, transform.position.y, transform.position.z + 0.01f);
					}
					if(transform.position.z <= 0.5f && transform.position.z >= -0.5f){
						transform.position = new Vector3(transform.position.x - 2.00f, transform.position.y, transform.position.z);
						foundPosition = true;
					}
				}
	        colliders = Physics.OverlapSphere(transform.position, 0.5f);
			}
        }
  
        // Letting go of the right button ends a practice drag and makes the collider solid again.
        if (!Input.GetMouseButton(1) && ballGrabbed)
        {
            ballGrabbed = false;
            transform.GetComponent<Collider>().isTrigger = false;
        }
		
		// The snapshot follows the ball while the aim line is up, so 'b' returns to the pose from
		// just before the shot.
		if(shootingline.gameObject.GetComponent<Renderer>().enabled){  
			lastposition = transform.position;
			lastrotation = transform.rotation;
		}
			
		// Every ball reads the key, so 'k' reracks the whole table.
		if(Input.GetKeyDown("k"))
		{
			rerack();
		}
		
		// 'l' (with chat closed), or a double tap of a second finger while aiming, cycles the line
		// width 0.1 → 0.5 → 1.0 → 0.1. Only one branch fires, because UISettings.shootline is
		// written after all three tests.
		if(Input.GetKeyDown("l") && mynumber == 0 && UINavigation.showchat == false || (Input.touchCount == 2 && Input.GetTouch(1).tapCount == 2 && mynumber == 0 && stick.GetComponent<Renderer>().enabled))
		{ // Cycle the shooting line width
			if(UISettings.shootline == 0.1f){
				templine = 0.5f;
				shootingline.transform.localScale = new Vector3(templine, shootingline.transform.localScale.y, shootingline.transform.localScale.z);
				templine = 0.5f;
				shootingline.transform.localScale = new Vector3(shootingline.transform.localScale.x, templine, shootingline.transform.localScale.z);
				templine = 0.5f;
				shootingline.transform.localScale = new Vector3(shootingline.transform.localScale.x, shootingline.transform.localScale.y, templine);

		        templine = 0.5f;
		        shootinglineEnd.transform.localScale = new Vector3(templine, shootinglineEnd.transform.localScale.y, shootinglineEnd.transform.localScale.z);
		        templine = 0.50f;
		        shootinglineEnd.transform.localScale = new Vector3(shootinglineEnd.transform.localScale.x, templine, shootinglineEnd.transform.localScale.z);
		        templine = 0.5f;
		        shootinglineEnd.transform.localScale = new Vector3(shootinglineEnd.transform.localScale.x, shootinglineEnd.transform.localScale.y, templine);

				templine = 0.50f;
			}
			if(UISettings.shootline == 0.5f){
				templine = 1.0f;
				shootingline.transform.localScale = new Vector3(templine, shootingline.transform.localScale.y, shootingline.transform.localScale.z);
				templine = 1.0f;
				shootingline.transform.localScale = new Vector3(shootingline.transform.localScale.x, templine, shootingline.transform.localScale.z);
				templine = 1.0f;
				shootingline.transform.localScale = new Vector3(shootingline.transform.localScale.x, shootingline.transform.localScale.y, templine);

		        templine = 1.0f;
		        shootinglineEnd.transform.localScale = new Vector3(templine, shootinglineEnd.transform.localScale.y, shootinglineEnd.transform.localScale.z);
		        templine = 1.0f;
		        shootinglineEnd.transform.localScale = new Vector3(shootinglineEnd.transform.localScale.x, templine, shootinglineEnd.transform.localScale.z);
		        templine = 1.0f;
		        shootinglineEnd.transform.localScale = new Vector3(shootinglineEnd.transform.localScale.x, shootinglineEnd.transform.localScale.y, templine);

				templine = 1.0f;
			}
			if(UISettings.shootline == 1.0f){
				templine = 0.1f;
				shootingline.transform.localScale = new Vector3(templine, shootingline.transform.localScale.y, shootingline.transform.localScale.z);
				templine = 0.1f;
				shootingline.transform.localScale = new Vector3(shootingline.transform.localScale.x, templine, shootingline.transform.localScale.z);
				templine = 0.1f;
				shootingline.transform.localScale = new Vector3(shootingline.transform.localScale.x, shootingline.transform.localScale.y, templine);

		        templine = 0.1f;
		        shootinglineEnd.transform.localScale = new Vector3(templine, shootinglineEnd.transform.localScale.y, shootinglineEnd.transform.localScale.z);
		        templine = 0.10f;
		        shootinglineEnd.transform.localScale = new Vector3(shootinglineEnd.transform.localScale.x, templine, shootinglineEnd.transform.localScale.z);
		        templine = 0.1f;
		        shootinglineEnd.transform.localScale = new Vector3(shootinglineEnd.transform.localScale.x, shootinglineEnd.transform.localScale.y, templine);

				templine = 0.1f;
			}
			UISettings.shootline = templine;
		}	

        // The number-reveal visual is updated every frame and knows whether the table has stopped.
        BallNumberRevealVisual.Tick(
            transform,
            mynumber,
            Ball_Spin_8Ball.allstopped,
            ref numberVisual,
            ref numberVisualSavedLocalRot,
            ref numberRevealing);

        // Practice shortcut: space stops every ball that is on the surface.
        if (Input.GetKeyDown("space") && transform.position.y > 4.3f && UISettings.selectionMode == 0){
			transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0,0,0);
			transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0,0,0);
		}

		// Escape cancels aiming without shooting and swaps the camera back if needed.
		if(Input.GetKeyDown("escape") && mynumber == 0 && stick.GetComponent<Renderer>().enabled){
			Stick_Control.hidemenow = true;
			shootingline.gameObject.GetComponent<Renderer>().enabled = false;
			shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;
            if (UINavigation.directcamera)
            {
                UINavigation.swapcam = true;
            }
            UINavigation.allowswap = false;
        }
		
		// Practice shortcut, after the first shot: each ball returns to its own snapshot, at rest.
		if(Input.GetKeyDown("b") && UISettings.selectionMode == 0 && UINavigation.shotcount > 1){
			transform.position = lastposition;
			transform.rotation = lastrotation;	
			transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0,0,0);
			transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0,0,0);
		}
		
		// If PLAYER 2 is the COMPUTER
		if(UISettings.selectionMode == 1 && UISettings.computer && UINavigation.currentplayer ==2 && computershot == false && mynumber == 0 && !UINavigation.messagenabler){
			// On the computer's turn the cue ball starts either the placement or the shot-planning
			// coroutine; the relocating and computingshot guards keep it to one of each.
			CameraControl.cameraRotable = true;
			if(CameraControl.whitegrabbed){ 
				if(relocating == false){ 
					StartCoroutine(RelocateBall()); 
				}
			}
			else{
				if(computingshot == false) { 
					StartCoroutine(ComputerShot()); 
				}
			}
		}
		
		// Each ball publishes its position every frame for the computer player's planning.
		worldposition[mynumber] = transform.position;
                            
		if(PlayIntroSound.isMobile){
			// Touch release shoots once the table is still, on the local player's turn.
			if((Input.GetMouseButtonUp(0)) && Ball_Spin_8Ball.allstopped) {
				if((UISettings.selectionMode == 0) || ((UISettings.selectionMode == 1) && (UISettings.computer == false))  || ((UISettings.selectionMode == 1) && (UISettings.computer) && (UISettings.myturn == UINavigation.currentplayer)) || ((UISettings.selectionMode == 2) && (UISettings.myturn == UINavigation.currentplayer))  ){
					// Lifting the finger drops a cue ball being placed, and the camera is freed.
					if(CameraControl.whitegrabbed && mynumber == 0){
						transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0,0,0);
						transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0,0,0);
						CameraControl.whitegrabbed = false;
						CameraControl.cameraRotable = true;
                        CameraControl.cameraZoom = true;
                    }
					if(shootingline.gameObject.GetComponent<Renderer>().enabled && mynumber == 0){
                        if (UISettings.selectionMode == 1 && UISettings.computer && UINavigation.currentplayer == 2)
                        {
                            // Returning here skips the rest of Update for this frame.
                            return;
                        }
                        BeginCueShotIfPowerfulEnough();
                        CameraControl.cameraRotable = true;
                        CameraControl.cameraZoom = true;
                    }
				}
			}
		
			// A touch lands within 2.5 of the cue ball while the camera is free.
			if((Input.GetMouseButtonDown(0)) && CameraControl.cameraRotable && mynumber == 0)
            {
				touchdist = touchDistance(Input.GetTouch(0).position, transform.position);
				if(Ball_Spin_8Ball.pocketson && Ball_Spin_8Ball.allstopped && mynumber == 0 && CameraControl.whitegrabbed == false && UINavigation.finished == false && touchdist<2.5f)
				{
					if((UISettings.selectionMode <= 1) || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer))
					{	
                		SpeakString("Please select the pocket first.");
					}
				}
				// Aiming needs one finger, the spin panel closed, no ball in hand, an unfinished
				// game, no message and no pending pocket call.
				if(Input.touchCount == 1 && Ball_Spin_8Ball.allstopped && spinScript.bigSpinBall.activeSelf == false && mynumber == 0 && CameraControl.whitegrabbed == false && UINavigation.finished == false && touchdist<2.5f && !UINavigation.messagenabler && !Ball_Spin_8Ball.pocketson){
					if((UISettings.selectionMode <= 1) || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)){ 
						CameraControl.cameraRotable = false;
                        CameraControl.cameraZoom = false;
                        Stick_Control.showme = true;
						cuestick.transform.position = transform.position;
						shootingline.gameObject.GetComponent<Renderer>().enabled = true;
						shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = true;
                        UINavigation.allowswap = true;
                        shootpointer = transform.position;
                    }
				}
			}
		
			// While aiming, the first touch drives the aim exactly as OnMouseDrag does with the
			// mouse.
			if(Input.touchCount > 0 && shootingline.gameObject.GetComponent<Renderer>().enabled && mynumber == 0){
				if((UISettings.selectionMode == 0) || ((UISettings.selectionMode == 1) && (UISettings.computer == false))  || ((UISettings.selectionMode == 1) && (UISettings.computer) && (UISettings.myturn == UINavigation.currentplayer)) || ((UISettings.selectionMode == 2) && (UISettings.myturn == UINavigation.currentplayer))){
					ballPos = Camera.main.WorldToViewportPoint(shootpointer);
					Vector3 pos2 = Camera.main.ScreenToWorldPoint(new Vector3(Input.GetTouch(0).position.x, Input.GetTouch(0).position.y, ballPos.z));

					shootpointer.x = pos2.x;
	                shootpointer.y = 4.46013f;
	                shootpointer.z = pos2.z;

					deltax = (shootpointer.x - transform.position.x) * 20;
					deltay = (shootpointer.z - transform.position.z) * 20;

					CueStickControl();
				}
			}
		}
	}

	// Finds the point that the touch lands on
	public virtual Vector3 touchPosition(Vector3 touchPos, Vector3 objectPos){
    	// Casts the touch ray onto a plane through objectPos. The plane's normal is the camera's
    	// position taken as a direction from the origin, not the camera's view direction.
    	Ray touchRay = Camera.main.ScreenPointToRay(touchPos);
    	Plane targetPlane = new Plane(Camera.main.gameObject.transform.position/Camera.main.gameObject.transform.position.magnitude, objectPos);
    	float distance = 0f;
    	Vector3 interPoint = Vector3.zero;
		// If the ray runs parallel to the plane or points away from it, the origin is returned.
		if (targetPlane.Raycast(touchRay, out distance)) {
	        interPoint = touchRay.GetPoint(distance);
	    }
        return interPoint;
	}
	
	// Finds the object's distance from the touch
    public virtual float touchDistance(Vector3 touchPos, Vector3 objectPos){
        // Distance between objectPos and that plane point; touchPosition falls back to the origin
        // when the ray misses.
        Vector3 touchPunto = touchPosition(touchPos, objectPos);
        return (objectPos - touchPunto).magnitude;
    }

    /// <summary>Records the 8-ball's pocket from the nearest detector when none was recorded yet.</summary>
    public static void RecordEightBallPocketFromPosition(Vector3 ballPos)
    {
        // The first recorded pocket wins; a later call does nothing.
        if (Ball_Spin_8Ball.pocketedpocket > 0)
        {
            return;
        }

        Pocket_Detector[] pockets = Object.FindObjectsOfType<Pocket_Detector>();
        if (pockets == null || pockets.Length == 0)
        {
            return;
        }

        // Squared distances sort the same way as real ones, so no square root is needed to find
        // the nearest.
        float best = float.MaxValue;
        int bestId = 0;
        for (int i = 0; i < pockets.Length; i++)
        {
            if (pockets[i] == null)
            {
                continue;
            }

            float d = (pockets[i].transform.position - ballPos).sqrMagnitude;
            if (d < best)
            {
                best = d;
                bestId = pockets[i].mynumber;
            }
        }

        // Pocket 0 means no usable detector, and the recorded pocket stays unset.
        if (bestId > 0)
        {
            Ball_Spin_8Ball.pocketedpocket = bestId;
            Debug.Log($"[8Ball] Recorded 8-ball pocket {bestId} from nearest detector (dist²={best})");
        }
    }

    /// <summary>
    /// Returns a ball number for a collided object. It prefers the Ball_Control_8Ball component on
    /// the object or its parent; otherwise it parses the text after "Ball", so "Ball 12" gives 12.
    /// -1 means it is not a ball.
    /// </summary>
    public static int ResolveHitBallNumber(GameObject go)
    {
        if (go == null)
        {
            return -1;
        }

        Ball_Control_8Ball b = go.GetComponent<Ball_Control_8Ball>();
        if (b == null)
        {
            b = go.GetComponentInParent<Ball_Control_8Ball>();
        }

        if (b != null)
        {
            return b.mynumber;
        }

        string name = go.name;
        int idx = name.IndexOf("Ball");
        if (idx < 0)
        {
            return -1;
        }

        string tail = name.Substring(idx + 4).Trim();
        if (int.TryParse(tail, out int n))
        {
            return n;
        }

        return -1;
    }

    /// <summary>
    /// Works out the cleared-group flags from the pocket flags. allin1 is true when player 1's
    /// group (groupballs1) is fully pocketed, allin2 when the other group is. For example, "Stripe"
    /// with 9–15 all down sets allin1; with groups "None" both are false.
    /// </summary>
    public static void RecomputeAllInFlags()
    {
        if (pocketed == null || pocketed.Length < 16)
        {
            return;
        }

        bool s1All = true;
        for (int i = 1; i < 8; i++)
        {
            if (!pocketed[i])
            {
                s1All = false;
            }
        }

        bool s2All = true;
        for (int i = 9; i < 16; i++)
        {
            if (!pocketed[i])
            {
                s2All = false;
            }
        }

        Ball_Spin_8Ball.allin1 =
            (Ball_Spin_8Ball.groupballs1 == "Solid" && s1All) ||
            (Ball_Spin_8Ball.groupballs1 == "Stripe" && s2All);

        Ball_Spin_8Ball.allin2 =
            (Ball_Spin_8Ball.groupballs1 == "Solid" && s2All) ||
            (Ball_Spin_8Ball.groupballs1 == "Stripe" && s1All);
    }

    /// <summary>
    /// Only a player whose group is fully pocketed may contact the 8 first; any other currentplayer
    /// value returns false.
    /// </summary>
    public static bool CurrentPlayerMayHitEight()
    {
        if (UINavigation.currentplayer == 1)
        {
            return Ball_Spin_8Ball.allin1;
        }

        if (UINavigation.currentplayer == 2)
        {
            return Ball_Spin_8Ball.allin2;
        }

        return false;
    }

    /// <summary>Legal first object touch per group (numeric banks, not Unity object names).</summary>
    public static bool IsLegalFirstObjectBall(int hitBall)
    {
        // Not a ball (-1) or the cue ball (0) is never a legal first touch.
        if (hitBall <= 0)
        {
            return false;
        }

        string groups = Ball_Spin_8Ball.groupballs1;
        // While groups are open any object ball is legal, the 8 included.
        if (groups == null || groups == "None")
        {
            return true;
        }

        if (hitBall == 8)
        {
            return CurrentPlayerMayHitEight();
        }

        // groupballs1 is player 1's group, so player 2's legal range is the other one. Under
        // "Solid", player 2 must hit 9–15 first.
        int p = UINavigation.currentplayer;
        if (groups == "Solid" && p == 1)
        {
            return hitBall < 8;
        }

        if (groups == "Stripe" && p == 1)
        {
            return hitBall > 8;
        }

        if (groups == "Stripe" && p == 2)
        {
            return hitBall < 8;
        }

        if (groups == "Solid" && p == 2)
        {
            return hitBall > 8;
        }

        return false;
    }

    /// <summary>
    /// Puts the cue ball back on its respot point after a scratch. The first yield keeps
    /// pocketed[0] true for the rest of the frame that started it, so the end-of-shot foul checks
    /// still see the scratch.
    /// </summary>
    public virtual IEnumerator Respotwhite(){
		yield return null;
		pocketed[0] = false;
		transform.position = initpos;
		// Same overlap fix as in Update: step toward the centre in 0.01 increments, then jump 2 to
		// the left inside the central square.
		Collider[] colliders = Physics.OverlapSphere(transform.position, 0.5f);
		bool foundPosition = false;
		while(!foundPosition && (colliders.Length > 1 || (colliders.Length == 1 && colliders[0].name != transform.name))) {
			if(transform.position.x > 0.5f){
				transform.position = new Vector3(transform.position.x - 0.01f, transform.position.y, transform.position.z);
			}
			if(transform.position.x < -0.5f){
				transform.position = new Vector3(transform.position.x + 0.01f, transform.position.y, transform.position.z);
			}
			if(transform.position.x <= 0.5f && transform.position.x >= -0.5f){
				if(transform.position.z > 0.5f){
					transform.position = new Vector3(transform.position.x, transform.position.y, transform.position.z - 0.01f);
				}
				if(transform.position.z < -0.5f){
					transform.position = new Vector3(transform.position.x, transform.position.y, transform.position.z + 0.01f);
				}
				if(transform.position.z <= 0.5f && transform.position.z >= -0.5f){
					transform.position = new Vector3(transform.position.x - 2.00f, transform.position.y, transform.position.z);
					foundPosition = true;
				}
			}
        colliders = Physics.OverlapSphere(transform.position, 0.5f);
        }			
												
		// The respotted ball starts at rest.
		transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0,0,0);
		transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0,0,0);
}

/// <summary>
/// On the online shooter's client, the game end waits 10 seconds before it is set and sent;
/// elsewhere it is immediate.
/// </summary>
public virtual IEnumerator WaitForAcceptance()
{
	if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin && UISettings.myturn == UINavigation.currentplayer)
	{
		yield return new WaitForSeconds(10.0f); // Allow the opponent to respond to the claim of victory
	}
	UINavigation.finished = true;
    if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
    {
        Billiards8BallPoseSync.SendRemoteFinishGame(UINavigation.winner);
    }
}

	/// <summary>
	/// Plans and plays the computer's shot. For each allowed target it scans 2000 directions for
	/// the widest run that reaches the target with the fewest cushions. It then sweeps 100
	/// directions around that guess at rising strength for paths that pot counted balls. It keeps
	/// the candidate with the fewest contacts, animates the cue over 50 frames and shoots.
	/// </summary>
	public virtual IEnumerator ComputerShot(){
		int k = 0;
		int lowerbounce = 100;
		float lowerdeltax = 0;
		float lowerdeltay = 0;
		int lowerpocket = 0;
		int pocket = 0;
		int tope = 16;
		Vector3 grabpoint = Vector3.zero;
		Vector3 grabpoint1 = Vector3.zero;
		Vector3 grabpoint2 = Vector3.zero;
        computingshot = true;
		
		// Wait for the scripts to finish
		yield return null; 
		yield return null;

        // With the 8 already down there is nothing to plan, and the guard is released.
        if (pocketed[8]){
            computingshot = false;
            yield break;
        }

		// Calculate deltax and deltay
		computershot = true;
		float currentdx;
		// Breaking from the kitchen: a full-power shot along +x (the negated deltax) with up to ±5
		// of sideways variation.
		if(kitchenstart == true){
			deltax = -200;
			deltay = UnityEngine.Random.Range(-5f,5f);

		}
		else{
			// The computer is player 2, so its balls are the opposite of groupballs1. Under
			// "Stripe" the loop covers 1–7 and reaches the 8 only when allin2 holds. Under "Solid"
			// it jumps to the 8 or to 9 and runs to 15. With groups open it skips the 8.
			if (Ball_Spin_8Ball.groupballs1 == "Stripe"){ 
				tope = 9;
			}
			for (m = 1; m < tope; m++){
				// Yielding once per candidate spreads the scans over several frames.
				yield return null;

				if((Ball_Spin_8Ball.groupballs1 == "Solid") && m < 8){ 
					if(Ball_Spin_8Ball.allin2){ m = 8; }
					else{ m = 9; }
				}
				if(Ball_Spin_8Ball.groupballs1 == "Stripe" && m == 8 ){ 
					if(Ball_Spin_8Ball.allin2){ m = 8; }
					else{ m = 16; }
				}
				if(Ball_Spin_8Ball.groupballs1 == "None" && m == 8 ){ m++; }
					

				if(m < 16 && pocketed[m] == false){

				targetball = m;
				// 2000 evenly spaced unit directions, about 0.18° apart. Each scores the number of
				// cushions before the target, or 100 when another ball is met first.
				int cuantos = 2000;
				float[] colHits = new float[cuantos];
				float[] deltarangex = new float[cuantos];
				float[] deltarangey = new float[cuantos];
				scanmode = true;
				for (n = 0; n < cuantos; n++){
					currentdx = n * 2 * Mathf.PI / cuantos;
	            	deltax = Mathf.Cos(currentdx);
	            	deltay = Mathf.Sin(currentdx);
	            	firstHit = 0;
				    allHits = 0;
				    cushionsHit = 0;
				    drawcalls = 0;
				    // scanmode makes the trace stop at the first ball, and force 150 lets it
				    // bounce off many cushions.
				    DrawTrajectories(transform.position, new Vector3(deltax, 0, deltay),150.00f,0);
				    if(firstHit == targetball){
				    	colHits[n] = cushionsHit;
				    }
				    else{
				    	colHits[n] = 100;
				    }
				    deltarangex[n] = deltax;
				    deltarangey[n] = deltay;
				}
				int lowestbouncehit = 200;
				for (n = 0; n < cuantos; n++){
					if(colHits[n] < lowestbouncehit){ lowestbouncehit = (int)colHits[n]; }
				}
				// Run lengths of neighbouring directions that share the lowest cushion count
				// (under 20). Directions 10–14 all at 0 give the values 1 to 5 at those indices.
				int[] totalseguidas = new int[cuantos];
				for (n = 0; n < cuantos; n++){
					if(colHits[n] == lowestbouncehit && colHits[n] < 20){
						if(n == 0){ totalseguidas[n] = 1; }
						else{ totalseguidas[n] = totalseguidas[n-1] + 1; }
					}
				}
				int totalserie = 0;
				for (n = 0; n < cuantos; n++){
					if(totalseguidas[n] > totalserie ){ totalserie = totalseguidas[n];}
				}
				// Picks the middle of the longest run, the last one if several tie. A run of 5
				// ending at 14 gives 14 − round(5/2) = 14 − 2 = 12; integer division happens
				// before rounding.
				if( totalserie > 0){
					for (n = 0; n < cuantos; n++){
						if(totalseguidas[n] == totalserie ){ selpos = (int)(n-Mathf.Round((float)(totalserie/2))); }
					}
					// Negated, because a strike sends the ball along the negated aim.
					deltax = -deltarangex[selpos];
					deltay = -deltarangey[selpos];
				}
				Vector3 dirball = worldposition[targetball];
				// When the target can be hit straight, the aim becomes the full vector from the
				// target to the cue ball, which points the strike at the target's centre.
				if(lowestbouncehit == 0){
					firstDeltax = transform.position.x - dirball.x;
					firstDeltay = transform.position.z - dirball.z;
				}
				else{
					firstDeltax = deltax;
					firstDeltay = deltay;
				}

				scanmode = false;

				// Sweep aim directions around the first guess with a growing strength
				for(k = 25; k < 210; k += 25) {
					deltax = firstDeltax;
					deltay = firstDeltay;
					grabpoint = new Vector3(deltax, 0, deltay);
					// Horizontal perpendicular of the guess. The guess plus or minus this vector,
					// rescaled to length k, bounds the arc that is sampled.
					Vector3 dir2 = Vector3.Cross(grabpoint, new Vector3(0,1,0)).normalized;
					grabpoint1 = (grabpoint+dir2).normalized * k;
					grabpoint2 = (grabpoint-dir2).normalized * k;
					float[] tdeltax = new float[100];
					float[] tdeltay = new float[100];
					int[] tbounce = new int[100];
					int[] tpocket = new int[100];
					// Sample 0 uses the guess unchanged; after that, sample n uses the arc point
					// at t = (n−1)/100.
					for (n = 0; n < 100; n++){
						deltax = grabpoint.x;
						deltay = grabpoint.z;
						hitCount = 0;
						firstHit = 0;
						drawcalls = 0;
						// Trace force is 0.4 of the aim length, so k = 100 traces 40 units.
						DrawTrajectories(transform.position, new Vector3(-deltax, 0, -deltay).normalized, new Vector2(deltax, deltay).magnitude*.4f,0);
						if(hitCount > 0){
							tdeltax[n] = deltax;
							tdeltay[n] = deltay;
							tbounce[n] = hitCount;
							tpocket[n] = targetpocket;
						}
						else{
							tbounce[n] = 0; 
						}
						grabpoint = Vector3.Slerp(grabpoint1, grabpoint2 , n*.01f);
					} 
					// Best pot score among the samples; runs of samples sharing it are measured
					// the same way as in the scan.
					int totaltristepp = 0;
					for (n = 0; n < 100; n++){
						if(tbounce[n]>totaltristepp){ totaltristepp =tbounce[n]; }
					}
					int[] totaltristepp2 = new int[100];
					for (n = 0; n < 100; n++){
						totaltristepp2[n] = 0;
						if(tbounce[n]==totaltristepp && tbounce[n] > 0){
							if(n == 0){ totaltristepp2[n] = 1; }
							else{ totaltristepp2[n] = totaltristepp2[n-1] + 1; }
						}
					}
					int totaltristepp3 = 0;
					for (n = 0; n < 100; n++){
						if(totaltristepp2[n] > totaltristepp3 ){ totaltristepp3 = totaltristepp2[n];}
					}
					// This random index is replaced by the middle of the best run before it is
					// used.
					selpos = UnityEngine.Random.Range(25,75);
					if( totaltristepp3 > 0){
						for (n = 0; n < 100; n++){
							if(totaltristepp2[n] == totaltristepp3 ){ selpos = (int)(n-Mathf.Round((float)(totaltristepp3/2))); }
						}
						deltax = tdeltax[selpos];
						deltay = tdeltay[selpos];
						pocket = tpocket[selpos];
						// Setting k to 2000 ends the loop; after the loop's += 25, k ≥ 2000 marks
						// that a potting aim was found.
						k = 2000;
					}
				}
				if(k >= 2000){
					allHits = 0;
					drawcalls = 0;
					DrawTrajectories(transform.position, new Vector3(-deltax, 0, -deltay).normalized, new Vector2(deltax, deltay).magnitude*.4f,0);
					// Among targets, the final aim with the fewest contacts wins; a tie goes to
					// the later target.
					if(allHits <= lowerbounce){
						lowerbounce = allHits;
						lowerdeltax = deltax;
						lowerdeltay = deltay;
						lowerpocket = pocket;
					}
				}
				}
			}

			// If no target gave a potting aim, the last computed aim is played at a quarter of its
			// strength.
			if(lowerdeltax == 0 && lowerdeltay == 0 ){
			 	deltax = deltax * .25f;
				deltay = deltay * .25f;
			}
			else{
				deltax = lowerdeltax;
				deltay = lowerdeltay;
			}
		}

		// When aiming at the 8 with its group cleared, the computer calls the chosen pocket and
		// waits 2 seconds before aiming.
		if(targetball == 8 && Ball_Spin_8Ball.allin2 == true){
				Pocket_Selector.remoteselection = lowerpocket;
			yield return new WaitForSeconds(2);
		}

		float tmpdeltax = deltax;
		float tmpdeltay = deltay;

		Stick_Control.showme = true;
		cuestick.transform.position = transform.position;
		ballx = Screen.width * ballposition[mynumber].x;
		bally = Screen.height * ballposition[mynumber].y;
		shootingline.gameObject.GetComponent<Renderer>().enabled = true;
		shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = true;
        UINavigation.allowswap = true;
        shootpointer = transform.position;
        // The cue starts at 1% of the chosen aim and grows to full over 50 frames. Slerp clamps t,
        // so the frames past t = 1 hold full power.
        deltax = tmpdeltax * .01f;
		deltay = tmpdeltay * .01f;

		grabpoint1 = new Vector3(deltax, 0, deltay);
		grabpoint = grabpoint1;
		grabpoint2 = new Vector3(tmpdeltax, 0, tmpdeltay);
		for (n = 0; n < 50; n++){
	    	deltax = grabpoint.x;
	    	deltay = grabpoint.z;
	    	CueStickControl();
		    grabpoint = Vector3.Slerp(grabpoint1, grabpoint2 , (n+1)*(1f/49));
		    yield return null;
		}
		

        // A short pause after the aim animation, then the same release path a human uses.
        yield return new WaitForSeconds(0.2f);     
        if(UINavigation.directcamera == true)
        {
            UINavigation.swapcam = true;
        }
        UINavigation.allowswap = false;
        BeginCueShotIfPowerfulEnough();
		computingshot = false;
    }

	public virtual void DefineTargetBall(){
	}

    /// <summary>
    /// Simulates a path for aiming, bouncing off cushions and splitting at ball contacts. For the
    /// computer player it fills firstHit, allHits, cushionsHit, hitCount and targetpocket;
    /// ballNumber is the ball being traced, 0 for the cue ball. A call with no force casts no rays.
    /// </summary>
    public virtual void DrawTrajectories(Vector3 ball1pos, Vector3 dir1, float force1, int ballNumber)	// ballNumber: ball whose path is traced (computer player)
    {
        RaycastHit hit1 = default(RaycastHit);
        RaycastHit hit2 = default(RaycastHit);
        RaycastHit hit3 = default(RaycastHit);
        Vector3 pos1 = default(Vector3);

        drawcalls++;
        if (drawcalls > 50)
        {
            return;
        }
        // The side rays are offset 0.5 to each side, a ball's radius, so a glancing contact is
        // still found.
        Vector3 perp1 = Vector3.Cross(dir1, new Vector3(0, 1, 0)).normalized * 0.5f;
        bool colision1 = false;
        bool colision1emb = false;
        bool colision1emb2 = false;

        // Check 3 times (center, left and right of the direction) for straight trajectory
        if (force1 > 0.0f)
        {
            colision1 = Physics.Raycast(ball1pos, dir1, out hit1, force1 + 0.50f);
            colision1emb = Physics.Raycast(ball1pos + perp1, dir1, out hit2, force1);   // RIGHT?
            colision1emb2 = Physics.Raycast(ball1pos - perp1, dir1, out hit3, force1);  // LEFT?
        }
        if (colision1 || colision1emb || colision1emb2)
        {
            string objname = "";
            // The centre ray only counts when neither side ray hit. When both sides hit, the
            // nearer side wins.
            if (colision1 && !colision1emb && !colision1emb2)   // IF Center hit a colision
            {
                pos1 = hit1.transform.position;
                objname = hit1.transform.name;
            }
            if (colision1emb && !colision1emb2)   // If RIGHT hit a colision (and not LEFT)
            {
                pos1 = hit2.transform.position;
                objname = hit2.transform.name;
            }
            if (!colision1emb && colision1emb2)    // If LEFT hit a colision (and not RIGHT)
            {
                pos1 = hit3.transform.position;
                objname = hit3.transform.name;
            }
            if (colision1emb && colision1emb2)
            {
                if (hit2.distance < hit3.distance)  // IF RIGHT is closest, dir1
                {
                    pos1 = hit2.transform.position;
                    objname = hit2.transform.name;
                }
                else   // If LEFT is closest dir1
                {
                    pos1 = hit3.transform.position;
                    objname = hit3.transform.name;
                }
            }
            if (objname.Contains("Ball") && objname != "Ball 0")
            {
                allHits++;
                // The ball number is parsed from a name of the form "Ball N".
                int ballnumhit = int.Parse(objname.Replace("Ball ", ""));
                if (firstHit == 0) { firstHit = ballnumhit; }
                // In scan mode only the first ball matters, so the trace stops here.
                if (scanmode == true) { return; }
                float deltapx = pos1.x - ball1pos.x;
                float deltapz = pos1.z - ball1pos.z;
                if (dir1.x == 0){ dir1.x = .00000000001f; }
                float ratiodir = dir1.z / dir1.x;
                // Solves for the point on the shot line (through the origin, slope ratiodir) that
                // lies 1 unit from the target centre: (1+r²)x² − 2(dx+r·dz)x + (dx²+dz²−1) = 0.
                // Its two roots are the cue ball's centre at first contact and the exit point.
                float xb2 = (2 * deltapx + 2 * deltapz * ratiodir + Mathf.Sqrt((2 * deltapx + 2 * deltapz * ratiodir) * (2 * deltapx + 2 * deltapz * ratiodir) - 4 * (1 + ratiodir * ratiodir) * (deltapx * deltapx + deltapz * deltapz - 1))) / (2 + 2 * ratiodir * ratiodir);
                float xb1 = (2 * deltapx + 2 * deltapz * ratiodir - Mathf.Sqrt((2 * deltapx + 2 * deltapz * ratiodir) * (2 * deltapx + 2 * deltapz * ratiodir) - 4 * (1 + ratiodir * ratiodir) * (deltapx * deltapx + deltapz * deltapz - 1))) / (2 + 2 * ratiodir * ratiodir);
                // A positive discriminant means the line passes within 1 unit of the target
                // centre; otherwise the ball is not traced further.
                if ((2 * deltapx + 2 * deltapz * ratiodir) * (2 * deltapx + 2 * deltapz * ratiodir) > 4 * (1 + ratiodir * ratiodir) * (deltapx * deltapx + deltapz * deltapz - 1))
                {
                   
                    float zapz = (ratiodir * xb1);
                    float zzapz = (ratiodir * xb2);
                    Vector3 xvector;
                    if (new Vector3(xb1, 0, zapz).magnitude < new Vector3(xb2 + 0.1f, 0, zzapz + 0.1f).magnitude) { xvector = new Vector3(xb1, 0, zapz); }
                    else { xvector = new Vector3(xb2 + 0.1f, 0, zzapz + 0.1f); }
                    Vector3 pos2 = ball1pos + xvector;
                    // The target leaves along the line of centres with cos(angle) of the remaining
                    // force. The cue ball leaves perpendicular with sin(angle). A straight hit
                    // (angle 0) gives all the force to the target.
                    Vector3 dir2 = pos1 - pos2;
                    float angle = Mathf.Atan2(dir1.x, dir1.z);
                    float angulo = Mathf.Atan2(dir2.x, dir2.z);
                    float angmin = angle - angulo;
                    float reforce1 = force1 - xvector.magnitude;
                    DrawTrajectories(pos1, dir2.normalized, Mathf.Abs(reforce1 * Mathf.Cos(angmin)), ballnumhit);	// Trace the struck ball
                    Vector3 perp2 = Vector3.Cross(dir2, new Vector3(0, 1, 0)).normalized;
                    DrawTrajectories(pos2, (perp2 * -Mathf.Sin(angmin)).normalized, Mathf.Abs(reforce1 * Mathf.Sin(angmin)), ballNumber);
                    return;
                }
            }

            else  // Anything other than a ball has been hit
            {
                // Check Cushion 5 (Left?) and Cushion 2 (Right?)
                if (objname == "Banda5" || objname == "Banda2")
                {
                	// Short cushions sit at x = ∓12.5 (Banda5 left, Banda2 right). The path is cut
                	// at that x, its x direction is reversed, and the force is reduced by the
                	// distance travelled.
                	cushionsHit++;
                    allHits++;
                    if (objname == "Banda5"){ pos1.x = -12.5f; }
                    else{ pos1.x = 12.5f; }
                    pos1.y = ball1pos.y;
                    if (dir1.x == 0) { dir1.x = .00000000001f; }
                    float ratiodir = dir1.z / dir1.x;
                    pos1.z = ball1pos.z + (pos1.x - ball1pos.x) * ratiodir;
                    Vector3 dir2 = new Vector3(-dir1.x, 0, dir1.z);
                    float force2 = force1 - Vector3.Distance(pos1, ball1pos);
                    DrawTrajectories(pos1, dir2, force2, ballNumber);
                }
                if (objname == "Banda1" || objname == "Banda3" || objname == "Banda4" || objname == "Banda6")		// Long cushions
                {
                	// Long cushions sit at z = -6 (Banda3, Banda4) and z = 6 (Banda1, Banda6);
                	// here the z direction is reversed.
                	cushionsHit++;
                    allHits++;
                    if (objname == "Banda3" || objname == "Banda4"){ pos1.z = -6f; }
                    else{ pos1.z = 6f; }
                    pos1.y = ball1pos.y;
                    if (dir1.z == 0) { dir1.z = .00000000001f; }
                    float ratiodir = dir1.x / dir1.z;
                    pos1.x = ball1pos.x + (pos1.z - ball1pos.z) * ratiodir;
                    Vector3 dir2 = new Vector3(dir1.x, 0, -dir1.z);
                    float force2 = force1 - Vector3.Distance(pos1, ball1pos);
                    DrawTrajectories(pos1, dir2, force2, ballNumber);
                }
				// An object ball reaching a pocket detector after the target was hit first adds
				// its number to the pot score. It is taken back out when that ball is not one the
				// computer may pot (stripes and 8 under "Stripe", solids and 8 under "Solid",
				// unless allin2).
				if(objname.Contains("Detector") && ballNumber != 0)
				{	// Only for the computer player
					if (firstHit == targetball){
						hitCount = hitCount + ballNumber;
				        targetpocket = int.Parse(objname.Replace("Detector", ""));
				        if (Ball_Spin_8Ball.groupballs1 == "Stripe" && ballNumber >= 8 && Ball_Spin_8Ball.allin2 == false){ hitCount = hitCount - ballNumber; }
				        if (Ball_Spin_8Ball.groupballs1 == "Solid" && ballNumber <= 8  && Ball_Spin_8Ball.allin2 == false){ hitCount = hitCount - ballNumber; }
					}
				}
				// Pocket selectors count the same way as detectors.
				if(objname.Contains("Selector") && ballNumber != 0)
				{	// Only for the computer player
					if (firstHit == targetball){
						hitCount = hitCount + ballNumber;
				        targetpocket = int.Parse(objname.Replace("Selector", ""));
				        if (Ball_Spin_8Ball.groupballs1 == "Stripe" && ballNumber >= 8 && Ball_Spin_8Ball.allin2 == false){ hitCount = hitCount - ballNumber; }
				        if (Ball_Spin_8Ball.groupballs1 == "Solid" && ballNumber <= 8  && Ball_Spin_8Ball.allin2 == false){ hitCount = hitCount - ballNumber; }
					}
				}
				// The cue ball reaching a pocket cancels any pot score, and firstHit = 16 stops
				// further credit on this path.
				if(objname.Contains("Detector") && ballNumber == 0)
				{	// Only for the computer player
					if (firstHit == targetball)
					{
						hitCount = 0;
				        firstHit = 16;
					}
				}
			}
		}
    }

    /// <summary>
    /// Places the cue ball in hand for the computer. On the break it uses a fixed spot behind the
    /// line. Otherwise it chooses the allowed ball closest to a pocket it can see and puts the cue
    /// ball 2 units behind that ball on the pocket line. The spot is then clamped and nudged like a
    /// human drag.
    /// </summary>
    public virtual IEnumerator RelocateBall()	// Computer player: place the cue ball in hand
    {
        RaycastHit hit4;
        relocating = true;
        yield return null;
        yield return null;
        Vector3 dir;
        if(kitchenstart == true){ transform.position = new Vector3(-7.35f, 4.47f, 0); }
        else{
	        Vector3[] centersd = new Vector3[6];
	        // The six pocket detectors are looked up by name and must exist as "Detector1" to
	        // "Detector6".
	        centersd[0] = GameObject.Find("Detector1").transform.position;
	        centersd[1] = GameObject.Find("Detector2").transform.position;
	        centersd[2] = GameObject.Find("Detector3").transform.position;
	        centersd[3] = GameObject.Find("Detector4").transform.position;
	        centersd[4] = GameObject.Find("Detector5").transform.position;
	        centersd[5] = GameObject.Find("Detector6").transform.position;
	        float nearestDistance = 100.0f;
	        targetball = 16;
	        Vector3 hitpoint = centersd[0];
			
			int tope = 16;
			if (Ball_Spin_8Ball.groupballs1 == "Stripe"){ 
				tope = 9;
			}

	        for (m = 1; m < tope; m++)
	        {
				if((Ball_Spin_8Ball.groupballs1 == "Solid") && m < 8){ 
					if(Ball_Spin_8Ball.allin2){ m = 8; }
					else{ m = 9; }
				}
				if(Ball_Spin_8Ball.groupballs1 == "Stripe" && m == 8 ){ 
					if(Ball_Spin_8Ball.allin2){ m = 8; }
					else{ m = 16; }
				}
				if(Ball_Spin_8Ball.groupballs1 == "None" && m == 8 ){ m++; }

	            if (m < 16 && pocketed[m] == false)
	            {
	                Vector3 nearPocket = centersd[0];
	                for (n = 0; n < 6; n++)
	                {
	                    // A pocket replaces the current nearest only when it is at least as close
	                    // and a ray from the ball reaches a Detector first. A blocked first pocket
	                    // moves the default to the second pocket.
	                    if (Vector3.Distance(worldposition[m], centersd[n]) <= Vector3.Distance(worldposition[m], nearPocket))
	                    {
	                        dir = centersd[n] - worldposition[m];
	                        if (Physics.Raycast(worldposition[m], dir, out hit4, 200))
	                        {
	                            if (hit4.transform.name.Contains("Detector"))
	                            { 
	                                nearPocket = centersd[n];
	                            }
	                            else
	                            {
	                                if (n == 0){ nearPocket = centersd[1]; }
	                            }
	                        }
	                    }
	                }
	                // The target becomes the allowed ball that is closest to its open pocket.
	                if (Vector3.Distance(worldposition[m], nearPocket) < nearestDistance)
	                {
	                    nearestDistance = Vector3.Distance(worldposition[m], nearPocket);
	                    targetball = m;
	                    hitpoint = nearPocket;
	                }
	            }
	        }
	        // No ball had a pocket within 100: the last allowed unpocketed ball becomes the
	        // target, and its nearest open pocket is found the same way.
	        if (targetball == 16)
	        {
				tope = 16;
				if (Ball_Spin_8Ball.groupballs1 == "Stripe"){ 
					tope = 9;
				}
				for (m = 1; m < tope; m++)
				{
					if((Ball_Spin_8Ball.groupballs1 == "Solid") && m < 8){ 
						if(Ball_Spin_8Ball.allin2){ m = 8; }
						else{ m = 9; }
					}
					if(Ball_Spin_8Ball.groupballs1 == "Stripe" && m == 8 ){ 
						if(Ball_Spin_8Ball.allin2){ m = 8; }
						else{ m = 16; }
					}
					if(Ball_Spin_8Ball.groupballs1 == "None" && m == 8 ){ m++; }

                    if (m < 16 && pocketed[m] == false)
                    {
                        targetball = m;
                    }
                }
                for (n = 0; n < 6; n++)
                {
                    if (Vector3.Distance(worldposition[targetball], centersd[n]) <= Vector3.Distance(worldposition[targetball], hitpoint))
                    {
                        dir = centersd[n] - worldposition[targetball];
                        if (Physics.Raycast(worldposition[targetball], dir, out hit4, 200))
                        {
                            if (hit4.transform.name.Contains("Detector"))
                            {
                                hitpoint = centersd[n];
                            }
                            else
                            {
                                if (n == 0){ hitpoint = centersd[1];}
                            }
                        }
                    }
                }
            }
            dir = hitpoint - worldposition[targetball];
            // The cue ball goes 2 units behind the target, opposite the pocket. A target at (0, 0)
            // with a pocket at (12, 6) places it near (-1.79, -0.89).
            transform.position = worldposition[targetball] - dir.normalized * 2;
            if (transform.position.z > 5.9f){
                transform.position = new Vector3(transform.position.x, transform.position.y, 5.9f);
            }
            if (transform.position.z < -5.98f){
                transform.position = new Vector3(transform.position.x, transform.position.y, -5.98f);
            }
            if (transform.position.x > 12.5f){
                transform.position = new Vector3(12.5f, transform.position.y, transform.position.z);
            }
            if (transform.position.x < -12.5f){
                transform.position = new Vector3(-12.5f, transform.position.y, transform.position.z);
            }
			if(transform.position.x < -11.00f){ 	// IN KITCHEN D (Left)
				Vector3 centroD = new Vector3(-6.0f,4.47f,0);
				if((transform.position - centroD).magnitude > 8.0f){
					transform.position = (transform.position - centroD).normalized * 8.0f + centroD;
				}
			}
			if(transform.position.x > 11.00f){ 	// IN KITCHEN D (Right)
				Vector3 centroD = new Vector3(6.0f,4.47f,0);
				if((transform.position - centroD).magnitude > 8.0f){
					transform.position = (transform.position - centroD).normalized * 8.0f + centroD;
				}
			}
			
			// Same overlap fix as in Update, so the placed ball does not sit inside another.
			Collider[] colliders = Physics.OverlapSphere(transform.position, 0.5f);
			bool foundPosition = false;
			while(!foundPosition && (colliders.Length > 1 || (colliders.Length == 1 && colliders[0].name != transform.name))) {
				if(transform.position.x > 0.5f){
					transform.position = new Vector3(transform.position.x - 0.01f, transform.position.y, transform.position.z);
				}
				if(transform.position.x < -0.5f){
					transform.position = new Vector3(transform.position.x + 0.01f, transform.position.y, transform.position.z);
				}
				if(transform.position.x <= 0.5f && transform.position.x >= -0.5f){
					if(transform.position.z > 0.5f){
						transform.position = new Vector3(transform.position.x, transform.position.y, transform.position.z - 0.01f);
					}
					if(transform.position.z < -0.5f){
						transform.position = new Vector3(transform.position.x, transform.position.y, transform.position.z + 0.01f);
					}
					if(transform.position.z <= 0.5f && transform.position.z >= -0.5f){
						transform.position = new Vector3(transform.position.x - 2.00f, transform.position.y, transform.position.z);
						foundPosition = true;
					}
				}
	        colliders = Physics.OverlapSphere(transform.position, 0.5f);
			}
        }
		worldposition[mynumber] = transform.position;
		transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0,0,0);
		transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0,0,0);
        // Ending ball in hand lets Update start ComputerShot on the next frame.
        CameraControl.whitegrabbed = false;
		relocating = false;
	}

    /// <summary>
    /// Draws the aim preview with a sphere cast of radius 0.5, taking the nearest hit that is not
    /// the cue ball or "Losa". It recurses off cushions until the force runs out, and it only runs
    /// while the table is still.
    /// </summary>
    public virtual void GameTrajectories(Vector3 ball1pos, Vector3 dir1, float force1)       // Aiming preview
    {
        float tempangle = 0;
        Vector3 pos1 = default(Vector3);
        Vector3 dir2 = default(Vector3);
        if (force1 > 0.0f)
        {
            if (!Ball_Spin_8Ball.allstopped)
            {
                return;
            }
            RaycastHit[] hits = null;
            hits = Physics.SphereCastAll(ball1pos, 0.5f, dir1, force1 + 0.50f);
            if (hits.Length != 0)
            {
                string objname = "";
                float dist = 1000f;
                for (n = 0; n < hits.Length;n++)
                {
                    if (hits[n].distance < dist && hits[n].transform.name != "Ball 0" && hits[n].transform.name != "Losa")
                    {
                        pos1 = hits[n].transform.position;
                        objname = hits[n].transform.name;
                        // Mirrors the target centre through the contact point, which gives the cue
                        // ball's centre at contact (2·point − centre).
                        dir2 = (pos1 - (2 * (pos1 - hits[n].point)));
                        dist = hits[n].distance;
                    }
                }
                // Nothing hit, or a pocket hit: a single green ray for the whole remaining force.
                if (dist == 1000f || objname.Contains("Detector"))
                {
                    traj.DrawTsRay(ball1pos, dir1 * force1, Color.green);
                    return;
                }
                if (objname.Contains("Ball") && objname != "Ball 0")
                {         
                    hitCount ++;
                    Vector3 dirr = pos1 - dir2;
                    float angle = Mathf.Atan2(dir1.x, dir1.z);
                    float angulo = Mathf.Atan2(dirr.x, dirr.z);
                    float angmin = angle - angulo;
                    float reforce1 = force1 - (dir2 - ball1pos).magnitude;
                    // White rays show the object ball's path (cos of the cut angle) and the cue
                    // ball's deflection (sin); the red ray runs from the cue ball to the contact
                    // position.
                    traj.DrawTsRay(pos1, (dirr * reforce1 * Mathf.Cos(angmin)), Color.white);
                    
                    Vector3 perp2 = Vector3.Cross(dirr, new Vector3(0, 1, 0)).normalized;
                    traj.DrawTsRay(dir2, (perp2 * reforce1 * -Mathf.Sin(angmin)), Color.white);
                    traj.DrawTsRay(ball1pos, dir2 - ball1pos, Color.red);
                    return;
                }
                if (objname == "Banda5" || objname == "Banda2")
                {
                    hitCount++;
                    // HIT POINT AGAINST 'RIGHT'
                    if (objname == "Banda5"){ pos1.x = -12.5f; }
                    else { pos1.x = 12.5f; }
                    pos1.y = ball1pos.y;
                    if (dir1.x == 0) { dir1.x = .00000000001f; }
                    tempangle = dir1.z / dir1.x;
                    pos1.z = ball1pos.z + (pos1.x - ball1pos.x) * tempangle;
                    dir2 = new Vector3(-dir1.x, 0, dir1.z);
                    float force2 = force1 - Vector3.Distance(pos1, ball1pos);
                    traj.DrawTsRay(ball1pos, pos1 - ball1pos, Color.red);
                    GameTrajectories(pos1, dir2, force2);
                }
                if (objname == "Banda1" || objname == "Banda3" || objname == "Banda4" || objname == "Banda6")
                {
                    hitCount++;
                    // HIT POINT AGAINST '-'
                    if (objname == "Banda3" || objname == "Banda4"){ pos1.z = -5.99f; }
                    else { pos1.z = 5.99f; }
                    pos1.y = ball1pos.y;
                    if (dir1.z == 0) { dir1.z = .00000000001f; }
                    tempangle = dir1.x / dir1.z;
                    pos1.x = ball1pos.x + (pos1.z - ball1pos.z) * tempangle;
                    dir2 = new Vector3(dir1.x, 0, -dir1.z);
                    float force2 = force1 - Vector3.Distance(pos1, ball1pos);
                    traj.DrawTsRay(ball1pos, pos1 - ball1pos, Color.red);
                    GameTrajectories(pos1, dir2, force2);
                    return;
                }
            }
            else
            {
                traj.DrawTsRay(ball1pos, dir1 * force1, Color.green);
            }
        }
    }
}
