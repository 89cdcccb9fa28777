namespace Garvivo.Network;

/// <summary>
/// Defines constants used by the NetStream to manage protocol behavior.
/// </summary>
internal static class NetConstants
{
    /// <summary>
    /// Where listeners bind: every interface, or loopback only where GARVIVO_LOOPBACK_ONLY=1 (sessions on one machine)
    /// </summary>
    internal static readonly bool LoopbackOnly = Environment.GetEnvironmentVariable("GARVIVO_LOOPBACK_ONLY") == "1";
    /// <summary>
    /// LoopbackOnly is read once, when this class is first used, so setting the variable later in
    /// the process changes nothing. Only the exact value "1" turns it on.
    /// </summary>
    internal static System.Net.IPAddress BindAddressV4 => LoopbackOnly ? System.Net.IPAddress.Loopback : System.Net.IPAddress.Any;
    /// <summary>
    /// IPv6 follows the same switch, so both families bind loopback, or both bind every interface.
    /// </summary>
    internal static System.Net.IPAddress BindAddressV6 => LoopbackOnly ? System.Net.IPAddress.IPv6Loopback : System.Net.IPAddress.IPv6Any;

    /// <summary>
    /// 1.1 * RTT means resend after a packet is 10% slower to ack than the average
    /// </summary>
    /// <remarks>
    /// 40ms + 10% = 44ms
    /// 4 times / sec = 250ms
    /// +10% = 275ms, round down to 1/4 second
    /// </remarks>
    internal const float ResendTimeMultiplier = 1.1f;

    /// <summary>
    /// Don't delay an ACK by more than a half second if no new data
    /// </summary>
    internal const float MaxAckWithholdTime = 0.5f;

    /// <summary>
    /// MTU super safe for all network conditions, between 512 and 576
    /// </summary>
    internal const int MaximumTransmissionUnit = 512;

    /// <summary>
    /// max UDP payload size with 10 byte header
    /// </summary>
    internal const int MaximumMessageSize = 502;

    /// <summary>
    /// There might be as many as 60 small messages per second.
    /// </summary>
    internal const int MaxBufferedMessages = 4;

    /// <summary>
    /// how often to send pings (times per second)
    /// </summary>
    internal const int PingFrequency = 4;

    /// <summary>
    /// How many SeqNums that will be bounced around in-flight under any circumstances
    /// </summary>
    internal const int NumSequenceNumbers = 1024;

    /// <summary>
    /// how big of a gap (in SeqNums) until they are deemed to be losses in-flight
    /// </summary>
    internal const int EarlyArrivalWindowSize = 512;
}
