/*
 * Puts the local process in a seat for an online billiards match: host, client, dedicated server,
 * or a seat handed out by a dedicated server. Each Apply method writes the shared static settings
 * on UISettings and GUIQuabetix, sets myturn (0 for the server, 1 or 2 for a player) and resolves
 * display names. It then lets the cue ball be dragged in the kitchen only when the local seat
 * equals the current player. A static flag records a dedicated seat, and while it is set
 * ApplyAsHost and ApplyAsClient return without changing anything.
 */
using UnityEngine;

namespace Billiards.Networking
{
    public static class BilliardsOnlineMode
    {
        /// <summary>
        /// Set only by ApplyAsSeat; cleared by ClearDedicatedSeatLock and ApplyAsDedicatedServer.
        /// </summary>
        private static bool _dedicatedSeatAssigned;

        public static bool IsDedicatedServer
        {
            // Both conditions are required, so a process started as a dedicated server reads false
            // until Mirror's server is active, and ApplyKitchenGrabForRole then takes the player
            // branch.
            get { return BilliardsNetworkBootstrap.RunningAsDedicatedServer && Mirror.NetworkServer.active; }
        }

        public static bool HasLocalHumanControl
        {
            // A myturn of 0, as set for the dedicated server, or any value outside 1..2 means no
            // local seat.
            get { return !IsDedicatedServer && UISettings.myturn >= 1 && UISettings.myturn <= 2; }
        }

        /// <summary>True after a dedicated seat has been assigned, until the lock is cleared.</summary>
        public static bool IsDedicatedSeatLocked
        {
            get { return _dedicatedSeatAssigned; }
        }

        public static bool IsOnlineClientAwaitingSeat
        {
            get
            {
                // A host also has NetworkServer active, so only a pure client that has no
                // dedicated seat yet matches.
                return UISettings.selectionMode == 2
                       && GUIQuabetix.loggedin
                       && Mirror.NetworkClient.active
                       && !Mirror.NetworkServer.active
                       && !_dedicatedSeatAssigned;
            }
        }

        public static void ClearDedicatedSeatLock()
        {
            _dedicatedSeatAssigned = false;
        }

        public static void ApplyAsHost()
        {
            // A dedicated server never takes the host seat, even if a host callback reaches here.
            if (BilliardsNetworkBootstrap.RunningAsDedicatedServer)
            {
                ApplyAsDedicatedServer();
                return;
            }

            // Keeps a seat assigned by ApplyAsSeat from being overwritten by a later host
            // callback.
            if (_dedicatedSeatAssigned)
                return;

            ApplyCommon();
            UISettings.myturn = 1;
            ApplyDisplayNames(true);
            ApplyKitchenGrabForRole();
            Debug.Log("[BilliardsNet] Role Host = P1 (myturn=1) names=" + UISettings.player1 + "/" + UISettings.player2 + ".");
        }

        public static void ApplyAsClient()
        {
            if (_dedicatedSeatAssigned)
                return;

            ApplyCommon();
            UISettings.myturn = 2;
            ApplyDisplayNames(false);
            ApplyKitchenGrabForRole();
            Debug.Log("[BilliardsNet] Role Client = P2 (myturn=2) names=" + UISettings.player1 + "/" + UISettings.player2 + ".");
        }

        public static void ApplyAsDedicatedServer()
        {
            // A server owns no seat, so any earlier seat lock is dropped.
            _dedicatedSeatAssigned = false;
            ApplyCommon();
            UISettings.myturn = 0;
            AudioListener.volume = 0f;
            ApplyKitchenGrabForRole();
            Debug.Log("[BilliardsNet] Role DedicatedServer (myturn=0, volumes muted, no local control).");
        }

        public static void ApplyAsSeat(int seat)
        {
            _dedicatedSeatAssigned = true;
            ApplyCommon();
            // Seat 1 and any value below it map to P1, and any higher value maps to P2. For
            // example, seat 2 gives myturn 2 and names resolved from the client side.
            bool isFirstSeat = seat <= 1;
            UISettings.myturn = isFirstSeat ? 1 : 2;
            ApplyDisplayNames(isFirstSeat);
            ApplyKitchenGrabForRole();
            Debug.Log("[BilliardsNet] Role DedicatedSeat = P" + UISettings.myturn + " names=" + UISettings.player1 + "/" + UISettings.player2 + ".");
        }

        private static void ApplyCommon()
        {
            UISettings.selectionMode = 2;
            UISettings.onlinemode = true;
            GUIQuabetix.loggedin = true;
            Application.runInBackground = true;
        }

        private static void ApplyDisplayNames(bool isHost)
        {
            // Name sources are tried in order: the LAN match name, the current UISettings name,
            // then username or opponent depending on side. The host is player 1 and the client is
            // player 2.
            string p1 = FirstNonEmpty(
                BilliardsLanMatch.Player1Name,
                UISettings.player1,
                isHost ? GUIQuabetix.username : GUIQuabetix.opponent);
            string p2 = FirstNonEmpty(
                BilliardsLanMatch.Player2Name,
                UISettings.player2,
                isHost ? GUIQuabetix.opponent : GUIQuabetix.username);

            // If only placeholders or empty strings were found, the name is normalized to "P1" or
            // "P2".
            if (IsPlaceholderName(p1))
                p1 = "P1";
            if (IsPlaceholderName(p2))
                p2 = "P2";

            // Called before player1 and player2 are overwritten below.
            UISettings.StashLocalNames();
            UISettings.player1 = p1;
            UISettings.player2 = p2;
        }

        /// <summary>
        /// Prefer a non-empty, non-placeholder name; otherwise the first non-empty one.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            // A null array yields an empty string, which IsPlaceholderName treats as a
            // placeholder.
            if (values == null)
                return "";
            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrEmpty(values[i]) && !IsPlaceholderName(values[i]))
                    return values[i];
            }
            // Fallback pass used when every non-empty value is a placeholder. For example, ("",
            // "Player 2", "P2") returns "Player 2", which ApplyDisplayNames then replaces with
            // "P2".
            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrEmpty(values[i]))
                    return values[i];
            }
            return "";
        }

        private static bool IsPlaceholderName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return true;
            // Surrounding whitespace is ignored, but the match is case-sensitive, so "p1" counts
            // as a real name.
            string t = name.Trim();
            return t == "P1" || t == "P2" || t == "Player 1" || t == "Player 2";
        }

        /// <summary>
        /// Re-apply kitchen grab for the current role.
        /// </summary>
        public static void RefreshKitchenGrabForRole()
        {
            ApplyKitchenGrabForRole();
        }

        /// <summary>
        /// Drive cue kitchen drag from the local role and the current player.
        /// </summary>
        private static void ApplyKitchenGrabForRole()
        {
            // The server branch clears the grab flag on all four cue controllers so the server
            // never drags the cue ball.
            if (IsDedicatedServer)
            {
                CameraControl.whitegrabbed = false;
                Ball_Control_9Ball c9 = FindCue9();
                if (c9 != null)
                    c9.kitchenstart = false;
                Ball_Control_8Ball c8 = FindCue8();
                if (c8 != null)
                    c8.kitchenstart = false;
                Ball_Control_Straight cs = FindCueStraight();
                if (cs != null)
                    cs.kitchenstart = false;
                Ball_Control_Snooker csn = FindCueSnooker();
                if (csn != null)
                    csn.kitchenstart = false;
                Debug.Log("[BilliardsNet] Kitchen grab: dedicated server → no local control");
                return;
            }

            // For example, with myturn 2 and currentplayer 2 the local player may place the cue
            // ball, while with currentplayer 1 every cue controller is locked.
            bool isMyTurn = UISettings.myturn == UINavigation.currentplayer;
            CameraControl.whitegrabbed = isMyTurn;
            // Each game mode has its own controller type, and only the ones found in the scene are
            // updated.
            Ball_Control_9Ball cue9 = FindCue9();
            if (cue9 != null)
                cue9.kitchenstart = isMyTurn;
            Ball_Control_8Ball cue8 = FindCue8();
            if (cue8 != null)
                cue8.kitchenstart = isMyTurn;
            Ball_Control_Straight cueStraight = FindCueStraight();
            if (cueStraight != null)
                cueStraight.kitchenstart = isMyTurn;
            Ball_Control_Snooker cueSnooker = FindCueSnooker();
            if (cueSnooker != null)
                cueSnooker.kitchenstart = isMyTurn;
            Debug.Log("[BilliardsNet] Kitchen grab for role: myturn=" + UISettings.myturn + " current=" + UINavigation.currentplayer + " whitegrabbed=" + isMyTurn);
        }

        private static Ball_Control_9Ball FindCue9()
        {
            // The cue ball is taken to be the controller whose mynumber is 0, and the first match
            // in the returned array wins.
            Ball_Control_9Ball[] all = Object.FindObjectsOfType<Ball_Control_9Ball>();
            if (all == null)
                return null;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].mynumber == 0)
                    return all[i];
            }
            return null;
        }

        private static Ball_Control_8Ball FindCue8()
        {
            // Same search as FindCue9, for the 8-ball controller.
            Ball_Control_8Ball[] all = Object.FindObjectsOfType<Ball_Control_8Ball>();
            if (all == null)
                return null;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].mynumber == 0)
                    return all[i];
            }
            return null;
        }

        private static Ball_Control_Straight FindCueStraight()
        {
            // Same search as FindCue9, for the straight-pool controller.
            Ball_Control_Straight[] all = Object.FindObjectsOfType<Ball_Control_Straight>();
            if (all == null)
                return null;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].mynumber == 0)
                    return all[i];
            }
            return null;
        }

        private static Ball_Control_Snooker FindCueSnooker()
        {
            // Same search as FindCue9, for the snooker controller.
            Ball_Control_Snooker[] all = Object.FindObjectsOfType<Ball_Control_Snooker>();
            if (all == null)
                return null;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].mynumber == 0)
                    return all[i];
            }
            return null;
        }
    }
}
