namespace Garvivo.Headless;

/// <summary>Receives one JSON object per successful invoke_tool call on the wire. The
/// host wires the concrete implementation — stdout for headless, in-app log for the
/// windowed path — so <see cref="Invoker"/> stays free of platform concerns. An OBJECT
/// (not text) so the sink gets the typed invoke_tool envelope <c>{status,data}</c> and writes its
/// own data directly; the agent path uses a JSON envelope parser.</summary>
public interface IResponseSink
{
    /// <summary>
    /// Called once for each successful invoke_tool call. The argument is the typed envelope object
    /// rather than serialized text.
    /// </summary>
    void Send(object o);
}
