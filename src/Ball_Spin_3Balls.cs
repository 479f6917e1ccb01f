/*
 * Lets the player set cue-ball spin by rotating this ball's transform: by mouse drag around its
 * screen position, by Ctrl or Shift plus arrow keys in one-degree steps held within ±60, or by
 * copying the rotation of a big spin-ball overlay while that overlay is shown. Update first
 * recomputes the shared allstopped flag from the three balls, and the drag and the overlay only
 * take effect while it is true. Masse is toggled by clicking the ball while the overlay is open or
 * by pressing "m", and it tints a material. In a logged-in online game, Start launches Beacon,
 * which repeatedly calls Beam. Beam polls the room server, disconnects when the opponent is
 * missing for too long, and applies the opponent's ball-position, stop-game and chat messages.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Mirror;
using Billiards.Networking;

[System.Serializable]
public class Ball_Spin_3Balls : MonoBehaviour {
	/// <summary>
	/// Static, so it is shared by every instance; AllStopped rewrites it each frame, and
	/// OnMouseDrag and Update read it.
	/// </summary>
	public static bool allstopped = true;
	/// <summary>
	/// Static masse flag, reset to false by Start on a restart; toggled in Update.
	/// </summary>
	public static bool Masse;
	public Material  BallColor;
	/// <summary>
	/// Filled by Start from Ball0 to Ball2, so incoming ball-position messages address balls by
	/// index 0 to 2.
	/// </summary>
	public GameObject[] Balls;
	public GameObject Ball0;
	public GameObject Ball1;
	public GameObject Ball2;
	public GameObject bigSpinBall;
	public GameObject bigSpinDot;
	/// <summary>
	/// This ball's local rotation from the previous frame, used to notice when the rotation has
	/// just been reset to zero.
	/// </summary>
	public Vector3 prevRotation;
	/// <summary>
	/// Counts consecutive successful polls in which the opponent was not in the user list; a poll
	/// that finds the opponent resets it.
	/// </summary>
	int disconncounter = 0;
	
	public static Vector3 spinballposition;
	string[] friendslist;
	int n;
	float tempxAngles;

	public virtual void AllStopped () {
		// A ball counts as stopped if its ballmotion is below 0.5, or if it lies at z < -7 with x
		// beyond ±4. For example, a ball at x = 5, z = -8 passes even while its motion is 3. All
		// three balls must pass.
		if ((Ball0.transform.position.z < -7f && (Ball0.transform.position.x > 4f || Ball0.transform.position.x < -4f)) || Ball_Control_3Balls.ballmotion [0] < 0.5f) {
			if ((Ball1.transform.position.z < -7f && (Ball1.transform.position.x > 4f || Ball1.transform.position.x < -4f)) || Ball_Control_3Balls.ballmotion [1] < 0.5f) {
				if ((Ball2.transform.position.z < -7f && (Ball2.transform.position.x > 4f || Ball2.transform.position.x < -4f)) || Ball_Control_3Balls.ballmotion [2] < 0.5f) {
					allstopped = true;
					return;
				}
			}
		}
		// Reached as soon as any ball fails its test.
		allstopped = false;
	}

	/// <summary>
	/// The drag offset is measured in pixels from the ball's on-screen centre and clamped to length
	/// 60. An offset of (120, 0) becomes (60, 0), giving y rotation -60 and x rotation 0.
	/// </summary>
	public virtual void OnMouseDrag () {
		var spinX = 0f;
		var spinY = 0f;
	
		if (allstopped) {
				// Viewport coordinates run from 0 to 1, so multiplying them by the screen size
				// gives the ball's pixel position.
				spinballposition = Camera.main.WorldToViewportPoint(transform.position);
				spinX = Input.mousePosition.x - Screen.width * spinballposition.x;
				spinY = Input.mousePosition.y - Screen.height * spinballposition.y;
			Vector2 newVector = new Vector2 (spinX, spinY);
			if (newVector.magnitude > 60f) {
				newVector = new Vector2 (spinX, spinY);
				var newerVector = newVector.normalized *60f;
				spinX = newerVector.x;
				spinY = newerVector.y;
			}
			var tempAngle = -spinX;
			var tempRotation = transform.localEulerAngles;
			tempRotation.y = tempAngle;
			transform.localEulerAngles = tempRotation;
			var tempXAngle = spinY;
			var tempRotation2 = transform.localEulerAngles;
			tempRotation2.x = tempXAngle;
			transform.localEulerAngles = tempRotation2;
		}
	}

	public virtual void Start () {
		// Beam indexes this array, and Beam only runs through Beacon, which is started after this
		// assignment.
		Balls = new GameObject[]{Ball0,Ball1,Ball2};
		if (UINavigation.gamestate == "RESTART") {
			Masse = false;
			// Polling starts only on a restart in online mode (selectionMode 2), with a logged-in
			// user, and not on a dedicated server.
			if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin && !BilliardsNetworkBootstrap.RunningAsDedicatedServer && !BilliardsNetworkBootstrap.DedicatedServerPending) {
				StartCoroutine (Beacon ());}
		}
		allstopped = true;
	}

	public virtual void Update () {
		// Runs first so that every check below uses this frame's allstopped value.
		AllStopped ();
		if (Input.GetKey (KeyCode.LeftControl) || Input.GetKey (KeyCode.RightControl) || Input.GetKey (KeyCode.LeftShift) || Input.GetKey (KeyCode.RightShift)) {
			if (Input.GetKey ("down")) {
		    		// Unity reports Euler angles from 0 to 360, so values above 180 are shifted to
		    		// -180..180 before stepping. For example, 359 becomes -1, and Down then sets
		    		// -2. A step from -60 gives -61, which is clamped back to -60.
		    		tempxAngles = transform.localEulerAngles.x;
		    		if (tempxAngles > 180)
		      		tempxAngles -= 360;
		    		var rotation = transform.localEulerAngles;
		    		rotation.x = tempxAngles - 1f;
		    		transform.localEulerAngles = rotation;
		    		if (tempxAngles - 1f < -60) {
			   		var rotation2 = transform.localEulerAngles;
			   		rotation2.x = -60;
			   		transform.localEulerAngles = rotation2;
		    		}
		 	}
	     	}
		if (Input.GetKey (KeyCode.LeftControl) || Input.GetKey (KeyCode.RightControl) || Input.GetKey (KeyCode.LeftShift) || Input.GetKey (KeyCode.RightShift)) {
		    	if (Input.GetKey ("up")) {
				tempxAngles = transform.localEulerAngles.x;
		      		if (tempxAngles>180)
		        		tempxAngles -= 360;
		      		var rotation = transform.localEulerAngles;
		      		rotation.x = tempxAngles + 1f;
		      		transform.localEulerAngles = rotation;
		      		if (tempxAngles + 1f > 60) {
		         		var rotation2 = transform.localEulerAngles;
		         		rotation2.x = 60;
		         		transform.localEulerAngles = rotation2;
		       		}
		       	}
	       	}
        	if (Input.GetKey (KeyCode.LeftControl) || Input.GetKey (KeyCode.RightControl) || Input.GetKey (KeyCode.LeftShift) || Input.GetKey (KeyCode.RightShift)) {
		    	// Right lowers y and Left raises it, matching a rightward drag, which also gives a
		    	// negative y.
		    	if (Input.GetKey ("right")) {
		      		tempxAngles = transform.localEulerAngles.y;
		      		if (tempxAngles > 180)
		        		tempxAngles -= 360;
		      		var rotation = transform.localEulerAngles;
		      		rotation.y = tempxAngles - 1f;
		      		transform.localEulerAngles = rotation;
		      		if (tempxAngles - 1f < -60) {
		        		var rotation2 = transform.localEulerAngles;
		         		rotation2.y = -60;
		         		transform.localEulerAngles = rotation2;
		      		}
		    	}
		}
        	if (Input.GetKey (KeyCode.LeftControl) || Input.GetKey (KeyCode.RightControl) || Input.GetKey (KeyCode.LeftShift) || Input.GetKey (KeyCode.RightShift)) {
		    	if (Input.GetKey ("left")) {
		         	tempxAngles = transform.localEulerAngles.y;
		      	  	if (tempxAngles > 180)
		         		tempxAngles -= 360;
		      	  	var rotation = transform.localEulerAngles;
		      	  	rotation.y = tempxAngles + 1f;
		      	  	transform.localEulerAngles = rotation;
		      	  	if (tempxAngles + 1f > 60) {
		         		var rotation2 = transform.localEulerAngles;
		         		rotation2.y = 60;
		        		transform.localEulerAngles = rotation2;
		      	  	}
		    	}
		}

		// The click counts only if the point where the click ray meets a plane through the ball is
		// within 0.2 world units of the ball's centre. In online mode it also has to be this
		// player's turn. The first click opens the overlay and stops camera rotation; later clicks
		// while it is open toggle Masse.
		if (Input.GetMouseButtonDown (0) && Input.touchCount < 2 && touchDistance (Input.mousePosition, transform.position) < 0.2f) {
			if (UISettings.selectionMode < 2 || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)) {
		   		if (!bigSpinBall.activeSelf) {
					bigSpinBall.SetActive (true);
					bigSpinDot.SetActive (true);
					CameraControl.cameraRotable = false;
		   		} else {
					Masse = !Masse;
				}
			}
		}
		// Any ball in motion hides the overlay.
		if (!allstopped)
		   	bigSpinBall.SetActive (false);
		// While the overlay is open, it drives this ball's spin every frame.
		if (bigSpinBall.activeSelf)
		   	transform.localEulerAngles = bigSpinBall.transform.localEulerAngles;
		// If the rotation was nonzero last frame and is exactly zero now, the overlay ball is
		// zeroed too, so it stops holding the old spin.
		if (prevRotation != new Vector3 (0, 0, 0) && transform.localEulerAngles == new Vector3 (0, 0, 0)) {
		   	bigSpinBall.transform.localEulerAngles = new Vector3 (0, 0, 0);
		}
		prevRotation = transform.localEulerAngles;
		// Ignored while chat is shown, so typing "m" in chat does not toggle masse.
		if (Input.GetKeyDown ("m") && !UINavigation.showchat) {
			Masse = !Masse;
		}
		// The tint is reapplied every frame: yellowish while masse is on, white otherwise.
		if (Masse) {
			BallColor.SetColor ("_Color", new Color (0.7f, 0.7f, 0.1f, 1f));
		} else {
			BallColor.SetColor ("_Color", new Color (1f, 1f, 1f, 1f));
		}
		

	}

	public virtual Vector3 touchPosition (Vector3 touchPos, Vector3 objectPos) {
		Ray camRay = Camera.main.ScreenPointToRay (touchPos);
		// The plane's normal is the normalized direction from the world origin to the camera, and
		// the plane passes through objectPos. If the ray misses the plane, crossPoint stays
		// Vector3.zero, and touchDistance then returns the object's distance from the origin.
		Plane parallel = new Plane (Camera.main.gameObject.transform.position / Camera.main.gameObject.transform.position.magnitude, objectPos);
		float rayDistance;
		Vector3 crossPoint = Vector3.zero;
		if (parallel.Raycast (camRay, out rayDistance)) {
	    		crossPoint = camRay.GetPoint (rayDistance);
		}
		return crossPoint;
	}

	public virtual float touchDistance (Vector3 touchPos, Vector3 objectPos) {
		var thispos = touchPosition (touchPos, objectPos);
		return (objectPos - thispos).magnitude;
	}
//---------Login & Multiplayer-----------------------------------
	
	public virtual System.Collections.IEnumerator Beacon () {
		// Each request is answered before the next one starts, 2 seconds later, so every poll sends
		// the last id that the one before it read.
		while (GUIQuabetix.loggedin && !BilliardsNetworkBootstrap.RunningAsDedicatedServer && !BilliardsNetworkBootstrap.DedicatedServerPending) {
			// The loop condition is rechecked each cycle, so Logout clearing loggedin ends
			// polling.
			yield return StartCoroutine (Beam ());
			yield return new WaitForSeconds (2f);
		}
	}
	
	public virtual System.Collections.IEnumerator Beam () {
		WWWForm send_beacon = new WWWForm();
	    	send_beacon.AddField("ajx_user",GUIQuabetix.userid);
                send_beacon.AddField("ajx_name",GUIQuabetix.status + GUIQuabetix.username);
    	    	send_beacon.AddField("ajx_last",GUIQuabetix.lastID);
	    	send_beacon.AddField("ajx_zone",0);
	    	send_beacon.AddField("rnd",36843314);
	    	// Posted to aroom.php; the yield waits until the request finishes.
	    	var hs_get_Beacon = new WWW( GUIQuabetix.servername + "aroom.php",send_beacon);
		yield return hs_get_Beacon;

		// On error, lastID and the disconnect counter stay unchanged, and the extra 2-second wait
		// stretches the gap before the next poll to about 4 seconds.
		if (!String.IsNullOrEmpty(hs_get_Beacon.error))
		{ 
	    		UINavigation.chatLog = UINavigation.chatLog + "\nGame Room Error: " + hs_get_Beacon.error;
			UINavigation.chatLog = UINavigation.chatLog + "\nYou may experience problems";

			yield return new WaitForSeconds (2);
		}
		else
		{
			string responseText = hs_get_Beacon.text;
			// The reply is three sections split by "^": the new last-message ID, the message
			// block, then the user list; each user entry runs "status#name*...|". A reply
			// without two "^" makes IndexOf return -1 and Substring throw, ending this poll.
			GUIQuabetix.lastID = responseText.Substring(0, responseText.IndexOf("^"));
			responseText = responseText.Substring(responseText.IndexOf("^") + 1);
			string messages = responseText.Substring(0, responseText.IndexOf("^")) + "|";
			responseText = responseText.Substring(responseText.IndexOf("^") + 1);
			List<string> names = new List<string>();
			// Example: the reply "42^msgs^1#bob*x|" sets lastID to "42" and messages to "msgs|",
			// and leaves "1#bob*x||" here. The loop takes "1#bob", and only "|" remains, which
			// ends it.
			responseText += "|";
			while(responseText.Length > 1){
				var tempname = responseText.Substring(0, responseText.IndexOf("*"));
				// Entries whose name contains "quabetix" in any case are skipped, so they never
				// count as the opponent.
				if(tempname.ToLower().IndexOf("quabetix") < 0){
					names.Add( tempname);
				}
				responseText = responseText.Substring(responseText.IndexOf("|") + 1);
			}
			bool findFriend = false;

			// Each entry is split at its first "#" into status and user; the opponent must match
			// the user part exactly.
			if(names.Count > 0){
				string[] statuses = new string[ names.Count ];
				string[] users = new string[ names.Count ];
				for(n = 0; n < names.Count; n++) {
					var str = names[n];
	    				statuses[ n ] = str.Substring(0, str.IndexOf("#"));
					users[ n ] = str.Substring(str.IndexOf("#") + 1);
					if(GUIQuabetix.opponent == users[ n ]){
						findFriend = true;
					}
				}
			}
			// The disconnect fires on the 11th consecutive miss. It shows chat for 2 seconds,
			// starts Logout without waiting for it, resets selectionMode to 0, and stops the
			// Mirror host or client unless this is a dedicated server.
			if(!findFriend){
				disconncounter++;
				if(disconncounter > 10){
					disconncounter = 0;
					UINavigation.chatLog = UINavigation.chatLog + "\n" + GUIQuabetix.opponent + " is not online. Disconnecting...";
					UINavigation.showchat = true;
					yield return new WaitForSeconds (2);
					StartCoroutine (Logout ());
					UINavigation.showchat = false;
					UISettings.selectionMode = 0;
					if (NetworkManager.singleton != null) {
						if (NetworkServer.active || NetworkClient.active) {
							if (!BilliardsNetworkBootstrap.RunningAsDedicatedServer && !BilliardsNetworkBootstrap.DedicatedServerPending) {
								// An active server means this peer is hosting, so the whole host
								// is stopped; otherwise only the client is.
								if (NetworkServer.active) {
									NetworkManager.singleton.StopHost ();
								} else {
									NetworkManager.singleton.StopClient ();
								}
							}
						}
					}
				}
			}else{disconncounter = 0;}
			// Each message entry reads "first*prefix#sender*text|". An empty message block leaves
			// just the appended "|", so the loop is skipped.
			while(messages.Length > 1){
				var trash = messages.Substring(0, messages.IndexOf("*"));
				messages = messages.Substring(messages.IndexOf("*") + 1);
				var sender = messages.Substring(messages.IndexOf("#")+1, messages.IndexOf("*") - messages.IndexOf("#")-1);
				messages = messages.Substring(messages.IndexOf("*") + 1);
				var tempmsg = messages.Substring(0, messages.IndexOf("|"));
				messages = messages.Substring(messages.IndexOf("|") + 1);
				
				// Words are split on single spaces; the position command uses word 7 for the ball
				// index, words 9 to 11 for the position and words 13 to 16 for the rotation.
				var words = tempmsg.Split (new char [] {' '});
				if(sender == GUIQuabetix.opponent && tempmsg.IndexOf("Ball position from "+GUIQuabetix.opponent+" to "+GUIQuabetix.username) > -1){
					int ballIndex;
					float px, py, pz, qx, qy, qz, qw;
					// Any missing word, out-of-range index or non-finite number drops the whole
					// message. Otherwise the position is set directly, and the rotation is built
					// from the raw quaternion components.
					if (words.Length > 16
						&& int.TryParse(words[7], out ballIndex) && ballIndex >= 0 && ballIndex < Balls.Length
						&& TryParseFinite(words[9], out px)
						&& TryParseFinite(words[10], out py)
						&& TryParseFinite(words[11], out pz)
						&& TryParseFinite(words[13], out qx)
						&& TryParseFinite(words[14], out qy)
						&& TryParseFinite(words[15], out qz)
						&& TryParseFinite(words[16], out qw)) {
						Balls[ballIndex].transform.position = new Vector3(
						px,
						py,
						pz
						);
						Balls[ballIndex].transform.rotation = new Quaternion(
						qx,
						qy,
						qz,
						qw
						);
					}
				}

				// Same teardown as the missing-opponent path, without the counter, and it also
				// turns off messagenabler.
				if( sender == GUIQuabetix.opponent && tempmsg.IndexOf("Stop Game from "+GUIQuabetix.opponent+" to "+GUIQuabetix.username) > -1){
					UINavigation.chatLog = UINavigation.chatLog + "\nGame terminated by " + GUIQuabetix.opponent + "\nDisconnecting...";
					UINavigation.messagenabler = false;
					UINavigation.showchat = true;
					yield return new WaitForSeconds (2);
					StartCoroutine (Logout ());
					UINavigation.showchat = false;
					UISettings.selectionMode = 0;
					if (NetworkManager.singleton != null) {
						if (NetworkServer.active || NetworkClient.active) {
							if (!BilliardsNetworkBootstrap.RunningAsDedicatedServer && !BilliardsNetworkBootstrap.DedicatedServerPending) {
								if (NetworkServer.active) {
									NetworkManager.singleton.StopHost ();
								} else {
									NetworkManager.singleton.StopClient ();
								}
							}
						}
					}
				}
				if(sender == GUIQuabetix.opponent && tempmsg.IndexOf("Send Message from "+GUIQuabetix.opponent+" to "+GUIQuabetix.username) > -1){
					// The name is padded with spaces and cut to 8 characters, so "al" prints as
					// "al" plus six spaces. The text shown is everything after the first ":".
					UINavigation.chatLog = UINavigation.chatLog + "\n" + (GUIQuabetix.opponent+"        ").Substring(0, 8) +": " +  tempmsg.Substring(tempmsg.IndexOf(":")+1) ;
				}
			}
		}
	}

	private static bool TryParseFinite (string s, out float value) {
		// Invariant culture means "1.5" parses with a dot in every locale; NaN and infinities are
		// rejected so they never reach a transform.
		return float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value);
	}

	public virtual System.Collections.IEnumerator Logout () {
		WWW hs_out = new WWW( GUIQuabetix.servername + "login.php?blab_name="+GUIQuabetix.username);
		yield return hs_out;
		if (!String.IsNullOrEmpty(hs_out.error))
		{ print("Error: " + hs_out.error); }
		// These flags are cleared even when the request fails, which also ends Beacon's loop.
		UISettings.disabled = false;
		GUIQuabetix.loggedin = false;
	}
	
	/// <summary>
	/// Sends the same identity fields as Beam plus the chat line. The reply is not read, so lastID
	/// changes only in Beam.
	/// </summary>
	public virtual System.Collections.IEnumerator SendMsg (string msg) {
		WWWForm send_msg = new WWWForm();
    		send_msg.AddField("ajx_user",GUIQuabetix.userid);
		send_msg.AddField("ajx_name",GUIQuabetix.status + GUIQuabetix.username);
    		send_msg.AddField("ajx_last",GUIQuabetix.lastID);
    		send_msg.AddField("ajx_zone",0);
		send_msg.AddField("rnd",36843314);
		send_msg.AddField("ajx_line",msg);
		send_msg.AddField("ajx_lbiu","000");
		send_msg.AddField("ajx_lclr",0);
		WWW hs_send = new WWW( GUIQuabetix.servername + "aroom.php",send_msg);
		yield return hs_send;
		// Only failures are reported, as a chat log line.
		if (!String.IsNullOrEmpty(hs_send.error))
		{ UINavigation.chatLog = UINavigation.chatLog + "\nMessage Error: " + hs_send.error;}

	}
}
