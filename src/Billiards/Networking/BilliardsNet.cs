/*
 * Forwards menu commands to whichever game's pose sync is present, by testing each sync type's
 * static Instance in a fixed order: 9-ball, 8-ball, straight, snooker. The first non-null Instance
 * wins, so if two were present at once, only the earlier one in that order gets the command. When
 * none of the four is present, every method except SendRestartGame falls through to the 3-balls
 * sync without checking its Instance.
 */
using UnityEngine;

namespace Billiards.Networking
{
    /// <summary>Central helpers that route menu commands to the active sync.</summary>
    public static class BilliardsNet
    {
        /// <summary>Invokes <see cref="Billiards3BallsPoseSync.SendCloseBox"/> on the sync for this client’s scene (close + rack).</summary>
        public static void SendCloseBox()
        {
            // A new game needs a branch here and in every method below, placed before the 3-balls
            // fallback and in the same order.
            if (Billiards9BallPoseSync.Instance != null)
                Billiards9BallPoseSync.SendCloseBox();
            else if (Billiards8BallPoseSync.Instance != null)
                Billiards8BallPoseSync.SendCloseBox();
            else if (BilliardsStraightPoseSync.Instance != null)
                BilliardsStraightPoseSync.SendCloseBox();
            else if (BilliardsSnookerPoseSync.Instance != null)
                BilliardsSnookerPoseSync.SendCloseBox();
            else
                Billiards3BallsPoseSync.SendCloseBox();
        }

        /// <summary>Invokes <see cref="Billiards3BallsPoseSync.SendStopGame"/> on the active sync (stop game).</summary>
        public static void SendStopGame()
        {
            // Uses the same lookup order as SendCloseBox. The final 3-balls call runs whenever
            // none of the other four instances exist.
            if (Billiards9BallPoseSync.Instance != null)
                Billiards9BallPoseSync.SendStopGame();
            else if (Billiards8BallPoseSync.Instance != null)
                Billiards8BallPoseSync.SendStopGame();
            else if (BilliardsStraightPoseSync.Instance != null)
                BilliardsStraightPoseSync.SendStopGame();
            else if (BilliardsSnookerPoseSync.Instance != null)
                BilliardsSnookerPoseSync.SendStopGame();
            else
                Billiards3BallsPoseSync.SendStopGame();
        }

        /// <summary>
        /// Sends a restart to the first sync found in the usual order. Unlike the other commands it
        /// has no 3-balls branch, so with none of the four present the call does nothing.
        /// </summary>
        public static void SendRestartGame()
        {
            if (Billiards9BallPoseSync.Instance != null)
                Billiards9BallPoseSync.SendRestartGame();
            else if (Billiards8BallPoseSync.Instance != null)
                Billiards8BallPoseSync.SendRestartGame();
            else if (BilliardsStraightPoseSync.Instance != null)
                BilliardsStraightPoseSync.SendRestartGame();
            else if (BilliardsSnookerPoseSync.Instance != null)
                BilliardsSnookerPoseSync.SendRestartGame();
        }

        /// <summary>Invokes <see cref="Billiards3BallsPoseSync.SendHideYou"/> on the active sync.</summary>
        public static void SendHideYou()
        {
            // Routing matches the other commands, with the 3-balls sync as the default when no
            // other sync instance is set.
            if (Billiards9BallPoseSync.Instance != null)
                Billiards9BallPoseSync.SendHideYou();
            else if (Billiards8BallPoseSync.Instance != null)
                Billiards8BallPoseSync.SendHideYou();
            else if (BilliardsStraightPoseSync.Instance != null)
                BilliardsStraightPoseSync.SendHideYou();
            else if (BilliardsSnookerPoseSync.Instance != null)
                BilliardsSnookerPoseSync.SendHideYou();
            else
                Billiards3BallsPoseSync.SendHideYou();
        }

        /// <summary>
        /// Picks the sync in the same order as SendHideYou, but calls the separate SendHideYouNow
        /// entry point on it.
        /// </summary>
        public static void SendHideYouNow()
        {
            if (Billiards9BallPoseSync.Instance != null)
                Billiards9BallPoseSync.SendHideYouNow();
            else if (Billiards8BallPoseSync.Instance != null)
                Billiards8BallPoseSync.SendHideYouNow();
            else if (BilliardsStraightPoseSync.Instance != null)
                BilliardsStraightPoseSync.SendHideYouNow();
            else if (BilliardsSnookerPoseSync.Instance != null)
                BilliardsSnookerPoseSync.SendHideYouNow();
            else
                Billiards3BallsPoseSync.SendHideYouNow();
        }

        /// <summary>Restores both cue-balls (call when the in-game options menu closes).</summary>
        public static void SendShowYou()
        {
            // Routed in the same order as SendHideYou and SendHideYouNow, so the show reaches the
            // same sync that received the hide, provided the active instance has not changed in
            // between.
            if (Billiards9BallPoseSync.Instance != null)
                Billiards9BallPoseSync.SendShowYou();
            else if (Billiards8BallPoseSync.Instance != null)
                Billiards8BallPoseSync.SendShowYou();
            else if (BilliardsStraightPoseSync.Instance != null)
                BilliardsStraightPoseSync.SendShowYou();
            else if (BilliardsSnookerPoseSync.Instance != null)
                BilliardsSnookerPoseSync.SendShowYou();
            else
                Billiards3BallsPoseSync.SendShowYou();
        }
    }
}
