/*
 * Receives the networked calls for the snooker sync component and turns each into a local effect,
 * a relay to other players, or both. Each call has a static entry that checks it is running on the
 * intended side: the server for Cmd, the client for Target and Rpc. The entry then casts the
 * behaviour, reads the arguments from the reader in order and hands them to an instance method. On
 * a dedicated server, several commands first check that the sender belongs to this component's
 * match and then forward the event only to the other connections through Target calls; otherwise
 * the host applies the event directly through the matching Apply method. Most Rpc bodies return on
 * a host, while the stick visibility calls go to Stick_Control.
 */
using Mirror;
using UnityEngine;

namespace Billiards.Networking
{
    public partial class BilliardsSnookerPoseSync : NetworkBehaviour
    {
        /// <summary>
        /// Client-side entry for seat assignment: it reads one variable-length int as the seat and
        /// passes null in place of the connection argument.
        /// </summary>
        protected static void InvokeUserCode_TargetAssignSeat__NetworkConnectionToClient__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            // A Target call is only acted on where a client is running; a process without an
            // active client logs an error and reads nothing.
            if (!NetworkClient.active)
            {
                Debug.LogError("TargetRPC TargetAssignSeat called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).TargetAssignSeat(null, reader.ReadVarInt());
            }
        }

        /// <summary>
        /// Server handler that answers a seat request with TargetAssignSeat back to the same
        /// connection. It acts only on a dedicated server with a non-null sender; in every other
        /// case the request is dropped without a log.
        /// </summary>
        protected void UserCode_CmdRequestSeat__NetworkConnectionToClient(NetworkConnectionToClient sender)
        {
            if (!BilliardsOnlineMode.IsDedicatedServer || sender == null)
                return;

            // Gets, or creates, the sender's seat and reports the match it belongs to through
            // matchIdx; seats start at 1 here, so any value below 1 means no seat was available.
            int seat = BilliardsNetworkManager.GetOrAllocateDedicatedAssignment(sender, out int matchIdx);
            if (seat < 1)
            {
                // Rejection is logged with the connection id only; the client receives no reply,
                // so it gets no seat from this request.
                Debug.LogWarning($"[BilliardsNetSnooker] CmdRequestSeat: no seat for conn={sender.connectionId}");
                return;
            }

            // One sync component serves one match, so a connection placed in another match must
            // not take a seat from this one. Example: seat 2 in match 3 on a component whose
            // MatchIndex is 3 leads to TargetAssignSeat(sender, 2), while the same seat in match 4
            // only logs this warning.
            if (matchIdx != MatchIndex)
            {
                Debug.LogWarning($"[BilliardsNetSnooker] CmdRequestSeat: conn={sender.connectionId} match={matchIdx} != PoseSync match={MatchIndex}");
                return;
            }

            // The reply goes only to the requesting connection, not to every client of the match.
            TargetAssignSeat(sender, seat);
            Debug.Log($"[BilliardsNetSnooker] CmdRequestSeat → match={MatchIndex} P{seat} conn={sender.connectionId}");
        }

        /// <summary>
        /// Server-side entry for the seat request; the command carries no payload, so nothing is
        /// read, and the sender is the connection the message arrived on.
        /// </summary>
        protected static void InvokeUserCode_CmdRequestSeat__NetworkConnectionToClient(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            // A command runs only where the server is active; if this runs without an active
            // server, it logs an error and skips the handler.
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRequestSeat called on client.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_CmdRequestSeat__NetworkConnectionToClient(senderConnection);
            }
        }

        /// <summary>
        /// Sets the current player on the server without further checks; the sender's match is
        /// vetted by the entry point before this method runs.
        /// </summary>
        protected void UserCode_CmdRequestTurnChange__Int32(int player)
        {
            ServerSetCurrentPlayer(player);
        }

        protected static void InvokeUserCode_CmdRequestTurnChange__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRequestTurnChange called on client.");
            }
            else
            {
                BilliardsSnookerPoseSync self = (BilliardsSnookerPoseSync)obj;
                // The player index is read first and the sender is vetted afterwards; a request
                // from a connection outside this match is ignored without a log, and the index is
                // never range-checked here.
                int player = reader.ReadVarInt();
                if (!self.TurnChangeSenderInMatch(senderConnection)) return;
                self.UserCode_CmdRequestTurnChange__Int32(player);
            }
        }

        /// <summary>
        /// Returns true whenever no dedicated server is running, so on a host any connected client
        /// may request a turn change; on a dedicated server it defers to
        /// DedicatedSenderIsThisMatch.
        /// </summary>
        private bool TurnChangeSenderInMatch(NetworkConnectionToClient sender)
        {
            return !BilliardsOnlineMode.IsDedicatedServer || DedicatedSenderIsThisMatch(sender);
        }

        /// <summary>
        /// Score update sent by one player. The six values come as player 1 and player 2 pairs for
        /// turns, score and rounds, and that order is kept on every forward.
        /// </summary>
        protected void UserCode_CmdRemoteScore__Int32__Int32__Int32__Int32__Int32__Int32__NetworkConnectionToClient(int turns1, int turns2, int score1, int score2, int rounds1, int rounds2, NetworkConnectionToClient sender)
        {
            // On a dedicated server nothing is applied locally: the update goes only to the other
            // connections of this match, so the sender is not sent its own update back.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                // A sender outside this match is dropped silently, before any relay.
                if (!DedicatedSenderIsThisMatch(sender)) return;
                foreach (NetworkConnectionToClient c in DedicatedOthers(sender))
                    TargetRemoteScore(c, turns1, turns2, score1, score2, rounds1, rounds2);
                return;
            }
            // Without a dedicated server, this runs on the host and applies the update on the host
            // itself.
            ApplyRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
        }

        /// <summary>
        /// Reads the six values as turns1, turns2, score1, score2, rounds1 and rounds2. C#
        /// evaluates arguments left to right, which keeps the reads lined up with the parameter
        /// list.
        /// </summary>
        protected static void InvokeUserCode_CmdRemoteScore__Int32__Int32__Int32__Int32__Int32__Int32__NetworkConnectionToClient(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRemoteScore called on client.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_CmdRemoteScore__Int32__Int32__Int32__Int32__Int32__Int32__NetworkConnectionToClient(reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), senderConnection);
            }
        }

        /// <summary>
        /// Client side of the dedicated-server relay; the connection argument is not used, and the
        /// entry point passes null for it.
        /// </summary>
        protected void UserCode_TargetRemoteScore__NetworkConnectionToClient__Int32__Int32__Int32__Int32__Int32__Int32(NetworkConnectionToClient conn, int turns1, int turns2, int score1, int score2, int rounds1, int rounds2)
        {
            ApplyRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
        }

        protected static void InvokeUserCode_TargetRemoteScore__NetworkConnectionToClient__Int32__Int32__Int32__Int32__Int32__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("TargetRPC TargetRemoteScore called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_TargetRemoteScore__NetworkConnectionToClient__Int32__Int32__Int32__Int32__Int32__Int32(null, reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt());
            }
        }

        /// <summary>
        /// Broadcast form of the score update, applied from the same six values.
        /// </summary>
        protected void UserCode_RpcRemoteScore__Int32__Int32__Int32__Int32__Int32__Int32(int turns1, int turns2, int score1, int score2, int rounds1, int rounds2)
        {
            // Returns on a host, where server and client are both active, so only client-only
            // processes apply the broadcast.
            if (NetworkServer.active)
            {
                return;
            }
            ApplyRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
        }

        protected static void InvokeUserCode_RpcRemoteScore__Int32__Int32__Int32__Int32__Int32__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcRemoteScore called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_RpcRemoteScore__Int32__Int32__Int32__Int32__Int32__Int32(reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt());
            }
        }

        /// <summary>
        /// Game-over notice carrying the winner as a string, with the same split: a match check and
        /// a relay to the others on a dedicated server, or a direct apply on the host.
        /// </summary>
        protected void UserCode_CmdRemoteFinishGame__String__NetworkConnectionToClient(string winner, NetworkConnectionToClient sender)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender)) return;
                // Each other connection of this match gets the same winner string through its own
                // Target call.
                foreach (NetworkConnectionToClient c in DedicatedOthers(sender))
                    TargetRemoteFinishGame(c, winner);
                return;
            }
            ApplyRemoteFinishGame(winner);
        }

        /// <summary>
        /// Nothing here checks the winner string; whatever ReadString returns is passed to the
        /// handler as is.
        /// </summary>
        protected static void InvokeUserCode_CmdRemoteFinishGame__String__NetworkConnectionToClient(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRemoteFinishGame called on client.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_CmdRemoteFinishGame__String__NetworkConnectionToClient(reader.ReadString(), senderConnection);
            }
        }

        /// <summary>
        /// Applies the relayed game-over on the receiving client; the connection argument arrives
        /// as null and is not used.
        /// </summary>
        protected void UserCode_TargetRemoteFinishGame__NetworkConnectionToClient__String(NetworkConnectionToClient conn, string winner)
        {
            ApplyRemoteFinishGame(winner);
        }

        protected static void InvokeUserCode_TargetRemoteFinishGame__NetworkConnectionToClient__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("TargetRPC TargetRemoteFinishGame called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_TargetRemoteFinishGame__NetworkConnectionToClient__String(null, reader.ReadString());
            }
        }

        protected void UserCode_RpcRemoteFinishGame__String(string winner)
        {
            // Skips a host so that only client-only processes run ApplyRemoteFinishGame from this
            // broadcast.
            if (NetworkServer.active)
            {
                return;
            }
            ApplyRemoteFinishGame(winner);
        }

        protected static void InvokeUserCode_RpcRemoteFinishGame__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcRemoteFinishGame called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_RpcRemoteFinishGame__String(reader.ReadString());
            }
        }

        /// <summary>
        /// Relays a close-box event with no payload. A dedicated server checks the match and
        /// forwards to the others; elsewhere the host calls ApplyCloseBox directly.
        /// </summary>
        protected void UserCode_CmdCloseBox__NetworkConnectionToClient(NetworkConnectionToClient sender)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender)) return;
                foreach (NetworkConnectionToClient c in DedicatedOthers(sender))
                    TargetCloseBox(c);
                return;
            }
            ApplyCloseBox();
        }

        /// <summary>
        /// The sender connection is the only data the handler needs, since the command carries no
        /// arguments.
        /// </summary>
        protected static void InvokeUserCode_CmdCloseBox__NetworkConnectionToClient(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdCloseBox called on client.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_CmdCloseBox__NetworkConnectionToClient(senderConnection);
            }
        }

        /// <summary>
        /// Dedicated-server relay target; it runs ApplyCloseBox on this client regardless of the
        /// null connection argument.
        /// </summary>
        protected void UserCode_TargetCloseBox__NetworkConnectionToClient(NetworkConnectionToClient conn)
        {
            ApplyCloseBox();
        }

        protected static void InvokeUserCode_TargetCloseBox__NetworkConnectionToClient(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("TargetRPC TargetCloseBox called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_TargetCloseBox__NetworkConnectionToClient(null);
            }
        }

        protected void UserCode_RpcCloseBox()
        {
            // Host check as in the other broadcasts; only a process that is a client alone closes
            // the box from this call.
            if (NetworkServer.active)
            {
                return;
            }
            ApplyCloseBox();
        }

        protected static void InvokeUserCode_RpcCloseBox(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcCloseBox called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_RpcCloseBox();
            }
        }

        /// <summary>
        /// Stop-game event, following the same split: a match-checked relay to the others on a
        /// dedicated server, or ApplyStopGame on the host.
        /// </summary>
        protected void UserCode_CmdStopGame__NetworkConnectionToClient(NetworkConnectionToClient sender)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender)) return;
                foreach (NetworkConnectionToClient c in DedicatedOthers(sender))
                    TargetStopGame(c);
                return;
            }
            ApplyStopGame();
        }

        protected static void InvokeUserCode_CmdStopGame__NetworkConnectionToClient(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdStopGame called on client.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_CmdStopGame__NetworkConnectionToClient(senderConnection);
            }
        }

        /// <summary>
        /// Receiving end of the dedicated-server stop relay.
        /// </summary>
        protected void UserCode_TargetStopGame__NetworkConnectionToClient(NetworkConnectionToClient conn)
        {
            ApplyStopGame();
        }

        protected static void InvokeUserCode_TargetStopGame__NetworkConnectionToClient(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("TargetRPC TargetStopGame called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_TargetStopGame__NetworkConnectionToClient(null);
            }
        }

        protected void UserCode_RpcStopGame()
        {
            // Returns on a host, so ApplyStopGame from this broadcast runs only on client-only
            // processes.
            if (NetworkServer.active)
            {
                return;
            }
            ApplyStopGame();
        }

        protected static void InvokeUserCode_RpcStopGame(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcStopGame called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_RpcStopGame();
            }
        }

        /// <summary>
        /// Forwards volumen unchanged to every observer through RpcPlayHit. There is no sender or
        /// match check, and the server itself applies nothing here.
        /// </summary>
        protected void UserCode_CmdPlayHit__Single(float volumen)
        {
            RpcPlayHit(volumen);
        }

        protected static void InvokeUserCode_CmdPlayHit__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdPlayHit called on client.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_CmdPlayHit__Single(reader.ReadFloat());
            }
        }

        protected void UserCode_RpcPlayHit__Single(float volumen)
        {
            // Hosts return early; a client-only process passes the received value to ApplyPlayHit
            // with no range check.
            if (NetworkServer.active)
            {
                return;
            }
            ApplyPlayHit(volumen);
        }

        protected static void InvokeUserCode_RpcPlayHit__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcPlayHit called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_RpcPlayHit__Single(reader.ReadFloat());
            }
        }

        /// <summary>
        /// Relays a no-argument phrase event to all observers without checking the sender or
        /// applying anything on the server.
        /// </summary>
        protected void UserCode_CmdRemotePhrase()
        {
            RpcRemotePhrase();
        }

        protected static void InvokeUserCode_CmdRemotePhrase(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRemotePhrase called on client.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_CmdRemotePhrase();
            }
        }

        protected void UserCode_RpcRemotePhrase()
        {
            // Only client-only processes call ApplyRemotePhrase; a host returns here.
            if (NetworkServer.active)
            {
                return;
            }
            ApplyRemotePhrase();
        }

        protected static void InvokeUserCode_RpcRemotePhrase(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcRemotePhrase called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_RpcRemotePhrase();
            }
        }

        /// <summary>
        /// The four floats are passed through in rr, gg, bb, aa order with no clamping, so any
        /// value sent reaches ApplyRemoteColor unchanged.
        /// </summary>
        protected void UserCode_CmdRemoteColor__Single__Single__Single__Single(float rr, float gg, float bb, float aa)
        {
            RpcRemoteColor(rr, gg, bb, aa);
        }

        /// <summary>
        /// Reads four floats in parameter order; left-to-right argument evaluation keeps rr first
        /// and aa last.
        /// </summary>
        protected static void InvokeUserCode_CmdRemoteColor__Single__Single__Single__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRemoteColor called on client.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_CmdRemoteColor__Single__Single__Single__Single(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
            }
        }

        protected void UserCode_RpcRemoteColor__Single__Single__Single__Single(float rr, float gg, float bb, float aa)
        {
            // A host skips the colour change from this broadcast; only client-only processes apply
            // it.
            if (NetworkServer.active)
            {
                return;
            }
            ApplyRemoteColor(rr, gg, bb, aa);
        }

        protected static void InvokeUserCode_RpcRemoteColor__Single__Single__Single__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcRemoteColor called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_RpcRemoteColor__Single__Single__Single__Single(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
            }
        }

        /// <summary>
        /// Relays to RpcHideYou for every observer, with no sender or match check.
        /// </summary>
        protected void UserCode_CmdHideYou()
        {
            RpcHideYou();
        }

        protected static void InvokeUserCode_CmdHideYou(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdHideYou called on client.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_CmdHideYou();
            }
        }

        /// <summary>
        /// Relays to RpcHideYouNow for every observer, with no sender or match check.
        /// </summary>
        protected void UserCode_CmdHideYouNow()
        {
            RpcHideYouNow();
        }

        protected static void InvokeUserCode_CmdHideYouNow(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdHideYouNow called on client.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_CmdHideYouNow();
            }
        }

        /// <summary>
        /// Relays to RpcShowYou; whether the stick is shown is decided on each receiving client.
        /// </summary>
        protected void UserCode_CmdShowYou()
        {
            RpcShowYou();
        }

        protected static void InvokeUserCode_CmdShowYou(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdShowYou called on client.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_CmdShowYou();
            }
        }

        /// <summary>
        /// Unlike the game-event broadcasts, this has no host check, so a host runs
        /// Stick_Control.ApplyHideYou as well.
        /// </summary>
        protected void UserCode_RpcHideYou()
        {
            Stick_Control.ApplyHideYou();
        }

        protected static void InvokeUserCode_RpcHideYou(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcHideYou called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_RpcHideYou();
            }
        }

        /// <summary>
        /// Also has no host check, so every client, host included, calls ApplyHideYouNow.
        /// </summary>
        protected void UserCode_RpcHideYouNow()
        {
            Stick_Control.ApplyHideYouNow();
        }

        protected static void InvokeUserCode_RpcHideYouNow(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcHideYouNow called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_RpcHideYouNow();
            }
        }

        protected void UserCode_RpcShowYou()
        {
            // The show is skipped on any process where LocalPlayerSimulates() returns true; every
            // other client, including a host for which that check is false, calls ApplyShowYou.
            if (LocalPlayerSimulates())
            {
                return;
            }
            Stick_Control.ApplyShowYou();
        }

        protected static void InvokeUserCode_RpcShowYou(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcShowYou called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_RpcShowYou();
            }
        }

        /// <summary>
        /// Pocketed-ball event carrying n. On a dedicated server it is relayed to the other
        /// connections of this match after the sender check; otherwise the host applies it. The
        /// value n is never range-checked along either path.
        /// </summary>
        protected void UserCode_CmdRemotePocketed__Int32__NetworkConnectionToClient(int n, NetworkConnectionToClient sender)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender)) return;
                foreach (NetworkConnectionToClient c in DedicatedOthers(sender))
                    TargetRemotePocketed(c, n);
                return;
            }
            ApplyRemotePocketed(n);
        }

        /// <summary>
        /// Reads n as a variable-length int, matching the single int parameter.
        /// </summary>
        protected static void InvokeUserCode_CmdRemotePocketed__Int32__NetworkConnectionToClient(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRemotePocketed called on client.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_CmdRemotePocketed__Int32__NetworkConnectionToClient(reader.ReadVarInt(), senderConnection);
            }
        }

        /// <summary>
        /// Relayed pocket event on the receiving client; it applies n without touching the null
        /// connection argument.
        /// </summary>
        protected void UserCode_TargetRemotePocketed__NetworkConnectionToClient__Int32(NetworkConnectionToClient conn, int n)
        {
            ApplyRemotePocketed(n);
        }

        protected static void InvokeUserCode_TargetRemotePocketed__NetworkConnectionToClient__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("TargetRPC TargetRemotePocketed called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_TargetRemotePocketed__NetworkConnectionToClient__Int32(null, reader.ReadVarInt());
            }
        }

        protected void UserCode_RpcRemotePocketed__Int32(int n)
        {
            // Returns on a host so only client-only processes run ApplyRemotePocketed for this
            // broadcast.
            if (NetworkServer.active)
            {
                return;
            }
            ApplyRemotePocketed(n);
        }

        protected static void InvokeUserCode_RpcRemotePocketed__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcRemotePocketed called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_RpcRemotePocketed__Int32(reader.ReadVarInt());
            }
        }

        /// <summary>
        /// Cue-ball respot event with no payload, using the same match-checked relay or direct host
        /// apply as the other game events.
        /// </summary>
        protected void UserCode_CmdRemoteRespotwhite__NetworkConnectionToClient(NetworkConnectionToClient sender)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender)) return;
                foreach (NetworkConnectionToClient c in DedicatedOthers(sender))
                    TargetRemoteRespotwhite(c);
                return;
            }
            ApplyRemoteRespotwhite();
        }

        protected static void InvokeUserCode_CmdRemoteRespotwhite__NetworkConnectionToClient(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRemoteRespotwhite called on client.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_CmdRemoteRespotwhite__NetworkConnectionToClient(senderConnection);
            }
        }

        /// <summary>
        /// Receiving end of the dedicated-server respot relay; it calls ApplyRemoteRespotwhite.
        /// </summary>
        protected void UserCode_TargetRemoteRespotwhite__NetworkConnectionToClient(NetworkConnectionToClient conn)
        {
            ApplyRemoteRespotwhite();
        }

        protected static void InvokeUserCode_TargetRemoteRespotwhite__NetworkConnectionToClient(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("TargetRPC TargetRemoteRespotwhite called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_TargetRemoteRespotwhite__NetworkConnectionToClient(null);
            }
        }

        protected void UserCode_RpcRemoteRespotwhite()
        {
            // A host returns early; only client-only processes respot from this broadcast.
            if (NetworkServer.active)
            {
                return;
            }
            ApplyRemoteRespotwhite();
        }

        protected static void InvokeUserCode_RpcRemoteRespotwhite(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcRemoteRespotwhite called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_RpcRemoteRespotwhite();
            }
        }

        /// <summary>
        /// White-grab event with no payload. A dedicated server forwards it to the other
        /// connections of the sender's match, and a host calls ApplyRemoteWhiteGrab itself.
        /// </summary>
        protected void UserCode_CmdRemoteWhiteGrab__NetworkConnectionToClient(NetworkConnectionToClient sender)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                // Dropped without a log if the sender is not in this component's match.
                if (!DedicatedSenderIsThisMatch(sender)) return;
                foreach (NetworkConnectionToClient c in DedicatedOthers(sender))
                    TargetRemoteWhiteGrab(c);
                return;
            }
            ApplyRemoteWhiteGrab();
        }

        protected static void InvokeUserCode_CmdRemoteWhiteGrab__NetworkConnectionToClient(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRemoteWhiteGrab called on client.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_CmdRemoteWhiteGrab__NetworkConnectionToClient(senderConnection);
            }
        }

        /// <summary>
        /// Receiving end of the dedicated-server relay; it calls ApplyRemoteWhiteGrab on this
        /// client.
        /// </summary>
        protected void UserCode_TargetRemoteWhiteGrab__NetworkConnectionToClient(NetworkConnectionToClient conn)
        {
            ApplyRemoteWhiteGrab();
        }

        protected static void InvokeUserCode_TargetRemoteWhiteGrab__NetworkConnectionToClient(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("TargetRPC TargetRemoteWhiteGrab called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_TargetRemoteWhiteGrab__NetworkConnectionToClient(null);
            }
        }

        protected void UserCode_RpcRemoteWhiteGrab()
        {
            // Host skip, so the broadcast is applied only where no server is active.
            if (NetworkServer.active)
            {
                return;
            }
            ApplyRemoteWhiteGrab();
        }

        protected static void InvokeUserCode_RpcRemoteWhiteGrab(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcRemoteWhiteGrab called on server.");
            }
            else
            {
                ((BilliardsSnookerPoseSync)obj).UserCode_RpcRemoteWhiteGrab();
            }
        }
    }
}
