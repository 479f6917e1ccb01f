/*
 * Runs one of three balls in a carom-style game: aiming and striking the cue, scoring a shot whose
 * cue ball touches both other balls, passing turns and playing a simple computer opponent. Mouse
 * or touch input sets an aim vector (deltax, deltay). CueStickControl turns that vector into stick
 * pose, aim line and an optional preview path, and BeginCueShotIfPowerfulEnough arms pushstick.
 * Update then animates the stroke and applies velocity and spin at impact. OnCollisionEnter counts
 * the active cue ball's contacts and scores them, and LateUpdate on ball 0 catches the frame the
 * table comes to rest to settle the turn. Game state is shared through static arrays indexed by
 * ball number and through static UINavigation, UISettings and CameraControl fields, while online
 * play is gated by OnlineBlocksCueInput and mirrored through Billiards3BallsPoseSync.
 */
using Billiards.Networking;
using System.Collections;
using UnityEngine;

[System.Serializable]
public class Ball_Control_3Balls : MonoBehaviour
{

    /// <summary>
    /// Per-ball motion score, indexed by mynumber. LateUpdate writes it as (linear speed + angular
    /// speed) * 0.666, and it is pinned at 10 during online playback.
    /// </summary>
    public static float[] ballmotion;
    /// <summary>
    /// Indexed by mynumber. prepareShoot and ComputerShot multiply its x and y by the screen width
    /// and height, treating them as fractions of the screen.
    /// </summary>
    public static Vector3[] ballposition;
    /// <summary>
    /// Set at the start of ComputerShot and cleared by LateUpdate when a shot ends, so Update
    /// starts the coroutine only once per computer turn.
    /// </summary>
    public static bool computershot;
    /// <summary>
    /// Holds Ball_Spin_3Balls.allstopped from the previous frame and is written only by ball 0. A
    /// shot ends on the frame allstopped is true while this is still false. Start sets it true so
    /// that no shot can end before the first stroke.
    /// </summary>
    public static bool prevmotion;
    /// <summary>
    /// Cleared at impact and at shot end; the scoring code reads UINavigation.validshot instead.
    /// </summary>
    public static bool validshot;

    /// <summary>
    /// True while the right mouse button drags this ball in free mode. The collider is a trigger
    /// during the drag so the ball can pass through others.
    /// </summary>
    public bool ballGrabbed;
    public Transform cubo;
    public float ballx;
    public float bally;
    public GameObject cuestick;
    public float currentcueangle;
    public float currentxpos;
    /// <summary>
    /// Aim vector from the ball to the pointer, equal to the world offset times 20 and capped at
    /// length 210 by CueStickControl. The ball is later launched opposite to it.
    /// </summary>
    public float deltax;
    public float deltay;
    /// <summary>
    /// Index of the first ball the current cue ball touched in this shot, parsed from the digit
    /// after "Ball ". The initial 5 matches no ball.
    /// </summary>
    public int firstball;
    /// <summary>
    /// Spot the ball reracks to, captured from its scene placement on a restart.
    /// </summary>
    public Vector3 initpos;
    /// <summary>
    /// Pose copied every frame while the aim line is visible and again at impact. The 'b' key
    /// restores the ball to this pose.
    /// </summary>
    public Vector3 lastposition;
    public Quaternion lastrotation;
    /// <summary>
    /// Ball slot from 0 to 2. It indexes the shared static arrays and is compared with
    /// currentplayer - 1 to find the active cue ball.
    /// </summary>
    public int mynumber;
    public Material[] nonreflective;

    /// <summary>
    /// Sixteen praise lines filled in Start; a scoring shot speaks one of them chosen at random.
    /// </summary>
    public string[] phrases;
    /// <summary>
    /// Set once a shot is released. While it is true, Update moves the stick toward the ball each
    /// frame until the stick strikes.
    /// </summary>
    public bool pushstick;
    public GameObject shootingline;
    public GameObject shootinglineEnd;
    public GameObject spinball;
    public GameObject stick;
    /// <summary>
    /// Stroke speed, which grows by 0.2 on each frame of the stick animation.
    /// </summary>
    public float stickvel;
    /// <summary>
    /// Spin scale taken from shot power as magnitude / 100, so a full 210 drag gives 2.1.
    /// </summary>
    private float angvelmult;
    /// <summary>
    /// Last ball contact stored as "name#speed"; CollisionInfo reads and clears it.
    /// </summary>
    private string collisioninfo = "";
    /// <summary>
    /// Results of one DrawTrajectories simulation: whether its path reaches Ball 0 and Ball 2, and
    /// how many balls and cushions it strikes.
    /// </summary>
    private bool hitBall0;
    private bool hitBall2;
    private int hitCount;
    private int i;
    private object[] lastDeltas = new object[0];
    private int n;
    private Vector3 p;
    private bool paused;
    /// <summary>
    /// World point under the pointer at table height. Its offset from the ball, times 20, gives
    /// deltax and deltay.
    /// </summary>
    private Vector3 shootpointer;
    private Ball_Spin_3Balls spinScript;
    /// <summary>
    /// Each ball's position, written every Update and read by ComputerShot to pick a target.
    /// </summary>
    public static Vector3[] worldposition;
    private float tempanglex;
    private float tempanglexy;
    private float tempangley;
    private float tempanglez;
    private float templine;
    /// <summary>
    /// Distance between a touch and this ball, compared with 2.5 to decide whether the touch starts
    /// aiming.
    /// </summary>
    private float touchdist;
    private TrajectoriesControl traj;
    /// <summary>
    /// Speed factor applied at impact: (100 - spin magnitude) / 270 normally, or / 1000 for masse.
    /// </summary>
    private float velmult;
    /// <summary>
    /// Drags shorter than this cancel the shot; a drag of (1, 1) has length 1.41 and is cancelled.
    /// </summary>
    private const float MinCueShotPower = 2f;

    /// <summary>
    /// Read-and-clear: returns the last recorded ball contact and empties it, so each contact is
    /// reported once. A contact that is overwritten before being read is lost.
    /// </summary>
    public virtual string CollisionInfo()
    {
        var text = collisioninfo;
        collisioninfo = "";
        return text;
    }

    /// <summary>
    /// Turns deltax and deltay into the visible aim: stick yaw and pull-back, aim line length and
    /// colour, and a preview path when allowed. It is called on each pointer move and by
    /// ComputerShot on each frame. The 210 cap is written back into deltax and deltay, so the
    /// stroke in Update uses the capped values.
    /// </summary>
    public virtual void CueStickControl()
    {
        // Turns camera zoom off while aiming runs; OnMouseUp and the mobile release turn it back
        // on.
        CameraControl.cameraZoom = false;
        Vector2 drag = new Vector2(deltax, deltay);
        // Caps the drag vector at length 210 while keeping its direction. For example, deltax 300
        // and deltay 0 give ratio 1.4286, so deltax becomes 210. Every power-based value below, such
        // as stick pull-back, line length, colour and shot speed, relies on this 210 ceiling.
        if (drag.magnitude > 210f)
        {
            drag = new Vector2(deltax, deltay);
            var ratio = drag.magnitude / 210f;
            deltax /= ratio;
            deltay /= ratio;
        }
        // Atan2 gives the aim angle in radians, and Mathf.Rad2Deg converts it to degrees. The 90
        // degree offset lines the stick model up with the drag. For example, deltax 0 and deltay
        // 100 give 0 degrees minus 90, so the yaw is -90.
        cuestick.transform.eulerAngles = new Vector3(
            cuestick.transform.eulerAngles.x,
            Mathf.Atan2(deltax, deltay) * Mathf.Rad2Deg - 90f,
            cuestick.transform.eulerAngles.z);
        currentcueangle = cuestick.transform.eulerAngles.y;
        drag = new Vector2(deltax, deltay);
        var magnitude = drag.magnitude;
        // Pulls the stick back by power / 50, so a full 210 drag sets its local x to 4.2. The
        // expression below reduces to newStickLen because the old x cancels out, and Update later
        // moves the stick back to 0 to strike.
        var newStickLen = magnitude / 50f;
        stick.transform.localPosition = new Vector3(stick.transform.localPosition.x + newStickLen - stick.transform.localPosition.x,
            stick.transform.localPosition.y, stick.transform.localPosition.z);
        // The aim line's length is power / 10, which is 21 at full power. The end marker sits at
        // the far end by taking the negative of that length.
        var lineLen = magnitude / 10f;
        shootingline.transform.localScale = new Vector3(lineLen,
            shootingline.transform.localScale.y, shootingline.transform.localScale.z);
        var shootendPos = -shootingline.transform.localScale.x;
        shootinglineEnd.transform.localPosition = new Vector3(shootendPos,
            shootinglineEnd.transform.localPosition.y, shootinglineEnd.transform.localPosition.z);
        var meshRenderer = (MeshRenderer)shootingline.GetComponent("MeshRenderer");
        // Colour fades from green to red as power grows; magnitude 105 gives (0.5, 0.5, 0.1, 0.3).
        // The same colour goes to the end marker and, online on this seat's turn, to the remote
        // side.
        var color = new Color(magnitude / 210f, 1f - magnitude / 210f, 0.1f, 0.3f);
        meshRenderer.material.color = color;
        ((MeshRenderer)shootinglineEnd.GetComponent("MeshRenderer")).material.color = color;
        if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin &&
            UISettings.myturn == UINavigation.currentplayer)
            Billiards3BallsPoseSync.SendRemoteColor(color.r, color.g, color.b, color.a);
        // Preview paths are drawn only for player 1, in free mode or against the computer; mode 1
        // between two humans returns before drawing. The path starts opposite the drag, and its
        // length is half the power, so at most 105.
        if (UISettings.selectionMode <= 1 && UISettings.trajectories && UINavigation.currentplayer == 1)
        {
            if (UISettings.selectionMode == 1 && !UISettings.computer)
                return;
            GameTrajectories(transform.position, new Vector3(-deltax, 0f, -deltay).normalized,
                magnitude * 0.5f);
        }
    }

    /// <summary>
    /// Physics-step clamp: a ball that rises above table height 4.46013 is put back at that height,
    /// so balls cannot leave the table upward.
    /// </summary>
    public virtual void FixedUpdate()
    {
        if (transform.position.y > 4.460135f)
        {
            transform.position = new Vector3(transform.position.x, 4.46013f,
                transform.position.z);
        }
    }

    /// <summary>
    /// Returns true on a dedicated server, where Update and OnlineBlocksCueInput return early.
    /// </summary>
    private static bool DedicatedServerBlocksLocalInput()
    {
        return BilliardsOnlineMode.IsDedicatedServer;
    }

    /// <summary>
    /// Decides whether local cue input is ignored. Offline, meaning selectionMode is not 2 or the
    /// user is not logged in, input is blocked only on a dedicated server. Online, input is blocked
    /// when there is no local human control or when it is not this seat's turn. A pure client
    /// (client active, server not) is also blocked when no pose sync instance exists, when the
    /// server is dedicated but the seat is not locked, or when the pose sync denies control.
    /// </summary>
    private static bool OnlineBlocksCueInput()
    {
        if (DedicatedServerBlocksLocalInput())
            return true;
        if (UISettings.selectionMode != 2 || !GUIQuabetix.loggedin)
            return false;
        if (!BilliardsOnlineMode.HasLocalHumanControl)
            return true;
        if (UISettings.myturn != UINavigation.currentplayer)
            return true;
        if (Mirror.NetworkClient.active && !Mirror.NetworkServer.active)
        {
            var pose = Billiards3BallsPoseSync.Instance;
            if (pose == null)
                return true;
            if (pose.ServerIsDedicated && !BilliardsOnlineMode.IsDedicatedSeatLocked)
                return true;
            if (!pose.LocalPlayerMayControl())
                return true;
        }
        return false;
    }

    /// <summary>
    /// Unity calls this while the mouse is dragged after a press on this ball's collider. On
    /// desktop, with the stick shown and this seat allowed to play, it maps the pointer onto the
    /// table and recomputes the aim. The computer's turn in mode 1 is skipped.
    /// </summary>
    public virtual void OnMouseDrag()
    {
        if (OnlineBlocksCueInput())
            return;

        if (!PlayIntroSound.isMobile)
            if (!UINavigation.directcamera)
                if (stick.GetComponent<Renderer>().enabled)
                    if (UISettings.selectionMode <= 1 ||
                        UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)
                    {
                        if (UISettings.selectionMode == 1 && UISettings.computer &&
                            UINavigation.currentplayer == 2)
                            return;
                        // Projects the pointer at the depth of the previous pointer point, so the
                        // new point lies near table height, then flattens it to y 4.46013. A
                        // pointer 3 units along x from the ball gives deltax 60.
                        var viewportPos = Camera.main.WorldToViewportPoint(shootpointer);
                        var worldPos = Camera.main.ScreenToWorldPoint(new Vector3(Input.mousePosition.x,
                            Input.mousePosition.y, viewportPos.z));
                        shootpointer = new Vector3(worldPos.x, 4.46013f, worldPos.z);
                        deltax = (shootpointer.x - transform.position.x) * 20f;
                        deltay = (shootpointer.z - transform.position.z) * 20f;
                        CueStickControl();
                    }
    }

    /// <summary>
    /// Hides every sign of aiming: the Stick_Control flags and renderers, and, on the first
    /// instance numbered 0 that is found, its stroke state, aim line, end marker and stick. It runs
    /// when the turn changes and when a weak shot is cancelled.
    /// </summary>
    public static void ClearLocalCueAim()
    {
        Stick_Control.showme = false;
        Stick_Control.hideme = false;
        Stick_Control.hidemenow = true;
        var stickCtl = FindObjectOfType<Stick_Control>();
        if (stickCtl != null)
        {
            if (stickCtl.shootingline != null)
                stickCtl.shootingline.gameObject.GetComponent<Renderer>().enabled = false;

            if (stickCtl.shootinglineEnd != null)
                stickCtl.shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;

            stickCtl.gameObject.GetComponent<Renderer>().enabled = false;
        }

        // Only the ball numbered 0 is looked up here. Its pushstick and stickvel are reset so that
        // a pending stroke cannot fire.
        Ball_Control_3Balls localCue = null;
        foreach (var ball in FindObjectsOfType<Ball_Control_3Balls>())
            if (ball != null && ball.mynumber == 0)
            {
                localCue = ball;
                break;
            }

        if (localCue != null)
        {
            localCue.pushstick = false;
            localCue.stickvel = 0f;
            if (localCue.shootingline != null)
                localCue.shootingline.gameObject.GetComponent<Renderer>().enabled = false;

            if (localCue.shootinglineEnd != null)
                localCue.shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;

            if (localCue.stick != null)
                localCue.stick.GetComponent<Renderer>().enabled = false;
        }
    }

    /// <summary>Releases power when meter force is high enough. Returns false if shot cancelled (cue hidden).</summary>
    private bool BeginCueShotIfPowerfulEnough()
    {
        // Online gating is checked here as well, because ComputerShot and the mobile release in
        // Update call this method directly rather than through the mouse handlers.
        if (OnlineBlocksCueInput())
            return false;
        // Power is the length of the capped aim vector, from 0 to 210.
        var strokeForce = new Vector2(deltax, deltay).magnitude;
        // Below 2 the shot is cancelled: the stroke state is reset, all aim visuals are hidden and
        // the caller gets false.
        if (strokeForce < MinCueShotPower)
        {
            pushstick = false;
            stickvel = 0f;
            if (shootingline != null)
                shootingline.gameObject.GetComponent<Renderer>().enabled = false;

            if (shootinglineEnd != null)
                shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;

            ClearLocalCueAim();
            return false;
        }

        // The strike sound scales with power as volumeFX times magnitude / 50, so power 100 sets
        // twice volumeFX.
        cuestick.GetComponent<AudioSource>().volume = UISettings.volumeFX * (strokeForce / 50f);
        cuestick.GetComponent<AudioSource>().Play();
        if (shootingline != null)
            shootingline.gameObject.GetComponent<Renderer>().enabled = false;

        if (shootinglineEnd != null)
            shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;

        // Arms the stroke. Update then drives the stick forward and applies the shot when the
        // stick reaches the ball.
        pushstick = true;
        return true;
    }

    /// <summary>
    /// Mouse release after a press on this ball's collider. On desktop, with the stick shown, it
    /// fires the shot (except on the computer's turn) and requests a camera swap if the direct
    /// camera is on. On mobile it ends a grab of ball 0 by stopping that ball. Camera rotation and
    /// zoom come back on unless input was blocked or the computer's-turn check returned early.
    /// </summary>
    public virtual void OnMouseUp()
    {
        if (OnlineBlocksCueInput())
            return;

        if (!PlayIntroSound.isMobile)
        {
            if (stick.GetComponent<Renderer>().enabled)
            {
                if (UISettings.selectionMode == 1 && UISettings.computer &&
                    UINavigation.currentplayer == 2)
                    return;
                if (UINavigation.directcamera)
                    UINavigation.swapcam = true;
                UINavigation.allowswap = false;
                BeginCueShotIfPowerfulEnough();
            }
        }
        else
        {
            if (CameraControl.whitegrabbed && mynumber == 0)
            {
                transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
                transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
                CameraControl.whitegrabbed = false;
            }
        }

        CameraControl.cameraRotable = true;
        CameraControl.cameraZoom = true;
    }

    /// <summary>
    /// Returns "mynumber*name#speed" for a recorded contact, for example "0*Ball 2#3.5", or an
    /// empty string when there is none. The contact is consumed through CollisionInfo.
    /// </summary>
    public virtual string OnRecord()
    {
        var text = CollisionInfo();
        if (text != "")
            return mynumber + "*" + text;
        return text;
    }

    /// <summary>
    /// Posts a chat line to the game server as form data, using the user fields from GUIQuabetix.
    /// It waits for the reply and prints any error; the reply body is not read.
    /// </summary>
    public virtual IEnumerator SendMsg(string msg)
    {
        var data = new WWWForm();
        data.AddField("ajx_user", GUIQuabetix.userid);
        data.AddField("ajx_name", GUIQuabetix.status + GUIQuabetix.username);
        data.AddField("ajx_last", GUIQuabetix.lastID);
        data.AddField("ajx_zone", 0);
        data.AddField("rnd", 36843314);
        data.AddField("ajx_line", msg);
        data.AddField("ajx_lbiu", "000");
        data.AddField("ajx_lclr", 0);
        var www = new WWW(GUIQuabetix.servername + "aroom.php", data);
        yield return www;
        if (!string.IsNullOrEmpty(www.error)) print("SendMsg Error: " + www.error);
    }

    /// <summary>
    /// Only sets the static AudioPhrases.toSpeak; this method does no speaking itself.
    /// </summary>
    public virtual void SpeakString(string s)
    {
        AudioPhrases.toSpeak = s;
    }

    /// <summary>
    /// Swaps currentplayer between 1 and 2, announces the new player and hides the aim. Online, it
    /// tells the pose sync that the turn changed locally.
    /// </summary>
    public virtual void ChangePlayer(string initphrase)
    {
        if (UINavigation.currentplayer == 1)
        {
            UINavigation.currentplayer = 2;
            SpeakString("Your turn Player 2");
        }
        else
        {
            UINavigation.currentplayer = 1;
            SpeakString("Your turn Player 1");
        }

        ClearLocalCueAim();
        if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
            Billiards3BallsPoseSync.NotifyTurnChangedFromLocal();
    }

    /// <summary>
    /// Runs after every Update. Outside replays it saves poses when asked, respawns balls that fell
    /// below y -3, records motion and halts slow balls. After that, ball 0 alone watches for the
    /// end of a shot and settles turns, scores and the winner.
    /// </summary>
    public virtual void LateUpdate()
    {
        if (!UINavigation.isreplaying && !UINavigation.isplaybackonline)
        {
            if (UINavigation.savepositions)
            {
                // savingcount grows once per ball per frame while saving is on.
                UINavigation.savingcount++;
                UINavigation.savedposition[mynumber] = transform.position;
                UINavigation.savedrotation[mynumber] = transform.rotation;
            }

            // A ball that fell off the table goes back to its initial spot with all motion
            // removed.
            if (transform.position.y < -3f)
            {
                transform.position = UINavigation.initposition[mynumber];
                transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
                transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
            }

            ballmotion[mynumber] =
                (transform.GetComponent<Rigidbody>().linearVelocity.magnitude +
                 transform.GetComponent<Rigidbody>().angularVelocity.magnitude) * 0.666f;
            // On the table (y above 4.3), a ball whose motion score drops below 1 is stopped
            // outright; linear speed 0.5 plus angular speed 0.7 gives 0.799 and stops it.
            if (transform.position.y > 4.3f && ballmotion[mynumber] < 1f)
            {
                transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
                transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
            }
        }

        // During online playback the motion score is pinned at 10, above the stop threshold of 1.
        if (UINavigation.isplaybackonline)
            ballmotion[mynumber] = 10f;

        if (!UINavigation.isreplaying)
        {
            // A shot ends on the first frame on which all balls are stopped after a frame on which
            // they were not. Only ball 0 runs this check, so each turn is settled once.
            if (mynumber == 0 && UINavigation.shotstarted && Ball_Spin_3Balls.allstopped && !prevmotion)
            {
                computershot = false;
                UINavigation.shotstarted = false;
                // Sets UINavigation.checklicense once more than five shots have been played.
                if (Ball_Spin_3Balls.allstopped && !prevmotion && mynumber == 0 && UINavigation.shotcount > 5)
                    UINavigation.checklicense = true;
                // Turn bookkeeping runs in mode 1, or in mode 2 only on the seat whose turn it is,
                // so online it is the active player's client that decides.
                if (UISettings.selectionMode == 1 || UISettings.selectionMode == 2 &&
                    UISettings.myturn == UINavigation.currentplayer)
                {
                    // A miss counts a turn for the shooter and passes play to the other player.
                    // Online it also sends the switch and the scores, and it resets the run of
                    // consecutive scoring shots.
                    if (!UINavigation.validshot)
                    {
                        if (UINavigation.currentplayer == 1)
                            UINavigation.turns1++;
                        else
                            UINavigation.turns2++;

                        if (UISettings.selectionMode >= 1)
                        {
                            ChangePlayer("");
                            if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
                            {
                                Billiards3BallsPoseSync.SendChangeRemotePlayer("");
                                Billiards3BallsPoseSync.SendRemoteScore(UINavigation.turns1,
                                    UINavigation.turns2, UINavigation.score1, UINavigation.score2,
                                    UINavigation.rounds1, UINavigation.rounds2);
                            }
                        }

                        UINavigation.sequence = 0;
                    }
                    else
                    {
                        // After a scoring shot, reaching targetcount ends the game. The current
                        // player is named winner, which holds because a scoring shot keeps the
                        // turn.
                        if (UINavigation.score1 >= UISettings.targetcount ||
                            UINavigation.score2 >= UISettings.targetcount)
                        {
                            if (UINavigation.currentplayer == 1)
                                UINavigation.winner = UISettings.player1;
                            else
                                UINavigation.winner = UISettings.player2;

                            if (UINavigation.winner == UISettings.player1)
                                SpeakString("Player1 is the winner");
                            else
                                SpeakString("Player2 is the winner");

                            UINavigation.finished = true;
                            if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
                                Billiards3BallsPoseSync.SendRemoteFinishGame(UINavigation.winner);
                        }
                    }
                }

                validshot = false;
            }

            // Ball 0 stores this frame's allstopped for the next frame's edge check. This happens
            // after the check so the check sees the previous frame's value.
            if (mynumber == 0)
                prevmotion = Ball_Spin_3Balls.allstopped;
        }
    }

    /// <summary>
    /// Handles sound and scoring for contacts, but only where this seat is in charge (offline, or
    /// online on its turn). Only ball-to-ball contacts count, and scoring follows only the current
    /// cue ball. A contact with an object whose name contains "Banda" ends any grab in every case.
    /// </summary>
    public virtual void OnCollisionEnter(Collision collision)
    {
        if (UISettings.selectionMode != 2 || UISettings.myturn == UINavigation.currentplayer)
        {
            if (collision.gameObject.name.IndexOf("Ball") > -1 && !UINavigation.isreplaying && !UINavigation.isplaybackonline)
            {
                // Contacts with relative speed above 1 are recorded for OnRecord.
                if (collision.relativeVelocity.magnitude > 1f)
                    collisioninfo = collision.gameObject.name + "#" + collision.relativeVelocity.magnitude;

                // Click volume is relative speed / 50, so speed 25 plays at half of volumeFX.
                // Online, the same volume is sent to the other side.
                var volume = collision.relativeVelocity.magnitude / 50f;
                GetComponent<AudioSource>().volume = UISettings.volumeFX * volume;
                GetComponent<AudioSource>().Play();
                if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
                    Billiards3BallsPoseSync.SendPlayHit(volume);
                // hits counts every ball contact of the current cue ball during this shot; Update
                // resets it to 0 at impact.
                if (mynumber == UINavigation.currentplayer - 1)
                    UINavigation.hits++;

                // The first contact fixes firstball from the name's sixth character onward, so
                // "Ball 2" gives 2.
                if (mynumber == UINavigation.currentplayer - 1 && UINavigation.hits == 1)
                    firstball = int.Parse(collision.gameObject.name.Substring(5));

                // A later contact with a different ball than the first makes the shot valid.
                // Player 1 (cue Ball 0) hitting Ball 2 and then Ball 1 scores, while hitting Ball
                // 2 twice does not. Once the shot is valid, further contacts are ignored for
                // scoring.
                if (mynumber == UINavigation.currentplayer - 1 && UINavigation.hits > 1 && !UINavigation.validshot)
                {
                    if (firstball != int.Parse(collision.gameObject.name.Substring(5)))
                    {
                        UINavigation.validshot = true;
                        // score counts caroms, sequence counts consecutive caroms in this turn,
                        // and rounds keeps each player's longest sequence.
                        if (UINavigation.currentplayer == 1)
                        {
                            UINavigation.score1++;
                            UINavigation.sequence++;
                            if (UINavigation.sequence > UINavigation.rounds1)
                                UINavigation.rounds1 = UINavigation.sequence;
                        }
                        else
                        {
                            UINavigation.score2++;
                            UINavigation.sequence++;
                            if (UINavigation.sequence > UINavigation.rounds2)
                                UINavigation.rounds2 = UINavigation.sequence;
                        }

                        // The integer Random.Range(1, 16) returns a value from 1 to 15, which is
                        // used directly as the phrase index.
                        SpeakString(phrases[Mathf.RoundToInt(Random.Range(1, 16))]);
                        if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
                        {
                            Billiards3BallsPoseSync.SendRemotePhrase();
                            Billiards3BallsPoseSync.SendRemoteScore(UINavigation.turns1,
                                UINavigation.turns2, UINavigation.score1, UINavigation.score2,
                                UINavigation.rounds1, UINavigation.rounds2);
                        }
                    }
                }
            }
        
        }
        if (collision.gameObject.name.IndexOf("Banda") > -1)
        {
            ballGrabbed = false;
            transform.GetComponent<Collider>().isTrigger = false;
        }
    }

    /// <summary>
    /// A left press on this ball starts aiming on desktop, but only when all balls are still and
    /// the large spin selector is hidden; prepareShoot makes the remaining checks.
    /// </summary>
    public virtual void OnMouseDown()
    {
        if (OnlineBlocksCueInput())
            return;

        if (!PlayIntroSound.isMobile && !spinScript.bigSpinBall.activeSelf &&
            Input.GetMouseButtonDown(0) && Ball_Spin_3Balls.allstopped)
            prepareShoot();
    }

    /// <summary>
    /// In free mode, a right press over a still ball grabs it for dragging: camera control is
    /// frozen and the collider becomes a trigger. Update then moves the ball and lets it go.
    /// </summary>
    public virtual void OnMouseOver()
    {
        if (!PlayIntroSound.isMobile && Input.GetMouseButtonDown(1) && Ball_Spin_3Balls.allstopped &&
            UISettings.selectionMode == 0)
        {
            ballGrabbed = true;
            CameraControl.cameraRotable = false;
            CameraControl.cameraZoom = false;
            transform.GetComponent<Collider>().isTrigger = true;
        }
    }

    /// <summary>
    /// Shows the stick and aim line on this ball when it is the current player's cue, all balls are
    /// still, no spin selector or message is open and this seat may play. Camera rotation and zoom
    /// are switched off first. If the computer is to play they are switched back on here; otherwise
    /// a later release restores them.
    /// </summary>
    public virtual void prepareShoot()
    {
        CameraControl.cameraRotable = false;
        CameraControl.cameraZoom = false;
        if (Ball_Spin_3Balls.allstopped && !spinScript.bigSpinBall.activeSelf && !UINavigation.messagenabler)
            if (mynumber == UINavigation.currentplayer - 1)
                if (UISettings.selectionMode <= 1 ||
                    UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer &&
                    mynumber == UINavigation.currentplayer - 1)
                {
                    if (UISettings.selectionMode == 1 && UISettings.computer &&
                        UINavigation.currentplayer == 2)
                    {
                        CameraControl.cameraRotable = true;
                        CameraControl.cameraZoom = true;
                        return;
                    }

                    Stick_Control.showme = true;
                    cuestick.transform.position = transform.position;
                    // Converts the stored screen fractions into pixel coordinates for ballx and
                    // bally.
                    ballx = Screen.width * ballposition[mynumber].x;
                    bally = Screen.height * ballposition[mynumber].y;
                    shootingline.gameObject.GetComponent<Renderer>().enabled = true;
                    shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = true;
                    UINavigation.allowswap = true;
                    // The pointer starts at the ball, so the first drag is measured from here.
                    shootpointer = transform.position;
                }
    }

    /// <summary>
    /// Puts the ball back at initpos with up to 0.03 of random offset on x and z, a random rotation
    /// and no motion.
    /// </summary>
    public virtual void rerack()
    {
        var jitter = new Vector3(Random.Range(-0.03f, 0.03f), 0f, Random.Range(-0.03f, 0.03f));
        transform.position = initpos + jitter;
        transform.rotation = Random.rotation;
        transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
        transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
    }

    /// <summary>
    /// Sets up the ball when the scene starts. Every instance reallocates the shared static arrays
    /// for three balls, so anything one ball wrote to them before a later ball's Start is replaced.
    /// A restart records the scene placement as the rerack spot and reracks; otherwise the saved
    /// poses are restored and motion is cleared.
    /// </summary>
    public virtual void Start()
    {
        // The spin selector script is read from the spinball object; the aiming checks use its
        // bigSpinBall object.
        spinScript = (Ball_Spin_3Balls)spinball.GetComponent("Ball_Spin_3Balls");
        CameraControl.whitegrabbed = false;
        if (!UISettings.reflective)
            GetComponent<Renderer>().materials = nonreflective;

        ballmotion = new float[3];
        ballposition = new Vector3[3];
        computershot = false;
        currentcueangle = 180f;
        currentxpos = Screen.width / 2;
        firstball = 5;
        UINavigation.sequence = 0;
        paused = false;
        phrases = new[]
        {
            "Splendid shot!",
            "Wonderful shot!",
            "Outstanding shot!",
            "Very Good shot!",
            "Excellent shot!",
            "Beautiful shot!",
            "Marvelous shot!",
            "Big shot!",
            "Huge shot!",
            "Sweet shot!",
            "Lovely shot!",
            "Super shot!",
            "Cool shot!",
            "Awesome shot!",
            "Great shot!",
            "Fantastic shot!"
        };
        prevmotion = true;
        pushstick = false;
        stickvel = 0f;
        // The preview drawer is found by the object name "Trajectories".
        traj = (TrajectoriesControl)GameObject.Find("Trajectories").GetComponent("TrajectoriesControl");
        worldposition = new Vector3[3];
        // The aim line and its end marker take UISettings.shootline as their scale on all three
        // axes.
        shootingline.transform.localScale = new Vector3(UISettings.shootline,
            shootingline.transform.localScale.y, shootingline.transform.localScale.z);
        shootingline.transform.localScale = new Vector3(shootingline.transform.localScale.x,
            UISettings.shootline, shootingline.transform.localScale.z);
        shootingline.transform.localScale = new Vector3(shootingline.transform.localScale.x,
            shootingline.transform.localScale.y, UISettings.shootline);
        shootinglineEnd.transform.localScale = new Vector3(UISettings.shootline,
            shootinglineEnd.transform.localScale.y, shootinglineEnd.transform.localScale.z);
        shootinglineEnd.transform.localScale = new Vector3(shootinglineEnd.transform.localScale.x,
            UISettings.shootline, shootinglineEnd.transform.localScale.z);
        shootinglineEnd.transform.localScale = new Vector3(
            shootinglineEnd.transform.localScale.x, shootinglineEnd.transform.localScale.y, UISettings.shootline);
        // Restart path: the scene position becomes both initpos and the shared respawn point, and
        // then the ball is reracked. Ball 0 announces whose turn it is unless an online client is
        // still waiting for its seat.
        if (UINavigation.gamestate == "RESTART")
        {
            ballGrabbed = false;
            initpos = transform.position;
            UINavigation.initposition[mynumber] = transform.position;
            rerack();
            if (mynumber == 0 && UISettings.selectionMode > 0 &&
                !BilliardsOnlineMode.IsOnlineClientAwaitingSeat)
                if (UINavigation.currentplayer == 1)
                    SpeakString("Your turn Player 1");
                else
                    SpeakString("Your turn Player 2");
        }
        else
        {
            // Continue path: restores the pose saved by LateUpdate and stops the ball. Only ball 0
            // moves its rerack spot to the restored position.
            transform.position = UINavigation.savedposition[mynumber];
            transform.rotation = UINavigation.savedrotation[mynumber];
            transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
            transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
            if (mynumber == 0)
                initpos = transform.position;
        }
    }

    /// <summary>
    /// Per-frame input and stroke handling. In order, it clamps height, animates a pending stroke
    /// and applies the shot at impact, moves a grabbed ball, handles keys, starts the computer's
    /// shot and records world positions. On mobile it then turns touches into aiming and shooting.
    /// A dedicated server skips all of it.
    /// </summary>
    public virtual void Update()
    {
        if (DedicatedServerBlocksLocalInput())
            return;

        // Raises the rigidbody's angular speed cap to 1000, so the spin set at impact is not cut
        // down by a lower cap.
        GetComponent<Rigidbody>().maxAngularVelocity = 1000f;
        if (transform.position.y > 4.460135f)
        {
            transform.position = new Vector3(transform.position.x, 4.46013f,
                transform.position.z);
        }

        // Stroke: each frame stickvel grows by 0.2 and the stick moves that far toward the ball.
        // Starting from x 2.5 (power 125), steps of 0.2, 0.4, 0.6 and 0.8 leave 0.5, and the fifth
        // step of 1.0 passes zero, which triggers impact.
        if (pushstick && Ball_Spin_3Balls.allstopped && !spinScript.bigSpinBall.activeSelf)
        {
            stickvel += 0.2f;
            stick.transform.localPosition = new Vector3(
                stick.transform.localPosition.x - stickvel,
                stick.transform.localPosition.y, stick.transform.localPosition.z);
            if (stick.transform.localPosition.x < 0f)
            {
                stick.transform.localPosition = new Vector3(
                    0f, stick.transform.localPosition.y, stick.transform.localPosition.z);
                // Impact: the stick snaps to 0, the stroke ends, and velocity and spin are set
                // once.
                pushstick = false;
                stickvel = 0f;
                var vector = new Vector2(deltax, deltay);
                angvelmult = vector.magnitude / 100f;
                if (!Ball_Spin_3Balls.Masse)
                {
                    // Spin selector angles arrive in the range 0 to 360 and are shifted to -180 to
                    // 180, so 350 becomes -10.
                    tempanglez = spinball.transform.localEulerAngles.y;
                    if (tempanglez > 180f)
                        tempanglez -= 360f;

                    // Side spin: the selector's yaw times angvelmult becomes spin around the
                    // vertical axis. Any side spin also sets Cushion_hit.spinspeed to 0.6.
                    transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(
                        transform.GetComponent<Rigidbody>().angularVelocity.x, tempanglez * angvelmult,
                        transform.GetComponent<Rigidbody>().angularVelocity.z);
                    if (tempanglez != 0f)
                        Cushion_hit.spinspeed = 0.6f;
                    else
                        Cushion_hit.spinspeed = 0f;

                    // Top or back spin: the selector's pitch is split into x and z spin using the
                    // angle of (deltax, deltay), so the ball turns about the axis across the shot.
                    tempanglexy = spinball.transform.localEulerAngles.x;
                    if (tempanglexy > 180f)
                        tempanglexy -= 360f;

                    tempanglex = -tempanglexy *
                                 Mathf.Cos(Mathf.Atan2(deltax, deltay));
                    tempangley = tempanglexy * Mathf.Sin(Mathf.Atan2(deltax, deltay));
                    transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(
                        tempanglex * angvelmult, transform.GetComponent<Rigidbody>().angularVelocity.y,
                        transform.GetComponent<Rigidbody>().angularVelocity.z);
                    transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(
                        transform.GetComponent<Rigidbody>().angularVelocity.x,
                        transform.GetComponent<Rigidbody>().angularVelocity.y, tempangley * angvelmult);
                    // Spin costs speed. With pitch 30 and yaw 40 the spin magnitude is 50 and
                    // velmult is 50 / 270, about 0.185, which is half the no-spin value of 0.370.
                    vector = new Vector2(tempanglexy, tempanglez);
                    velmult = (100f - vector.magnitude) / 270f;
                }
                else
                {
                    // Masse: both pitch and yaw are folded into x and z spin, with no vertical
                    // spin. velmult divides by 1000 here, so with no spin it is 0.1.
                    tempanglez = spinball.transform.localEulerAngles.y;
                    if (tempanglez > 180f)
                        tempanglez -= 360f;

                    tempanglexy = spinball.transform.localEulerAngles.x;
                    if (tempanglexy > 180f)
                        tempanglexy -= 360f;

                    tempanglex = -tempanglexy * Mathf.Cos(
                        Mathf.Atan2(deltax, deltay)) - tempanglez * Mathf.Cos(
                        Mathf.Atan2(deltay, deltax));
                    tempangley = tempanglexy * Mathf.Sin(Mathf.Atan2(deltax, deltay)) -
                                 tempanglez * Mathf.Sin(Mathf.Atan2(deltay, deltax));
                    transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(
                        tempanglex * angvelmult, transform.GetComponent<Rigidbody>().angularVelocity.y,
                        transform.GetComponent<Rigidbody>().angularVelocity.z);
                    transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(
                        transform.GetComponent<Rigidbody>().angularVelocity.x,
                        transform.GetComponent<Rigidbody>().angularVelocity.y, tempangley * angvelmult);
                    vector = new Vector2(tempanglexy, tempanglez);
                    velmult = (100f - vector.magnitude) / 1000f;
                }

                // The ball moves opposite the drag. With no spin, a full drag of (210, 0) gives an
                // x speed of -210 * 0.370, about -77.8.
                transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(-1f * deltax * velmult,
                    transform.GetComponent<Rigidbody>().linearVelocity.y,
                    transform.GetComponent<Rigidbody>().linearVelocity.z);
                transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(
                    transform.GetComponent<Rigidbody>().linearVelocity.x,
                    transform.GetComponent<Rigidbody>().linearVelocity.y, -1f * deltay * velmult);
                // Start-of-shot bookkeeping: the stick is hidden, validity and hit counters are
                // reset, and shotstarted is set so LateUpdate can end the shot. The spin selector
                // is also reset, the pose is saved for undo and the shot is counted.
                Stick_Control.hideme = true;
                UINavigation.validshot = false;
                validshot = false;
                UINavigation.tempscore = 0;
                UINavigation.hits = 0;
                UINavigation.shotstarted = true;
                // Only ball 0 marks the game as started.
                if (mynumber == 0)
                    UINavigation.gamestate = "STARTED";

                spinball.transform.localEulerAngles = new Vector3(0f, 0f, 0f);
                Ball_Spin_3Balls.Masse = false;
                paused = false;
                lastposition = transform.position;
                lastrotation = transform.rotation;
                UINavigation.shotcount++;
                UINavigation.maxshots = UINavigation.shotcount;
            }
        }

        // Right-button drag of a grabbed ball: the ball follows the pointer on the table plane and
        // stays within x -12.5 to 12.5 and z -5.98 to 6.
        if (!PlayIntroSound.isMobile)
            if (Input.GetMouseButton(1))
                if (ballGrabbed)
                {
                    var viewportPos = Camera.main.WorldToViewportPoint(transform.position);
                    p = Camera.main.ScreenToWorldPoint(new Vector3(Input.mousePosition.x,
                        Input.mousePosition.y, viewportPos.z));
                    Collider[] ballsFound;
                    var foundPosition = false;
                    transform.position = new Vector3(p.x, transform.position.y,
                        transform.position.z);
                    transform.position = new Vector3(transform.position.x, 4.46013f,
                        transform.position.z);
                    transform.position = new Vector3(transform.position.x,
                        transform.position.y, p.z);
                    if (transform.position.z > 6f)
                    {
                        transform.position = new Vector3(transform.position.x,
                            transform.position.y, 6f);
                    }

                    if (transform.position.z < -5.98f)
                    {
                        transform.position = new Vector3(transform.position.x,
                            transform.position.y, -5.98f);
                    }

                    if (transform.position.x > 12.5f)
                    {
                        transform.position = new Vector3(12.5f, transform.position.y,
                            transform.position.z);
                    }

                    if (transform.position.x < -12.5f)
                    {
                        transform.position = new Vector3(-12.5f, transform.position.y,
                            transform.position.z);
                    }

                    // The ball is moved if a sphere of radius 0.5 at the new spot touches more
                    // than two colliders, or exactly two where the first is not named for this
                    // ball and the second is not this ball. It then steps 0.01 at a time toward
                    // the centre, first on x until |x| is at most 0.5, then on z; inside the
                    // central square it moves 2 along negative x and stops. All steps run within
                    // this frame, so from x 12.5 about 1200 steps can run.
                    ballsFound = Physics.OverlapSphere(transform.position, 0.5f);
                    while (!foundPosition && (
                               ballsFound.Length > 2 || ballsFound.Length == 2 && ballsFound[0].name.IndexOf(
                                   "Ball " + mynumber) == -1 && ballsFound[1].name != transform.name))
                    {
                        if (transform.position.x > 0.5f)
                            transform.position = new Vector3(transform.position.x - 0.01f,
                                transform.position.y, transform.position.z);

                        if (transform.position.x < -0.5f)
                            transform.position = new Vector3(transform.position.x + 0.01f,
                                transform.position.y, transform.position.z);

                        if (transform.position.x <= 0.5f && transform.position.x >= -0.5f)
                        {
                            if (transform.position.z > 0.5f)
                                transform.position = new Vector3(transform.position.x,
                                    transform.position.y, transform.position.z - 0.01f);

                            if (transform.position.z < -0.5f)
                                transform.position = new Vector3(transform.position.x,
                                    transform.position.y, transform.position.z + 0.01f);

                            if (transform.position.z <= 0.5f && transform.position.z >= -0.5f)
                            {
                                transform.position = new Vector3(transform.position.x - 2f,
                                    transform.position.y, transform.position.z);
                                foundPosition = true;
                            }
                        }

                        ballsFound = Physics.OverlapSphere(transform.position, 0.5f);
                    }
                }

        // Releasing the right button drops the grab and makes the collider solid again.
        if (!Input.GetMouseButton(1) && ballGrabbed)
        {
            ballGrabbed = false;
            transform.GetComponent<Collider>().isTrigger = false;
        }

        // While the aim line is shown the pose is saved every frame, so the last pose saved before
        // the strike is what 'b' restores.
        if (shootingline.gameObject.GetComponent<Renderer>().enabled)
        {
            lastposition = transform.position;
            lastrotation = transform.rotation;
        }

        // 'k' reracks every ball, since each instance checks the key.
        if (Input.GetKeyDown("k"))
            rerack();

        // The 'l' key, or a two-finger double tap while the stick shows, cycles shootline from 0.1
        // to 0.5 to 1 and back to 0.1. Only ball 0 reacts, and 'l' is ignored while chat shows.
        // The checks are separate ifs, but shootline changes only after all of them, so exactly
        // one branch runs. A shootline matching none of the three leaves the scales alone and
        // takes templine's last value.
        if (Input.GetKeyDown("l") && mynumber == 0 && !UINavigation.showchat ||
            Input.touchCount == 2 && Input.GetTouch(1).tapCount == 2 && mynumber == 0 &&
            stick.GetComponent<Renderer>().enabled)
        {
            if (UISettings.shootline == 0.1f)
            {
                shootingline.transform.localScale = new Vector3(0.5f,
                    shootingline.transform.localScale.y, shootingline.transform.localScale.z);
                shootingline.transform.localScale = new Vector3(shootingline.transform.localScale.x,
                    0.5f, shootingline.transform.localScale.z);
                shootingline.transform.localScale = new Vector3(shootingline.transform.localScale.x,
                    shootingline.transform.localScale.y, 0.5f);
                shootinglineEnd.transform.localScale = new Vector3(0.5f,
                    shootinglineEnd.transform.localScale.y,
                    shootinglineEnd.transform.localScale.z);
                shootinglineEnd.transform.localScale = new Vector3(
                    shootinglineEnd.transform.localScale.x, 0.5f,
                    shootinglineEnd.transform.localScale.z);
                shootinglineEnd.transform.localScale = new Vector3(
                    shootinglineEnd.transform.localScale.x, shootinglineEnd.transform.localScale.y,
                    0.5f);
                templine = 0.5f;
            }

            if (UISettings.shootline == 0.5f)
            {
                shootingline.transform.localScale = new Vector3(1f,
                    shootingline.transform.localScale.y, shootingline.transform.localScale.z);
                shootingline.transform.localScale = new Vector3(shootingline.transform.localScale.x,
                    1f, shootingline.transform.localScale.z);
                shootingline.transform.localScale = new Vector3(shootingline.transform.localScale.x,
                    shootingline.transform.localScale.y, 1f);
                shootinglineEnd.transform.localScale = new Vector3(1f,
                    shootinglineEnd.transform.localScale.y,
                    shootinglineEnd.transform.localScale.z);
                shootinglineEnd.transform.localScale = new Vector3(
                    shootinglineEnd.transform.localScale.x, 1f,
                    shootinglineEnd.transform.localScale.z);
                shootinglineEnd.transform.localScale = new Vector3(
                    shootinglineEnd.transform.localScale.x, shootinglineEnd.transform.localScale.y,
                    1f);
                templine = 1f;
            }

            if (UISettings.shootline == 1f)
            {
                shootingline.transform.localScale = new Vector3(0.1f,
                    shootingline.transform.localScale.y, shootingline.transform.localScale.z);
                shootingline.transform.localScale = new Vector3(shootingline.transform.localScale.x,
                    0.1f, shootingline.transform.localScale.z);
                shootingline.transform.localScale = new Vector3(shootingline.transform.localScale.x,
                    shootingline.transform.localScale.y, 0.1f);
                shootinglineEnd.transform.localScale = new Vector3(0.1f,
                    shootinglineEnd.transform.localScale.y,
                    shootinglineEnd.transform.localScale.z);
                shootinglineEnd.transform.localScale = new Vector3(
                    shootinglineEnd.transform.localScale.x, 0.1f,
                    shootinglineEnd.transform.localScale.z);
                shootinglineEnd.transform.localScale = new Vector3(
                    shootinglineEnd.transform.localScale.x, shootinglineEnd.transform.localScale.y,
                    0.1f);
                templine = 0.1f;
            }

            UISettings.shootline = templine;
        }

        // Space stops a ball on the table in free mode.
        if (Input.GetKeyDown("space"))
            if (transform.position.y > 4.3f)
                if (UISettings.selectionMode == 0)
                {
                    transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
                    transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
                }

        // Escape on ball 0 cancels an aim: the stick and lines are hidden, and a camera swap is
        // requested if the direct camera is on.
        if (Input.GetKeyDown("escape") && mynumber == 0)
            if (stick.GetComponent<Renderer>().enabled)
            {
                Stick_Control.hidemenow = true;
                shootingline.gameObject.GetComponent<Renderer>().enabled = false;
                shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;
                if (UINavigation.directcamera)
                    UINavigation.swapcam = true;
                UINavigation.allowswap = false;
            }

        // In free mode, after more than one shot, 'b' puts every ball back at its last saved pose
        // with no motion.
        if (Input.GetKeyDown("b"))
            if (UISettings.selectionMode == 0)
                if (UINavigation.shotcount > 1)
                {
                    transform.position = lastposition;
                    transform.rotation = lastrotation;
                    transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
                    transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
                }

        // On the computer's turn in mode 1, the coroutine is started from ball 1, the computer's
        // cue. Because of computershot it starts only once per turn.
        if (UISettings.selectionMode == 1 && UISettings.computer && UINavigation.currentplayer == 2 &&
            !computershot && mynumber == 1 && !UINavigation.messagenabler)
            StartCoroutine(ComputerShot());

        // Positions are recorded after all the movement above, for use by ComputerShot.
        worldposition[mynumber] = transform.position;
        // On mobile, mouse events stand for touches: a release fires, a press near the cue ball
        // starts aiming, and a held touch updates the aim.
        if (PlayIntroSound.isMobile)
        {
            // A release fires only if the aim line is shown on the current cue ball and this seat
            // may play; it then turns camera rotation and zoom back on.
            if (Input.GetMouseButtonUp(0))
                if (!spinScript.bigSpinBall.activeSelf && Ball_Spin_3Balls.allstopped)
                    if (UISettings.selectionMode == 0 || UISettings.selectionMode == 1 &&
                        !UISettings.computer || UISettings.selectionMode == 1 &&
                        UISettings.computer && UISettings.myturn == UINavigation.currentplayer ||
                        UISettings.selectionMode == 2 &&
                        UISettings.myturn == UINavigation.currentplayer)
                        if (shootingline.gameObject.GetComponent<Renderer>().enabled)
                            if (mynumber == UINavigation.currentplayer - 1)
                            {
                                if (UISettings.selectionMode == 1 && UISettings.computer &&
                                    UINavigation.currentplayer == 2)
                                    return;
                                BeginCueShotIfPowerfulEnough();
                                CameraControl.cameraRotable = true;
                                CameraControl.cameraZoom = true;
                            }


            // A touch within 2.5 units of the current cue ball starts aiming the way prepareShoot
            // does. The distance is measured on a plane through the ball facing the camera. All
            // balls must be still, no message or spin selector may be open, and the game must not
            // be over.
            if (Input.GetMouseButtonDown(0))
                if (CameraControl.cameraRotable)
                    if (mynumber == UINavigation.currentplayer - 1)
                    {
                        touchdist = touchDistance(Input.GetTouch(0).position, transform.position);
                        if (Input.touchCount == 1)
                            if (!spinScript.bigSpinBall.activeSelf)
                                if (Ball_Spin_3Balls.allstopped)
                                    if (mynumber == UINavigation.currentplayer - 1)
                                        if (!UINavigation.finished)
                                            if (touchdist < 2.5f)
                                                if (!UINavigation.messagenabler)
                                                    if (UISettings.selectionMode <= 1 ||
                                                        UISettings.selectionMode == 2 &&
                                                        UISettings.myturn ==
                                                        UINavigation.currentplayer &&
                                                        mynumber == UINavigation.currentplayer - 1)
                                                    {
                                                        CameraControl.cameraRotable = false;
                                                        CameraControl.cameraZoom = false;
                                                        Stick_Control.showme = true;
                                                        cuestick.transform.position =
                                                            transform.position;
                                                        shootingline.gameObject
                                                            .GetComponent<Renderer>().enabled =
                                                            true;
                                                        shootinglineEnd.gameObject
                                                            .GetComponent<Renderer>().enabled =
                                                            true;
                                                        UINavigation.allowswap = true;
                                                        shootpointer = transform.position;
                                                    }
                    }


            if (Input.touchCount > 0)
                if (shootingline.gameObject.GetComponent<Renderer>().enabled)
                    if (mynumber == UINavigation.currentplayer - 1)
                        if (UISettings.selectionMode == 0 || UISettings.selectionMode == 1 &&
                            !UISettings.computer || UISettings.selectionMode == 1 &&
                            UISettings.computer && UISettings.myturn == UINavigation.currentplayer
                            || UISettings.selectionMode == 2 &&
                            UISettings.myturn == UINavigation.currentplayer)
                        {
                            // Touch aiming works like OnMouseDrag but uses the first touch.
                            var viewportPos = Camera.main.WorldToViewportPoint(shootpointer);
                            p = Camera.main.ScreenToWorldPoint(new Vector3(
                                Input.GetTouch(0).position.x, Input.GetTouch(0).position.y,
                                viewportPos.z));
                            shootpointer = new Vector3(p.x, 4.46013f, p.z);
                            deltax = (shootpointer.x - transform.position.x) * 20f;
                            deltay = (shootpointer.z - transform.position.z) * 20f;
                            CueStickControl();
                        }
        }
    }

    /// <summary>
    /// Returns where the screen ray meets a plane through objectPos whose normal points from the
    /// world origin toward the camera. It returns Vector3.zero when the ray misses the plane.
    /// </summary>
    public virtual Vector3 touchPosition(Vector3 touchPos, Vector3 objectPos)
    {
        var ray = Camera.main.ScreenPointToRay(touchPos);
        var plane = new Plane(
            Camera.main.gameObject.transform.position /
            Camera.main.gameObject.transform.position.magnitude, objectPos);
        var distance = 0f;
        var interPoint = Vector3.zero;
        if (plane.Raycast(ray, out distance)) interPoint = ray.GetPoint(distance);

        return interPoint;
    }

    /// <summary>
    /// World distance from objectPos to the touch point on that plane; when the ray misses, the
    /// distance is measured to the origin.
    /// </summary>
    public virtual float touchDistance(Vector3 touchPos, Vector3 objectPos)
    {
        var touchPoint = touchPosition(touchPos, objectPos);
        return (objectPos - touchPoint).magnitude;
    }

    /// <summary>
    /// Aim for the computer as player 2. It picks the nearer other ball as the target, fans 100
    /// trial directions around it and simulates each one with DrawTrajectories, keeping those that
    /// reach both Ball 0 and Ball 2. Among the kept directions it prefers the fewest contacts, then
    /// the middle of the longest unbroken run of such directions. The chosen aim is animated over
    /// 50 frames and then fired.
    /// </summary>
    public virtual IEnumerator ComputerShot()
    {
        Vector3 target;
        target = default;
        // Set before the first yield so that Update does not start a second copy on the next
        // frame.
        computershot = true;
        yield return null;
        // The target is whichever of Ball 0 and Ball 2 is closer to Ball 1; a tie picks Ball 2.
        if (Vector3.Distance(worldposition[1], worldposition[0]) <
            Vector3.Distance(worldposition[1], worldposition[2]))
            target = worldposition[0];
        else
            target = worldposition[2];

        // The fan radius is tried at 25, 50 and so on up to 200. A found shot sets it to 2000 to
        // leave the loop.
        i = 25;
        var sweep = Vector3.zero;
        var sweepEnd1 = Vector3.zero;
        var sweepEnd2 = Vector3.zero;
        while (i < 210)
        {
            deltax = worldposition[mynumber].x - target.x;
            deltay = worldposition[mynumber].z - target.z;
            sweep = new Vector3(deltax, 0f, deltay);
            // The fan edges lean one unit sideways from the target vector, so their angle shrinks
            // with distance. A target 5 units away gives about 11.3 degrees on each side, and the
            // edges are scaled to the current radius.
            var side =
                Vector3.Cross(sweep, new Vector3(0f, 1f, 0f)).normalized;
            sweepEnd1 = (sweep + side).normalized * i;
            sweepEnd2 = (sweep - side).normalized * i;
            var candidateDeltax = new float[100];
            var candidateDeltay = new float[100];
            var candidateHits = new int[100];
            // Trial 0 uses the straight line to the target at its own length. Trials 1 to 99
            // follow Slerp from one edge toward the other in steps of 0.01.
            for (n = 0; n < 100; n++)
            {
                deltax = sweep.x;
                deltay = sweep.z;
                hitBall0 = false;
                hitBall2 = false;
                hitCount = 0;
                // Each simulated path starts opposite the trial vector, with 0.4 of its length as
                // power.
                DrawTrajectories(GetComponent<Transform>().position,
                   new Vector3(-deltax, 0f, -deltay).normalized,
                    new Vector2(deltax, deltay).magnitude * 0.4f);
                // Directions that reach both object balls keep their vector and contact count. All
                // others get 100, so they can never win.
                if (hitBall0 && hitBall2)
                {
                    candidateDeltax[n] = deltax;
                    candidateDeltay[n] = deltay;
                    candidateHits[n] = hitCount;
                }
                else
                {
                    candidateHits[n] = 100;
                }

                sweep = Vector3.Slerp(sweepEnd1, sweepEnd2, n * 0.01f);
            }

            // fewestHits starts at 100. If no trial reached both balls it stays 100, no run forms
            // and the next radius is tried.
            var fewestHits = 100;
            for (n = 0; n < 100; n++)
                if (candidateHits[n] < fewestHits)
                    fewestHits = candidateHits[n];

            var runLength = new int[100];
            // runLength[n] counts how many trials in a row, up to n, share the fewest contacts,
            // provided that count is under 20. Other trials stay 0, which restarts the count.
            for (n = 0; n < 100; n++)
                if (candidateHits[n] == fewestHits && candidateHits[n] < 20)
                {
                    if (n == 0)
                        runLength[n] = 1;
                    else
                        runLength[n] = runLength[n - 1] + 1;
                }
                

            var longestRun = 0;
            for (n = 0; n < 100; n++)
                if (runLength[n] > longestRun)
                    longestRun = runLength[n];

            // Picks the last trial that ends a longest run and steps back half the run's length. A
            // run from 40 to 49 has length 10, so trial 49 minus 5 gives 44. The random pick is
            // overwritten whenever a run exists.
            var chosen = Random.Range(25, 75);
            if (longestRun > 0)
            {
                for (n = 0; n < 100; n++)
                    if (runLength[n] == longestRun)
                        chosen =
                            (int)(n - Mathf.Round(longestRun / 2));

                deltax = candidateDeltax[chosen];
                deltay = candidateDeltay[chosen];
                i = 2000;
            }

            i += 25;
        }

        
        // If no radius found a shot, deltax and deltay still hold the last trial's vector and are
        // used as they are.
        var tempdeltax = deltax;
        var tempdeltay = deltay;
        Stick_Control.showme = true;
        cuestick.transform.position = transform.position;
        ballx = Screen.width * ballposition[mynumber].x;
        bally = Screen.height * ballposition[mynumber].y;
        shootingline.gameObject.GetComponent<Renderer>().enabled = true;
        shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = true;
        UINavigation.allowswap = true;
        shootpointer = transform.position;
        // Animates the aim from 1 percent to the full vector over 50 frames, with CueStickControl
        // redrawing the stick each frame. The first frame draws 1 percent and the last frame draws
        // the full vector.
        deltax = tempdeltax * 0.01f;
        deltay = tempdeltay * 0.01f;
        sweepEnd2 = new Vector3(deltax, 0f, deltay);
        sweep = sweepEnd2;
        sweepEnd1 = new Vector3(tempdeltax, 0f, tempdeltay);
        for (n = 0; n < 50; n++)
        {
            deltax = sweep.x;
            deltay = sweep.z;
            CueStickControl();
            sweep = Vector3.Slerp(sweepEnd2, sweepEnd1, (n + 1) * (1f / 49));
            yield return null;
        }

        // After 0.2 seconds the spin selector is reset, so the computer never plays spin, and the
        // stroke is fired the same way as for a human.
        yield return new WaitForSeconds(0.2f);
        spinball.transform.localEulerAngles = new Vector3(0f, 0f, 0f);
        Ball_Spin_3Balls.Masse = false;
        if (UINavigation.directcamera)
            UINavigation.swapcam = true;
        UINavigation.allowswap = false;
        BeginCueShotIfPowerfulEnough();
    }

    /// <summary>
    /// Simulation used by ComputerShot. It draws nothing; it follows Ball 1's path and sets
    /// hitBall0, hitBall2 and hitCount. Three rays are cast along the shot: one from the centre,
    /// force plus 0.5 long, and one 0.5 to each side, force long. Ball hits recurse along the cue
    /// ball's deflected path and cushion hits along the reflected path, each time with the distance
    /// travelled taken off the power, until the power runs out or nothing is hit.
    /// </summary>
    public virtual void DrawTrajectories(Vector3 ball1pos, Vector3 dir1, float force1)
    {
        var centreHit = default(RaycastHit);
        var sideHit1 = default(RaycastHit);
        var sideHit2 = default(RaycastHit);
        var side = Vector3.Cross(dir1, new Vector3(0f, 1f, 0f)).normalized * 0.5f;
        var hasCentreHit = false;
        var hasSideHit1 = false;
        var hasSideHit2 = false;
        if (force1 > 0f)
        {
            hasCentreHit = Physics.Raycast(ball1pos, dir1, out centreHit, force1 + 0.5f);
            hasSideHit1 = Physics.Raycast(ball1pos + side, dir1, out sideHit1, force1);
            hasSideHit2 = Physics.Raycast(ball1pos - side, dir1, out sideHit2, force1);
        }

        var hitPos = default(Vector3);
        string hitName;
        if (hasCentreHit || hasSideHit1 || hasSideHit2)
        {
            hitName = "";
            // The centre ray counts only when neither side ray hit. A single side hit wins, and
            // two side hits take the nearer one.
            if (hasCentreHit && !hasSideHit1 && !hasSideHit2)
            {
                hitPos = centreHit.transform.position;
                hitName = centreHit.transform.name;
            }

            if (hasSideHit1 && !hasSideHit2)
            {
                hitPos = sideHit1.transform.position;
                hitName = sideHit1.transform.name;
            }

            if (!hasSideHit1 && hasSideHit2)
            {
                hitPos = sideHit2.transform.position;
                hitName = sideHit2.transform.name;
            }

            if (hasSideHit1 && hasSideHit2)
            {
                if (sideHit1.distance < sideHit2.distance)
                {
                    hitPos = sideHit1.transform.position;
                    hitName = sideHit1.transform.name;
                }
                else
                {
                    hitPos = sideHit2.transform.position;
                    hitName = sideHit2.transform.name;
                }
            }

            // Hitting Ball 1, the shooter itself, ends the path.
            if (hitName.Contains("Ball") && hitName != "Ball 1")
            {
                hitCount++;
                if (hitName == "Ball 0")
                {
                    hitBall0 = true;
                }
                if (hitName == "Ball 2")
                {
                    hitBall2 = true;
                }
                // Contact point: working relative to the start, it solves where the line through
                // the start with slope dir.z / dir.x meets a circle of radius 1 around the struck
                // ball's centre. A zero x direction is nudged to avoid dividing by zero.
                var dx = hitPos.x - ball1pos.x;
                var dz = hitPos.z - ball1pos.z;
                if (dir1.x == 0f) dir1.x = 0.00000000001f;

                var slope = dir1.z / dir1.x;
                // The quadratic is (1 + m^2) x^2 - (2dx + 2dz m) x + (dx^2 + dz^2 - 1) = 0. With
                // dx 3, dz 0 and slope 0 the roots are 4 and 2.
                var rootX1 = (2f * dx + 2f * dz * slope +
                              Mathf.Sqrt((2f * dx + 2f * dz * slope) * (2f * dx + 2f * dz * slope) -
                                         4f * (1f + slope * slope) * (dx * dx + dz * dz - 1f))) /
                             (2f + 2f * slope * slope);
                var rootX2 = (2f * dx + 2f * dz * slope -
                              Mathf.Sqrt((2f * dx + 2f * dz * slope) * (2f * dx + 2f * dz * slope) -
                                         4f * (1f + slope * slope) * (dx * dx + dz * dz - 1f))) /
                             (2f + 2f * slope * slope);
                // The path continues only when the discriminant is positive; otherwise it stops
                // here without recursing.
                if ((2f * dx + 2f * dz * slope) * (2f * dx + 2f * dz * slope) >
                    4f * (1f + slope * slope) * (dx * dx + dz * dz - 1f))
                {
                    var rootZ1 = slope * rootX1;
                    var rootZ2 = slope * rootX2;
                    // The nearer root wins. In both the test and the result, 0.1 is added to both
                    // parts of the second root, so the roots 4 and 2 from above give (2.1, 0,
                    // 0.1).
                    var toContact = new Vector3(rootX1, 0f, rootZ1).magnitude <
                                    new Vector3(rootX2 + 0.1f, 0f, rootZ2 + 0.1f).magnitude
                        ? new Vector3(rootX1, 0f, rootZ1)
                        : new Vector3(rootX2 + 0.1f, 0f, rootZ2 + 0.1f);
                    var contactPos = ball1pos + toContact;
                    var centresDir = hitPos - contactPos;
                    // cutAngle is the angle between the shot and the line of centres. The cue ball
                    // leaves along the perpendicular to that line, carrying the remaining power
                    // times |sin(cutAngle)|, so a full hit with angle 0 leaves it no power and the
                    // path ends.
                    var shotAngle = Mathf.Atan2(dir1.x, dir1.z);
                    var centresAngle = Mathf.Atan2(centresDir.x, centresDir.z);
                    var cutAngle = shotAngle - centresAngle;
                    var remainingForce = force1 - toContact.magnitude;
                    DrawTrajectories(contactPos,
                        (Vector3.Cross(centresDir, new Vector3(0f, 1f, 0f)).normalized *
                         -Mathf.Sin(cutAngle)).normalized, Mathf.Abs(remainingForce * Mathf.Sin(cutAngle)));
                    return;
                }
                
            }
            else
            {
                // Banda2 and Banda4 are treated as the walls at x -12.5 and 12.5. The meeting
                // point is found from the line's slope, the x direction flips, and the power drops
                // by the distance to the wall.
                if (hitName == "Banda2" || hitName == "Banda4")
                {
                    hitCount = hitCount + 1;
                    if (hitName == "Banda2")
                        hitPos.x = -12.5f;
                    else
                        hitPos.x = 12.5f;
                    // The bounce point keeps the start's height, and the reflected path restarts
                    // from it.
                    hitPos.y = ball1pos.y;
                    if (dir1.x == 0) dir1.x = 0.00000000001f;
                    var slope = dir1.z / dir1.x;
                    hitPos.z = ball1pos.z + (hitPos.x - ball1pos.x) * slope;
                    var dir2 = new Vector3(-dir1.x, 0f, dir1.z);
                    var force2 = force1 - Vector3.Distance(hitPos, ball1pos);
                    DrawTrajectories(hitPos, dir2, force2);
                }

                // Banda1 and Banda3 are the walls at z -6 and 6; the path is reflected by flipping
                // z.
                if (hitName == "Banda1" || hitName == "Banda3")
                {
                    hitCount = hitCount + 1;
                    if (hitName == "Banda1")
                        hitPos.z = -6f;
                    else
                        hitPos.z = 6f;
                    hitPos.y = ball1pos.y;
                    if (dir1.z == 0) dir1.z = 0.00000000001f;
                    var slope = dir1.x / dir1.z;
                    hitPos.x = ball1pos.x + (hitPos.z - ball1pos.z) * slope;
                    var dir3 = new Vector3(dir1.x, 0f, -dir1.z);
                    var force2 = force1 - Vector3.Distance(hitPos, ball1pos);
                    DrawTrajectories(hitPos, dir3, force2);
                }
            }
        }
    }

    /// <summary>
    /// Preview for the human shooter (Ball 0). It sweeps a sphere of radius 0.5 along the shot and
    /// draws through traj. Green means the path ends on open table and red is the cue ball's path
    /// to a contact or cushion. The two white rays show where the struck ball and the cue ball head
    /// after contact. Cushion hits recurse with the reflected direction and the power that is left.
    /// </summary>
    public virtual void GameTrajectories(Vector3 ball1pos, Vector3 dir1, float force1)
    {
        Vector3 hitPos;
        Vector3 contactPos;
        hitPos = default;
        contactPos = default;
        if (force1 > 0f && Ball_Spin_3Balls.allstopped)
        {
            RaycastHit[] hits = null;
            // The sweep reaches force plus 0.5. All hits are returned, so the nearest one is
            // chosen by hand.
            hits = Physics.SphereCastAll(ball1pos, 0.5f, dir1, force1 + 0.5f);
            if (hits.Length != 0)
            {
                var hitName = "";
                var nearest = 1000f;
                // Ball 0 and the object named "Losa" are skipped. contactPos mirrors the struck
                // ball's centre through the hit point: centre (5, 0, 0) and hit point (4.5, 0, 0)
                // give (4, 0, 0). For balls of radius 0.5, like the cast sphere, that is where the
                // cue ball's centre sits at contact.
                for (n = 0; n < hits.Length; n++)
                    if (hits[n].distance < nearest && hits[n].transform.name != "Ball 0" &&
                        hits[n].transform.name != "Losa")
                    {
                        hitPos = hits[n].transform.position;
                        hitName = hits[n].transform.name;
                        contactPos = hitPos - 2f * (hitPos - hits[n].point);
                        nearest = hits[n].distance;
                    }

                float slope;
                // If only skipped objects were hit, the straight green path is drawn and nothing
                // else follows, because hitName stays empty.
                if (nearest == 1000f) traj.DrawTsRay(ball1pos, dir1 * force1, Color.green);

                if (hitName.Contains("Ball") && hitName != "Ball 0")
                {
                    hitCount++;
                    // centresDir runs from the cue ball's contact position to the struck ball's
                    // centre. The struck ball's ray scales with the remaining power times
                    // cos(cutAngle), and the cue ball's ray with the remaining power times
                    // -sin(cutAngle) along the perpendicular, so a full hit sends everything to
                    // the struck ball.
                    var centresDir = hitPos - contactPos;
                    var shotAngle = Mathf.Atan2(dir1.x, dir1.z);
                    var centresAngle = Mathf.Atan2(centresDir.x, centresDir.z);
                    var cutAngle = shotAngle - centresAngle;
                    var remainingForce = force1 - (contactPos - ball1pos).magnitude;
                    traj.DrawTsRay(hitPos, centresDir * remainingForce * Mathf.Cos(cutAngle), Color.white);
                    var side =
                        Vector3.Cross(centresDir, new Vector3(0f, 1f, 0f)).normalized;
                    traj.DrawTsRay(contactPos, side * remainingForce * -Mathf.Sin(cutAngle), Color.white);
                    traj.DrawTsRay(ball1pos, contactPos - ball1pos, Color.red);
                }
                else
                {
                    // The cushion walls here sit at ±12.49 and ±5.99, 0.01 inside the limits that
                    // the simulation uses.
                    if (hitName == "Banda2" || hitName == "Banda4")
                    {
                        hitCount++;
                        if (hitName == "Banda2")
                            hitPos.x = -12.49f;
                        else
                            hitPos.x = 12.49f;

                        hitPos.y = ball1pos.y;
                        if (dir1.x == 0f) dir1.x = 0.00000000001f;

                        slope = dir1.z / dir1.x;
                        hitPos.z = ball1pos.z + (hitPos.x - ball1pos.x) * slope;
                        var dir2 = new Vector3(-dir1.x, 0f, dir1.z);
                        var force2 = force1 - Vector3.Distance(hitPos, ball1pos);
                        traj.DrawTsRay(ball1pos, hitPos - ball1pos, Color.red);
                        GameTrajectories(hitPos, dir2, force2);
                    }

                    if (hitName == "Banda1" || hitName == "Banda3")
                    {
                        hitCount = hitCount + 1;
                        if (hitName == "Banda1")
                            hitPos.z = -5.99f;
                        else
                            hitPos.z = 5.99f;

                        hitPos.y = ball1pos.y;
                        if (dir1.z == 0f) dir1.z = 0.00000000001f;

                        slope = dir1.x / dir1.z;
                        hitPos.x = ball1pos.x + (hitPos.z - ball1pos.z) * slope;
                        var dir3 = new Vector3(dir1.x, 0f, -dir1.z);
                        var force2 = force1 - Vector3.Distance(hitPos, ball1pos);
                        traj.DrawTsRay(ball1pos, hitPos - ball1pos, Color.red);
                        GameTrajectories(hitPos, dir3, force2);
                    }
                }
            }
            else
            {
                traj.DrawTsRay(ball1pos, dir1 * force1, Color.green);
            }
        }
    }
}
