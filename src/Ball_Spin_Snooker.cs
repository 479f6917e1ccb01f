/*
 * Decides each frame whether all 22 snooker balls have settled, snapshots their positions on
 * request, and lets the player set cue-ball spin by dragging, by Ctrl/Cmd plus arrow keys, or
 * through a larger spin widget, tinting a material while masse is on. Static flags are shared with
 * other classes: Update runs InitRack when playinitrack is set, recomputes allstopped and plays a
 * sound once when playsound is set. In online mode Start launches Beacon, which repeatedly runs
 * Beam to poll a web chat room, checks the opponent is still listed and acts on the opponent's
 * ball-position, stop-game and chat lines. Logout and SendMsg send other requests to the same
 * server.
 */
using UnityEngine;
using System.Collections;
using Billiards.Networking;
using Mirror;

[System.Serializable]
public class Ball_Spin_Snooker : MonoBehaviour
{
	/// <summary>
	/// Tinted in every Update: yellowish while Masse is on, white otherwise.
	/// </summary>
	public Material BallColor;
	
    /// <summary>
    /// Built in Start from Ball0..Ball21, so array index equals the number in the field name; Beam
    /// uses it to place the ball an opponent line names.
    /// </summary>
    public GameObject[] Balls;
    public GameObject Ball0, Ball1, Ball2, Ball3, Ball4, Ball5,
        Ball6, Ball7, Ball8, Ball9, Ball10, Ball11, Ball12, Ball13,
        Ball14, Ball15, Ball16, Ball17, Ball18, Ball19, Ball20, Ball21;
    public GameObject bigSpinBall;
    public GameObject bigSpinDot;
    /// <summary>
    /// This object's local Euler angles as of the previous Update, used to spot a reset from
    /// nonzero spin to exactly zero.
    /// </summary>
    public Vector3 prevRotation;
    /// <summary>
    /// Counts non-empty Beam replies that do not list the opponent; a reply that does list them
    /// resets it to 0, and going past 10 triggers the disconnect.
    /// </summary>
    private int disconncounter = 0; 
    /// <summary>
    /// Shared across classes; allstopped is recomputed by AllStopped in every Update and gates both
    /// mouse dragging and the spin widget.
    /// </summary>
    public static bool allstopped = true, allballsin = false,allredsin = false,
		goodshot = false,lastred = false,playinitrack = false,
        Masse = false, playsound = false, redballs = true;
    public static int firsthit = 0;
	/// <summary>
	/// Viewport position (0..1 on each axis) of this object, rewritten on each drag frame.
	/// </summary>
	public static Vector3 spinballposition;
	/// <summary>
	/// Stays null until InitRack allocates the 22 slots.
	/// </summary>
	public static Vector3[] temppos = null;
	
	/// <summary>
	/// The nested ifs form an AND over balls 0 to 21: a ball passes if its y is below 3 or its
	/// Ball_Control_Snooker.ballmotion entry is below 0.5, so ballmotion needs at least 22 entries.
	/// Example: every ball at motion 0.1 except ball 7 at y 5 with motion 2.0 means ball 7 fails
	/// and allstopped becomes false.
	/// </summary>
	public virtual void AllStopped (){
		if (this.Ball0.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[0]<0.5f ){
			if (this.Ball1.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[1]<0.5f ){
				if (this.Ball2.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[2]<0.5f ){
					if (this.Ball3.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[3]<0.5f ){
						if (this.Ball4.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[4]<0.5f ){
							if (this.Ball5.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[5]<0.5f ){
								if (this.Ball6.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[6]<0.5f ){
									if (this.Ball7.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[7]<0.5f ){
										if (this.Ball8.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[8]<0.5f ){
											if (this.Ball9.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[9]<0.5f ){
												if (this.Ball10.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[10]<0.5f ){
													if (this.Ball11.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[11]<0.5f ){
														if (this.Ball12.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[12]<0.5f ){
															if (this.Ball13.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[13]<0.5f ){
																if (this.Ball14.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[14]<0.5f ){
																	if (this.Ball15.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[15]<0.5f ){
                                                                        if (this.Ball16.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[16] < 0.5f)
                                                                        {
                                                                            if (this.Ball17.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[17] < 0.5f)
                                                                            {
                                                                                if (this.Ball18.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[18] < 0.5f)
                                                                                {
                                                                                    if (this.Ball19.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[19] < 0.5f)
                                                                                    {
                                                                                        if (this.Ball20.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[20] < 0.5f)
                                                                                        {
                                                                                            if (this.Ball21.transform.position.y < 3f || Ball_Control_Snooker.ballmotion[21] < 0.5f)
                                                                                            {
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
							}
						}
					}
				}
			}
		}
		// Reached only when some ball failed both checks.
		allstopped = false;
	}
	
	/// <summary>
	/// Allocates a new array on each call, so an earlier reference to temppos keeps the older
	/// snapshot; Update calls this once and then clears playinitrack.
	/// </summary>
	public virtual void InitRack (){
		Ball_Spin_Snooker.temppos = new Vector3[22];
		Ball_Spin_Snooker.temppos[0] = this.Ball0.transform.position;
		Ball_Spin_Snooker.temppos[1] = this.Ball1.transform.position;
		Ball_Spin_Snooker.temppos[2] = this.Ball2.transform.position;
		Ball_Spin_Snooker.temppos[3] = this.Ball3.transform.position;
		Ball_Spin_Snooker.temppos[4] = this.Ball4.transform.position;
		Ball_Spin_Snooker.temppos[5] = this.Ball5.transform.position;
		Ball_Spin_Snooker.temppos[6] = this.Ball6.transform.position;
		Ball_Spin_Snooker.temppos[7] = this.Ball7.transform.position;
		Ball_Spin_Snooker.temppos[8] = this.Ball8.transform.position;
		Ball_Spin_Snooker.temppos[9] = this.Ball9.transform.position;
		Ball_Spin_Snooker.temppos[10] = this.Ball10.transform.position;
		Ball_Spin_Snooker.temppos[11] = this.Ball11.transform.position;
		Ball_Spin_Snooker.temppos[12] = this.Ball12.transform.position;
		Ball_Spin_Snooker.temppos[13] = this.Ball13.transform.position;
		Ball_Spin_Snooker.temppos[14] = this.Ball14.transform.position;
		Ball_Spin_Snooker.temppos[15] = this.Ball15.transform.position;
        Ball_Spin_Snooker.temppos[16] = this.Ball16.transform.position;
        Ball_Spin_Snooker.temppos[17] = this.Ball17.transform.position;
        Ball_Spin_Snooker.temppos[18] = this.Ball18.transform.position;
        Ball_Spin_Snooker.temppos[19] = this.Ball19.transform.position;
        Ball_Spin_Snooker.temppos[20] = this.Ball20.transform.position;
        Ball_Spin_Snooker.temppos[21] = this.Ball21.transform.position;
	}
	
	/// <summary>
	/// Unity calls this while the mouse drags over this object's collider, and it acts only while
	/// all balls are stopped. The pixel offset from the ball's screen position to the cursor is
	/// clamped to a radius of 60 and turned into angles. Example: cursor 80 px right and 60 px up
	/// gives length 100, scaled to (48, 36), so the y angle becomes -48 and the x angle 36.
	/// </summary>
	public virtual void OnMouseDrag (){
		if (Ball_Spin_Snooker.allstopped){
			// Viewport fractions times Screen.width and Screen.height give the ball's position in
			// pixels, the same space as Input.mousePosition.
			Ball_Spin_Snooker.spinballposition = Camera.main.WorldToViewportPoint(transform.position);
			float x = Input.mousePosition.x - Screen.width * Ball_Spin_Snooker.spinballposition.x;
			float y = Input.mousePosition.y - Screen.height * Ball_Spin_Snooker.spinballposition.y;
			Vector2 vect;
			vect = new Vector2(x,y);
			if (vect.magnitude > 60){
				vect = new Vector2(x,y);
				Vector2 newvect;
				newvect = vect.normalized * 60f;
				x = newvect.x;
				y = newvect.y;
			}
			// A rightward offset gives a negative yaw, which matches Ctrl+Right below; Unity reads
			// negative angles back in 0..360, so -48 is returned as 312.
			float vert = -x;
			Vector3 temp;
			temp = this.transform.localEulerAngles;
			temp.y = vert;
			this.transform.localEulerAngles = temp;
			float hor = y;
			Vector3 temp1;
			temp1 = this.transform.localEulerAngles;
			temp1.x = hor;
			this.transform.localEulerAngles = temp1;
		}
	}
	
	/// <summary>
	/// Balls must be built here before Beam can index it. The RESTART branch also resets masse and
	/// the red-ball flags, while the flags after it are reset on every start.
	/// </summary>
	public virtual void Start (){
		 Balls = new GameObject[]{Ball0,Ball1,Ball2,Ball3,Ball4,Ball5,
        Ball6,Ball7,Ball8,Ball9,Ball10,Ball11,Ball12,Ball13,
        Ball14,Ball15, Ball16, Ball17, Ball18, Ball19, Ball20, Ball21};
		if (UINavigation.gamestate == "RESTART")
		{
			Masse = false;
			redballs = true;
			allredsin = false;
			allballsin = false;
			// Beacon is only started here, and only in selection mode 2 for a logged-in client
			// that is not a dedicated server.
			if(UISettings.selectionMode == 2 && GUIQuabetix.loggedin && !BilliardsNetworkBootstrap.RunningAsDedicatedServer && !BilliardsNetworkBootstrap.DedicatedServerPending)
			{
				StartCoroutine(Beacon());
			}
		}
		allstopped = true;
		playsound = false;
		goodshot = false;
		firsthit = 0;
		lastred = false;
	}

	
	/// <summary>
	/// InitRack runs before AllStopped so the snapshot is taken before this frame's stop state is
	/// updated. Key, widget and masse handling follow, and the tint is set last.
	/// </summary>
	public virtual void Update (){
        if (Ball_Spin_Snooker.playinitrack){
			InitRack();
			Ball_Spin_Snooker.playinitrack = false;
		}
		AllStopped();
		if (Ball_Spin_Snooker.playsound){
			// Volume is read from UISettings on each play; the object needs an AudioSource.
			base.GetComponent<AudioSource>().volume = UISettings.volumeFX;
			base.GetComponent<AudioSource>().Play();
			Ball_Spin_Snooker.playsound = false;
		}
        // Ctrl/Cmd+Down lowers the pitch 1 degree per frame, so the rate depends on frame rate.
        // Stored angles above 180 are unwrapped first: 350 becomes -10, then -11 is written. Going
        // past -60 clamps to -60.
        if (UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl) || UnityEngine.Input.GetKey(KeyCode.LeftCommand) || UnityEngine.Input.GetKey(KeyCode.RightCommand))
        {
            if (UnityEngine.Input.GetKey("down"))
            {
                var pos = this.transform.localEulerAngles.x;

                if (pos > 180f) pos = pos - 360;

                Vector3 temp;
                temp = this.transform.localEulerAngles;
                temp.x = pos - 1f;
                this.transform.localEulerAngles = temp;
                if (pos -1 <-60)
                {
                    Vector3 temp1;
                    temp1 = this.transform.localEulerAngles;
                    temp1.x = -60;
                    this.transform.localEulerAngles = temp1;
                }
            }
        }
        // Mirror of the Down handling: raises the pitch 1 degree per frame, clamped at +60.
        if (UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl) || UnityEngine.Input.GetKey(KeyCode.LeftCommand) || UnityEngine.Input.GetKey(KeyCode.RightCommand))
        {
            if (UnityEngine.Input.GetKey("up"))
            {
                var pos = this.transform.localEulerAngles.x;
                if (pos > 180f) pos = pos - 360;

                Vector3 temp;
                temp = this.transform.localEulerAngles;
                temp.x = pos + 1f;
                this.transform.localEulerAngles = temp;
                if (pos + 1f > 60)
                {
                    Vector3 temp1;
                    temp1 = this.transform.localEulerAngles;
                    temp1.x = 60;
                    this.transform.localEulerAngles = temp1;
                }
            }
        }
        // Right lowers the yaw and Left raises it, the same sign as a rightward drag in
        // OnMouseDrag; both clamp at ±60 after the same unwrapping.
        if (UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl) || UnityEngine.Input.GetKey(KeyCode.LeftCommand) || UnityEngine.Input.GetKey(KeyCode.RightCommand))
        {
            if (UnityEngine.Input.GetKey("right"))
            {
                var pos = this.transform.localEulerAngles.y;
                if (pos > 180f) pos = pos - 360;
                Vector3 temp;
                temp = this.transform.localEulerAngles;
                temp.y = pos - 1f;
                this.transform.localEulerAngles = temp;
                if (pos -1 <-60)
                {
                    Vector3 temp1;
                    temp1 = this.transform.localEulerAngles;
                    temp1.y = -60;
                    this.transform.localEulerAngles = temp1;
                }
            }
        }
        if (UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl) || UnityEngine.Input.GetKey(KeyCode.LeftCommand) || UnityEngine.Input.GetKey(KeyCode.RightCommand))
        {
            if (UnityEngine.Input.GetKey("left"))
            {
                var pos = this.transform.localEulerAngles.y;
                if (pos > 180f) pos = pos - 360;
                Vector3 temp;
                temp = this.transform.localEulerAngles;
                temp.y = pos + 1f;
                this.transform.localEulerAngles = temp;
                if (pos +1 >60)
                {
                    Vector3 temp1;
                    temp1 = this.transform.localEulerAngles;
                    temp1.y = 60;
                    this.transform.localEulerAngles = temp1;
                }
            }
        }
        //SpinBall 
        if (Input.GetMouseButtonDown(0))
        {
            // A mouse click or a single touch; the distance is in world units, measured on a
            // plane through the ball.
            if (Input.touchCount < 2 && touchDistance(Input.mousePosition, transform.position) < 0.2f)
            {
                // Modes below 2 always allow it; in online mode 2 only when it is this player's
                // turn.
                if (UISettings.selectionMode < 2 || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer))
                {
                    // The first click opens the widget and locks camera rotation. A click while
                    // the widget is already open, or while the cue ball is grabbed, toggles masse
                    // instead.
                    if (!bigSpinBall.activeSelf && !CameraControl.whitegrabbed)
                    {
                        bigSpinBall.SetActive(true);
                        bigSpinDot.SetActive(true);
                        CameraControl.cameraRotable = false;
                    }
                    else
                    {
                        Ball_Spin_Snooker.Masse = !Ball_Spin_Snooker.Masse;
                    }
                }
            }
        }
        // Once anything moves, the widget is hidden, so spin can only be set between shots.
        if (!allstopped)
        {
            bigSpinBall.SetActive(false);
        }
        if (bigSpinBall.activeSelf)
        {
            // While the widget is visible it drives this ball's spin, overwriting any arrow-key
            // change made earlier in this Update.
            gameObject.transform.localEulerAngles = bigSpinBall.transform.localEulerAngles;
        }
        // When this object's rotation has just gone from nonzero to exactly zero, the widget is
        // zeroed as well, so both show no spin.
        if (prevRotation != new Vector3(0f, 0f, 0f) && gameObject.transform.localEulerAngles == new Vector3(0f, 0f, 0f))
        {
            bigSpinBall.transform.localEulerAngles = new Vector3(0f, 0f, 0f);
        }
        prevRotation = gameObject.transform.localEulerAngles;
        // The M key toggles masse, except while chat is open, so typing an "m" there does not
        // change it.
        if (Input.GetKeyDown("m") && !UINavigation.showchat)
        {
            Ball_Spin_Snooker.Masse = !Ball_Spin_Snooker.Masse;
        }
        if (Ball_Spin_Snooker.Masse)
        {
            // The color is written in every frame rather than only on a toggle, so it follows
            // Masse however that flag was changed.
            BallColor.SetColor("_Color", new Color(0.7f, 0.7f, 0.1f, 1f));
        }
        else
        {
            BallColor.SetColor("_Color", new Color(1f, 1f, 1f, 1f));
        }
    }
    /// <summary>
    /// Intersects the screen ray with a plane through objectPos whose normal points from the world
    /// origin toward the camera, giving a world point near the ball for a click.
    /// </summary>
    public virtual Vector3 touchPosition(Vector3 touchPos, Vector3 objectPos)
    {
        Ray ray;
        ray = Camera.main.ScreenPointToRay(touchPos);
        Plane plane;
        // Dividing the camera position by its magnitude makes it a unit normal, as Plane expects.
        plane = new Plane(Camera.main.gameObject.transform.position / Camera.main.gameObject.transform.position.magnitude, objectPos);
        float distance;
        distance = 0f;
        Vector3 point;
        point = Vector3.zero;
        // If the ray misses the plane, point stays at zero, and touchDistance then returns
        // objectPos's magnitude.
        if (plane.Raycast(ray, out distance))
        {
            point = ray.GetPoint(distance);
        }
        return point;
    }
    /// <summary>
    /// World distance, on that plane, from the clicked point to the object; Update treats anything
    /// under 0.2 as a click on this ball.
    /// </summary>
    public virtual float touchDistance(Vector3 touchPos, Vector3 objectPos)
    {
        Vector3 tPos;
        tPos = touchPosition(touchPos, objectPos);
        return (objectPos - tPos).magnitude;
    }
    public virtual IEnumerator Beacon()
    {
        if (!BilliardsNetworkBootstrap.RunningAsDedicatedServer && !BilliardsNetworkBootstrap.DedicatedServerPending)
        {
        // Polls until logout, 2 seconds after each reply, so each poll sends the last id that the
        // one before it read.
        while (GUIQuabetix.loggedin && (!BilliardsNetworkBootstrap.RunningAsDedicatedServer && !BilliardsNetworkBootstrap.DedicatedServerPending))
        {
            // Waits for Beam to finish, including its own 2-second pause after an error, so a
            // failed request leaves about 4 seconds plus request time before the next poll.
            yield return StartCoroutine(Beam());
            yield return new WaitForSeconds(2);
        }
        }
    }
    /// <summary>
    /// Runs one poll: it posts the user id, status plus name, last message id, zone 0 and a fixed
    /// rnd field, then parses the reply into a new last id, a chat section and a user section.
    /// </summary>
    public virtual IEnumerator Beam()
    {
        string line;
        string sender;

        WWWForm form;
        WWW hs_post;
        form = new WWWForm();
        form.AddField("ajx_user", GUIQuabetix.userid);
        form.AddField("ajx_name", GUIQuabetix.status + GUIQuabetix.username);
        form.AddField("ajx_last", GUIQuabetix.lastID);
        form.AddField("ajx_zone", 0);
        form.AddField("rnd", 36843314);
        hs_post = new WWW(GUIQuabetix.servername + "aroom.php", form);
        yield return hs_post;
        // On a network error the reply is ignored after the log and pause, so lastID and
        // disconncounter stay unchanged.
        if (!string.IsNullOrEmpty(hs_post.error))
        {
            UINavigation.chatLog += "\nGame Room Error: " + hs_post.error;
            UINavigation.chatLog += "\nYou may experience problems";
            yield return new WaitForSeconds(2);
            yield break;
        }

        // An empty reply changes nothing, not even the disconnect counter.
        if (hs_post.text.Length > 0)
        {

            string Message;
            Message = hs_post.text;
            // The reply is split on "^", and each section gets a "|" so its last record ends with
            // a delimiter. Example: "42^L*S#opp*hi^1#opp*9" gives lastID "42", ChatList
            // "L*S#opp*hi|" and Message "1#opp*9|".
            GUIQuabetix.lastID = Message.Substring(0, Message.IndexOf("^"));
            Message = Message.Substring(Message.IndexOf("^") + 1);
            string ChatList;
            ChatList = Message.Substring(0, Message.IndexOf("^")) + "|";
            Message = Message.Substring(Message.IndexOf("^") + 1) + "|";
            System.Collections.Generic.List<string> users =  new System.Collections.Generic.List<string>();

            // Each user record ends at "|" and its entry is the text before the first "*"; the
            // loop ends once at most one character remains. Entries containing the string in the
            // check, in any case, are not added.
            while (Message.Length > 1)
            {
                string username;
                username = Message.Substring(0, Message.IndexOf("*"));
                if (username.ToLower().IndexOf("quabetix") < 0) users.Add(username);
                Message = Message.Substring(Message.IndexOf("|") + 1);
            }

            bool isopponent = false;

            // Each entry splits at its first "#" into status and name; an entry without "#", or
            // starting with it, is skipped. The opponent counts as online only on an exact,
            // case-sensitive name match.
            if (users.Count > 0)
            {
                string[] serverUserName, serverUserStatus;
                serverUserName = new string[users.Count];
                serverUserStatus = new string[users.Count];
                for (int k = 0; k < users.Count; k++)
                {
                    string TempPerson;
                    int Separator;

                    TempPerson = users[k];
                    Separator = TempPerson.IndexOf("#");
                    if (Separator <= 0) continue;
                    serverUserStatus[k] = TempPerson.Substring(0, Separator);
                    serverUserName[k] = TempPerson.Substring(Separator + 1);
                    if(GUIQuabetix.opponent == serverUserName[k]) isopponent = true;
                }
            }
            // Example: eleven non-empty replies in a row without the opponent push the counter to
            // 11, which is past 10, so the disconnect runs after at least about 22 seconds of
            // polling.
            if (!isopponent)
            {
                disconncounter = disconncounter + 1;
                if (disconncounter > 10)
                {
                    disconncounter = 0;
                    UINavigation.chatLog = UINavigation.chatLog + "\n" + GUIQuabetix.opponent + " is not online. Disconnecting...";
                    UINavigation.showchat = true;
                    yield return new WaitForSeconds(2);
		            // Logout is started and not awaited, so chat is hidden and the mode reset to 0
		            // at once; Logout later clears loggedin, which ends the Beacon loop.
		            StartCoroutine(Logout());
                    UINavigation.showchat = false;
                    UISettings.selectionMode = 0;
                    // Stops the Mirror host if this process runs the server, otherwise the client;
                    // nothing is stopped on a dedicated server.
                    if (NetworkManager.singleton != null)
                    {
                        if (NetworkServer.active || NetworkClient.active)
                        {
                                                if (!BilliardsNetworkBootstrap.RunningAsDedicatedServer && !BilliardsNetworkBootstrap.DedicatedServerPending)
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
                    }
                }
            }
            else
            {
            disconncounter = 0;
            }
            // Each chat record has three parts: text before the first "*" (read into line and not
            // used further), a segment whose part after "#" is the sender, then the message up to
            // "|". Example: "L*S#opp*hi|" gives sender "opp" and thisline "hi".
            while (ChatList.Length > 1)
            {
                line = ChatList.Substring(0, ChatList.IndexOf("*"));
                ChatList = ChatList.Substring(ChatList.IndexOf("*") + 1);
                sender = ChatList.Substring(ChatList.IndexOf("#") + 1, ChatList.IndexOf("*") - ChatList.IndexOf("#") - 1);
                ChatList = ChatList.Substring(ChatList.IndexOf("*") + 1);
                string thisline;
                thisline = ChatList.Substring(0, ChatList.IndexOf("|"));

                ChatList = ChatList.Substring(ChatList.IndexOf("|") + 1);
                // Split on single spaces for the ball-position command, whose fields are read by
                // token index below.
                string[] game_parameters = thisline.Split(' ');
                // Token 7 holds the ball index, tokens 9 to 11 the position and tokens 13 to 16
                // the rotation quaternion as x, y, z, w. Seventeen or more tokens are required so
                // that index 16 exists.
                if (sender == GUIQuabetix.opponent && thisline.IndexOf("Ball position from " + GUIQuabetix.opponent + " to " + GUIQuabetix.username) > -1)
                {

                    int ballIndex;
                    float[] ballPos;
                    float[] ballRot;
                    if (game_parameters.Length > 16
                        && int.TryParse(game_parameters[7], out ballIndex)
                        && ballIndex >= 0 && ballIndex < Balls.Length
                        && TryParseFloats(game_parameters, 9, 3, out ballPos)
                        && TryParseFloats(game_parameters, 13, 4, out ballRot))
                    {
                        // Reached only with an index inside Balls and seven finite numbers; any
                        // other line leaves the ball unchanged.
                        Balls[ballIndex].transform.position = new Vector3(ballPos[0], ballPos[1], ballPos[2]);
                        Balls[ballIndex].transform.rotation = new Quaternion(ballRot[0], ballRot[1], ballRot[2], ballRot[3]);
                    }
                }
                // Only a stop from the opponent addressed to this user counts. It disables message
                // input, then runs the same logout and network shutdown as the offline check.
                if (sender == GUIQuabetix.opponent && thisline.IndexOf("Stop Game from " + GUIQuabetix.opponent + " to " + GUIQuabetix.username) > -1)
                {
                    UINavigation.chatLog = UINavigation.chatLog + "\nGame terminated by " + GUIQuabetix.opponent + " \nDisconnecting...";
                    UINavigation.messagenabler = false;
                    UINavigation.showchat = true;
                    yield return new WaitForSeconds(2);
                    StartCoroutine(Logout());
                    UINavigation.showchat = false;
                    UISettings.selectionMode = 0;

                    if (NetworkManager.singleton != null)
                    {
                        if (NetworkServer.active || NetworkClient.active)
                        {
                                                if (!BilliardsNetworkBootstrap.RunningAsDedicatedServer && !BilliardsNetworkBootstrap.DedicatedServerPending)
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
                    }
                }
                // The opponent name is padded with spaces and cut to 8 characters, and the text
                // after the first ":" is appended. Example: "bob" gives "bob     : hi".
                if (sender == GUIQuabetix.opponent && thisline.IndexOf("Send Message from " + GUIQuabetix.opponent + " to " + GUIQuabetix.username) > -1)
                {
                    UINavigation.chatLog = UINavigation.chatLog + "\n" + (GUIQuabetix.opponent + "        ").Substring(0, 8) + ": " + thisline.Substring(thisline.IndexOf(":")+1);

                }
                // Cleared so the next record parses from scratch and nothing from this record is
                // carried into it.
                line = null;
                sender = null;
                thisline = null;
            }
            ChatList = null;

        }
    }
    /// <summary>
    /// Parses count tokens starting at start with the invariant culture, so "1.5" reads the same on
    /// any locale; NaN and infinity count as failures. On failure values may be partly filled, and
    /// callers ignore it.
    /// </summary>
    private static bool TryParseFloats(string[] parts, int start, int count, out float[] values)
    {
        values = new float[count];
        for (int i = 0; i < count; i++)
        {
            if (!float.TryParse(parts[start + i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out values[i]) || float.IsNaN(values[i]) || float.IsInfinity(values[i]))
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// A GET to login.php with the user name; an error is only printed, and the UI unlock and
    /// loggedin reset happen either way.
    /// </summary>
    public virtual IEnumerator Logout()
    {
        WWW hs_out;
        hs_out = new WWW(GUIQuabetix.servername + "login.php?blab_name=" + GUIQuabetix.username);
        yield return hs_out;
        if (!string.IsNullOrEmpty(hs_out.error))
        {
            print("Error: " + hs_out.error);
        }

        UISettings.disabled = false;

        GUIQuabetix.loggedin = false;
    }
    /// <summary>
    /// Sends a chat line with the same identity fields as Beam plus the line and two fixed fields.
    /// The reply is not parsed, so lastID is not updated here; only an error is written to the chat
    /// log.
    /// </summary>
    public virtual IEnumerator SendMsg(string msg)
    {
        WWWForm xform;
        WWW Send;
        xform = new WWWForm();
        xform.AddField("ajx_user", GUIQuabetix.userid);
        xform.AddField("ajx_name", GUIQuabetix.status + GUIQuabetix.username);
        xform.AddField("ajx_last", GUIQuabetix.lastID);
        xform.AddField("ajx_zone", 0);
        xform.AddField("rnd", 36843314);
        xform.AddField("ajx_line", msg);
        xform.AddField("ajx_lbiu", "000");
        xform.AddField("ajx_lclr", 0);
        Send = new WWW(GUIQuabetix.servername + "aroom.php", xform);
        yield return Send;
        if (!string.IsNullOrEmpty(Send.error))
        {
            UINavigation.chatLog = UINavigation.chatLog + "\nMessage Error: " + Send.error;
        }
    }
}
