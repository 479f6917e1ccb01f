using Mirror;

namespace Billiards.Networking
{
    /// <summary>
    /// Sent by a dedicated server to a client it has no seat for, before it disconnects it.
    /// </summary>
    public struct ServerFullMessage : NetworkMessage
    {
    }
}
