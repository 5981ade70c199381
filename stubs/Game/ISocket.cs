// Stand-in for the game's ISocket (game): a peer's connection, as the plug-in reads it.
public interface ISocket
{
    bool IsConnected();
    string GetHostName();
    int GetSendQueueSize();
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
}
