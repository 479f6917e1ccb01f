/*
 * Drives one snooker ball as a Unity component. Every ball carries this script, and mynumber tells
 * them apart: 0 is the cue ball, 1 to 15 are the reds and 16 to 21 are the colours worth
 * mynumber-14 points. Desktop mouse handlers or mobile touch code in Update set the aim vector
 * deltax/deltay. CueStickControl turns that vector into cue angle, pull-back and aim line, and
 * Update later releases the stick as linear and angular velocity. LateUpdate on each ball detects
 * pots by height and scores them, then the cue ball's instance closes the shot, judges fouls,
 * passes the turn and ends the game. Static arrays such as pocketed, ballmotion and worldposition
 * are shared by all instances and indexed by mynumber. ComputerShot plans the computer's shot by
 * tracing rays in DrawTrajectories, while GameTrajectories draws the player's aim preview; in
 * online mode most state changes are sent through BilliardsSnookerPoseSync.
 */
using UnityEngine;
using System.Collections;
using Billiards;
using Billiards.Networking;
using BilliardsSnookerPoseSync = Billiards.Networking.BilliardsSnookerPoseSync;

/// <summary>
/// Each instance is identified by mynumber, which indexes the shared static arrays below, so
/// mynumber must stay within 0 to 21.
/// </summary>
[System.Serializable]
public class Ball_Control_Snooker : MonoBehaviour {
	
	/// <summary>
	/// Set by a right-click in free mode (selectionMode 0). While it is set the collider is a
	/// trigger and Update makes the ball follow the mouse. It is cleared on button release, when
	/// the ball drops below y 4, or when it touches an object whose name contains Banda.
	/// </summary>
	public bool ballGrabbed;
	public float ballx;
	public float bally;
	public GameObject cuestick;
	public GameObject shootingline;
	public GameObject shootinglineEnd;
	/// <summary>
	/// Aim vector: the world offset from the ball to the pointer on the table, times 20.
	/// CueStickControl clamps its length to 210, and the ball is driven in the opposite direction.
	/// </summary>
	public float deltax;
	public float deltay;
	/// <summary>
	/// Per-frame speed of the stick's forward stroke. Update raises it by 0.2 each frame and zeroes
	/// it when the stick meets the ball.
	/// </summary>
	public float stickvel;
	/// <summary>
	/// Raised on release of the aim; while it stays set and the table is still, Update animates the
	/// stroke and then strikes the ball.
	/// </summary>
	public bool pushstick;
	/// <summary>
	/// True for exactly one frame, set by the AllBack coroutine. During that frame every ball's
	/// Update moves it back to its lastposition.
	/// </summary>
	public static bool allback;
	public GameObject stick;
	public GameObject spinball;
	public float currentcueangle;
	public float currentxpos;
	/// <summary>
	/// Motion measure for each ball, indexed by mynumber and refilled every LateUpdate. It has 22
	/// slots and is re-created by every Start.
	/// </summary>
	public static float[] ballmotion;
	/// <summary>
	/// Read as viewport fractions and multiplied by the screen size to give ballx/bally. This
	/// script never writes it.
	/// </summary>
	public static Vector3[] ballposition;
	/// <summary>
	/// Set once the pot of this ball has been handled after the table came to rest. The cue ball
	/// holds back the end of the shot until every potted ball has this set.
	/// </summary>
	public bool amIpocketed;
	/// <summary>
	/// The value of allstopped that the cue ball saw on the last settled frame. End-of-shot
	/// processing needs it false while allstopped is true, so it fires once when the table comes to
	/// rest.
	/// </summary>
	public static bool prevmotion;
	public int mynumber;
	public static bool flagFoul1;
	public static bool flagFoul2;
	/// <summary>
	/// While set, cue input is blocked and a foul decision is pending. FoulPlay and FoulPass clear
	/// it.
	/// </summary>
	public static bool faultquestion;
	public Material[] nonreflective;
	public Vector3 initpos;
	/// <summary>
	/// Pocket state shared by all balls and indexed by mynumber. A ball is marked here as soon as
	/// it falls below y 4.
	/// </summary>
	public static bool[] pocketed = new bool[22];
	/// <summary>
	/// When set, the cue ball in hand is confined to a half circle of radius 3.5 around (-5.96,
	/// 4.47, 0) with x no greater than -5.96.
	/// </summary>
	public bool kitchenstart;
	/// <summary>
	/// Last cue-ball spot inside that half circle with no overlap. ResolveKitchenColorOverlap falls
	/// back to it when it cannot separate the balls.
	/// </summary>
	private Vector3 lastKitchenValidPos;
	private bool lastKitchenValidPosSet;
	/// <summary>
	/// True while ResolveKitchenColorOverlap has turned off collisions between the cue ball and
	/// balls 16 to 18; ClearKitchenColorFreeze restores them.
	/// </summary>
	private bool kitchenIgnoreActive;
	/// <summary>
	/// Keeps Update from starting RelocateBall a second time while one is already running.
	/// </summary>
	private bool relocating;
	/// <summary>
	/// Set from the start of a computer-planned shot until the shot ends. It stops Update from
	/// starting another computer shot.
	/// </summary>
	public static bool computershot;
	public Vector3 lastposition;
	public Quaternion lastrotation;
	/// <summary>
	/// The last ball-to-ball impact, as name#speed. CollisionInfo reads it and then empties it.
	/// </summary>
	string collisioninfo = "";
	/// <summary>
	/// Makes sure only the first scoring pot of a shot speaks a praise phrase. It is reset when the
	/// ball is struck.
	/// </summary>
	public static bool goodShotSpoken;
	/// <summary>
	/// Every ball writes its position here each Update. RelocateBall and ComputerShot read the
	/// other balls' positions from it.
	/// </summary>
	public static Vector3[] worldposition;
	public string[] phrases;
	public static int drawcalls;
	public GUISkin skinrest;
	private float angvelmult;
	/// <summary>
	/// Points the current traced shot would pot, summed by DrawTrajectories. ComputerShot resets it
	/// before each trace and reads it after.
	/// </summary>
	private int hitCount;
	/// <summary>
	/// Loop counter shared by several methods as a field. ComputerShot also sets it to 2000 to mark
	/// that a shot was found, then tests it after the power loop.
	/// </summary>
	private int i;
	private object[] lastDeltas = new object[0];
	private int n;
	private Vector3 p;
	private float tempanglex;
	private float tempanglexy;
	private float tempangley;
	private float tempanglez;
	private float templine;
	private float touchdist;
	private TrajectoriesControl traj;
	private float velmult;
	private bool allcoloredout;
	/// <summary>
	/// Count of balls and cushions hit along a traced shot. ComputerShot uses it to prefer the
	/// simpler of two candidate shots.
	/// </summary>
	private int allHits;
	private Vector3 ballPos;
	private Collider[] colls;
	private bool computingshot;
	/// <summary>
	/// Cushions met before the first ball contact in scan mode. ComputerShot resets it for each
	/// direction.
	/// </summary>
	private int cushionsHit;
	/// <summary>
	/// Number of the first object ball reached by the trace, or 0 if none has been reached yet.
	/// </summary>
	private int firstHit;
	private bool incenter;
	/// <summary>
	/// After a backward scan from 21 to 16, the lowest-numbered colour still on the table. It stays
	/// 21 if every colour is down.
	/// </summary>
	private int lowercolored;
	private int m;
	private bool paused;
	/// <summary>
	/// When true, DrawTrajectories stops at the first ball contact. The direction scan only needs
	/// to know which ball is reached first.
	/// </summary>
	private bool scanmode;
	/// <summary>
	/// World point under the pointer, held at table height 4.46013. The aim vector is measured from
	/// the ball to this point.
	/// </summary>
	private Vector3 shootpointer;
	private Ball_Spin_Snooker spinScript;
	/// <summary>
	/// Ball that ComputerShot is trying to pot, or the ball that RelocateBall places the cue ball
	/// behind.
	/// </summary>
	private int targetball;
	/// <summary>
	/// Pocket number parsed from the Detector name the traced target reached.
	/// </summary>
	private int targetpocket;
	private GameObject trajectories;
	private int tempscoreadd;

	/// <summary>
	/// Returns the pending impact text and empties it, so each recorded collision is reported once.
	/// </summary>
	public virtual string CollisionInfo() {string a=collisioninfo;collisioninfo="";return a;}

	/// <summary>
	/// Turns deltax/deltay into the cue angle, stick pull-back, aim-line length and colour. It also
	/// draws the trajectory preview when the mode allows it. The desktop drag, the touch drag and
	/// the computer's aim animation all call it.
	/// </summary>
	public virtual void CueStickControl(){
		if(!faultquestion)
		{
			Vector2 v1=new Vector2(deltax,deltay);
			// Clamps the aim to length 210 while keeping its direction. For example, (300, 400)
			// has length 500, so div is about 2.381 and the aim becomes (126, 168), length 210.
			if(v1.magnitude>210)
			{
				v1=new Vector2(deltax,deltay);
				float div=v1.magnitude/210.0f;
				deltax/=div;
				deltay/=div;
			}
			// Cue yaw in degrees, measured from the aim vector and offset by -90. An aim of (0,
			// 100) gives 0 - 90 = -90.
			float thcue=Mathf.Atan2(deltax,deltay)*Mathf.Rad2Deg-90;
			Vector3 tcs=cuestick.transform.eulerAngles;
			tcs.y=thcue;
			cuestick.transform.eulerAngles=tcs;
			// Stored for other code; it is read back from the transform, so it is normalised to
			// the 0 to 360 range.
			currentcueangle=cuestick.transform.eulerAngles.y;
			v1=new Vector2(deltax,deltay);
			float cuedist=v1.magnitude;
			Vector3 sp=stick.transform.localPosition;
			// Pull-back grows with power: at the clamp of 210 the stick sits 4.2 units back, and
			// the line is 21 units long.
			sp.x=cuedist/50.0f;
			stick.transform.localPosition=sp;
			Vector3 slc=shootingline.transform.localScale;
			slc.x=cuedist/10.0f;
			shootingline.transform.localScale=slc;
			Vector3 slp=shootinglineEnd.transform.localPosition;
			slp.x=-shootingline.transform.localScale.x;
			shootinglineEnd.transform.localPosition=slp;
			MeshRenderer mr=(MeshRenderer)shootingline.GetComponent("MeshRenderer");
			// Colour shifts from green to red with power. At length 105 it is (0.5, 0.5, 0.1,
			// 0.3); at 210 it is fully red with no green.
			Color c2=new Color(cuedist/210.0f,(1-cuedist/210.0f),0.1f,0.3f);
			mr.material.color=c2;
			((MeshRenderer)shootinglineEnd.GetComponent("MeshRenderer")).material.color=c2;
            // Online, only the player holding the turn sends the line colour, so the opponent's
            // view matches.
            if (UISettings.selectionMode==2 && UISettings.myturn==UINavigation.currentplayer)
            {
                BilliardsSnookerPoseSync.SendRemoteColor(c2.r, c2.g, c2.b, c2.a);
            }
			// The outer test also admits two-player mode without the computer, but the next line
			// returns in that case, so the preview is drawn only in mode 0 for player 1 with
			// trajectories enabled.
			if( ((UISettings.selectionMode ==0) ||
                (UISettings.selectionMode==1 && (!UISettings.computer))) && UISettings.trajectories && (UINavigation.currentplayer==1))
			{
				if ((UISettings.selectionMode==1) && (!UISettings.computer)) {return;}
				// The ball moves against the drag, so the direction is negated. The preview reach
				// is half the aim length, 105 at full power.
				GameTrajectories(transform.position,new Vector3(-deltax,0f,-deltay).normalized,cuedist*0.5f);
			}
		}
	}

	/// <summary>
	/// Keeps the ball from lifting off the cloth by snapping any height above 4.460135 back to
	/// table level 4.46013. Update repeats the same clamp each frame.
	/// </summary>
	public virtual void FixedUpdate(){
		if(transform.position.y>4.460135f){
			Vector3 tpe=transform.position;
			tpe.y=4.46013f;
			transform.position=tpe;
		}
	}

	static bool DedicatedServerBlocksLocalInput(){return BilliardsOnlineMode.IsDedicatedServer;}

	/// <summary>True when this instance must not run local cue/drag/shoot (dedicated server, or an online client that does not hold the turn).</summary>
	static bool OnlineBlocksCueInput(){
		// A dedicated server never takes local cue input, whatever the seat state.
		if(DedicatedServerBlocksLocalInput())return true;
		// Offline modes, and online mode while not logged in, are never blocked here.
		if(UISettings.selectionMode!=2 || !GUIQuabetix.loggedin)return false;
		if(!BilliardsOnlineMode.HasLocalHumanControl)return true;
		if(UISettings.myturn!=UINavigation.currentplayer)return true;
		// While the cue ball is in hand, a turn holder is let through before the pose-sync checks.
		// Those checks apply only to a pure client that is connected but not hosting.
		if(CameraControl.whitegrabbed)return false;
		if(Mirror.NetworkClient.active && !Mirror.NetworkServer.active){
			var poseSync=BilliardsSnookerPoseSync.Instance;
			if(poseSync==null)return true;
			if(poseSync.ServerIsDedicated && !BilliardsOnlineMode.IsDedicatedSeatLocked)return true;
			if(!poseSync.LocalPlayerMayControl())return true;
		}
		return false;
	}

	/// <summary>
	/// Desktop aiming: projects the mouse onto the plane at the pointer's camera depth and feeds
	/// the offset to CueStickControl. One world unit of drag gives 20 aim units, so the 210 clamp
	/// is reached at 10.5 units from the ball.
	/// </summary>
	public virtual void OnMouseDrag() {
		if(OnlineBlocksCueInput()){
			return;
		}
		if(!faultquestion)
		{
			// Aiming is allowed only while the stick is shown, which OnMouseDown arranges, and not
			// in the direct-camera view.
			if(!UINavigation.directcamera && stick.GetComponent<Renderer>().enabled){
                if((UISettings.selectionMode<=1) ||
                    (UISettings.selectionMode==2 && UISettings.myturn==UINavigation.currentplayer))
                {
					// The human may not aim during the computer's turn in mode 1.
					if((UISettings.selectionMode==1) && (UISettings.computer) && (UINavigation.currentplayer==2)) {return;}
					Vector3 sp=Camera.main.WorldToViewportPoint(shootpointer);
					Vector3 curPosition = Camera.main.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, sp.z)); 
					shootpointer.x=curPosition.x;
					shootpointer.y=4.46013f;
					shootpointer.z=curPosition.z;
					deltax=(shootpointer.x-transform.position.x)*20;
					deltay=(shootpointer.z-transform.position.z)*20;
					CueStickControl();
				}
			}
		}
	}

    /// <summary>
    /// Desktop release: starts the stroke that Update carries out. On mobile this branch is skipped
    /// and the release is handled in Update. Here the mobile path only drops a cue ball that is in
    /// hand.
    /// </summary>
    public virtual void OnMouseUp() {	
			// A blocked client still gets camera control back. A dedicated server leaves the
			// camera flags unchanged.
			if(OnlineBlocksCueInput()){
				if(!DedicatedServerBlocksLocalInput()){
					CameraControl.cameraRotable=true;
					CameraControl.cameraZoom=true;
				}
				return;
			}
			if(!PlayIntroSound.isMobile)
			{
				if(!faultquestion)
				{
					if(stick.GetComponent<Renderer>().enabled)
					{
                        if((UISettings.selectionMode==1) && (UISettings.computer) && (UINavigation.currentplayer==2)) {return;}
						if(UINavigation.directcamera){
							UINavigation.swapcam=true;
						}
						UINavigation.allowswap=false;
						// Stroke sound volume scales with aim length; a length of 50 plays at the
						// full FX volume.
						cuestick.GetComponent<AudioSource>().volume=UISettings.volumeFX*(new Vector2(deltax,deltay).magnitude/50.0f);
						cuestick.GetComponent<AudioSource>().Play();
						shootingline.gameObject.GetComponent<Renderer>().enabled=false;
						shootinglineEnd.gameObject.GetComponent<Renderer>().enabled=false;
						// Update strikes the ball only while allstopped is true, so a release
						// while balls still move leaves the stroke pending.
						pushstick=true;
					}
                    CameraControl.cameraRotable=true;
                    CameraControl.cameraZoom=true;
				}
			}else if(PlayIntroSound.isMobile && !faultquestion && CameraControl.whitegrabbed && mynumber==0 && !faultquestion){
				gameObject.transform.GetComponent<Rigidbody>().linearVelocity = new Vector3 (0.0f,0.0f,0.0f);
				gameObject.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3 (0.0f,0.0f,0.0f);
				CameraControl.whitegrabbed = false;
			}
			CameraControl.cameraRotable=true;
			CameraControl.cameraZoom=true;
	}

	/// <summary>
	/// Returns an empty string when nothing was recorded; otherwise it returns the record as ball
	/// number, asterisk, then name#speed, for example 0*Ball 3#4.2.
	/// </summary>
	public virtual string OnRecord() {
		string res=CollisionInfo();
		if(res!="")
		{
			return(mynumber.ToString()+"*"+res);
		}
		return(res);
	}
	
	/// <summary>
	/// Posts one chat line as a form to the server named in GUIQuabetix and waits for the reply. A
	/// failure is only printed; nothing is retried.
	/// </summary>
	public virtual IEnumerator SendMsg (string msg) {
		WWWForm hs = new WWWForm ();
		hs.AddField ("ajx_user", GUIQuabetix.userid);
		hs.AddField ("ajx_name", GUIQuabetix.status+GUIQuabetix.username);
		hs.AddField ("ajx_last", GUIQuabetix.lastID);
		hs.AddField ("ajx_zone", 0);
		hs.AddField ("rnd", 36843314);
		hs.AddField ("ajx_line", msg);
		hs.AddField ("ajx_lbiu", "000");
		hs.AddField ("ajx_lclr", 0);
		WWW hs_send = new WWW (GUIQuabetix.servername+"aroom.php", hs);
		yield return hs_send;
		if (!string.IsNullOrEmpty(hs_send.error))
			print ("SendMsg Error: "+hs_send.error);
	}
	
	/// <summary>
	/// Hands the phrase to AudioPhrases.toSpeak, which speaks it.
	/// </summary>
	public virtual void SpeakString(string s){
	  AudioPhrases.toSpeak=s;
	}

	/// <summary>
	/// Hides every local aim element: it raises the Stick_Control hide flags and turns off the
	/// renderers of that stick and its lines. It also stops any stroke on the first ball found with
	/// mynumber 0. It searches the scene itself, so it works without a ball reference.
	/// </summary>
	public static void ClearLocalCueAim() {
		Stick_Control.showme=false;
		Stick_Control.hideme=false;
		Stick_Control.hidemenow=true;

		Stick_Control sc=UnityEngine.Object.FindObjectOfType<Stick_Control>();
		if(sc!=null)
		{
			if(sc.shootingline!=null)sc.shootingline.gameObject.GetComponent<Renderer>().enabled=false;
			if(sc.shootinglineEnd!=null)sc.shootinglineEnd.gameObject.GetComponent<Renderer>().enabled=false;
			sc.gameObject.GetComponent<Renderer>().enabled=false;
		}

		Ball_Control_Snooker cb=null;
		foreach(var bc in UnityEngine.Object.FindObjectsOfType<Ball_Control_Snooker>())
		{
			if(bc!=null && bc.mynumber==0){cb=bc;break;}
		}
		if(cb!=null)
		{
			cb.pushstick=false;
			cb.stickvel=0;
			if(cb.shootingline!=null)cb.shootingline.gameObject.GetComponent<Renderer>().enabled=false;
			if(cb.shootinglineEnd!=null)cb.shootinglineEnd.gameObject.GetComponent<Renderer>().enabled=false;
			if(cb.stick!=null)cb.stick.GetComponent<Renderer>().enabled=false;
		}
	}
	
	/// <summary>
	/// Raises allback for one frame so every ball's Update restores its lastposition. After that it
	/// clears the cue ball's pocketed flag.
	/// </summary>
	public virtual IEnumerator AllBack(){
		allback=true;
		yield return null;
		allback=false;
		pocketed [0] = false;
	}
	
	/// <summary>
	/// Passes the turn: the turn count of the player who was shooting goes up, and the announcement
	/// carries the given prefix, for example "Foul. Your turn Player 2". It also clears lastred.
	/// Online, the new turn is announced to the peer.
	/// </summary>
	public virtual void changeplayer(object initphrase) {
		Ball_Spin_Snooker.lastred=false;
		if(UINavigation.currentplayer==1){
			UINavigation.turns1++;
			UINavigation.currentplayer = 2;
			SpeakString(initphrase+"Your turn Player 2");
		}else{
			UINavigation.turns2++;
			UINavigation.currentplayer = 1;
			SpeakString(initphrase+"Your turn Player 1");
		}
        if (UISettings.selectionMode==2)
        {
            BilliardsSnookerPoseSync.NotifyTurnChangedFromLocal();
        }
	}

	// Update is called once per Frame
	public virtual void LateUpdate () {		
		// During a replay or an online playback, positions come from the recording, so pot
		// detection, the fall-off reset and damping are skipped.
		if(!UINavigation.isreplaying && !UINavigation.isplaybackonline){
			// While positions are being saved, each ball stores its own slot. Start reads these
			// slots when the game state is not RESTART.
			if(UINavigation.savepositions){
				UINavigation.savingcount++;
				UINavigation.savedposition[mynumber]=this.transform.position;
				UINavigation.savedrotation[mynumber]=this.transform.rotation;
			}
			// A ball dropped through a pocket while held is let go and made solid again, so the
			// pot logic below can see it.
			if(transform.position.y<4.0f && ballGrabbed){
				ballGrabbed=false;
				transform.GetComponent<Collider>().isTrigger=false;
			}
			// A ball that falls through the floor returns to its spot if it was not pocketed. A
			// pocketed ball goes to (0, 3.5, -7.45), which is below y 4, so it still counts as
			// pocketed.
			if(this.transform.position.y<-3.0f){
				if(!pocketed[mynumber]){
					this.transform.position=UINavigation.initposition[mynumber];
				}else{
					this.transform.position=new Vector3(0.0f,3.5f,-7.45f);
				}
				this.transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0.0f,0.0f,0.0f);
				this.transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0.0f,0.0f,0.0f);
			}
			// Motion is (speed + angular speed) * 0.666. For example, 1.2 and 0.3 give 1.0.
			ballmotion[mynumber]=(this.transform.GetComponent<Rigidbody>().linearVelocity.magnitude+this.transform.GetComponent<Rigidbody>().angularVelocity.magnitude)*0.666f;
			// A ball on the table moving less than 1 is stopped outright, so creeping balls do not
			// delay the end of the shot.
			if(this.transform.position.y>4.3f && ballmotion[mynumber]<1.0f){
				this.transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0.0f,0.0f,0.0f);
				this.transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0.0f,0.0f,0.0f);
			}
		}
		if(UINavigation.isplaybackonline){
			ballmotion[mynumber]=10;
		}
		if(!UINavigation.isreplaying){
			// Only the side that owns the shot judges pots: both offline modes, or online the turn
			// holder once the shot has started.
			if(UISettings.selectionMode<2 || (UISettings.selectionMode==2 && UISettings.myturn==UINavigation.currentplayer && UINavigation.shotstarted)){
				// Pot detection fires once per ball, because pocketed[mynumber] is set on the same
				// step.
				if(this.transform.position.y<4.0f && !ballGrabbed && !pocketed[mynumber]){
					pocketed[mynumber]=true;
                    if (UISettings.selectionMode==2) {BilliardsSnookerPoseSync.SendRemotePocketed(mynumber);}
					if(UINavigation.validshot){
						// A pot scores when the player is on reds and a red goes in, or when the
						// player is on colours and this colour was also the first ball hit.
						if((Ball_Spin_Snooker.redballs && mynumber<16 && mynumber>0) || (!Ball_Spin_Snooker.redballs && mynumber>15 && Ball_Spin_Snooker.firsthit==mynumber)) {
							Ball_Spin_Snooker.goodshot=true;
							// A red scores 1 only while no colour (21 down to 16) is marked
							// pocketed. With any colour down, tempscoreadd stays 0.
							if(Ball_Spin_Snooker.redballs) {
								allcoloredout=true;
								for(i=21;i>15;i--) 
								{
									if(pocketed[i]) 
									{
										allcoloredout=false;
									}
								}
								if(allcoloredout) 
								{
									tempscoreadd=1;
								} 
								else 
								{
									tempscoreadd=0;
								}
							}
							else
							{
								// Colour value from its number: 16 gives 2 and 21 gives 7.
								tempscoreadd=mynumber-14;
							}
							if(mynumber==0) tempscoreadd=0;
							if(tempscoreadd>0)
							{
								if(UINavigation.currentplayer==1){
									UINavigation.score1+=tempscoreadd;
									UINavigation.tempscore+=tempscoreadd;
								}else{
									UINavigation.score2+=tempscoreadd;
									UINavigation.tempscore+=tempscoreadd;
								}
								// Only the first scoring pot of a shot speaks, picking one of
								// phrases 1 to 15. Online, the phrase is signalled only once, but
								// the score is sent for every scoring pot.
								bool first=!goodShotSpoken;
								if(first) {goodShotSpoken=true;SpeakString(phrases[Mathf.RoundToInt(UnityEngine.Random.Range(1,16))]);}
                                if(UISettings.selectionMode==2)
                                {
                                    if(first) {BilliardsSnookerPoseSync.SendRemotePhrase();}
                                    BilliardsSnookerPoseSync.SendRemoteScore(UINavigation.turns1,UINavigation.turns2,UINavigation.score1,UINavigation.score2,UINavigation.rounds1,UINavigation.rounds2);
                                }
							}
						}
					}
					if(mynumber>0){
						UINavigation.ballpocketed=true;
					}
					// Recomputes from the shared array whether every red (1 to 15) is down. When
					// this pot completes the reds, lastred is set, so one more colour may be
					// played before colours go in order.
					Ball_Spin_Snooker.allredsin=true;
					for(i=1;i<16;i++){
						if(!pocketed[i]){
							Ball_Spin_Snooker.allredsin=false;
						}
					}
					if(mynumber<16 && mynumber>0 && Ball_Spin_Snooker.allredsin){
						Ball_Spin_Snooker.lastred=true;
					}
					// allballsin is true only when balls 1 to 21 are all marked pocketed; it ends
					// the game below.
					Ball_Spin_Snooker.allballsin=true;
					for(i=1;i<22;i++){
						if(!pocketed[i]){
							Ball_Spin_Snooker.allballsin=false;
						}
					}
                    if (UISettings.selectionMode==2)
                    {
                        BilliardsSnookerPoseSync.SendRemoteFlags(Ball_Spin_Snooker.allredsin,Ball_Spin_Snooker.lastred);
                    }
				}
				// Once the table is still, handles a potted red a single time. Potting a red while
				// on colours makes the shot invalid and takes back the points gained this shot.
				if(mynumber<16 && mynumber>0 && pocketed[mynumber] && !amIpocketed && UINavigation.shotstarted && Ball_Spin_Snooker.allstopped && !prevmotion){	
					amIpocketed=true;
                    if (UISettings.selectionMode==2) {BilliardsSnookerPoseSync.SendRemoteamIpocketed(mynumber);}
					if(UINavigation.validshot && !Ball_Spin_Snooker.redballs){
						UINavigation.validshot=false;
						if(Ball_Spin_Snooker.goodshot){
							if(UINavigation.currentplayer==1){
								UINavigation.score1-=UINavigation.tempscore;
							}else{
								UINavigation.score2-=UINavigation.tempscore;
							}
						}
                        if (UISettings.selectionMode==2) {BilliardsSnookerPoseSync.SendRemoteScore(UINavigation.turns1,UINavigation.turns2,UINavigation.score1,UINavigation.score2,UINavigation.rounds1,UINavigation.rounds2);}
					}
				}
				// Handles a potted colour once the table is still. The loop runs downward, so
				// lowercolored ends at the lowest unpocketed colour; for example, with 16 and 17
				// down it is 18 if 18 is still up.
				if(mynumber>15 && pocketed[mynumber] && !amIpocketed && UINavigation.shotstarted && Ball_Spin_Snooker.allstopped  && !prevmotion){
					lowercolored=21;
					amIpocketed=true;
                    if (UISettings.selectionMode==2) {BilliardsSnookerPoseSync.SendRemoteamIpocketed(mynumber);}
					for(i=21;i>15;i--){
						if(!pocketed[i]){
							lowercolored=i;
						}
					}
					// The colour is respotted while reds remain, right after the last red, or when
					// it was potted out of order. For example, 18 potted while 16 is still up is
					// out of order, because 18 > 16.
					if((!Ball_Spin_Snooker.allredsin) || (Ball_Spin_Snooker.allredsin && Ball_Spin_Snooker.lastred) || (Ball_Spin_Snooker.allredsin && !Ball_Spin_Snooker.lastred && mynumber>lowercolored)){	
						ReposBall();
						// A colour potted while on reds makes the shot invalid. Colours above 18
						// also give the opponent mynumber-18 points: 19 gives 1 and 21 gives 3.
						if(UINavigation.validshot && Ball_Spin_Snooker.redballs){
							UINavigation.validshot=false;
							if(Ball_Spin_Snooker.goodshot){
								if(UINavigation.currentplayer==1){
									UINavigation.score1-=UINavigation.tempscore;
								}else{
									UINavigation.score2-=UINavigation.tempscore;
								}
							}
							if(mynumber>18){
								if(UINavigation.currentplayer==1){
									UINavigation.score2=UINavigation.score2+mynumber-18;
								}else{
									UINavigation.score1=UINavigation.score1+mynumber-18;
								}
							}
						}
                        if (UISettings.selectionMode==2)
                        {
                            BilliardsSnookerPoseSync.SendRemoteReposBall(mynumber);
                            BilliardsSnookerPoseSync.SendRemoteFlags(Ball_Spin_Snooker.allredsin,Ball_Spin_Snooker.lastred);
                            BilliardsSnookerPoseSync.SendRemoteScore(UINavigation.turns1,UINavigation.turns2,UINavigation.score1,UINavigation.score2,UINavigation.rounds1,UINavigation.rounds2);
                        }
					}
				}
				// The shot ends when the cue ball sees the table go from moving to still, once every
				// ball potted on it has settled in its own LateUpdate, whichever runs first.
				// prevmotion is updated at the end of this method, so this runs once per shot.
				bool settled=true;
				// Checks by name ("Ball " plus number) that every pocketed ball has had its own
				// settle step. Until they all have, settled stays false and the shot stays open.
				if(mynumber==0 && UINavigation.shotstarted && Ball_Spin_Snooker.allstopped  && !prevmotion){
					for(i=1;i<22;i++){
						if(pocketed[i] && !GameObject.Find("Ball "+i).GetComponent<Ball_Control_Snooker>().amIpocketed){
							settled=false;
						}
					}
				}
				if(mynumber==0 && UINavigation.shotstarted && Ball_Spin_Snooker.allstopped  && !prevmotion && settled){
					computershot=false;
					UINavigation.shotstarted=false;
					// In free mode there is no turn change, so the turn counter advances here each
					// shot.
					if(UISettings.selectionMode==0){
						UINavigation.turns1++;
					}
					// Raises the checklicense flag once more than five shots have been played.
					if(UINavigation.shotcount>5){
						UINavigation.checklicense=true;
					}
					// If the white was pocketed or is held in hand, points potted this shot are
					// taken back, unless a foul above already took them back.
					if(Ball_Spin_Snooker.goodshot && UINavigation.validshot){
						if(CameraControl.whitegrabbed || pocketed[0]){
							if(UINavigation.currentplayer==1){
								UINavigation.score1-=UINavigation.tempscore;
							}else{
								UINavigation.score2-=UINavigation.tempscore;
							}
                            if(UISettings.selectionMode==2) {BilliardsSnookerPoseSync.SendRemoteScore(UINavigation.turns1,UINavigation.turns2,UINavigation.score1,UINavigation.score2,UINavigation.rounds1,UINavigation.rounds2);}
						}
					}
					// A legal contact with no pot and the cue ball still on the table: the next
					// player starts on reds, or on colours once all reds are in.
					if(!Ball_Spin_Snooker.goodshot && UINavigation.validshot && !pocketed[0]){
						if(Ball_Spin_Snooker.allredsin){
							Ball_Spin_Snooker.redballs=false;
						}else{
							Ball_Spin_Snooker.redballs=true;
						}
						Spin_Dot_Snooker.changecolor=true;
						if(UISettings.selectionMode>0)
						{
							changeplayer("");
                            if(UISettings.selectionMode==2)
                            {
                                BilliardsSnookerPoseSync.SendChangeRemotePlayer("");
                                BilliardsSnookerPoseSync.SendRemoteScore(UINavigation.turns1,UINavigation.turns2,UINavigation.score1,UINavigation.score2,UINavigation.rounds1,UINavigation.rounds2);
                            }
						}
					}
					// A scoring pot keeps the turn and alternates the target between red and
					// colour. Once all reds are in, the target is colours.
					if(Ball_Spin_Snooker.goodshot && UINavigation.validshot && !pocketed[0]){	
						if(Ball_Spin_Snooker.allredsin){
							Ball_Spin_Snooker.redballs=false;
						}else{
							Ball_Spin_Snooker.redballs=!Ball_Spin_Snooker.redballs;
						}
						Spin_Dot_Snooker.changecolor=true;
					}
					if(Ball_Spin_Snooker.allredsin){
						Ball_Spin_Snooker.redballs=false;
						Spin_Dot_Snooker.changecolor=true;
					}
                    if(UISettings.selectionMode==2)
                    {
                        BilliardsSnookerPoseSync.SendRemoteFlags2(Ball_Spin_Snooker.redballs,Spin_Dot_Snooker.changecolor);
                    }
					// In free mode, a failed or fouled shot also cancels the free colour after the
					// last red.
					if(UISettings.selectionMode==0){
						if(!UINavigation.validshot || !Ball_Spin_Snooker.goodshot || pocketed[0]){
							Ball_Spin_Snooker.lastred=false;
						}
					}
					// A foul is either an invalid shot, where the first contact was wrong or there
					// was none, or the cue ball going in. It is skipped once every object ball is
					// down.
					if(!UINavigation.validshot || pocketed[0]){										
						if(!Ball_Spin_Snooker.allballsin){
							if(PlayIntroSound.isMobile)
							{
								flagFoul1=true;
								flagFoul2=true;
							}
							// Against the computer on the human's own turn, the penalty is applied
							// at once: 4 points to the opponent, the turn passes and the target
							// resets. If the cue ball went in, it goes into hand and is respotted.
							if(UISettings.selectionMode==1 && UISettings.computer && (UISettings.myturn==UINavigation.currentplayer)){
								if(UINavigation.currentplayer==1){
									UINavigation.score2+=4;
								}else{
									UINavigation.score1+=4;
								}
								changeplayer("Foul. ");
								if(Ball_Spin_Snooker.allredsin){
									Ball_Spin_Snooker.redballs=false;
								}else{
									Ball_Spin_Snooker.redballs=true;
								}
								Spin_Dot_Snooker.changecolor=true;
								if(pocketed[0]){
									CameraControl.whitegrabbed=true;
									if(UISettings.selectionMode==0){
										pocketed[0]=false;
										SpeakString("Fault. Relocate the ball");
									}
									StartCoroutine(Respotwhite());						
								}
							}else{
								// In all other cases the foul is announced. Free mode resets the
								// target and respots the cue ball right away. Other modes set
								// faultquestion, which blocks cue input until FoulPlay or FoulPass
								// settles it.
								string phrase="";
								if(pocketed[0]){
									phrase="Fault. Relocate the ball";
								}else{
									phrase="Fault";
								}
								SpeakString(phrase);
								if(UISettings.selectionMode==0){
									if(Ball_Spin_Snooker.allredsin){
										Ball_Spin_Snooker.redballs=false;
									}else{
										Ball_Spin_Snooker.redballs=true;
									}
									Spin_Dot_Snooker.changecolor=true;
									if(pocketed[0]){	
										kitchenstart=true;
										CameraControl.whitegrabbed=true;
										pocketed[0]=false;
										StartCoroutine(Respotwhite());						
									}
								}else{
									faultquestion=true;
									if(UISettings.selectionMode==2){
										BilliardsSnookerPoseSync.SendRemoteSpeak(phrase);
										BilliardsSnookerPoseSync.SendRemoteFaultQuestion(1);
									}
								}
							}
						}
					}
					// The game ends when every object ball is down. If the cue ball also went in
					// on that shot, the shooter loses; otherwise the higher score wins.
					if(UISettings.selectionMode>0 && Ball_Spin_Snooker.allballsin){
						if(UISettings.selectionMode==2) {BilliardsSnookerPoseSync.SendRemoteScore(UINavigation.turns1,UINavigation.turns2,UINavigation.score1,UINavigation.score2,UINavigation.rounds1,UINavigation.rounds2);}
						if(pocketed[0]){
							if(UINavigation.currentplayer==1){
								UINavigation.winner=UISettings.player2;
							}else{
								UINavigation.winner=UISettings.player1;
							}
							if(UINavigation.winner==UISettings.player1){
								SpeakString("Player1 is the winner");
							}else{
								SpeakString("Player2 is the winner");
							}
							UINavigation.finished=true;
							if(UISettings.selectionMode==2) {BilliardsSnookerPoseSync.SendRemoteFinishGame(UINavigation.winner);}
						}else if(UINavigation.score1!=UINavigation.score2){
							if(UINavigation.score1>UINavigation.score2){
								UINavigation.winner=UISettings.player1;
							}else{
								UINavigation.winner=UISettings.player2;
							}
							if(UINavigation.winner==UISettings.player1){
								SpeakString("Player1 is the winner");
							}else{
								SpeakString("Player2 is the winner");
							}
							UINavigation.finished=true;
							if(UISettings.selectionMode==2) {BilliardsSnookerPoseSync.SendRemoteFinishGame(UINavigation.winner);}
						}else{
							// On a tie the cue ball (this instance) returns to its spot and the
							// black, Ball 21, is respotted. allballsin is cleared so play
							// continues on the black.
							SpeakString("Tied Score");
							this.transform.position=UINavigation.initposition[mynumber];
							this.transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0.0f,0.0f,0.0f);
							this.transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0.0f,0.0f,0.0f);
							Ball_Spin_Snooker.allballsin=false;
							GameObject.Find("Ball 21").GetComponent<Ball_Control_Snooker>().ReposBall();
							if(UISettings.selectionMode==2) {BilliardsSnookerPoseSync.SendRemoteTie();}
						}
					}
				}
				// prevmotion is updated only on settled frames, so the closing block can still
				// fire on a later frame once late pots have settled.
				if(mynumber==0 && settled){
					prevmotion=Ball_Spin_Snooker.allstopped;
				}
			}
		}
	}

	/// <summary>
	/// Handles ball contacts: it records impacts for replay, plays the hit sound, counts the cue
	/// ball's contacts, and judges from the first contact whether the shot is legal.
	/// </summary>
	public virtual void OnCollisionEnter(Collision collision) {
		if(collision.gameObject.name.IndexOf("Ball")>-1 && !UINavigation.isreplaying && !UINavigation.isplaybackonline){
			// Only impacts faster than 1 are recorded, and only the latest one is kept until it is
			// read.
			if(collision.relativeVelocity.magnitude>1.0f){
				collisioninfo=collision.gameObject.name+"#"+collision.relativeVelocity.magnitude.ToString();
			}
			bool onlycolored;
			int nextcolored;
			int hitball;
			if(!pocketed[mynumber]){
				// Hit volume is the relative speed divided by 50; a pocketed ball stays silent.
				float hitvolume=collision.relativeVelocity.magnitude/50.0f;
				GetComponent<AudioSource>().volume=UISettings.volumeFX*hitvolume;
				GetComponent<AudioSource>().Play();
				if(UISettings.selectionMode==2) {BilliardsSnookerPoseSync.SendPlayHit(hitvolume);}
			}
			if(mynumber==0){
				UINavigation.hits++;
			}
			// When all reds are in and the free colour is used up, the only legal first contact is
			// the lowest colour still up. The loop runs downward to find it.
			onlycolored=Ball_Spin_Snooker.allredsin && !Ball_Spin_Snooker.lastred;
			nextcolored=21;
			if(onlycolored){
				nextcolored=21;
				for(i=21;i>15;i--){
					if(!pocketed[i]){
						nextcolored=i;
					}
				}
			}
			// Takes the number that follows the five-character "Ball " prefix, for example "Ball
			// 17" gives 17.
			hitball=int.Parse(collision.gameObject.name.Substring(5));
			// Only the cue ball's first contact counts, and only if it is an object ball.
			// validshot stays false for a miss or a wrong ball.
			if(mynumber==0 && UINavigation.hits==1 && hitball>0){
				if((hitball<16 && Ball_Spin_Snooker.redballs && !onlycolored) || (hitball>15 && !Ball_Spin_Snooker.redballs && !onlycolored) || (hitball==nextcolored && onlycolored)){
					UINavigation.validshot=true;
					if(!UINavigation.isplaybackonline){
						Ball_Spin_Snooker.firsthit=int.Parse(collision.gameObject.name.Substring(5));
					}
				}
			}
		}
		// Touching an object whose name contains Banda releases a ball that is being held and
		// makes it solid again.
		if(collision.gameObject.name.IndexOf("Banda")>-1){
			ballGrabbed=false;
			transform.GetComponent<Collider>().isTrigger=false;
		}
	}
	
	/// <summary>
	/// The opponent chose to play after a foul: 4 penalty points go to them, the turn passes and
	/// the target resets to reds or colours. The white's pocketed state is read before
	/// changeplayer, so a white that went in is put in hand and respotted for the new shooter.
	/// </summary>
	public virtual void FoulPlay(){
		faultquestion=false;
		flagFoul1=false;
		CameraControl.cameraRotable=false;
		if(UINavigation.currentplayer==1){
			UINavigation.score2+=4;
		}else{
			UINavigation.score1+=4;
		}
		bool whitePocketed=pocketed[0];
		var phrase="";
		changeplayer(phrase);
		if(Ball_Spin_Snooker.allredsin){
			Ball_Spin_Snooker.redballs=false;
		}else{
			Ball_Spin_Snooker.redballs=true;
		}
		Spin_Dot_Snooker.changecolor=true;
        if(UISettings.selectionMode==2)
        {
            BilliardsSnookerPoseSync.SendRemoteFaultQuestion(0);
            BilliardsSnookerPoseSync.SendRemoteScore(UINavigation.turns1,UINavigation.turns2,UINavigation.score1,UINavigation.score2,UINavigation.rounds1,UINavigation.rounds2);
            BilliardsSnookerPoseSync.SendRemoteFlags2(Ball_Spin_Snooker.redballs,Spin_Dot_Snooker.changecolor);
            BilliardsSnookerPoseSync.SendChangeRemotePlayerLite(phrase);
        }
		if(whitePocketed){
				pocketed[0]=true;
				CameraControl.whitegrabbed=true;
				StartCoroutine(Respotwhite());
            if(UISettings.selectionMode==2) {BilliardsSnookerPoseSync.SendRemoteRespotwhite();}
		}
	}
		
	/// <summary>
	/// The opponent chose to make the fouler play again: 4 points are still awarded but the turn
	/// stays. A white that went in is respotted; free mode also clears its pocketed flag.
	/// </summary>
	public virtual void FoulPass(){
		faultquestion=false;
		flagFoul1=false;
		CameraControl.cameraRotable=false;
		if(UINavigation.currentplayer==1){
			UINavigation.score2+=4;
		}else{
			UINavigation.score1+=4;
		}
		SpeakString("Try again");
        if(UISettings.selectionMode==2)
        {
            BilliardsSnookerPoseSync.SendRemoteFaultQuestion(0);
            BilliardsSnookerPoseSync.SendRemoteScore(UINavigation.turns1,UINavigation.turns2,UINavigation.score1,UINavigation.score2,UINavigation.rounds1,UINavigation.rounds2);
        }
		if(pocketed[0]){
			StartCoroutine(Respotwhite());
            if(UISettings.selectionMode==2)
            {
                CameraControl.whitegrabbed=false;
                BilliardsSnookerPoseSync.SendRemoteRespotwhite();
                BilliardsSnookerPoseSync.SendRemoteWhiteGrab();
                BilliardsSnookerPoseSync.SendRemoteKitchenstart();
            }
			if(UISettings.selectionMode==0){
				pocketed[0]=false;
			}
			SpeakString("Relocate the ball");
            if(UISettings.selectionMode==2) {BilliardsSnookerPoseSync.SendRemoteSpeak("Relocate the ball");}
		}
	}

	/// <summary>
	/// Desktop press. When the cue ball is in hand, the click drops it: motion stops, the colour
	/// freeze is undone and the ball is made solid. Otherwise, when the table is still, the click
	/// starts aiming, with the pointer placed on the ball so the aim begins at zero length.
	/// </summary>
	public virtual void OnMouseDown() {
		if(OnlineBlocksCueInput()){
			return;
		}
		if(!faultquestion && !PlayIntroSound.isMobile ){
			if(CameraControl.whitegrabbed && mynumber==0){
				gameObject.transform.GetComponent<Rigidbody>().linearVelocity = new Vector3 (0.0f,0.0f,0.0f);
				gameObject.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3 (0.0f,0.0f,0.0f);
				CameraControl.whitegrabbed = false;
				lastKitchenValidPosSet=false;
				ClearKitchenColorFreeze();
				Collider col=gameObject.transform.GetComponent<Collider>();
				if(col!=null){col.isTrigger=false;}
			}else if(Ball_Spin_Snooker.allstopped && mynumber==0 && !UINavigation.messagenabler){
                if((UISettings.selectionMode<=1) ||
                    (UISettings.selectionMode==2 && UISettings.myturn==UINavigation.currentplayer))
                {
					if((UISettings.selectionMode==1) && (UISettings.computer) && (UINavigation.currentplayer==2)) {return;}
					Stick_Control.showme=true;
					cuestick.transform.position=this.transform.position;
					ballx=Screen.width*ballposition[mynumber].x;
					bally=Screen.height*ballposition[mynumber].y;
					shootingline.gameObject.GetComponent<Renderer>().enabled=true;
					shootinglineEnd.gameObject.GetComponent<Renderer>().enabled=true;
					UINavigation.allowswap=true;
					shootpointer=transform.position;
				}
			}
		}
	}
	
	/// <summary>
	/// A right-click on any ball in free mode while the table is still picks it up. Update then
	/// moves it while the button is held.
	/// </summary>
	public virtual  void OnMouseOver() {
		if(!PlayIntroSound.isMobile){
			if(Input.GetMouseButtonDown(1) && Ball_Spin_Snooker.allstopped && UISettings.selectionMode==0){
				ballGrabbed=true;
				transform.GetComponent<Collider>().isTrigger=true;
			}
		}
	}
	
	/// <summary>
	/// Racks the ball at its start spot with up to 0.02 of random offset in x and z and a random
	/// rotation, then stops it.
	/// </summary>
	public virtual void rerack() {
		Vector3 jitter=new Vector3(Random.Range(-0.02f,0.02f),0.0f,Random.Range(-0.02f,0.02f));
		transform.position=initpos+jitter;
		transform.rotation=Random.rotation;
		transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0.0f,0.0f,0.0f);
		transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0.0f,0.0f,0.0f);
	}
	
	/// <summary>
	/// Respots this ball at its own spot and clears its pocket flags. If a 0.5 sphere there finds
	/// anything other than this ball, it searches for a free place.
	/// </summary>
	public virtual void ReposBall() {
		Collider[] colls1;
		int i;
		bool brandom;
		transform.position=UINavigation.initposition[mynumber];
		transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0.0f,0.0f,0.0f);
		transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0.0f,0.0f,0.0f);
		pocketed[mynumber]=false;
		amIpocketed=false;
		colls1=Physics.OverlapSphere(transform.position, 0.5f);
		brandom=false;
		i=mynumber;
		// Colours 16 to 20 try each higher colour's spot in turn. After the black's spot, they
		// return to their own spot and slide. Reds and the black slide from their own spot: x
		// moves 0.01 per step toward the band |x| ≤ 0.5, then z does the same, and in the central
		// square the ball jumps 2 units to -x and the search stops. For example, pink (20) tries
		// the black spot, then its own spot, then slides.
		while(!brandom && (colls1.Length>1 || (colls1.Length==1 && colls1[0].name!=transform.name))){
			if(i==21 && mynumber<21){
				transform.position=UINavigation.initposition[mynumber];
				i=i+1;
			}
			if(mynumber>15 && mynumber<21 && i<21){
				i=i+1;
				transform.position=UINavigation.initposition[i];
			}else{
				if(this.transform.position.x>0.5f) {
					this.transform.position = new Vector3(this.transform.position.x-0.01f,this.transform.position.y,this.transform.position.z);
				}
				if(this.transform.position.x<-0.5f) {
					this.transform.position = new Vector3(this.transform.position.x+0.01f,this.transform.position.y,this.transform.position.z);
				}
				if(this.transform.position.x<=0.5f && this.transform.position.x>=-0.5f) {
					if(this.transform.position.z>0.5f) {
						this.transform.position = new Vector3(this.transform.position.x,this.transform.position.y,this.transform.position.z-0.01f);
					}
					if(this.transform.position.z<-0.5f) {
						this.transform.position = new Vector3(this.transform.position.x,this.transform.position.y,this.transform.position.z+0.01f);
					}
					if(this.transform.position.z<=0.5f && this.transform.position.z>=-0.5f) {
						this.transform.position = new Vector3(this.transform.position.x-2.0f,this.transform.position.y,this.transform.position.z);
						brandom=true;
					}
				}
			}
			colls1=Physics.OverlapSphere(transform.position, 0.5f);
		}
		// Any respot cancels the free colour after the last red.
		if(Ball_Spin_Snooker.lastred){
			Ball_Spin_Snooker.lastred=false;
		}
	}
	
	/// <summary>
	/// Returns the cue ball to initpos after one frame, then uses the same stepwise slide as
	/// ReposBall until no other collider overlaps it. It ends stopped.
	/// </summary>
	public virtual IEnumerator Respotwhite() {
		Collider[] colls1;
		bool brandom;
		yield return null;
		pocketed[0]=false;
		transform.position=initpos;
		colls1=Physics.OverlapSphere(transform.position, 0.5f);
		brandom=false;
		while(!brandom && (colls1.Length>1 || (colls1.Length==1 && colls1[0].name!=transform.name))){
			if(this.transform.position.x>0.5f) {
				this.transform.position = new Vector3(this.transform.position.x-0.01f,this.transform.position.y,this.transform.position.z);
			}
			if(this.transform.position.x<-0.5f) {
				this.transform.position = new Vector3(this.transform.position.x+0.01f,this.transform.position.y,this.transform.position.z);
			}
			if(this.transform.position.x<=0.5f && this.transform.position.x>=-0.5f) {
				if(this.transform.position.z>0.5f) {
					this.transform.position = new Vector3(this.transform.position.x,this.transform.position.y,this.transform.position.z-0.01f);
				}
				if(this.transform.position.z<-0.5f) {
					this.transform.position = new Vector3(this.transform.position.x,this.transform.position.y,this.transform.position.z+0.01f);
				}
				if(this.transform.position.z<=0.5f && this.transform.position.z>=-0.5f) {
					this.transform.position = new Vector3(this.transform.position.x-2.0f,this.transform.position.y,this.transform.position.z);
					brandom=true;
				}
			}
			colls1=Physics.OverlapSphere(transform.position, 0.5f);
		}
		transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0.0f,0.0f,0.0f);
		transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0.0f,0.0f,0.0f);
	}
	
	/// <summary>
	/// Sets up this ball and the shared state. Each ball's Start re-creates the static arrays, so
	/// all balls start with empty motion and position data. On RESTART it racks the ball at its
	/// scene position and zeroes the scores; otherwise it restores the saved position and rotation.
	/// </summary>
	public virtual void Start() {
		spinScript = (Ball_Spin_Snooker) spinball.GetComponent("Ball_Spin_Snooker");
		// Swaps in the nonreflective materials when reflections are off in the settings.
		if (!UISettings.reflective) {
			GetComponent<Renderer>().materials=nonreflective;
		}
		allback=false;
		ballmotion=new float[22];
		ballposition=new Vector3[22];
		CameraControl.cameraRotable=false;
		CameraControl.cameraZoom=false;
		computershot=false;
		computingshot=false;
		currentcueangle=180.0f;
		currentxpos=Screen.width/2;
        paused=false;
		phrases=new string[16];
		phrases[0]="Splendid shot!";
		phrases[1]="Wonderful shot!";
		phrases[2]="Outstanding shot!";
		phrases[3]="Very Good shot!";
		phrases[4]="Excellent shot!";
		phrases[5]="Beautiful shot!";
		phrases[6]="Marvelous shot!";
		phrases[7]="Big shot!";
		phrases[8]="Huge shot!";
		phrases[9]="Sweet shot!";
		phrases[10]="Lovely shot!";
		phrases[11]="Super shot!";
		phrases[12]="Cool shot!";
		phrases[13]="Awesome shot!";
		phrases[14]="Great shot!";
		phrases[15]="Fantastic shot!";

		prevmotion=true;
		pushstick=false;
		relocating=false;
		stickvel=0.0f;
		targetball=1;
		GameObject traja=GameObject.Find("Trajectories");
		traj=(TrajectoriesControl)traja.GetComponent("TrajectoriesControl");
		worldposition=new Vector3[22];
		// Applies the configured aim-line thickness to all three axes of both line parts.
		Vector3 slc=shootingline.transform.localScale;
		slc.x=UISettings.shootline;
		shootingline.transform.localScale=slc;
		slc=shootingline.transform.localScale;
		slc.y=UISettings.shootline;
		shootingline.transform.localScale=slc;
		slc=shootingline.transform.localScale;
		slc.z=UISettings.shootline;
		shootingline.transform.localScale=slc;
		slc=shootinglineEnd.transform.localScale;
		slc.x=UISettings.shootline;
		shootinglineEnd.transform.localScale=slc;
		slc=shootinglineEnd.transform.localScale;
		slc.y=UISettings.shootline;
		shootinglineEnd.transform.localScale=slc;
		slc=shootinglineEnd.transform.localScale;
		slc.z=UISettings.shootline;
		shootinglineEnd.transform.localScale=slc;
		if(UINavigation.gamestate=="RESTART"){
			faultquestion=false;
			flagFoul1=false;
			flagFoul2=false;
			kitchenstart=true;
			ballGrabbed=false;
			CameraControl.whitegrabbed=true;
			// Online, only the turn holder gets the cue ball in hand at the start.
			if((UISettings.selectionMode==2) && (GUIQuabetix.loggedin) && UISettings.myturn!=UINavigation.currentplayer){
				CameraControl.whitegrabbed=false;
				kitchenstart=false;
				lastKitchenValidPosSet=false;
				ClearKitchenColorFreeze();
			}
			pocketed[mynumber]=false;
			amIpocketed=false;
			// The scene position becomes this ball's spot, used by respots and by the fall-off
			// reset in LateUpdate.
			initpos=transform.position;
			UINavigation.initposition[mynumber]=transform.position;
			rerack();
			UINavigation.score1=0;
			UINavigation.score2=0;
			Ball_Spin_Snooker.playinitrack =true;
			// Only the cue ball announces the first turn, and not while an online client is still
			// waiting for a seat.
			if(mynumber==0 && UISettings.selectionMode>0 && !BilliardsOnlineMode.IsOnlineClientAwaitingSeat){
				if(UINavigation.currentplayer==1){
					SpeakString("Your turn Player 1");
				}else{
					SpeakString("Your turn Player 2");
				}
			}
		}else{
			transform.position=UINavigation.savedposition[mynumber];
			transform.rotation=UINavigation.savedrotation[mynumber];
			transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0.0f,0.0f,0.0f);
			transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0.0f,0.0f,0.0f);
			if(mynumber==0){
				initpos=transform.position;
			}
			Ball_Spin_Snooker.playinitrack=false;
		}
	}
	
	/// <summary>
	/// Runs every frame for input, the stroke, ball-in-hand movement, hotkeys and the computer
	/// player. It does nothing on a dedicated server.
	/// </summary>
	public virtual void Update() {
		if(DedicatedServerBlocksLocalInput()){return;}
		// Raises Unity's angular speed cap so strong spin set at the strike is not cut down.
		transform.GetComponent<Rigidbody>().maxAngularVelocity = 1000.0f;
		if(transform.position.y>4.460135f){
			Vector3 tpe=transform.position;
			tpe.y=4.46013f;
			transform.position=tpe;
		}
		if(!faultquestion){
			// Carries out the stroke: the stick moves toward the ball with speed rising 0.2 per
			// frame. From the full 4.2 pull-back it reaches 0 after 6 frames, because
			// 0.2+0.4+…+1.2 = 4.2, and strikes on the next frame.
			if(pushstick && Ball_Spin_Snooker.allstopped){
				
				kitchenstart=false;
				lastKitchenValidPosSet=false;
				ClearKitchenColorFreeze();

				stickvel+=0.2f;
				stick.transform.localPosition=new Vector3(stick.transform.localPosition.x-stickvel,stick.transform.localPosition.y,stick.transform.localPosition.z);
				if(stick.transform.localPosition.x<0.0f){
					stick.transform.localPosition=new Vector3(0.0f,stick.transform.localPosition.y,stick.transform.localPosition.z);
					pushstick=false;
					stickvel=0;
					// Spin scale from power: full power of 210 gives 2.1.
					angvelmult=new Vector2(deltax,deltay).magnitude/100f;
					if(!Ball_Spin_Snooker.Masse){
						// Side spin is the spin ball's yaw mapped to -180..180; 350 becomes -10.
						// Any side spin sets the cushion spin factor to 0.6.
						tempanglez=spinball.transform.localEulerAngles.y;
						if(tempanglez>180){
							tempanglez=tempanglez-360;
						}
						transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(transform.GetComponent<Rigidbody>().angularVelocity.x,tempanglez*angvelmult,transform.GetComponent<Rigidbody>().angularVelocity.z);
						if(tempanglez!=0){
							Cushion_hit.spinspeed=0.6f;
						}else{
							Cushion_hit.spinspeed=0f;
						}
						tempanglexy=spinball.transform.localEulerAngles.x;
						if(tempanglexy>180){
							tempanglexy=tempanglexy-360;
						}
						// Top or back spin is the spin ball's pitch, split across world x and z by
						// the shot direction, so it turns the ball about the axis across its path.
						tempanglex=-tempanglexy*Mathf.Cos(Mathf.Atan2(deltax,deltay));
						tempangley=tempanglexy*Mathf.Sin(Mathf.Atan2(deltax,deltay));
						transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(tempanglex*angvelmult,transform.GetComponent<Rigidbody>().angularVelocity.y,transform.GetComponent<Rigidbody>().angularVelocity.z);
						transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(transform.GetComponent<Rigidbody>().angularVelocity.x,transform.GetComponent<Rigidbody>().angularVelocity.y,tempangley*angvelmult);
						// Speed factor drops as spin grows. With no spin, (100-0)/270 at full
						// power gives a speed of about 210*0.37 ≈ 77.8.
						velmult=(100-(new Vector2(tempanglexy,tempanglez)).magnitude)/270f;
					}else{
						tempanglez=spinball.transform.localEulerAngles.y;
						if(tempanglez>180){
							tempanglez=tempanglez-360;
						}
						tempanglexy=spinball.transform.localEulerAngles.x;
						if(tempanglexy>180){
							tempanglexy=tempanglexy-360;
						}
						// Masse mixes side spin into the x and z axes as well. Its speed factor
						// divides by 1000, so full power with no spin gives 21.
						tempanglex=-tempanglexy*Mathf.Cos(Mathf.Atan2(deltax,deltay))-tempanglez*Mathf.Cos(Mathf.Atan2(deltay,deltax));
						tempangley=tempanglexy*Mathf.Sin(Mathf.Atan2(deltax,deltay))-tempanglez*Mathf.Sin(Mathf.Atan2(deltay,deltax));
						transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(tempanglex*angvelmult,transform.GetComponent<Rigidbody>().angularVelocity.y,transform.GetComponent<Rigidbody>().angularVelocity.z);
						transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(transform.GetComponent<Rigidbody>().angularVelocity.x,transform.GetComponent<Rigidbody>().angularVelocity.y,tempangley*angvelmult);
						velmult=(100-(new Vector2(tempanglexy,tempanglez)).magnitude)/1000f;
					}
					transform.GetComponent<Rigidbody>().linearVelocity=new Vector3((-deltax)*velmult,transform.GetComponent<Rigidbody>().linearVelocity.y,transform.GetComponent<Rigidbody>().linearVelocity.z);
					transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(transform.GetComponent<Rigidbody>().linearVelocity.x,transform.GetComponent<Rigidbody>().linearVelocity.y,(-deltay)*velmult);
					// Resets the per-shot state that LateUpdate and OnCollisionEnter fill in
					// during the shot, then marks the shot as started.
					Stick_Control.hideme=true;
					UINavigation.validshot=false;
					UINavigation.ballpocketed=false;
					Ball_Spin_Snooker.goodshot=false;
					Ball_Spin_Snooker.firsthit=0;
					UINavigation.tempscore=0;
					UINavigation.hits=0;
					UINavigation.shotstarted=true;
					goodShotSpoken=false;
					if(mynumber==0){
						UINavigation.gamestate="STARTED";
					}
					// Spin setting and masse return to neutral after every stroke.
					spinball.transform.localEulerAngles=new Vector3(0.0f,0.0f,0.0f);
					Ball_Spin_Snooker.Masse=false;
            			paused=false;
					lastposition=transform.position;
					lastrotation=transform.rotation;
					UINavigation.shotcount+=1;
					UINavigation.maxshots=UINavigation.shotcount;
				}
			}
			
			// Moves a ball held with the right button, or the cue ball in hand, to the point under
			// the mouse at table height. It then clamps it to the table and to the baulk half
			// circle.
			if((Input.GetMouseButton(1) && ballGrabbed) || (CameraControl.whitegrabbed && mynumber==0)){
				if(ballGrabbed){
					transform.GetComponent<Collider>().isTrigger=true;
					Rigidbody rbBall=transform.GetComponent<Rigidbody>();
					if(rbBall!=null)
					{
						rbBall.linearVelocity=Vector3.zero;
						rbBall.angularVelocity=Vector3.zero;
					}
				}
				// The cue ball in hand stays solid, not a trigger. Overlaps with colours are
				// handled by ResolveKitchenColorOverlap instead.
				if(CameraControl.whitegrabbed && mynumber==0)
				{
					Rigidbody rbBall=transform.GetComponent<Rigidbody>();
					if(rbBall!=null)
					{
						rbBall.linearVelocity=Vector3.zero;
						rbBall.angularVelocity=Vector3.zero;
					}
					Collider ballCol=transform.GetComponent<Collider>();
					if(ballCol!=null && ballCol.isTrigger){
						ballCol.isTrigger=false;
					}
				}
				// Seeds the fallback spot the first time the ball is in hand, before any move.
				if(CameraControl.whitegrabbed && kitchenstart && mynumber==0 && !lastKitchenValidPosSet){
					lastKitchenValidPos=transform.position;
					lastKitchenValidPosSet=true;
				}
				ballPos = Camera.main.WorldToViewportPoint(transform.position);
				CameraControl.cameraRotable=false;
				p = Camera.main.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, ballPos.z)); 
				transform.position=new Vector3(p.x,transform.position.y,transform.position.z);
				transform.position=new Vector3(transform.position.x,4.46013f,transform.position.z);
				transform.position=new Vector3(transform.position.x,transform.position.y,p.z);
				// Keeps the ball within 3.5 of (-5.96, 4.47, 0). For example, a point 5 units away
				// along z is pulled in to 3.5.
				if(CameraControl.whitegrabbed && mynumber==0 && kitchenstart){
					if((transform.position-new Vector3(-5.96f,4.47f,0.0f)).magnitude>3.5f){
						transform.position=(transform.position-new Vector3(-5.96f,4.47f,0.0f)).normalized*3.5f+new Vector3(-5.96f,4.47f,0.0f);
					}
				}
				if(CameraControl.whitegrabbed && kitchenstart && transform.position.x>-5.96f && mynumber==0) {
					transform.position = new Vector3(-5.96f,transform.position.y,transform.position.z);
				}
				// Table bounds are z in [-5.98, 6] and x in [-12.5, 12.5]. Beyond |x| 11, the ball
				// must also lie within 8 of (±6, 4.47, 0), which rounds the corners.
				if(transform.position.z>6.0f) {
					transform.position = new Vector3(transform.position.x,transform.position.y,6.0f);
				}
				if(transform.position.z<-5.98f) {
					transform.position = new Vector3(transform.position.x,transform.position.y,-5.98f);
				}
				if(transform.position.x>12.5f) {
					transform.position = new Vector3(12.5f,transform.position.y,transform.position.z);
				}
				if(transform.position.x<-12.5f) {
					transform.position = new Vector3(-12.5f,transform.position.y,transform.position.z);
				}
				if(transform.position.x<-11) {
					if((transform.position-new Vector3(-6.0f,4.47f,0.0f)).magnitude>8.0f){
						transform.position=(transform.position-new Vector3(-6.0f,4.47f,0.0f)).normalized*8.0f+new Vector3(-6.0f,4.47f,0.0f);
					}
				}
				if(transform.position.x>11) {
					if((transform.position-new Vector3(6.0f,4.47f,0.0f)).magnitude>8.0f){
						transform.position=(transform.position-new Vector3(6.0f,4.47f,0.0f)).normalized*8.0f+new Vector3(6.0f,4.47f,0.0f);
					}
				}
				if(CameraControl.whitegrabbed && kitchenstart && mynumber==0){
					ResolveKitchenColorOverlap();
				}
				// Outside the baulk placement, an overlapping ball slides toward the centre with
				// the same steps as ReposBall until it is clear.
				if(!kitchenstart){
					colls=Physics.OverlapSphere(transform.position, 0.5f);
				incenter=false;
				while(!incenter && (colls.Length>1 || (colls.Length==1 && colls[0].name!=transform.name))){
						if(this.transform.position.x>0.5f) {
							this.transform.position = new Vector3(this.transform.position.x-0.01f,this.transform.position.y,this.transform.position.z);
						}
						if(this.transform.position.x<-0.5f) {
							this.transform.position = new Vector3(this.transform.position.x+0.01f,this.transform.position.y,this.transform.position.z);
						}
						if(this.transform.position.x<=0.5f && this.transform.position.x>=-0.5f) {
							if(this.transform.position.z>0.5f) {
								this.transform.position = new Vector3(this.transform.position.x,this.transform.position.y,this.transform.position.z-0.01f);
							}
							if(this.transform.position.z<-0.5f) {
								this.transform.position = new Vector3(this.transform.position.x,this.transform.position.y,this.transform.position.z+0.01f);
							}
							if(this.transform.position.z<=0.5f && this.transform.position.z>=-0.5f) {
								this.transform.position = new Vector3(this.transform.position.x-2.0f,this.transform.position.y,this.transform.position.z);
								incenter=true;
							}
						}
						colls=Physics.OverlapSphere(transform.position, 0.5f);
					}
				}
			}
			// Releasing the right button drops a held ball and hands rotation back to the camera.
			if(!PlayIntroSound.isMobile && !Input.GetMouseButton(1) && ballGrabbed){
				ballGrabbed = false;
				CameraControl.cameraRotable=true;
				transform.GetComponent<Collider>().isTrigger=false;
			}
			// While aiming, the pre-shot pose is refreshed, so the b key and AllBack return the
			// ball to where it stood at the shot.
			if(shootingline.gameObject.GetComponent<Renderer>().enabled){
				lastposition=transform.position;
				lastrotation=transform.rotation;
			}
			// The l key or a double tap with two fingers cycles the aim-line size 0.1 → 0.5 → 1.0
			// → 0.1. UISettings.shootline changes only after all three tests, so just one branch
			// matches per press.
			if((Input.GetKeyDown("l") && mynumber==0 && !UINavigation.showchat) || (Input.touchCount == 2 && (Input.GetTouch(1).tapCount == 2 && mynumber==0 && stick.GetComponent<Renderer>().enabled))){
				if(UISettings.shootline==0.1f){
					Vector3 slc=shootingline.transform.localScale;
					slc.x=0.5f;
					shootingline.transform.localScale=slc;
					slc=shootingline.transform.localScale;
					slc.y=0.5f;
					shootingline.transform.localScale=slc;
					slc=shootingline.transform.localScale;
					slc.z=0.5f;
					shootingline.transform.localScale=slc;
					slc=shootinglineEnd.transform.localScale;
					slc.x=0.5f;
					shootinglineEnd.transform.localScale=slc;
					slc=shootinglineEnd.transform.localScale;
					slc.y=0.5f;
					shootinglineEnd.transform.localScale=slc;
					slc=shootinglineEnd.transform.localScale;
					slc.z=0.5f;
					shootinglineEnd.transform.localScale=slc;
					templine=0.5f;
				}
				if(UISettings.shootline==0.5f){
					Vector3 slc=shootingline.transform.localScale;
					slc.x=1.0f;
					shootingline.transform.localScale=slc;
					slc=shootingline.transform.localScale;
					slc.y=1.0f;
					shootingline.transform.localScale=slc;
					slc=shootingline.transform.localScale;
					slc.z=1.0f;
					shootingline.transform.localScale=slc;
					slc=shootinglineEnd.transform.localScale;
					slc.x=1.0f;
					shootinglineEnd.transform.localScale=slc;
					slc=shootinglineEnd.transform.localScale;
					slc.y=1.0f;
					shootinglineEnd.transform.localScale=slc;
					slc=shootinglineEnd.transform.localScale;
					slc.z=1.0f;
					shootinglineEnd.transform.localScale=slc;
					templine=1.0f;
				}
				if(UISettings.shootline==1.0f){
					Vector3 slc=shootingline.transform.localScale;
					slc.x=0.1f;
					shootingline.transform.localScale=slc;
					slc=shootingline.transform.localScale;
					slc.y=0.1f;
					shootingline.transform.localScale=slc;
					slc=shootingline.transform.localScale;
					slc.z=0.1f;
					shootingline.transform.localScale=slc;
					slc=shootinglineEnd.transform.localScale;
					slc.x=0.1f;
					shootinglineEnd.transform.localScale=slc;
					slc=shootinglineEnd.transform.localScale;
					slc.y=0.1f;
					shootinglineEnd.transform.localScale=slc;
					slc=shootinglineEnd.transform.localScale;
					slc.z=0.1f;
					shootinglineEnd.transform.localScale=slc;
					templine=0.1f;
				}
				UISettings.shootline=templine;
			}
			// Space stops the ball in free mode while it is on the table.
			if(Input.GetKeyDown("space") && transform.position.y>4.3f && UISettings.selectionMode==0){
				transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0.0f,0.0f,0.0f);
				transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0.0f,0.0f,0.0f);
			}
			// Escape hides the stick and aim line and leaves the direct camera. It cancels the aim
			// without shooting.
			if(Input.GetKeyDown("escape") && mynumber==0 && stick.GetComponent<Renderer>().enabled){
				Stick_Control.hidemenow=true;
				shootingline.gameObject.GetComponent<Renderer>().enabled=false;
				shootinglineEnd.gameObject.GetComponent<Renderer>().enabled=false;
				if(UINavigation.directcamera){
					UINavigation.swapcam=true;
				}
				UINavigation.allowswap=false;
			}
            // The b key in free mode puts this ball back at its pre-shot pose after the first
            // shot.
            if(Input.GetKeyDown("b") && (UISettings.selectionMode==0) && UINavigation.shotcount>1){
                transform.position=lastposition;
                transform.rotation=lastrotation;
				transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0.0f,0.0f,0.0f);
				transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0.0f,0.0f,0.0f);
            }
            if(allback){
                transform.position=lastposition;
                transform.rotation=lastrotation;
				transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0.0f,0.0f,0.0f);
				transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0.0f,0.0f,0.0f);
				if(transform.position.y>4.0f)
				{
					pocketed[mynumber]=false;
				}
			}
			// Computer's turn with the cue ball in hand: RelocateBall places it first. Its
			// relocating guard stops it from starting twice.
			if(UISettings.selectionMode==1 && UISettings.computer && UINavigation.currentplayer==2 && !computershot && mynumber==0 && CameraControl.whitegrabbed && !UINavigation.messagenabler && !relocating){
				StartCoroutine(RelocateBall());
			}
			// Computer's turn with the cue ball on the table: ComputerShot is started unless one
			// is already running.
			if(UISettings.selectionMode==1 && UISettings.computer && UINavigation.currentplayer==2 && !computershot && mynumber==0 && !CameraControl.whitegrabbed && !UINavigation.messagenabler){
				CameraControl.cameraRotable=true;
				
				if(!computingshot) 
				{
					StartCoroutine(ComputerShot());
				}
			}
			// When the cue ball is neither in hand nor held, it is made solid, any colour freeze
			// is undone, and the fallback spot is forgotten.
			if(mynumber==0 && !CameraControl.whitegrabbed && !ballGrabbed){
				Collider ballCol=transform.GetComponent<Collider>();
				if(ballCol!=null && ballCol.isTrigger){
					ballCol.isTrigger=false;
				}
				if(kitchenIgnoreActive)
				{
					ClearKitchenColorFreeze();
				}
				lastKitchenValidPosSet=false;
			}
            worldposition[mynumber]=transform.position;
			// Mobile input. A touch release either drops the cue ball in hand or fires the aimed
			// shot. A new touch near the ball starts aiming, and touches while aiming drag the
			// aim.
			if(PlayIntroSound.isMobile){
				if(Input.GetMouseButtonUp(0) && Ball_Spin_Snooker.allstopped){
					if((UISettings.selectionMode==0) ||
                        (UISettings.selectionMode==1 && (!UISettings.computer)) ||
                        (UISettings.selectionMode==1 && (UISettings.computer && UISettings.myturn==UINavigation.currentplayer)) ||
						(UISettings.selectionMode==2 && UISettings.myturn==UINavigation.currentplayer))
					{
						if(CameraControl.whitegrabbed && mynumber==0){
							gameObject.transform.GetComponent<Rigidbody>().linearVelocity = new Vector3 (0.0f,0.0f,0.0f);
							gameObject.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3 (0.0f,0.0f,0.0f);
							// flagFoul2 is set on mobile when a foul gives ball in hand, and it
							// eats the next touch release. The lifting of the foul tap therefore
							// does not also drop the ball.
							if(flagFoul2){
								flagFoul2=false;
							}else{
								CameraControl.whitegrabbed = false;
								CameraControl.cameraRotable=true;
								lastKitchenValidPosSet=false;
								ClearKitchenColorFreeze();
								Collider col=gameObject.transform.GetComponent<Collider>();
								if(col!=null){col.isTrigger=false;}
                            }
							CameraControl.cameraZoom=true;
						}
						if(shootingline.gameObject.GetComponent<Renderer>().enabled && mynumber==0){
							if((UISettings.selectionMode==1) && (UISettings.computer) && (UINavigation.currentplayer==2)) {return;}
							if(OnlineBlocksCueInput()){return;}
							cuestick.GetComponent<AudioSource>().volume=UISettings.volumeFX*(new Vector2(deltax,deltay).magnitude/50.0f);
							cuestick.GetComponent<AudioSource>().Play();
							shootingline.gameObject.GetComponent<Renderer>().enabled=false;
							shootinglineEnd.gameObject.GetComponent<Renderer>().enabled=false;
							pushstick=true;
							CameraControl.cameraRotable=true;
							CameraControl.cameraZoom=true;
						}
                    }
                }
                // Aiming starts only if the touch lands within 2.5 units of the ball, measured on
                // the plane through it. The spin panel must be closed and the game not over.
                if(Input.GetMouseButtonDown(0) && CameraControl.cameraRotable && mynumber==0){
					touchdist=touchDistance((Vector3)Input.GetTouch(0).position,this.transform.position);
					if(Input.touchCount == 1 && Ball_Spin_Snooker.allstopped && !spinScript.bigSpinBall.activeSelf && mynumber==0 && !CameraControl.whitegrabbed && !UINavigation.finished && touchdist<2.5f && !UINavigation.messagenabler) {
                        if((UISettings.selectionMode<=1) ||
							(UISettings.selectionMode==2 && UISettings.myturn==UINavigation.currentplayer))
						{
							CameraControl.cameraRotable=false;
							CameraControl.cameraZoom=false;
							Stick_Control.showme=true;
							cuestick.transform.position=this.transform.position;
							ballx=Screen.width*ballposition[mynumber].x;
							bally=Screen.height*ballposition[mynumber].y;
							shootingline.gameObject.GetComponent<Renderer>().enabled=true;
							shootinglineEnd.gameObject.GetComponent<Renderer>().enabled=true;
							UINavigation.allowswap=true;
							shootpointer=transform.position;
						}
					}
				}
				if(Input.touchCount > 0 && shootingline.gameObject.GetComponent<Renderer>().enabled && mynumber==0){
					if((UISettings.selectionMode==0) ||
                        (UISettings.selectionMode==1 && (!UISettings.computer)) ||
                        (UISettings.selectionMode==1 && (UISettings.computer && UISettings.myturn==UINavigation.currentplayer)) ||
						(UISettings.selectionMode==2 && UISettings.myturn==UINavigation.currentplayer))
					{
						ballPos=Camera.main.WorldToViewportPoint(shootpointer);
						p = Camera.main.ScreenToWorldPoint(new Vector3(Input.GetTouch(0).position.x, Input.GetTouch(0).position.y, ballPos.z)); 
						shootpointer.x=p.x;
						shootpointer.y=4.46013f;
						shootpointer.z=p.z;
						deltax=(shootpointer.x-transform.position.x)*20;
						deltay=(shootpointer.z-transform.position.z)*20;
						CueStickControl();	
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Projects a screen point onto a plane through objectPos whose normal is the unit vector
	/// toward the camera's world position. If the ray does not meet the plane it returns the zero
	/// vector.
	/// </summary>
	public virtual Vector3 touchPosition(Vector3 touchPos, Vector3 objectPos){
		Ray touchRay = Camera.main.ScreenPointToRay(touchPos);
		Plane objectPlane = new Plane(Camera.main.gameObject.transform.position / Camera.main.gameObject.transform.position.magnitude, objectPos);
		float rayDistance = 0.0f;
		Vector3 planePos = Vector3.zero;
		if(objectPlane.Raycast(touchRay, out rayDistance)){
			planePos = touchRay.GetPoint(rayDistance);
		}
		return planePos;
	}
	
	/// <summary>
	/// Distance on that plane from the object to the touch, used as the 2.5-unit pick radius.
	/// </summary>
	public virtual float touchDistance(Vector3 touchPos, Vector3 objectPos){
		Vector3 planePos = touchPosition(touchPos, objectPos);
		return (objectPos - planePos).magnitude;
	}

	/// <summary>
	/// Plans and plays the computer's shot over several frames. For each legal target it scans 2000
	/// directions to find a route that first reaches the target, then sweeps power and angle around
	/// that route to score pots. It keeps the candidate with the fewest contacts, then animates the
	/// aim and fires like a release.
	/// </summary>
	public virtual IEnumerator ComputerShot() {
		int j;
		int selpos = 0;
		float firstDeltax=0;
		float firstDeltay=0;
		computingshot=true;
		Vector3 grabpoint=Vector3.zero;
		Vector3 grabpoint1=Vector3.zero;
		Vector3 grabpoint2=Vector3.zero;
		float lowerdeltax;
		float lowerdeltay;
		int pocket;
		yield return null;
		yield return null;
		// Nothing to play once every object ball is down.
		if(Ball_Spin_Snooker.allballsin){
			computingshot=false;
			yield break;
		}
		computershot=true;
		int lowerbounce=100;
		lowerdeltax=0.0f;
		lowerdeltay=0.0f;
		pocket=0;
		lowercolored=21;
		// The loop runs downward, so lowercolored ends at the lowest colour still on the table.
		for(i=21;i>15;i--){
			if(!pocketed[i]){
				lowercolored=i;
			}
		}
		int tope=22;
		if(Ball_Spin_Snooker.redballs){tope=16;}
		for(m=1;m<tope;m++){
			yield return null;
			// On colours the loop skips straight to 16. On reds, tope 16 keeps it to 1 to 15.
			if(!Ball_Spin_Snooker.redballs && m<16){m=16;}
			// Legal targets are any unpocketed ball while reds remain, any colour for the free
			// colour after the last red, and otherwise only the lowest colour.
			if((!Ball_Spin_Snooker.allredsin && !pocketed[m]) || (Ball_Spin_Snooker.allredsin && m==lowercolored && !Ball_Spin_Snooker.lastred && !pocketed[m]) || (Ball_Spin_Snooker.allredsin && Ball_Spin_Snooker.lastred && !pocketed[m])){
				targetball=m;
				const int scancount=2000;
				var cushionCounts=new float[scancount];
				var graphx=new float[scancount];
				var graphy=new float[scancount];
				scanmode=true;
				for(n=0;n<scancount;n++){
					// 2000 directions around the full circle, about 0.18 degrees apart, each
					// traced with reach 150 in scan mode.
					float ang=n*2*Mathf.PI/scancount;
					deltax=Mathf.Cos(ang);
					deltay=Mathf.Sin(ang);
					firstHit=0;
					allHits=0;
					cushionsHit=0;
					drawcalls = 0;
					DrawTrajectories(this.transform.position, new Vector3(deltax,0,deltay),150f,0);
					// Directions whose first contact is not the target get a score of 100, so they
					// never win the fewest-cushion choice.
					if(firstHit == targetball) {
						cushionCounts[n] = cushionsHit;
					}else {
						cushionCounts[n]=100;
					}
					graphx[n]=deltax;
					graphy[n]=deltay;
				}
				int fewestCushions=200;
				for(n=0;n<scancount;n++){
					if(cushionCounts[n]<fewestCushions) {
						fewestCushions=(int)(cushionCounts[n]);
					}
				}
				var nsh=new int[scancount];
				int maxn=0;
				for(n=0;n<scancount;n++){
					// Counts runs of consecutive directions that share the fewest cushions, below
					// 20. For example, a run of 6 gives nsh 1..6.
					if(cushionCounts[n]==fewestCushions && cushionCounts[n]<20){
						if(n==0){
							nsh[n]=1;
						}else{
							nsh[n]=nsh[n-1]+1;
						}
					}
				}
				j=0;
				for(n=0;n<scancount;n++){
					if(nsh[n]>j) {
						j=nsh[n];
					}
				}
				if(j>0){
					for(n=0;n<scancount;n++){
						if(nsh[n]==j) {
							// Picks the middle of the longest run: j/2 is integer division, so a
							// run of 6 ending at n = 105 gives 105-3 = 102. Negating the direction
							// turns it into an aim vector.
							selpos=(int)(n-Mathf.Round(j/2));
						}
					}
					deltax=-graphx[selpos];
					deltay=-graphy[selpos];
				}
				Vector3 centercushion=worldposition[targetball];
				// With a direct line (zero cushions), the aim is the vector from the target to the
				// cue ball instead of the scanned direction.
				if(fewestCushions==0){
					firstDeltax=this.transform.position.x-centercushion.x;
					firstDeltay=this.transform.position.z-centercushion.z;
				}else{
					firstDeltax=deltax;
					firstDeltay=deltay;
				}
				scanmode=false;
				// Tries powers 25, 50, … 200. At each power, 100 aims sweep from one side of the
				// base aim to the other; the sides are the base aim plus and minus its
				// perpendicular.
				for(i=25;i<210;i+=25){
					deltax=firstDeltax;
					deltay=firstDeltay;
					grabpoint=new Vector3(deltax, 0.0f, deltay);
					Vector3 nrml=Vector3.Cross(grabpoint,new Vector3(0f,1f,0f)).normalized;
					grabpoint1=(grabpoint+nrml).normalized*i;
					grabpoint2=(grabpoint-nrml).normalized*i;
					var pt11graph=new float[100];
					var pt12graph=new float[100];
					var tsh=new int[100];
					var pocket2=new int[100];
					for(n=0;n<100;n+=1){
							deltax=grabpoint.x;
							deltay=grabpoint.z;
							hitCount=0;
							firstHit = 0;
							drawcalls = 0;
							// Trace reach is 0.4 times the aim length, so power 100 traces 40
							// units. The first sample uses the unscaled base aim; later ones
							// follow the sweep.
							DrawTrajectories(this.transform.position, new Vector3(-deltax,0,-deltay).normalized,(new Vector2(deltax,deltay).magnitude*0.4f) ,0);
							if(hitCount>0){
								pt11graph[n]=deltax;
								pt12graph[n]=deltay;
								tsh[n]=hitCount;
								pocket2[n]=targetpocket;
							}else{
								tsh[n]=0;
							}
							grabpoint=Vector3.Slerp(grabpoint1,grabpoint2,n*0.01f);
					}
					j=0;
					for(n=0;n<100;n++){
						if(tsh[n]>j){
							j=tsh[n];
						}
					}
					var ntsh=new int[100];
					for(n=0;n<100;n++){
						ntsh[n]=0;
						// Finds runs of aims that reach the highest pot score. The middle of the
						// longest run is picked the same way as in the scan.
						if(tsh[n]==j && tsh[n]>0){
							if(n==0){
								ntsh[n]=1;
							}else{
								ntsh[n]=ntsh[n-1]+1;
							}
						}
					}
					maxn=0;
					for(n=0;n<100;n++){
						if(ntsh[n]>maxn){
							maxn=ntsh[n];
						}
					}
					selpos=Random.Range(25,75);
					if(maxn>0){
						for(n=0;n<100;n++){
							if(ntsh[n]==maxn){
								selpos=(int)(n-Mathf.Round(maxn/2));
							}
						}
						deltax=pt11graph[selpos];
						deltay=pt12graph[selpos];
						pocket=pocket2[selpos];
						// Setting i to 2000 ends the power loop at the lowest power that pots
						// something and flags success for the test below.
						i=2000;
					}
				}
				// Re-traces the chosen shot to count all contacts. The candidate with the fewest
				// wins, and a tie goes to the later target.
				if(i>=2000){
					allHits=0;
					drawcalls = 0;
					DrawTrajectories(this.transform.position, new Vector3(-deltax,0,-deltay).normalized,(new Vector2(deltax,deltay).magnitude*0.4f), 0);
					if(allHits<=lowerbounce){
						lowerbounce=allHits;
						lowerdeltax=deltax;
						lowerdeltay=deltay;
					}
				}
			}
		}
		// With no pottable shot found, it uses a quarter-strength version of the last scanned aim.
		if(lowerdeltax==0 && lowerdeltay==0){
			deltax=deltax*0.25f;
			deltay=deltay*0.25f;
		}else{
			deltax=lowerdeltax;
			deltay=lowerdeltay;
		}
		float tempdeltax=deltax;
		float tempdeltay=deltay;
		Stick_Control.showme=true;
		cuestick.transform.position=this.transform.position;
		ballx=Screen.width*ballposition[mynumber].x;
		bally=Screen.height*ballposition[mynumber].y;
		shootingline.gameObject.GetComponent<Renderer>().enabled=true;
		shootinglineEnd.gameObject.GetComponent<Renderer>().enabled=true;
		UINavigation.allowswap=true;
		shootpointer=transform.position;
		// Animates the aim from 1% to full length over 50 frames, slerping between the two
		// vectors, so the cue visibly draws back.
		deltax=tempdeltax*0.01f;
		deltay=tempdeltay*0.01f;
		grabpoint1=new Vector3(deltax, 0.0f, deltay);
		grabpoint=grabpoint1;
		grabpoint2=new Vector3(tempdeltax, 0.0f, tempdeltay);
		for(n=0;n<50;n++){
			deltax=grabpoint.x;
			deltay=grabpoint.z;
			CueStickControl();
			grabpoint=Vector3.Slerp(grabpoint1,grabpoint2,(n+1)*(1f/49));
			yield return null;
		}
		// After a short pause it fires exactly as a desktop release does; Update then carries out
		// the stroke.
		yield return new WaitForSeconds(0.2f);
		if(UINavigation.directcamera){
			UINavigation.swapcam=true;
		}
		UINavigation.allowswap=false;
		cuestick.GetComponent<AudioSource>().volume=UISettings.volumeFX*(new Vector2(deltax,deltay).magnitude/50.0f);
		cuestick.GetComponent<AudioSource>().Play();
		shootingline.gameObject.GetComponent<Renderer>().enabled=false;
		shootinglineEnd.gameObject.GetComponent<Renderer>().enabled=false;
		pushstick=true;
		computingshot=false;
	}

	/// <summary>
	/// Traces a shot with raycasts without drawing anything. It follows the moving ball through
	/// cushion bounces and splits into two traces at a ball contact. Results collect in firstHit,
	/// allHits, cushionsHit, hitCount and targetpocket. ballNumber is the ball being followed; 0
	/// means the cue ball. Callers reset drawcalls, which caps the recursion at 50 calls.
	/// </summary>
	public virtual void DrawTrajectories(Vector3 ball1pos, Vector3 dir1, float force1, int ballNumber) {
		RaycastHit hit1=default(RaycastHit);
		RaycastHit hit2=default(RaycastHit);
		RaycastHit hit3=default(RaycastHit);
		Vector3 hp=Vector3.zero;
		
		drawcalls ++;
		if(drawcalls > 50){
			return;
		}
		Vector3 shift = Vector3.Cross(dir1,new Vector3(0.0f,1.0f,0.0f)).normalized * 0.5f; // shift to account for ball radius
		bool hit1raycast=false;
		bool hit2raycast=false;
		bool hit3raycast=false;
		if(force1>0){
			// The centre ray reaches 0.5 further than the side rays.
			hit1raycast=Physics.Raycast (ball1pos, dir1, out hit1, (force1+0.5f));  // +0.5 for draw scan mode
			hit2raycast=Physics.Raycast (ball1pos + shift, dir1, out hit2, (force1));
			hit3raycast=Physics.Raycast (ball1pos - shift, dir1, out hit3, (force1));
		}
		if (hit1raycast || hit2raycast || hit3raycast){
			string hitstr="";
			// The centre ray counts only when both side rays miss; otherwise the nearer side ray
			// wins.
			if(hit1raycast && !hit2raycast && !hit3raycast){
				hp = hit1.transform.position;
				hitstr=hit1.transform.name;
			}
			if(hit2raycast && !hit3raycast){
				hp = hit2.transform.position;
				hitstr=hit2.transform.name;
			}
			if(!hit2raycast && hit3raycast){
				hp = hit3.transform.position;
				hitstr=hit3.transform.name;
			}
			if(hit2raycast && hit3raycast){
				if(hit2.distance < hit3.distance){
					hp = hit2.transform.position;
					hitstr=hit2.transform.name;
				} else {
					hp = hit3.transform.position;
					hitstr=hit3.transform.name;
				}
			}
			// Any object ball contact counts. The first one is kept in firstHit, and scan mode
			// stops here.
			if(hitstr.Contains("Ball") && hitstr!="Ball 0"){
				allHits++;
				int hitball=int.Parse(hitstr.Replace("Ball ",""));
				if(firstHit==0){
					firstHit=hitball;
				}
				if(scanmode){
					return;
				}
				float velx=hp.x-ball1pos.x;// Distance to collision
				float velz=hp.z-ball1pos.z;
				if(dir1.x==0) 
				{
					dir1.x=0.00000000001f;
				}
				float slo=dir1.z/dir1.x;// Slope of traveling
				// Solves for the offset t along x where the moving ball's centre comes within 1,
				// two radii of 0.5, of the struck ball: (1+slo²)t² − (2·velx+2·velz·slo)t +
				// (velx²+velz²−1) = 0. tCol2 and tCol3 are the two roots.
				float tCol2=(2f*velx+2f*velz*slo+Mathf.Sqrt((2f*velx+2f*velz*slo)*(2f*velx+2f*velz*slo)-4f*(1f+slo*slo)*(velx*velx+velz*velz-1f)))/(2f+2f*slo*slo);// Two different parts to quadratic function
				float tCol3=(2f*velx+2f*velz*slo-Mathf.Sqrt((2f*velx+2f*velz*slo)*(2f*velx+2f*velz*slo)-4f*(1f+slo*slo)*(velx*velx+velz*velz-1f)))/(2f+2f*slo*slo);
				// A positive discriminant means the line actually passes within 1 of the struck
				// ball's centre; otherwise this contact makes no split.
				if((2f*velx+2f*velz*slo)*(2f*velx+2f*velz*slo)>4f*(1f+slo*slo)*(velx*velx+velz*velz-1f))
				{// Checks to see if hitting
						float calculatex2=slo*tCol2;// If it is hitting figures out the vector of the first cue ball
						float calculatez2=slo*tCol3;
						Vector3 hp3;
						// Keeps the nearer of the two root points as the moving ball's centre at
						// contact.
						if((new Vector3(tCol2,0.0f,calculatex2)).magnitude<(new Vector3(tCol3+0.1f,0.0f,calculatez2+0.1f)).magnitude){
							hp3=new Vector3(tCol2,0.0f,calculatex2);
						}else{
							hp3=new Vector3(tCol3+0.1f,0.0f,calculatez2+0.1f);
						}
						Vector3 newball10pos= ball1pos+hp3;
						// The struck ball leaves along the line from the contact centre to its own
						// centre. The moving ball goes off at right angles. The remaining force
						// splits by the cosine and sine of the angle between the paths.
						Vector3 vectorball2=hp-newball10pos;
						float angle1=Mathf.Atan2(dir1.x,dir1.z);
						float angle2=Mathf.Atan2(vectorball2.x,vectorball2.z);
						float diffangle=angle1-angle2;
						float newforce=force1-hp3.magnitude;
					DrawTrajectories(hp, vectorball2.normalized, Mathf.Abs(newforce*Mathf.Cos(diffangle)), hitball);
						Vector3 slox=Vector3.Cross(vectorball2,new Vector3(0f,1f,0f)).normalized;
					DrawTrajectories(newball10pos, (slox*-Mathf.Sin(diffangle)).normalized, Mathf.Abs(newforce*Mathf.Sin(diffangle)), ballNumber);
					return;
				}
			}else {
				// End cushions at x = ±12.5: the hit point is moved onto the cushion along the
				// path, x is reflected, and the trace continues with the force left.
				if(hitstr=="Banda5" || hitstr=="Banda2"){
					cushionsHit++;
					allHits++;
					if(hitstr=="Banda5"){
						hp.x=-12.5f;
					}else {
						hp.x=12.5f;
					}
					hp.y=ball1pos.y;
					if(dir1.x==0){
						dir1.x=0.00000000001f;
					}
					float slo=dir1.z/dir1.x;
					hp.z=ball1pos.z+(hp.x-ball1pos.x)*slo;
					Vector3 outdir=new Vector3(-dir1.x,0,dir1.z);
					float outforce=(force1-Vector3.Distance(hp,ball1pos));
					DrawTrajectories(hp, outdir,  outforce, ballNumber);
				}
				// Side cushions at z = ±6, handled the same way with z reflected.
				if(hitstr=="Banda1" || hitstr=="Banda3" || hitstr=="Banda4" || hitstr=="Banda6"){
					cushionsHit++;
					allHits++;
					if(hitstr=="Banda3"|| hitstr=="Banda4"){
						hp.z=-6.0f;
					}else {
						hp.z=6.0f;
					}
					hp.y=ball1pos.y;
					if(dir1.z==0){
						dir1.z=0.00000000001f;
					}
					float slo=dir1.x/dir1.z;
					hp.x=ball1pos.x+(hp.z-ball1pos.z)*slo;
					Vector3 outdir=new Vector3(dir1.x,0,-dir1.z);
					float outforce=(force1-Vector3.Distance(hp,ball1pos));
					DrawTrajectories(hp, outdir,  outforce, ballNumber);	
					return;
				}
				// A traced object ball reaching a pocket, after the target was hit first, adds its
				// number to hitCount. The number is taken back if the ball was not legal: a colour
				// while on reds, or any ball other than the first one hit while on colours. For
				// example, red 5 adds 5 and colour 17 on reds adds 0.
				if(hitstr.Contains("Detector") && ballNumber!=0 && firstHit==targetball){
					hitCount=hitCount+ballNumber;
					// Pocket number from the detector name, for example Detector3 gives 3.
					targetpocket=int.Parse(hitstr.Replace("Detector",""));
					if(Ball_Spin_Snooker.redballs && ballNumber>15){
						hitCount=hitCount-ballNumber;
					}
					if(!Ball_Spin_Snooker.redballs && ballNumber!=firstHit){
						hitCount=hitCount-ballNumber;
					}
				}
				// The cue ball going in wipes the score. It also sets firstHit to 16, so later
				// pockets count only when the target is 16.
				if(hitstr.Contains("Detector") && ballNumber==0 && firstHit==targetball){
					hitCount=0;
					firstHit=16;
				}
			}
		}
	}
	/// <summary>
	/// Keeps the cue ball in hand clear of balls 16 to 18. Those balls are first reset to their
	/// spots, stopped, and set to ignore collisions with the cue ball. Then up to 32 passes push
	/// the cue ball out to distance 1 from each and back inside the half circle. If it still
	/// overlaps, it returns to the last valid spot.
	/// </summary>
	void ResolveKitchenColorOverlap(){
		Vector3 kitchenCenter=new Vector3(-5.96f,4.47f,0.0f);
		float kitchenRadius=3.5f;
		float ballRadius=1.0f;
		float fixedY=4.46013f;
		Collider selfCol=transform.GetComponent<Collider>();
		for(int id=16;id<=18;id++){
			if((pocketed!=null) && (id<pocketed.Length) && pocketed[id]){continue;}
			GameObject b=GameObject.Find("Ball "+id.ToString());
			if(b==null){continue;}
			if((UINavigation.initposition!=null) && (id<UINavigation.initposition.Length)){
				b.transform.position=UINavigation.initposition[id];
			}
			Rigidbody rb=b.GetComponent<Rigidbody>();
			if(rb!=null){
				rb.linearVelocity=Vector3.zero;
				rb.angularVelocity=Vector3.zero;
			}
			if(selfCol!=null){
				Collider otherCol=b.GetComponent<Collider>();
				if(otherCol!=null){
					Physics.IgnoreCollision(selfCol,otherCol,true);
				}
			}
		}
		kitchenIgnoreActive=true;
		Vector3 newPos=transform.position;
		newPos.y=fixedY;
		const int maxResolveIterations=32;
		for(int iter=0;iter<maxResolveIterations;iter++){
			bool moved=false;
			for(int id=16;id<=18;id++){
				if((pocketed!=null) && (id<pocketed.Length) && pocketed[id]){continue;}
				GameObject b=GameObject.Find("Ball "+id.ToString());
				if(b==null){continue;}
				Vector3 otherPos=b.transform.position;
				Vector3 away=newPos-otherPos;
				away.y=0.0f;
				float dist=away.magnitude;
				// Pushes out along the line between centres, so a gap of 0.6 becomes exactly 1.0.
				// Coincident centres push toward -x.
				if(dist<ballRadius){
					if(dist<0.0001f){away=new Vector3(-1.0f,0.0f,0.0f);}
					newPos=otherPos+away.normalized*ballRadius;
					newPos.y=fixedY;
					moved=true;
				}
			}
			Vector3 delta=newPos-kitchenCenter;
			delta.y=0.0f;
			if(delta.magnitude>kitchenRadius){
				newPos=kitchenCenter+delta.normalized*kitchenRadius;
				newPos.y=fixedY;
				moved=true;
			}
			if(newPos.x>-5.96f){
				newPos.x=-5.96f;
				moved=true;
			}
			// Stops as soon as a pass moves nothing. Otherwise the loop ends after 32 passes.
			if(!moved){break;}
		}
		bool unresolved=false;
		for(int id=16;id<=18;id++){
			if((pocketed!=null) && (id<pocketed.Length) && pocketed[id]){continue;}
			GameObject b=GameObject.Find("Ball "+id.ToString());
			if(b==null){continue;}
			Vector3 diff=newPos-b.transform.position;
			diff.y=0.0f;
			if(diff.magnitude<ballRadius){
				unresolved=true;
				break;
			}
		}
		if(unresolved && lastKitchenValidPosSet){
			transform.position=lastKitchenValidPos;
			return;
		}
		transform.position=newPos;
		lastKitchenValidPos=newPos;
		lastKitchenValidPosSet=true;
	}

	/// <summary>
	/// Undoes the colour freeze by making balls 16 to 18 non-kinematic and stopped, and by turning
	/// their collisions with the cue ball back on. It does nothing unless the freeze is active.
	/// </summary>
	void ClearKitchenColorFreeze(){
		if(!kitchenIgnoreActive){return;}
		Collider selfCol=transform.GetComponent<Collider>();
		for(int id=16;id<=18;id++){
			GameObject b=GameObject.Find("Ball "+id.ToString());
			if(b==null){continue;}
			Rigidbody rb=b.GetComponent<Rigidbody>();
			if(rb!=null){
				rb.isKinematic=false;
				rb.linearVelocity=Vector3.zero;
				rb.angularVelocity=Vector3.zero;
			}
			if(selfCol!=null){
				Collider otherCol=b.GetComponent<Collider>();
				if(otherCol!=null){
					Physics.IgnoreCollision(selfCol,otherCol,false);
				}
			}
		}
		kitchenIgnoreActive=false;
	}

	/// <summary>
	/// Places the computer's cue ball in hand after two frames. In baulk it goes to a fixed spot.
	/// Otherwise it goes 2 units behind the legal ball nearest a pocket it can see, then is clamped
	/// to the table and slid free of overlaps. Clearing whitegrabbed at the end lets Update start
	/// ComputerShot.
	/// </summary>
	public virtual IEnumerator RelocateBall(){
		int i;
		bool bi;
		RaycastHit hit;
		relocating=true;
		yield return null;
		yield return null;
		if(Ball_Spin_Snooker.allballsin){
			computingshot=false;
			relocating=false;
			yield break;
		}
		if(kitchenstart){
			transform.position=new Vector3(-7.35f,4.47f,1.2f);
		}else{
			Vector3[] detect=new Vector3[6];
			detect[0] = GameObject.Find ("Detector1").transform.position;
			detect[1] = GameObject.Find ("Detector2").transform.position;
			detect[2] = GameObject.Find ("Detector3").transform.position;
			detect[3] = GameObject.Find ("Detector4").transform.position;
			detect[4] = GameObject.Find ("Detector5").transform.position;
			detect[5] = GameObject.Find ("Detector6").transform.position;
			float nearestDistance=100f;
			targetball=16;
			Vector3 taggoal=detect[0];
			int tope=22;
			if(Ball_Spin_Snooker.redballs){tope=16;}
			for(m=1;m<tope;m++){
				if(!Ball_Spin_Snooker.redballs && m<16){m=16;}
				if(!pocketed[m]){
					Vector3 Neargoal=detect[0];
					for(i=0;i<6;i++){
						// A pocket is kept only if it is no further than the current choice and a
						// ray from the ball reaches a detector. If the ray to the first pocket is
						// blocked, the second pocket becomes the reference.
						if(Vector3.Distance(worldposition[m],detect[i])<=Vector3.Distance(worldposition[m],Neargoal)){
							Vector3 dir12=(detect[i]-worldposition[m]);
							if(Physics.Raycast (worldposition[m], dir12,out hit, 200f)){
								if(hit.transform.name.Contains("Detector")){
									Neargoal=detect[i];
								} else {
									if(i==0){
										Neargoal=detect[1];
									}
								}
							}
						}
					}
					if(Vector3.Distance(worldposition[m],Neargoal)<nearestDistance){
						nearestDistance=Vector3.Distance(worldposition[m],Neargoal);
						targetball=m;
						taggoal=Neargoal;
					}
				}
			}
			// If no ball beat the starting distance of 100, the last legal ball in loop order
			// becomes the target, and its pocket is found the same way.
			if(nearestDistance==100f){
				for(m=1;m<tope;m++){
					if(!Ball_Spin_Snooker.redballs && m<16){m=16;}
					if(!pocketed[m]){
						targetball=m;
					}
				}
				for(i=0;i<6;i++){
					if(Vector3.Distance(worldposition[targetball],detect[i])<=Vector3.Distance(worldposition[targetball],taggoal)){
						Vector3 dir12=(detect[i]-worldposition[targetball]);
						if(Physics.Raycast (worldposition[targetball], dir12,out hit, 200f)){
							if(hit.transform.name.Contains("Detector")){
								taggoal=detect[i];
							} else {
								if(i==0){
									taggoal=detect[1];
								}
							}
						}
					}
				}
			}
			Vector3 dir1 =(taggoal-worldposition[targetball]);
				// Puts the cue ball on the pocket line behind the target. A target at (0, 0) aimed
				// at a pocket at (10, 0) places the cue ball at (-2, 0).
				transform.position=worldposition[targetball]-dir1.normalized*2.0f;
				
				if(transform.position.z>5.9f) {
					transform.position = new Vector3(transform.position.x,transform.position.y,5.9f);
				}
				if(transform.position.z<-5.98f) {
					transform.position = new Vector3(transform.position.x,transform.position.y,-5.98f);
				}
				if(transform.position.x>12.5f) {
					transform.position = new Vector3(12.5f,transform.position.y,transform.position.z);
				}
				if(transform.position.x<-12.5f) {
					transform.position = new Vector3(-12.5f,transform.position.y,transform.position.z);
				}
				if(transform.position.x<-11) {
					if((transform.position-new Vector3(-6.0f,4.47f,0.0f)).magnitude>8.0f){
						transform.position=(transform.position-new Vector3(-6.0f,4.47f,0.0f)).normalized*8.0f+new Vector3(-6.0f,4.47f,0.0f);
					}
				}
				if(transform.position.x>11) {
					if((transform.position-new Vector3(6.0f,4.47f,0.0f)).magnitude>8.0f){
						transform.position=(transform.position-new Vector3(6.0f,4.47f,0.0f)).normalized*8.0f+new Vector3(6.0f,4.47f,0.0f);
					}
				}
			Collider[] colls1=Physics.OverlapSphere(transform.position, 0.5f);
			bi=false;
			while(!bi && (colls1.Length>1 || (colls1.Length==1 && colls1[0].name!=transform.name))){
				if(this.transform.position.x>0.5f) {
					this.transform.position = new Vector3(this.transform.position.x-0.01f,this.transform.position.y,this.transform.position.z);
				}
				if(this.transform.position.x<-0.5f) {
					this.transform.position = new Vector3(this.transform.position.x+0.01f,this.transform.position.y,this.transform.position.z);
				}
				if(this.transform.position.x<=0.5f && this.transform.position.x>=-0.5f) {
					if(this.transform.position.z>0.5f) {
						this.transform.position = new Vector3(this.transform.position.x,this.transform.position.y,this.transform.position.z-0.01f);
					}
					if(this.transform.position.z<-0.5f) {
						this.transform.position = new Vector3(this.transform.position.x,this.transform.position.y,this.transform.position.z+0.01f);
					}
					if(this.transform.position.z<=0.5f && this.transform.position.z>=-0.5f) {
						this.transform.position = new Vector3(this.transform.position.x-2.0f,this.transform.position.y,this.transform.position.z);
						bi=true;
					}
				}
				colls1=Physics.OverlapSphere(transform.position, 0.5f);
			}
		}
		// Publishes the new position at once, because the computer's planning reads worldposition.
		worldposition[mynumber]=transform.position;
		transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0.0f,0.0f,0.0f);
		transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0.0f,0.0f,0.0f);
		CameraControl.whitegrabbed=false;
		relocating=false;
	}
	
	/// <summary>
	/// Draws the aim preview by sphere-casting a 0.5-radius ball along the aim. It draws the cue
	/// path in red, the struck ball's path and the cue ball's deflection in white, and an
	/// unobstructed or pocket-bound path in green. Cushion hits recurse with the reflected
	/// direction and the force left.
	/// </summary>
	public virtual void GameTrajectories(Vector3 ball1pos, Vector3 dir1, float force1)
	{
		float slo=0f;
		Vector3 fp=Vector3.zero;
		Vector3 hp=Vector3.zero;
		if(force1>0 && Ball_Spin_Snooker.allstopped){
			RaycastHit[] hits2=null;
			hits2 = Physics.SphereCastAll (ball1pos,0.5f, dir1,(force1+0.5f));
			if (hits2.Length != 0){
				string hitstr="";
				float dist1=1000f;
				for (n=0;n<hits2.Length;n++){
					// Keeps the nearest hit, skipping the cue ball itself and the object named
					// Losa.
					if (hits2[n].distance<dist1 && hits2[n].transform.name!="Ball 0" && hits2[n].transform.name!="Losa"){
						hp = hits2[n].transform.position;
						hitstr=hits2[n].transform.name;
						// fp = 2·contact − struck centre. Both balls have radius 0.5, so this
						// reflection through the contact point gives the cue ball's centre at
						// impact.
						fp=hp-2*(hp-hits2[n].point);
						dist1=hits2[n].distance;
					}
				}
				if(dist1==1000 || hitstr.Contains("Detector")){
					traj.DrawTsRay(ball1pos,dir1*force1,Color.green);
				}
				if(hitstr.Contains("Ball") && hitstr!="Ball 0"){
					hitCount++;
					Vector3 vectorball2=hp-fp;
					float angle1=Mathf.Atan2(dir1.x,dir1.z);
					float angle2=Mathf.Atan2(vectorball2.x,vectorball2.z);
					float diffangle=angle1-angle2;
					float newforce=force1-(fp-ball1pos).magnitude;
					traj.DrawTsRay(hp,vectorball2*newforce*Mathf.Cos(diffangle),Color.white);
					Vector3 slox=Vector3.Cross(vectorball2,new Vector3(0f,1f,0f)).normalized;
					traj.DrawTsRay(fp,slox*newforce*-Mathf.Sin(diffangle),Color.white);
					traj.DrawTsRay(ball1pos,fp-ball1pos,Color.red);
				}else {
					if(hitstr=="Banda5" || hitstr=="Banda2"){
						hitCount=hitCount+1;
						if(hitstr=="Banda5"){
							hp.x=-12.5f;
						}else {
							hp.x=12.5f;
						}
						hp.y=ball1pos.y;
						if(dir1.x==0){
							dir1.x=0.00000000001f;
						}
						slo=dir1.z/dir1.x;
						hp.z=ball1pos.z+(hp.x-ball1pos.x)*slo;
						Vector3 outdir=new Vector3(-dir1.x,0,dir1.z);
						float outforce=(force1-Vector3.Distance(hp,ball1pos));
						traj.DrawTsRay(ball1pos,hp-ball1pos,Color.red);
						GameTrajectories(hp, outdir, outforce);
					}
					if(hitstr=="Banda1" || hitstr=="Banda3" || hitstr=="Banda4" || hitstr=="Banda6"){
						hitCount=hitCount+1;
						if(hitstr=="Banda3"|| hitstr=="Banda4"){
							// The cushion line sits 0.01 inside z = ±6, so the next sphere cast
							// starts just off the cushion.
							hp.z=-(6.0f-0.01f);
						}else {
							hp.z=6.0f-0.01f;
						}
						hp.y=ball1pos.y;
						if(dir1.z==0){
							dir1.z=0.00000000001f;
						}
						slo=dir1.x/dir1.z;
						hp.x=ball1pos.x+(hp.z-ball1pos.z)*slo;
						Vector3 outdir=new Vector3(dir1.x,0,-dir1.z);
						float outforce=(force1-Vector3.Distance(hp,ball1pos));
						traj.DrawTsRay(ball1pos,hp-ball1pos,Color.red);
						GameTrajectories(hp, outdir, outforce);
						return;
					}
				} 
			}else{
				traj.DrawTsRay(ball1pos,dir1*force1,Color.green);
			}
		}		
	}
}
