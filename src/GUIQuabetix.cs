/*
 * Runs the online lobby of a billiards game over HTTP: it logs a player into a web chat room,
 * polls that room for players and messages, and negotiates an invitation between two players that
 * ends with the game scene loaded and BilliardsLanMatch set up as host or client. Login checks
 * that the name is free, registers it and starts Beacon, which calls Beam every two seconds while
 * the Settings scene is loaded. Beam rebuilds the player list and reads invitation messages, which
 * are plain text lines starting with protocol and posted through SendMsg. Invite starts the
 * exchange on the inviting side and AcceptInvitationAndGotoPlay on the invited side. The inviter
 * then runs Gotoplay(1), and the invitee runs Gotoplay(2), which waits for a "Server ready"
 * message that sets serverAddress and serverready. State is shared through static fields, and
 * FadeMessage clears errorstring four seconds after an error is shown.
 */
using Billiards.Networking;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine.Networking;

/// <summary>
/// Scene component whose static fields hold the lobby state; Awake assigns instance, so static
/// access reaches whichever component woke last.
/// </summary>
[System.Serializable]
public class GUIQuabetix : MonoBehaviour
{
    public static string username = "";
    public static string password = "";
    public static string userid = "";
    /// <summary>
    /// Id of the last room message seen. It is sent as ajx_last by Beam and SendMsg and replaced by
    /// the first ^-delimited field of each Beam response.
    /// </summary>
    public static string lastID = "0";
    /// <summary>
    /// Name of the player whose invitation we received; empty means none is pending. Several Beam
    /// branches only act when both this and invited are empty.
    /// </summary>
    public static string invitedby = "";
    /// <summary>
    /// Name of the player we invited; empty means we have no outgoing invitation.
    /// </summary>
    public static string invited = "";
    /// <summary>
    /// Prefix written before username in ajx_name, either "available#" or "playing#". Room entries
    /// are split at their first # into status and name.
    /// </summary>
    public static string status = "";
    /// <summary>
    /// Base URL for every room endpoint; FetchMirrorServer resolves "../Billiards/mirrorserver.txt"
    /// relative to it.
    /// </summary>
    public static string servername = "https://www.billiards-host.example/BilliardsRoom/";
    /// <summary>
    /// Only its Length is used here, to bound the game index read from an incoming invitation to 0
    /// through 4.
    /// </summary>
    public static string[] Games = {"9Ball", "8Ball", "3Balls", "Straight", "Snooker"};
    /// <summary>
    /// Three-character prefix of invitation messages. Beam compares the first three characters of
    /// each message with it to detect a different version, so its length must stay three.
    /// </summary>
    public static string protocol = "004";

    public static bool loggedin;
    /// <summary>
    /// Parallel to statuslist: Beam fills both arrays at the same index, and the entry for our own
    /// name gets status "me".
    /// </summary>
    public static string[] friendslist;
    public static string[] statuslist;
    /// <summary>
    /// Index used by Invite into both friendslist and statuslist, so it must be lower than their
    /// length.
    /// </summary>
    public static int selectfriend;
    public static int prevSelectfriend;
    public static string opponent = "";
    public static string gameID = "";

    public static Vector2 scrollViewVector = Vector2.zero;
    public static string errorstring = "";
    public static string pendingerror = "";
    public static string msgstring = "";
    public GUIStyle listStyle;
    public GUIStyle listStyleCopy;

    /// <summary>
    /// Game index from the last well-formed incoming invitation; Gotoplay(2) copies it into
    /// UISettings.selectionGame.
    /// </summary>
    public static int tempgame;
    /// <summary>
    /// Target count from the same invitation; it is applied only for games 2 and 3.
    /// </summary>
    private int tempcount;
    private bool connected;
    public float leaveTime;
    /// <summary>
    /// Number of consecutive Beam polls in which the invited player was missing from the list. On
    /// the fourth miss the invitation is dropped.
    /// </summary>
    private int disconncounter;
    public static int prevmode;
    /// <summary>
    /// True on the inviting (host) side and false on the invited side once Gotoplay has run.
    /// </summary>
    public static bool server = true;

    public GUISkin skinrest;

    /// <summary>
    /// The sender fields hold the addresses, mask and NAT flag parsed from the last well-formed
    /// incoming invitation.
    /// </summary>
    private string senderpubip = "";
    private string senderlocip = "";
    private string sendermask = "";
    private bool sendernat;
    private string myPubIP;
    private string myLocIP;
    private string mySubnet = "";
    /// <summary>
    /// Set when an acceptance shows the same public IP and the same subnet as ours; Gotoplay(1)
    /// uses it to choose between a LAN host and the dedicated server.
    /// </summary>
    private bool lanMatch;

    private int serverPort = 25002;
    private string connectionError = "";

    public static bool doneTesting = false;
    public static bool allTests = false;
    public static bool hidesome = false;
    /// <summary>
    /// Set by Beam when a "Server ready" message addressed to us arrives; Gotoplay(2) polls it.
    /// </summary>
    private bool serverready;
    public static bool connectedtoserver;
    private bool serverinitialized;

    public GUIStyle titleStyleRed;
    public GUIStyle titleStyleBlue;

    /// <summary>
    /// One-shot flags: Update resets each of them on the next frame, and closeBox also calls
    /// BilliardsNet.SendCloseBox.
    /// </summary>
    public static bool restartGame = false;
    public static bool closeBox = false;

    /// <summary>
    /// Start sets this true; Invite encodes it as natstatus "N", otherwise "D".
    /// </summary>
    private bool useNAT;
    private bool usePRX = false;
    /// <summary>
    /// Connect address taken from the first word of a "Server ready" message; Login clears it.
    /// </summary>
    private string serverAddress;

    public static GUIQuabetix instance;

    public virtual void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Resets connection and invitation state whenever the component starts. The friend arrays
    /// become empty rather than null, so list code can read their length before the first Beam.
    /// </summary>
    public virtual void Start()
    {
        serverPort = 25002;
        useNAT = true;
        usePRX = false;
        connectedtoserver = false;
        serverready = false;
        serverinitialized = false;
        leaveTime = 0;
        // A locked build with no name gets a placeholder name here; Login later replaces it with a
        // random Trial name.
        if (UIAbout.unlocked == false && (username == "")) {
            username = "Trial Account";
        }
        UISettings.disabled = false;

        restartGame = false;
        closeBox = false;
        invited = "";
        invitedby = "";
        serverAddress = "";

        friendslist = new string[0];
        statuslist = new string[0];
    }


    public virtual void Update()
    {
        // Copies the current selection mode on every frame, so other code reading prevmode sees
        // the value from the most recent Update.
        prevmode = UISettings.selectionMode;

        if (restartGame) {
            restartGame = false;
        }
        if (closeBox) {
            closeBox = false;
            // Sending happens in Update, so setting closeBox from anywhere sends exactly one
            // close-box message on the next frame.
            BilliardsNet.SendCloseBox();
        }
    }

    /// <summary>
    /// Reads the dedicated server from a text file whose first line is the host and second line the
    /// port, for example "host-a\n9000" gives host-a and 9000. Any failure keeps the built-in
    /// defaults, and the result is always written to BilliardsLanMatch at the end.
    /// </summary>
    public virtual IEnumerator FetchMirrorServer()
    {
        var host = "203.0.113.10"; // fallback when the file cannot be read
        ushort port = 7777;

        using (var req = UnityWebRequest.Get(servername + "../Billiards/mirrorserver.txt"))
        {
            // The download times out after five seconds, which the failure branch treats like any
            // other error.
            req.timeout = 5;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success && !string.IsNullOrEmpty(req.downloadHandler.text)) {
                // file format: first line = host, second line = port
                var lines = req.downloadHandler.text.Split('\n');
                var fqdn = lines.Length > 0 ? lines[0].Trim() : "";
                ushort parsedPort = 0;
                // Host and port are accepted only together. A missing second line, a non-number, a
                // value above 65535, zero, or an empty first line all fall back to the defaults.
                if (lines.Length > 1 && ushort.TryParse(lines[1].Trim(), out parsedPort) && parsedPort > 0 && fqdn != "") {
                    host = fqdn;
                    port = parsedPort;
                } else {
                    Debug.LogWarning("[BilliardsNet] mirrorserver.txt unreadable — using default server.");
                }
            } else {
                Debug.LogWarning("[BilliardsNet] mirrorserver.txt download failed (" + req.error + ") — using default server.");
            }
        }

        BilliardsLanMatch.DedicatedServerHost = host;
        BilliardsLanMatch.DedicatedServerPort = port;
        Debug.Log("[BilliardsNet] Dedicated server " + host + ":" + port);
    }

    // Full public IP for invites. Uses MyIP.php when available.
    public virtual IEnumerator EnsurePublicIp()
    {
        // The local address and mask are filled first. The public IP is cached, so later calls
        // return early without a request.
        if (string.IsNullOrEmpty(myLocIP) || string.IsNullOrEmpty(mySubnet))
            RefreshLocalIpAndMask();
        if (!string.IsNullOrEmpty(myPubIP))
            yield break;

        WWW myPubIPWWW = new WWW(servername + "MyIP.php");
        yield return myPubIPWWW;
        // On failure myPubIP stays empty and errorstring is set; callers check myPubIP to decide
        // whether to continue.
        if (!string.IsNullOrEmpty(myPubIPWWW.error)) {
            errorstring = LanguageManager.GetText("Error") + ": " + myPubIPWWW.error + " " + LanguageManager.GetText("GUIQuabetixCheckNetwork");
            yield break;
        }
        myPubIP = myPubIPWWW.text;
        if (myPubIP == null)
            myPubIP = "";
        // Spaces, trailing newlines and other surrounding whitespace from the response are
        // removed, because the value is compared character by character with the peer's public IP.
        myPubIP = myPubIP.Replace(" ", "").Trim();
        // Retries the local lookup in case it found nothing before the request.
        if (string.IsNullOrEmpty(myLocIP) || string.IsNullOrEmpty(mySubnet))
            RefreshLocalIpAndMask();
    }

    /// <summary>
    /// Only non-empty results overwrite the fields, so a failed lookup keeps the last known address
    /// and mask.
    /// </summary>
    private void RefreshLocalIpAndMask()
    {
        string ip, mask;
        BilliardsLanMatch.GetLocalIPv4AndMask(out ip, out mask);
        if (!string.IsNullOrEmpty(ip))
            myLocIP = ip;
        if (!string.IsNullOrEmpty(mask))
            mySubnet = mask;
    }

    // Invitee: public IP + pending LAN match id before leaving the room.
    public virtual IEnumerator AcceptInvitationAndGotoPlay()
    {
        // Without a public IP the invitation is abandoned: invitation state is cleared and the
        // error is shown, and no acceptance is sent.
        yield return StartCoroutine(EnsurePublicIp());
        if (string.IsNullOrEmpty(myPubIP)) {
            // An error already set by EnsurePublicIp is kept.
            if (string.IsNullOrEmpty(errorstring))
                errorstring = "Could not read public IP. Check network and try again.";
            msgstring = "";
            invited = "";
            invitedby = "";
            hidesome = false;
            StartCoroutine(FadeMessage());
            yield break;
        }

        // The match id takes the inviter first and the invitee second. Gotoplay(1) builds it as
        // BuildMatchId(username, invited) on the inviter's side, which is the same order, so both
        // sides agree even without the suffix.
        RefreshLocalIpAndMask();
        var matchId = BilliardsLanMatch.BuildMatchId(invitedby, username);
        BilliardsLanMatch.PendingMatchId = matchId;
        BilliardsLanMatch.PendingIsInviter = false;
        // Keyword order must match Beam's parser. Because the subnet is cut at its first space,
        // the trailing "matchid" part is not read as part of the mask.
        yield return StartCoroutine(SendMsg(
            protocol + " Invitation accepted from " + username + " to " + invitedby
                + " withpublicip " + myPubIP + " andlocalip " + myLocIP + " andsubnet " + mySubnet
                + " matchid " + matchId));
        // Gotoplay(2) waits for the inviter's "Server ready" message before loading the scene.
        yield return StartCoroutine(Gotoplay(2));
    }

    /// <summary>
    /// Drops back to the lobby after a failed connection. It clears online mode, invitation state
    /// and pending BilliardsLanMatch data, then shows the time-out text for three seconds.
    /// </summary>
    public virtual IEnumerator BackToList()
    {
        UISettings.onlinemode = false;
        connectedtoserver = false;
        serverready = false;
        status = "available#";
        opponent = "";
        msgstring = "";
        hidesome = false;
        invited = "";
        invitedby = "";
        BilliardsLanMatch.ClearPending();
        BilliardsLanMatch.ClearMatchJoin();
        errorstring = LanguageManager.GetText("ConnectionTimeOut");
        yield return new WaitForSeconds(3.0f);
        errorstring = "";
    }


    /// <summary>
    /// Resets scores and ball flags for a fresh match, then branches on turn: 1 is the inviter, who
    /// announces the address to connect to, and 2 is the invitee, who waits for that address.
    /// </summary>
    public virtual IEnumerator Gotoplay(int turn)
    {
        var initTime = Time.time;
        UISettings.onlinemode = true;
        UISettings.myturn = turn;
        status = "playing#";
        UINavigation.currentplayer = 1;
        UINavigation.score1 = 0;
        UINavigation.score2 = 0;
        UINavigation.rounds1 = 0;
        UINavigation.rounds2 = 0;
        UINavigation.turns1 = 0;
        UINavigation.turns2 = 0;
        Ball_Spin_Straight.selectedball = 0;
        Ball_Spin_Straight.selectedin = false;
        Ball_Spin_Straight.pocketedpocket = 0;
        Ball_Spin_Snooker.goodshot = false;
        Ball_Spin_Snooker.firsthit = 0;
        UINavigation.gamestate = "RESTART";
        // Waits one frame so the RESTART state and the reset values take effect before any scene
        // change.
        yield return null;

        if (turn == 1)
        {
            BilliardsLanMatch.PendingIsInviter = true;
            server = true;
            UISettings.StashLocalNames();
            UISettings.player1 = username;
            UISettings.player2 = opponent;
            RefreshLocalIpAndMask();
            // Without a local address neither hosting nor the LAN check can work, so the
            // invitation is abandoned.
            if (string.IsNullOrEmpty(myLocIP)) {
                errorstring = "Could not determine local LAN IP.";
                invited = "";
                opponent = "";
                hidesome = false;
                msgstring = "";
                StartCoroutine(FadeMessage());
                yield break;
            }
            // Send the dedicated server address when a LAN listen host is not allowed,
            // the players are not on the same LAN, or the LAN port is already bound.
            bool preferDedicated = !BilliardsLanMatch.AllowLanListenHost || !lanMatch;
            if (preferDedicated || BilliardsLanMatch.IsLanPortBound()) {
                var hostAddr = preferDedicated
                    ? BilliardsLanMatch.DedicatedServerHost
                    : BilliardsLanMatch.DedicatedJoinAddress();
                // Reuses the id from the acceptance message when one was received; otherwise it is
                // built from the inviter and invitee in that order.
                var matchId = BilliardsLanMatch.PendingMatchId;
                if (string.IsNullOrEmpty(matchId))
                    matchId = BilliardsLanMatch.BuildMatchId(username, invited);
                BilliardsLanMatch.PendingMatchId = matchId;
                // The address must be the first word of the message, because the invitee's Beam
                // reads it as words[0].
                yield return StartCoroutine(SendMsg(
                    hostAddr + " Server ready from " + username + " to " + invited + " matchid " + matchId));
                BilliardsLanMatch.SetClientPending(hostAddr, username, opponent);
                // In this branch both players connect as clients, the inviter included.
                Debug.Log("[BilliardsNet] Invite: LanPort busy (dedicated) → both ClientPending → " + hostAddr);
            } else {
                var matchId = BilliardsLanMatch.PendingMatchId;
                if (string.IsNullOrEmpty(matchId))
                    matchId = BilliardsLanMatch.BuildMatchId(username, invited);
                BilliardsLanMatch.PendingMatchId = matchId;
                yield return StartCoroutine(SendMsg(
                    myLocIP + " Server ready from " + username + " to " + invited + " matchid " + matchId));
                // In this branch the inviter hosts on the LAN, and the address sent above is its
                // own local IP.
                BilliardsLanMatch.SetHostPending(username, opponent);
            }

            // The level loads only after SendMsg completes, so the "Server ready" post has
            // finished before this component leaves the scene.
            Application.LoadLevel(UISettings.GameScene[UISettings.selectionGame]);
        }
        else
        {
            BilliardsLanMatch.PendingIsInviter = false;
            server = false;
            UISettings.StashLocalNames();
            UISettings.player2 = username;
            UISettings.player1 = opponent;
            // The invitee plays the game from the invitation, not its own selection.
            UISettings.selectionGame = tempgame;
            if (tempgame == 2 || tempgame == 3)
            {
                UISettings.targetcount = tempcount;
                UISettings.caromcount = tempcount;
            }

            // Gives up 20 seconds after Gotoplay began; BackToList then resets the lobby state and
            // shows the time-out.
            while(!serverready)
            {
                yield return null;
                if ((Time.time-initTime) > 20) {
                    StartCoroutine(BackToList());
                    yield break;
                }
            }
            var gameServerAddress = serverAddress;
            // A "Server ready" message with an empty first word leaves nothing to connect to.
            if (string.IsNullOrEmpty(gameServerAddress)) {
                StartCoroutine(BackToList());
                errorstring = "Server ready did not include a connect address.";
                yield break;
            }
            // The inviter's name is passed as the host player and our own name as the client.
            BilliardsLanMatch.SetClientPending(gameServerAddress.Trim(), opponent, username);
            Application.LoadLevel(UISettings.GameScene[UISettings.selectionGame]);
        }
    }


    /// <summary>
    /// Logs into the room. It validates the name, fetches the dedicated server and IPs, and checks
    /// that the name is not already listed. It then registers through blab.php, stores userid from
    /// the response and starts Beacon. Every failure path re-enables the settings UI and shows the
    /// error.
    /// </summary>
    public virtual IEnumerator Login()
    {
        if (UIAbout.unlocked) {
            // An unlocked build needs a real name; blank names and the "Player 1" placeholder, in
            // plain or translated form, are refused.
            if (username == null || username.Trim() == "" || username.Trim()=="Player 1" || username.Trim() == LanguageManager.GetText("Player 1")) {
                errorstring = "Please enter a username";
                StartCoroutine(FadeMessage());
                yield break;
            }
        }

        // The dedicated server is fetched before registration, so BilliardsLanMatch holds it by
        // the time any invitation is sent.
        yield return StartCoroutine(FetchMirrorServer());

        if (string.IsNullOrEmpty(myPubIP) || string.IsNullOrEmpty(myLocIP) || string.IsNullOrEmpty(mySubnet)) {
            yield return StartCoroutine(EnsurePublicIp());
        }
        if (string.IsNullOrEmpty(myLocIP) || string.IsNullOrEmpty(mySubnet)) {
            RefreshLocalIpAndMask();
        }

        WWW hs_get;
        WWW hs_checken;
        serverAddress = "";
        connectedtoserver = false;
        serverready = false;
        serverinitialized = false;

        status = "available#";
        // Disables the settings UI during the login exchange; every failure below sets it back to
        // false.
        UISettings.disabled = true;

        if (UIAbout.unlocked) {
            errorstring = LanguageManager.GetText("Connecting");
            WWWForm checkform = new WWWForm();
            checkform.AddField("ajx_user", 1);
            checkform.AddField("ajx_name", "checking#quabeTix");
            checkform.AddField("ajx_last", 0);
            checkform.AddField("ajx_zone", 0);
            checkform.AddField("rnd", "36843315");
            hs_checken = new WWW(servername+"aroom.php", checkform);
            yield return hs_checken;
            connected = false;
            if (!string.IsNullOrEmpty(hs_checken.error)) {
                errorstring = LanguageManager.GetText("Error") + ": " + hs_checken.error;
                UISettings.disabled = false;
                loggedin = false;
                StartCoroutine(FadeMessage());
                yield break;
            }
            // Parses the first line of the response. The first two ^-delimited fields are dropped,
            // a | is appended, and each entry is cut at its first * and the next |. Example:
            // "12^m^available#Bob*x|playing#Ann*y" gives "available#Bob" and "playing#Ann".
            string[] stringArray = (hs_checken.text).Split(new char[] { "\n"[0] });
            stringArray[0] = stringArray[0].Substring(stringArray[0].IndexOf("^")+1);
            stringArray[0] = stringArray[0].Substring(stringArray[0].IndexOf("^")+1) + "|";
            List<string> content = new List<string>();
            while (stringArray[0].Length > 1) {
                content.Add(stringArray[0].Substring(0, stringArray[0].IndexOf("*")));
                stringArray[0] = stringArray[0].Substring(stringArray[0].IndexOf("|")+1);
            }
            if (content.Count > 0) {
                for (int i = 0; i < content.Count; i++) {
                    // The name after the first # is compared with ours; a match means the name is
                    // already in the room.
                    if (content[i].Substring(content[i].IndexOf("#") + 1) == username) {
                        connected = true;
                    }
                }
            }
            hs_get = new WWW(servername+"logout.php?name="+"00001");
            yield return hs_get;
        } else {
            // Locked builds start with connected true so the loop below runs at least once.
            connected = true;

            while (connected) {
                // Random.Range with integers excludes the upper bound, so names run from Trial100
                // to Trial999; another name is drawn while the check finds it taken.
                string newUsername = "Trial" + Random.Range(100, 1000).ToString();
                username = newUsername;
                WWWForm checkform = new WWWForm();
                checkform.AddField("ajx_user", 1);
                checkform.AddField("ajx_name", "checking#quabeTix");
                checkform.AddField("ajx_last", 0);
                checkform.AddField("ajx_zone", 0);
                checkform.AddField("rnd", "36843315");
                hs_checken = new WWW(servername+"aroom.php", checkform);
                yield return hs_checken;
                connected = false;
                if (!string.IsNullOrEmpty(hs_checken.error)) {
                    errorstring = LanguageManager.GetText("Error") + ": " + hs_checken.error;
                    UISettings.disabled = false;
                    loggedin = false;
                    StartCoroutine(FadeMessage());
                    yield break;
                }
                string[] stringArray = (hs_checken.text).Split(new char[] { "\n"[0] });
                stringArray[0] = stringArray[0].Substring(stringArray[0].IndexOf("^")+1);
                stringArray[0] = stringArray[0].Substring(stringArray[0].IndexOf("^")+1) + "|";
                List<string> content = new List<string>();
                while (stringArray[0].Length > 1) {
                    content.Add(stringArray[0].Substring(0, stringArray[0].IndexOf("*")));
                    stringArray[0] = stringArray[0].Substring(stringArray[0].IndexOf("|")+1);
                }
                if (content.Count > 0) {
                    for (int i = 0; i < content.Count; i++) {
                        if (content[i].Substring(content[i].IndexOf("#") + 1) == username) {
                            connected = true;
                        }
                    }
                }
                hs_get = new WWW(servername+"logout.php?name="+"00001");
                yield return hs_get;
            }
        }
        // Registers the name with its status prefix, URL-escaped because it travels in the query
        // string.
        if (!connected) {
            hs_get = new WWW(servername+"blab.php?blab_name="+System.Uri.EscapeDataString(status+username));
            yield return hs_get;
            if (!string.IsNullOrEmpty(hs_get.error)) {
                errorstring = LanguageManager.GetText("Error") + ": " + hs_get.error;
                UISettings.disabled = false;
                loggedin = false;
                StartCoroutine(FadeMessage());
            } else {
                string[] lines = (hs_get.text).Split(new char[] { "\n"[0] });
                // At least nine lines are expected, and the eighth line has the form
                // ajx_user=parseInt('N'). Stripping the wrapper leaves N as userid. A shorter
                // reply is treated as the name being in use.
                if (lines.Length > 8) {
                    userid = lines[7];
                    userid = userid.Replace("ajx_user=parseInt('", "");
                    userid = userid.Replace("');", "");
                    loggedin = true;
                    errorstring = "";
                    // Polling starts only after a successful registration.
                    StartCoroutine(Beacon());
                } else {
                    errorstring = LanguageManager.GetText("UserConnected");
                    UISettings.disabled = false;
                    loggedin = false;
                    StartCoroutine(FadeMessage());
                }
            }
        }
        else
        {
            errorstring = LanguageManager.GetText("UserConnected");
            UISettings.disabled = false;
            loggedin = false;
            StartCoroutine(FadeMessage());
        }
    }


    /// <summary>
    /// Each round waits for Beam to finish and then two seconds more, so polls never overlap. The
    /// loop ends on logout, on a Beam error, or when the scene is no longer "Settings".
    /// </summary>
    public virtual IEnumerator Beacon()
    {
        while (loggedin && Application.loadedLevelName == "Settings") {
            yield return StartCoroutine(Beam());
            yield return new WaitForSeconds(2);
        }
    }


    /// <summary>
    /// Polls the room with our identity and lastID, then handles a response of the form
    /// lastID^messages^players. It rebuilds the player list, watches for the invited player
    /// dropping out, and reacts to each protocol message addressed to us.
    /// </summary>
    public virtual IEnumerator Beam()
    {
        WWWForm form = new WWWForm();
        form.AddField("ajx_user", userid);
        form.AddField("ajx_name", status + username);
        form.AddField("ajx_last", lastID);
        form.AddField("ajx_zone", "0");
        form.AddField("rnd", "36843314");
        WWW hs_beam = new WWW(servername + "aroom.php", form);
        yield return hs_beam;
        if (!string.IsNullOrEmpty(hs_beam.error)) {
            errorstring = LanguageManager.GetText("Error") + ": " + hs_beam.error;
            UISettings.disabled = false;
            loggedin = false;
            StartCoroutine(FadeMessage());
        } else {
            // parse response to get last ID
            string response = hs_beam.text;
            lastID = response.Substring(0, response.IndexOf("^"));
            response = response.Substring(response.IndexOf("^") + 1);

            // Both segments get a trailing | so the cut loops below also end their last record.
            string messages = response.Substring(0, response.IndexOf("^")) + "|";
            response = response.Substring(response.IndexOf("^") + 1) + "|";

            // get challengers in a list
            List<string> contentfriendlist = new List<string>();
            while (response.Length > 1) {
                // Entries whose text contains "quabetix", in any case, are kept out of the
                // selectable list.
                if (response.Substring(0, response.IndexOf("*")).ToLower().IndexOf("quabetix") < 0) {
                    contentfriendlist.Add(response.Substring(0, response.IndexOf("*")));
                }
                response = response.Substring(response.IndexOf("|") + 1);
            }
            bool found = false;
            // An empty player list leaves the previous arrays in place.
            if (contentfriendlist.Count > 0) {
                friendslist = new string[contentfriendlist.Count];
                statuslist = new string[contentfriendlist.Count];
                for (int i = 0; i < contentfriendlist.Count; i++) {
                    string friendNameAndStatus = contentfriendlist[i];
                    statuslist[i] = friendNameAndStatus.Substring(0, friendNameAndStatus.IndexOf("#"));
                    friendslist[i] = friendNameAndStatus.Substring(friendNameAndStatus.IndexOf("#") + 1);
                    if (friendslist[i] == username) {
                        statuslist[i] = "me";
                    }
                    if (invited != "" && invited == friendslist[i]) {
                        found = true;
                    }
                }
            }
            // The counter resets as soon as the invited player is seen again or no invitation is
            // pending.
            if ((invited != "") && !found) {
                disconncounter++;
                if (disconncounter > 3) {
                    errorstring = invited + " " + LanguageManager.GetText("IsNotOnline");
                    invited = "";
                    StartCoroutine(FadeMessage());
                }
            } else {
            	disconncounter = 0;
            }

            // Each record has the form id*status#name*text|. Example: "5*available#Bob*004 hi|"
            // gives name "Bob" and message "004 hi".
            while (messages.Length > 1) {
                messages.Substring(0, messages.IndexOf("*"));
                messages = messages.Substring(messages.IndexOf("*") + 1);
                var name = (messages.Substring(messages.IndexOf("#") + 1, messages.IndexOf("*") - messages.IndexOf("#") - 1));
                messages = messages.Substring(messages.IndexOf("*") + 1);
                string message = messages.Substring(0, messages.IndexOf("|"));
                messages = messages.Substring(messages.IndexOf("|") + 1);

                // In an invitation, words[1] is the game index and words[2] the target count; in
                // "Server ready", words[0] is the connect address.
                string[] words = message.Split(" "[0]);
                string msgProtocol = message.Length >= 3 ? message.Substring(0, 3) : "";

                // my invitation has been refused !
                if (invited == name && message.IndexOf(protocol + " Invitation denied from " + invited + " to " + username) > -1) {
                    errorstring = invited + " " + LanguageManager.GetText("DidNotAccept");
                    invited = "";
                    StartCoroutine(FadeMessage());
                }

                // my invitation has been cancelled !
                if (invitedby == name && message.IndexOf(protocol + " Invitation cancelled from " + invitedby + " to " + username) > -1) {
                    errorstring = LanguageManager.GetText("InvitationCancelled") + " " + invitedby;
                    invitedby = "";
                    StartCoroutine(FadeMessage());
                }

                // my invitation has been accepted !
                if (invited == name && message.IndexOf(protocol + " Invitation accepted from " + invited + " to " + username) > -1) {
                    // Parse "withpublicip" / "andlocalip" / "andsubnet" / "matchid" suffix.
                    string senderPubIP = "", senderLocIP = "", senderSubnet = "";
                    // The offsets 14, 12 and 11 are the lengths of " withpublicip ", " andlocalip
                    // " and " andsubnet ". Each value runs to the next keyword, or otherwise to
                    // its first space.
                    int pubIndex = message.IndexOf(" withpublicip ");
                    int locIndex = message.IndexOf(" andlocalip ");
                    int maskIndex = message.IndexOf(" andsubnet ");
                    if (pubIndex > -1) {
                        if (locIndex >= pubIndex + 14)
                            senderPubIP = message.Substring(pubIndex + 14, locIndex - (pubIndex + 14)).Trim();
                        else {
                            senderPubIP = message.Substring(pubIndex + 14).Trim();
                            int sp = senderPubIP.IndexOf(" ");
                            if (sp > -1) senderPubIP = senderPubIP.Substring(0, sp);
                        }
                    }
                    if (locIndex > -1) {
                        if (maskIndex >= locIndex + 12)
                            senderLocIP = message.Substring(locIndex + 12, maskIndex - (locIndex + 12)).Trim();
                        else {
                            senderLocIP = message.Substring(locIndex + 12).Trim();
                            int sp = senderLocIP.IndexOf(" ");
                            if (sp > -1) senderLocIP = senderLocIP.Substring(0, sp);
                        }
                    }
                    if (maskIndex > -1) {
                        senderSubnet = message.Substring(maskIndex + 11).Trim();
                        int sp = senderSubnet.IndexOf(" ");
                        if (sp > -1) senderSubnet = senderSubnet.Substring(0, sp);
                    }
                    senderPubIP = senderPubIP == null ? "" : senderPubIP.Replace(" ", "").Trim();
                    senderLocIP = senderLocIP == null ? "" : senderLocIP.Replace(" ", "").Trim();
                    senderSubnet = senderSubnet == null ? "" : senderSubnet.Replace(" ", "").Trim();
                    var myPub = myPubIP == null ? "" : myPubIP.Replace(" ", "").Trim();
                    RefreshLocalIpAndMask();
                    var myLoc = myLocIP == null ? "" : myLocIP.Replace(" ", "").Trim();
                    var myMask = mySubnet == null ? "" : mySubnet.Replace(" ", "").Trim();
                    // A LAN match needs both equal public IPs and SameSubnet to hold; either side
                    // being empty rules it out.
                    var samePublic = (senderPubIP != "" && myPub != "" && senderPubIP == myPub);
                    var sameSubnet = BilliardsLanMatch.SameSubnet(myLoc, myMask, senderLocIP, senderSubnet);
                    lanMatch = samePublic && sameSubnet;
                    opponent = invited;
                    // The invitee's match id is preferred, so both sides use the same one.
                    var inviteMatchId = BilliardsLanMatch.TryParseMatchIdSuffix(message);
                    if (string.IsNullOrEmpty(inviteMatchId))
                        inviteMatchId = BilliardsLanMatch.BuildMatchId(username, invited);
                    BilliardsLanMatch.PendingMatchId = inviteMatchId;
                    BilliardsLanMatch.PendingIsInviter = true;
                    msgstring = LanguageManager.GetText("ConnectingPleaseWait");
                    hidesome = true;
                    StartCoroutine(Gotoplay(1));
                }

                // We invited this player, and they sent us an invitation for the same game at the
                // same time.
                if (invited == name && (msgProtocol == protocol) && words.Length > 1 && (words[1] == UISettings.selectionGame.ToString()) && (message.IndexOf("invitation to " + username) > -1)) {
                    errorstring = LanguageManager.GetText("SimultaneousInvitations");
                    invitedby = "";
                    StartCoroutine(FadeMessage());
                }

                // A new invitation is taken only when we have no outgoing or incoming one. Its
                // expected form is "004 game count invitation to name withpublicip P andlocalip L
                // andsubnet M natstatus N".
                if (invited == "" && invitedby == "" && (msgProtocol == protocol) && (message.IndexOf("invitation to " + username) > -1)) {
                    // Inviter sends "senderpubip", "senderlocip" and "natstatus" to
                    // decide connectivity.
                    int pubIndex = message.IndexOf(" withpublicip ", 8) + 14;
                    int locIndex = message.IndexOf(" andlocalip ", 8);
                    int maskIndex = message.IndexOf(" andsubnet ", 8);
                    int natIndex = message.IndexOf(" natstatus ", 8);
                    int endIdx = natIndex > locIndex ? natIndex : message.Length - 12;
                    int parsedGame = 0;
                    int parsedCount = 0;
                    // Rejects messages whose keywords are out of order or overlap, and game
                    // indexes outside Games, so none of the Substring calls below get a negative
                    // length.
                    bool wellFormed = pubIndex >= 14 && locIndex >= pubIndex
                        && (maskIndex > locIndex
                            ? (maskIndex >= locIndex + 12 && (natIndex <= maskIndex || natIndex >= maskIndex + 11))
                            : endIdx >= locIndex + 12)
                        && words.Length > 2
                        && int.TryParse(words[1], out parsedGame) && parsedGame >= 0 && parsedGame < Games.Length
                        && int.TryParse(words[2], out parsedCount);
                    if (wellFormed) {
                        invitedby = name;
                        senderpubip = message.Substring(pubIndex, locIndex - pubIndex);
                        sendermask = "";
                        if (maskIndex > locIndex) {
                            senderlocip = message.Substring(locIndex + 12, maskIndex - (locIndex + 12));
                            if (natIndex > maskIndex)
                                sendermask = message.Substring(maskIndex + 11, natIndex - (maskIndex + 11));
                            else
                                sendermask = message.Substring(maskIndex + 11).Trim();
                        } else {
                            senderlocip = message.Substring(locIndex + 12, endIdx - (locIndex + 12));
                        }
                        // natstatus is read only from the final character of the message.
                        if (message.Substring(message.Length - 1, 1) == "N") {
                            sendernat = true;
                        } else {
                            sendernat = false;
                        }
                        tempgame = parsedGame;
                        tempcount = parsedCount;
                        // The prompt names the game; for games 2 and 3 it also states the target
                        // count.
                        msgstring = LanguageManager.GetText("InvitedToPlay") + " " + LanguageManager.GetText(UISettings.gameNames[tempgame]) + " " + LanguageManager.GetText("by") + " " + name + LanguageManager.GetText("DoYouWantAccept");
                        if (tempgame == 2 || tempgame == 3) {
                            msgstring = LanguageManager.GetText("InvitedToPlay") + " " + LanguageManager.GetText(UISettings.gameNames[tempgame]) + " " + LanguageManager.GetText("WithATarget") + " " + tempcount.ToString() + " " + LanguageManager.GetText("by") + " " + name + LanguageManager.GetText("DoYouWantAccept");
                        }
                    }
                }

                // wrong game !
                if (invited == name && (msgProtocol == protocol) && words.Length > 1 && (words[1] != UISettings.selectionGame.ToString()) && (message.IndexOf("invitation to " + username) > -1)) {
                    errorstring = invited + " sent you an invitation to play a different game. Please try again.";
                    StartCoroutine(SendMsg(protocol + " Invitation denied from " + username + " to " + name));
                    invited = "";
                    StartCoroutine(FadeMessage());
                }

                // Only relevant if we are sending or receiving invitations.
                if (invited != name && invited != "" || invitedby != name && invitedby != "") {
                    if ((msgProtocol == protocol) && (message.IndexOf("invitation to " + username) > -1)) {
                        StartCoroutine(SendMsg(protocol + " Invitation denied from " + username + " to " + name));
                    }
                }

                // An invitation with a different three-character prefix gets a "Different
                // protocols" reply. The error is only shown when we are otherwise idle.
                if (msgProtocol != protocol && (message.IndexOf("invitation to " + username) > -1)) {
                    StartCoroutine(SendMsg(protocol + " Different protocols from " + username + " to " + name));
                    if (invited == "" && invitedby == "") {
                        errorstring = name + " " + LanguageManager.GetText("SentInvitationDiffVersion");
                        StartCoroutine(FadeMessage());
                    }
                }

                if (invited == name && message.IndexOf(protocol + " Different protocols from " + invited + " to " + username) > -1) {
                    errorstring = LanguageManager.GetText("VersionIncompatible");
                    invited = "";

                    StartCoroutine(FadeMessage());
                }

                // This notice from the controller account ends the session through Logout, which
                // also stops Beacon.
                if (name == "quabeTix controller" && message.IndexOf("Unallowed game version " + username) > -1) {
                    errorstring = LanguageManager.GetText("Disconnected401");
                    invited = "";
                    invitedby = "";

                    StartCoroutine(FadeMessage());
                    StartCoroutine(Logout());
                }

                // OK on this one !!
                if (invitedby == name && message.IndexOf("Server ready from " + invitedby + " to " + username) > -1) {
                    serverAddress = (words[0]);

                    var mid = BilliardsLanMatch.TryParseMatchIdSuffix(message);
                    if (!string.IsNullOrEmpty(mid))
                        BilliardsLanMatch.PendingMatchId = mid;
                    Debug.Log(LanguageManager.GetText("ServerReady") + " " + serverAddress);
                    serverready = true;
                }

            }
        }
    }


    /// <summary>
    /// Sends an invitation to the selected player unless it is ourselves or someone already
    /// playing. The message carries game index, target count, public and local IP, subnet and NAT
    /// flag, in the order that the receiving Beam parses.
    /// </summary>
    public virtual void Invite()
    {
        errorstring = "";
        if ((friendslist[selectfriend] == username) || (statuslist[selectfriend] == "playing")) {
            if (friendslist[selectfriend] == username) {
                errorstring = LanguageManager.GetText("InviteAnother");
            }

            if (statuslist[selectfriend] == "playing") {
                errorstring = LanguageManager.GetText("InviteAnother");
            }
            StartCoroutine(FadeMessage());
        } else {
            string isnat = "D";
            if (useNAT) {
                isnat = "N";
            }
            // Refreshes the local address and mask so the invitation carries current values; the
            // public IP comes from Login.
            RefreshLocalIpAndMask();
            StartCoroutine(SendMsg(protocol + " " + UISettings.selectionGame + " " + UISettings.targetcount + " invitation to " + friendslist[selectfriend] + " withpublicip " + myPubIP + " andlocalip " + myLocIP + " andsubnet " + mySubnet + " natstatus " + isnat));
            invited = friendslist[selectfriend];
            msgstring = LanguageManager.GetText("WaitingForResponse") + " " + invited + ".";
        }
    }


    /// <summary>
    /// Posts one line to the room with the same identity fields as Beam. lastID is not updated, so
    /// replies are seen on the next Beam.
    /// </summary>
    public virtual IEnumerator SendMsg(string msg)
    {
        WWWForm form = new WWWForm();
        form.AddField("ajx_user", userid);
        form.AddField("ajx_name", status + username);
        form.AddField("ajx_last", lastID);
        form.AddField("ajx_zone", "0");
        form.AddField("rnd", "36843314");
        form.AddField("ajx_line", msg);
        form.AddField("ajx_lbiu", "000");
        form.AddField("ajx_lclr", "0");
        WWW hs_send = new WWW(servername + "aroom.php", form);
        yield return hs_send;
        if (!string.IsNullOrEmpty(hs_send.error)) {
            errorstring = "Error: " + hs_send.error;
            StartCoroutine(FadeMessage());
        }
    }

    /// <summary>
    /// Clearing loggedin here also ends the Beacon loop at its next check.
    /// </summary>
    public virtual IEnumerator Logout()
    {
        WWW hs_out = new WWW(servername + "logout.php?name=" + userid);
        yield return hs_out;
        if (!string.IsNullOrEmpty(hs_out.error)) {
            print(LanguageManager.GetText("Error") + ": " + hs_out.error);
        }
        UISettings.disabled = false;
        loggedin = false;
    }
    /// <summary>
    /// Each call clears whatever errorstring holds when its own four seconds end.
    /// </summary>
    public virtual IEnumerator FadeMessage()
    {
        yield return new WaitForSeconds(4);
        errorstring = "";
    }
}
