namespace DorviTec.Net;

/// <summary>Where a client session stands between connecting and playing.</summary>
public enum SessionState
{
    Disconnected,
    Connecting,
    DownloadingMap,
    LoadingMap,
    InGame,
    Failed,
}
