using Mirror;

namespace Billiards.Networking
{
    /// <summary>
    /// Sent by a client to a dedicated server once connected: which match it joins and as whom.
    /// </summary>
    public struct MatchJoinMessage : NetworkMessage
    {
        public string matchId;
        public bool isInviter;
        public string gameScene;
    }
}
