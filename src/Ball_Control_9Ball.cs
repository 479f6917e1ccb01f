/*
 * Controls one numbered ball of a nine-ball table as a Unity component, and the instance whose
 * mynumber is 0 is treated as the cue ball. Mouse drags or touches set deltax/deltay.
 * CueStickControl turns those into stick, aim-line and trajectory visuals. Releasing sets
 * pushstick, and Update then animates the stroke and writes velocity and spin onto the Rigidbody.
 * OnCollisionEnter and LateUpdate judge the shot through static state shared by all balls and by
 * UINavigation: first contact, pockets, scores, fouls, turn changes and the win on the 9. On a
 * computer turn in one-player mode, RelocateBall and ComputerShot search for a shot by casting
 * rays through DrawTrajectories, and online games relay each result through
 * Billiards9BallPoseSync.
 */
using UnityEngine;
using System.Collections;

[System.Serializable]
public class Ball_Control_9Ball:MonoBehaviour {
	
	/// <summary>
	/// Holds the most recent ball-to-ball contact as "otherName#relativeSpeed". It is filled by
	/// OnCollisionEnter and emptied each time CollisionInfo reads it.
	/// </summary>
	private string collisioninfo="";
	/// <summary>
	/// Index of this ball, from 0 to 9. It indexes the ten-slot static arrays pocketed, ballmotion,
	/// ballposition, worldposition and UINavigation's saved positions, so a value outside 0..9
	/// would throw on the first frame.
	/// </summary>
	public int mynumber;
	private float velmult;
	private float angvelmult;
	/// <summary>
	/// Recursion counter for DrawTrajectories. Each caller zeroes it before a trace, and a trace
	/// gives up after 50 nested calls.
	/// </summary>
	public static int drawcalls;
	/// <summary>
	/// Speed at which the stick travels forward during a stroke. Update adds 0.2 to it every frame
	/// while pushstick is set, so the stroke accelerates.
	/// </summary>
	public float stickvel;
	public Material[] nonreflective;
	public GameObject shootingline;
	public GameObject shootinglineEnd;
	public GameObject stick;
	public GameObject cuestick;
	public GameObject spinball;
	public GameObject Ball9;
	private GameObject trajectories;
	/// <summary>
	/// True while this ball is being dragged with the right mouse button. While it is set, the
	/// collider is a trigger, and LateUpdate's pocket test skips the ball.
	/// </summary>
	public bool ballGrabbed;
	public Vector3 initpos;
	public float ballx;
	public float bally;
	public float currentcueangle;
	public Quaternion lastrotation;
	public Vector3 lastposition;
	/// <summary>
	/// Aim vector on the table plane, in scaled units (pointer offset times 20). The ball is sent
	/// toward -deltax/-deltay, opposite the drag, and CueStickControl caps the length at 210.
	/// </summary>
	public float deltax;
	public float deltay;
	/// <summary>
	/// World point under the mouse or touch, pinned to table height. The aim is measured from the
	/// ball to this point.
	/// </summary>
	private Vector3 shootpointer;
	private Quaternion temprotation;
	Vector3 ballPos;
	public bool pushstick;
	public bool paused;
	private int hitCount;
	private int CushionsHit;
	public string[] phrases;
	/// <summary>
	/// Marks ball in hand behind the head string after a rack. Update keeps the dragged cue ball at
	/// x &lt;= -7, and the computer's first shot goes straight along +x.
	/// </summary>
	public bool kitchenstart=false;
	private bool incenter=false;
	/// <summary>
	/// Set by ComputerShot when it starts a computer shot and cleared by LateUpdate when the shot
	/// ends. It stops Update from starting a second computer shot meanwhile.
	/// </summary>
	public static bool computershot;
	private bool computingshot;
	/// <summary>
	/// The value of Ball_Spin_9Ball.allstopped seen by the cue ball on the previous frame. The
	/// shot-end logic fires only on the frame where balls go from moving to stopped.
	/// </summary>
	public static bool prevmotion;
	/// <summary>
	/// Shared by all balls so that only the first legal pot of a shot speaks a praise phrase.
	/// Update clears it when the next shot is struck.
	/// </summary>
	public static bool goodShotSpoken;
	/// <summary>
	/// Pocket state for balls 0..9, shared by every instance. Slot 0 marks a scratch of the cue
	/// ball.
	/// </summary>
	public static bool[] pocketed=new bool[10];
	private Transform numberVisual;
	private Quaternion numberVisualSavedLocalRot;
	private bool numberRevealing;
	/// <summary>
	/// Per-ball history passed by ref into BallNumberRevealVisual.SampleMotion, which keeps its
	/// state here between frames.
	/// </summary>
	private Vector3 motionSamplePrevPos;
	private Quaternion motionSamplePrevRot;
	private bool motionSampleHasPrev;
	private float motionSampleHoldUntil;

	/// <summary>
	/// Shots whose aim vector is shorter than this are cancelled instead of struck. A tiny drag or
	/// tap therefore clears the aim.
	/// </summary>
	const float MinCueShotPower=2f;
	/// <summary>
	/// Motion sample per ball, written in LateUpdate. A value under 1 on the table makes LateUpdate
	/// stop that ball.
	/// </summary>
	public static float[] ballmotion;
	public static Vector3[] ballposition;
	/// <summary>
	/// Each ball's position, copied every frame in Update. ComputerShot and RelocateBall read the
	/// lowest ball's entry from here.
	/// </summary>
	public static Vector3[] worldposition;

	private Ball_Spin_9Ball spinScript;
	/// <summary>
	/// Number of the first object ball met by a simulated path; 0 means none yet. DrawTrajectories
	/// sets it to 10 when the cue ball reaches a detector, so that later detector hits do not
	/// count.
	/// </summary>
	int firstHit;
	/// <summary>
	/// Base aim chosen by the first phase of ComputerShot, from which the power and angle fans are
	/// built.
	/// </summary>
	float firstDeltax;
	float firstDeltay;
	TrajectoriesControl traj;
	/// <summary>
	/// Velocities captured at the moment of the last cue strike. CoReplayLastShot reapplies them to
	/// re-run the shot.
	/// </summary>
	public static Vector3 s_lastShotLinearVel;
	public static Vector3 s_lastShotAngularVel;
	public static bool s_haveLastShot;

	/// <summary>
	/// Returns the pending contact record and clears it at the same time, so each contact is handed
	/// out only once.
	/// </summary>
	public virtual string CollisionInfo (){
    	string stringToReturn = collisioninfo;
    	collisioninfo = "";
    	return (stringToReturn);
  }

	
	/// <summary>
	/// Turns the current deltax/deltay into the aim visuals. It rotates the cue, pulls the stick
	/// back and stretches and colours the aim line in proportion to power, and for player 1 draws a
	/// predicted path.
	/// </summary>
	public virtual void CueStickControl (){
		CameraControl.cameraZoom=false;
		float templine;
		Color twodballcolor;
		Vector2 deltas=new Vector2(deltax,deltay);
		// Caps power at 210 by scaling both parts by the same factor. The deltas copy keeps the
		// old length during both divisions. Example: (180, 240) has length 300, the factor is
		// 300/210, and the result is (126, 168), of length 210.
		if(deltas.magnitude>210){
			deltas=new Vector2(deltax,deltay);
			deltax=deltax/(deltas.magnitude/210);
			deltay=deltay/(deltas.magnitude/210);
		}
		// Heading in degrees from the aim vector. For example, deltax 0 and deltay 100 give atan2
		// = 0, so the cue's y angle becomes -90, which reads back as 270 in currentcueangle.
		float angle=Mathf.Atan2(deltax,deltay)*Mathf.Rad2Deg-90;
		Vector3 temprotation=cuestick.transform.eulerAngles;
		temprotation.y=angle;
		cuestick.transform.eulerAngles=temprotation;
		currentcueangle=cuestick.transform.eulerAngles.y;
		deltas=new Vector2(deltax,deltay);
		float twodmagnitude=deltas.magnitude;

		// Draw-back of the stick grows with power: full power 210 puts it 4.2 back. Update later
		// runs it forward from here to zero and strikes there.
		float sticklen=0.02f*twodmagnitude;
		Vector3 temppos=stick.transform.localPosition;
		temppos.x=sticklen;
		stick.transform.localPosition=temppos;
		
		// Aim line length is 0.1 times power, so 210 gives a scale of 21. The end marker is then
		// placed at the far end of that line.
		float shootlinelen=0.1f*twodmagnitude;
		Vector3 temppos2=shootingline.transform.localScale;
		temppos2.x=shootlinelen;
		shootingline.transform.localScale=temppos2;
		
		float shootlineendposx=-shootingline.transform.localScale.x;
		Vector3 temppos3=shootinglineEnd.transform.localPosition;
		temppos3.x=shootlineendposx;
		shootinglineEnd.transform.localPosition=temppos3;
		
		MeshRenderer mr = (MeshRenderer)shootingline.GetComponent("MeshRenderer");
		// Colour goes from green at zero power to red at 210: red is power/210, green is 1 minus
		// that, and alpha is fixed at 0.3.
		twodballcolor=new Color(twodmagnitude/210,1-twodmagnitude/210,0.1f,0.3f);
		mr.material.color=twodballcolor;
		
		MeshRenderer mr2 = (MeshRenderer)shootinglineEnd.GetComponent("MeshRenderer");
		mr2.material.color=twodballcolor;
		
		// In an online game, the shooter broadcasts the line colour so the other side can show the
		// same power.
		if(UISettings.selectionMode==2 && GUIQuabetix.loggedin && UISettings.myturn==UINavigation.currentplayer){
			Billiards.Networking.Billiards9BallPoseSync.SendRemoteColor(twodballcolor.r,twodballcolor.g,twodballcolor.b,twodballcolor.a);
		}

		
		// Predicted paths are drawn only in modes 0 and 1, with trajectories enabled and player 1
		// to shoot. In mode 1 without a computer opponent the method returns before drawing.
		if((UISettings.selectionMode!=2 || (UISettings.selectionMode==2 && UISettings.myturn==UINavigation.currentplayer))&&UISettings.selectionMode<=1 && UISettings.trajectories && UINavigation.currentplayer==1){
			if(UISettings.selectionMode==1 && UISettings.computer==false){return;}
			// The path is traced opposite the drag, which is where the ball will go, over a
			// distance of half the power.
			GameTrajectories(transform.position,new Vector3(-deltax,0,-deltay).normalized,twodmagnitude*0.5f);
		}
		
		
	
	}
	
	/// <summary>
	/// Pins the ball to the table plane during physics: any height over 4.460135 is pulled back to
	/// 4.46013, the height used when aiming and dragging.
	/// </summary>
	public virtual void FixedUpdate (){
		if(transform.position.y>4.460135f){
			Vector3 vec4=transform.position;
			vec4.y=4.46013f;
			transform.position=vec4;
		}
	}

	/// <summary>
	/// On a dedicated server no local mouse, touch or keyboard input is acted on.
	/// </summary>
	static bool DedicatedServerBlocksLocalInput(){
		return Billiards.Networking.BilliardsOnlineMode.IsDedicatedServer;
	}

	/// <summary>In online play the cue ball may be on CameraControl before it is this player's turn; that does not count as "holding the ball" for a client that is not in control.</summary>
	static bool OnlineBlocksCueInput(){
		// A dedicated server is blocked before any mode check.
		if(DedicatedServerBlocksLocalInput()){
			return true;
		}
		// Offline play, or online while not logged in, never blocks input.
		if(UISettings.selectionMode!=2 || !GUIQuabetix.loggedin){
			return false;
		}
		// From here on the game is online. Input stays blocked unless this machine has a human in
		// control and it is this player's turn.
		if(!Billiards.Networking.BilliardsOnlineMode.HasLocalHumanControl){
			return true;
		}
		if(UISettings.myturn!=UINavigation.currentplayer){
			return true;
		}
		// Holding the cue ball in hand is allowed before the client-only checks below.
		if(CameraControl.whitegrabbed){
			return false;
		}
		// A pure client, with no local server, also needs the pose-sync instance, a locked seat
		// when the server is dedicated, and that instance's permission to control.
		if(Mirror.NetworkClient.active && !Mirror.NetworkServer.active){
			Billiards.Networking.Billiards9BallPoseSync pn9=Billiards.Networking.Billiards9BallPoseSync.Instance;
			if(pn9==null){
				return true;
			}
			if(pn9.ServerIsDedicated && !Billiards.Networking.BilliardsOnlineMode.IsDedicatedSeatLocked){
				return true;
			}
			if(!pn9.LocalPlayerMayControl()){
				return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// Desktop aiming: while the mouse drags over the ball with the stick shown, the pointer
	/// position becomes the aim vector. The computer's turn in one-player mode is skipped.
	/// </summary>
	public virtual void OnMouseDrag (){
		if(OnlineBlocksCueInput()){ return; }
		if(PlayIntroSound.isMobile==false){
			if(UINavigation.directcamera==false && stick.GetComponent<Renderer>().enabled){
				if(UISettings.selectionMode<=1 || (UISettings.selectionMode==2 && UISettings.myturn==UINavigation.currentplayer)){
					if(UISettings.selectionMode==1 && UISettings.computer && UINavigation.currentplayer==2){return;}
					// The mouse is projected at the depth of the previous pointer, so the point
					// stays near the table plane before y is pinned.
					Vector3 camera_pos=Camera.main.WorldToViewportPoint(shootpointer);
					Vector3 temp=Camera.main.ScreenToWorldPoint (new Vector3(Input.mousePosition.x,Input.mousePosition.y,camera_pos.z));
					shootpointer.x=temp.x;
					shootpointer.y=4.46013f;
					shootpointer.z=temp.z;
					// A one-unit offset gives 20 aim units. A pointer 3 units to the +x side of
					// the ball gives deltax 60, which sends the ball toward -x.
					deltax=(shootpointer.x-transform.position.x)*20;
					deltay=(shootpointer.z-transform.position.z)*20;
					CueStickControl();
				}
			}
		}
	}

	/// <summary>Ẩn tia/gậy tại máy này — dùng khi máy đó không còn điều khiển lượt (hover tuyển thủ, 9-ball).</summary>
	public static void ClearLocalCueAim(){
		// Sets the stick flags to hide immediately, then hides the stick and the line renderers
		// found through Stick_Control.
		Stick_Control.showme=false;
		Stick_Control.hideme=false;
		Stick_Control.hidemenow=true;
		Stick_Control stickCtrl=FindObjectOfType<Stick_Control>();
		if(stickCtrl!=null){
			if(stickCtrl.shootingline!=null){
				stickCtrl.shootingline.gameObject.GetComponent<Renderer>().enabled=false;
			}
			if(stickCtrl.shootinglineEnd!=null){
				stickCtrl.shootinglineEnd.gameObject.GetComponent<Renderer>().enabled=false;
			}
			stickCtrl.gameObject.GetComponent<Renderer>().enabled=false;
		}
		// Finds the first ball numbered 0 and resets its aim state as well. This clears pushstick
		// and stickvel so Update does not go on to strike.
		Ball_Control_9Ball white=null;
		Ball_Control_9Ball[] all=FindObjectsOfType<Ball_Control_9Ball>();
		for(int i=0;i<all.Length;i++){
			if(all[i]!=null && all[i].mynumber==0){
				white=all[i];
				break;
			}
		}
		if(white!=null){
			white.pushstick=false;
			white.stickvel=0f;
			if(white.shootingline!=null){
				white.shootingline.gameObject.GetComponent<Renderer>().enabled=false;
			}
			if(white.shootinglineEnd!=null){
				white.shootinglineEnd.gameObject.GetComponent<Renderer>().enabled=false;
			}
			if(white.stick!=null){
				white.stick.GetComponent<Renderer>().enabled=false;
			}
		}
	}

	/// <summary>
	/// Starts the stroke only when the aim is long enough. It returns false when input is blocked
	/// or power is below MinCueShotPower, and true once pushstick is set for Update to run.
	/// </summary>
	bool BeginCueShotIfPowerfulEnough(){
		if(OnlineBlocksCueInput()){ return false; }
		float twodmagnitude=new Vector2(deltax,deltay).magnitude;
		// A weak release cancels everything: the lines are hidden and ClearLocalCueAim also hides
		// the stick.
		if(twodmagnitude<MinCueShotPower){
			pushstick=false;
			stickvel=0f;
			shootingline.gameObject.GetComponent<Renderer>().enabled=false;
			shootinglineEnd.gameObject.GetComponent<Renderer>().enabled=false;
			ClearLocalCueAim();
			return false;
		}
		// Cue sound volume scales with power divided by 50. For example, power 25 gives half of
		// volumeFX.
		cuestick.GetComponent<AudioSource>().volume=UISettings.volumeFX*(twodmagnitude/50f);
		cuestick.GetComponent<AudioSource>().Play();
		shootingline.gameObject.GetComponent<Renderer>().enabled=false;
		shootinglineEnd.gameObject.GetComponent<Renderer>().enabled=false;
		// Chỉ bật push khi đủ lực.
		pushstick=true;
		return true;
	}

	/// <summary>
	/// On desktop, releasing the mouse over the ball fires the shot if the stick is showing. On
	/// mobile, it drops a cue ball held in hand, leaving it at rest.
	/// </summary>
	public virtual void OnMouseUp (){
		if(OnlineBlocksCueInput()){ return; }
		if(PlayIntroSound.isMobile==false){
			if(stick.GetComponent<Renderer>().enabled){	
				if(UISettings.selectionMode==1 && UISettings.computer && UINavigation.currentplayer==2){return;}
				// A shot from the direct camera view asks for the camera to swap back.
				if(UINavigation.directcamera){
					UINavigation.swapcam=true;
				}
				UINavigation.allowswap=false;
				BeginCueShotIfPowerfulEnough();
			}
		}else{
			// On mobile, the shot itself is fired from Update on touch release. Here only the
			// placement of the cue ball in hand ends.
			if(CameraControl.whitegrabbed && mynumber==0){
				transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0,0,0);
				transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0,0,0);
				CameraControl.whitegrabbed=false;
			}
		}
		// Camera rotation and zoom come back after any release that is not blocked or skipped as
		// the computer's turn.
		CameraControl.cameraRotable=true;
		CameraControl.cameraZoom=true;

	}

	/// <summary>
	/// Prefixes this ball's number to a pending contact. Ball 3 hitting "Ball 5" at speed 1.2
	/// yields "3*Ball 5#1.2"; with no contact it returns the empty string.
	/// </summary>
	public virtual string OnRecord (){
		string temp=CollisionInfo();
		if(temp!=""){
			return mynumber+"*"+temp;		
		}
		return temp;
	}
	
	/// <summary>
	/// Posts a chat line as a form to the game server's aroom.php with the legacy WWW class, using
	/// user id, status plus name and last id from GUIQuabetix. Only a non-empty error is logged.
	/// </summary>
	public virtual IEnumerator SendMsg (string msg){
		WWWForm form=new WWWForm();
		form.AddField("ajx_user",GUIQuabetix.userid);
		form.AddField("ajx_name",GUIQuabetix.status+GUIQuabetix.username);
		form.AddField("ajx_last",GUIQuabetix.lastID);
		form.AddField("ajx_zone","0");
		form.AddField("rnd","36843314");
		form.AddField("ajx_line",msg);
		form.AddField("ajx_lbiu","000");
		form.AddField("ajx_lclr","0");
		WWW hs_send=new WWW(GUIQuabetix.servername+"aroom.php",form);
		yield return hs_send;
		if(string.IsNullOrEmpty(hs_send.error)==false){
			print("SendMsg Error: "+hs_send.error);
		}
	}
	
	/// <summary>
	/// Queues text for speech by storing it in AudioPhrases.toSpeak.
	/// </summary>
	public virtual void SpeakString (string s){
		AudioPhrases.toSpeak=s;
	}
	
	/// <summary>
	/// Hands the turn over. The player who just shot gets a turn counted, the other player becomes
	/// current, and the prefix is spoken before "Your turn Player N".
	/// </summary>
	public virtual void changeplayer (object initphrase){
		if(UINavigation.currentplayer==1){
			UINavigation.turns1++;
			UINavigation.currentplayer=2;
			SpeakString(initphrase+"Your turn Player 2");
		}else{
			UINavigation.turns2++;
			UINavigation.currentplayer=1;
			SpeakString(initphrase+"Your turn Player 1");
		}
		// The aim is hidden for whoever lost the turn, and online peers are told about the change.
		ClearLocalCueAim();
		if(UISettings.selectionMode==2 && GUIQuabetix.loggedin){
			Billiards.Networking.Billiards9BallPoseSync.NotifyTurnChangedFromLocal();
		}
	}

	/// <summary>
	/// After physics each frame, this handles ball housekeeping and pocket detection. The cue ball
	/// instance also judges the shot once all balls stop: fouls, turn changes, respots and the win
	/// on the 9.
	/// </summary>
	public virtual void LateUpdate (){
		if(UINavigation.isreplaying==false && UINavigation.isplaybackonline==false){
			// Records every ball's pose into UINavigation while saving is requested. Start
			// restores these when the game state is not "RESTART".
			if(UINavigation.savepositions==true){
				UINavigation.savingcount++;
				UINavigation.savedposition[mynumber]=transform.position;
				UINavigation.savedrotation[mynumber]=transform.rotation;
			}
			// A dragged ball that has dropped below the table surface stops being a trigger, so it
			// collides again.
			if(transform.position.y<4 && ballGrabbed){
				ballGrabbed=false;
				transform.GetComponent<Collider>().isTrigger=false;
			}
			// A ball that fell out of the world is put back: to its rack spot if not pocketed,
			// otherwise to a fixed holding spot off the playing area. It is left at rest.
			if(transform.position.y<-3){
				if(pocketed[mynumber]==false){
					transform.position=UINavigation.initposition[mynumber];
				}else{
					transform.position=new Vector3(0,3.5f,-7.45f);			
				}
				transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0,0,0);
				transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0,0,0);
			}
			// Motion sampling keeps its history in the ref fields, so every ball must call it each
			// frame.
			ballmotion[mynumber]=BallNumberRevealVisual.SampleMotion(
				transform.GetComponent<Rigidbody>(),
				transform,
				ref motionSamplePrevPos,
				ref motionSamplePrevRot,
				ref motionSampleHasPrev,
				ref motionSampleHoldUntil);
			// A ball still on the table that barely moves is stopped outright, so balls settle and
			// allstopped can become true.
			if(transform.position.y>4.3f && ballmotion[mynumber]<1f){
				transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0,0,0);
				transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0,0,0);
			}
		}
		
		// During online playback every ball reports motion 10, above the stop threshold of 1.
		if(UINavigation.isplaybackonline==true){
			ballmotion[mynumber]=10;
		}
		if(UINavigation.isplaybackonline==false){
		// Pockets and rules are judged only where the shot is authoritative: in offline modes,
		// during a replay, or online on the shooter's side while the shot is running.
		if(UISettings.selectionMode<2 || UINavigation.isreplaying || (UISettings.selectionMode==2 && UISettings.myturn==UINavigation.currentplayer && UINavigation.shotstarted)){
		// Falling below height 4 without being dragged marks a ball pocketed, once.
		if(transform.position.y<4 && ballGrabbed==false && pocketed[mynumber]==false){
			pocketed[mynumber]=true;
			if(UISettings.selectionMode==2 && GUIQuabetix.loggedin){
				Billiards.Networking.Billiards9BallPoseSync.SendRemotePocketed(mynumber);
			}
			// Walks from 9 down to 1, so the last unpocketed number written is the lowest. With
			// balls 1 and 2 pocketed, lowestball ends at 3.
			for(int i=9;i>0;i--){
				if(pocketed[i]==false){
					Ball_Spin_9Ball.lowestball=i;
				}
			}
			// Object balls pocketed on a legal shot add their number to the shooter's score and to
			// tempscore. A scratch later subtracts tempscore.
			if(UINavigation.validshot && mynumber>0){
				if(UINavigation.currentplayer==1){
					UINavigation.score1+=mynumber;
					UINavigation.tempscore+=mynumber;
				}else{
					UINavigation.score2+=mynumber;	
					UINavigation.tempscore+=mynumber;
				}
				// Only the first legal pot of a shot speaks; the others just update the score.
				bool playLocalPhrase=!goodShotSpoken;
				if(playLocalPhrase){
					goodShotSpoken=true;
					// The int overload of Random.Range excludes its top value, so the index runs
					// from 1 to 15.
					SpeakString(phrases[Mathf.RoundToInt(Random.Range(1,16))]);
				}
				if(UISettings.selectionMode==2 && GUIQuabetix.loggedin){
					if(playLocalPhrase){
						Billiards.Networking.Billiards9BallPoseSync.SendRemotePhrase();
					}
					Billiards.Networking.Billiards9BallPoseSync.SendRemoteScore(UINavigation.turns1,UINavigation.turns2,UINavigation.score1,UINavigation.score2,UINavigation.rounds1,UINavigation.rounds2);
				}
			}
			// Any object ball pocketed, legal or not, lets the shooter keep the turn.
			if(mynumber>0){
				UINavigation.ballpocketed=true;
			}
			
				}
			
				// Shot end is handled only by the cue ball, only while a shot is running, and only
				// on the first frame with everything stopped after a frame with motion.
				if(mynumber==0 && UINavigation.shotstarted && Ball_Spin_9Ball.allstopped && prevmotion==false){
						computershot=false;
						UINavigation.shotstarted=false;
						if(UISettings.selectionMode==0){
							UINavigation.turns1++;
						}
						// Past five shots, UINavigation.checklicense is set.
						if(UINavigation.shotcount>5){UINavigation.checklicense=true;}
						// A scratch gives ball in hand. Online, the grab is sent to the peer
						// instead of being taken locally. In mode 0 it is cleared and announced at
						// once.
						if(pocketed[0]){
							kitchenstart=false;
							CameraControl.whitegrabbed=true;
							if(UISettings.selectionMode==2 && GUIQuabetix.loggedin){
								CameraControl.whitegrabbed=false;
								Billiards.Networking.Billiards9BallPoseSync.SendRemoteWhiteGrab();
							}
							if(UISettings.selectionMode==0){
								pocketed[0]=false;
								SpeakString("Fault. Relocate the ball");
							}
							// Respotwhite waits a frame before clearing pocketed[0], so the foul
							// checks below still see the scratch.
							StartCoroutine(Respotwhite());
							if(UISettings.selectionMode==2 && GUIQuabetix.loggedin){
								Billiards.Networking.Billiards9BallPoseSync.SendRemoteRespotwhite();
							}
						}
						// Turn and foul rules apply only in modes 1 and 2; mode 0 just keeps
						// shooting.
						if(UISettings.selectionMode>=1){
							
			            	// A first contact that was not the lowest ball is a foul: the opponent
			            	// gets ball in hand.
			            	if(UINavigation.validshot==false && pocketed[0]==false){
								kitchenstart=false; 
								CameraControl.whitegrabbed=true;
								if(UISettings.selectionMode==2 && GUIQuabetix.loggedin){
			            			CameraControl.whitegrabbed=false;
			            			Billiards.Networking.Billiards9BallPoseSync.SendRemoteWhiteGrab();
			            		}
								changeplayer("Fault. Relocate the ball. ");
								if(UISettings.selectionMode==2 && GUIQuabetix.loggedin){
									Billiards.Networking.Billiards9BallPoseSync.SendRemoteScore(UINavigation.turns1,UINavigation.turns2,UINavigation.score1,UINavigation.score2,UINavigation.rounds1,UINavigation.rounds2);
								}
							}
							// A legal shot that pocketed nothing passes the turn without a foul.
							if(UINavigation.validshot && UINavigation.ballpocketed==false && pocketed[0]==false){							
								changeplayer("");
								if(UISettings.selectionMode==2 && GUIQuabetix.loggedin){
									Billiards.Networking.Billiards9BallPoseSync.SendRemoteScore(UINavigation.turns1,UINavigation.turns2,UINavigation.score1,UINavigation.score2,UINavigation.rounds1,UINavigation.rounds2);
								}
							}
							// A scratch takes back the shot's points and passes the turn. Clearing
							// validshot here also blocks the win test below.
							if(pocketed[0]){
								pocketed[0]=false;
								UINavigation.validshot=false;
								if(UINavigation.currentplayer==1){
									UINavigation.score1=UINavigation.score1-UINavigation.tempscore;
								}else{
									UINavigation.score2=UINavigation.score2-UINavigation.tempscore;	
								}
								changeplayer("Fault. Relocate the ball. ");
								if(UISettings.selectionMode==2 && GUIQuabetix.loggedin){
									Billiards.Networking.Billiards9BallPoseSync.SendRemoteScore(UINavigation.turns1,UINavigation.turns2,UINavigation.score1,UINavigation.score2,UINavigation.rounds1,UINavigation.rounds2);
								}
		            		}
							
							// A 9 pocketed on a foul is put back on its spot.
							if(UINavigation.validshot==false && pocketed[9]){
								ReposNineBall();
								if(UISettings.selectionMode==2 && GUIQuabetix.loggedin){
									Billiards.Networking.Billiards9BallPoseSync.SendRemoteReposNineBall();
								}
							}
		            		// The 9 pocketed on a legal, non-scratch shot wins for the shooter. No
		            		// turn change has run by then, because pocketing the 9 set
		            		// ballpocketed.
		            		if(UINavigation.validshot && pocketed[9]){
								
								if(UINavigation.currentplayer==1){UINavigation.winner=UISettings.player1;}else{UINavigation.winner=UISettings.player2;}
								if(UINavigation.winner==UISettings.player1){
			            			SpeakString("Player1 is the winner");    
			            		}else{
			            			SpeakString("Player2 is the winner");	
			            		}		
			            		UINavigation.finished= true;	
			            		if(UISettings.selectionMode==2 && GUIQuabetix.loggedin){
			            			Billiards.Networking.Billiards9BallPoseSync.SendRemoteFinishGame(UINavigation.winner);
			            		}      
		            	}
						}
						
					}
					// Stored after the checks so the next frame can detect the moving-to-stopped
					// edge.
					if(mynumber==0){
						prevmotion=Ball_Spin_9Ball.allstopped;
					}
			
			}
			}
	}

	
	/// <summary>
	/// Ball contacts record speed and play a click scaled to impact. For the cue ball, the first
	/// contact decides whether the shot is legal. Cushion contacts end a drag.
	/// </summary>
	public virtual void OnCollisionEnter (Collision collision){
		if(collision.gameObject.name.IndexOf("Ball")>-1 && UINavigation.isplaybackonline==false){
			// Only contacts faster than 0.66 are kept for OnRecord.
			if(collision.relativeVelocity.magnitude>0.66f ){collisioninfo=collision.gameObject.name+"#"+collision.relativeVelocity.magnitude;}
			if(pocketed[mynumber]==false){
				// Click volume follows relative speed divided by 50, so a contact at 25 plays at
				// half of volumeFX. Online, the same level is sent to the peer.
				float thisPlaybackMag=collision.relativeVelocity.magnitude/50f;
				GetComponent<AudioSource>().volume=UISettings.volumeFX*thisPlaybackMag;
				GetComponent<AudioSource>().Play();
				if(UISettings.selectionMode==2 && GUIQuabetix.loggedin){
					Billiards.Networking.Billiards9BallPoseSync.SendPlayHit(thisPlaybackMag);
				}
			}
			
			// hits is zeroed at each strike, so the value 1 marks the first contact of the shot.
			if(mynumber==0){UINavigation.hits++;}
			if(mynumber==0 && UINavigation.hits==1){
				// Takes the ball number from the name after its first five characters, so "Ball 4"
				// gives 4. The shot is legal only if that ball is the lowest on the table.
				if(int.Parse(collision.gameObject.name.Substring(5))==Ball_Spin_9Ball.lowestball){UINavigation.validshot=true;}
			}
			
		}
		
		// Touching a cushion ends a right-button drag and makes the collider solid again.
		if(collision.gameObject.name.IndexOf("Banda")>-1){
			ballGrabbed=false;
			transform.GetComponent<Collider>().isTrigger=false;
		}
	}
	
	/// <summary>
	/// A click first drops a cue ball held in hand. Otherwise, on a stopped table, it starts aiming
	/// from the cue ball for the player allowed to shoot.
	/// </summary>
	public virtual void OnMouseDown (){
		if(OnlineBlocksCueInput()){ return; }
		if(CameraControl.whitegrabbed && mynumber==0){
			transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0,0,0);
			transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0,0,0);
			CameraControl.whitegrabbed=false;
			return;
		}
		// Aiming starts only with all balls stopped and no message showing.
		if(Ball_Spin_9Ball.allstopped && mynumber==0 && UINavigation.messagenabler==false){
			if(UISettings.selectionMode<=1 || (UISettings.selectionMode==2 && UISettings.myturn==UINavigation.currentplayer)){
				if(UISettings.selectionMode==1 && UISettings.computer && UINavigation.currentplayer==2){return;}
				Stick_Control.showme=true;
				cuestick.transform.position=transform.position;
				// Converts the ball's stored viewport position to screen pixels.
				ballx=Screen.width*ballposition[mynumber].x;
				bally=Screen.height*ballposition[mynumber].y;
				shootingline.gameObject.GetComponent<Renderer>().enabled=true;
				shootinglineEnd.gameObject.GetComponent<Renderer>().enabled=true;
				UINavigation.allowswap=true;
				shootpointer=transform.position;
			}
		}
	}
	
	/// <summary>
	/// A right click in free-play mode 0, with balls stopped, picks up any ball. Update moves it
	/// while the button is held.
	/// </summary>
	public virtual void OnMouseOver (){
		if(PlayIntroSound.isMobile==false){
			if(Input.GetMouseButtonDown(1) && Ball_Spin_9Ball.allstopped && UISettings.selectionMode==0){
				ballGrabbed=true;
				CameraControl.cameraRotable=false;
				CameraControl.cameraZoom=false;
				// As a trigger, the dragged ball passes through other balls instead of pushing
				// them.
				transform.GetComponent<Collider>().isTrigger=true;
				
			}
		}
	}
	
	/// <summary>
	/// Puts the ball back on its rack spot with up to 0.02 of random offset in x and z, a random
	/// orientation and no motion.
	/// </summary>
	public virtual void rerack (){
		Vector3 random=new Vector3(Random.Range(-0.02f,0.02f),0,Random.Range(-0.02f,0.02f));
		transform.position=initpos+random;
		transform.rotation=UnityEngine.Random.rotation;
		transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0,0,0);
		transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0,0,0);
	}
	
	/// <summary>
	/// Respots the 9. If its spot is occupied it walks toward the table centre in 0.01 steps,
	/// checking for overlap after each step.
	/// </summary>
	public virtual void ReposNineBall (){
		pocketed[9]=false;
		Ball9.transform.position=UINavigation.initposition[9];
		Collider[] ballsFound= Physics.OverlapSphere (Ball9.transform.position, 0.5f);
		bool foundPosition=false;
		// A spot counts as blocked when the 0.5 sphere touches more than one collider, or one
		// collider that is not the 9 itself.
		while(foundPosition==false && (ballsFound.Length>1 || (ballsFound.Length==1 && ballsFound[0].name.IndexOf("Ball 9")==-1))){
			if(Ball9.transform.position.x>0.5f){
				Vector3 vcc=Ball9.transform.position;
				vcc.x=Ball9.transform.position.x-0.01f;
				Ball9.transform.position=vcc;
			}
			if(Ball9.transform.position.x<-0.5f){
				Vector3 vcc=Ball9.transform.position;
				vcc.x=Ball9.transform.position.x+0.01f;
				Ball9.transform.position=vcc;
			}
			// X is brought within 0.5 of the centre first, then z. Once both are inside, the ball
			// is moved 2 units toward -x and the search ends.
			if(Ball9.transform.position.x<=0.5f && Ball9.transform.position.x>=-0.5f){
				if(Ball9.transform.position.z>0.5f){
					Vector3 vcc=Ball9.transform.position;
					vcc.z=Ball9.transform.position.z-0.01f;
					Ball9.transform.position=vcc;
				}
				if(Ball9.transform.position.z<-0.5f){
					Vector3 vcc=Ball9.transform.position;
					vcc.z=Ball9.transform.position.z+0.01f;
					Ball9.transform.position=vcc;
				}
				if(Ball9.transform.position.z<=0.5f && Ball9.transform.position.z>=-0.5f){
					Vector3 vcc=Ball9.transform.position;
					vcc.x=Ball9.transform.position.x-2;
					Ball9.transform.position=vcc;
					foundPosition=true;
				}
			}
			ballsFound=Physics.OverlapSphere(Ball9.transform.position,0.5f);
		}
		Ball9.transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0,0,0);
		Ball9.transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0,0,0);
	}
	
	/// <summary>
	/// Puts a scratched cue ball back on its start position and then clears any overlap the same
	/// way ReposNineBall does.
	/// </summary>
	public virtual IEnumerator Respotwhite (){
		// Waiting one frame lets LateUpdate's foul checks still see pocketed[0] set for this shot.
		yield return null;
		pocketed[0]=false;
		this.transform.position=initpos;
		Collider[] ballsFound= Physics.OverlapSphere (this.transform.position, 0.5f);
		bool foundPosition=false;
		// The overlap test compares names with this ball, so only another collider counts as
		// blocking.
		while(foundPosition==false && (ballsFound.Length>1 || (ballsFound.Length==1 && ballsFound[0].name!=this.transform.name))){
			if(this.transform.position.x>0.5f){
				Vector3 vcc=this.transform.position;
				vcc.x=this.transform.position.x-0.01f;
				this.transform.position=vcc;
			}
			if(this.transform.position.x<-0.5f){
				Vector3 vcc=this.transform.position;
				vcc.x=this.transform.position.x+0.01f;
				this.transform.position=vcc;
			}
			if(this.transform.position.x<=0.5f && this.transform.position.x>=-0.5f){
				if(this.transform.position.z>0.5f){
					Vector3 vcc=this.transform.position;
					vcc.z=this.transform.position.z-0.01f;
					this.transform.position=vcc;
				}
				if(this.transform.position.z<-0.5f){
					Vector3 vcc=this.transform.position;
					vcc.z=this.transform.position.z+0.01f;
					this.transform.position=vcc;
				}
				if(this.transform.position.z<=0.5f && this.transform.position.z>=-0.5f){
					Vector3 vcc=this.transform.position;
					vcc.x=this.transform.position.x-2;
					this.transform.position=vcc;
					foundPosition=true;
				}
			}
			ballsFound=Physics.OverlapSphere(this.transform.position,0.5f);
		}
		this.transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0,0,0);
		this.transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0,0,0);
	}
	
	/// <summary>
	/// Sets up the ball when a scene loads. It applies display settings, resets the shared flags,
	/// and either racks a new game or restores poses saved by LateUpdate.
	/// </summary>
	public virtual void Start (){
		spinScript=(Ball_Spin_9Ball)spinball.GetComponent("Ball_Spin_9Ball");
		if(UISettings.reflective==false){
			GetComponent<Renderer>().materials=nonreflective;
		}
		// Every ball's Start replaces these shared arrays with new ten-slot ones.
		ballmotion=new float[10];
		ballposition=new Vector3[10];
		CameraControl.cameraRotable=false;
		CameraControl.cameraZoom=false;
		computershot=false;
		computingshot=false;
		currentcueangle=180;
		paused=false;
		// Praise lines picked at random when a ball is pocketed legally.
		phrases=new string[]{"Splendid shot!","Wonderful shot!","Outstanding shot!","Very Good shot!","Excellent shot!","Beautiful shot!","Marvelous shot!","Big shot!","Huge shot!","Sweet shot!","Lovely shot!","Super shot!","Cool shot!","Awesome shot!","Great shot!","Fantastic shot!"};
		prevmotion=true;
		pushstick=false;
		relocating=false;
		stickvel=0;
		GameObject trajectories=GameObject.Find("Trajectories");
		traj=(TrajectoriesControl)trajectories.GetComponent("TrajectoriesControl");
		worldposition=new Vector3[10];
		
		// The aim line and its end marker start at the user's chosen scale on all three axes.
		Vector3 myvec=shootingline.transform.localScale;
		myvec.x=UISettings.shootline;
		shootingline.transform.localScale=myvec;
		Vector3 myvec3=shootingline.transform.localScale;
		myvec3.y=UISettings.shootline;
		shootingline.transform.localScale=myvec3;
		Vector3 myvec5=shootingline.transform.localScale;
		myvec5.z=UISettings.shootline;
		shootingline.transform.localScale=myvec5;
		
		Vector3 myvec7=shootinglineEnd.transform.localScale;
		myvec7.x=UISettings.shootline;
		shootinglineEnd.transform.localScale=myvec7;
		Vector3 myvec9=shootinglineEnd.transform.localScale;
		myvec9.y=UISettings.shootline;
		shootinglineEnd.transform.localScale=myvec9;
		Vector3 myvec11=shootinglineEnd.transform.localScale;
		myvec11.z=UISettings.shootline;
		shootinglineEnd.transform.localScale=myvec11;
		
		
		// A new rack gives the breaker the cue ball in hand behind the head string.
		if(UINavigation.gamestate=="RESTART"){
			ballGrabbed=false;
			CameraControl.whitegrabbed=true;
			kitchenstart=true;
			// Online, only the player whose turn it is gets ball in hand.
			if(UISettings.selectionMode==2 && GUIQuabetix.loggedin && UISettings.myturn!=UINavigation.currentplayer){
				CameraControl.whitegrabbed=false;
				kitchenstart=false;
			}
			pocketed[mynumber]=false;
			// The rack spot is stored before rerack jitters the ball around it. LateUpdate and
			// ReposNineBall reuse it for respots.
			initpos=transform.position;
			UINavigation.initposition[mynumber]=transform.position;
			rerack();
			
			// Only the cue ball instance announces the first turn, and not in mode 0 or while an
			// online client waits for a seat.
			if(mynumber==0 && UISettings.selectionMode>0 && Billiards.Networking.BilliardsOnlineMode.IsOnlineClientAwaitingSeat==false){
				if(UINavigation.currentplayer==1){SpeakString("Your turn Player 1");}else{SpeakString("Your turn Player 2");}
			}
		}else{
			// Otherwise the game resumes from the saved poses at rest. The cue ball's current
			// place becomes its respot position.
			transform.position=UINavigation.savedposition[mynumber];
			transform.rotation=UINavigation.savedrotation[mynumber];
			transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0,0,0);
			transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0,0,0);
				if(mynumber==0){
						initpos=transform.position;
			}
		}
	}
	
	/// <summary>
	/// Every frame this runs the stroke and strike, ball dragging and placement, keyboard
	/// shortcuts, computer turn scheduling and mobile touch aiming.
	/// </summary>
	public virtual void Update (){
		if(DedicatedServerBlocksLocalInput()){
			return;
		}
		// Raises the spin limit so that strong spin set at the strike is not clipped.
		GetComponent<Rigidbody>().maxAngularVelocity=1000;
		if(transform.position.y>4.460135f){
			Vector3 vec4=transform.position;
			vec4.y=4.46013f;
			transform.position=vec4;
		}
		
		
		//If shoot
		
		if(mynumber==0 && pushstick && Ball_Spin_9Ball.allstopped){
			// The stick moves forward a bit more each frame. With full power it starts 4.2 back
			// and moves 0.2, 0.4, 0.6 and so on per frame, so it strikes after about seven frames.
			kitchenstart=false;
			stickvel+=0.2f;
			Vector3 vec4=stick.transform.localPosition;
			vec4.x=stick.transform.localPosition.x-stickvel;
			stick.transform.localPosition=vec4;
			// The strike happens on the frame the stick passes zero.
			if(stick.transform.localPosition.x<0){
				Vector3 vec42=stick.transform.localPosition;
				vec42.x=0;
				stick.transform.localPosition=vec42;
				pushstick=false;
				stickvel=0;
				Vector2 delta2d=new Vector2(deltax,deltay);
				// Spin scales with power: at 210, each degree of spin-ball tilt gives 2.1 units of
				// angular velocity.
				angvelmult=delta2d.magnitude/100;			
		
		// Normal stroke: the spin ball's y angle gives side spin, and its x angle gives top or
		// back spin turned into the shot direction.
		if(!Ball_Spin_9Ball.Masse){
		tempanglez=spinball.transform.localEulerAngles.y;
		if(tempanglez>180){
			tempanglez=tempanglez-360;
		}
			Vector3 vec43=transform.GetComponent<Rigidbody>().angularVelocity;
			// Angles above 180 are first made negative, so 350 becomes -10 and spin goes the other
			// way.
			vec43.y=tempanglez*angvelmult;
			transform.GetComponent<Rigidbody>().angularVelocity=vec43;
			// Any side spin tells the cushion code to use spin speed 0.6.
			if(tempanglez!=0){
				Cushion_hit.spinspeed=0.6f;
			}else{
				Cushion_hit.spinspeed=0.0f;
			}
			tempanglexy=spinball.transform.localEulerAngles.x;
			if(tempanglexy>180){
			tempanglexy=tempanglexy-360;
			}
			// Top or back spin is set about the axis across the shot, using cosine and sine of the
			// aim heading for the x and z parts.
			tempanglex=-tempanglexy*Mathf.Cos(Mathf.Atan2(deltax,deltay));
			tempangley=tempanglexy*Mathf.Sin(Mathf.Atan2(deltax,deltay));
			Vector3 vec44=transform.GetComponent<Rigidbody>().angularVelocity;
			vec44.x=tempanglex*angvelmult;
			transform.GetComponent<Rigidbody>().angularVelocity=vec44;
			Vector3 vec45=transform.GetComponent<Rigidbody>().angularVelocity;
			vec45.z=tempangley*angvelmult;
			transform.GetComponent<Rigidbody>().angularVelocity=vec45;
			
			Vector2 vectemp=new Vector2(tempanglexy,tempanglez);
			// Speed shrinks with spin offset. With no spin, velmult is 100/270, about 0.37, so
			// power 210 gives about 78. A tilt of 30 with side spin of 40 gives an offset of 50
			// and a velmult of about 0.19.
			velmult=(100-vectemp.magnitude)/270;
		}else{
			// Massé stroke: both spin angles feed the x and z spin, the side part along the other
			// heading, and no y spin is set.
			tempanglez=spinball.transform.localEulerAngles.y;
			if(tempanglez>180){
			tempanglez=tempanglez-360;
			}
			tempanglexy=spinball.transform.localEulerAngles.x;
			if(tempanglexy>180){
				tempanglexy=tempanglexy-360;
			}
			tempanglex=-tempanglexy*Mathf.Cos(Mathf.Atan2(deltax,deltay))-tempanglez*Mathf.Cos(Mathf.Atan2(deltay,deltax));
			tempangley=tempanglexy*Mathf.Sin(Mathf.Atan2(deltax,deltay))-tempanglez*Mathf.Sin(Mathf.Atan2(deltay,deltax));
			Vector3 vec46=transform.GetComponent<Rigidbody>().angularVelocity;
			vec46.x=tempanglex*angvelmult;
			transform.GetComponent<Rigidbody>().angularVelocity=vec46;
			Vector3 vec47=transform.GetComponent<Rigidbody>().angularVelocity;
			vec47.z=tempangley*angvelmult;
			transform.GetComponent<Rigidbody>().angularVelocity=vec47;
			Vector2 vectemp2=new Vector2(tempanglexy,tempanglez);
			// Massé speed uses a divisor of 1000, so with no spin velmult is 0.1 and power 210
			// gives only 21.
			velmult=(100-vectemp2.magnitude)/1000;
		}
			// The ball moves opposite the aim vector.
			Vector3 vec48=transform.GetComponent<Rigidbody>().linearVelocity;
			vec48.x=-deltax*velmult;
			transform.GetComponent<Rigidbody>().linearVelocity=vec48;
			Vector3 vec49=transform.GetComponent<Rigidbody>().linearVelocity;
			vec49.z=-deltay*velmult;
			transform.GetComponent<Rigidbody>().linearVelocity=vec49;
			Stick_Control.hideme=true;
			// Shot bookkeeping is reset so OnCollisionEnter and LateUpdate judge the new shot from
			// scratch.
			UINavigation.validshot=false;
			UINavigation.ballpocketed=false;
			UINavigation.tempscore=0;
			UINavigation.hits=0;
			UINavigation.shotstarted=true;
			goodShotSpoken=false;
			if(mynumber==0){UINavigation.gamestate="STARTED";}
			spinball.transform.localEulerAngles=new Vector3(0,0,0);
			Ball_Spin_9Ball.Masse=false;
			paused=false;
			// The pose at the strike is kept for the "b" undo, and the velocities for the replay
			// coroutine.
			lastposition=transform.position;
			lastrotation=transform.rotation;
			if(mynumber==0){
				Rigidbody rb=transform.GetComponent<Rigidbody>();
				s_lastShotLinearVel=rb.linearVelocity;
				s_lastShotAngularVel=rb.angularVelocity;
				s_haveLastShot=true;
			}
					// Each strike counts a shot, and maxshots follows the count.
					UINavigation.shotcount++;
					UINavigation.maxshots=UINavigation.shotcount;
			}
		}
		
		
		// Read as (right button held and this ball grabbed) or (cue ball in hand for the side
		// allowed to place it). The ball then follows the pointer on the table plane.
		if(Input.GetMouseButton(1) && ballGrabbed || (CameraControl.whitegrabbed && mynumber==0 && (UISettings.selectionMode!=2 || UISettings.myturn==UINavigation.currentplayer))){
			CameraControl.cameraRotable=false;
		// The mouse is projected at the ball's own depth, so the ball stays under the cursor.
		ballPos = Camera.main.WorldToViewportPoint (transform.position);
  		Vector3 p = Camera.main.ScreenToWorldPoint (new Vector3(Input.mousePosition.x, Input.mousePosition.y, ballPos.z));
  		Vector3 vecd=transform.position;
  		vecd.x=p.x;
  		transform.position=vecd;
  		Vector3 vecd2=transform.position;
  		vecd2.y=4.46013f;
  		transform.position=vecd2;
  		Vector3 vecd3=transform.position;
  		vecd3.z=p.z;
  		transform.position=vecd3;
  		// With kitchen placement, the cue ball cannot pass x = -7.
  		if(CameraControl.whitegrabbed && kitchenstart && mynumber==0){
			if(UISettings.selectionMode!=2 || UISettings.myturn==UINavigation.currentplayer){
				if(transform.position.x>-7){
					Vector3 vecd4=transform.position;
					vecd4.x=-7;
					transform.position=vecd4;
				}
			}
		}   		
  		// Clamps to the playing area: z from -5.98 to 6 and x from -12.5 to 12.5.
  		if(transform.position.z>6){
  			Vector3 vecd5=transform.position;
  			vecd5.z=6;
  			transform.position=vecd5;
  		}
  		if(transform.position.z<-5.98f){
  			Vector3 vecd6=transform.position;
  			vecd6.z=-5.98f;
  			transform.position=vecd6;
  		}
  		if(transform.position.x>12.5f){
  			Vector3 vecd7=transform.position;
  			vecd7.x=12.5f;
  			transform.position=vecd7;
  		}
  		if(transform.position.x<-12.5f){
  			Vector3 vecd8=transform.position;
  			vecd8.x=-12.5f;
  			transform.position=vecd8;
  		}
  		// Near each end the ball is pulled within 8 units of a point 6 from centre. This rounds
  		// off the corners of the allowed area.
  		if(transform.position.x<-11){
  			if((transform.position-new Vector3(-6f,4.47f,0)).magnitude>8){
  				transform.position=(transform.position-new Vector3(-6f,4.47f,0)).normalized*8+new Vector3(-6f,4.47f,0);	
  			}
  		}
  		if(transform.position.x>11){
  			if((transform.position-new Vector3(6f,4.47f,0)).magnitude>8){
  				transform.position=(transform.position-new Vector3(6f,4.47f,0)).normalized*8+new Vector3(6f,4.47f,0);	
  			}
  		}
  		// Any overlap with another collider is cleared by walking toward the centre, as in
  		// Respotwhite.
  		Collider[] ballsFound= Physics.OverlapSphere (transform.position, 0.5f);
		bool foundPosition=false;
		while(foundPosition==false && (ballsFound.Length>1 || (ballsFound.Length==1 && ballsFound[0].name!=transform.name))){
			if(transform.position.x>0.5f){
				Vector3 vcc=transform.position;
				vcc.x=transform.position.x-0.01f;
				transform.position=vcc;
			}
			if(transform.position.x<-0.5f){
				Vector3 vcc=transform.position;
				vcc.x=transform.position.x+0.01f;
				transform.position=vcc;
			}
			if(transform.position.x<=0.5f && transform.position.x>=-0.5f){
				if(transform.position.z>0.5f){
					Vector3 vcc=transform.position;
					vcc.z=transform.position.z-0.01f;
					transform.position=vcc;
				}
				if(transform.position.z<-0.5f){
					Vector3 vcc=transform.position;
					vcc.z=transform.position.z+0.01f;
					transform.position=vcc;
				}
				if(transform.position.z<=0.5f && transform.position.z>=-0.5f){
					Vector3 vcc=transform.position;
					vcc.x=transform.position.x-2;
					transform.position=vcc;
					foundPosition=true;
				}
			}
			ballsFound=Physics.OverlapSphere(transform.position,0.5f);
		}
	}
	
	// Letting go of the right button ends the drag and makes the collider solid again.
	if(Input.GetMouseButton(1)==false && ballGrabbed){
			ballGrabbed=false;
			transform.GetComponent<Collider>().isTrigger=false;
		
	}
		
		// While aiming, each ball keeps its current pose so that "b" can restore the table as it
		// was before the shot.
		if(shootingline.gameObject.GetComponent<Renderer>().enabled){
			lastposition=transform.position;
  			lastrotation=transform.rotation;
		}
		// Every ball listens for "k", so one press reracks the whole table.
		if(Input.GetKeyDown("k")){
		 	rerack();
		}
		
		// "l" on desktop, or a two-finger double tap while the stick shows, cycles the aim line
		// scale through 0.1, 0.5 and 1.
		if((Input.GetKeyDown("l") && mynumber==0 && UINavigation.showchat==false)||(Input.touchCount==2 && Input.GetTouch(1).tapCount==2 && mynumber==0 && stick.GetComponent<Renderer>().enabled)){
			// Each test reads UISettings.shootline, which changes only after all three tests, so
			// only one step happens per press.
			if(UISettings.shootline==0.1f){
				templine=0.5f;
				Vector3 myvec=shootingline.transform.localScale;
				myvec.x=templine;
				shootingline.transform.localScale=myvec;
				Vector3 myvec3=shootingline.transform.localScale;
				myvec3.y=0.5f;
				shootingline.transform.localScale=myvec3;
				Vector3 myvec5=shootingline.transform.localScale;
				myvec5.z=0.5f;
				shootingline.transform.localScale=myvec5;
				Vector3 myvec7=shootinglineEnd.transform.localScale;
				myvec7.x=0.5f;
				shootinglineEnd.transform.localScale=myvec7;
				Vector3 myvec9=shootinglineEnd.transform.localScale;
				myvec9.y=0.5f;
				shootinglineEnd.transform.localScale=myvec9;
				Vector3 myvec11=shootinglineEnd.transform.localScale;
				myvec11.z=0.5f;
				shootinglineEnd.transform.localScale=myvec11;
				templine=0.5f;
			}
			if(UISettings.shootline==0.5f){
				templine=1;
				Vector3 myvec=shootingline.transform.localScale;
				myvec.x=templine;
				shootingline.transform.localScale=myvec;
				Vector3 myvec3=shootingline.transform.localScale;
				myvec3.y=1;
				shootingline.transform.localScale=myvec3;
				Vector3 myvec5=shootingline.transform.localScale;
				myvec5.z=1;
				shootingline.transform.localScale=myvec5;
				Vector3 myvec7=shootinglineEnd.transform.localScale;
				myvec7.x=1;
				shootinglineEnd.transform.localScale=myvec7;
				Vector3 myvec9=shootinglineEnd.transform.localScale;
				myvec9.y=1;
				shootinglineEnd.transform.localScale=myvec9;
				Vector3 myvec11=shootinglineEnd.transform.localScale;
				myvec11.z=1;
				shootinglineEnd.transform.localScale=myvec11;
				templine=1;
			}
			if(UISettings.shootline==1){
				templine=0.1f;
				Vector3 myvec=shootingline.transform.localScale;
				myvec.x=templine;
				shootingline.transform.localScale=myvec;
				Vector3 myvec3=shootingline.transform.localScale;
				myvec3.y=0.1f;
				shootingline.transform.localScale=myvec3;
				Vector3 myvec5=shootingline.transform.localScale;
				myvec5.z=0.1f;
				shootingline.transform.localScale=myvec5;
				Vector3 myvec7=shootinglineEnd.transform.localScale;
				myvec7.x=0.1f;
				shootinglineEnd.transform.localScale=myvec7;
				Vector3 myvec9=shootinglineEnd.transform.localScale;
				myvec9.y=0.1f;
				shootinglineEnd.transform.localScale=myvec9;
				Vector3 myvec11=shootinglineEnd.transform.localScale;
				myvec11.z=0.1f;
				shootinglineEnd.transform.localScale=myvec11;
				templine=0.1f;
			}
			// The new scale is stored for the next press and for Start.
			UISettings.shootline=templine;
		}
		
		// The number reveal is updated once per frame from the stopped state, with its state kept
		// in the ref fields.
		BallNumberRevealVisual.Tick(transform,mynumber,Ball_Spin_9Ball.allstopped,
			ref numberVisual,ref numberVisualSavedLocalRot,ref numberRevealing);
		
		// In free play, space stops any ball lying on the table.
		if(Input.GetKeyDown("space") && transform.position.y>4.3f && UISettings.selectionMode==0){
			transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0,0,0);
			transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0,0,0);
		}
		// Escape hides the aim and gives the camera swap back.
		if(Input.GetKeyDown("escape") && mynumber==0 && stick.GetComponent<Renderer>().enabled){
			Stick_Control.hidemenow=true;
			shootingline.gameObject.GetComponent<Renderer>().enabled=false;
			shootinglineEnd.gameObject.GetComponent<Renderer>().enabled=false;
			if(UINavigation.directcamera){
				UINavigation.swapcam=true;
			}
			UINavigation.allowswap=false;
		}
		// In free play after more than one shot, "b" puts each ball back at its last saved pose.
		// The cue ball also clears the shot state.
		if(Input.GetKeyDown("b") && UINavigation.showchat==false && UISettings.selectionMode==0 && UINavigation.shotcount>1){
			transform.position=lastposition;
  			transform.rotation=lastrotation;
  			Rigidbody rbReplay=transform.GetComponent<Rigidbody>();
  			rbReplay.linearVelocity=Vector3.zero;
			rbReplay.angularVelocity=Vector3.zero;
  			if(mynumber==0){
  				UINavigation.hits=0;
	      		UINavigation.validshot=false;
	      		UINavigation.shotstarted=false;
  			}
  		}
		// The computer plays player 2 from the cue ball instance: first placing the ball in hand,
		// then choosing a shot. The guards stop duplicate coroutines.
		if(UISettings.selectionMode==1 && UISettings.computer && UINavigation.currentplayer==2 && computershot==false && mynumber==0 && !UINavigation.messagenabler){
			
			CameraControl.cameraRotable=true;
			if(CameraControl.whitegrabbed){
				if(!relocating){
					StartCoroutine(RelocateBall());
				}
			}else{
				if(!computingshot){
					StartCoroutine(ComputerShot());
				}
			}
		}
  		
  		// Published every frame for the computer's searches.
  		worldposition[mynumber]=transform.position;
  		if(PlayIntroSound.isMobile==true){
  			// Mobile: lifting the finger with balls stopped drops a placed cue ball, or fires the
  			// shot if the aim line is showing.
  			if(Input.GetMouseButtonUp(0) && Ball_Spin_9Ball.allstopped){
			  		if(UISettings.selectionMode==0 ||  (UISettings.selectionMode==1 && UISettings.computer==false) || (UISettings.selectionMode==1 && UISettings.computer && UISettings.myturn==UINavigation.currentplayer) || (UISettings.selectionMode==2 && UISettings.myturn==UINavigation.currentplayer)){
						
						if(CameraControl.whitegrabbed && mynumber==0){
							transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0,0,0);
							transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0,0,0);
							CameraControl.whitegrabbed=false;
							CameraControl.cameraRotable=true;
							CameraControl.cameraZoom=true;
						}
						
						if(shootingline.gameObject.GetComponent<Renderer>().enabled && mynumber==0){
							// This return leaves Update for the rest of this frame.
							if(UISettings.selectionMode==1 && UISettings.computer && UINavigation.currentplayer==2){return;}
							BeginCueShotIfPowerfulEnough();
							CameraControl.cameraRotable=true;
							CameraControl.cameraZoom=true;
						}
					}
  			}
  			
  			if(Input.GetMouseButtonDown(0) && CameraControl.cameraRotable && mynumber==0){
  				// Only a touch landing within 2.5 world units of the cue ball starts aiming.
  				touchdist=touchDistance(Input.GetTouch(0).position,transform.position);
  				if(Input.touchCount==1 && Ball_Spin_9Ball.allstopped && !spinScript.bigSpinBall.activeSelf && mynumber==0 && !CameraControl.whitegrabbed && !UINavigation.finished && touchdist<2.5f){
					if((!UINavigation.messagenabler && UISettings.selectionMode<=1)||(!UINavigation.messagenabler && UISettings.selectionMode==2 && UISettings.myturn==UINavigation.currentplayer)){
						CameraControl.cameraRotable=false;
						CameraControl.cameraZoom=false;
						Stick_Control.showme=true;
  						cuestick.transform.position=transform.position;
						ballx=Screen.width*ballposition[mynumber].x;
						bally=Screen.height*ballposition[mynumber].y;
						shootingline.gameObject.GetComponent<Renderer>().enabled=true;
						shootinglineEnd.gameObject.GetComponent<Renderer>().enabled=true;
						UINavigation.allowswap=true;
						shootpointer=transform.position;
					}
				}
  			}
  			// While a touch continues and the line shows, the first touch sets the aim exactly as
  			// a mouse drag does.
  			if(Input.touchCount>0 && shootingline.gameObject.GetComponent<Renderer>().enabled && mynumber==0 && (UISettings.selectionMode==0 ||  (UISettings.selectionMode==1 && UISettings.computer==false) || (UISettings.selectionMode==1 && UISettings.computer && UISettings.myturn==UINavigation.currentplayer) || (UISettings.selectionMode==2 && UISettings.myturn==UINavigation.currentplayer))){
		  			ballPos = Camera.main.WorldToViewportPoint (shootpointer);
	  				Vector3 p = Camera.main.ScreenToWorldPoint (new Vector3(Input.GetTouch(0).position.x, Input.GetTouch(0).position.y, ballPos.z));
	  				shootpointer.x=p.x;
					shootpointer.y=4.46013f;
					shootpointer.z=p.z;
					deltax=(shootpointer.x-transform.position.x)*20;
					deltay=(shootpointer.z-transform.position.z)*20;
					CueStickControl();
	  		}
  		}
  		// Also starts placement when the cue ball is in hand on the computer's turn, unless
  		// placement is already running.
  		if(UISettings.selectionMode==1 && UISettings.computer && UINavigation.currentplayer==2 && computershot==false && mynumber==0 && CameraControl.whitegrabbed && !UINavigation.messagenabler && !relocating){
			StartCoroutine(RelocateBall());
		}
		// Keeps the pose current after all of this frame's moves.
		if(shootingline.gameObject.GetComponent<Renderer>().enabled){
			lastposition=transform.position;
  			lastrotation=transform.rotation;
		}
	}
	
	
	/// <summary>
	/// Maps a screen point onto a plane through the object, facing along the camera's position
	/// direction. It returns the zero vector if the ray misses the plane.
	/// </summary>
	public virtual Vector3 touchPosition (Vector3 touchPos,Vector3 objectPos){
		Ray touchRay = Camera.main.ScreenPointToRay(touchPos);
		Plane zeroZPlane = new Plane(Camera.main.gameObject.transform.position/Camera.main.gameObject.transform.position.magnitude, objectPos);
		float rayDistance = 0;
		Vector3 objectWorldPosition=Vector3.zero;
		if (zeroZPlane.Raycast(touchRay, out rayDistance)){
			objectWorldPosition=touchRay.GetPoint(rayDistance);
			
			}
			return objectWorldPosition;
				}
	
	/// <summary>
	/// Distance in world units between the object and the touch projected near it. Update uses it
	/// for the 2.5-unit pickup test.
	/// </summary>
	public virtual float touchDistance (Vector3 touchPos,Vector3 objectPos){
		Vector3 onScreen=touchPosition(touchPos,objectPos);
		return (objectPos-onScreen).magnitude;
	}
	
	
	/// <summary>
	/// Re-runs the last recorded shot from the cue ball's current position and clears isreplaying
	/// once the table has come to rest.
	/// </summary>
	public virtual IEnumerator CoReplayLastShot (){
		// Waits for a physics step before the stored velocities are applied.
		yield return new WaitForFixedUpdate();
		if(!s_haveLastShot){
			yield break;
		}
		Rigidbody rb=transform.GetComponent<Rigidbody>();
		rb.linearVelocity=s_lastShotLinearVel;
		rb.angularVelocity=s_lastShotAngularVel;
		UINavigation.hits=0;
		UINavigation.validshot=false;
		UINavigation.shotstarted=true;
		UINavigation.isreplaying=true;
		// Passes at once if motion has not registered yet. The next loop covers that case.
		while(!Ball_Spin_9Ball.allstopped){
			yield return null;
		}
		// Waits until the table has stayed still for 0.15 s of unscaled time. Any motion restarts
		// the count.
		float armed=0f;
		while(armed<0.15f){
			if(!Ball_Spin_9Ball.allstopped){
				armed=0f;
			}else{
				armed+=Time.unscaledDeltaTime;
			}
			yield return null;
		}
		while(!Ball_Spin_9Ball.allstopped){
			yield return null;
		}
		UINavigation.isreplaying=false;
	}
	
	/// <summary>
	/// Chooses and plays the computer's shot. It searches directions for a clean first contact on
	/// the lowest ball, then fans the power and angle to find the most points potted, and finally
	/// swings the cue onto that aim and strikes.
	/// </summary>
	public virtual IEnumerator ComputerShot (){
		int trying=0;
		Vector3 lowerpos=Vector3.zero;
		Vector3 firsttouch0=Vector3.zero;
		Vector3 firsttouch1=Vector3.zero;
		Vector3 firsttouch2=Vector3.zero;
		computingshot=true;
		// Two frames pass before the table is read.
		yield return null;
		yield return null;
		// With the 9 already down, no shot is taken.
		if(pocketed[9]){
			computingshot=false;
			yield break;
		}
		computershot=true;
		// On the break, the shot goes along +x at power 200 with a small random sideways part.
		if(kitchenstart){
			deltax=-200;
			deltay=Random.Range(-5f,5f);
		}else{
		// Traces 2000 directions, 0.18 degrees apart. Each scores its cushion count if the first
		// ball hit is the lowest, otherwise 100.
		int max_deltas=2000;
		float[] all_cushionsHits=new float[max_deltas];
		float[] all_deltax=new float[max_deltas];
		float[] all_deltay=new float[max_deltas];
		
		scanmode=true;
		// The shared n field is the loop counter here.
		for(n=0;n<max_deltas;n++){
			float angle=n*2*Mathf.PI/max_deltas;
			deltax=Mathf.Cos(angle);
			deltay=Mathf.Sin(angle);
			firstHit=0;
			CushionsHit=0;
			drawcalls=0;
			DrawTrajectories(this.transform.position,new Vector3(deltax,0,deltay),150,0);
			// scanmode makes each trace stop at the first ball, so only cushions before contact
			// are counted.
			if(firstHit==Ball_Spin_9Ball.lowestball){
				all_cushionsHits[n]=CushionsHit;
			}else{
				all_cushionsHits[n]=100;
			}
			all_deltax[n]=deltax;
			all_deltay[n]=deltay;
		}
		
		// The fewest cushions over all directions. It stays 100 if no direction reaches the lowest
		// ball.
		int minValue=100;
		for(n=0;n<max_deltas;n++){
			if(all_cushionsHits[n]<minValue){
				minValue=(int)all_cushionsHits[n];
			}
		}
		
		// cushionRun[n] is the length of the run of consecutive directions that share the lowest
		// cushion count (under 20) and end at n.
		int[] cushionRun=new int[max_deltas];
		for(n=0;n<max_deltas;n++){
			if(all_cushionsHits[n]==minValue && all_cushionsHits[n]<20){
				if(n==0){
					cushionRun[n]=1;
				}else{
					cushionRun[n]=cushionRun[n-1]+1;
				}
			}
		}
		
		// Length of the longest run of best directions.
		int max=0;
		for(n=0;n<max_deltas;n++){
			if(cushionRun[n]>max){
				max=cushionRun[n];
			}
		}
		
		if(max>0){
			for(n=0;n<max_deltas;n++){
				if(cushionRun[n]==max){
					// Takes the middle of the run: a run of 7 ending at index 500 gives 7/2 = 3 in
					// integer division, so 497. When runs tie, the last one wins.
					selpos=n-(int)Mathf.Round(max/2);
				}
			}
			// Negated because aim vectors point away from the travel direction.
			deltax=-all_deltax[selpos];
			deltay=-all_deltay[selpos];
			
		}
		
		
		
		// The lowest ball's position as published by its own Update.
		lowerpos=worldposition[Ball_Spin_9Ball.lowestball];
		// With a straight contact, the base aim is the cue-to-object distance vector. Otherwise it
		// is the unit cushion direction.
		if(minValue==0){
			firstDeltax=this.transform.position.x-lowerpos.x;
			firstDeltay=this.transform.position.z-lowerpos.z;
		}else{
			firstDeltax=deltax;
			firstDeltay=deltay;
		}
		
		scanmode=false;
		
		
		
		// Tries eight power levels from 25 to 200 and stops at the first one that pots something.
		for(trying=25;trying<210;trying+=25){
			deltax=firstDeltax;
			deltay=firstDeltay;
		int scans=100;
		
		firsttouch2=new Vector3(deltax,0,deltay);
		Vector3 CrossProduct=Vector3.Cross(firsttouch2,new Vector3(0,1,0)).normalized;
		// The fan ends are the base aim plus or minus a unit sideways vector, scaled to the trial
		// power. A unit base spans 45 degrees each side; a base of length 4 spans about 14
		// degrees.
		firsttouch1=(firsttouch2+CrossProduct).normalized*trying;
		firsttouch0=(firsttouch2-CrossProduct).normalized*trying;
		
		float[] arrX=new float[scans];
		float[] arrY=new float[scans];
		int[] arrHit=new int[scans];
		
		Vector3 stripedir=firsttouch2;
		// Sample 0 is the base aim itself. Sample n after it is the slerp at (n-1)/100, so the fan
		// is covered from one end almost to the other.
		for(n=0;n<scans;n++){
			this.deltax=stripedir.x;
			this.deltay=stripedir.z;
			hitCount=0;
			firstHit=0;
			drawcalls=0;
			// The trace length is 0.4 of the aim length, so trial power 200 gives 80.
			DrawTrajectories(this.transform.position,new Vector3(-this.deltax,0,-this.deltay).normalized,new Vector2(this.deltax,this.deltay).magnitude*0.4f,0);
			if(hitCount>0){
				arrX[n]=deltax;
				arrY[n]=deltay;
				arrHit[n]=hitCount;
			}else{
				arrHit[n]=0;
			}
			// Slerp also blends length, but both ends have the trial length.
			stripedir=Vector3.Slerp(firsttouch1,firsttouch0,n*(1f/scans));
		}
		
		max=0;
		for(n=0;n<scans;n++){
			if(arrHit[n]>max){
				max=arrHit[n];
			}
		}
		
		// Runs of samples with the best pot total. The best total must be above zero.
		int[] potRun=new int[100];
		for(n=0;n<scans;n++){
			if(arrHit[n]==max && arrHit[n]>0){
				if(n==0){
					potRun[n]=1;
				}else{
					potRun[n]=potRun[n-1]+1;
				}
			}
		}
		
		int max2=0;
		for(n=0;n<scans;n++){
			if(potRun[n]>max2){
				max2=potRun[n];
			}
		}
		// Placeholder index; it is replaced whenever a run was found.
		selpos=Random.Range(25,75);
		if(max2>0){
			for(n=0;n<scans;n++){
				if(potRun[n]==max2){
					selpos=n-(int)Mathf.Round(max2/2);
				}
			}
			// The middle sample of the longest run becomes the aim. Setting trying to 2000 ends
			// the power loop.
			deltax=arrX[selpos];
			deltay=arrY[selpos];
			trying=2000;
			
		}
		}
		// With nothing potted, the last sample tried, from the 200 fan, is used at a quarter of
		// its length.
		if(trying<2000){Debug.Log("Not Found");deltax/=4;deltay/=4;}
		

	}
	
	
		// Keeps the chosen aim, shows the stick and line, and starts the cue pointing from the
		// lowest ball. On the break lowerpos is still the zero vector.
		float tempdeltax=deltax;		
		float tempdeltay=deltay;
		Stick_Control.showme=true;
		cuestick.transform.position=this.transform.position;
		ballx=Screen.width*ballposition[mynumber].x;
		bally=Screen.height*ballposition[mynumber].y;
		shootingline.gameObject.GetComponent<Renderer>().enabled=true;
		shootinglineEnd.gameObject.GetComponent<Renderer>().enabled=true;
		UINavigation.allowswap=true;
		shootpointer=this.transform.position;
		deltax=this.transform.position.x-lowerpos.x;
		deltay=this.transform.position.z-lowerpos.z;
		firsttouch2=new Vector3(deltax,0,deltay);
		Vector3 stripedir2=firsttouch2;
		firsttouch0=new Vector3(tempdeltax,0,tempdeltay);
		
		
		// Over 50 frames the aim swings to the chosen one through CueStickControl. Slerp clamps t,
		// so the last steps reach the target exactly.
		for(n=0;n<50;n++){
			this.deltax=stripedir2.x;
			this.deltay=stripedir2.z;
			CueStickControl();
			stripedir2=Vector3.Slerp(firsttouch2,firsttouch0,(n+1)*(1f/49));
			yield return null;
		}
		// A short pause with the final aim shown before the strike.
		yield return new WaitForSeconds(0.2f);
		if(UINavigation.directcamera){
			UINavigation.swapcam=true;
		}
		UINavigation.allowswap=false;
		// A final aim shorter than 2 cancels the shot instead of striking; computingshot is
		// cleared either way.
		BeginCueShotIfPowerfulEnough();
		computingshot=false;
	}
	
	/// <summary>
	/// Scratch values for the strike's spin split, and templine for the next aim line scale.
	/// </summary>
	float tempanglex, tempangley, tempanglez, templine ,tempanglexy;
	
	/// <summary>
	/// Simulates a path for the computer. Three parallel rays, one ball wide, find what is hit.
	/// Ball contacts split into object and cue paths, and cushions reflect the path. Detector hits
	/// after a legal first contact add that ball's number to hitCount.
	/// </summary>
	public virtual void DrawTrajectories (Vector3 ball1pos, Vector3 dir1,float force1,int ballNumber){
		RaycastHit hitRay1;
		hitRay1=new RaycastHit();
		RaycastHit hitRay2;
		hitRay2=new RaycastHit();
		RaycastHit hitRay3;
		hitRay3=new RaycastHit();
		Vector3 bally;
		bally=new Vector3();
		Vector3 twodvec;
		twodvec=new Vector3();
		        
		// Shares the counter with all recursive calls, so a whole trace is cut off after 50 calls.
		drawcalls++;
		if(drawcalls>50){return;}
		// Offsets for the side rays: 0.5, a ball radius, to each side of the path.
		Vector3 mydir=Vector3.Cross(dir1,new Vector3(0,1,0)).normalized*0.5f;
        bool hit1=false;
       	bool hit2=false;
       	bool hit3=false;
        if(force1>0){
	        // The centre ray reaches 0.5 farther. Rays are cast only while power remains, so spent
	        // recursions stop here.
	        hit1 = Physics.Raycast(ball1pos,dir1 ,out hitRay1 , force1+0.5f);
	        hit2 = Physics.Raycast(ball1pos+mydir,dir1 ,out hitRay2 , force1);
	        hit3 = Physics.Raycast(ball1pos-mydir,dir1 ,out hitRay3 , force1);
        }
        if((hit1 || hit2 || hit3)){
        //Hit Something
        	string hitname="";
        	// The centre ray is used only when neither side ray hit. Otherwise the nearer side hit
        	// is taken.
        	if((hit1 && hit2==false && hit3==false)){bally=hitRay1.transform.position;hitname=hitRay1.transform.name;}
        	if(hit2 && hit3==false){
        		bally=hitRay2.transform.position;
        		hitname=hitRay2.transform.name;
        	}
        	if(hit2==false && hit3){
        		bally=hitRay3.transform.position;
        		hitname=hitRay3.transform.name;
        	}
        	if(hit2 && hit3){
        		if(hitRay2.distance<hitRay3.distance){
        			bally=hitRay2.transform.position;
        			hitname=hitRay2.transform.name;
        		}else{
        			bally=hitRay3.transform.position;
        			hitname=hitRay3.transform.name;
        		}
        	}
        	// Hitting a numbered ball other than the cue ball records it as first contact if none
        	// has been recorded yet.
        	if(hitname.Contains("Ball") && hitname!="Ball 0"){
        	//Hit another ball
        		int hitballsnumber=int.Parse(hitname.Replace("Ball ",""));
        		if(firstHit==0){firstHit=hitballsnumber;}
        		if(scanmode){return;}
        	
        		// Position of the hit ball relative to the start of this segment. These locals
        		// hide the aim fields.
        		float deltax=bally.x-ball1pos.x;
        		float deltay=bally.z-ball1pos.z;
        		if(dir1.x==0){dir1.x=0.00000000001f;}
        		float m=dir1.z/dir1.x;
        		// Solves where the line of travel, with slope m, comes one unit (two radii) from
        		// the hit ball's centre: (1+m²)x² - 2(dx+dy·m)x + dx²+dy²-1 = 0. For dx=3, dy=0
        		// and m≈0, the roots are 4 and 2.
        		float posx1=(2*deltax+2*deltay*m+Mathf.Sqrt((2*deltax+2*deltay*m)*(2*deltax+2*deltay*m)-4*(1+m*m)*(deltax*deltax+deltay*deltay-1)))/(2+2*m*m);
        		float posx2=(2*deltax+2*deltay*m-Mathf.Sqrt((2*deltax+2*deltay*m)*(2*deltax+2*deltay*m)-4*(1+m*m)*(deltax*deltax+deltay*deltay-1)))/(2+2*m*m);
        		// Only a real crossing continues the trace. A miss of more than a ball width ends
        		// it.
        		if((2*deltax+2*deltay*m)*(2*deltax+2*deltay*m)>4*(1+m*m)*(deltax*deltax+deltay*deltay-1)){
        			float posz1=m*posx1;
        			float posz2=m*posx2;
        			// Picks the shorter offset. The second root is compared with 0.1 added to its
        			// x and z, so in the example above the contact at about 2 wins.
        			if(new Vector3(posx1,0,posz1).magnitude<new Vector3(posx2+0.1f,0,posz2+0.1f).magnitude){
        				twodvec=new Vector3(posx1,0,posz1);
        			}else{
        				twodvec=new Vector3(posx2+0.1f,0,posz2+0.1f);
        			}
        			Vector3 newpos=ball1pos+twodvec;
        			// The object ball leaves along the line of centres from the contact point.
        			Vector3 newdir=bally-newpos;
        			float angle1=Mathf.Atan2(dir1.x,dir1.z);
        			float angle2=Mathf.Atan2(newdir.x,newdir.z);
        			float delta=angle1-angle2;
        			float newforce=force1-twodvec.magnitude;
        			// The object ball gets the remaining power times the cosine of the cut angle.
        			// A straight hit passes almost all of it on.
        			DrawTrajectories(bally,newdir.normalized,Mathf.Abs(newforce*Mathf.Cos(delta)),hitballsnumber);
        			Vector3 CrossProduct=Vector3.Cross(newdir,new Vector3(0,1,0)).normalized;
        			// The cue ball goes off sideways with the power times the sine of the cut
        			// angle and keeps its own ball number.
        			DrawTrajectories(newpos,(CrossProduct*-Mathf.Sin(delta)).normalized,Mathf.Abs(newforce*Mathf.Sin(delta)),ballNumber);
        			return;
        		}
        	}else{
        	//Hit a Cushion
        		if(hitname=="Banda5" || hitname=="Banda2"){
          			// End cushions sit at x = ∓12.5. The hit point is found along the path, the x
          			// direction is flipped, and the distance travelled is taken off the power.
          			CushionsHit++;
          			if(hitname=="Banda5"){
          				bally.x=-12.5f;
          			}else{
          				bally.x=12.5f;
          			}
          			bally.y=ball1pos.y;
          			if(dir1.x==0){dir1.x=0.00000000001f;}
          			float m=dir1.z/dir1.x;
          			bally.z=ball1pos.z+(bally.x-ball1pos.x)*m;
          			Vector3 refdir=new Vector3(-dir1.x,0,dir1.z);
          			float refforce=force1-Vector3.Distance(bally,ball1pos);
          			DrawTrajectories(bally,refdir,refforce,ballNumber);
          		}
				// Side cushions sit at z = ±6: the z direction is flipped in the same way.
				if(hitname=="Banda1" || hitname=="Banda3" || hitname=="Banda4" || hitname=="Banda6"){
          			CushionsHit++;
          			if(hitname=="Banda3" || hitname=="Banda4"){
          				bally.z=-6;
          			}else{
          				bally.z=6;
          			}
          			bally.y=ball1pos.y;
          			if(dir1.z==0){dir1.z=0.00000000001f;}
          			float m=dir1.x/dir1.z;
          			bally.x=ball1pos.x+(bally.z-ball1pos.z)*m;
          			Vector3 refdir=new Vector3(dir1.x,0,-dir1.z);
          			float refforce=force1-Vector3.Distance(bally,ball1pos);
          			DrawTrajectories(bally,refdir,refforce,ballNumber);
          		}
          		// An object ball reaching a detector after a legal first contact adds its number,
          		// so potting the 3 and the 5 scores 8.
          		if(hitname.Contains("Detector") && ballNumber!=0 && firstHit==Ball_Spin_9Ball.lowestball){
          			hitCount+=ballNumber;
          		}
          		// The cue ball reaching a detector wipes the total and sets firstHit to 10. That
          		// matches no lowest ball, so nothing later counts.
          		if(hitname.Contains("Detector") && ballNumber==0 && firstHit==Ball_Spin_9Ball.lowestball){
          			hitCount=0;
          			firstHit=10;
          		}
        	}
        }
	}
	

	/// <summary>
	/// Places the cue ball for the computer. On the break it goes to a fixed spot behind the head
	/// string. Otherwise it goes two units behind the lowest ball, on the line from a detector
	/// through that ball, so that a straight hit sends the ball toward that detector.
	/// </summary>
	public virtual IEnumerator RelocateBall (){
		RaycastHit hit1;
		hit1=new RaycastHit();
		relocating=true;
		yield return null;
		yield return null;
		
		
		
		if(kitchenstart){
			transform.position=new Vector3(-7.35f,4.47f,0);
		}else{
		// The six pocket detectors are looked up by name on each call.
		Vector3[] detectors=new Vector3[6];
		detectors[0]=GameObject.Find("Detector1").transform.position;
		detectors[1]=GameObject.Find("Detector2").transform.position;
		detectors[2]=GameObject.Find("Detector3").transform.position;
		detectors[3]=GameObject.Find("Detector4").transform.position;
		detectors[4]=GameObject.Find("Detector5").transform.position;
		detectors[5]=GameObject.Find("Detector6").transform.position;
		
		Vector3 closerdetector=detectors[0];
		Vector3 mydir=Vector3.zero;
		
		// Keeps a detector that is no farther than the current pick and that a ray from the lowest
		// ball reaches directly. If detector 0 is blocked, detector 1 becomes the starting pick.
		for(n=0;n<6;n++){
			if(Vector3.Distance(worldposition[Ball_Spin_9Ball.lowestball],detectors[n])<=Vector3.Distance(worldposition[Ball_Spin_9Ball.lowestball],closerdetector)){
				mydir=detectors[n]-worldposition[Ball_Spin_9Ball.lowestball];
				if(Physics.Raycast(worldposition[Ball_Spin_9Ball.lowestball],mydir ,out hit1 , 200)){
					if(hit1.transform.name.Contains("Detector")){
						closerdetector=detectors[n];
					}else{
						if(n==0){
							closerdetector=detectors[1];
						}
					}
				}
			}
		}
		
		
		
		
		
		mydir=closerdetector-worldposition[Ball_Spin_9Ball.lowestball];
		// Two units back along the line, opposite the pocket.
		transform.position=worldposition[Ball_Spin_9Ball.lowestball]-mydir.normalized*2;
		// The same table limits and rounded ends as in Update. The top edge is 5.9 here.
		if(transform.position.z>5.9f){
			Vector3 vec0=transform.position;
			vec0.z=5.9f;
			transform.position=vec0;
		}
		if(transform.position.z<-5.98f){
			Vector3 vec0=transform.position;
			vec0.z=-5.98f;
			transform.position=vec0;
		}
		if(transform.position.x>12.5f){
			Vector3 vec0=transform.position;
			vec0.x=12.5f;
			transform.position=vec0;
		}
		if(transform.position.x<-12.5f){
			Vector3 vec0=transform.position;
			vec0.x=-12.5f;
			transform.position=vec0;
		}
		if(transform.position.x<-11){
  			if((transform.position-new Vector3(-6f,4.47f,0)).magnitude>8){
  				transform.position=(transform.position-new Vector3(-6f,4.47f,0)).normalized*8+new Vector3(-6f,4.47f,0);	
  			}
  		}
  		if(transform.position.x>11){
  			if((transform.position-new Vector3(6f,4.47f,0)).magnitude>8){
  				transform.position=(transform.position-new Vector3(6f,4.47f,0)).normalized*8+new Vector3(6f,4.47f,0);	
  			}
  		}
		// Overlap is cleared by walking toward the centre, as in the other placement code.
		Collider[] ballsFound= Physics.OverlapSphere (transform.position, 0.5f);
		bool foundPosition=false;
		while(foundPosition==false && (ballsFound.Length>1 || (ballsFound.Length==1 && ballsFound[0].name!=transform.name))){
			if(transform.position.x>0.5f){
				Vector3 vec=transform.position;
				vec.x=transform.position.x-0.01f;
				transform.position=vec;
			}
			if(transform.position.x<-0.5f){
				Vector3 vec=transform.position;
				vec.x=transform.position.x+0.01f;
				transform.position=vec;
			}
			if(transform.position.x<=0.5f && transform.position.x>=-0.5f){
				if(transform.position.z>0.5f){
					Vector3 vec=transform.position;
					vec.z=transform.position.z-0.01f;
					transform.position=vec;
				}
				if(transform.position.z<-0.5f){
					Vector3 vec=transform.position;
					vec.z=transform.position.z+0.01f;
					transform.position=vec;
				}
				if(transform.position.z<=0.5f && transform.position.z>=-0.5f){
					Vector3 vec2=transform.position;
					vec2.x=transform.position.x-2;
					transform.position=vec2;
					foundPosition=true;
				}
			}
			ballsFound=Physics.OverlapSphere(transform.position,0.5f);
		}}
		// Publishes the new spot at once for ComputerShot.
		worldposition[mynumber]=transform.position;
		transform.GetComponent<Rigidbody>().linearVelocity=new Vector3(0,0,0);
		transform.GetComponent<Rigidbody>().angularVelocity=new Vector3(0,0,0);
		// Leaving ball in hand lets Update start ComputerShot on a later frame.
		CameraControl.whitegrabbed=false;
		relocating=false;
		
	}
	
	
	/// <summary>
	/// Draws the predicted path for the player's aim. A sphere the size of the ball is cast
	/// forward: a ball hit shows the cue path in red and both outgoing paths in white, cushions
	/// reflect it recursively, and a clear path or a detector shows green.
	/// </summary>
	public virtual void GameTrajectories (Vector3 ball1pos, Vector3 dir1,float force1){
		float m=0;
		Vector3 ball2pos;
		ball2pos=new Vector3();
		Vector3 end1pos;
		end1pos=new Vector3();
		
			
        // Draws nothing while balls are still moving or when no power remains after a bounce.
        if(force1>0 && Ball_Spin_9Ball.allstopped){
	        RaycastHit[] hit = null;
	        hit = Physics.SphereCastAll(ball1pos,0.5f,dir1 , force1+0.5f);
	        if(hit.Length!=0){
	        //Hit Something
	        	string hitName="";
	        	float minimalDistance=1000;
				for(n=0;n<hit.Length;n++){
					// The nearest hit counts, ignoring the cue ball and Losa.
					if(hit[n].distance<minimalDistance && hit[n].transform.name!="Ball 0" && hit[n].transform.name!="Losa"){
						ball2pos=hit[n].transform.position;
						hitName=hit[n].transform.name;
						// Mirrors the hit point through the hit centre. For a ball, this is where
						// the cue ball's centre sits at contact, one unit from the object's
						// centre.
						end1pos=ball2pos-2*(ball2pos-hit[n].point);
						minimalDistance=hit[n].distance;
					}
				}
				
			// Nothing relevant hit, or a pocket detector reached: a single green line over the
			// remaining power.
			if(minimalDistance==1000 || hitName.Contains("Detector")){
					traj.DrawTsRay(ball1pos,dir1*force1,Color.green);
			}
	        	if(hitName.Contains("Ball") && hitName!="Ball 0"){
	        	//Hit another ball
	        		hitCount++;
	        		// Unit line of centres from the contact position to the object ball. It
	        		// carries the cosine share of the remaining power, and its perpendicular
	        		// carries the sine share.
	        		Vector3 twodvec=ball2pos-end1pos;
	        		float angle1=Mathf.Atan2(dir1.x,dir1.z);
        			float angle2=Mathf.Atan2(twodvec.x,twodvec.z);
        			float delta=angle1-angle2;
        			float newforce=(force1-(end1pos-ball1pos).magnitude);
	        		//Trajectory Ball2
					traj.DrawTsRay(ball2pos,twodvec*newforce*Mathf.Cos(delta),Color.white);
					Vector3 CrossProduct=Vector3.Cross(twodvec,new Vector3(0,1,0)).normalized;
					traj.DrawTsRay(end1pos,CrossProduct*newforce*-Mathf.Sin(delta),Color.white);
					//Trajectory Ball1 	
					traj.DrawTsRay(ball1pos,end1pos-ball1pos,Color.red);
	        		return;
	        	}else{
	        	//Hit a Cushion
	        		if(hitName=="Banda5" || hitName=="Banda2"){
	        			// Same cushion reflection as DrawTrajectories. A red segment is drawn to
	        			// the cushion before the path continues. These bounces also add to
	        			// hitCount.
	        			hitCount++;
	          			if(hitName=="Banda5"){
	          				ball2pos.x=-12.5f;
	          			}else{
	          				ball2pos.x=12.5f;
	          			}
	          			ball2pos.y=ball1pos.y;
	          			if(dir1.x==0){dir1.x=0.00000000001f;}
	          			m=dir1.z/dir1.x;
	          			ball2pos.z=ball1pos.z+(ball2pos.x-ball1pos.x)*m;
	          			Vector3 refdir=new Vector3(-dir1.x,0,dir1.z);
	          			float refforce=force1-Vector3.Distance(ball2pos,ball1pos);
	          			traj.DrawTsRay(ball1pos,ball2pos-ball1pos,Color.red);
	          			GameTrajectories(ball2pos,refdir,refforce);
	          		}
					if(hitName=="Banda1" || hitName=="Banda3" || hitName=="Banda4" || hitName=="Banda6"){
	        			hitCount++;
	          			if(hitName=="Banda3" || hitName=="Banda4"){
	          				// Side cushions here are at z = ±5.99.
	          				ball2pos.z=-5.99f;
	          			}else{
	          				ball2pos.z=5.99f;
	          			}
	          			ball2pos.y=ball1pos.y;
	          			if(dir1.z==0){dir1.z=0.00000000001f;}
	          			m=dir1.x/dir1.z;
	          			ball2pos.x=ball1pos.x+(ball2pos.z-ball1pos.z)*m;
	          			Vector3 refdir=new Vector3(dir1.x,0,-dir1.z);
	          			float refforce=force1-Vector3.Distance(ball2pos,ball1pos);
	          			traj.DrawTsRay(ball1pos,ball2pos-ball1pos,Color.red);
	          			GameTrajectories(ball2pos,refdir,refforce);
	          			return;
	          		}
	          	}
	        	
	        }else{
	        //No Hit
	        	traj.DrawTsRay(ball1pos,dir1*force1,Color.green);
	        }
	    }
        
	}
	
	int i=0;
	/// <summary>
	/// Loop counter shared by ComputerShot, RelocateBall and GameTrajectories. A loop that yields
	/// keeps its position here between frames.
	/// </summary>
	int n=0;
	object[] lastDeltas=new object[0];
	/// <summary>
	/// Index chosen by ComputerShot's run searches.
	/// </summary>
	int selpos;
	Vector3 p;
	Collider[] colls;
	/// <summary>
	/// Set during ComputerShot's cushion scan so that traces stop at the first ball.
	/// </summary>
	bool scanmode=false;
	/// <summary>
	/// Guards against starting RelocateBall twice.
	/// </summary>
	bool relocating=false;
	/// <summary>
	/// Last touch-to-cue-ball distance from the mobile pickup test.
	/// </summary>
	float touchdist=0;
}
