/*
 * Declares three reconnect actions and five session states, with Wait and Idle as defaults.
 */
namespace XSerial.Core.Sessions;

public enum ReconnectAction
{
    Wait,
    Open,
    RefuseDifferentDevice,
}

public enum SessionState
{
    Idle,
    Connecting,
    Connected,
    WaitingReconnect,
    Closing,
}
