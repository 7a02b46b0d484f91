/*
 * Plain record pairing a tab ID with its port name and session state.
 */
namespace XSerial.Core.Sessions;
 
public sealed record PortHolder(string TabId, string PortName, SessionState State);
