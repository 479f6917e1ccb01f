/*
 * Runs a pool table's spin control for one ball, the fifteen-ball rack, the pocket selectors and,
 * in online play, a polling link to a web chat room. Update is the hub: each frame it consumes
 * static one-shot flags set elsewhere, recomputes allstopped and turns drags, keys and the big
 * spin ball into this object's angles. temppos holds the shared rack layout: Awake fills slot 0,
 * InitRack fills slots 1 to 15 and repeatrack puts the balls back onto it. Start launches Beacon,
 * which calls Beam every two seconds to read the opponent's presence and moves.
 */
using Billiards.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Globalization;
using Mirror;

[Serializable]
public class Ball_Spin_Straight : MonoBehaviour
{
    /// <summary>
    /// Static, so every instance and other classes read the same value; Start sets it true and
    /// AllStopped rewrites it every frame.
    /// </summary>
    public static bool allstopped = true;
    /// <summary>
    /// Toggled by the M key or by a second click on this ball; Update tints BallColor yellow while
    /// it is true and white otherwise.
    /// </summary>
    public static bool Masse;
    public Material BallColor;
    /// <summary>
    /// Filled in Start in index order, so Balls[n] is BallN and a ball index read by Beam addresses
    /// the matching ball.
    /// </summary>
    public GameObject[] Balls;
    public GameObject Ball0;
    public GameObject Ball1;
    public GameObject Ball2;
    public GameObject bigSpinBall;
    public GameObject bigSpinDot;
    /// <summary>
    /// Angles from the previous frame, kept so Update can tell when this object's angles were just
    /// reset to zero.
    /// </summary>
    public Vector3 prevRotation;
    /// <summary>
    /// Counts consecutive Beam replies that did not list the opponent; one reply that does list
    /// them sets it back to 0.
    /// </summary>
    private int disconncounter;
    public static bool allin1;
    public static bool allin2;
    /// <summary>
    /// One-shot command read by Update: "Hide" turns the selector renderers off but leaves the
    /// objects active, "Kill" deactivates them; either is cleared to empty after use.
    /// </summary>
    public static string hidepockets = "";
    public static bool newrack;
    public static bool onrack;
    public static int pocketedpocket;
    public static bool pocketson;
    public static int selectedball;
    public static bool selectedin;
    public static int selectedpocket;
    public static bool showpockets;
    public static bool playinitrack;
    public static bool playsound;
    public static Vector3 spinballposition;
    /// <summary>
    /// Rack layout indexed by ball number: slot 0 is the cue ball's position from Awake, slots 1 to
    /// 15 are set by InitRack and reordered by ShuffleRackSlots.
    /// </summary>
    public static Vector3[] temppos;
    public GameObject Ball3;
    public GameObject Ball4;
    public GameObject Ball5;
    public GameObject Ball6;
    public GameObject Ball7;
    public GameObject Ball8;
    public GameObject Ball9;
    public GameObject Ball10;
    public GameObject Ball11;
    public GameObject Ball12;
    public GameObject Ball13;
    public GameObject Ball14;
    public GameObject Ball15;
    public GameObject Selector1;
    public GameObject Selector2;
    public GameObject Selector3;
    public GameObject Selector4;
    public GameObject Selector5;
    public GameObject Selector6;
    public GameObject triangle;
    /// <summary>
    /// Loop counters kept as fields; InitRack and repeatrack both use i, and neither yields inside
    /// its loop, so their uses do not interleave.
    /// </summary>
    private int i;
    private int j;
    /// <summary>
    /// Scratch value for the keyboard rotation in Update, holding one axis after it is moved into
    /// the range -180 to 180.
    /// </summary>
    private float tempxAngles;

    /// <summary>
    /// Walks balls 0 to 15 in order; a ball passes when its height is below 3 or its
    /// Ball_Control_Straight.ballmotion entry is below 0.5. Only if all sixteen pass does the
    /// innermost branch set allstopped true and return. For example ball 4 at height 5 with motion
    /// 0.8 fails both tests, so balls 5 to 15 are not checked and the method falls through to the
    /// false assignment.
    /// </summary>
    public virtual void AllStopped()
    {
        if (((Ball0.transform.position.y < 3f) || (Ball_Control_Straight.ballmotion[0] < 0.5f)))
        {
            if (((Ball1.transform.position.y < 3f) || (Ball_Control_Straight.ballmotion[1] < 0.5f)))
            {
                if (((Ball2.transform.position.y < 3f) || (Ball_Control_Straight.ballmotion[2] < 0.5f)))
                {
                    if (((Ball3.transform.position.y < 3f) || (Ball_Control_Straight.ballmotion[3] < 0.5f)))
                    {
                        if (((Ball4.transform.position.y < 3f) || (Ball_Control_Straight.ballmotion[4] < 0.5f)))
                        {
                            if (((Ball5.transform.position.y < 3f) || (Ball_Control_Straight.ballmotion[5] < 0.5f)))
                            {
                                if (((Ball6.transform.position.y < 3f) || (Ball_Control_Straight.ballmotion[6] < 0.5f)))
                                {
                                    if (((Ball7.transform.position.y < 3f) || (Ball_Control_Straight.ballmotion[7] < 0.5f)))
                                    {
                                        if (((Ball8.transform.position.y < 3f) || (Ball_Control_Straight.ballmotion[8] < 0.5f)))
                                        {
                                            if (((Ball9.transform.position.y < 3f) || (Ball_Control_Straight.ballmotion[9] < 0.5f)))
                                            {
                                                if (((Ball10.transform.position.y < 3f) || (Ball_Control_Straight.ballmotion[10] < 0.5f)))
                                                {
                                                    if (((Ball11.transform.position.y < 3f) || (Ball_Control_Straight.ballmotion[11] < 0.5f)))
                                                    {
                                                        if (((Ball12.transform.position.y < 3f) || (Ball_Control_Straight.ballmotion[12] < 0.5f)))
                                                        {
                                                            if (((Ball13.transform.position.y < 3f) || (Ball_Control_Straight.ballmotion[13] < 0.5f)))
                                                            {
                                                                if (((Ball14.transform.position.y < 3f) || (Ball_Control_Straight.ballmotion[14] < 0.5f)))
                                                                {
                                                                    if (((Ball15.transform.position.y < 3f) || (Ball_Control_Straight.ballmotion[15] < 0.5f)))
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
        // Reached whenever any ball failed its test.
        allstopped = false;
    }

    /// <summary>
    /// Allocates the shared layout and records the cue ball's starting spot; slots 1 to 15 stay at
    /// the zero vector until InitRack runs, so InitRack has to come before a repeatrack call places
    /// the balls.
    /// </summary>
    public virtual void Awake()
    {
        temppos = new Vector3[16];
        temppos[0] = Ball0.transform.position;
    }

    /// <summary>
    /// Shuffles balls 1 to 15 among the spots they currently occupy and leaves that new layout in
    /// temppos for later re-racks.
    /// </summary>
    public virtual void InitRack()
    {
        // tempnum[1..15] becomes a random permutation of 1 to 15; index 0 is unused.
        int[] tempnum = new int[16];
        for (i = 1; (i <= 15); (i)++)
        {
            // Random.Range with int arguments excludes the upper bound, so each draw is 1 to 15.
            tempnum[i] = UnityEngine.Random.Range(1, 16);
            bool repeatmark = true;
            // Redraws until the value differs from every earlier tempnum entry, so each number
            // appears once; the last entries can take many draws as fewer values remain free.
            while (repeatmark)
            {
                repeatmark = false;
                tempnum[i] = UnityEngine.Random.Range(1, 16);
                if ((i > 1))
                {
                    for (j = 1; (j <= (i - 1)); (j)++)
                    {
                        if (((tempnum[i] == tempnum[j]) && (i != j)))
                        {
                            repeatmark = true;
                        }
                    }
                }
            }
        }
        // Ball i's current position is stored at slot tempnum[i]. If tempnum[1] is 7, Ball1's old
        // spot lands in temppos[7], and the block below then moves Ball7 there.
        temppos[tempnum[1]] = Ball1.transform.position;
        temppos[tempnum[2]] = Ball2.transform.position;
        temppos[tempnum[3]] = Ball3.transform.position;
        temppos[tempnum[4]] = Ball4.transform.position;
        temppos[tempnum[5]] = Ball5.transform.position;
        temppos[tempnum[6]] = Ball6.transform.position;
        temppos[tempnum[7]] = Ball7.transform.position;
        temppos[tempnum[8]] = Ball8.transform.position;
        temppos[tempnum[9]] = Ball9.transform.position;
        temppos[tempnum[10]] = Ball10.transform.position;
        temppos[tempnum[11]] = Ball11.transform.position;
        temppos[tempnum[12]] = Ball12.transform.position;
        temppos[tempnum[13]] = Ball13.transform.position;
        temppos[tempnum[14]] = Ball14.transform.position;
        temppos[tempnum[15]] = Ball15.transform.position;
        // Each ball now takes the slot matching its own number; since tempnum is a permutation,
        // every slot 1 to 15 was written above.
        Ball1.transform.position = temppos[1];
        Ball2.transform.position = temppos[2];
        Ball3.transform.position = temppos[3];
        Ball4.transform.position = temppos[4];
        Ball5.transform.position = temppos[5];
        Ball6.transform.position = temppos[6];
        Ball7.transform.position = temppos[7];
        Ball8.transform.position = temppos[8];
        Ball9.transform.position = temppos[9];
        Ball10.transform.position = temppos[10];
        Ball11.transform.position = temppos[11];
        Ball12.transform.position = temppos[12];
        Ball13.transform.position = temppos[13];
        Ball14.transform.position = temppos[14];
        Ball15.transform.position = temppos[15];
    }

    /// <summary>
    /// Only while all balls are stopped, the mouse offset in pixels from this object's screen
    /// position sets its yaw and pitch directly, one degree per pixel.
    /// </summary>
    public virtual void OnMouseDrag()
    {
        float tx = 0f;
        float ty = 0f;
        if (allstopped == true)
        {
            // Viewport coordinates run 0 to 1, so multiplying by the screen size gives this
            // object's pixel position.
            spinballposition = Camera.main.WorldToViewportPoint(transform.position);
            tx = (Input.mousePosition.x - (Screen.width * spinballposition.x));
            ty = (Input.mousePosition.y - (Screen.height * spinballposition.y));
            Vector2 temp = new Vector2(tx, ty);
            // Offsets longer than 60 pixels are scaled back onto a 60 pixel circle, which caps
            // each angle at 60 degrees. For example an offset of (80, 60) has length 100 and
            // becomes (48, 36).
            if ((temp.magnitude > 60f))
            {
                temp = new Vector2(tx, ty);
                Vector2 tempv = (temp.normalized * 60f);
                tx = tempv.x;
                ty = tempv.y;
            }
            // The horizontal offset is negated into the y angle and the vertical offset goes
            // straight into the x angle, so the (48, 36) example gives y = -48 and x = 36.
            float tempx = -tx;
            Vector3 tempVec = transform.localEulerAngles;
            tempVec.y = tempx;
            transform.localEulerAngles = tempVec;
            float tempz = ty;
            Vector3 tempVec1 = transform.localEulerAngles;
            tempVec1.x = tempz;
            transform.localEulerAngles = tempVec1;
        }
    }

    /// <summary>
    /// Puts the balls back onto temppos after a short triangle display. With notifyRemote true in a
    /// logged-in online game, the layout is shuffled first and sent at the end so both sides get
    /// the same rack; with false the stored layout is used as is and nothing is sent.
    /// </summary>
    public virtual IEnumerator repeatrack(bool notifyRemote = true)
    {
        if (notifyRemote && UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
        {
            ShuffleRackSlots();
        }
        triangle.SetActive(true);
        // Sets only an angular velocity on the cue ball; its linear velocity is not touched here.
        Ball0.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0.8f);
        // Keeps the triangle visible for 0.1 seconds before the balls move.
        yield return new WaitForSeconds(0.1f);
        triangle.SetActive(false);
        // The cue ball returns to its Awake position only when onrack is set; otherwise it stays
        // where it is.
        if (onrack)
        {
            Ball0.transform.position = temppos[0];
        }
        Ball1.transform.position = temppos[1];
        Ball2.transform.position = temppos[2];
        Ball3.transform.position = temppos[3];
        Ball4.transform.position = temppos[4];
        Ball5.transform.position = temppos[5];
        Ball6.transform.position = temppos[6];
        Ball7.transform.position = temppos[7];
        Ball8.transform.position = temppos[8];
        Ball9.transform.position = temppos[9];
        Ball10.transform.position = temppos[10];
        Ball11.transform.position = temppos[11];
        Ball12.transform.position = temppos[12];
        Ball13.transform.position = temppos[13];
        Ball14.transform.position = temppos[14];
        Ball15.transform.position = temppos[15];
        // Velocities of balls 1 to 15 are cleared so the physics engine does not carry old motion
        // into the new rack positions.
        Ball1.transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
        Ball1.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
        Ball2.transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
        Ball2.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
        Ball3.transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
        Ball3.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
        Ball4.transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
        Ball4.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
        Ball5.transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
        Ball5.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
        Ball6.transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
        Ball6.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
        Ball7.transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
        Ball7.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
        Ball8.transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
        Ball8.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
        Ball9.transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
        Ball9.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
        Ball10.transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
        Ball10.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
        Ball11.transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
        Ball11.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
        Ball12.transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
        Ball12.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
        Ball13.transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
        Ball13.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
        Ball14.transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
        Ball14.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
        Ball15.transform.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 0f);
        Ball15.transform.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 0f, 0f);
        // Clears pocketed for balls 1 to 15; slot 0 keeps its value.
        for (i = 1; (i < 16); (i)++)
        {
            Ball_Control_Straight.pocketed[i] = false;
        }

        if (notifyRemote && UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
        {
            // Sends the whole layout, slot 0 included, and the onrack flag once the local
            // placement is done.
            BilliardsStraightPoseSync.SendRemoteUnPocket(temppos, onrack);
        }
    }

    /// <summary>
    /// Fisher–Yates over slots 1–15 (cue ball index 0 unchanged).
    /// </summary>
    public virtual void ShuffleRackSlots()
    {
        // Returns without change when temppos was never allocated or has fewer than 16 slots.
        if (temppos == null || temppos.Length < 16)
        {
            return;
        }
        // Walks k from 15 down to 2, swapping slot k with a random slot n in 1 to k, since Range's
        // upper bound k + 1 is exclusive. For k = 15, n is any of 1 to 15; slot 1 needs no pass of
        // its own because earlier swaps already settled it.
        for (int k = 15; k > 1; k--)
        {
            int n = UnityEngine.Random.Range(1, k + 1);
            Vector3 t = temppos[k];
            temppos[k] = temppos[n];
            temppos[n] = t;
        }
    }

    /// <summary>
    /// Builds Balls and resets the per-game flags. The RESTART branch also clears shot and rack
    /// flags and starts room polling, but only for a logged-in online game that is not a dedicated
    /// server or about to become one.
    /// </summary>
    public virtual void Start()
    {
        Balls = (new GameObject[] { Ball0, Ball1, Ball2, Ball3, Ball4, Ball5, Ball6, Ball7, Ball8, Ball9, Ball10, Ball11, Ball12, Ball13, Ball14, Ball15 });
        if ((UINavigation.gamestate == "RESTART"))
        {
            Masse = false;
            allin1 = false;
            allin2 = false;
            selectedin = false;
            newrack = false;
            onrack = false;
            if ((UISettings.selectionMode == 2) && GUIQuabetix.loggedin
                && !BilliardsNetworkBootstrap.RunningAsDedicatedServer
                && !BilliardsNetworkBootstrap.DedicatedServerPending)
            {
                StartCoroutine(Beacon());
            }
        }
        // These resets run on every Start: all balls count as stopped, the six pocket selectors
        // are hidden and no pocket or ball is selected.
        allstopped = true;
        Selector1.SetActive(false);
        Selector2.SetActive(false);
        Selector3.SetActive(false);
        Selector4.SetActive(false);
        Selector5.SetActive(false);
        Selector6.SetActive(false);
        showpockets = false;
        hidepockets = "";
        selectedpocket = 0;
        pocketson = false;
        pocketedpocket = 0;
        selectedball = 0;
        playsound = false;
        triangle.SetActive(false);
    }

    /// <summary>
    /// Works per frame in this order: one-shot rack and sound flags, the stop check, keyboard
    /// rotation, a click on this ball, syncing with the big spin ball, the masse tint and the
    /// pocket selector commands.
    /// </summary>
    public virtual void Update()
    {
        // playinitrack is a one-shot request; clearing it right after InitRack keeps the rack from
        // being reshuffled every frame.
        if (playinitrack)
        {
            InitRack();
            playinitrack = false;
            
            // In online play the counter is reset only on the local player's own turn.
            if ((UISettings.selectionMode == 2) && (GUIQuabetix.loggedin) && (UISettings.myturn == UINavigation.currentplayer))
            {
                Ball_Control_Straight.initrackcounter = 0;
            }
        }
        // Runs before the click and big spin ball checks below so they use this frame's stop
        // state.
        AllStopped();
        if (newrack)
        {
            // repeatrack(true) shuffles and sends the layout in online play; newrack is cleared at
            // once because the coroutine itself continues over later frames.
            StartCoroutine(repeatrack(true));
            newrack = false;
        }
        if (playsound)
        {
            // Volume is read from UISettings each time, so a change takes effect on the next
            // sound.
            GetComponent<AudioSource>().volume = UISettings.volumeFX;
            GetComponent<AudioSource>().Play();
            playsound = false;
        }
        // Shift or Alt with an arrow key turns this object by one degree per frame, limited to -60
        // to 60 degrees on each axis. Down and up change the x angle, right and left the y angle;
        // right lowers y, matching the negated horizontal offset in OnMouseDrag.
        if ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
        {
            if (Input.GetKey("down"))
            {
                // Unity reports Euler angles in 0 to 360, so values above 180 are moved down by
                // 360. For example 355 becomes -5, the new angle is -6, and Unity reports it back
                // as 354 next frame.
                tempxAngles = transform.localEulerAngles.x;
                if (tempxAngles > 180f)
                {
                    tempxAngles -= 360f;
                }
                Vector3 tempVec = transform.localEulerAngles;
                tempVec.x = (tempxAngles - 1f);
                transform.localEulerAngles = tempVec;
                // The limit is checked on the new value; -61 is replaced with exactly -60.
                if (((tempxAngles - 1f) < -60f))
                {
                    Vector3 TV = transform.localEulerAngles;
                    TV.x = -60;
                    transform.localEulerAngles = TV;
                }
            }
        }
        if ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
        {
            if (Input.GetKey("up"))
            {
                tempxAngles = transform.localEulerAngles.x;
                if (tempxAngles > 180f)
                {
                    tempxAngles -= 360f;
                }
                Vector3 tempVec = transform.localEulerAngles;
                tempVec.x = (tempxAngles + 1f);
                transform.localEulerAngles = tempVec;
                // Anything above 60 is set to exactly 60.
                if (((tempxAngles + 1f) > 60f))
                {
                    Vector3 TV2 = transform.localEulerAngles;
                    TV2.x = 60;
                    transform.localEulerAngles = TV2;
                }
            }
        }
        if ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
        {
            if (Input.GetKey("right"))
            {
                // Same unwrapping as for x, applied to the y angle.
                tempxAngles = transform.localEulerAngles.y;
                if (tempxAngles > 180)
                {
                    tempxAngles -= 360;
                }
                Vector3 tempVec = transform.localEulerAngles;
                tempVec.y = (tempxAngles - 1);
                transform.localEulerAngles = tempVec;
                if (((tempxAngles - 1) < -60))
                {
                    Vector3 TV3 = transform.localEulerAngles;
                    TV3.y = -60;
                    transform.localEulerAngles = TV3;
                }
            }
        }
        if ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
        {
            if (Input.GetKey("left"))
            {
                tempxAngles = transform.localEulerAngles.y;
                if (tempxAngles > 180f)
                {
                    tempxAngles -= 360f;
                }
                Vector3 tempVec = transform.localEulerAngles;
                tempVec.y = (tempxAngles + 1);
                transform.localEulerAngles = tempVec;
                if (((tempxAngles + 1f) > 60f))
                {
                    Vector3 TV4 = transform.localEulerAngles;
                    TV4.y = 60;
                    transform.localEulerAngles = TV4;
                }
            }
        }
        // A press counts when fewer than two touches are active and the click lands within 0.2
        // world units of this object, measured by touchDistance on a plane through it.
        if (((Input.GetMouseButtonDown(0) == true) && (Input.touchCount < 2) && (touchDistance(Input.mousePosition, transform.position) < 0.2f)))
        {
            // Offline modes always accept the click; online mode accepts it only on the local
            // player's turn.
            if (((UISettings.selectionMode < 2) || ((UISettings.selectionMode == 2) && (UISettings.myturn == UINavigation.currentplayer))))
            {
                // The first click opens the big spin ball and its dot and locks camera rotation; a
                // later click while it is open, or while the cue ball is grabbed, toggles Masse
                // instead.
                if (((bigSpinBall.activeSelf == false) && (CameraControl.whitegrabbed == false)))
                {
                    bigSpinBall.SetActive(true);
                    bigSpinDot.SetActive(true);
                    CameraControl.cameraRotable = false;
                }
                else
                {
                    Masse = !Masse;
                }
            }
        }
        // The big spin ball is closed whenever any ball is moving; the dot is left as it is.
        if ((allstopped == false))
        {
            bigSpinBall.SetActive(false);
        }
        // While open, the big spin ball's angles drive this object's angles, overriding any
        // keyboard change made above in the same frame.
        if ((bigSpinBall.activeSelf == true))
        {
            transform.localEulerAngles = bigSpinBall.transform.localEulerAngles;
        }
        // If this object's angles just went from nonzero to exactly zero, the reset is copied to
        // the big spin ball so the two stay in step; this has to be checked before prevRotation is
        // overwritten.
        if (((prevRotation != new Vector3(0f, 0f, 0f)) && (transform.localEulerAngles == new Vector3(0f, 0f, 0f))))
        {
            bigSpinBall.transform.localEulerAngles = new Vector3(0f, 0f, 0f);
        }
        prevRotation = transform.localEulerAngles;
        // The M key toggles Masse only while the chat is hidden, so typing in chat does not change
        // it.
        if (Input.GetKeyDown("m"))
        {
            if ((UINavigation.showchat == false))
            {
                Masse = !Masse;
            }
        }
        if ((Masse == true))
        {
            // BallColor is a material reference, so the tint shows on every renderer that uses
            // this material.
            BallColor.SetColor("_Color", new Color(0.7f, 0.7f, 0.1f, 1f));
        }
        else
        {
            BallColor.SetColor("_Color", new Color(1f, 1f, 1f, 1f));
        }
        // showpockets is one-shot: the selectors are activated once and pocketson records that
        // they are shown.
        if ((showpockets == true))
        {
            Selector1.SetActive(true);
            Selector2.SetActive(true);
            Selector3.SetActive(true);
            Selector4.SetActive(true);
            Selector5.SetActive(true);
            Selector6.SetActive(true);
            showpockets = false;
            pocketson = true;
        }
        if ((hidepockets == "Hide"))
        {
            Selector1.GetComponent<Renderer>().enabled = false;
            Selector2.GetComponent<Renderer>().enabled = false;
            Selector3.GetComponent<Renderer>().enabled = false;
            Selector4.GetComponent<Renderer>().enabled = false;
            Selector5.GetComponent<Renderer>().enabled = false;
            Selector6.GetComponent<Renderer>().enabled = false;
            hidepockets = "";
        }
        // Kill deactivates the selectors and turns their renderers back on, so the next
        // showpockets makes them visible again even after a Hide.
        if ((hidepockets == "Kill"))
        {
            Selector1.SetActive(false);
            Selector2.SetActive(false);
            Selector3.SetActive(false);
            Selector4.SetActive(false);
            Selector5.SetActive(false);
            Selector6.SetActive(false);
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
    /// Projects a screen point onto a plane through objectPos whose normal points from the world
    /// origin toward the camera, returning the hit point, or Vector3.zero when the ray does not hit
    /// that plane.
    /// </summary>
    public virtual Vector3 touchPosition(Vector3 touchPos, Vector3 objectPos)
    {
        Ray touched = Camera.main.ScreenPointToRay(touchPos);
        // The camera position divided by its own length is the plane's unit normal.
        Plane aimedplane = new Plane(Camera.main.gameObject.transform.position / Camera.main.gameObject.transform.position.magnitude, objectPos);
        float distance = 0f;
        Vector3 aimedplanepoint = Vector3.zero;
        // Raycast is false when the ray runs parallel to the plane or the plane lies behind the
        // ray's origin.
        if (aimedplane.Raycast(touched, out distance))
        {
            aimedplanepoint = touched.GetPoint(distance);
        }
        return aimedplanepoint;
    }

    /// <summary>
    /// Distance in world units between the object and the projected touch point. On a miss
    /// touchPosition returns Vector3.zero, so the result is then the object's distance from the
    /// world origin.
    /// </summary>
    public virtual float touchDistance(Vector3 touchPos, Vector3 objectPos)
    {
        Vector3 touchPoint = touchPosition(touchPos, objectPos);
        return (objectPos - touchPoint).magnitude;
    }

    /// <summary>
    /// Each loop waits for its Beam, so the next poll sends the last id that this one read. The loop
    /// ends once the player is logged out.
    /// </summary>
    public virtual IEnumerator Beacon()
    {
        // Exits at once on a dedicated server; the while condition repeats these checks, so
        // polling also stops if that state begins later or the player logs out.
        if (BilliardsNetworkBootstrap.RunningAsDedicatedServer || BilliardsNetworkBootstrap.DedicatedServerPending)
        {
            yield break;
        }
        while (GUIQuabetix.loggedin && !BilliardsNetworkBootstrap.RunningAsDedicatedServer && !BilliardsNetworkBootstrap.DedicatedServerPending)
        {
            // Beam finishes before the two second pause starts, so polls never overlap and
            // successive polls are at least two seconds apart.
            yield return StartCoroutine(Beam());
            yield return new WaitForSeconds(2f);
        }
    }

    /// <summary>
    /// Posts one poll to the room, then parses the reply. A failed request only appends a warning
    /// to the chat log; a successful one updates GUIQuabetix.lastID, counts missed sightings of the
    /// opponent and applies ball, pocket, stop and chat messages sent by that opponent to the local
    /// player.
    /// </summary>
    public virtual IEnumerator Beam()
    {
        WWWForm form = new WWWForm();
        // SendMsg posts these same five fields and adds the chat line.
        form.AddField("ajx_user", GUIQuabetix.userid);
        form.AddField("ajx_name", ((GUIQuabetix.status + GUIQuabetix.username)));
        form.AddField("ajx_last", GUIQuabetix.lastID);
        form.AddField("ajx_zone", 0);
        form.AddField("rnd", 36843314);

        UnityWebRequest hs_get = UnityWebRequest.Post(((GUIQuabetix.servername + "aroom.php")), form);
        yield return hs_get.SendWebRequest();
        if (hs_get.result == UnityWebRequest.Result.ConnectionError || hs_get.result == UnityWebRequest.Result.ProtocolError)
        {
            UINavigation.chatLog = ((UINavigation.chatLog + ("" + ("\nGame Room Error: " + hs_get.error))));
            UINavigation.chatLog = UINavigation.chatLog + ("" + ("\nYou may experience problems"));
            // Together with Beacon's own pause, this spaces polls about four seconds apart after
            // an error.
            yield return new WaitForSeconds(2f);
        }
        else
        {
            string reply;
            reply = hs_get.downloadHandler.text;
            // The reply is split on '^' as lastID ^ messages ^ users. IndexOf returning -1
            // on a reply without '^' makes Substring throw, and that ends this Beam coroutine.
            GUIQuabetix.lastID = reply.Substring(0, reply.IndexOf("^"));
            reply = reply.Substring((reply.IndexOf("^") + 1));
            // A '|' is appended to both sections so the last entry is terminated like the others.
            string messageList = (((reply.Substring(0, reply.IndexOf("^"))) + "|"));
            reply = (((reply.Substring((reply.IndexOf("^") + 1))) + "|"));
            List<string> users = new List<string>();
            // The length test tolerates an extra trailing '|': for a users section "a#bob*1|" the
            // appended bar gives "a#bob*1||", one record is read and the leftover "|" ends the
            // loop.
            while ((reply.Length > 1))
            {
                // Records are split up to '*' and ended by '|'. Any record whose text before '*'
                // contains "quabetix" in any case is dropped from the user list.
                if ((reply.Substring(0, reply.IndexOf("*")).ToLower().IndexOf("quabetix") < 0))
                {
                    users.Add(reply.Substring(0, reply.IndexOf("*")));
                }
                reply = reply.Substring((reply.IndexOf("|") + 1));
            }
            // oppMark turns true when any kept record's name part equals GUIQuabetix.opponent.
            bool oppMark = false;
            if ((users.Count > 0))
            {
                // userStatuses is filled but only userNames is compared.
                string[] userNames = new string[users.Count];
                string[] userStatuses = new string[users.Count];
                for (int m = 0; (m < users.Count); m++)
                {
                    string userEntry = users[m];
                    // Each kept record splits at its first '#' into a status part and the rest.
                    // The opponent only counts as present when that rest is exactly
                    // GUIQuabetix.opponent.
                    userStatuses[m] = userEntry.Substring(0, userEntry.IndexOf("#"));
                    userNames[m] = userEntry.Substring((userEntry.IndexOf("#") + 1));
                    if ((GUIQuabetix.opponent == userNames[m]))
                    {
                        oppMark = true;
                    }
                }
            }
            // Counts misses; on the eleventh poll in a row without the opponent the game is torn
            // down. With Beacon's two second pause that takes at least about 22 seconds of
            // absence.
            if ((oppMark == false))
            {  
                disconncounter++;
                if ((disconncounter > 10))
                {
                    disconncounter = 0;
                    UINavigation.chatLog = ((UINavigation.chatLog + ("" + ("\n" + (GUIQuabetix.opponent + " is not online. Disconnecting..."))))); 
                    UINavigation.showchat = true;
                    yield return new WaitForSeconds(2f);
                    // Logout runs as its own coroutine and is not waited for, so the mode reset
                    // and network stop below happen while its request is still in flight; Logout
                    // later clears loggedin, which ends Beacon.
                    StartCoroutine(Logout());
                    UINavigation.showchat = false;
                    UISettings.selectionMode = 0;
                    // Stops Mirror only when it is running and this is not a dedicated server; a
                    // host stops both server and client, otherwise only the client is stopped.
                    if ((NetworkManager.singleton != null) && (NetworkServer.active || NetworkClient.active)
                        && !BilliardsNetworkBootstrap.RunningAsDedicatedServer && !BilliardsNetworkBootstrap.DedicatedServerPending)
                    {
                        if (NetworkServer.active)
                        {
                            NetworkManager.singleton.StopHost();
                        } else {
                            NetworkManager.singleton.StopClient();
                        }
                    }
                }
            }
            else
            {
                // One sighting resets the count, so only consecutive misses add up.
                disconncounter = 0;
            }
            while ((messageList.Length > 1))
            {
                // Each message entry is read as name * text#playerName * payload |, and each field
                // is cut off in turn. An entry that doesn't match this shape makes IndexOf return
                // -1 and Substring throw.
                string wholename = messageList.Substring(0, messageList.IndexOf("*"));
                messageList = messageList.Substring((messageList.IndexOf("*") + 1));
                string playerName = messageList.Substring((messageList.IndexOf("#") + 1), ((messageList.IndexOf("*") - messageList.IndexOf("#")) - 1));
                messageList = messageList.Substring((messageList.IndexOf("*") + 1));
                string payload = messageList.Substring(0, messageList.IndexOf("|"));
                messageList = messageList.Substring((messageList.IndexOf("|") + 1));
                // Splits the payload on single spaces, so a space inside a player name shifts
                // every later token position.
                string[] msgpayload = payload.Split(" "[0]);
                // Each check below is a separate if requiring the sender to be the opponent and
                // the payload to contain the phrase naming the opponent as sender and the local
                // user as receiver.
                if (((playerName == GUIQuabetix.opponent) 
                    && (payload.IndexOf((("Ball position from " + (GUIQuabetix.opponent + (" to " + GUIQuabetix.username))))) > -1)))
                {
                    int ballIndex;
                    float px, py, pz, rx, ry, rz, rw;
                    // Requires at least 17 tokens: token 7 is the ball index, 0 to 15 for the
                    // sixteen Balls, tokens 9 to 11 the position and 13 to 16 the rotation as x,
                    // y, z, w. Floats parse with the invariant culture, so '.' is the decimal mark
                    // on every locale; any failed parse skips the message.
                    if ((msgpayload.Length > 16) && int.TryParse(msgpayload[7], out ballIndex)
                        && (ballIndex >= 0) && (ballIndex < Balls.Length)
                        && float.TryParse(msgpayload[9], NumberStyles.Float, CultureInfo.InvariantCulture, out px) && float.TryParse(msgpayload[10], NumberStyles.Float, CultureInfo.InvariantCulture, out py) && float.TryParse(msgpayload[11], NumberStyles.Float, CultureInfo.InvariantCulture, out pz)
                        && float.TryParse(msgpayload[13], NumberStyles.Float, CultureInfo.InvariantCulture, out rx) && float.TryParse(msgpayload[14], NumberStyles.Float, CultureInfo.InvariantCulture, out ry) && float.TryParse(msgpayload[15], NumberStyles.Float, CultureInfo.InvariantCulture, out rz) && float.TryParse(msgpayload[16], NumberStyles.Float, CultureInfo.InvariantCulture, out rw))
                    {
                        Balls[ballIndex].transform.position = new Vector3(px, py, pz);
                        Balls[ballIndex].transform.rotation = new Quaternion(rx, ry, rz, rw);
                    }
                }
                if (((playerName == GUIQuabetix.opponent) 
                    && (payload.IndexOf((("Stop Game from " + (GUIQuabetix.opponent + (" to " + GUIQuabetix.username))))) > -1)))
                {           
                    // Runs the same teardown as the absence check above and also sets
                    // messagenabler false. The two second wait pauses this loop, so later messages
                    // in the same reply are handled after it.
                    UINavigation.chatLog = ((UINavigation.chatLog + ("" + ("\n" + (("Game terminated by " + (GUIQuabetix.opponent + "" + ("\n" + "Disconnecting...")))))))); 
                    UINavigation.messagenabler = false;
                    UINavigation.showchat = true;
                    yield return new WaitForSeconds(2f);
                    StartCoroutine(Logout());
                    UINavigation.showchat = false;
                    UISettings.selectionMode = 0;
                    if ((NetworkManager.singleton != null) && (NetworkServer.active || NetworkClient.active)
                        && !BilliardsNetworkBootstrap.RunningAsDedicatedServer && !BilliardsNetworkBootstrap.DedicatedServerPending)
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
                if (((playerName == GUIQuabetix.opponent) 
                    && (payload.IndexOf((("Ball selection from " + (GUIQuabetix.opponent + (" to " + GUIQuabetix.username))))) > -1)))
                {
                    int remoteBall;
                    if ((msgpayload.Length > 7) && int.TryParse(msgpayload[7], out remoteBall))
                    {
                        // Only the number is handed over; its range is not checked here.
                        Ball_Control_Straight.remoteselection = remoteBall;
                    }
                }
                if (((playerName == GUIQuabetix.opponent) 
                    && (payload.IndexOf((("Pocket selection from " + (GUIQuabetix.opponent + (" to " + GUIQuabetix.username))))) > -1)))
                {
                    int remotePocket;
                    if ((msgpayload.Length > 7) && int.TryParse(msgpayload[7], out remotePocket))
                    {
                        Pocket_Selector.remoteselection = remotePocket;
                    }
                }
                if (((playerName == GUIQuabetix.opponent) 
                    && (payload.IndexOf((("Send Message from " + (GUIQuabetix.opponent + (" to " + GUIQuabetix.username))))) > -1)))
                {
                    // The opponent's name is padded with eight spaces and cut to eight characters,
                    // so "Al" shows as "Al" plus six spaces and longer names are truncated. The
                    // text after the payload's first ':' follows; without a ':', IndexOf gives -1
                    // and the whole payload is shown.
                    UINavigation.chatLog = ((UINavigation.chatLog + (""
                        + (("\n" + (((GUIQuabetix.opponent + "        ").Substring(0, 8) + (": " + payload.Substring((payload.IndexOf(":") + 1)))))))))); 
                }
            }
        } 
        // Releases the request's native resources once its reply has been handled.
        hs_get.Dispose();
    }

    /// <summary>
    /// Requests the login script with the username, then clears disabled and loggedin whatever the
    /// result, so a failed request still ends the session locally and stops Beacon.
    /// </summary>
    public virtual IEnumerator Logout()
    {
        // EscapeDataString keeps spaces and symbols in the name from breaking the query string.
        UnityWebRequest hs_out = UnityWebRequest.Get((GUIQuabetix.servername + "login.php?blab_name=" + Uri.EscapeDataString(GUIQuabetix.username)));
        yield return hs_out.SendWebRequest();
        if (hs_out.result == UnityWebRequest.Result.ConnectionError || hs_out.result == UnityWebRequest.Result.ProtocolError)
        {
            print(("Error: " + hs_out.error));
        }
        hs_out.Dispose();
        UISettings.disabled = false;
        GUIQuabetix.loggedin = false;
    }

    /// <summary>
    /// Posts one chat line with the same identity and lastID fields as Beam. The reply body is not
    /// read, so lastID is not advanced here, and a failure only appends a warning to the chat log.
    /// </summary>
    public virtual IEnumerator SendMsg(string msg)
    {
        WWWForm form = new WWWForm();
        form.AddField("ajx_user", GUIQuabetix.userid);
        form.AddField("ajx_name", ((GUIQuabetix.status + GUIQuabetix.username)));
        form.AddField("ajx_last", GUIQuabetix.lastID);
        form.AddField("ajx_zone", 0);
        form.AddField("rnd", 36843314);
        form.AddField("ajx_line", msg);
        form.AddField("ajx_lbiu", "000");
        form.AddField("ajx_lclr", 0);

        UnityWebRequest hs_send = UnityWebRequest.Post((GUIQuabetix.servername + "aroom.php"), form);
        yield return hs_send.SendWebRequest();
        if (hs_send.result == UnityWebRequest.Result.ConnectionError || hs_send.result == UnityWebRequest.Result.ProtocolError)
        {
            UINavigation.chatLog = ((UINavigation.chatLog + ("" + ("\nMessage Error: " + hs_send.error))));
        }
        hs_send.Dispose();
    }
}
