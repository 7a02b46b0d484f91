namespace XSerial.Core.Sessions;
 
/// <summary>포트를 점유(보유)한 것으로 보는 상태인지 판단하고, 다른 탭이 포트를 보유하는지 찾는다.</summary>
public static class PortExclusivity
{
    /// <summary>
    /// A closing or reconnecting tab still holds its port, so another tab cannot take it in the
    /// meantime.
    /// </summary>
    public static bool Holds(SessionState state)
        => state == SessionState.Connecting
        || state == SessionState.Connected
        || state == SessionState.Closing
        || state == SessionState.WaitingReconnect;

    /// <summary>요청한 탭 외에 같은 포트를 보유한 탭의 ID 를 반환한다. 없으면 null.</summary>
    public static string? FindHolder(IReadOnlyList<PortHolder> tabs, string? portName, string? requesterTabId)
    {
        ArgumentNullException.ThrowIfNull(tabs);
        // A blank port name has no holder, so IsFree returns true.
        if (string.IsNullOrWhiteSpace(portName)) return null;

        foreach (var tab in tabs)
        {
            // The requester's own tab is skipped, port names match ignoring case, and the first
            // holder found is returned.
            if (tab.TabId != requesterTabId
                && Holds(tab.State)
                && string.Equals(tab.PortName, portName, StringComparison.OrdinalIgnoreCase))
                return tab.TabId;
        }
        return null;
    }

    public static bool IsFree(IReadOnlyList<PortHolder> tabs, string? portName, string? requesterTabId)
        => FindHolder(tabs, portName, requesterTabId) is null;
}
