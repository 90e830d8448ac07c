namespace Garvora.Core.Net;

/// <summary>The live channel's state as the orders header shows it.</summary>
public enum WsState
{
    Disconnected,
    Connected,
    /// <summary>The server refused the session's token.</summary>
    AuthFailed,
}
