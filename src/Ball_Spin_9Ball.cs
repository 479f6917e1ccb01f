/*
 * Sets this object's rotation, which stands for the chosen spin, from mouse drags, Ctrl or Command
 * arrow keys, or an enlarged spin ball. Update calls AllStopped first each frame, so the shared
 * allstopped flag decides whether dragging works and hides the enlarged ball once anything moves.
 * Update also toggles a masse flag, shown as a tint on a shared material. In selection mode 2,
 * Start launches Beacon, which keeps running Beam. Beam posts to a game-room script, checks that
 * the opponent is listed and applies the opponent's ball positions, stop requests and chat. Logout
 * and the Mirror host or client stop end the session.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Billiards.Networking;
using Mirror;


[System.Serializable]
public class Ball_Spin_9Ball : MonoBehaviour
{
 /// <summary>
 /// Static, so every instance and other classes see the same value. AllStopped rewrites it each
 /// frame.
 /// </summary>
 public static bool allstopped = true;
 public Material BallColor;
 /// <summary>
 /// Built in Start with Ball0 to Ball9 in order, so an index from a network message or from
 /// ballmotion names the same ball.
 /// </summary>
 public GameObject[] Balls;

 public GameObject Ball0;
 public GameObject Ball1;
 public GameObject Ball2;
 public GameObject Ball3;
 public GameObject Ball4;
 public GameObject Ball5;
 public GameObject Ball6;
 public GameObject Ball7;
 public GameObject Ball8;
 public GameObject Ball9;
 public GameObject bigSpinBall;
 public GameObject bigSpinDot;
 public static bool Masse;
 
 /// <summary>
 /// This frame's angles, kept so the next frame can detect a jump from nonzero to zero.
 /// </summary>
 public Vector3 prevRotation;
 /// <summary>
 /// Counts consecutive polls in which the opponent was missing from the user list. A poll that
 /// finds the opponent resets it.
 /// </summary>
 private int disconncounter;
 
 public static int lowestball = 1;
 public static bool nineback;
 
 public static Vector3 spinballposition;
 
 /// <summary>
 /// Scratch value holding a signed angle in the range -180 to 180 while the arrow keys nudge the
 /// rotation.
 /// </summary>
 float tempxAngles;

 /// <summary>
 /// A ball counts as settled if it is below height 3.0 or its ballmotion entry is under 0.5. All
 /// ten must pass. The first one that fails drops through the nesting to set allstopped false.
 /// </summary>
 public virtual void AllStopped ()
{
  if (Ball0.transform.position.y < 3.0f || Ball_Control_9Ball.ballmotion[ 0 ] < 0.5f)
 {
   if (Ball1.transform.position.y < 3.0f || Ball_Control_9Ball.ballmotion[ 1 ] < 0.5f)
  {
    if (Ball2.transform.position.y < 3.0f || Ball_Control_9Ball.ballmotion[ 2 ] < 0.5f)
   {
     if (Ball3.transform.position.y < 3.0f || Ball_Control_9Ball.ballmotion[ 3 ] < 0.5f)
    {
      if (Ball4.transform.position.y < 3.0f || Ball_Control_9Ball.ballmotion[ 4 ] < 0.5f)
     {
       if (Ball5.transform.position.y < 3.0f || Ball_Control_9Ball.ballmotion[ 5 ] < 0.5f)
      {
        if (Ball6.transform.position.y < 3.0f || Ball_Control_9Ball.ballmotion[ 6 ] < 0.5f)
       {
         if (Ball7.transform.position.y < 3.0f || Ball_Control_9Ball.ballmotion[ 7 ] < 0.5f)
        {
          if (Ball8.transform.position.y < 3.0f || Ball_Control_9Ball.ballmotion[ 8 ] < 0.5f)
         {
           if (Ball9.transform.position.y < 3.0f || Ball_Control_9Ball.ballmotion[ 9 ] < 0.5f)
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
allstopped = false;
}

 /// <summary>
 /// Only while every ball is at rest. The pixel offset of the mouse from this object's screen
 /// position becomes the Y and X Euler angles.
 /// </summary>
 public virtual void OnMouseDrag ()
{
  if (allstopped)
 {
   spinballposition = Camera.main.WorldToViewportPoint(transform.position);
   int iX = ( int ) ( Input.mousePosition.x - Screen.width * spinballposition.x );
   int iY = ( int ) ( Input.mousePosition.y - Screen.height * spinballposition.y );
   Vector2 vDif = new Vector2 ( iX, iY );
   // Clamps the offset to a 60 pixel radius, which keeps both angles within ±60 degrees. For
   // example, (90, 120) has magnitude 150 and scales to (36, 48), giving y = -36 and x = 48.
   if (vDif.magnitude > 60.0f)
  {
   vDif = new Vector2 ( iX, iY );
   Vector2 v2MDif = vDif.normalized * 60.0f;
   iX = ( int ) v2MDif.x;
   iY = ( int ) v2MDif.y;
  }

   // Horizontal drag is negated, so dragging right gives a negative Y angle. Vertical drag maps
   // straight to X.
   int iX1 = -iX;
   Vector3 tempVectorX = transform.localEulerAngles;
   tempVectorX.y = iX1;
   transform.localEulerAngles = tempVectorX;
   int iY1 = iY;
   Vector3 tempVectorY = transform.localEulerAngles;
   tempVectorY.x = iY1;
   transform.localEulerAngles = tempVectorY;
  }

}

 public virtual void Start ()
{
 Balls = new GameObject [] 
{
 Ball0,
 Ball1,
 Ball2,
 Ball3,
 Ball4,
 Ball5,
 Ball6,
 Ball7,
 Ball8,
 Ball9
};

// The per-game resets run only on a restart. The allstopped and nineback resets below run on every
// Start.
if (UINavigation.gamestate == "RESTART")
{
 Masse = false;
 lowestball = 1;
 if (UISettings.selectionMode == 2)
{
  // The polling loop only starts for a logged-in player who is not running or waiting to run as a
  // dedicated server.
  if (GUIQuabetix.loggedin && (!BilliardsNetworkBootstrap.RunningAsDedicatedServer && !BilliardsNetworkBootstrap.DedicatedServerPending))
  {
   StartCoroutine(Beacon());
  }
}

}
 allstopped = true;
 nineback = false;
}

 public virtual void Update ()
{
 AllStopped();

 // Each of the four blocks nudges one axis by one degree per frame while Ctrl or Command is held.
 if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand))
{
    if (Input.GetKey("down"))
   {
    // localEulerAngles reads back in the range 0 to 360, so values above 180 are shifted down by
    // 360 before the limit check. For example, 359 becomes -1 and is set to -2.
    tempxAngles = transform.localEulerAngles.x;
    if (tempxAngles > 180.0f)
   {
    tempxAngles = tempxAngles - 360f;
  }

    Vector3 tempVectorX = transform.localEulerAngles;
    tempVectorX.x = tempxAngles - 1.0f;
    transform.localEulerAngles = tempVectorX;
    // The limit is -60 degrees. When a step would pass it, the angle is set to -60.
    if ((tempxAngles - 1.0f) < -60.0f)
   {
    Vector3 tempVectorMinX = transform.localEulerAngles;
    tempVectorMinX.x = -60;
    transform.localEulerAngles = tempVectorMinX;
  }

}

}

 if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand))
{
 if (Input.GetKey("up"))
{
 tempxAngles = transform.localEulerAngles.x;
 if (tempxAngles > 180.0f)
{
 tempxAngles = tempxAngles - 360f;
}

 Vector3 tempVectorX = transform.localEulerAngles;
 // Up raises X toward +60.
 tempVectorX.x = tempxAngles + 1.0f;
 transform.localEulerAngles = tempVectorX;
 if ((tempxAngles + 1.0f) > 60.0f)
{
 Vector3 tempVectorMaxX = transform.localEulerAngles;
 tempVectorMaxX.x = 60;
 transform.localEulerAngles = tempVectorMaxX;
}

}

}

 if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand))
{
 if (Input.GetKey("right"))
{
 // Right lowers Y toward -60 and left raises it toward +60, matching the negated horizontal drag.
 tempxAngles = transform.localEulerAngles.y;
 if (tempxAngles > 180.0f)
{
 tempxAngles = tempxAngles - 360f;
}

 Vector3 tempVectorY = transform.localEulerAngles;
 tempVectorY.y = tempxAngles - 1.0f;
 transform.localEulerAngles = tempVectorY;
 if ((tempxAngles - 1.0f) < -60.0f)
{
 Vector3 tempVectorMinY = transform.localEulerAngles;
 tempVectorMinY.y = -60;
 transform.localEulerAngles = tempVectorMinY;
}

}

}

 if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand))
{
 if (Input.GetKey("left"))
{
 tempxAngles = transform.localEulerAngles.y;
 if (tempxAngles > 180.0f)
{
 tempxAngles = tempxAngles - 360f;
}

 Vector3 tempVectorY = transform.localEulerAngles;
 tempVectorY.y = tempxAngles + 1.0f;
 transform.localEulerAngles = tempVectorY;
 if ((tempxAngles + 1.0f) > 60.0f)
{
 Vector3 tempVectorMaxY = transform.localEulerAngles;
 tempVectorMaxY.y = 60;
 transform.localEulerAngles = tempVectorMaxY;
}

}

}

 // A click or a single touch within 0.2 units of the ball, measured on a plane through the ball, opens the
 // big spin ball; if it is already open the touch toggles masse instead.
 if (((Input.GetMouseButtonDown(0) && Input.touchCount < 2) && touchDistance(Input.mousePosition, transform.position) < 0.2f))
{
  // In online mode only the player whose turn it is can open the spin ball or toggle masse by
  // touch.
  if (UISettings.selectionMode < 2 || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer))
 {
   // A touch while the enlarged ball is already shown, or while the white ball is grabbed, toggles
   // masse instead of opening the ball.
   if (!bigSpinBall.activeSelf && !CameraControl.whitegrabbed)
  {
    bigSpinBall.SetActive(true);
    bigSpinDot.SetActive(true);
    // Camera rotation is locked while the spin ball is open.
    CameraControl.cameraRotable = false;
  }
 else
  {
   Masse = !Masse;
  }

}

}

 // Any ball moving closes the enlarged spin ball. The dot is left as it is.
 if (!allstopped)
{
 bigSpinBall.SetActive(false);
}

 if (bigSpinBall.activeSelf)
{
 // While the enlarged ball is shown, this object copies its angles, so the enlarged ball becomes
 // the source of the spin.
 transform.localEulerAngles = bigSpinBall.transform.localEulerAngles;
}

 // When this rotation has just dropped from nonzero to zero, the enlarged ball is zeroed too, so
 // the two stay in step.
 if ((prevRotation != new Vector3 ( 0.0f, 0.0f, 0.0f ) && transform.localEulerAngles == new Vector3 ( 0.0f, 0.0f, 0.0f )))
{
 bigSpinBall.transform.localEulerAngles = new Vector3 ( 0.0f, 0.0f, 0.0f );
}

 prevRotation = transform.localEulerAngles;
 // The M key toggles masse, except while chat is shown.
 if (Input.GetKeyDown("m") && !UINavigation.showchat)
{
 Masse = !Masse;
}

 if (Masse)
{
 // The material is shared, so every object using BallColor gets the yellowish tint while masse is
 // on.
 BallColor.SetColor("_Color", new Color(0.7f, 0.7f, 0.1f, 1.0f));
}
else
{
 BallColor.SetColor("_Color", new Color(1.0f, 1.0f, 1.0f, 1.0f));
}

}

 /// <summary>
 /// Casts the screen point onto a plane through the object. The plane's normal points from the
 /// world origin toward the camera. If the ray misses the plane, the result stays Vector3.zero.
 /// </summary>
 public virtual Vector3 touchPosition (Vector3 touchPos, Vector3 objectPos)
{
 Ray ray = Camera.main.ScreenPointToRay(touchPos);
 Vector3 v3Normal = Camera.main.gameObject.transform.position / Camera.main.gameObject.transform.position.magnitude;
 Plane ballPlane = new Plane ( v3Normal, objectPos );
 float fdist = 0.0f;
 Vector3 hitPoint = Vector3.zero;
 if (ballPlane.Raycast(ray, out fdist))
{
 hitPoint = ray.GetPoint(fdist);
}

 return hitPoint;
}

 public virtual float touchDistance (Vector3 touchPos, Vector3 objectPos)
{
 Vector3 hitPoint = touchPosition ( touchPos, objectPos );
 // On a miss, this returns the object's distance from the origin, which can exceed the 0.2 touch
 // threshold.
 return (objectPos - hitPoint).magnitude;
}

 public virtual IEnumerator Beacon ()
{
  // Dedicated servers never poll.
  if (BilliardsNetworkBootstrap.RunningAsDedicatedServer || BilliardsNetworkBootstrap.DedicatedServerPending)
 {
  yield break; 
}

 // Polls while logged in, two seconds after each reply, so each poll sends the last id that the
 // one before it read.
 while (GUIQuabetix.loggedin && !BilliardsNetworkBootstrap.RunningAsDedicatedServer && !BilliardsNetworkBootstrap.DedicatedServerPending)
{
 yield return StartCoroutine(Beam());
 yield return new WaitForSeconds(2);
}

}

 public virtual IEnumerator Beam ()
{
 List<string> userentries = new List<string>();
 // ajx_last carries the last ID read, so the server's reply holds only newer entries.
 WWWForm form = new WWWForm();
 form.AddField("ajx_user", GUIQuabetix.userid);
 form.AddField("ajx_name", GUIQuabetix.status + GUIQuabetix.username);
 form.AddField("ajx_last", GUIQuabetix.lastID);
 form.AddField("ajx_zone", 0);
 form.AddField("rnd", 36843314);
 WWW hs_post = new WWW(GUIQuabetix.servername + "aroom.php", form);
 yield return hs_post;
 if (!string.IsNullOrEmpty(hs_post.error))
{
 // On a request error the poll writes to chat, waits two seconds and ends. Beacon then waits two
 // more seconds before the next poll.
 UINavigation.chatLog = UINavigation.chatLog + "\nGame Room Error: " + hs_post.error;
 UINavigation.chatLog += "\nYou may experience problems";
 yield return new WaitForSeconds(2.0f);
 yield break;
}

   string returnmsg = hs_post.text;
 // The reply is split on '^': first field is the new last ID, second the messages, the rest the
 // user list. A reply with fewer than two '^' makes IndexOf return -1 and Substring throw, ending
 // this poll.
 GUIQuabetix.lastID = returnmsg.Substring(0, returnmsg.IndexOf("^"));
 returnmsg = returnmsg.Substring(returnmsg.IndexOf("^") + 1);
 string messages = returnmsg.Substring(0, returnmsg.IndexOf("^")) + "|";
 returnmsg = returnmsg.Substring(returnmsg.IndexOf("^") + 1) + "|";
  while (returnmsg.Length >  1 )
 {
   // Each user entry is the text before '*'; entries containing "quabetix" in any case are left
   // out of the user list.
   if (returnmsg.Substring(0, returnmsg.IndexOf("*")).ToLower().IndexOf("quabetix") < 0)
{
 userentries.Add(returnmsg.Substring(0, returnmsg.IndexOf("*")));
}

 returnmsg = returnmsg.Substring(returnmsg.IndexOf("|") + 1);
}

 bool opponentfound = false;
 string[] userlist;
 string[] userstatus;
 if (userentries.Count > 0)
{
 userlist = new string [userentries.Count];
 userstatus = new string [userentries.Count];
  for ( int count = 0; count < userentries.Count; count++ )
 {
   string userline = userentries[count];
 // A user line is "status#name"; the part before '#' goes to userstatus and the rest is compared
 // with the opponent's name.
 userstatus[count] = userline.Substring(0, userline.IndexOf("#"));
 userlist[count] = userline.Substring(userline.IndexOf("#") + 1);
  if (GUIQuabetix.opponent == userlist[count])
 {
 opponentfound = true;
}

}

}

 // The disconnect starts on the 11th consecutive miss, roughly 22 seconds or more at the
 // two-second poll spacing.
 if (!opponentfound)
{
 disconncounter = disconncounter + 1;
 if (disconncounter > 10)
{
 disconncounter = 0;
 UINavigation.chatLog = UINavigation.chatLog + "\n" + GUIQuabetix.opponent + " is not online. Disconnecting...";
 UINavigation.showchat = true;
 yield return new WaitForSeconds(2.0f);
 // Logout is started but not awaited, so the selection mode and the network stop below take effect
 // before the logout request finishes.
 StartCoroutine(Logout());
 UINavigation.showchat = false;
 UISettings.selectionMode = 0;
 if (NetworkManager.singleton)
{
 if ((NetworkServer.active || NetworkClient.active))
{
 if (!BilliardsNetworkBootstrap.RunningAsDedicatedServer && !BilliardsNetworkBootstrap.DedicatedServerPending)
{
 // A running server means this player hosts, so the host is stopped. Otherwise only the client is
 // stopped.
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

   string sender;
   while (messages.Length > 1)
 {
 // Each message entry is read as "...*status#sender*message|": the text after '#' up to the next
 // '*' is the sender and the text up to '|' is the message.
 messages = messages.Substring(messages.IndexOf("*") + 1);
 sender = messages.Substring(messages.IndexOf("#") + 1, messages.IndexOf("*") - messages.IndexOf("#") - 1);
 messages = messages.Substring(messages.IndexOf("*") + 1);
 string message = messages.Substring(0, messages.IndexOf("|"));
 messages = messages.Substring(messages.IndexOf("|") + 1);
 string[] words = message.Split(" "[0]);
  if ((sender == GUIQuabetix.opponent && message.IndexOf("Ball position from " + GUIQuabetix.opponent + " to " + GUIQuabetix.username) > -1))
 {
   int ballIndex;
   float px, py, pz, qx, qy, qz, qw;
   // Words 7, 9 to 11 and 13 to 16 hold the ball index, the position and the quaternion. The move
   // is applied only when there are more than 16 words, the index is within the array, and every
   // number parses as finite.
   if (words.Length > 16 && int.TryParse(words[7], out ballIndex) && ballIndex >= 0 && ballIndex < Balls.Length
       && TryParseFinite(words[9], out px) && TryParseFinite(words[10], out py) && TryParseFinite(words[11], out pz)
       && TryParseFinite(words[13], out qx) && TryParseFinite(words[14], out qy) && TryParseFinite(words[15], out qz) && TryParseFinite(words[16], out qw))
  {
   Balls[ballIndex].transform.position = new Vector3(px, py, pz);
   Balls[ballIndex].transform.rotation = new Quaternion(qx, qy, qz, qw);
  }
}

  if ((sender == GUIQuabetix.opponent && message.IndexOf("Stop Game from " + GUIQuabetix.opponent + " to " + GUIQuabetix.username) > -1))
 {
 // Turning messagenabler off comes before the same teardown path used for a missing opponent.
 UINavigation.chatLog = UINavigation.chatLog + "\nGame terminated by " + GUIQuabetix.opponent + "\n" + "Disconnecting...";
 UINavigation.messagenabler = false;
 UINavigation.showchat = true;
 yield return new WaitForSeconds(2.0f);
 StartCoroutine(Logout());
 UINavigation.showchat = false;
 UISettings.selectionMode = 0;
  if (NetworkManager.singleton)
 {
   if ((NetworkServer.active || NetworkClient.active))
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

  if ((sender == GUIQuabetix.opponent && message.IndexOf("Send Message from " + GUIQuabetix.opponent + " to " + GUIQuabetix.username) > -1))
 {
 // The opponent's name is padded with spaces and cut to eight characters, so "ab" shows as "ab"
 // followed by six spaces. The text after the first ':' follows. With no ':', IndexOf gives -1, so
 // the whole message is shown.
 UINavigation.chatLog = UINavigation.chatLog + "\n" + (GUIQuabetix.opponent + "        ").Substring(0, 8) + ": " + message.Substring(message.IndexOf(":") + 1);
}

}

}

 private static bool TryParseFinite (string text, out float value)
{
 // The invariant culture makes "1.5" parse the same on every locale. NaN and infinities are
 // refused, so they never reach a transform.
 return float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value);
}

 public virtual IEnumerator Logout ()
{
 // The username is appended to the query string without encoding.
 WWW hs_out = new WWW(GUIQuabetix.servername + "login.php?blab_name=" + GUIQuabetix.username);
 yield return hs_out;
 if (!string.IsNullOrEmpty(hs_out.error))
{
 print ( "Error: " + hs_out.error );
}

 // These flags are cleared whether or not the request failed. Clearing loggedin ends Beacon's loop
 // at its next check.
 UISettings.disabled = false;
 GUIQuabetix.loggedin = false;
}

 /// <summary>
 /// Posts a chat line with the same identity fields as Beam. The reply text is not read, and errors
 /// only go to the chat log.
 /// </summary>
 public virtual IEnumerator SendMsg (string msg)
{
 WWWForm sendmsg = new WWWForm();
 sendmsg.AddField("ajx_user", GUIQuabetix.userid);
 sendmsg.AddField("ajx_name", GUIQuabetix.status + GUIQuabetix.username);
 sendmsg.AddField("ajx_last", GUIQuabetix.lastID);
 sendmsg.AddField("ajx_zone", 0);
 sendmsg.AddField("rnd", 36843314);
 sendmsg.AddField("ajx_line", msg);
 sendmsg.AddField("ajx_lbiu", "000");
 sendmsg.AddField("ajx_lclr", 0);
 WWW hs_send = new WWW(GUIQuabetix.servername + "aroom.php", sendmsg);
 yield return hs_send;
 if (!string.IsNullOrEmpty(hs_send.error))
{
 UINavigation.chatLog = UINavigation.chatLog + "\nMessage Error: " + hs_send.error;
}

}

}
