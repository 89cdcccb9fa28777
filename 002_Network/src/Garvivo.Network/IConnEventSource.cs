namespace Garvivo.Network;

/// <summary>
/// Describes an event source capable of connection-specific and sharing-specific events,
/// common to CouchClient- and RelayListener-hosted Clouds and Thoughts, because even relay
/// users use the sharing protocol.
/// </summary>
public interface IConnEventSource
{
    /// <summary>
    /// Event triggered when the client changes state.
    /// </summary>
    event EventHandler<ConnStatusEventArgs> StatusChange;

    /// <summary>
    /// Event triggered when there is sharing activity to report.
    /// </summary>
    event EventHandler<SharingEventArgs> SharingEvent;
}
